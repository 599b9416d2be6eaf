using System.Security.Principal;

namespace ConsoleMenu.Services;

/// <summary>
/// Detects whether Console Menu is running with administrator (elevated) rights. Elevation is needed
/// to save into the Configuration Manager Console's own <c>Extensions\Actions</c> folder, which is
/// under protected paths such as <c>Program Files (x86)</c>. The result is cached because it cannot
/// change without restarting the process.
/// </summary>
public static class PrivilegeService
{
    /// <summary>
    /// Null means not checked yet; after the first read the value stays fixed for the life of the
    /// process.
    /// </summary>
    private static bool? _isElevated;

    public static bool IsElevated
    {
        get
        {
            if (_isElevated is { } cached)
            {
                return cached;
            }

            bool result;
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                result = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                // If the identity cannot be read, the app treats itself as not elevated, so the
                // advice shown is always to restart as administrator.
                result = false;
            }

            _isElevated = result;
            return result;
        }
    }

    public static string ElevationDescription => IsElevated
        ? "Running with administrator rights"
        : "Running without administrator rights - saving to protected folders will fail";

    /// <summary>
    /// True if the exception indicates a permission / access-denied failure during a file operation.
    /// </summary>
    public static bool IsAccessDenied(Exception ex) => ex switch
    {
        UnauthorizedAccessException => true,
        System.Security.SecurityException => true,
        System.IO.IOException io => (io.HResult & 0xFFFF) == 5, // ERROR_ACCESS_DENIED
        _ => false
    };

    /// <summary>
    /// Builds the message shown when a save fails because the file or folder cannot be written, with an
    /// explanation and an actionable remedy based on whether the app is already elevated.
    /// </summary>
    public static string BuildAccessDeniedMessage(string operation, string path)
    {
        // Callers may pass a null path despite the non-nullable parameter, so a placeholder keeps
        // the message readable.
        string where = path ?? "(unknown path)";
        string elevationAdvice = IsElevated
            ? "The tool is already running with administrator rights, so this is most likely a file "
              + "permission or read-only setting on the file itself, or the file is open in another program."
            : "The tool is not running with administrator rights. Close Console Menu and restart it as an administrator "
              + "(right-click the shortcut and choose \"Run as administrator\"), then try again.";

        return "Access denied while trying to " + operation + ".\n\n"
            + "Console Menu does not have permission to write to this location:\n" + where + "\n\n"
            + elevationAdvice;
    }
}
