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

public class DataSmoke
{
    [Fact]
    public void Set_writes_the_value_on_the_targets()
    {
        var doc = new Document();
        var w = doc.Instance(BuiltInCategory.OST_Walls, "Basic Wall", "Generic 200", "W1");
        var r = HubRun.Action(doc, "data.set").Set(("param", "Comments"), ("value", "hello")).RunOn(doc, new[] { w });
        Assert.Equal("hello", w.LookupParameter("Comments").AsString());
        Assert.Contains("1", r);
    }
}
