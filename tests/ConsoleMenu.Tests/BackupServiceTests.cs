/*
 * Checks BackupService rotation, listing and restore, with every backup written to the shared
 * AppPaths.BackupDirectory. The newest backup takes a .old suffix, and older generations add a
 * number after it.
 */
using ConsoleMenu.Models;
using ConsoleMenu.Services;

namespace ConsoleMenu.Tests;

public class BackupServiceTests
{
    [Fact]
    public void EachBackupMovesTheLastOneToTheNextFreeNumber()
    {
        using Scratch scratch = new();
        string file = scratch.Write(scratch.Root, "menu.xml", "v1");
        BackupService backup = new(new LoggingService());

        // Each call writes the current content to .old and moves the previous .old to the next
        // free number: after three backups .old holds v3, .old1 v1 and .old2 v2.
        string path = backup.Backup(file);
        File.WriteAllText(file, "v2");
        backup.Backup(file);
        File.WriteAllText(file, "v3");
        backup.Backup(file);

        Assert.Equal(Path.Combine(AppPaths.BackupDirectory, scratch.Name("menu.xml") + ".old"), path);
        Assert.Equal("v3", File.ReadAllText(path));
        Assert.Equal("v1", File.ReadAllText(path + "1"));
        Assert.Equal("v2", File.ReadAllText(path + "2"));
    }

    [Fact]
    public void BackupsAreGroupedByFileMostRecentFirst()
    {
        using Scratch scratch = new();
        string second = scratch.Write(scratch.Root, "b.xml", "b");
        string first = scratch.Write(scratch.Root, "a.xml", "a");
        BackupService backup = new(new LoggingService());
        backup.Backup(second);
        backup.Backup(first);
        string older = backup.Backup(first) + "1";
        // Setting .old1's write time an hour ahead shows that ordering within a file's group
        // follows generation, not write time.
        File.SetLastWriteTime(older, DateTime.Now.AddHours(1));
        // A file without the backup suffix in the backup folder does not appear among the entries.
        File.WriteAllText(Path.Combine(AppPaths.BackupDirectory, scratch.Name("stray.txt")), "not a backup");

        List<BackupEntry> entries = backup.GetBackups().Where(e => e.OriginalFileName.StartsWith(scratch.Id)).ToList();

        Assert.Equal([scratch.Name("a.xml"), scratch.Name("a.xml"), scratch.Name("b.xml")], entries.Select(e => e.OriginalFileName));
        // The most recent backup leads its file even when an older rotation was written later.
        Assert.Equal(["Most recent", "Older (#1)", "Most recent"], entries.Select(e => e.Generation));
        Assert.Equal(older, entries[1].FilePath);
    }

    [Fact]
    public void RestoreWritesTheOriginalNameAfterBackingUpTheCurrentFile()
    {
        using Scratch scratch = new();
        string folder = scratch.Folder("Actions");
        string file = scratch.Write(folder, "menu.xml", "saved");
        BackupService backup = new(new LoggingService());
        backup.Backup(file);
        File.WriteAllText(file, "edited");
        BackupEntry mostRecent = backup.GetBackups().Single(e => e.OriginalFileName == scratch.Name("menu.xml"));

        // Restore first backs up the edited file, so the saved content moves to .old1 and the
        // edited content becomes .old.
        string restored = backup.Restore(mostRecent, folder);

        Assert.Equal(file, restored);
        Assert.Equal("saved", File.ReadAllText(file));
        // The file that was there is now the most recent backup, and the restored one the older.
        string path = Path.Combine(AppPaths.BackupDirectory, scratch.Name("menu.xml") + ".old");
        Assert.Equal("edited", File.ReadAllText(path));
        Assert.Equal("saved", File.ReadAllText(path + "1"));

        File.Delete(path + "1");
        File.Delete(path);
        // With both backups deleted, Restore throws FileNotFoundException and the current file
        // keeps its content.
        Assert.Throws<FileNotFoundException>(() => backup.Restore(mostRecent, folder));
        Assert.Equal("saved", File.ReadAllText(file));
    }
}
