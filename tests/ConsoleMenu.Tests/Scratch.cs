using ConsoleMenu.Services;

// The services write under the shared AppPaths folders, so tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConsoleMenu.Tests;

/// <summary>
/// A test's own folder and file-name prefix. Disposing removes the folder and every file named
/// with the prefix that the services wrote into the AppPaths folders.
/// </summary>
internal sealed class Scratch : IDisposable
{
    public Scratch()
    {
        Root = Path.Combine(Path.GetTempPath(), "ConsoleMenu.Tests", Id);
        Directory.CreateDirectory(Root);
    }

    /// <summary>Prefix that makes this test's file names its own.</summary>
    public string Id { get; } = "cmt" + Guid.NewGuid().ToString("N")[..10];

    public string Root { get; }

    /// <summary>Creates a folder of this test's and returns its path.</summary>
    public string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;

    /// <summary>Writes <paramref name="content"/> to the prefixed <paramref name="name"/> in <paramref name="folder"/>.</summary>
    public string Write(string folder, string name, string content)
    {
        string path = Path.Combine(folder, Name(name));
        File.WriteAllText(path, content);
        return path;
    }

    public string Name(string name) => $"{Id}-{name}";

    public void Dispose()
    {
        Directory.Delete(Root, recursive: true);
        foreach (string folder in new[] { AppPaths.BackupDirectory, AppPaths.ExportDirectory, AppPaths.LogsDirectory, AppPaths.IconsDirectory })
        {
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, Id + "*"))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
