/*
 * Exports a folder's XML files into a package named after the given id under
 * AppPaths.ExportDirectory. Each test then reads the manifest back to check its version, file list
 * and target folders. Every test uses a Scratch, so its files carry a unique prefix and are
 * removed afterwards.
 */
using ConsoleMenu.Models;
using ConsoleMenu.Services;

namespace ConsoleMenu.Tests;

public class ExportServiceTests
{
    [Fact]
    public void ExportAgainUnderTheSameNameIsTheNextVersion()
    {
        using Scratch scratch = new();
        string source = scratch.Folder("Actions");
        scratch.Write(source, "b.xml", "<ActionDescription />");
        scratch.Write(source, "a.xml", "<ActionDescription />");
        // The .txt file sits beside the XML files to show that only .xml files are packaged; the
        // manifest lists just the two prefixed XML names.
        File.WriteAllText(Path.Combine(source, "notes.txt"), "not packaged");
        ExportService export = new(new LoggingService());

        // Both exports use the same id and so write the same path. The manifest version goes from
        // 1 to 2, and CreatedUtc is carried over from the first export.
        string first = export.Export(source, [], scratch.Id);
        ExportManifest firstManifest = export.TryReadManifest(first)!;
        string second = export.Export(source, [], scratch.Id);
        ExportManifest secondManifest = export.TryReadManifest(second)!;

        Assert.Equal(Path.Combine(AppPaths.ExportDirectory, scratch.Id + ExportService.PackageExtension), second);
        Assert.Equal(1, firstManifest.Version);
        Assert.Equal(2, secondManifest.Version);
        Assert.Equal(firstManifest.CreatedUtc, secondManifest.CreatedUtc);
        // The files are expected in name order, a before b, although b was written first.
        Assert.Equal([scratch.Name("a.xml"), scratch.Name("b.xml")], secondManifest.Files);
        // No .tmp file may remain beside the package once Export returns.
        Assert.False(File.Exists(second + ".tmp"));
    }

    [Fact]
    public void TargetsStartWithTheSourceAndDropRepeats()
    {
        using Scratch scratch = new();
        string source = scratch.Folder("Actions");
        scratch.Write(source, "a.xml", "<ActionDescription />");
        string other = scratch.Folder("Other");
        ExportService export = new(new LoggingService());

        // The targets come with a trailing separator, in upper case, blank and repeated. The
        // manifest must still hold source first and other once, so the comparison ignores case and
        // trailing separators and skips blanks.
        string package = export.Export(source,
            [other + Path.DirectorySeparatorChar, source.ToUpperInvariant(), "  ", other.ToUpperInvariant()], scratch.Id);

        Assert.Equal([source, other], export.TryReadManifest(package)!.TargetFolders);
    }

    [Fact]
    public void FolderWithoutXmlOrMissingFolderThrows()
    {
        using Scratch scratch = new();
        string empty = scratch.Folder("Empty");
        ExportService export = new(new LoggingService());

        // An empty folder throws InvalidOperationException and a missing one throws
        // DirectoryNotFoundException, and neither leaves a package behind.
        Assert.Throws<InvalidOperationException>(() => export.Export(empty, [], scratch.Id));
        Assert.Throws<DirectoryNotFoundException>(() => export.Export(Path.Combine(scratch.Root, "Missing"), [], scratch.Id));
        Assert.False(File.Exists(Path.Combine(AppPaths.ExportDirectory, scratch.Id + ExportService.PackageExtension)));
    }
}
