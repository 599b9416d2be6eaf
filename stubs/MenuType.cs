// Stand-in for the maker's menu-type enum, which no registry serves. No file names a member, so it
// has none; a decoded value shows as its number.
namespace Recast.Core.ConsoleExtension.Menu;

/// <summary>The kind of console menu an encoded action belongs to.</summary>
public enum MenuType
{
}
