using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ConsoleMenu.Services
{
    /// <summary>
    /// Stores menu item icons as actual files inside the tool's own data folder
    /// (<see cref="AppPaths.IconsDirectory"/>). Icons extracted from an executable,
    /// or copied from another file, become real files on disk - easier to find,
    /// back up and reuse.
    /// </summary>
    public sealed class IconStore
    {
        private readonly LoggingService _log;
        private readonly string _iconDirectory;

        public IconStore(LoggingService log)
        {
            _log = log;
            _iconDirectory = AppPaths.IconsDirectory;
            // GetUniquePath creates the folder again in case it is removed while the tool runs.
            Directory.CreateDirectory(_iconDirectory);
        }

        public string IconDirectory => _iconDirectory;

        /// <summary>
        /// Extracts an executable's own launcher icon (see
        /// <see cref="Icon.ExtractAssociatedIcon"/>) and saves it as a .ico file.
        /// Returns the saved path, or null if the executable has no usable icon.
        /// </summary>
        public string? SaveIconFromExecutable(string executablePath, string baseName)
        {
            try
            {
                if (!File.Exists(executablePath))
                {
                    _log.Warning($"Cannot extract icon: executable '{executablePath}' does not exist.");
                    return null;
                }

                using Icon? icon = Icon.ExtractAssociatedIcon(executablePath);

                if (icon is null)
                {
                    _log.Warning($"No icon could be extracted from '{executablePath}'.");
                    return null;
                }

                // The name is unique only at check time; File.Create would overwrite a file
                // created in between.
                string outputPath = GetUniquePath(baseName, ".ico");
                using FileStream stream = File.Create(outputPath);
                icon.Save(stream);

                _log.Info($"Extracted icon from '{executablePath}' to '{outputPath}'.");
                return outputPath;
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to extract icon from '{executablePath}'", ex);
                return null;
            }
        }

        /// <summary>
        /// Copies an existing icon/image file into the tool's icon folder, keeping the
        /// source file's own extension. Returns the saved path, or null on failure.
        /// </summary>
        public string? SaveIconFromFile(string sourcePath, string baseName)
        {
            try
            {
                if (!File.Exists(sourcePath))
                {
                    _log.Warning($"Cannot copy icon: '{sourcePath}' does not exist.");
                    return null;
                }

                string extension = Path.GetExtension(sourcePath);
                // A source without an extension is stored as .ico.
                if (string.IsNullOrWhiteSpace(extension))
                    extension = ".ico";

                string outputPath = GetUniquePath(baseName, extension);
                // If a file with this name appears after the uniqueness check, the copy throws,
                // and the catch below logs it and returns null.
                File.Copy(sourcePath, outputPath, overwrite: false);

                _log.Info($"Copied icon '{sourcePath}' to '{outputPath}'.");
                return outputPath;
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to copy icon '{sourcePath}'", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns a path inside the icon folder that doesn't collide with an existing
        /// icon - "Setup.ico", then "Setup_1.ico", "Setup_2.ico", and so on.
        /// </summary>
        private string GetUniquePath(string baseName, string extension)
        {
            Directory.CreateDirectory(_iconDirectory);

            string safeBase = MakeSafeFileName(baseName);
            // Invalid characters become underscores rather than disappearing, so only a blank or
            // all-whitespace name needs this fallback.
            if (string.IsNullOrWhiteSpace(safeBase))
                safeBase = "Icon";

            string path = Path.Combine(_iconDirectory, safeBase + extension);
            int counter = 1;

            // Probing is linear, so with n existing variants it takes n + 1 existence checks.
            while (File.Exists(path))
            {
                path = Path.Combine(_iconDirectory, $"{safeBase}_{counter}{extension}");
                counter++;
            }

            return path;
        }

        private static string MakeSafeFileName(string name)
        {
            // Escaping keeps characters such as backslash from acting as regex escapes inside the
            // character class.
            string invalid = Regex.Escape(new string(Path.GetInvalidFileNameChars()));
            return Regex.Replace(name, "[" + invalid + "]", "_").Trim();
        }
    }
}
