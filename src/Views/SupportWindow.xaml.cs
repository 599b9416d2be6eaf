/*
 * Shows the log file path and version line, and offers buttons that open the support ticket form
 * or the ideas portal through the shared URL launcher, open the log folder in the shell, or copy a
 * block of diagnostic details to the clipboard. The folder and clipboard actions log any failure
 * and show it in a warning box instead of throwing. They record their analytics event only once
 * the action has succeeded.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using ConsoleMenu.Services;

namespace ConsoleMenu.Views;

/// <summary>
/// Support and contact details. Support tickets go to the vendor's website, ideas go to the
/// ideas portal, and the log file is where any in-app error can be traced.
/// </summary>
public partial class SupportWindow : Window
{
    private readonly LoggingService _log;
    /// <summary>
    /// May be null when no menu folder is loaded; the copied details then show "(not loaded)" for
    /// it.
    /// </summary>
    private readonly string? _folderPath;

    public SupportWindow(LoggingService log, string? folderPath = null)
    {
        InitializeComponent();
        _log = log;
        _folderPath = folderPath;
        WindowSizing.FitToWorkArea(this, 40d);
        LogPathText.Text = _log.LogFilePath;
        VersionLine.Text = $"{StartupContext.ExecutableName} version {StartupContext.Version}";
    }

    private void SupportTicket_Click(object sender, RoutedEventArgs e)
    {
        Analytics.TrackEvent("Console Menu Editor", "Opened Support Ticket Form");
        UrlLauncher.Open(SupportLinks.SupportTicketForm, "the support ticket form", _log, this);
    }

    private void SubmitIdea_Click(object sender, RoutedEventArgs e)
    {
        Analytics.TrackEvent("Console Menu Editor", "Submitted Idea");
        UrlLauncher.Open(SupportLinks.IdeasPortal, "the ideas portal", _log, this);
    }

    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first does nothing when it already exists, and otherwise gives
            // the shell a folder to open even when it was missing.
            Directory.CreateDirectory(AppPaths.LogsDirectory);
            Process.Start(new ProcessStartInfo(AppPaths.LogsDirectory) { UseShellExecute = true });
            _log.Info($"Opened the log folder '{AppPaths.LogsDirectory}' from the support page.");
            Analytics.TrackEvent("Console Menu Editor", "Opened Log Folder");
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to open the log folder '{AppPaths.LogsDirectory}'", ex);
            // The message repeats the folder path so the user can still find it by hand.
            System.Windows.MessageBox.Show(this,
                $"The log folder could not be opened:\n{ex.Message}\n\nIt is located at:\n{AppPaths.LogsDirectory}",
                "Could Not Open Folder", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void CopyDetails_Click(object sender, RoutedEventArgs e)
    {
        StringBuilder details = new();

        // Labels are padded to one width so the pasted lines read as aligned columns. The
        // timestamp is UTC in an invariant culture format, so it reads the same regardless of the
        // machine's regional settings.
        details.AppendLine($"Application:  {StartupContext.ExecutableName} {StartupContext.Version}");
        details.AppendLine($"Installed at: {StartupContext.ApplicationPath}");
        details.AppendLine($"Reported at:  {DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} UTC");
        details.AppendLine($"User:         {Environment.UserDomainName}\\{Environment.UserName} ({PrivilegeService.ElevationDescription})");
        details.AppendLine($"Machine:      {Environment.MachineName}");
        details.AppendLine($"OS:           {Environment.OSVersion.VersionString}");
        details.AppendLine($"Menu folder:  {_folderPath ?? "(not loaded)"}");
        details.AppendLine($"Log file:     {_log.LogFilePath}");

        try
        {
            // A clipboard failure is caught and reported, leaving the window open.
            System.Windows.Clipboard.SetText(details.ToString());
            _log.Info("Copied the support details to the clipboard.");
            Analytics.TrackEvent("Console Menu Editor", "Copied Support Details");
            System.Windows.MessageBox.Show(this, "The support details have been copied to the clipboard. Paste them into your ticket.",
                "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _log.Error("Failed to copy the support details to the clipboard", ex);
            System.Windows.MessageBox.Show(this, $"The details could not be copied to the clipboard:\n{ex.Message}",
                "Copy Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
