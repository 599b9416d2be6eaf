/*
 * Lists substitution command groups from the catalog and narrows them as the user types. Each
 * keystroke rebuilds the groups, keeping only commands whose token or description contains the
 * trimmed search text, ignoring case, and updates a count line. The constructor runs the filter
 * once with an empty string so the full list and its total appear on open. Clicking the source
 * link launches it through the shell and logs the outcome.
 */
using System.Diagnostics;
using System.Windows;
using ConsoleMenu.Models;
using ConsoleMenu.Services;

namespace ConsoleMenu.Views;

/// <summary>
/// Shows every substitution command with its behavior when matched in a custom command,
/// with a live search filter. Includes a hyperlink to the source blog post.
/// </summary>
public partial class HelpWindow : Window
{
    private readonly LoggingService _log;

    public HelpWindow(LoggingService log)
    {
        InitializeComponent();
        _log = log;
        WindowSizing.FitToWorkArea(this, 40d);
        PrefixList.ItemsSource = SubstitutionCommandCatalog.Prefixes;
        SourceLink.NavigateUri = new Uri(SubstitutionCommandCatalog.SourceUrl);
        ApplyFilter(string.Empty);
    }

    private void SearchBox_TextChanged(object sender, RoutedEventArgs e)
    {
        ApplyFilter(SearchBox.Text);
    }

    private void ApplyFilter(string filter)
    {
        IReadOnlyList<SubstitutionGroup> groups;

        if (string.IsNullOrWhiteSpace(filter))
        {
            groups = SubstitutionCommandCatalog.Groups;
        }
        else
        {
            string term = filter.Trim();

            // Copies each group with only its matching commands and drops groups left empty; for
            // example, a term matching three commands across two panels shows "3 match(es) in 2
            // panel(s)".
            groups = SubstitutionCommandCatalog.Groups
                .Select(g => new SubstitutionGroup(g.Panel, g.Summary,
                    g.Commands.Where(c =>
                            c.Token.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                            c.Description.Contains(term, StringComparison.OrdinalIgnoreCase))
                        .ToList()))
                .Where(g => g.Commands.Count > 0)
                .ToList();
        }

        GroupList.ItemsSource = groups;

        int matchCount = groups.Sum(g => g.Commands.Count);
        ResultCount.Text = string.IsNullOrWhiteSpace(filter)
            ? $"{matchCount} tokens"
            : $"{matchCount} match(es) in {groups.Count} panel(s)";
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            _log.Info($"Opened help source URL '{e.Uri.AbsoluteUri}'.");
        }
        catch (Exception ex)
        {
            _log.Error($"Failed to open help source URL '{e.Uri.AbsoluteUri}'", ex);
        }

        // Marked handled in both outcomes, so a launch failure is only logged.
        e.Handled = true;
    }
}
