/*
 * Exercises ActionXmlService against real files in scratch folders: loading a folder, naming new
 * root files, finding or creating nested folder groups, and deleting a root file after a backup.
 * Each test builds its service through NewService, then checks results both in the returned nodes
 * and on disk.
 */
using System.Xml.Linq;
using ConsoleMenu.Models;
using ConsoleMenu.Services;

namespace ConsoleMenu.Tests;

public class ActionXmlServiceTests
{
    [Fact]
    public void LoadFolderSkipsBrokenFilesAndPutsOrderedFilesFirst()
    {
        using Scratch scratch = new();
        string folder = scratch.Folder("Actions");
        scratch.Write(folder, "a.xml", "<ActionDescription DisplayName=\"A\" />");
        // This file has no closing bracket, so it cannot be parsed; the assertion below shows it
        // is left out of the result and does not stop the rest of the load.
        scratch.Write(folder, "b.xml", "<ActionDescription DisplayName=\"B\"");
        scratch.Write(folder, "c.xml", "<ActionDescription DisplayName=\"C\" ConsoleMenuOrder=\"0\" />");

        List<ActionNode> roots = NewService().LoadFolder(folder);

        // C has ConsoleMenuOrder 0 and A has none, so C comes first, and freshly loaded nodes
        // start clean.
        Assert.Equal(["C", "A"], roots.Select(n => n.DisplayName));
        Assert.All(roots, n => Assert.False(n.IsFileDirty));
    }

    [Fact]
    public void CreateRootFileCleansTheNameAndNumbersRepeats()
    {
        using Scratch scratch = new();
        string folder = Path.Combine(scratch.Root, "New");
        ActionXmlService xml = NewService();

        // A slash in the name becomes an underscore, a second file with the same name gets _1, and
        // a blank name falls back to New Action.
        string first = xml.CreateRootFile(folder, new XElement("ActionDescription"), "Tools/Admin");
        string second = xml.CreateRootFile(folder, new XElement("ActionDescription"), "Tools/Admin");
        string unnamed = xml.CreateRootFile(folder, new XElement("ActionDescription"), " ");

        Assert.Equal(Path.Combine(folder, "Tools_Admin.xml"), first);
        Assert.Equal(Path.Combine(folder, "Tools_Admin_1.xml"), second);
        Assert.Equal(Path.Combine(folder, "New Action.xml"), unnamed);
    }

    [Fact]
    public void GetOrCreateFolderPathReusesTheRootGroupAndCreatesWhatIsMissing()
    {
        using Scratch scratch = new();
        string folder = scratch.Folder("Actions");
        string tools = scratch.Write(folder, "tools.xml",
            "<ActionDescription Class=\"Group\" DisplayName=\"Tools\"><ActionGroups><ActionDescription Class=\"Group\" DisplayName=\"Remote\" /></ActionGroups></ActionDescription>");
        ActionXmlService xml = NewService();
        List<ActionNode> roots = xml.LoadFolder(folder);

        (XElement innermost, XElement root, string filePath, bool rootExisted) =
            xml.GetOrCreateFolderPath(folder, roots, ["tools", "remote", "Admin"]);

        Assert.True(rootExisted);
        Assert.Equal(tools, filePath);
        Assert.Same(roots[0].Element, root);
        Assert.Equal("Admin", innermost.Attribute("DisplayName")?.Value);
        Assert.Equal("Remote", innermost.Parent?.Parent?.Attribute("DisplayName")?.Value);

        (innermost, root, filePath, rootExisted) = xml.GetOrCreateFolderPath(folder, roots, ["Reports", "Daily"]);

        Assert.False(rootExisted);
        Assert.Equal(Path.Combine(folder, "Reports.xml"), filePath);
        Assert.True(File.Exists(filePath));
        Assert.Same(root, innermost.Parent?.Parent);
    }

    [Fact]
    public void DeleteRootFileBacksTheFileUpFirst()
    {
        using Scratch scratch = new();
        string folder = scratch.Folder("Actions");
        string file = scratch.Write(folder, "menu.xml", "<ActionDescription DisplayName=\"Gone\" />");
        ActionXmlService xml = NewService();

        // Deleting removes the file but keeps its content in a .old copy in the shared backup
        // folder.
        xml.DeleteRootFile(xml.LoadFolder(folder).Single());

        Assert.False(File.Exists(file));
        Assert.Contains("\"Gone\"", File.ReadAllText(Path.Combine(AppPaths.BackupDirectory, scratch.Name("menu.xml") + ".old")));
    }

    /// <summary>The service as the app builds it, but with no icon service (nodes then resolve no icons).</summary>
    private static ActionXmlService NewService()
    {
        LoggingService log = new();
        // The same LoggingService is shared by the service and its BackupService; the icon service
        // argument is null!.
        return new ActionXmlService(log, new BackupService(log), null!);
    }
}
