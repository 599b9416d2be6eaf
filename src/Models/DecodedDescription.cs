using Recast.Core.ConsoleExtension.Menu;

namespace ConsoleMenu.Models;

/// <summary>
/// The JSON block that console menu items store inside their encoded Description - see
/// <see cref="DescriptionDecoder"/> for how these are recognized.
/// </summary>
public sealed class DecodedDescription
{
    /// <summary>
    /// ToolId defaults to empty rather than null, so bindings never see null.
    /// </summary>
    public string ToolId { get; init; } = string.Empty;
    /// <summary>
    /// This is null when the block has no menu type, and ActionNode then shows it as empty.
    /// </summary>
    public MenuType? MenuType { get; init; }

    /// <summary>
    /// The action's options, exactly as embedded.
    /// </summary>
    public string ToolMetadata { get; init; } = string.Empty;

    /// <summary>The block exactly as it appeared inside the encoded Description.</summary>
    public string RawJson { get; init; } = string.Empty;

    /// <summary>
    /// The block formatted with indentation for readable display only - never written back to the file.
    /// </summary>
    public string PrettyJson { get; init; } = string.Empty;
}
