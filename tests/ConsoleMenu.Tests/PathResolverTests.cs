/*
 * Checks how PathResolver uses SMS_ADMIN_UI_PATH to find the console's actions folder and the
 * folders searched for assemblies. Environment variables are shared by the whole process, so each
 * test saves the variable first and restores it in finally, even when an assertion fails.
 */
using ConsoleMenu.Services;

namespace ConsoleMenu.Tests;

public class PathResolverTests
{
    private const string Variable = "SMS_ADMIN_UI_PATH";

    [Fact]
    public void ActionsFolderComesFromTheConsolePath()
    {
        using Scratch scratch = new();
        string adminConsole = Path.Combine(scratch.Root, "AdminConsole");
        string? saved = Environment.GetEnvironmentVariable(Variable);
        try
        {
            // The variable points at AdminConsole\bin\i386, and the actions folder is expected two
            // levels up, under XmlStorage\Extensions\Actions\ plus ActionsGuid.
            Environment.SetEnvironmentVariable(Variable, Path.Combine(adminConsole, "bin", "i386"));
            string? folder = PathResolver.TryGetFolderFromEnvironment();

            Assert.Equal(Path.Combine(adminConsole, "XmlStorage", "Extensions", "Actions", PathResolver.ActionsGuid), folder);

            // A value of only spaces counts as unset and gives null.
            Environment.SetEnvironmentVariable(Variable, "  ");
            Assert.Null(PathResolver.TryGetFolderFromEnvironment());
        }
        finally
        {
            Environment.SetEnvironmentVariable(Variable, saved);
        }
    }

    [Fact]
    public void ProbePathsRunFromTheConsoleBinariesToTheAppFolderWithoutRepeats()
    {
        using Scratch scratch = new();
        string adminConsole = Path.Combine(scratch.Root, "AdminConsole");
        string actions = Path.Combine(adminConsole, "XmlStorage", "Extensions", "Actions", PathResolver.ActionsGuid);
        string? saved = Environment.GetEnvironmentVariable(Variable);
        try
        {
            Environment.SetEnvironmentVariable(Variable, Path.Combine(adminConsole, "bin", "i386"));

            // The probe list runs from i386 up through bin to AdminConsole, then the actions
            // folder passed in, and ends with the app's base directory as a full path. No folder
            // appears twice.
            Assert.Equal(
                [
                    Path.Combine(adminConsole, "bin", "i386"),
                    Path.Combine(adminConsole, "bin"),
                    adminConsole,
                    actions,
                    Path.GetFullPath(AppContext.BaseDirectory),
                ],
                PathResolver.GetAssemblyProbePaths(actions));

            Environment.SetEnvironmentVariable(Variable, null);
            // With the variable cleared and no actions folder, only the app's base directory
            // remains.
            Assert.Equal([Path.GetFullPath(AppContext.BaseDirectory)], PathResolver.GetAssemblyProbePaths(null));
        }
        finally
        {
            Environment.SetEnvironmentVariable(Variable, saved);
        }
    }
}
