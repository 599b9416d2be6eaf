using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace ConsoleMenu.Services;

/// <summary>
/// Writes diagnostic information to the application's <c>Logs</c> folder, using the Configuration Manager
/// trace log format so that the log viewer can read it and highlight entries by severity.
/// Logging never throws; if the log cannot be written the tool simply continues without it.
/// </summary>
public sealed class LoggingService
{
    /// <summary>
    /// When a log file grows beyond this size, it is rotated to the previous file.
    /// </summary>
    private const long MaxLogSizeBytes = 1024 * 1024; // 1 MB

    private readonly string _logDirectory;
    private readonly string _logFilePath;
    private readonly string _previousLogFilePath;
    private readonly string _component;
    private readonly object _sync = new();

    public string LogFilePath => _logFilePath;

    public LoggingService(string component = "ConsoleMenu")
    {
        _component = component;
        _logDirectory = AppPaths.LogsDirectory;
        _logFilePath = Path.Combine(_logDirectory, "Consolemenu.log");
        _previousLogFilePath = Path.Combine(_logDirectory, "Consolemenu.lo_");

        // The folder is created here so a fresh install has somewhere to write; Write creates it
        // again in case it is deleted later.
        Directory.CreateDirectory(_logDirectory);
    }

    /// <summary>
    /// When enabled, <see cref="Debug"/> entries are written to the log.
    /// </summary>
    public bool IsDebugEnabled { get; set; }

    public void Info(string message) => Write(message, LogLevel.Info);

    /// <summary>
    /// Logs a message marked as debug output when debug logging is enabled.
    /// </summary>
    public void Debug(string message)
    {
        if (IsDebugEnabled)
        {
            Write(message, LogLevel.Debug);
        }
    }

    public void Warning(string message) => Write(message, LogLevel.Warning);

    public void Error(string message, Exception? ex = null)
    {
        // The stack trace goes on a new line here, but Write flattens line breaks, so the whole
        // error still ends up as one log entry.
        string text = ex is null ? message : $"{message} :: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}";
        Write(text, LogLevel.Error);
    }

    private void Write(string message, LogLevel level)
    {
        // The lock serialises the size check, rotation and append, so two threads cannot rotate
        // the same file or interleave partial lines.
        lock (_sync)
        {
            try
            {
                Directory.CreateDirectory(_logDirectory);
                // Rotation is checked before the append, so the file can go past 1 MB by one entry
                // before the next write rotates it.
                RotateIfNeeded();

                var now = DateTime.UtcNow;
                string smsFormat = now.ToString("yyyy-MM-dd HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
                string debugPrefix = level == LogLevel.Debug ? "[DEBUG] " : string.Empty;
                // Debug entries are written with the informational severity; the prefix marks them instead.
                var severity = level == LogLevel.Debug ? LogLevel.Info : level;

                // Line breaks become spaces because each trace entry must sit on one line for the
                // log viewer to parse it.
                string formatted = smsFormat + "  " + debugPrefix + message.Replace("\r", " ").Replace("\n", " ");
                // The date is written as month-day-year and the time gets a "+000" offset because
                // the timestamps are UTC, e.g. 14:03:07.250+000.
                string smsTraceEntry = string.Format(CultureInfo.InvariantCulture,
                    "<![LOG[{0}]LOG]!><time=\"{1}\" date=\"{2}\" component=\"{3}\" context=\"\" type=\"{4}\" thread=\"{5}\" file=\"\">",
                    formatted,
                    now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "+000",
                    now.ToString("MM-dd-yyyy", CultureInfo.InvariantCulture),
                    _component,
                    (int)severity,
                    Environment.CurrentManagedThreadId);

                File.AppendAllText(_logFilePath, smsTraceEntry + Environment.NewLine);
            }
            catch
            {
                // Logging must never take the application down.
            }
        }
    }

    private void RotateIfNeeded()
    {
        var info = new FileInfo(_logFilePath);
        if (!info.Exists || info.Length < MaxLogSizeBytes)
        {
            return;
        }

        try
        {
            // Copy then delete, not move, so an existing previous file is overwritten; only one
            // older generation is kept.
            File.Copy(_logFilePath, _previousLogFilePath, overwrite: true);
            File.Delete(_logFilePath);
        }
        catch
        {
            // If rotation fails, keep appending; the next write may succeed.
        }
    }
}
