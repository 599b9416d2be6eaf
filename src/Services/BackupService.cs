using System.IO;
using System.Text.RegularExpressions;
using ConsoleMenu.Models;

namespace ConsoleMenu.Services;

/// <summary>
/// Backup rotation: the most recent backup of a file is named <c>{file}.old</c>. Each time a new
/// backup is taken, any existing <c>.old</c> is moved aside to the first unused numbered name
/// (<c>{file}.old1</c>, then <c>.old2</c>, ...) so nothing is overwritten.
/// </summary>
public sealed class BackupService
{
    private readonly string _backupDirectory;
    private readonly LoggingService _log;

    public string BackupDirectory => _backupDirectory;

    public BackupService(LoggingService log)
    {
        _log = log;
        _backupDirectory = AppPaths.BackupDirectory;
        Directory.CreateDirectory(_backupDirectory);
    }

    /// <summary>Creates the rotated backup for <paramref name="sourceFilePath"/> and returns the new .old path.</summary>
    public string Backup(string sourceFilePath)
    {
        // Recreated in case the folder was removed after construction.
        Directory.CreateDirectory(_backupDirectory);
        string fileName = Path.GetFileName(sourceFilePath);
        // Backups are keyed by file name alone, so same-named files from different folders share
        // one rotation chain.
        string oldPath = Path.Combine(_backupDirectory, fileName + ".old");

        if (File.Exists(oldPath))
        {
            // The first unused number is taken: with a.xml.old and a.xml.old1 present, the current
            // .old becomes a.xml.old2. A deleted number is refilled later, so numbers don't
            // strictly follow age.
            int n = 1;
            string destination;
            do { destination = Path.Combine(_backupDirectory, $"{fileName}.old{n}"); n++; }
            while (File.Exists(destination));
            File.Move(oldPath, destination);
            _log.Info($"Rotated existing backup '{oldPath}' to '{destination}'.");
        }

        // overwrite: false cannot collide here, because any existing .old was just moved aside.
        File.Copy(sourceFilePath, oldPath, overwrite: false);
        _log.Info($"Backed up '{sourceFilePath}' to '{oldPath}'.");
        return oldPath;
    }

    /// <summary>
    /// Enumerates the backup folder, grouping each original file's backups together: the
    /// <c>{original}.old</c> one first, then the numbered rotations newest-first.
    /// </summary>
    public IReadOnlyList<BackupEntry> GetBackups()
    {
        if (!Directory.Exists(_backupDirectory))
        {
            _log.Info($"Backup folder '{_backupDirectory}' does not exist yet; no backups to list.");
            return Array.Empty<BackupEntry>();
        }

        var entries = new List<BackupEntry>();
        foreach (string file in Directory.GetFiles(_backupDirectory))
        {
            string fileName = Path.GetFileName(file);
            Match match = BackupNamePattern.Match(fileName);
            // Files that don't end in ".old" plus optional digits are not listed.
            if (!match.Success)
                continue;

            string original = match.Groups["original"].Value;
            string rotation = match.Groups["number"].Value;
            bool isMostRecent = string.IsNullOrEmpty(rotation);
            var info = new FileInfo(file);

            entries.Add(new BackupEntry
            {
                FilePath = file,
                OriginalFileName = original,
                Generation = isMostRecent ? "Most recent" : "Older (#" + rotation + ")",
                IsMostRecent = isMostRecent,
                VersionDate = info.LastWriteTime,
                SizeInBytes = info.Length,
            });
        }

        // Older rotations are ordered by last write time, not by their number.
        var ordered = entries
            .OrderBy(e => e.OriginalFileName, StringComparer.OrdinalIgnoreCase)
            .ThenByDescending(e => e.IsMostRecent)
            .ThenByDescending(e => e.VersionDate)
            .ToList();
        _log.Info($"Listed {ordered.Count} backup file(s) in '{_backupDirectory}'.");
        return ordered;
    }

    /// <summary>
    /// Restores <paramref name="backup"/> into <c>actionsFolder</c> under its ORIGINAL file name,
    /// after first preserving whatever is at that path right now through the same rotation every
    /// other backup uses, so restoring never destroys the current copy without a trace. Returns
    /// the path restored to.
    /// </summary>
    public string Restore(BackupEntry backup, string actionsFolder)
    {
        // Throws before any change when the backup file is gone.
        if (!File.Exists(backup.FilePath))
            throw new FileNotFoundException("The backup file no longer exists.", backup.FilePath);

        // Read before the current file is backed up: that rotation moves the ".old" backup aside,
        // so restoring the most recent one would otherwise copy back the current file.
        byte[] content = File.ReadAllBytes(backup.FilePath);
        Directory.CreateDirectory(actionsFolder);
        // The target is always the original file name inside actionsFolder, whatever folder the
        // file first came from.
        string targetPath = Path.Combine(actionsFolder, backup.OriginalFileName);
        _log.Info($"Restoring backup '{backup.FilePath}' to '{targetPath}'.");

        // Same rotation rule as Backup() -- preserve whatever's there now before overwriting it.
        if (File.Exists(targetPath))
        {
            string rotated = Backup(targetPath);
            _log.Info($"Current '{targetPath}' preserved as '{rotated}' before restore.");
        }
        else
        {
            _log.Info($"Target '{targetPath}' does not exist; the restore will recreate it.");
        }

        File.WriteAllBytes(targetPath, content);
        _log.Info($"Restored '{backup.BackupFileName}' to '{targetPath}'.");
        return targetPath;
    }

    /// <summary>
    /// The lazy original group takes everything before the final ".old": "Tools.xml.old3" gives
    /// original "Tools.xml" and number "3", while "Tools.xml.old" gives an empty number, the most
    /// recent backup.
    /// </summary>
    private static readonly Regex BackupNamePattern =
        new(@"^(?<original>.+?)\.old(?<number>\d*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
}
