/*
 * Checks that LoggingService writes each entry as one line in a trace format. The message sits
 * inside <![LOG[ ... ]LOG]!>, followed by time, date, component and type attributes. The test
 * keeps only the shared log file's lines whose component is its own id.
 */
using ConsoleMenu.Services;

namespace ConsoleMenu.Tests;

public class LoggingServiceTests
{
    [Fact]
    public void EachEntryIsOneTraceLineWithItsSeverity()
    {
        using Scratch scratch = new();
        LoggingService log = new(scratch.Id);

        // The CRLF inside the message is expected to become two spaces, so the entry stays on one
        // line.
        log.Info("first\r\nline");
        // Debug entries are dropped until IsDebugEnabled is set. After that they are written with
        // a [DEBUG] prefix at type 1.
        log.Debug("hidden");
        log.Warning("careful");
        log.Error("failed", new InvalidOperationException("boom"));
        log.IsDebugEnabled = true;
        log.Debug("shown");

        string[] lines = File.ReadAllLines(log.LogFilePath).Where(l => l.Contains($"component=\"{scratch.Id}\"")).ToArray();
        Assert.Equal(4, lines.Length);
        // Times end in +000. Type is 1 for info, 2 for warning and 3 for error, and an error line
        // appends " :: " followed by the exception's type and message.
        Assert.All(lines, l => Assert.Matches("^<!\\[LOG\\[.*\\]LOG\\]!><time=\"[0-9:.]+\\+000\" date=\"[0-9-]+\" ", l));
        Assert.Contains("first  line]LOG]", lines[0]);
        Assert.Contains("type=\"1\"", lines[0]);
        Assert.Contains("careful]LOG]", lines[1]);
        Assert.Contains("type=\"2\"", lines[1]);
        Assert.Contains("failed :: InvalidOperationException: boom", lines[2]);
        Assert.Contains("type=\"3\"", lines[2]);
        Assert.Contains("[DEBUG] shown]LOG]", lines[3]);
        Assert.Contains("type=\"1\"", lines[3]);
    }
}
