/*
 * Checks that MigrateFromLegacy moves logs, backups and icons from the legacy root into the
 * current folders and then removes the legacy root. The finally block deletes the legacy root when
 * the test leaves it behind, so a failed run does not affect later runs.
 */
using ConsoleMenu.Services;

namespace ConsoleMenu.Tests;

public class AppPathsTests
{
    [Fact]
    public void MigrationMovesLegacyFilesAndRemovesTheEmptiedFolders()
    {
        using Scratch scratch = new();
        // The current folders must exist before the test writes a current app.log into
        // LogsDirectory.
        AppPaths.EnsureCreated();
        try
        {
            string legacyLogs = Directory.CreateDirectory(Path.Combine(AppPaths.LegacyRoot, "Logs")).FullName;
            string legacyBackup = Directory.CreateDirectory(Path.Combine(AppPaths.LegacyRoot, "Backup")).FullName;
            // Icons holds an empty Empty subfolder, so the final check shows that nested folders
            // left empty are removed too.
            string legacyIcons = Directory.CreateDirectory(Path.Combine(AppPaths.LegacyRoot, "Icons", "Empty")).Parent!.FullName;
            scratch.Write(legacyLogs, "app.log", "old log");
            // This clashes with the legacy app.log: the current file keeps its name and the legacy
            // one arrives as app_migrated1.log.
            scratch.Write(AppPaths.LogsDirectory, "app.log", "new log");
            scratch.Write(legacyBackup, "menu.xml.old", "backup");
            scratch.Write(legacyIcons, "tool.ico", "icon");

            IReadOnlyList<string> messages = AppPaths.MigrateFromLegacy();

            Assert.Equal("new log", File.ReadAllText(Path.Combine(AppPaths.LogsDirectory, scratch.Name("app.log"))));
            Assert.Equal("old log", File.ReadAllText(Path.Combine(AppPaths.LogsDirectory, scratch.Name("app_migrated1.log"))));
            Assert.Equal("backup", File.ReadAllText(Path.Combine(AppPaths.BackupDirectory, scratch.Name("menu.xml.old"))));
            Assert.Equal("icon", File.ReadAllText(Path.Combine(AppPaths.IconsDirectory, scratch.Name("tool.ico"))));
            Assert.False(Directory.Exists(AppPaths.LegacyRoot));
            Assert.DoesNotContain(messages, m => m.StartsWith("Could not"));
        }
        finally
        {
            if (Directory.Exists(AppPaths.LegacyRoot))
            {
                Directory.Delete(AppPaths.LegacyRoot, recursive: true);
            }
        }
    }
}
