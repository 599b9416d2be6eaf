/*
 * Dialog that gathers a new action, folder or separator, shows the fields that fit the chosen kind
 * and revalidates after every change. Choosing or typing an executable copies its embedded icon
 * into the icon store and points the icon box at the stored copy, unless the user has already
 * browsed to an icon of their own. Every edit ends in Validate, which lists problems and enables
 * OK only when there are none. On OK the trimmed field values are copied into the public
 * properties and DialogResult is set to true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ConsoleMenu.Services;
using ConsoleMenu.ViewModels;

namespace ConsoleMenu.Views;

/// <summary>
/// Collects the details of a new action, folder or separator and validates them as they are typed.
/// </summary>
public partial class AddNodeWindow : Window
{
    private readonly IconStore _iconStore;
    private readonly LoggingService _log;
    /// <summary>
    /// Set only after a successful browse for an icon; after that, executable changes no longer
    /// replace the icon. Typing into the icon box does not set it.
    /// </summary>
    private bool _iconChosenManually;
    /// <summary>
    /// True while code writes IconBox itself, so the text-changed handlers skip icon extraction and
    /// previewing; Validate still runs.
    /// </summary>
    private bool _suppressValidation;

    /// <summary>Gets which kind of item the user chose to create.</summary>
    public NewItemKind ItemKind { get; private set; }

    /// <summary>Gets the display name entered by the user.</summary>
    public string ItemDisplayName { get; private set; } = string.Empty;

    /// <summary>Gets the description entered by the user.</summary>
    public string ItemDescription { get; private set; } = string.Empty;

    /// <summary>Gets the executable path entered by the user.</summary>
    public string ItemExecutable { get; private set; } = string.Empty;

    /// <summary>Gets the parameter line entered by the user.</summary>
    public string ItemParameters { get; private set; } = string.Empty;

    /// <summary>Gets the icon path entered by the user.</summary>
    public string ItemIconPath { get; private set; } = string.Empty;

    /// <summary>
    /// Initialises a new instance of the <see cref="AddNodeWindow"/> class.
    /// </summary>
    /// <param name="locationDescription">A description of where the item would be added.</param>
    /// <param name="iconStore">The persistent store that receives any supplied icons.</param>
    /// <param name="log">The logging service.</param>
    public AddNodeWindow(string locationDescription, IconStore iconStore, LoggingService log)
    {
        InitializeComponent();
        _iconStore = iconStore;
        _log = log;

        LocationText.Text = locationDescription;
        // Called once here so the visible fields and the OK button match the initially checked
        // kind before the user touches anything.
        UpdateFieldVisibility();
        Validate();
    }

    private void ItemType_Changed(object sender, RoutedEventArgs e)
    {
        // Radio button events can fire while InitializeComponent is still loading the XAML, before
        // the other named controls are ready. Those events are ignored, and the constructor does
        // the first update.
        if (!IsInitialized)
        {
            return;
        }
        UpdateFieldVisibility();
        Validate();
    }

    private void UpdateFieldVisibility()
    {
        // Executable and parameters show only for actions, and icon fields show for actions and
        // folders. A separator also disables name and description, but any text already typed
        // there is kept.
        bool isAction = TypeAction.IsChecked == true;
        bool isSeparator = TypeSeparator.IsChecked == true;

        Visibility actionVisibility = isAction ? Visibility.Visible : Visibility.Collapsed;
        ExeLabel.Visibility = actionVisibility;
        ExecutableBox.Visibility = actionVisibility;
        BrowseExeButton.Visibility = actionVisibility;
        ParamsLabel.Visibility = actionVisibility;
        ParametersBox.Visibility = actionVisibility;

        Visibility iconVisibility = isSeparator ? Visibility.Collapsed : Visibility.Visible;
        IconLabel.Visibility = iconVisibility;
        IconBox.Visibility = iconVisibility;
        BrowseIconButton.Visibility = iconVisibility;
        PreviewLabel.Visibility = iconVisibility;
        IconPreview.Visibility = iconVisibility;
        IconStatus.Visibility = iconVisibility;

        DisplayNameBox.IsEnabled = !isSeparator;
        DescriptionBox.IsEnabled = !isSeparator;
    }

    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        Validate();
    }

    private void Executable_Changed(object sender, RoutedEventArgs e)
    {
        // The icon is refreshed on every edit, not only on browse, whenever the text names an
        // existing file and no icon was browsed manually.
        if (!_iconChosenManually && !_suppressValidation)
        {
            TryUseExecutableIcon(ExecutableBox.Text.Trim());
        }
        Validate();
    }

    private void Icon_Changed(object sender, RoutedEventArgs e)
    {
        // Preview is skipped during programmatic writes because those callers preview the stored
        // path themselves right afterwards.
        if (!_suppressValidation)
        {
            UpdateIconPreview(IconBox.Text.Trim());
        }
        Validate();
    }

    private void BrowseExecutable_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog
        {
            Title = "Select an executable",
            Filter = "Programs and scripts (*.exe;*.bat;*.cmd;*.ps1;*.msc)|*.exe;*.bat;*.cmd;*.ps1;*.msc|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        ExecutableBox.Text = dialog.FileName;
        _log.Info($"Add dialog: executable selected '{dialog.FileName}'.");

        if (!_iconChosenManually)
        {
            TryUseExecutableIcon(dialog.FileName);
        }
        Validate();
    }

    private void BrowseIcon_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog
        {
            Title = "Select an icon",
            Filter = "Icons and images (*.ico;*.png;*.bmp)|*.ico;*.png;*.bmp|Programs and libraries (*.exe;*.dll)|*.exe;*.dll|All files (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        string chosen = dialog.FileName;
        // The stored icon is named after the display name when one is typed, or else after the
        // chosen file; for example, C:\Tools\tool.png with a blank name gives 'tool'.
        string iconName = string.IsNullOrWhiteSpace(DisplayNameBox.Text)
            ? Path.GetFileNameWithoutExtension(chosen)
            : DisplayNameBox.Text.Trim();

        // Executables and libraries have their embedded icon extracted, and any other file goes
        // through SaveIconFromFile; a null result from either means nothing was stored.
        string? stored = chosen.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                         chosen.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? _iconStore.SaveIconFromExecutable(chosen, iconName)
            : _iconStore.SaveIconFromFile(chosen, iconName);

        // On failure the earlier icon text and the manual flag are left untouched.
        if (stored is null)
        {
            MessageBox.Show(this, $"The icon could not be read from:\n{chosen}", "Icon Not Loaded",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The flag is set only once storage has succeeded, so a failed browse keeps automatic
        // executable icons working.
        _iconChosenManually = true;
        _suppressValidation = true;
        IconBox.Text = stored;
        _suppressValidation = false;
        UpdateIconPreview(stored);
        _log.Info($"Add dialog: icon selected '{chosen}' (stored as '{stored}').");
        Validate();
    }

    /// <summary>
    /// Fills in a (still editable) icon reference from the executable's own embedded icon.
    /// </summary>
    private void TryUseExecutableIcon(string executablePath)
    {
        // Returns without change for blank or missing paths and when extraction fails, leaving the
        // current icon in place. It never sets the manual flag, so a later executable can replace
        // this icon.
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
        {
            return;
        }

        string iconName = string.IsNullOrWhiteSpace(DisplayNameBox.Text)
            ? Path.GetFileNameWithoutExtension(executablePath)
            : DisplayNameBox.Text.Trim();

        string? stored = _iconStore.SaveIconFromExecutable(executablePath, iconName);
        if (stored is null)
        {
            return;
        }

        _suppressValidation = true;
        IconBox.Text = stored;
        _suppressValidation = false;
        UpdateIconPreview(stored);
    }

    /// <summary>
    /// Shows a preview of the icon at the supplied path.
    /// </summary>
    private void UpdateIconPreview(string path)
    {
        // Blank and missing paths clear the preview and explain why, instead of attempting to
        // load.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            IconPreview.Source = null;
            IconStatus.Text = string.IsNullOrWhiteSpace(path)
                ? "No icon selected. Browse to an executable or icon file."
                : "Icon file not found.";
            return;
        }

        try
        {
            System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open, and Freeze
            // makes the bitmap read-only. A path that Uri cannot parse, such as a relative one, or
            // a file WPF cannot decode ends in the catch below.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();

            IconPreview.Source = image;
            IconStatus.Text = $"Icon stored at {path}";
        }
        catch (Exception ex)
        {
            IconPreview.Source = null;
            IconStatus.Text = "The selected file could not be displayed as an icon.";
            _log.Error($"Add dialog: failed to preview icon '{path}'", ex);
        }
    }

    /// <summary>
    /// Re-runs validation and enables or disables the OK button accordingly.
    /// </summary>
    private void Validate()
    {
        // Skipped while the XAML is loading because the radio buttons and text boxes may not be
        // ready.
        if (!IsInitialized)
        {
            return;
        }

        List<string> errors = new List<string>();
        bool isSeparator = TypeSeparator.IsChecked == true;
        bool isAction = TypeAction.IsChecked == true;

        // Separators need no fields, so for them the list stays empty and OK is always enabled.
        if (!isSeparator)
        {
            // Whitespace-only names count as empty, and the limit applies to the trimmed text: 200
            // characters pass and 201 fail.
            if (string.IsNullOrWhiteSpace(DisplayNameBox.Text))
            {
                errors.Add("A display name is required.");
            }
            else if (DisplayNameBox.Text.Trim().Length > 200)
            {
                errors.Add("The display name must be 200 characters or fewer.");
            }

            // The icon is optional; only a non-blank path to a file that does not exist is an
            // error.
            string iconPath = IconBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(iconPath) && !File.Exists(iconPath))
            {
                errors.Add("The icon file does not exist.");
            }
        }

        if (isAction)
        {
            // Checks stop at the first rule that fails. A rooted path must exist, but a relative
            // one such as 'notepad.exe' is accepted without any file check.
            string executable = ExecutableBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(executable))
            {
                errors.Add("An executable is required for an action.");
            }
            else if (executable.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                errors.Add("The executable path contains invalid characters.");
            }
            else if (Path.IsPathRooted(executable) && !File.Exists(executable))
            {
                errors.Add("The executable does not exist at that path.");
            }
        }

        if (errors.Count == 0)
        {
            ValidationPanel.Visibility = Visibility.Collapsed;
            OkButton.IsEnabled = true;
        }
        else
        {
            // All messages are shown together, one per line.
            ValidationText.Text = string.Join(Environment.NewLine, errors);
            ValidationPanel.Visibility = Visibility.Visible;
            OkButton.IsEnabled = false;
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Validation is repeated because a file checked earlier may have been removed since the
        // button was enabled.
        Validate();
        if (!OkButton.IsEnabled)
        {
            return;
        }

        // Folder wins, then separator; with neither checked, the item is an action.
        ItemKind = TypeFolder.IsChecked == true
            ? NewItemKind.Folder
            : TypeSeparator.IsChecked == true ? NewItemKind.Separator : NewItemKind.Action;

        // Values of hidden or disabled fields are copied too, so a folder may carry executable
        // text left over from an earlier choice of kind.
        ItemDisplayName = DisplayNameBox.Text.Trim();
        ItemDescription = DescriptionBox.Text.Trim();
        ItemExecutable = ExecutableBox.Text.Trim();
        ItemParameters = ParametersBox.Text.Trim();
        ItemIconPath = IconBox.Text.Trim();

        // Setting DialogResult on a window shown with ShowDialog closes it and makes ShowDialog
        // return true; Close follows.
        DialogResult = true;
        Close();
    }
}
