using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using ConsoleMenu.Models;
using ConsoleMenu.Services;

namespace ConsoleMenu.ViewModels;

/// <summary>
/// State and commands behind the main window: the loaded action files, the selected node, and
/// saving with the unsaved-changes prompt. Dialogs are asked for through the Request callbacks,
/// which the window assigns.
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
