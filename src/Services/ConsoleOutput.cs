using System.Runtime.InteropServices;

namespace ConsoleMenu.Services;

/// <summary>
/// Lets command-line usage of this tool flow back to the caller's console window.
///
/// The application is built as a windowed executable, so a shell launching it with a command
/// line prints no result to the prompt by itself. Attaching to the parent console restores that
/// behaviour.
/// </summary>
public static class ConsoleOutput
{
    /// <summary>
    /// Passed to AttachConsole, this value selects the console of the parent process rather than a
    /// specific process ID.
    /// </summary>
    private const int AttachParentProcess = -1;

    private static bool _attached, _allocated;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AllocConsole();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeConsole();

    /// <summary>
    /// Attaches to the parent console: the window of the cmd/PowerShell line being run, if there
    /// is one. Otherwise a new console is allocated.
    /// </summary>
    public static void Attach()
    {
        if (_attached)
            return;

        try
        {
            // AttachConsole fails when the launching process has no console, for example a
            // shortcut or Explorer; a new console is allocated then.
            if (!AttachConsole(AttachParentProcess))
                _allocated = AllocConsole(); // no parent console
            // Set even when AllocConsole also failed, so Attach is not retried; Write then goes to
            // whatever standard output the process has.
            _attached = true;
        }
        catch
        {
            // Console I/O must never break the run it is reporting on.
        }
    }

    public static void Write(string text)
    {
        // Writes before Attach are dropped silently, which keeps normal windowed runs from
        // touching the console.
        if (!_attached)
            return;
        try { Console.Out.Write(text); Console.Out.Flush(); } catch { }
    }

    /// <summary>
    /// Detaches, returning the caller's prompt. An attached (parent) console gets a fresh line
    /// first - the application wrote no trailing newline, so the prompt would otherwise continue
    /// on the result line. A console allocated because there was no parent is closed outright.
    /// </summary>
    public static void Detach()
    {
        if (!_attached)
            return;
        try
        {
            if (!_allocated)
            {
                Console.Out.Write(Environment.NewLine);
                Console.Out.Flush();
            }
            // FreeConsole closes an allocated console window; for a parent console it only
            // detaches, leaving the caller's window open.
            FreeConsole();
        }
        catch
        {
            // As above.
        }
        finally
        {
            // Reset in finally so a later Attach starts over even if the newline or FreeConsole
            // threw.
            _attached = false;
            _allocated = false;
        }
    }
}
