/*
 * Validates a proposed node name as it is edited, disabling OK and showing a message when the name
 * is blank or longer than 200 characters after trimming, and on OK exposes the trimmed name
 * through NewName.
 */
using System.Windows;
using ConsoleMenu.Services;

namespace ConsoleMenu.Views;

/// <summary>
/// Asks for a new display name for a tree node.
/// </summary>
public partial class RenameNodeWindow : Window
{
    private readonly LoggingService _log;

    /// <summary>The trimmed name the user entered.</summary>
    public string NewName { get; private set; } = string.Empty;

    public RenameNodeWindow(string currentName, string itemKindDescription, LoggingService log)
    {
        InitializeComponent();
        _log = log;
        TitleText.Text = $"Rename {itemKindDescription}";
        NameBox.Text = currentName;
        // The current name starts fully selected, and focus is given only once the window has
        // loaded, so typing replaces the old name straight away.
        NameBox.SelectAll();
        Loaded += (_, _) => NameBox.Focus();
        Validate();
    }

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        Validate();
    }

    private void Validate()
    {
        // Change events can arrive while the XAML is still loading, before the window reports
        // itself initialized; those are ignored.
        if (!IsInitialized)
        {
            return;
        }

        string name = NameBox.Text;

        if (string.IsNullOrWhiteSpace(name))
        {
            ValidationText.Text = "A name is required.";
            ValidationPanel.Visibility = Visibility.Visible;
            OkButton.IsEnabled = false;
            return;
        }

        if (name.Trim().Length > 200)
        {
            ValidationText.Text = "The name must be 200 characters or fewer.";
            ValidationPanel.Visibility = Visibility.Visible;
            OkButton.IsEnabled = false;
            return;
        }

        ValidationPanel.Visibility = Visibility.Collapsed;
        OkButton.IsEnabled = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Rechecked here so the result never relies on the button state left by an earlier change.
        Validate();

        if (!OkButton.IsEnabled)
        {
            return;
        }

        NewName = NameBox.Text.Trim();
        _log.Info($"Rename dialog: new name '{NewName}' entered.");
        DialogResult = true;
        Close();
    }
}
