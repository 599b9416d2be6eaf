/*
 * Runs MainViewModel commands over a folder of action XML files and checks the node tree and the
 * saved files. NewModel builds the services, and RootNodes is already filled when it returns.
 * SaveDirtyFiles saves each root whose file has unsaved changes, and Load re-reads the folder, so
 * the assertions show what actually reached disk.
 */
using ConsoleMenu.Models;
using ConsoleMenu.Services;
using ConsoleMenu.ViewModels;

namespace ConsoleMenu.Tests;

/// <summary>
/// The main window's commands whose methods show no message box; Save is done as the view model
/// does it, through ActionXmlService.Save on each file with unsaved changes.
/// </summary>
public class MainViewModelTests
{
    [Fact]
    public void MoveUpThenSaveKeepsTheShownOrderAfterAReload()
    {
        using Scratch scratch = new();
        string folder = scratch.Folder("Actions");
        foreach (string name in new[] { "A", "B", "C", "D" })
        {
            scratch.Write(folder, name + ".xml", $"<ActionDescription Class=\"Executable\" DisplayName=\"{name}\" />");
        }

        MainViewModel model = NewModel(folder, out ActionXmlService xml);
        // Each of A to D is one file with one root action, so index 2 is C, and moving it up puts
        // it before B.
        model.SelectedNode = model.RootNodes[2];

        model.MoveUpCommand.Execute(null);
        SaveDirtyFiles(model, xml);
        // Reloading reads the files again, so the expected order A, C, B, D proves the moved order
        // was written by Save.
        model.Load();

        Assert.Equal(["A", "C", "B", "D"], model.RootNodes.Select(n => n.DisplayName));
    }

    [Fact]
    public void AddBesideTheSelectedChildPutsTheActionInItsFolder()
    {
        using Scratch scratch = new();
        string folder = scratch.Folder("Actions");
        scratch.Write(folder, "tools.xml",
            "<ActionDescription Class=\"Group\" DisplayName=\"Tools\">\n  <ActionGroups>\n    <ActionDescription Class=\"Executable\" DisplayName=\"Ping\" />\n  </ActionGroups>\n</ActionDescription>");
        MainViewModel model = NewModel(folder, out ActionXmlService xml);
        model.SelectedNode = model.RootNodes[0].Children[0];
        // RequestNewItem is set to a delegate returning an action request with a name, command and
        // parameters, so AddCommand runs without a dialog.
        model.RequestNewItem = _ => new NewItemRequest(NewItemKind.Action, "Trace", "", "cmd.exe", "/c tracert", "");

        model.AddCommand.Execute(null);

        // With Tools's child selected, the new action goes into the Tools group, so the root of
        // tools.xml is the one marked dirty.
        Assert.True(model.RootNodes[0].IsFileDirty);
        SaveDirtyFiles(model, xml);
        // LoadFolder reads the saved file afresh to confirm Trace holds its executable path and
        // parameters.
        ActionNode added = xml.LoadFolder(folder).Single().Children.Single(n => n.DisplayName == "Trace");
        Assert.Equal("cmd.exe", added.ExecutableFilePath);
        Assert.Equal("/c tracert", added.ExecutableParameters);
    }

    [Fact]
    public void RenameSetsBothNamesAndMarksTheFileUnsaved()
    {
        using Scratch scratch = new();
        string folder = scratch.Folder("Actions");
        scratch.Write(folder, "menu.xml", "<ActionDescription Class=\"Executable\" DisplayName=\"Old\" MnemonicDisplayName=\"&amp;Old\" />");
        MainViewModel model = NewModel(folder, out _);
        ActionNode node = model.RootNodes[0];
        model.SelectedNode = node;
        // The delegate returns the new name, so RenameCommand runs without a prompt.
        model.RequestRename = _ => "New";

        model.RenameCommand.Execute(null);

        Assert.Equal("New", node.DisplayName);
        // MnemonicDisplayName was "&Old" and becomes plain "New" with no ampersand.
        Assert.Equal("New", node.MnemonicDisplayName);
        Assert.True(node.IsFileDirty);
    }

    /// <summary>Builds the view model as App.OnStartup does, with no icon service.</summary>
    private static MainViewModel NewModel(string folder, out ActionXmlService xml)
    {
        LoggingService log = new();
        BackupService backup = new(log);
        xml = new ActionXmlService(log, backup, null!);
        return new MainViewModel(folder, log, backup, xml, new ConsoleDetectionService(log), AppPaths.IconsDirectory);
    }

    private static void SaveDirtyFiles(MainViewModel model, ActionXmlService xml)
    {
        // ToList collects the dirty roots before any Save runs.
        foreach (ActionNode root in model.RootNodes.Where(n => n.IsFileDirty).ToList())
        {
            xml.Save(root);
        }
    }
}
