/*
 * Checks how CommandLineOptions.Parse reads the import, force, verbose and help switches, with
 * their prefixes, aliases and inline values, and what BuildConsoleHelp prints. Import and help
 * switches turn on console mode, while unknown tokens are collected and leave it off.
 */
using System.Text.RegularExpressions;
using ConsoleMenu.Services;

namespace ConsoleMenu.Tests;

public class CommandLineOptionsTests
{
    [Fact]
    public void ImportWithForceAndVerboseRunsInConsoleMode()
    {
        // The quotes around the package value are removed, giving menu.pkg.
        CommandLineOptions options = CommandLineOptions.Parse(["--import", "\"menu.pkg\"", "--force", "--verbose"]);

        Assert.True(options.IsConsoleMode);
        Assert.Equal("menu.pkg", options.ImportPackage);
        Assert.True(options.Force);
        Assert.True(options.Verbose);
        Assert.False(options.ShowHelp);
        Assert.Empty(options.Unknown);
    }

    [Fact]
    public void HelpIsAcceptedWithEveryPrefixAndAlias()
    {
        // Double dash, single dash and slash prefixes are all accepted, and case is ignored, as
        // /HELP shows.
        foreach (string token in new[] { "--help", "-?", "/h", "/HELP" })
        {
            CommandLineOptions options = CommandLineOptions.Parse([token]);
            Assert.True(options.ShowHelp, token);
            Assert.True(options.IsConsoleMode, token);
        }
    }

    [Fact]
    public void ImportValueMayBeInlineAfterEqualsOrColon()
    {
        Assert.Equal("a.pkg", CommandLineOptions.Parse(["--import=a.pkg"]).ImportPackage);
        // Only the first separator splits, so a drive letter's colon stays in the value.
        Assert.Equal(@"C:\b.pkg", CommandLineOptions.Parse([@"/import:C:\b.pkg"]).ImportPackage);
        // An inline value wins even when empty, and the next token stays unconsumed.
        CommandLineOptions empty = CommandLineOptions.Parse(["--import=", "c.pkg"]);
        Assert.Equal(string.Empty, empty.ImportPackage);
        Assert.Equal(["c.pkg"], empty.Unknown);
    }

    [Fact]
    public void FollowingSwitchIsNotTakenAsThePackage()
    {
        // A following token that starts with a dash is read as the next switch, so ImportPackage
        // stays null while ImportRequested is true; -f sets Force and --debug sets Verbose.
        CommandLineOptions options = CommandLineOptions.Parse(["--import", "-f", "--debug"]);

        Assert.True(options.ImportRequested);
        Assert.Null(options.ImportPackage);
        Assert.True(options.Force);
        Assert.True(options.Verbose);
    }

    [Fact]
    public void UnknownTokensAreKeptWholeAndDoNotEnterConsoleMode()
    {
        // The blank token is dropped, while --bogus=1 is kept whole, value included.
        CommandLineOptions options = CommandLineOptions.Parse(["stray", "--bogus=1", " "]);

        Assert.Equal(["stray", "--bogus=1"], options.Unknown);
        Assert.False(options.IsConsoleMode);
    }

    [Fact]
    public void ConsoleHelpListsEverySwitchAndExample()
    {
        string help = CommandLineOptions.BuildConsoleHelp();

        foreach (string name in new[] { "--import", "--force", "--verbose", "--help" })
        {
            Assert.Contains(name, help);
        }

        foreach ((string command, _) in CommandLineOptions.HelpExamples)
        {
            Assert.Contains(command, help);
        }

        // Packages are named with the extension that Export writes.
        Assert.Contains($"--import <package{ExportService.PackageExtension}>", help);
        // Every dot-prefixed word ending in Menu must be exactly the package extension, so the
        // help names no other extension.
        Assert.All(Regex.Matches(help, @"\.\w*Menu\b"), m => Assert.Equal(ExportService.PackageExtension, m.Value));

        // Switch descriptions are wrapped to stay within 80 columns.
        Assert.DoesNotContain(help.Split(Environment.NewLine).TakeWhile(l => l != "Examples"), l => l.Length > 80);
    }
}
