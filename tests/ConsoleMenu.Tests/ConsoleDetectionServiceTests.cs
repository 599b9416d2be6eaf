/*
 * Checks that ConsoleDetectionService warns once per running console process and again when a new
 * one appears, and how the restart message counts consoles. The consoles are processes copied from
 * /bin/sleep, so these tests need that file.
 */
using System.Diagnostics;
using ConsoleMenu.Services;

namespace ConsoleMenu.Tests;

public class ConsoleDetectionServiceTests
{
    [Fact]
    public void WarnsOnceForEachRunningConsole()
    {
        using Scratch scratch = new();
        ConsoleDetectionService detection = new(new LoggingService());
        Assert.False(detection.ShouldWarn(out int none));
        Assert.Equal(0, none);

        using (Process console = StartConsole(scratch, detection))
        {
            Assert.True(detection.ShouldWarn(out int count));
            Assert.Equal(1, count);
            // A second call for the same process returns false, because that console was already
            // warned about.
            Assert.False(detection.ShouldWarn(out _));
            console.Kill();
            console.WaitForExit();
        }

        Assert.False(detection.ShouldWarn(out _));

        // A console opened after the last one closed is warned about again.
        using Process reopened = StartConsole(scratch, detection);
        Assert.True(detection.ShouldWarn(out _));
        reopened.Kill();
        reopened.WaitForExit();
    }

    [Fact]
    public void RestartMessageNamesOneConsoleOrCountsThem()
    {
        Assert.StartsWith("The Configuration Manager console is currently open.", ConsoleDetectionService.BuildRestartMessage(1));
        Assert.StartsWith("3 Configuration Manager consoles are currently open.", ConsoleDetectionService.BuildRestartMessage(3));
    }

    /// <summary>Runs a copy of sleep under the console's process name until it shows as running.</summary>
    private static Process StartConsole(Scratch scratch, ConsoleDetectionService detection)
    {
        string program = Path.Combine(scratch.Root, "Microsoft.ConfigurationManagement");
        if (!File.Exists(program))
        {
            File.Copy("/bin/sleep", program);
        }

        Process process = Process.Start(program, "60");
        // Polls up to 50 times, 100 ms apart, about five seconds, until detection sees the new
        // process id; it returns either way, leaving the caller's assertions to fail if the id
        // never appears.
        for (int wait = 0; wait < 50 && !detection.GetRunningConsoleProcessIds().Contains(process.Id); wait++)
        {
            Thread.Sleep(100);
        }

        return process;
    }
}
