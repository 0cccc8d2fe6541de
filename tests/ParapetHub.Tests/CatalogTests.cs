/*
 * Builds the action catalog for a fresh Document and checks that it has actions, that every key is
 * unique and that every group is listed in GroupOrder.
 */
using Autodesk.Revit.DB;
using RevitElementHub.Hub;
using Xunit;

namespace ParapetHub.Tests;

public class CatalogTests
{
    [Fact]
    public void Catalog_gives_known_groups_and_unique_keys()
    {
        var doc = new Document();
        var c = HubActionCatalog.Build(doc);
        Assert.NotEmpty(c.Actions);
        Assert.Equal(c.Actions.Count, c.Actions.Select(a => a.Key).Distinct().Count());
        Assert.All(c.Actions, a => Assert.Contains(a.Group, HubActionCatalog.GroupOrder));
    }
}
