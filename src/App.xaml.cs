/*
 * Starts the application in one of two modes chosen from the command line. A headless run attaches
 * a console, imports a package through the import, backup and export services, and ends the
 * process with an exit code without creating any window. An interactive run finds the actions
 * folder from the environment or by asking the user. It then builds each service once and hands
 * the shared instances to the view model and the main window. Logging is set up only after the
 * command line is parsed, so the verbose flag can turn on debug output, and messages produced
 * before that point are held and written afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ConsoleMenu.Services;
using ConsoleMenu.ViewModels;
using ConsoleMenu.Views;

namespace ConsoleMenu;

/// <summary>
/// Start-up wiring: resolves the target folder, builds the services, shows the main window.
/// </summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Until the main window exists, closing a message box or the folder prompt must not end
        // the application, so shutdown waits for an explicit call; the mode is switched to follow
        // the main window once it has been shown.
        this.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

        // Application storage is created and any legacy data is migrated.
        AppPaths.EnsureCreated();
        // Migration messages are held here because the logger does not exist yet; they are written
        // to it further down.
        IReadOnlyList<string> startupMessages = AppPaths.MigrateFromLegacy();

        Analytics.Initialize();
        Analytics.TrackEvent("Console Menu Editor", "Launched", null);

        // Options are parsed before the logger is built because Verbose decides whether debug
        // output is enabled.
        CommandLineOptions options = CommandLineOptions.Parse(e.Args);
        LoggingService log = new LoggingService("ConsoleMenu")
        {
            IsDebugEnabled = options.Verbose
        };
        StartupContext.WriteTo(log, e.Args);
        foreach (string message in startupMessages)
        {
            log.Info(message);
        }
        if (options.Verbose)
        {
            log.Info("Debug logging is enabled.");
        }
        // Unrecognised arguments only produce warnings; start-up carries on with the rest of the
        // options.
        foreach (string unknown in options.Unknown)
        {
            log.Warning($"Unrecognised command line argument ignored: '{unknown}'.");
        }

        // Headless run: perform the requested action and exit without ever showing the window.
        if (options.IsConsoleMode)
        {
            // The returned code becomes the process exit code, and returning here skips every
            // window and prompt below.
            int exitCode = RunFromCommandLine(options, log);
            this.Shutdown(exitCode);
            return;
        }

        string? folderPath = PathResolver.TryGetFolderFromEnvironment();
        // A null result covers both an unset and a blank variable, as the log and message text
        // say; the user is then asked for the folder instead.
        if (folderPath is null)
        {
            log.Warning("SMS_ADMIN_UI_PATH environment variable is not set or blank.");
            System.Windows.MessageBox.Show(
                "The SMS_ADMIN_UI_PATH environment variable is blank or not set.\n\n" +
                "You will be prompted to provide the location of the Devices Actions folder.",
                "Environment Variable Not Set",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);

            FolderPromptWindow prompt = new FolderPromptWindow(PathResolver.DefaultDevicesFolder);
            bool? accepted = prompt.ShowDialog();
            // Anything other than true, including closing the prompt without choosing, ends the
            // application.
            if (accepted != true)
            {
                log.Info("User cancelled folder selection. Application exiting.");
                this.Shutdown();
                return;
            }

            // Relies on the prompt having set SelectedPath whenever it returns true.
            folderPath = prompt.SelectedPath!;
            log.Info($"User provided folder: {folderPath}");
        }
        else
        {
            log.Info($"Resolved folder from SMS_ADMIN_UI_PATH: {folderPath}");
        }

        // This check applies to both sources of the path; answering Yes carries on with the folder
        // as it is.
        if (!Directory.Exists(folderPath))
        {
            log.Warning($"Resolved folder does not exist: {folderPath}");
            if (System.Windows.MessageBox.Show(
                    $"The folder does not exist:\n{folderPath}\n\nDo you want to continue with an empty list?",
                    "Folder Not Found",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            {
                this.Shutdown();
                return;
            }
        }

        // One instance of each service is shared, so the backup service reaches the XML service,
        // the view model and the main window. Services are built before the objects that take them
        // as arguments.
        BackupService backupService = new BackupService(log);
        IconService iconService = new IconService(log, folderPath);
        IconStore iconStore = new IconStore(log);
        ConsoleDetectionService consoleDetection = new ConsoleDetectionService(log);
        ExportService exportService = new ExportService(log);
        ActionXmlService xmlService = new ActionXmlService(log, backupService, iconService);
        MainViewModel viewModel = new MainViewModel(folderPath, log, backupService, xmlService, consoleDetection,
            iconStore.IconDirectory);

        log.Info($"Icon store: {iconStore.IconDirectory}");
        log.Info($"Export folder: {exportService.ExportDirectory}");
        log.Info(consoleDetection.IsConsoleRunning()
            ? "Configuration Manager console is running at startup."
            : "Configuration Manager console is not running at startup.");

        MainWindow main = new MainWindow(viewModel, log, iconStore, backupService, exportService);
        this.MainWindow = main;
        main.Show();

        // Defer the troubleshooting summary so it cannot block the window's first paint.
        main.Dispatcher.BeginInvoke(new Action(iconService.LogSummary), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // Switched only after the main window has been assigned and shown; from here on, closing
        // that window ends the application.
        this.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
    }

    /// <summary>Runs a headless import, attaching a console so the results are visible.</summary>
    private static int RunFromCommandLine(CommandLineOptions options, LoggingService log)
    {
        // The console is attached before any output and detached in the finally block, so it is
        // released on every return path and after exceptions.
        ConsoleOutput.Attach();
        try
        {
            if (options.ShowHelp)
            {
                log.Info("Displaying command line help.");
                ConsoleOutput.Write(CommandLineOptions.BuildConsoleHelp());
                return 0;
            }

            string? importPackage = options.ImportPackage;
            // A missing package path is a usage error and returns 2, which keeps it apart from the
            // 1 used for failed imports and exceptions.
            if (string.IsNullOrWhiteSpace(importPackage))
            {
                log.Error("--import requires the path of a .SYRIVIOMenu package.", null);
                ConsoleOutput.Write($"ERROR: --import requires the path of a .SYRIVIOMenu package.{Environment.NewLine}");
                ConsoleOutput.Write(CommandLineOptions.BuildConsoleHelp());
                return 2;
            }

            // A relative name that is not found from the current directory is tried under the
            // export folder. For example, 'menu.SYRIVIOMenu' becomes the export directory joined
            // with that name, but only if that file exists; otherwise the original text is passed
            // on unchanged.
            if (!File.Exists(importPackage) && !Path.IsPathRooted(importPackage))
            {
                string resolvedPackage = Path.Combine(AppPaths.ExportDirectory, importPackage);
                if (File.Exists(resolvedPackage))
                {
                    log.Info($"Resolved '{importPackage}' to '{resolvedPackage}'.");
                    importPackage = resolvedPackage;
                }
            }

            // Missing elevation only produces a warning; the import still runs.
            if (!PrivilegeService.IsElevated)
            {
                log.Warning("Importing without administrator rights; writes to protected folders will fail.");
                ConsoleOutput.Write($"WARNING: not running as administrator; writing to Program Files will fail.{Environment.NewLine}");
            }

            BackupService backup = new BackupService(log);
            ExportService export = new ExportService(log);
            ImportService import = new ImportService(log, backup, export);

            ImportResult result = import.Import(importPackage, options.Force);

            // The event name records whether the import succeeded, and the three counters are sent
            // as strings.
            Analytics.TrackEvent("Console Menu Editor", result.Succeeded ? "Imported Package" : "Import Completed With Errors", new Dictionary<string, string>
            {
                ["FoldersProcessed"] = result.FoldersProcessed.ToString(),
                ["FilesWritten"] = result.FilesWritten.ToString(),
                ["FilesDeleted"] = result.FilesDeleted.ToString()
            });

            ConsoleOutput.Write($"Folders processed : {result.FoldersProcessed}{Environment.NewLine}");
            ConsoleOutput.Write($"Files written     : {result.FilesWritten}{Environment.NewLine}");
            ConsoleOutput.Write($"Files deleted     : {result.FilesDeleted}{Environment.NewLine}");
            foreach (string error in result.Errors)
            {
                ConsoleOutput.Write($"ERROR: {error}{Environment.NewLine}");
            }
            ConsoleOutput.Write($"Log: {log.LogFilePath}{Environment.NewLine}");
            // Returns 0 when the import reports success and 1 when it does not.
            return result.Succeeded ? 0 : 1;
        }
        catch (Exception ex)
        {
            // Any exception is logged, reported to analytics and printed, then mapped to exit code
            // 1.
            log.Error("The command line operation failed", ex);
            Analytics.TrackException(ex, null);
            ConsoleOutput.Write($"ERROR: {ex.Message}{Environment.NewLine}");
            return 1;
        }
        finally
        {
            ConsoleOutput.Detach();
        }
    }
}
