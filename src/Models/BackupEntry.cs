using System.IO;

namespace ConsoleMenu.Models;

/// <summary>
/// One row in the backup-restore picker: a backup file, plus a flag for whether it is the most
/// recent one and the original XML file name it was made from.
/// </summary>
public sealed class BackupEntry
{
    /// <summary>
    /// Full path of the backup file.
    /// </summary>
    public required string FilePath { get; init; }

    /// <summary>
    /// The original XML file name the backup was made from.
    /// </summary>
    public required string OriginalFileName { get; init; }

    /// <summary>
    /// The generation shown in the list.
    /// </summary>
    public required string Generation { get; init; }

    /// <summary>
    /// True for the most recent backup.
    /// </summary>
    public required bool IsMostRecent { get; init; }

    /// <summary>
    /// The point in time the backup represents.
    /// </summary>
    public required DateTime VersionDate { get; init; }

    public required long SizeInBytes { get; init; }

    public string BackupFileName => Path.GetFileName(FilePath);

    /// <summary>
    /// The time is shown without an offset, so it reads as whatever kind of DateTime was stored.
    /// </summary>
    public string VersionDateDisplay => VersionDate.ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Values from 1024 bytes up show in KB with one decimal, e.g. 1536 bytes gives "1.5 KB";
    /// smaller ones show whole bytes.
    /// </summary>
    public string SizeDisplay => SizeInBytes >= 1024 ? $"{SizeInBytes / 1024.0:F1} KB" : $"{SizeInBytes} B";
}
