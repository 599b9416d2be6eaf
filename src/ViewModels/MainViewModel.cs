using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using ConsoleMenu.Models;
using ConsoleMenu.Services;

namespace ConsoleMenu.ViewModels;

/// <summary>
/// State and commands behind the main window: the loaded action files, the selected node, the
/// editing commands, and saving with the unsaved-changes prompt. Dialogs are asked for through the
/// Request callbacks, which the window assigns.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly LoggingService _log;
    private readonly BackupService _backupService;
    private readonly ActionXmlService _xmlService;
    private readonly ConsoleDetectionService _consoleDetection;
    private ActionNode? _selectedNode;

    public event PropertyChangedEventHandler? PropertyChanged;

    public MainViewModel(string folderPath, LoggingService log, BackupService backupService, ActionXmlService xmlService,
        ConsoleDetectionService consoleDetection, string iconDirectory)
    {
        FolderPath = folderPath;
        _log = log;
        _backupService = backupService;
        _xmlService = xmlService;
        _consoleDetection = consoleDetection;
        IconDirectory = iconDirectory;

        SaveCommand = new RelayCommand(_ => Save(), _ => RootNodes.Any(n => n.IsFileDirty));
        AddCommand = new RelayCommand(_ => Add());
        CloneCommand = new RelayCommand(_ => Clone(SelectedNode!), _ => SelectedNode is not null);
        RenameCommand = new RelayCommand(_ => Rename(SelectedNode!), _ => SelectedNode is not null);
        DeleteCommand = new RelayCommand(_ => Delete(SelectedNode!), _ => SelectedNode is not null);
        MoveUpCommand = new RelayCommand(_ => Move(SelectedNode!, -1), _ => CanMove(-1));
        MoveDownCommand = new RelayCommand(_ => Move(SelectedNode!, 1), _ => CanMove(1));
        BackupSelectedCommand = new RelayCommand(_ => BackupSelected(SelectedNode!), _ => SelectedNode is not null);
        // The raw pane shows the whole file only while a top-level node is selected.
        ApplyRawXmlCommand = new RelayCommand(text => ApplyRawXml(SelectedNode!, text as string ?? string.Empty),
            _ => SelectedNode is { IsRoot: true });

        // Nothing else loads the folder before the window shows.
        Load();
    }

    /// <summary>The actions folder the files are loaded from and saved to.</summary>
    public string FolderPath { get; }

    /// <summary>The folder the icon store keeps icon files in.</summary>
    public string IconDirectory { get; }

    /// <summary>One node per action file, in the stored order.</summary>
    public ObservableCollection<ActionNode> RootNodes { get; } = [];

    /// <summary>The node shown in the editing panel; null when nothing is selected.</summary>
    public ActionNode? SelectedNode
    {
        get => _selectedNode;
        set
        {
            _selectedNode = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Shows the add dialog for the given folder (null = top level); null when cancelled.</summary>
    public Func<ActionNode?, NewItemRequest?>? RequestNewItem { get; set; }

    /// <summary>Shows the clone dialog for the given node; null when cancelled.</summary>
    public Func<ActionNode, CloneRequest?>? RequestClone { get; set; }

    /// <summary>Shows the rename dialog for the given node; null when cancelled.</summary>
    public Func<ActionNode, string?>? RequestRename { get; set; }

    /// <summary>Saves every file with unsaved changes.</summary>
    public ICommand SaveCommand { get; }

    /// <summary>Adds an action, folder or separator inside the selected folder, or at the top level.</summary>
    public ICommand AddCommand { get; }

    /// <summary>Copies the selected node into a chosen folder under a chosen name.</summary>
    public ICommand CloneCommand { get; }

    /// <summary>Renames the selected node.</summary>
    public ICommand RenameCommand { get; }

    /// <summary>Deletes the selected node; a top-level node takes its file with it.</summary>
    public ICommand DeleteCommand { get; }

    /// <summary>Moves the selected top-level node one place up.</summary>
    public ICommand MoveUpCommand { get; }

    /// <summary>Moves the selected top-level node one place down.</summary>
    public ICommand MoveDownCommand { get; }

    /// <summary>Backs up the file the selected node belongs to.</summary>
    public ICommand BackupSelectedCommand { get; }

    /// <summary>Writes the raw XML pane's text (the parameter) over the selected top-level node's file.</summary>
    public ICommand ApplyRawXmlCommand { get; }

    /// <summary>Rebuilds the tree from the files on disk, dropping any unsaved changes and the selection.</summary>
    public void Load()
    {
        RootNodes.Clear();
        foreach (ActionNode node in _xmlService.LoadFolder(FolderPath))
        {
            RootNodes.Add(node);
        }

        SelectedNode = null;
    }

    /// <summary>
    /// Settles unsaved changes before something replaces the tree: true when there are none, or
    /// when the user saved them (and the save worked) or chose to discard them.
    /// </summary>
    public bool ConfirmDiscardOrSave()
    {
        List<ActionNode> dirty = RootNodes.Where(n => n.IsFileDirty).ToList();
        if (dirty.Count == 0)
        {
            return true;
        }

        MessageBoxResult choice = MessageBox.Show(
            "These files have unsaved changes:\n\n" + string.Join("\n", dirty.Select(n => n.FileName)) +
            "\n\nSave them first? Choosing No discards the changes.",
            "Unsaved Changes", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

        switch (choice)
        {
            case MessageBoxResult.Yes:
                return Save();
            case MessageBoxResult.No:
                _log.Info($"Discarded unsaved changes in {dirty.Count} file(s).");
                Load();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Reminds the user to restart a running console, once per console instance.</summary>
    public void NotifyIfConsoleRunning()
    {
        if (_consoleDetection.ShouldWarn(out int consoleCount))
        {
            MessageBox.Show(ConsoleDetectionService.BuildRestartMessage(consoleCount), "Restart the Console",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Add()
    {
        // Inside the selected folder, beside the selected item, or at the top level.
        ActionNode? target = SelectedNode is { IsGroup: true } ? SelectedNode : SelectedNode?.Parent;
        NewItemRequest? request = RequestNewItem?.Invoke(target);
        if (request is null)
        {
            return;
        }

        // The dialog keeps the text of fields it hides, so only the kind's own fields are used.
        bool isSeparator = request.Kind == NewItemKind.Separator;
        bool isAction = request.Kind == NewItemKind.Action;
        string actionClass = request.Kind switch
        {
            NewItemKind.Folder => "Group",
            NewItemKind.Separator => "Separator",
            _ => "Executable",
        };
        XElement element = _xmlService.CreateActionElement(actionClass,
            isSeparator ? string.Empty : request.DisplayName,
            isSeparator ? null : request.Description,
            isAction ? request.Executable : string.Empty,
            isAction ? request.Parameters : string.Empty,
            isSeparator ? string.Empty : request.IconPath);

        if (target is not null)
        {
            _xmlService.AddChildFormatted(_xmlService.GetOrCreateChildContainer(target.Element), element);
            ActionNode node = new(element, target);
            target.Children.Add(node);
            node.MarkDirty();
            _log.Info($"Added a {request.Kind} inside '{target.TreeLabel}'.");
            return;
        }

        // A root node gets its icons only from LoadFolder, so a new file means a reload, which
        // must not drop unsaved work.
        if (!ConfirmDiscardOrSave())
        {
            return;
        }

        try
        {
            _xmlService.CreateRootFile(FolderPath, element, request.DisplayName);
        }
        catch (Exception ex)
        {
            _log.Error("Failed to create a new action file", ex);
            ShowFailure("create the file", FolderPath, ex);
            return;
        }

        Load();
    }

    private void Clone(ActionNode source)
    {
        CloneRequest? request = RequestClone?.Invoke(source);
        if (request is null || !ConfirmDiscardOrSave())
        {
            return;
        }

        XElement copy = new(source.Element);
        if (!string.IsNullOrWhiteSpace(request.DisplayName))
        {
            copy.SetAttributeValue("DisplayName", request.DisplayName);
            copy.SetAttributeValue("MnemonicDisplayName", request.DisplayName);
        }

        try
        {
            if (request.FolderPath.Count == 0)
            {
                _xmlService.CreateRootFile(FolderPath, copy, copy.Attribute("DisplayName")?.Value ?? string.Empty);
            }
            else
            {
                (XElement innermost, XElement root, string filePath, bool rootExisted) =
                    _xmlService.GetOrCreateFolderPath(FolderPath, RootNodes, request.FolderPath);
                _xmlService.AddChildFormatted(_xmlService.GetOrCreateChildContainer(innermost), copy);
                // A new root file was written before its nested folders and the copy were added.
                if (rootExisted)
                {
                    _xmlService.Save(RootNodes.First(n => n.Element == root));
                }
                else
                {
                    _xmlService.SaveRawFile(filePath, root);
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to clone '{source.TreeLabel}'", ex);
            ShowFailure("clone the item", FolderPath, ex);
        }

        Load();
    }

    private void Rename(ActionNode node)
    {
        string? name = RequestRename?.Invoke(node);
        if (name is null)
        {
            return;
        }

        // Both names are kept the same, as new actions are written.
        node.DisplayName = name;
        node.MnemonicDisplayName = name;
    }

    private void Delete(ActionNode node)
    {
        if (MessageBox.Show($"Delete \"{node.TreeLabel}\"?", "Delete", MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        if (node.Parent is null)
        {
            try
            {
                _xmlService.DeleteRootFile(node);
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to delete '{node.FilePath}'", ex);
                ShowFailure("delete the file", node.FilePath!, ex);
                return;
            }

            RootNodes.Remove(node);
            return;
        }

        node.Element.Remove();
        node.Parent.Children.Remove(node);
        node.Parent.MarkDirty();
    }

    private bool CanMove(int offset)
    {
        int index = SelectedNode is { IsRoot: true } ? RootNodes.IndexOf(SelectedNode) : -1;
        return index >= 0 && index + offset >= 0 && index + offset < RootNodes.Count;
    }

    /// <summary>
    /// Swaps a top-level node with its neighbour. The order is the ConsoleMenuOrder attribute that
    /// LoadFolder sorts by, and files without it sort last, so every file takes its place and
    /// becomes dirty.
    /// </summary>
    private void Move(ActionNode node, int offset)
    {
        int index = RootNodes.IndexOf(node);
        RootNodes.Move(index, index + offset);
        for (int i = 0; i < RootNodes.Count; i++)
        {
            RootNodes[i].SortOrder = i;
        }
    }

    private void BackupSelected(ActionNode node)
    {
        ActionNode root = node;
        while (root.Parent is not null)
        {
            root = root.Parent;
        }

        try
        {
            string backupPath = _backupService.Backup(root.FilePath!);
            MessageBox.Show($"The file was backed up to:\n{backupPath}", "Backup Created", MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to back up '{root.FilePath}'", ex);
            ShowFailure("back up the file", root.FilePath!, ex);
        }
    }

    private void ApplyRawXml(ActionNode root, string text)
    {
        XElement parsed;
        try
        {
            parsed = XElement.Parse(text, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException ex)
        {
            MessageBox.Show($"The XML is not valid, so nothing was written:\n{ex.Message}", "Invalid XML",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string filePath = root.FilePath!;
        if (!ConfirmDiscardOrSave())
        {
            return;
        }

        try
        {
            _backupService.Backup(filePath);
            _xmlService.SaveRawFile(filePath, parsed);
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to write '{filePath}'", ex);
            ShowFailure("save the file", filePath, ex);
            return;
        }

        Load();
    }

    /// <summary>Saves each dirty file, stopping at the first failure; false when one failed.</summary>
    private bool Save()
    {
        foreach (ActionNode root in RootNodes.Where(n => n.IsFileDirty).ToList())
        {
            try
            {
                _xmlService.Save(root);
            }
            catch (Exception ex)
            {
                ShowFailure("save the file", root.FilePath!, ex);
                return false;
            }
        }

        NotifyIfConsoleRunning();
        return true;
    }

    /// <summary>Reports a failed file operation, with the elevation advice when access was denied.</summary>
    private static void ShowFailure(string operation, string path, Exception ex)
    {
        if (PrivilegeService.IsAccessDenied(ex))
        {
            MessageBox.Show(PrivilegeService.BuildAccessDeniedMessage(operation, path), "Access Denied",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show($"Could not {operation}:\n{path}\n\n{ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
