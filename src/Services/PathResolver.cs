using System.IO;

namespace ConsoleMenu.Services;

/// <summary>
/// Figures out where Console Menu's action description files live without requiring the console to
/// be running. The Configuration Manager Console reads extension actions from
/// <c>ConsolePath\XmlStorage\Extensions\Actions\&lt;Guid&gt;</c>, where ConsolePath is the <c>AdminConsole</c> folder.
/// </summary>
public static class PathResolver
{
    /// <summary>
    /// The extension (Actions) category that Console Menu's actions are loaded from.
    /// </summary>
    public const string ActionsGuid = "ed9dee86-eadd-4ac8-82a1-7234a4646e62";

    /// <summary>
    /// The default extension folder on a machine with a standard Configuration Manager Console install.
    /// It is under <c>Program Files (x86)</c>, so writing there requires elevation.
    /// </summary>
    public const string DefaultDevicesFolder =
        @"C:\Program Files (x86)\Microsoft Configuration Manager\AdminConsole\XmlStorage\Extensions\Actions\ed9dee86-eadd-4ac8-82a1-7234a4646e62";

    /// <summary>
    /// Returns the Extensions\Actions folder derived from the <c>SMS_ADMIN_UI_PATH</c> environment
    /// variable, or <c>null</c> if it is not set.
    /// SMS_ADMIN_UI_PATH points at \AdminConsole\bin\i386; the folder is two levels up, then
    /// \XmlStorage\Extensions\Actions, then ed9dee86-eadd-4ac8-82a1-7234a4646e62.
    /// </summary>
    public static string? TryGetFolderFromEnvironment()
    {
        // Null or blank means no console install registered the variable, so callers must use
        // another folder source.
        string? smsAdminUiPath = Environment.GetEnvironmentVariable("SMS_ADMIN_UI_PATH");
        if (string.IsNullOrWhiteSpace(smsAdminUiPath))
        {
            return null;
        }

        // Two ".." steps go from AdminConsole\bin\i386 up to AdminConsole; GetFullPath then
        // removes them from the result.
        return Path.GetFullPath(Path.Combine(smsAdminUiPath, "..", "..", "XmlStorage", "Extensions", "Actions", ActionsGuid));
    }

    /// <summary>
    /// Builds the probe paths used to load the console's assemblies, in order of precedence and without duplicates.
    /// </summary>
    public static IReadOnlyList<string> GetAssemblyProbePaths(string? actionsFolder)
    {
        var paths = new List<string>();

        string? smsAdminUiPath = Environment.GetEnvironmentVariable("SMS_ADMIN_UI_PATH");
        if (!string.IsNullOrWhiteSpace(smsAdminUiPath))
        {
            // The variable's own folder is the bin\i386 folder that holds the console assemblies,
            // so it is probed before anything else.
            Add(smsAdminUiPath);
            Add(Path.Combine(smsAdminUiPath, ".."));
        }

        // The actions folder is ConsolePath\XmlStorage\Extensions\Actions\<Guid>, so the console install root
        // lies four levels above it. Its bin\i386 folder holds the console's assemblies and is probed first;
        // the actions folder itself is probed last.
        if (!string.IsNullOrWhiteSpace(actionsFolder))
        {
            // ConsolePath = four folders above the actions folder.
            string consolePathRelativeToActionsFolder = Path.Combine(actionsFolder, "..", "..", "..", "..");
            Add(Path.Combine(consolePathRelativeToActionsFolder, "bin", "i386")); // ConsolePath\bin\i386
            Add(Path.Combine(consolePathRelativeToActionsFolder, "bin"));         // ConsolePath\bin
            Add(consolePathRelativeToActionsFolder);                              // ConsolePath
            Add(actionsFolder);                                                   // Extensions\Actions folder
        }

        // The application's own folder is always probed last, even when no console path is known.
        Add(AppContext.BaseDirectory);

        return paths;

        void Add(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                string full = Path.GetFullPath(path);
                // The comparison ignores case because Windows paths are case-insensitive, so the
                // same folder is added only once and keeps its first, highest-precedence position.
                if (!paths.Contains(full, StringComparer.OrdinalIgnoreCase))
                {
                    paths.Add(full);
                }
            }
            catch
            {
                // Path.GetFullPath may throw for malformed paths; skip them.
            }
        }
    }
}
