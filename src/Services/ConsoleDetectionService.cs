using System.Diagnostics;

namespace ConsoleMenu.Services;

/// <summary>
/// Detects whether the Configuration Manager console is running.
///
/// Configuration Manager console extensions are only loaded when the console launches, so a
/// running instance would not see extensions that were just exported.  Every running instance
/// is taken into account.
/// </summary>
public sealed class ConsoleDetectionService
{
    private const string ConsoleProcessName = "Microsoft.ConfigurationManagement";

    private readonly LoggingService _log;

    // Instances a warning has already been shown for in this session, so the same open console
    // is not warned about on every export.  A new console (new process ID) warns again.
    private readonly HashSet<int> _warnedProcessIds = new();

    public ConsoleDetectionService(LoggingService log) => _log = log;

    /// <summary>Process IDs of any running Configuration Manager console instances.</summary>
    public IReadOnlyList<int> GetRunningConsoleProcessIds()
    {
        try
        {
            // Each Process object holds an OS handle, so it is disposed as soon as its ID is read;
            // only the IDs leave this method.
            return Process.GetProcessesByName(ConsoleProcessName).Select(p =>
            {
                var id = p.Id;
                p.Dispose();
                return id;
            }).ToList();
        }
        catch (Exception ex)
        {
            _log.Error("Failed to check whether the Configuration Manager console is running", ex);
            // A failed check reads as "no console running", so an export still completes and
            // simply shows no restart warning.
            return Array.Empty<int>();
        }
    }

    public bool IsConsoleRunning() => GetRunningConsoleProcessIds().Count > 0;

    /// <summary>
    /// Whether to warn the user that the console needs restarting after an export.
    /// Warns once per console instance - restarting one and exporting again warns about the new
    /// instance, while leaving the warned one open does not repeat over and over.
    /// </summary>
    public bool ShouldWarn(out int consoleCount)
    {
        var ids = GetRunningConsoleProcessIds();
        consoleCount = ids.Count;

        // With no console open the warned set is emptied, so any console opened afterwards warns
        // even if the OS reuses an old process ID.
        if (consoleCount == 0)
        {
            _warnedProcessIds.Clear();
            return false;
        }

        // Only IDs not yet warned count; if any one of several open consoles is new, the warning
        // is shown once for all of them.
        var unwarned = ids.Where(id => !_warnedProcessIds.Contains(id)).ToList();
        if (unwarned.Count == 0)
        {
            _log.Info($"Configuration Manager console is running ({consoleCount} instance(s)), " +
                      "but the user has already been reminded for these instances.");
            return false;
        }

        // IDs are recorded before returning true, so the caller's warning counts as given whether
        // or not the user reads it.
        foreach (var id in unwarned)
            _warnedProcessIds.Add(id);
        _log.Warning($"Configuration Manager console is running ({consoleCount} instance(s), " +
                     $"process ID(s) {string.Join(", ", ids)}). Reminding the user to restart it " +
                     "so the changes are picked up.");
        return true;
    }

    public static string BuildRestartMessage(int consoleCount)
    {
        // A count of 1 reads "the console"; anything else, such as 3, reads "3 Configuration
        // Manager consoles".
        var message = consoleCount == 1
            ? "The Configuration Manager console is currently open."
            : $"{consoleCount} Configuration Manager consoles are currently open.";

        return message + "\n\nYour changes have been saved, but the console only reads console " +
               "extensions when it starts. Close the Configuration Manager console and open " +
               "it again for these changes to appear.";
    }
}
