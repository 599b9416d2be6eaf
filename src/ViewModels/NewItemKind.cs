/*
 * Kinds of entry that can be created; Action is default(NewItemKind).
 */
namespace ConsoleMenu.ViewModels;

public enum NewItemKind
{
    Action,
    Folder,
    Separator,
}
