/*
 * Collects a folder path from the user, either typed or picked through a folder browser that
 * replaces the text box contents. On OK the trimmed text is stored in SelectedPath and the window
 * closes with a true dialog result, while a blank entry keeps it open.
 */
using Microsoft.Win32;
using System.Windows;
using ConsoleMenu.Services;

namespace ConsoleMenu.Views;

/// <summary>
/// Asks the user for the Devices Actions folder.
/// </summary>
public partial class FolderPromptWindow : Window
{
    /// <summary>The folder the user chose, trimmed.</summary>
    public string SelectedPath { get; private set; } = string.Empty;

    public FolderPromptWindow(string defaultPath)
    {
        InitializeComponent();
        PathTextBox.Text = defaultPath;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        // The browser opens at whatever path is currently typed, and its description doubles as
        // the dialog title.
        System.Windows.Forms.FolderBrowserDialog dialog = new()
        {
            Description = "Select the Devices Actions folder",
            UseDescriptionForTitle = true,
            SelectedPath = PathTextBox.Text
        };

        using (dialog)
        {
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                PathTextBox.Text = dialog.SelectedPath;
            }
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Assigned before the check, so a rejected blank entry leaves SelectedPath empty.
        SelectedPath = PathTextBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(SelectedPath))
        {
            System.Windows.MessageBox.Show("Please enter a folder path.", "Path Required",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }
}
