using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ConsoleMenu.Models;
using ConsoleMenu.Services;
using ConsoleMenu.ViewModels;

namespace ConsoleMenu.Views;

/// <summary>
/// Hosts the toolbar, action tree, and rich editing panel. Owns the dialogs the view
/// model asks for but cannot show: add node, clone, and rename.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Number of characters the raw XML pane is sized to show before it scrolls horizontally.
    /// Named commands can be longer than this, so it is a compromise between width and scrolling.
    /// </summary>
    private const int RawXmlMaxCharacters = 190;

    private readonly MainViewModel _viewModel;
    private readonly LoggingService _log;
    private readonly IconStore _iconStore;
    private readonly BackupService _backupService;
    private readonly ExportService _exportService;

    /// <summary>Max width last applied to <see cref="RawXmlBox"/>, so the DPI handler only redraws on change.</summary>
    private double _appliedRawXmlMaxWidth;

    public MainWindow(MainViewModel viewModel, LoggingService log, IconStore iconStore, BackupService backupService, ExportService exportService)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _log = log;
        _iconStore = iconStore;
        _backupService = backupService;
        _exportService = exportService;
        DataContext = viewModel;
        
        // The view model raises these callbacks to get dialog results; each returns null when the
        // user cancels.
        viewModel.RequestNewItem = ShowAddDialog;
        viewModel.RequestClone = ShowCloneDialog;
        viewModel.RequestRename = ShowRenameDialog;

        // MaxWidth is set in device-independent pixels, so the character cap must be re-measured
        // once the window has a monitor DPI and again whenever the window moves to another one.
        Loaded += (_, _) => ApplyRawXmlMaxWidth();
        DpiChanged += (_, _) => ApplyRawXmlMaxWidth();
    }

    private NewItemRequest? ShowAddDialog(ActionNode? target)
    {
        // A null target means a top-level item, which the scope text tells the user becomes its
        // own XML file.
        string scope = target is null
            ? "A new top-level item will be created as its own XML file in the actions folder."
            : $"The new item will be added inside \"{target.TreeLabel}\".";

        AddNodeWindow dialog = new(scope, _iconStore, _log) { Owner = this };

        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        return new NewItemRequest(dialog.ItemKind, dialog.ItemDisplayName, dialog.ItemDescription,
            dialog.ItemExecutable, dialog.ItemParameters, dialog.ItemIconPath);
    }

    private CloneRequest? ShowCloneDialog(ActionNode source)
    {
        CloneNodeWindow dialog = new(source, _viewModel.RootNodes, _log) { Owner = this };

        return dialog.ShowDialog() == true
            ? new CloneRequest(dialog.FolderPathSegments, dialog.DisplayName)
            : null;
    }

    private string? ShowRenameDialog(ActionNode node)
    {
        // The kind word only changes the dialog title, so groups read as folders and the rest as
        // items.
        RenameNodeWindow dialog = new(node.TreeLabel, node.IsGroup ? "folder" : "item", _log) { Owner = this };
        return dialog.ShowDialog() == true ? dialog.NewName : null;
    }

    /// <summary>
    /// Sizes the raw XML pane to hold <see cref="RawXmlMaxCharacters"/> average glyphs
    /// plus its padding and border. Beyond that cap the pane scrolls horizontally instead.
    /// Called when the window loads and whenever it moves between monitors of differing DPI.
    /// </summary>
    private void ApplyRawXmlMaxWidth()
    {
        if (RawXmlBox is null)
        {
            // DpiChanged can fire during InitializeComponent, before the named element exists.
            return;
        }

        // Zeros act as an average-width glyph, so the cap fits about 190 typical characters rather
        // than the widest ones.
        string sample = new('0', RawXmlMaxCharacters);

        // Passing the current PixelsPerDip keeps the measured width right on high-DPI monitors.
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        FormattedText text = new(
            sample,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Windows.FlowDirection.LeftToRight,
            new Typeface(RawXmlBox.FontFamily, RawXmlBox.FontStyle, RawXmlBox.FontWeight, RawXmlBox.FontStretch),
            RawXmlBox.FontSize,
            System.Windows.Media.Brushes.Black,
            pixelsPerDip);

        // The vertical scrollbar width is included so that scrollbar does not eat into the text
        // area.
        double chrome = RawXmlBox.Padding.Left + RawXmlBox.Padding.Right
                        + RawXmlBox.BorderThickness.Left + RawXmlBox.BorderThickness.Right
                        + SystemParameters.VerticalScrollBarWidth;

        // MaxWidth is applied every time; only the log below depends on whether it changed.
        RawXmlBox.MaxWidth = text.Width + chrome;

        // The half-pixel tolerance stops rounding noise from logging a change on every DPI event.
        if (Math.Abs(RawXmlBox.MaxWidth - _appliedRawXmlMaxWidth) > 0.5)
        {
            _appliedRawXmlMaxWidth = RawXmlBox.MaxWidth;
            _log.Info($"Raw XML box capped at {RawXmlMaxCharacters} characters ({RawXmlBox.MaxWidth:F0} px).");
        }
    }

    private void HelpButton_Click(object sender, RoutedEventArgs e)
    {
        _log.Info("Opened the substitution commands help window.");
        Analytics.TrackEvent("Console Menu Editor", "Opened Substitution Commands Help");
        HelpWindow dialog = new(_log) { Owner = this };
        dialog.ShowDialog();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // The export window reads the on-disk tree, so unsaved editor changes must be settled
        // first or the export would silently ship the last saved state.
        if (!_viewModel.ConfirmDiscardOrSave())
        {
            _log.Info("Export abandoned: user cancelled at the unsaved changes prompt.");
            return;
        }

        _log.Info("Opened the export window.");
        Analytics.TrackEvent("Console Menu Editor", "Opened Export Window");
        ExportWindow dialog = new(_exportService, _log, _viewModel.FolderPath) { Owner = this };
        dialog.ShowDialog();
    }

    private void CommandLineHelp_Click(object sender, RoutedEventArgs e)
    {
        _log.Info("Opened the command line help window.");
        Analytics.TrackEvent("Console Menu Editor", "Opened Command Line Help");
        CommandLineHelpWindow dialog = new(_log) { Owner = this };
        dialog.ShowDialog();
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        _log.Info("Opened the support page.");
        Analytics.TrackEvent("Console Menu Editor", "Opened Support");
        SupportWindow dialog = new(_log, _viewModel.FolderPath) { Owner = this };
        dialog.ShowDialog();
    }

    private void SubmitIdea_Click(object sender, RoutedEventArgs e)
    {
        Analytics.TrackEvent("Console Menu Editor", "Submitted Idea");
        UrlLauncher.Open(SupportLinks.IdeasPortal, "the ideas portal", _log, this);
    }

    private void ToolIds_Click(object sender, RoutedEventArgs e)
    {
        Analytics.TrackEvent("Console Menu Editor", "Opened Tool IDs");
        ToolIdsWindow dialog = new(_viewModel.RootNodes, _log) { Owner = this };
        dialog.ShowDialog();
    }

    private void ViewBackups_Click(object sender, RoutedEventArgs e)
    {
        ShowBackups(restoreMode: false);
    }

    private void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        ShowBackups(restoreMode: true);
    }

    /// <summary>
    /// Shared by the View Backups and Restore from Backup handlers.
    /// </summary>
    private void ShowBackups(bool restoreMode)
    {
        // Unsaved editor changes are settled before the window opens, since either mode can restore:
        // saving the old editor state after a restore would write over the restored files.
        if (!_viewModel.ConfirmDiscardOrSave())
        {
            _log.Info("Backups window not opened: user cancelled at the unsaved changes prompt.");
            return;
        }

        _log.Info(restoreMode ? "Opened the backups window to restore." : "Opened the backups window.");
        Analytics.TrackEvent("Console Menu Editor", restoreMode ? "Opened Restore Backup Window" : "Opened Backups Window");

        BackupsWindow dialog = new(_backupService, _log, _viewModel.FolderPath, restoreMode)
        {
            Owner = this
        };

        dialog.ShowDialog();

        // Nothing needs reloading unless the backups window actually restored files.
        if (!dialog.RestorePerformed)
        {
            return;
        }

        _log.Info("Reloading actions after restore.");
        // The files on disk now hold restored content; nothing was unsaved, so no edits are lost.
        _viewModel.Load();
        // The running console may still hold the old actions, so the user is told after a restore.
        _viewModel.NotifyIfConsoleRunning();
    }

    private void ActionTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Any selected object that is not an ActionNode clears the selection to null.
        _viewModel.SelectedNode = e.NewValue as ActionNode;
    }

    /// <summary>
    /// Right-clicking a tree item only opens its context menu and does not change the tree
    /// selection, so the menu would act on whatever was selected before. This walks up from
    /// the element under the right-click to the enclosing tree item and focuses it, which
    /// selects that item (see <see cref="FindAncestor{T}"/>).
    /// </summary>
    private void ActionTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        TreeViewItem? item = FindAncestor<TreeViewItem>(source);

        // Clicks outside any tree item find no ancestor, and the selection stays as it was.
        item?.Focus();
    }

    /// <summary>
    /// Walks up the visual tree from <paramref name="source"/> to the first element of type
    /// <typeparamref name="T"/>, or null when there is none.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null and not T)
        {
            source = VisualTreeHelper.GetParent(source);
        }

        return source as T;
    }

    /// <summary>
    /// Settles unsaved editor changes before the app closes, via
    /// <see cref="MainViewModel.ConfirmDiscardOrSave"/> - the same prompt the backups and
    /// export flows use, so closing mid-edit with unsaved work cannot silently drop it. Setting
    /// <see cref="CancelEventArgs.Cancel"/> when the prompt is dismissed keeps the app open.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (!_viewModel.ConfirmDiscardOrSave())
        {
            // Cancelling the close keeps the window open with the unsaved edits still in place.
            e.Cancel = true;
            return;
        }

        _log.Info("Application closing.");
    }
}
