namespace ConsoleMenu.ViewModels;

/// <summary>
/// What to add to a menu, as entered in the add dialog.
/// </summary>
/// <param name="Kind">Whether the new entry is an action, a folder or a separator.</param>
/// <param name="DisplayName">The entry's name; blank for a separator.</param>
/// <param name="Description">The entry's description; blank for a separator.</param>
/// <param name="Executable">Path of the program an action runs; blank for folders and separators.</param>
/// <param name="Parameters">The action's command line parameters; blank for folders and separators.</param>
/// <param name="IconPath">Path of the entry's icon file; blank for none.</param>
public sealed record NewItemRequest(NewItemKind Kind, string DisplayName, string Description, string Executable, string Parameters, string IconPath);
