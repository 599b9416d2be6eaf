using ConsoleMenu.Models;

namespace ConsoleMenu.Tests;

public class SubstitutionCommandCatalogTests
{
    [Fact]
    public void GroupsListDescribedTokensSortedIgnoringCase()
    {
        IReadOnlyList<SubstitutionGroup> groups = SubstitutionCommandCatalog.Groups;

        Assert.Equal(6, groups.Count);
        foreach (SubstitutionGroup group in groups)
        {
            List<string> tokens = group.Commands.Select(c => c.Token).ToList();
            Assert.Equal(tokens.Order(StringComparer.OrdinalIgnoreCase), tokens);
            Assert.Equal(tokens.Distinct(), tokens);
            Assert.All(group.Commands, c => Assert.Matches("^##SUB:.+##$", c.Token));
            Assert.All(group.Commands, c => Assert.False(string.IsNullOrWhiteSpace(c.Description)));
        }

        // Ignoring case puts "site1" before "SiteType1", which an ordinal sort would reverse.
        List<string> monitoring = groups.Single(g => g.Panel == "Monitoring").Commands.Select(c => c.Token).ToList();
        Assert.True(monitoring.IndexOf("##SUB:site1##") < monitoring.IndexOf("##SUB:SiteType1##"));
        // Tokens that differ only in case are both kept, each with its own description.
        SubstitutionCommand[] all = groups.SelectMany(g => g.Commands).ToArray();
        Assert.NotEqual(all.First(c => c.Token == "##SUB:PackageID##").Description, all.First(c => c.Token == "##SUB:PackageId##").Description);
    }
}
