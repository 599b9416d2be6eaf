/*
 * Builds packages with ExportService and imports them with ImportService to check deployment,
 * backups and failure results. An import writes each packaged file into every folder in the
 * manifest's target list. Any file it replaces is copied to AppPaths.BackupDirectory under its own
 * name plus ".old". With force, the import also removes XML files the package does not hold.
 * NewImportService wires all three services to one shared LoggingService.
 */
using System.IO.Compression;
using ConsoleMenu.Services;

namespace ConsoleMenu.Tests;

public class ImportServiceTests
{
    [Fact]
    public void ImportDeploysToEveryTargetAfterBackingUpReplacedFiles()
    {
        using Scratch scratch = new();
        string source = scratch.Folder("Actions");
        string second = scratch.Folder("Second");
        string first = scratch.Write(source, "first.xml", "<ActionDescription DisplayName=\"One\" />");
        scratch.Write(source, "second.xml", "<ActionDescription DisplayName=\"Two\" />");
        ImportService import = NewImportService(out ExportService export);
        string package = export.Export(source, [second], scratch.Id);
        // first.xml is changed after export, so the import replaces a differing file and the
        // backup must hold the changed text.
        File.WriteAllText(first, "<ActionDescription DisplayName=\"Changed\" />");

        ImportResult result = import.Import(package, force: false);

        Assert.True(result.Succeeded);
        // Two target folders times two packaged files gives FilesWritten of 4. The unchanged
        // second.xml in source still counts as written.
        Assert.Equal(2, result.FoldersProcessed);
        Assert.Equal(4, result.FilesWritten);
        foreach (string folder in new[] { source, second })
        {
            Assert.Contains("\"One\"", File.ReadAllText(Path.Combine(folder, scratch.Name("first.xml"))));
            Assert.Contains("\"Two\"", File.ReadAllText(Path.Combine(folder, scratch.Name("second.xml"))));
        }

        string backup = Path.Combine(AppPaths.BackupDirectory, scratch.Name("first.xml") + ".old");
        Assert.Contains("\"Changed\"", File.ReadAllText(backup));
    }

    [Fact]
    public void ForceBacksUpAndRemovesXmlFilesThePackageDoesNotHold()
    {
        using Scratch scratch = new();
        string source = scratch.Folder("Actions");
        scratch.Write(source, "menu.xml", "<ActionDescription />");
        ImportService import = NewImportService(out ExportService export);
        string package = export.Export(source, [], scratch.Id);
        // extra.xml is created after export, so the package does not hold it.
        string extra = scratch.Write(source, "extra.xml", "<ActionDescription DisplayName=\"Extra\" />");
        string notes = Path.Combine(source, "notes.txt");
        File.WriteAllText(notes, "kept");

        ImportResult result = import.Import(package, force: true);

        Assert.True(result.Succeeded);
        // FilesDeleted is expected to be 2, yet afterwards only extra.xml is gone and menu.xml
        // exists again.
        Assert.Equal(2, result.FilesDeleted);
        Assert.False(File.Exists(extra));
        // notes.txt survives because force removes only XML files.
        Assert.True(File.Exists(notes));
        Assert.True(File.Exists(Path.Combine(source, scratch.Name("menu.xml"))));
        Assert.Contains("\"Extra\"", File.ReadAllText(Path.Combine(AppPaths.BackupDirectory, scratch.Name("extra.xml") + ".old")));
    }

    [Fact]
    public void UnusablePackagesFailWithTheirError()
    {
        using Scratch scratch = new();
        ImportService import = NewImportService(out _);

        // Three unusable inputs are tested: a path that does not exist, a zip without a manifest
        // entry, and a zip whose manifest lists an empty targetFolders array.
        string withoutManifest = Path.Combine(scratch.Root, "bare.zip");
        using (ZipArchive archive = ZipFile.Open(withoutManifest, ZipArchiveMode.Create))
        {
            archive.CreateEntry("a.xml");
        }

        string withoutTargets = Path.Combine(scratch.Root, "notargets.zip");
        using (ZipArchive archive = ZipFile.Open(withoutTargets, ZipArchiveMode.Create))
        {
            using StreamWriter writer = new(archive.CreateEntry(ExportService.ManifestEntryName).Open());
            // The manifest is written with camel-case property names, which the import reads, so
            // that the failure comes from the empty target list.
            writer.Write("{\"version\": 3, \"targetFolders\": []}");
        }

        AssertFails(import.Import(Path.Combine(scratch.Root, "missing.pkg"), force: false), "does not exist");
        AssertFails(import.Import(withoutManifest, force: false), "no readable manifest.json");
        // Passing force: true shows that forcing does not get past an empty target list.
        AssertFails(import.Import(withoutTargets, force: true), "lists no target folders");
    }

    /// <summary>
    /// Each failure must report exactly one error containing the expected text and must have
    /// written no files.
    /// </summary>
    private static void AssertFails(ImportResult result, string error)
    {
        Assert.False(result.Succeeded);
        Assert.Contains(error, Assert.Single(result.Errors));
        Assert.Equal(0, result.FilesWritten);
    }

    /// <summary>The services as the command line's import creates them.</summary>
    private static ImportService NewImportService(out ExportService export)
    {
        LoggingService log = new();
        export = new ExportService(log);
        return new ImportService(log, new BackupService(log), export);
    }
}
