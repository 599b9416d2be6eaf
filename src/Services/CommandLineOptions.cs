using System.Text;

namespace ConsoleMenu.Services;

/// <summary>
/// Parsed command-line arguments. Two modes:
///
/// GUI mode (no arguments, or none of the console switches): open the editor.
///
/// Console mode (--import, --help): behave like a console application.
///
/// Switch names are matched case-insensitively and accepted with either a leading "-" or "/", and
/// parameters may be given as "--import file" or "--import=file" / "--import:file".
/// </summary>
public sealed class CommandLineOptions
{
    /// <summary>The package named by --import, exactly as given (not resolved against any folder).</summary>
    public string? ImportPackage { get; private set; }

    /// <summary>True when --import was on the command line at all, even if the value was missing or empty.</summary>
    public bool ImportRequested { get; private set; }

    /// <summary>--force: back up and delete every XML file already in each target folder before deploying.</summary>
    public bool Force { get; private set; }

    /// <summary>--verbose / --debug: log at Debug level.</summary>
    public bool Verbose { get; private set; }

    public bool ShowHelp { get; private set; }

    /// <summary>Tokens that weren't switches and weren't consumed as a value.</summary>
    public List<string> Unknown { get; } = new();

    /// <summary>True when the arguments asked for anything other than the GUI.</summary>
    public bool IsConsoleMode => ImportRequested || ShowHelp;

    public static CommandLineOptions Parse(string[] args)
    {
        var options = new CommandLineOptions();

        for (int i = 0; i < args.Length; i++)
        {
            string token = args[i];
            if (string.IsNullOrWhiteSpace(token))
                continue;

            // Bare tokens are collected, not rejected; values consumed by --import never reach
            // here.
            if (token[0] is not ('-' or '/'))
            {
                options.Unknown.Add(token);
                continue;
            }

            // All leading '-' and '/' are stripped, so "--import", "-import" and "/import" are the
            // same switch.
            string name = token.TrimStart('-', '/');
            string? inline = null;
            // Only the first ':' or '=' splits: "--import=C:\a.SYRIVIOMenu" gives name "import" and
            // value "C:\a.SYRIVIOMenu". Other switches ignore an inline value.
            int separator = name.IndexOfAny(new[] { ':', '=' });
            if (separator >= 0)
            {
                inline = name[(separator + 1)..].Trim('"');
                name = name[..separator];
            }

            switch (name.ToLowerInvariant())
            {
                case "import":
                    options.ImportRequested = true;
                    // An inline value wins, even when empty: "--import=" sets ImportPackage to ""
                    // and takes no next token. With no value at all it stays null, but
                    // ImportRequested is still true.
                    options.ImportPackage = inline ?? TakeNext(args, ref i);
                    break;
                case "force" or "f":
                    options.Force = true;
                    break;
                case "debug" or "verbose" or "v":
                    options.Verbose = true;
                    break;
                case "help" or "?" or "h":
                    options.ShowHelp = true;
                    break;
                default:
                    // The whole original token is kept, prefix and inline value included.
                    options.Unknown.Add(token);
                    break;
            }
        }

        return options;
    }

    private static string? TakeNext(string[] args, ref int index)
    {
        if (index + 1 >= args.Length)
            return null;
        string next = args[index + 1];
        // A next token starting with '-' or '/' is left to be parsed as a switch, so it is never
        // taken as the package.
        if (string.IsNullOrWhiteSpace(next) || next[0] is '-' or '/')
            return null;
        // Advancing the caller's index keeps the consumed value from being seen again as an
        // unknown token.
        index++;
        return next.Trim('"');
    }

    /// <summary>
    /// The switches and what they do, exposed as structured records so both the console output
    /// and the editor can render them.
    /// </summary>
    public static IReadOnlyList<(string Switch, string Description)> HelpEntries { get; } =
        new (string, string)[]
        {
            ($"--import <package{ExportService.PackageExtension}>",
                "Deploy a package. Every folder listed in the package's manifest is updated, " +
                "overwriting the XML files the package contains. Existing files are backed up first."),
            ("--force",
                "Used with --import. Backs up and deletes every XML file already in each target " +
                "folder before deploying, so the folder ends up matching the package exactly. " +
                "Without it, only the files in the package are replaced and anything else is left alone."),
            ("--verbose",
                "Write debug-level detail to the log, including per-icon resolution. Also accepted " +
                "as --debug."),
            ("--help",
                "Show this help. Also accepted as -? or --h."),
        };

    public static IReadOnlyList<(string Command, string Description)> HelpExamples { get; } =
        new (string, string)[]
        {
            ("ConsoleMenu.exe", "Open the editor normally."),
            ($"ConsoleMenu.exe --import \"C:\\ProgramData\\Fabrikam\\Console Menu\\Export\\ConsoleMenu{ExportService.PackageExtension}\"",
                "Deploy a package, replacing only the files it contains."),
            ($"ConsoleMenu.exe --import ConsoleMenu{ExportService.PackageExtension} --force",
                "Deploy a package after clearing the target folders, backing up everything removed."),
            ($"ConsoleMenu.exe --import ConsoleMenu{ExportService.PackageExtension} --verbose",
                "Deploy a package and record full debug detail in the log."),
        };

    public static string BuildConsoleHelp()
    {
        var sb = new StringBuilder();
        sb.AppendLine();
        sb.AppendLine("Console Menu - command line switches");
        sb.AppendLine("====================================");
        sb.AppendLine();
        foreach (var (swtch, description) in HelpEntries)
        {
            sb.AppendLine($"  {swtch}");
            // Descriptions wrap at 72 characters under an 8-space indent, keeping lines within 80
            // columns.
            foreach (string line in Wrap(description, 72))
                sb.AppendLine($"        {line}");
            sb.AppendLine();
        }
        sb.AppendLine("Examples");
        sb.AppendLine("--------");
        foreach (var (command, description) in HelpExamples)
        {
            sb.AppendLine($"  {command}");
            sb.AppendLine($"        {description}");
            sb.AppendLine();
        }
        sb.AppendLine("Exit codes: 0 success, 1 completed with errors, 2 invalid arguments.");
        sb.AppendLine();
        return sb.ToString();
    }

    private static IEnumerable<string> Wrap(string text, int width)
    {
        var words = text.Split(' ');
        var line = new StringBuilder();
        foreach (string word in words)
        {
            // A word longer than the width still goes on a line of its own, unbroken.
            if (line.Length > 0 && line.Length + word.Length + 1 > width)
            {
                yield return line.ToString();
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }
}
