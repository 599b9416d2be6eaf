/*
 * Collects a package name and a list of deployment folders, then asks the export service to build
 * a package from the source folder. The source folder seeds the target list and cannot be removed.
 * Each change to the name re-checks whether a package with that name already exists and, if so,
 * shows its manifest's version. Export passes the source, the current targets and the trimmed name
 * to ExportService.Export, then reads the new package's manifest back for the summary and
 * analytics. Access-denied errors get their own message; other failures show a generic one.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using ConsoleMenu.Models;
using ConsoleMenu.Services;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;

namespace ConsoleMenu.Views;

public partial class ExportWindow : Window
{
    private readonly ExportService              _export;
    private readonly LoggingService             _log;
    private readonly string                     _sourceFolder;
    /// <summary>
    /// Observable so the bound list updates as folders are added or removed; the source folder is
    /// always the first entry.
    /// </summary>
    private readonly ObservableCollection<string> _targets = new();

    public ExportWindow(ExportService export, LoggingService log, string sourceFolder)
    {
        InitializeComponent();
        _export       = export;
        _log          = log;
        _sourceFolder = sourceFolder;

        SourceFolderText.Text = sourceFolder;
        ExportPathText.Text   = export.ExportDirectory;

        _targets.Add(sourceFolder);
        TargetList.ItemsSource = _targets;

        UpdateExistingPackageHint();
    }

    private void PackageName_Changed(object sender, RoutedEventArgs e) => UpdateExistingPackageHint();

    /// <summary>Shows whether the chosen name already maps to a package, since that means overwriting it.</summary>
    private void UpdateExistingPackageHint()
    {
        // Guards against the text-changed handler firing during InitializeComponent.
        if (!IsInitialized) { return; }

        string packageName = PackageNameBox.Text.Trim();
        // The button is enabled exactly when the trimmed name is non-empty; Export_Click relies on
        // this and does not check the name again.
        ExportButton.IsEnabled = !string.IsNullOrWhiteSpace(packageName);

        if (string.IsNullOrWhiteSpace(packageName))
        {
            ShowStatus("A package name is required.");
            return;
        }

        string existingPackage = Path.Combine(_export.ExportDirectory, packageName + ExportService.PackageExtension);
        // The manifest is read only when a package file with that name exists; a null result hides
        // the status instead of showing the overwrite warning.
        ExportManifest? existing = File.Exists(existingPackage) ? _export.TryReadManifest(existingPackage) : null;

        if (existing != null)
        {
            // The next version shown is a prediction: an existing version 3 reads "become version
            // 4". The real number comes from the manifest read after the export.
            ShowStatus(
                $"A package named \"{packageName}\" already exists at version {existing.Version} " +
                $"(created {existing.CreatedUtc:yyyy-MM-dd HH:mm}Z). " +
                $"Exporting will replace it and become version {existing.Version + 1}.");
        }
        else
        {
            HideStatus();
        }
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        using WinFormsFolderBrowserDialog dialog = new()
        {
            Description       = "Select a folder this package can be deployed to",
            UseDescriptionForTitle = true,
        };

        if (dialog.ShowDialog() != WinFormsDialogResult.OK) { return; }

        // Removes a trailing separator so "C:\Deploy\" and "C:\Deploy" are treated as the same
        // folder in the duplicate check; a drive root keeps its own, or "C:" would mean that
        // drive's current folder.
        string folder = Path.TrimEndingDirectorySeparator(dialog.SelectedPath);

        // Compared without regard to case, so "C:\Deploy" and "c:\deploy" count as the same
        // folder.
        if (_targets.Contains(folder, StringComparer.OrdinalIgnoreCase))
        {
            ShowStatus($"\"{folder}\" is already listed.");
            return;
        }

        _targets.Add(folder);
        _log.Info($"Export dialog: added deployment folder '{folder}'.");
        HideStatus();
    }

    private void RemoveFolder_Click(object sender, RoutedEventArgs e)
    {
        if (TargetList.SelectedItem is not string folder) { return; }

        // The same case-insensitive comparison protects the source folder whatever casing the list
        // holds.
        if (string.Equals(folder, _sourceFolder, StringComparison.OrdinalIgnoreCase))
        {
            ShowStatus("The source folder is always included and cannot be removed.");
            return;
        }

        _targets.Remove(folder);
        _log.Info($"Export dialog: removed deployment folder '{folder}'.");
        HideStatus();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        string packageName = PackageNameBox.Text.Trim();

        try
        {
            string packagePath = _export.Export(_sourceFolder, _targets, packageName);
            // The manifest may come back null, which is why the analytics values fall back to
            // empty strings and the summary uses null-conditional access.
            ExportManifest? manifest = _export.TryReadManifest(packagePath);

            // Only the package's version and counts are tracked; the name is deliberately left out.
            Analytics.TrackEvent("Console Menu Editor", "Exported Menus", new System.Collections.Generic.Dictionary<string, string>
            {
                ["Version"] = manifest?.Version.ToString() ?? string.Empty,
                ["Files"]   = manifest?.Files.Count.ToString() ?? string.Empty,
                ["Folders"] = manifest?.TargetFolders.Count.ToString() ?? string.Empty,
            });

            string summary =
                $"Package created:\n{packagePath}\n\n" +
                $"Version   : {manifest?.Version}\n" +
                $"Files     : {manifest?.Files.Count}\n" +
                $"Folders   : {manifest?.TargetFolders.Count}";

            MessageBoxResult choice = MessageBox.Show(this, summary + "\n\nOpen the export folder?",
                "Export Complete", MessageBoxButton.YesNo, MessageBoxImage.Information);

            if (choice == MessageBoxResult.Yes)
            {
                OpenExportFolder(packagePath);
            }

            // Refreshed so the hint now describes the package that was just written.
            UpdateExistingPackageHint();
        }
        catch (System.Exception ex)
        {
            Analytics.TrackException(ex, new System.Collections.Generic.Dictionary<string, string> { ["Operation"] = "export" });

            // Access denied is reported against the export directory, because that is where the
            // package is written.
            if (PrivilegeService.IsAccessDenied(ex))
            {
                _log.Error("Access denied while exporting", ex);
                MessageBox.Show(this, PrivilegeService.BuildAccessDeniedMessage("export the menus", _export.ExportDirectory),
                    "Access Denied", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _log.Error("Export failed", ex);
            MessageBox.Show(this, "The export failed:\n" + ex.Message, "Export Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenExportFolder(string packagePath)
    {
        try
        {
            // Select the file rather than just opening the folder, since the export folder gets busy.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{packagePath}\"") { UseShellExecute = true });
        }
        catch (System.Exception ex)
        {
            // Only logged; the export itself has already succeeded.
            _log.Error($"Could not open the export folder for '{packagePath}'", ex);
        }
    }

    private void ShowStatus(string message)
    {
        StatusText.Text        = message;
        StatusPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Collapsing the panel keeps the last message text, which the next ShowStatus call overwrites.
    /// </summary>
    private void HideStatus() => StatusPanel.Visibility = Visibility.Collapsed;
}
