using System.Collections.Generic;

namespace ConsoleMenu.ViewModels;

/// <summary>
/// Where to file a cloned item and under what label.
/// </summary>
/// <param name="FolderPath">Label path of the folder to file under, from the synthetic root down (empty = the root).</param>
/// <param name="DisplayName">Optional name override; null/blank = keep the source's own name.</param>
public sealed record CloneRequest(IReadOnlyList<string> FolderPath, string? DisplayName);
