/*
 * Packages the top-level XML files of a folder into a zip archive with a JSON manifest, named
 * after the package in the export directory. Before writing, BuildManifest looks for an existing
 * package at the same path. If it finds one, it keeps that package's creation time and raises its
 * version by one. TryReadManifest returns null for a missing file, a missing manifest entry or any
 * read error, so an unreadable earlier package restarts at version 1. The archive is written to a
 * temporary file and then moved over the package path, and the temporary file is removed if any
 * step fails.
 */
using System.Reflection;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ConsoleMenu.Models;

namespace ConsoleMenu.Services;

/// <summary>
/// Packages the actions XML files into a versioned archive with a manifest, so they can be
/// shared with other machines.
/// </summary>
public sealed class ExportService
{
    /// <summary>Package file extension.</summary>
    public const string PackageExtension = ".SYRIVIOMenu";

    /// <summary>The manifest entry inside every SYRIVIOMenu package.</summary>
    public const string ManifestEntryName = "manifest.json";

    private readonly LoggingService _log;

    /// <summary>
    /// Shared by every export; it produces indented, human-readable manifest JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string ExportDirectory => AppPaths.ExportDirectory;

    public ExportService(LoggingService log)
    {
        _log = log;
        // The folder is created up front so ExportDirectory already exists for callers before the
        // first export.
        Directory.CreateDirectory(AppPaths.ExportDirectory);
    }

    /// <summary>
    /// Packages every XML file in <paramref name="sourceFolder"/> into a .SYRIVIOMenu archive along
    /// with a version manifest. The version increments on every export to the same package.
    /// </summary>
    /// <param name="sourceFolder">The Actions folder to package.</param>
    /// <param name="targetFolders">Additional target folders recorded in the manifest.</param>
    /// <returns>The path of the created package.</returns>
    public string Export(string sourceFolder, IEnumerable<string> targetFolders, string? packageName = null)
    {
        if (!Directory.Exists(sourceFolder))
            throw new DirectoryNotFoundException($"The actions folder does not exist: {sourceFolder}");

        // Sorting with a case-insensitive comparison gives the same entry order and Files list
        // order on each run, whatever order the file system returns.
        var xmlFiles = Directory.GetFiles(sourceFolder, "*.xml", SearchOption.TopDirectoryOnly)
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (xmlFiles.Count == 0)
            throw new InvalidOperationException($"There are no XML files to export in {sourceFolder}");

        // The folder is created again in case it was removed after construction.
        Directory.CreateDirectory(AppPaths.ExportDirectory);

        // For example, a null or whitespace name gives "ConsoleMenu.SYRIVIOMenu", and "Site/A"
        // gives "Site_A.SYRIVIOMenu". The same name always maps to the same path, and that path is
        // what version numbering keys on.
        var safeName = string.IsNullOrWhiteSpace(packageName) ? "ConsoleMenu" : MakeSafeFileName(packageName);
        var packagePath = Path.Combine(AppPaths.ExportDirectory, safeName + PackageExtension);

        // The manifest must be built before the archive is moved into place, because it reads the
        // previous package's manifest from packagePath.
        var manifest = BuildManifest(packagePath, sourceFolder, targetFolders, xmlFiles);

        _log.Info($"Exporting {xmlFiles.Count} XML file(s) from '{sourceFolder}' to '{packagePath}' " +
                  $"(version {manifest.Version}, {manifest.TargetFolders.Count} target folder(s)).");

        // Write the archive to a temp file then move it into place, so a half-written package
        // never exists under the real name (e.g. if the disk fills up part-way through).
        var tempPath = packagePath + ".tmp";
        // ZipArchiveMode.Create refuses an existing file, so a temporary file left by an earlier
        // failed run has to go first.
        if (File.Exists(tempPath))
            File.Delete(tempPath);

        try
        {
            using (var archive = ZipFile.Open(tempPath, ZipArchiveMode.Create))
            {
                foreach (var xml in xmlFiles)
                {
                    archive.CreateEntryFromFile(xml, Path.GetFileName(xml), CompressionLevel.Optimal);
                    _log.Debug($"Added '{Path.GetFileName(xml)}' to the package.");
                }

                // The manifest entry is written after all the XML entries.
                var entry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
                using var stream = entry.Open();
                // The writer and stream are disposed before the archive, which flushes the JSON
                // into the entry before the zip is finalised. UTF8Encoding(false) writes no
                // byte-order mark.
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.Write(JsonSerializer.Serialize(manifest, JsonOptions));
            }

            // Overwriting replaces the earlier package in one step, after the new one is complete.
            File.Move(tempPath, packagePath, overwrite: true);
        }
        catch
        {
            TryDeleteTemp(tempPath);
            // Rethrowing keeps the original exception for the caller once the temporary file has
            // been cleaned up.
            throw;
        }

        _log.Info($"Export complete: '{packagePath}' (version {manifest.Version}).");

        return packagePath;
    }

    private ExportManifest BuildManifest(string packagePath, string sourceFolder,
        IEnumerable<string> targetFolders, IReadOnlyList<string> files)
    {
        var now = DateTime.UtcNow;
        var manifest = new ExportManifest
        {
            CreatedUtc = now,
            ModifiedUtc = now,
            Version = 1,
            CreatedByVersion = GetToolVersion(),
            SourceMachine = Environment.MachineName,
            SourceFolder = sourceFolder,
            TargetFolders = NormaliseTargets(targetFolders, sourceFolder),
            Files = files.Select(Path.GetFileName).OfType<string>().ToList(),
        };

        // For example, an existing version 3 makes this export version 4 with the old CreatedUtc,
        // while ModifiedUtc stays at now.
        var existing = TryReadManifest(packagePath);
        if (existing != null)
        {
            manifest.CreatedUtc = existing.CreatedUtc;
            manifest.Version = existing.Version + 1;
            _log.Info($"An earlier package exists (version {existing.Version}); " +
                      $"this export becomes version {manifest.Version}.");
        }

        return manifest;
    }

    /// <summary>Reads the manifest from an existing package, or null if there isn't one.</summary>
    public ExportManifest? TryReadManifest(string packagePath)
    {
        try
        {
            if (!File.Exists(packagePath))
                return null;

            using var archive = ZipFile.OpenRead(packagePath);
            var entry = archive.GetEntry(ManifestEntryName);
            if (entry == null)
            {
                _log.Warning($"Package '{packagePath}' contains no {ManifestEntryName}.");
                return null;
            }

            using var stream = entry.Open();
            using var reader = new StreamReader(stream);
            return JsonSerializer.Deserialize<ExportManifest>(reader.ReadToEnd());
        }
        catch (Exception ex)
        {
            // Invalid JSON or a damaged zip ends up here, so the caller sees this the same as "no
            // package".
            _log.Error($"Could not read the manifest from '{packagePath}'", ex);
            return null;
        }
    }

    private static List<string> NormaliseTargets(IEnumerable<string> targetFolders, string sourceFolder)
    {
        var result = new List<string>();

        // Trailing separators are trimmed and the comparison ignores case, so "C:\Actions\" and
        // "c:\actions" are kept as one entry, in the form first seen.
        static void Add(string folder, List<string> list)
        {
            if (string.IsNullOrWhiteSpace(folder))
                return;
            var trimmed = folder.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!list.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                list.Add(trimmed);
        }

        // The source folder always comes first in the list when it is not blank.
        Add(sourceFolder, result);
        foreach (var folder in targetFolders)
            Add(folder, result);

        return result;
    }

    public static string GetToolVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version?.ToString(3) ?? "1.0.0";
    }

    private void TryDeleteTemp(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            // A failed cleanup is only logged, so the exception that Export rethrows is the one
            // the caller receives.
            _log.Warning($"Could not remove the temporary package '{path}': {ex.Message}");
        }
    }

    private static string MakeSafeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character not allowed in file names becomes an underscore, and surrounding
        // whitespace is trimmed.
        var safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "ConsoleMenu" : safe;
    }
}
