/*
 * Fills the command-line help window from CommandLineOptions, showing usage, switches and
 * examples, and lets the user copy the console form of the help to the clipboard.
 */
using System;
using System.Linq;
using System.Windows;
using ConsoleMenu.Services;

namespace ConsoleMenu.Views;

public partial class CommandLineHelpWindow : Window
{
    private readonly LoggingService _log;

    public CommandLineHelpWindow(LoggingService log)
    {
        InitializeComponent();
        _log = log;

        // The window is fitted to the work area before it is filled with content.
        WindowSizing.FitToWorkArea(this, 40d);
        UsageText.Text = StartupContext.ExecutableName + $" [--import <package{ExportService.PackageExtension}>] [--force] [--verbose] [--help]";

        // Projected into anonymous objects so the lists bind only to the switch or command and its
        // description.
        SwitchList.ItemsSource  = CommandLineOptions.HelpEntries
            .Select(entry => new { entry.Switch, entry.Description })
            .ToList();
        ExampleList.ItemsSource = CommandLineOptions.HelpExamples
            .Select(example => new { example.Command, example.Description })
            .ToList();
    }

    private void CopyHelp_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies the text built by BuildConsoleHelp rather than the window's own content; a
            // clipboard failure is logged and reported instead of thrown.
            Clipboard.SetText(CommandLineOptions.BuildConsoleHelp());
            _log.Info("Copied the command line help to the clipboard.");
            Analytics.TrackEvent("Console Menu Editor", "Copied Command Line Help");
        }
        catch (Exception ex)
        {
            _log.Error("Failed to copy the command line help to the clipboard", ex);
            MessageBox.Show(this, "The help could not be copied to the clipboard:\n" + ex.Message,
                "Copy Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
