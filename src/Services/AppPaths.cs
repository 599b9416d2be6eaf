namespace ConsoleMenu.Services;

/// <summary>
/// Central place for the application's working folders.
///
/// Data lives under the machine's common application data folder so that it is the same
/// regardless of which user is logged on. Logs are written to <see cref="LogsDirectory"/>,
/// backups are created by <see cref="BackupService"/> in <see cref="BackupDirectory"/>, package
/// exports are written to <see cref="ExportDirectory"/>, and icon files live in
/// <see cref="IconsDirectory"/>.
/// </summary>
public static class AppPaths
{
    private const string CompanyFolder = "Fabrikam";
    private const string ProductFolder = "Console Menu";

    /// <summary>
    /// Resolved once, when the class is first used; every user on the machine gets the same
    /// folders.
    /// </summary>
    public static string Root { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            CompanyFolder, ProductFolder);

    public static string LogsDirectory { get; } = Path.Combine(Root, "Logs");
    public static string BackupDirectory { get; } = Path.Combine(Root, "Backup");
    public static string IconsDirectory { get; } = Path.Combine(Root, "Icons");
    public static string ExportDirectory { get; } = Path.Combine(Root, "Export");

    /// <summary>
    /// The previous (per-user, roaming) folder. Data written here on an earlier run would otherwise
    /// be orphaned once the data moved to common app data, so it is migrated rather than ignored.
    /// </summary>
    public static string LegacyRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            CompanyFolder, ProductFolder);

    /// <summary>
    /// Creates the folders if they don't already exist. Safe to call on every launch.
    /// </summary>
    public static void EnsureCreated()
    {
        // CreateDirectory does nothing for an existing folder and creates missing parents, so Root
        // is created along with the first of these.
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(IconsDirectory);
        Directory.CreateDirectory(ExportDirectory);
    }

    /// <summary>
    /// Moves data written to the legacy per-user folder into <see cref="Root"/>. Only the Logs,
    /// Backup and Icons folders are touched; a file that already exists at the destination is
    /// given a unique name rather than overwritten, and empty legacy folders are removed. Problems
    /// are reported via the returned messages rather than thrown, so a locked file never prevents
    /// startup.
    /// </summary>
    public static IReadOnlyList<string> MigrateFromLegacy()
    {
        var messages = new List<string>();
        try
        {
            if (!Directory.Exists(LegacyRoot))
                return messages;

            messages.Add($"Found data in the previous per-user location '{LegacyRoot}'; migrating to '{Root}'.");

            var foldersToMove = new[]
            {
                ("Logs", LogsDirectory),
                ("Backup", BackupDirectory),
                ("Icons", IconsDirectory),
            };

            foreach (var (folderName, destination) in foldersToMove)
            {
                string source = Path.Combine(LegacyRoot, folderName);
                if (!Directory.Exists(source))
                    continue;

                Directory.CreateDirectory(destination);
                // Only files directly inside each legacy folder are moved. A subfolder holding
                // files keeps that legacy folder from being removed later.
                foreach (string file in Directory.GetFiles(source))
                {
                    string target = Path.Combine(destination, Path.GetFileName(file));
                    try
                    {
                        // If "app.log" already exists at the destination, the file becomes
                        // "app_migrated1.log", or the next free number.
                        if (File.Exists(target))
                            target = MakeUniquePath(destination, Path.GetFileName(file));
                        File.Move(file, target);
                        messages.Add($"Migrated '{file}' to '{target}'.");
                    }
                    catch (Exception ex)
                    {
                        // A failure on one file is recorded and the loop continues with the rest.
                        messages.Add($"Could not migrate '{file}': {ex.Message}");
                    }
                }
            }

            // Runs after all moves, so only folders the migration actually emptied are deleted.
            RemoveLegacyFolders(messages);
        }
        catch (Exception ex)
        {
            messages.Add($"Migration from the legacy folder failed: {ex.Message}");
        }
        return messages;
    }

    private static void RemoveLegacyFolders(List<string> messages)
    {
        foreach (string folderName in new[] { "Logs", "Backup", "Icons" })
        {
            string directory = Path.Combine(LegacyRoot, folderName);
            if (!Directory.Exists(directory))
                continue;

            if (!IsEffectivelyEmpty(directory))
            {
                messages.Add($"Legacy folder '{directory}' still contains files and was left in place.");
                continue;
            }

            TryDeleteDirectory(directory, messages);
        }

        // The legacy root is removed only when no file remains anywhere under it and no subfolders
        // are left, so any other folder kept there leaves it in place.
        if (Directory.Exists(LegacyRoot) && IsEffectivelyEmpty(LegacyRoot) && Directory.GetDirectories(LegacyRoot).Length == 0)
        {
            TryDeleteDirectory(LegacyRoot, messages);
            return;
        }

        // Because the legacy root still exists, the next launch finds it and runs the migration
        // again.
        if (Directory.Exists(LegacyRoot))
            messages.Add($"Legacy folder '{LegacyRoot}' could not be fully removed yet; it will be retried the next time the application starts.");
    }

    private static void TryDeleteDirectory(string path, List<string> messages)
    {
        try
        {
            // Recursive deletion removes the nested empty directories that IsEffectivelyEmpty
            // ignored.
            Directory.Delete(path, recursive: true);
            messages.Add($"Removed the empty legacy folder '{path}'.");
        }
        catch (Exception ex)
        {
            messages.Add($"Could not remove the legacy folder '{path}': {ex.Message}");
        }
    }

    /// <summary>An old folder may still contain nested empty directories; those count as empty too.</summary>
    private static bool IsEffectivelyEmpty(string directory) =>
        Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Length == 0;

    private static string MakeUniquePath(string directory, string fileName)
    {
        string baseName = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        int counter = 1;
        string candidate;
        // The counter starts at 1 and the first name not on disk is used.
        do { candidate = Path.Combine(directory, $"{baseName}_migrated{counter}{extension}"); counter++; }
        while (File.Exists(candidate));
        return candidate;
    }
}
