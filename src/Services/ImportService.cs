/*
 * Deploys the XML files of a zip package to each target folder its manifest lists. Import checks
 * that the package exists, reads the manifest through ExportService, and rejects a manifest with
 * no target folders. It then writes every .xml entry into each folder in turn. Each folder's
 * failure is caught and recorded, so the remaining folders still run. Without force, a file about
 * to be overwritten is backed up first. With force, ClearFolder backs up and deletes the folder's
 * top-level XML files before anything is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ConsoleMenu.Models;

namespace ConsoleMenu.Services
{
    /// <summary>The outcome of importing a package.</summary>
    public sealed class ImportResult
    {
        /// <summary>
        /// True only when no folder failed; the early-return paths set it false and leave every
        /// counter at zero.
        /// </summary>
        public bool Succeeded { get; init; }
        /// <summary>
        /// Get-only list: the early returns fill it through collection-initializer syntax, and
        /// Import appends its collected errors after construction.
        /// </summary>
        public List<string> Errors { get; } = new();
        public int FoldersProcessed { get; init; }
        public int FilesWritten { get; init; }
        /// <summary>
        /// Summed over all folders from ClearFolder's return values, so it stays zero unless force
        /// is set.
        /// </summary>
        public int FilesDeleted { get; init; }
    }

    /// <summary>
    /// Deploys a package's XML files to every target folder listed in its manifest.
    /// </summary>
    public sealed class ImportService
    {
        private readonly LoggingService _log;
        private readonly BackupService _backup;
        private readonly ExportService _export;

        public ImportService(LoggingService log, BackupService backup, ExportService export)
        {
            _log = log;
            _backup = backup;
            _export = export;
        }

        /// <summary>
        /// Imports the package at <paramref name="packagePath"/>. Existing XML files in
        /// each target folder are backed up and overwritten; with
        /// <paramref name="force"/>, all of them are backed up and removed first.
        /// </summary>
        public ImportResult Import(string packagePath, bool force)
        {
            var errors = new List<string>();
            int foldersProcessed = 0;
            int filesWritten = 0;
            int filesDeleted = 0;

            _log.Info($"Import starting: package '{packagePath}', force={force}.");

            if (!File.Exists(packagePath))
            {
                string message = $"The package does not exist: {packagePath}";
                _log.Error(message);
                return new ImportResult { Succeeded = false, Errors = { message } };
            }

            ExportManifest? manifest = _export.TryReadManifest(packagePath);
            if (manifest is null)
            {
                string message = $"The package has no readable manifest.json: {packagePath}";
                _log.Error(message);
                return new ImportResult { Succeeded = false, Errors = { message } };
            }

            _log.Info($"Package version {manifest.Version}, created {manifest.CreatedUtc:yyyy-MM-dd HH:mm:ss}Z, " +
                      $"modified {manifest.ModifiedUtc:yyyy-MM-dd HH:mm:ss}Z, " +
                      $"produced by {manifest.CreatedBy} {manifest.CreatedByVersion} on {manifest.SourceMachine}.");

            if (manifest.TargetFolders.Count == 0)
            {
                string message = "The package manifest lists no target folders.";
                _log.Error(message);
                return new ImportResult { Succeeded = false, Errors = { message } };
            }

            using ZipArchive archive = ZipFile.OpenRead(packagePath);
            // Filters on Name, the entry's file name without its directory, so directory entries
            // drop out. Two entries with the same name in different zip folders map to one
            // destination, and the later one wins.
            List<ZipArchiveEntry> xmlEntries = archive.Entries
                .Where(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                .ToList();

            _log.Info($"Package contains {xmlEntries.Count} XML file(s) for " +
                      $"{manifest.TargetFolders.Count} target folder(s).");

            foreach (string targetFolder in manifest.TargetFolders)
            {
                try
                {
                    _log.Info($"Deploying to '{targetFolder}'.");
                    // Creates a missing target folder; an existing one is left as is.
                    Directory.CreateDirectory(targetFolder);

                    // Clearing happens before any entry is written, so with force the folder ends
                    // up holding only the package's XML files plus any non-XML files already
                    // there.
                    if (force)
                        filesDeleted += ClearFolder(targetFolder);

                    foreach (ZipArchiveEntry entry in xmlEntries)
                    {
                        string destination = Path.Combine(targetFolder, entry.Name);

                        // The backup is skipped under force because ClearFolder has already backed
                        // up and removed every existing XML file.
                        if (!force && File.Exists(destination))
                            _backup.Backup(destination); // preserve the version being replaced

                        entry.ExtractToFile(destination, overwrite: true);
                        filesWritten++;
                        _log.Debug($"Wrote '{destination}'.");
                    }

                    // Reached only when every entry was written. After a mid-folder failure, the
                    // files already written still count in filesWritten, but the folder is not
                    // counted.
                    foldersProcessed++;
                    _log.Info($"Deployed {xmlEntries.Count} file(s) to '{targetFolder}'.");
                }
                catch (Exception ex)
                {
                    // An access-denied failure gets its own message; any other exception reports
                    // its message text.
                    string message = PrivilegeService.IsAccessDenied(ex)
                        ? $"Access denied writing to '{targetFolder}'. Run the tool as an administrator."
                        : $"Failed to deploy to '{targetFolder}': {ex.Message}";

                    _log.Error(message, ex);
                    errors.Add(message);
                }
            }

            // For example, with three target folders where the second throws: Succeeded is false,
            // FoldersProcessed is 2 and Errors holds one message.
            var result = new ImportResult
            {
                Succeeded = errors.Count == 0,
                FoldersProcessed = foldersProcessed,
                FilesWritten = filesWritten,
                FilesDeleted = filesDeleted,
            };
            result.Errors.AddRange(errors);

            _log.Info($"Import finished: {foldersProcessed} folder(s), {filesWritten} file(s) written, " +
                      $"{filesDeleted} file(s) deleted, {errors.Count} error(s).");

            return result;
        }

        /// <summary>
        /// The force switch: removes the folder's existing XML files before writing.
        /// Each file is backed up first.
        /// </summary>
        private int ClearFolder(string folder)
        {
            // Only files directly in the folder are removed; XML files in subfolders are kept.
            string[] existing = Directory.GetFiles(folder, "*.xml", SearchOption.TopDirectoryOnly);

            if (existing.Length == 0)
            {
                _log.Info($"Force: '{folder}' contains no XML files to remove.");
                return 0;
            }

            _log.Warning($"Force: removing {existing.Length} existing XML file(s) from '{folder}'. " +
                         "Each is backed up first.");

            int deleted = 0;
            foreach (string file in existing)
            {
                try
                {
                    _backup.Backup(file);
                    File.Delete(file);
                    deleted++;
                    _log.Debug($"Force: deleted '{file}' (backed up first).");
                }
                catch (Exception ex)
                {
                    _log.Error($"Force: could not remove '{file}'", ex);
                    // The rethrow reaches Import's per-folder catch, so nothing is written to this
                    // folder. Files already deleted here are not added to FilesDeleted, because
                    // the += never completes.
                    throw; // an incomplete clear defeats the purpose; abort this folder
                }
            }

            _log.Info($"Force: removed {deleted} file(s) from '{folder}'.");
            return deleted;
        }
    }
}
