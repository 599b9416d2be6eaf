namespace ConsoleMenu.Views;

/// <summary>
/// One customer-facing tool id, flattened out of the action tree for the Tool IDs view.
/// </summary>
public sealed class ToolIdEntry
{
    public required string ToolId { get; init; }
    public required string DisplayName { get; init; }
    public required string SourceFile { get; init; }
    public required string MenuType { get; init; }
    public required string ToolMetadata { get; init; }
    /// <summary>
    /// Where the item sits in the action tree.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>The decoded Description's JSON, indented for display.</summary>
    public required string DecodedDescriptionJson { get; init; }
}
