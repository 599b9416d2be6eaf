using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ConsoleMenu.Services;

/// <summary>
/// Resolves details about the current launch - version, the real application file even when started
/// through <c>dotnet.exe</c>, and the original command line - so diagnostics can answer questions
/// like "which build was started, and how".
/// </summary>
public static class StartupContext
{
    /// <summary>
    /// The executable's file name, e.g. "ConsoleMenu.exe", as shown in logs. Derived from the entry assembly.
    /// </summary>
    public static string ExecutableName { get; } = ResolveExecutableName();

    /// <summary>
    /// The host process running this code. For a <c>dotnet.exe</c> launch this is <c>dotnet.exe</c>,
    /// which is why <see cref="HostProcessPath"/> must not be mistaken for the application build.
    /// </summary>
    public static string HostProcessPath { get; } = ResolveHostPath();

    /// <summary>
    /// The application file actually being executed - ConsoleMenu.exe or ConsoleMenu.dll,
    /// falling back to the entry assembly when the host process is <c>dotnet.exe</c>.
    /// </summary>
    public static string ApplicationPath { get; } = ResolveApplicationPath();

    /// <summary>
    /// File version of the application (e.g. "1.0.0"), not the version of the "dotnet.exe" host process.
    /// </summary>
    public static string Version { get; } = ResolveVersion();

    private static string ResolveExecutableName()
    {
        try
        {
            string? entry = Assembly.GetEntryAssembly()?.GetName().Name;
            // Only the assembly name is used, so ".exe" is appended even when the entry point is a
            // DLL run through dotnet.exe.
            return string.IsNullOrWhiteSpace(entry) ? "ConsoleMenu.exe" : entry + ".exe";
        }
        catch
        {
            return "ConsoleMenu.exe";
        }
    }

    private static string ResolveHostPath()
    {
        try
        {
            // ProcessPath can be null when the host path is unknown; an empty string keeps the log
            // banner printable.
            return Environment.ProcessPath ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ResolveApplicationPath()
    {
        try
        {
            string? processPath = Environment.ProcessPath;
            // A process named "dotnet" is only the host, so its path would report the runtime
            // rather than this application.
            if (!string.IsNullOrWhiteSpace(processPath)
                && !String.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
            {
                return processPath; // Not launched through dotnet.exe - the process is the application.
            }

            // The entry assembly is the .exe when a launcher exists, otherwise ConsoleMenu.dll.
            Assembly? entry = Assembly.GetEntryAssembly();
            if (entry is not null && !string.IsNullOrWhiteSpace(entry.Location))
            {
                return entry.Location;
            }

            // This is reached for a dotnet host without an entry-assembly location, so it may
            // return the dotnet.exe path rather than empty.
            return processPath ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string ResolveVersion()
    {
        try
        {
            // The application path is resolved again here rather than read from ApplicationPath,
            // because static initialisers run in declaration order and this one must not depend on
            // that order.
            string path = ResolveApplicationPath();
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                if (!string.IsNullOrWhiteSpace(info.FileVersion))
                {
                    return info.FileVersion;
                }
            }
        }
        catch
        {
            // Fall through to the assembly version.
        }

        // ToString(3) keeps major.minor.build, e.g. "1.0.0" from 1.0.0.0.
        return Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3)
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
            ?? "unknown";
    }

    /// <summary>
    /// Writes a standard startup banner to the log so diagnostics can answer questions like
    /// "which build was started, when, and how".
    /// </summary>
    public static void WriteTo(LoggingService log, string[] args)
    {
        log.Info("======================================================================");
        log.Info(ExecutableName + " version " + Version + " starting.");
        log.Info($"Started at   : {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z (UTC), {DateTime.Now:yyyy-MM-dd HH:mm:ss} local ({TimeZoneInfo.Local.StandardName})");
        log.Info($"Started by   : {Environment.UserDomainName}\\{Environment.UserName} " +
                     $"({(PrivilegeService.IsElevated ? "elevated" : "not elevated")})");
        log.Info($"Machine      : {Environment.MachineName} ({Environment.OSVersion}, {(Environment.Is64BitOperatingSystem ? "64-bit OS" : "32-bit OS")}, {(Environment.Is64BitProcess ? "64-bit process" : "32-bit process")})");
        log.Info("Application  : " + ApplicationPath);
        // The host line is written only when it differs, which in practice means a dotnet.exe
        // launch.
        if (!String.Equals(HostProcessPath, ApplicationPath, StringComparison.OrdinalIgnoreCase))
        {
            log.Info("Host process : " + HostProcessPath);
        }
        log.Info("Working dir  : " + Environment.CurrentDirectory);
        log.Info($"Process ID   : {Environment.ProcessId}");
        log.Info("Command line : " + (args.Length == 0 ? "(none)" : string.Join(' ', args)));
        log.Info("======================================================================");
    }
}
