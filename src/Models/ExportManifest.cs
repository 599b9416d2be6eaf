using System.Text.Json.Serialization;

namespace ConsoleMenu.Models;

/// <summary>
/// Sidecar metadata written next to exported console menu items. It records where they came from, when,
/// and which files belong to the export.
/// </summary>
public sealed class ExportManifest
{
    /// <summary>
    /// The JSON names are fixed here so a property rename in C# does not change the exported file
    /// format.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 1;

    [JsonPropertyName("version")]
    public int Version { get; set; } = 1;

    /// <summary>
    /// Both timestamps default to the moment the object is created, so an object read from a file
    /// keeps its stored values and a new one is stamped at construction.
    /// </summary>
    [JsonPropertyName("createdUtc")]
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("modifiedUtc")]
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("createdBy")]
    public string CreatedBy { get; set; } = "Console Menu";

    [JsonPropertyName("createdByVersion")]
    public string CreatedByVersion { get; set; } = string.Empty;

    [JsonPropertyName("sourceMachine")]
    public string SourceMachine { get; set; } = string.Empty;

    [JsonPropertyName("sourceFolder")]
    public string SourceFolder { get; set; } = string.Empty;

    /// <summary>
    /// Lists start empty rather than null, so callers can add to them without checking.
    /// </summary>
    [JsonPropertyName("targetFolders")]
    public List<string> TargetFolders { get; set; } = new();

    [JsonPropertyName("files")]
    public List<string> Files { get; set; } = new();
}
