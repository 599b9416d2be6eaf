/*
 * Builds a flat, searchable list of the tools in the loaded action trees that carry a tool ID in
 * an encoded description. The constructor walks every tree once into a sorted, fixed list.
 * ApplyFilter then rebuilds a view grouped by source file and refreshes the count and summary
 * lines each time the search text changes. The copy buttons read back whatever that view currently
 * holds, so a copy honours the active filter, and pass the text to one clipboard helper that
 * handles empty text and failures.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ConsoleMenu.Models;
using ConsoleMenu.Services;

namespace ConsoleMenu.Views
{
    /// <summary>
    /// Lists every console tool with a machine ID found (decoded) in the loaded menus,
    /// grouped by the menu/file it lives in.
    /// </summary>
    public partial class ToolIdsWindow : Window
    {
        private readonly LoggingService _log;
        /// <summary>
        /// Filled once in the constructor and never changed; every filter starts again from this
        /// full list.
        /// </summary>
        private readonly IReadOnlyList<ToolIdEntry> _entries;

        public ToolIdsWindow(IEnumerable<ActionNode> rootNodes, LoggingService log)
        {
            InitializeComponent();
            _log = log;

            _entries = Collect(rootNodes);
            _log.Info($"Tool IDs window opened; found {_entries.Count} tool(s) across the loaded menus.");

            ApplyFilter(string.Empty);
        }

        /// <summary>
        /// Flattens every tree, keeping tools that actually carry a machine ID
        /// (i.e. the action is encoded into a resource description). Plain text menu
        /// entries have no tool ID and are skipped.
        /// </summary>
        private static IReadOnlyList<ToolIdEntry> Collect(IEnumerable<ActionNode> rootNodes)
        {
            var results = new List<ToolIdEntry>();

            // Depth-first walk that carries the ancestor path and the root's file name down to
            // each descendant.
            void Walk(ActionNode node, string parentPath, string file)
            {
                // Blank labels become "(unnamed)" both in the entry and in the path passed to
                // children.
                var name = string.IsNullOrWhiteSpace(node.TreeLabel) ? "(unnamed)" : node.TreeLabel;
                var currentPath = string.IsNullOrEmpty(parentPath) ? name : $"{parentPath} > {name}";

                // A node kept here still has its children walked, so tools nested under a tool are
                // found too.
                if (node.IsDescriptionEncoded && !string.IsNullOrWhiteSpace(node.ToolId))
                {
                    // Path records only the ancestors: under root "Tools" and group "Disk", a tool
                    // "Scan" gets Path "Tools > Disk", and a root that is itself a tool gets an
                    // empty Path.
                    results.Add(new ToolIdEntry
                    {
                        ToolId = node.ToolId,
                        DisplayName = name,
                        SourceFile = file,
                        MenuType = node.MenuType,
                        ToolMetadata = node.ToolMetadata,
                        Path = parentPath,
                        DecodedDescriptionJson = node.DecodedDescriptionJson
                    });
                }

                foreach (var child in node.Children)
                {
                    Walk(child, currentPath, file);
                }
            }

            foreach (var root in rootNodes)
            {
                Walk(root, string.Empty, root.FileName);
            }

            // Group by file, then by path within the file so the listing is browsable.
            return results
                .OrderBy(e => e.SourceFile, System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.Path, System.StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => e.DisplayName, System.StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void SearchBox_TextChanged(object sender, RoutedEventArgs e)
        {
            ApplyFilter(SearchBox.Text);
        }

        private void ApplyFilter(string filter)
        {
            // The search text is not trimmed and matches, ignoring case, anywhere in the ID, name,
            // file, metadata or path; the decoded JSON and menu type are not searched.
            IReadOnlyList<ToolIdEntry> filtered = string.IsNullOrWhiteSpace(filter)
                ? _entries
                : _entries
                    .Where(e => Contains(e.ToolId, filter)
                             || Contains(e.DisplayName, filter)
                             || Contains(e.SourceFile, filter)
                             || Contains(e.ToolMetadata, filter)
                             || Contains(e.Path, filter))
                    .ToList();

            // A fresh view grouped by source file replaces the previous one on every keystroke.
            var view = new ListCollectionView(filtered.ToList());
            view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ToolIdEntry.SourceFile)));
            ToolList.ItemsSource = view;

            // Counts IDs shared by more than one entry, ignoring case: IDs "A", "a" and "B" give
            // one duplicate and two unique IDs.
            var duplicates = filtered.GroupBy(e => e.ToolId, System.StringComparer.OrdinalIgnoreCase)
                .Count(g => g.Count() > 1);

            CountText.Text = string.IsNullOrWhiteSpace(filter)
                ? $"{filtered.Count} tools"
                : $"{filtered.Count} match(es)";

            var fileCount = filtered.Select(e => e.SourceFile).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();
            var uniqueIds = filtered.Select(e => e.ToolId).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();
            SummaryText.Text = duplicates > 0
                ? $"{filtered.Count} tool(s) across {fileCount} file(s); {uniqueIds} unique ID(s), {duplicates} ID(s) used more than once."
                : $"{filtered.Count} tool(s) across {fileCount} file(s); all IDs unique.";
        }

        private static bool Contains(string value, string term)
        {
            // Null fields count as no match rather than throwing.
            return value != null && value.IndexOf(term, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void CopyIds_Click(object sender, RoutedEventArgs e)
        {
            // Copy the (possibly filtered) distinct IDs, one per line.
            var ids = CurrentEntries()
                .Select(x => x.ToolId)
                .Distinct(System.StringComparer.OrdinalIgnoreCase);

            Analytics.TrackEvent("Console Menu Editor", "Copied Tool IDs");
            // IDs that differ only in case are copied once, keeping the first spelling the view
            // yields.
            CopyToClipboard(string.Join(System.Environment.NewLine, ids), "tool IDs");
        }

        private void CopyAll_Click(object sender, RoutedEventArgs e)
        {
            var sb = new StringBuilder();
            // Tab-separated with a header row so the text pastes into spreadsheet columns; the
            // decoded JSON is left out.
            sb.AppendLine("ToolId\tAction\tMenuType\tMetadata\tFile\tPath");
            foreach (var entry in CurrentEntries())
            {
                sb.AppendLine(string.Join('\t',
                    entry.ToolId,
                    entry.DisplayName,
                    entry.MenuType,
                    entry.ToolMetadata,
                    entry.SourceFile,
                    entry.Path));
            }

            Analytics.TrackEvent("Console Menu Editor", "Copied Tool Table");
            CopyToClipboard(sb.ToString(), "tool table");
        }

        /// <summary>
        /// The entries currently shown — i.e. honours the active search filter.
        /// </summary>
        private IEnumerable<ToolIdEntry> CurrentEntries()
        {
            // After construction ItemsSource is the view ApplyFilter last built, so this returns
            // the filtered entries; the full list is only a fallback.
            return ToolList.ItemsSource is ListCollectionView view
                ? view.Cast<ToolIdEntry>()
                : _entries;
        }

        private void CopyToClipboard(string text, string what)
        {
            try
            {
                // The table copy always has its header line, so only an ID copy with nothing shown
                // reaches this message.
                if (string.IsNullOrWhiteSpace(text))
                {
                    MessageBox.Show(this, "There is nothing to copy.", "Copy",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                Clipboard.SetText(text);
                _log.Info($"Copied {what} to the clipboard from the Tool IDs window.");
            }
            catch (System.Exception ex)
            {
                _log.Error($"Failed to copy {what} to the clipboard", ex);
                MessageBox.Show(this, $"The {what} could not be copied to the clipboard:\n{ex.Message}",
                    "Copy Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
