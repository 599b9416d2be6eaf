/*
 * Asks for the name and destination folder of a copy of an action node. The dialog itself creates
 * nothing. The combo box is filled with a path for every group in the tree, and the name and
 * folder are set to defaults. Validate runs on each field change and controls whether OK is
 * enabled. Ok_Click validates once more, stores the trimmed name and the parsed folder segments in
 * the public properties, and closes with DialogResult true for the caller to read. Because the
 * combo text is free text, a typed path that is not in the list is accepted as long as it passes
 * validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using ConsoleMenu.Models;
using ConsoleMenu.Services;

namespace ConsoleMenu.Views;

public partial class CloneNodeWindow : Window
{
    /// <summary>
    /// Used both to join labels into a path and to split the combo text back into segments.
    /// </summary>
    private const string FolderPathSeparator = " > ";

    private readonly LoggingService _log;

    /// <summary>The name the clone will be given.</summary>
    public string DisplayName { get; private set; } = string.Empty;

    /// <summary>The folder the clone will be placed into, as path segments from the root. Empty means top level.</summary>
    public IReadOnlyList<string> FolderPathSegments { get; private set; } = Array.Empty<string>();

    public CloneNodeWindow(ActionNode source, IEnumerable<ActionNode> rootNodes, LoggingService log)
    {
        InitializeComponent();
        _log = log;

        SourceText.Text     = source.TreeLabel;
        DisplayNameBox.Text = source.TreeLabel + " - Copy";

        foreach (string folderPath in GetFolderPaths(rootNodes))
        {
            FolderCombo.Items.Add(folderPath);
        }

        // Default to the source's own folder, which is usually what "make another one here" means.
        FolderCombo.Text = source.Parent == null ? string.Empty : BuildPath(source.Parent);
        Validate();
    }

    /// <summary>Every folder in the tree, expressed as a path so nested folders are unambiguous.</summary>
    private static IEnumerable<string> GetFolderPaths(IEnumerable<ActionNode> nodes, string prefix = "")
    {
        foreach (ActionNode node in nodes)
        {
            // Only groups are listed and recursed into; children of non-group nodes are never
            // visited.
            if (!node.IsGroup) { continue; }

            // Parents come before their children, depth first. For example, group Tools containing
            // group Network yields "Tools" and then "Tools > Network".
            string path = string.IsNullOrEmpty(prefix) ? node.TreeLabel : prefix + FolderPathSeparator + node.TreeLabel;
            yield return path;

            foreach (string child in GetFolderPaths(node.Children, path))
            {
                yield return child;
            }
        }
    }

    private static string BuildPath(ActionNode folder)
    {
        List<string> segments = new();
        // Walks up the Parent chain and inserts each label at the front, so Network under Tools
        // becomes "Tools > Network".
        for (ActionNode? current = folder; current != null; current = current.Parent)
        {
            segments.Insert(0, current.TreeLabel);
        }
        return string.Join(FolderPathSeparator, segments);
    }

    private void Field_Changed(object sender, RoutedEventArgs e) => Validate();

    private void Validate()
    {
        // Change handlers wired in XAML can fire while InitializeComponent is still loading,
        // before the other controls exist.
        if (!IsInitialized) { return; }

        List<string> errors = new();

        if (string.IsNullOrWhiteSpace(DisplayNameBox.Text))
        {
            errors.Add("A display name is required.");
        }
        else if (DisplayNameBox.Text.Trim().Length > 200)
        {
            errors.Add("The display name must be 200 characters or fewer.");
        }

        char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
        // An empty folder path has no segments and so always passes this check.
        if (ParseFolderPath(FolderCombo.Text).Any(segment => segment.IndexOfAny(invalidFileNameChars) >= 0))
        {
            errors.Add("Folder names cannot contain invalid file name characters.");
        }

        if (errors.Count == 0)
        {
            ValidationPanel.Visibility = Visibility.Collapsed;
            OkButton.IsEnabled = true;
        }
        else
        {
            ValidationText.Text        = string.Join(Environment.NewLine, errors);
            ValidationPanel.Visibility = Visibility.Visible;
            OkButton.IsEnabled         = false;
        }
    }

    private static IReadOnlyList<string> ParseFolderPath(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return Array.Empty<string>();
        }

        // Empty and whitespace-only pieces are dropped and each piece is trimmed, so "Tools >
        // Network " becomes Tools and Network.
        return text
            .Split(FolderPathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToArray();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Re-checked here so the results are only published from a state that has just passed
        // validation.
        Validate();
        if (!OkButton.IsEnabled) { return; }

        DisplayName        = DisplayNameBox.Text.Trim();
        FolderPathSegments = ParseFolderPath(FolderCombo.Text);

        _log.Info($"Clone dialog: cloning as '{DisplayName}' into '{(FolderPathSegments.Count == 0 ? "(top level)" : string.Join(FolderPathSeparator, FolderPathSegments))}'.");

        DialogResult = true;
        Close();
    }
}
