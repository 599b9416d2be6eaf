/*
 * Lists the backups that the backup service reports, grouped under the file each was taken from,
 * and shows the selected one's text as a preview. It can also write a chosen backup back into the
 * actions folder after the user confirms. The constructor sets the header for the mode and fills
 * the list through LoadBackups. Each selection change then drives the preview and enables the
 * restore button. After a successful restore the list is rebuilt and RestorePerformed is raised,
 * so the opener can tell after closing that files in the actions folder may have changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using ConsoleMenu.Models;
using ConsoleMenu.Services;

namespace ConsoleMenu.Views;

public partial class BackupsWindow : Window
{
    private readonly BackupService             _backup;
    private readonly LoggingService            _log;
    private readonly string                    _actionsFolder;

    /// <summary>
    /// Set only after a restore succeeds and never cleared, so one success during the window's life
    /// is enough for it to stay true.
    /// </summary>
    public bool RestorePerformed { get; private set; }

    public BackupsWindow(BackupService backup, LoggingService log, string actionsFolder, bool restoreMode)
    {
        InitializeComponent();
        _backup        = backup;
        _log           = log;
        _actionsFolder = actionsFolder;

        // restoreMode changes only the wording and the initial selection; the Restore button works
        // the same in both modes once an entry is selected.
        HeaderText.Text    = restoreMode ? "Restore a Backup" : "Backups";
        HeaderSubText.Text = restoreMode
            ? "Select a backup and choose Restore. The file currently on disk is backed up first, "
              + "so a restore can itself be undone."
            : "Every backup taken before a save, delete or manual backup. "
              + "Select one to preview its contents.";
        FolderText.Text    = _backup.BackupDirectory;

        LoadBackups();

        // Restore mode opens ready to act: nothing is selected by default, so without this
        // the button stays disabled and looks broken. Select the newest entry and focus the list.
        if (restoreMode && BackupList.Items.Count > 0)
        {
            BackupList.SelectedIndex = 0;
            BackupList.Focus();
        }
    }

    private void LoadBackups()
    {
        // Called from the constructor and again after each restore, so the list always reflects
        // what the service reports at that moment.
        IReadOnlyList<BackupEntry> backups = _backup.GetBackups();

        // The list is copied so the view owns its own collection; grouping by OriginalFileName,
        // ignoring case as the count below does, makes each file's backups appear under one header.
        ListCollectionView view = new(backups.ToList());
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(BackupEntry.OriginalFileName), null,
            StringComparison.OrdinalIgnoreCase));

        BackupList.ItemsSource = view;

        // For example, three backups of Menu.json, two of menu.json and one of Tools.json give "6
        // backup(s) across 2 file(s)".
        int fileCount = backups.Select(b => b.OriginalFileName).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        CountText.Text = backups.Count == 0
            ? "No backups yet"
            : $"{backups.Count} backup(s) across {fileCount} file(s)";

        // Only the empty case writes the preview here; otherwise the preview keeps its current
        // text until a selection change replaces it.
        if (backups.Count == 0)
        {
            PreviewBox.Text = "No backups have been taken yet.\r\n\r\n"
                              + "Backups are created automatically before a file is saved or deleted, "
                              + "and on demand using Backup Selected.";
        }
    }

    private void BackupList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        BackupEntry? backup        = BackupList.SelectedItem as BackupEntry;
        // A cleared selection also disables the button, which covers the list being rebuilt by
        // LoadBackups.
        RestoreButton.IsEnabled    = backup != null;

        if (backup == null) { return; }

        try
        {
            // The whole backup is read as text on every selection; a missing or unreadable file is
            // reported in the preview and logged rather than thrown.
            PreviewBox.Text = File.ReadAllText(backup.FilePath);
        }
        catch (System.Exception ex)
        {
            PreviewBox.Text = "The backup could not be read:\r\n" + ex.Message;
            _log.Error($"Failed to preview backup '{backup.FilePath}'", ex);
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        BackupEntry? backup = BackupList.SelectedItem as BackupEntry;
        if (backup == null) { return; }

        // The restore target is always the actions folder joined with the backup's original file
        // name; the same path is used for the prompt and the error log.
        string targetPath = Path.Combine(_actionsFolder, backup.OriginalFileName);
        // Checked at click time and used only to choose the confirmation wording: overwrite versus
        // recreate.
        bool   overwrites = File.Exists(targetPath);

        string message =
            $"Restore \"{backup.BackupFileName}\"?\n\n" +
            $"Version date: {backup.VersionDateDisplay} ({backup.Generation})\n\n" +
            (overwrites
                ? $"This will overwrite the current file:\n{targetPath}\n\nThe current file will be backed up first, so this can be undone."
                : $"This will recreate the file, which does not currently exist:\n{targetPath}");

        // Logged before asking, so the log records requests that the user then cancels.
        _log.Info($"Restore requested for backup '{backup.FilePath}'; awaiting confirmation.");

        if (MessageBox.Show(this, message, "Confirm Restore", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            _log.Info($"Restore of '{backup.BackupFileName}' cancelled by user.");
            return;
        }

        try
        {
            // Restore returns the path it wrote, which is shown to the user below.
            string restoredTo = _backup.Restore(backup, _actionsFolder);
            RestorePerformed  = true;

            // How often backups are restored is a useful signal for whether the safety net is
            // doing its job.
            Analytics.TrackEvent("Console Menu Editor", "Restored Backup");

            // Rebuilding replaces the list's source, so the previous selection does not carry
            // over.
            LoadBackups();
            MessageBox.Show(this, "Restored to:\n" + restoredTo, "Restore Complete", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (System.Exception ex)
        {
            // Tracked before the error is classified, so access-denied failures are counted as
            // well.
            Analytics.TrackException(ex, new Dictionary<string, string> { ["Operation"] = "restore" });

            // Access-denied errors get a dedicated explanation and return early; every other error
            // falls through to the generic message.
            if (PrivilegeService.IsAccessDenied(ex))
            {
                _log.Error($"Access denied while restoring '{backup.FilePath}' to '{targetPath}'. " +
                           $"Elevated: {PrivilegeService.IsElevated}.", ex);
                MessageBox.Show(this, PrivilegeService.BuildAccessDeniedMessage("restore this backup", targetPath),
                    "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _log.Error($"Failed to restore backup '{backup.FilePath}'", ex);
            MessageBox.Show(this, "The backup could not be restored:\n" + ex.Message, "Restore Failed",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creates the folder if it does not exist yet, so Explorer has something to open; this
            // does nothing when the folder is already there.
            Directory.CreateDirectory(_backup.BackupDirectory);
            // UseShellExecute must be true for a folder path to be opened by the shell, because
            // .NET does not enable it by default.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_backup.BackupDirectory)
                { UseShellExecute = true });
            _log.Info($"Opened backup folder '{_backup.BackupDirectory}' in File Explorer.");
            Analytics.TrackEvent("Console Menu Editor", "Opened Backup Folder");
        }
        catch (System.Exception ex)
        {
            // A failure here is only logged; the user sees no message.
            _log.Error($"Failed to open backup folder '{_backup.BackupDirectory}'", ex);
        }
    }
}
