/*
 * Tests the read-only, model-wide tools: parameter fill counts, the model summary and the warnings
 * list. Each test checks the result text and, through Select, the element ids the action left in
 * the Revit selection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitElementHub.Hub;
using Xunit;
using static ParapetHub.Tests.WallActionTests;

namespace ParapetHub.Tests;

public class ModelActionTests
{
    /// <summary>Runs a read-only action as RunAction does and hands back the Revit selection it left.</summary>
    static (string, ICollection<ElementId>) Select(Document doc, string key, IEnumerable<Element> targets, params (string, object)[] inputs)
    {
        UIDocument ui = null;
        var r = HubRun.Action(doc, key).Set(inputs).RunOn(doc, targets, fill: c => ui = c.UiDoc);
        return (r, ui.Selection.GetElementIds());
    }

    [Fact]
    public void Parameter_filled_counts_instance_then_type_and_selects_the_empty_ones()
    {
        var doc = new Document();
        var full = doc.Instance(BuiltInCategory.OST_Doors, "Door", "D1").With("Fire", "60");
        var blank = doc.Instance(BuiltInCategory.OST_Doors, "Door", "D1").With("Fire", "  ");
        // byType has no Fire value of its own; its type's value counts it as filled.
        var byType = doc.Instance(BuiltInCategory.OST_Doors, "Door", "D2"); doc.GetElement(byType.GetTypeId()).With("Fire", "30");
        var none = doc.Instance(BuiltInCategory.OST_Walls, "Wall", "W");
        // blank holds only spaces and counts as empty, and the wall has no Fire parameter; the
        // empty and the missing are both selected.
        var (r, sel) = Select(doc, "model.paramfilled", new[] { full, blank, byType, none }, ("param", "Fire"));
        Assert.Equal("Fire: 2 elements filled, 1 empty, 1 without the parameter (2 selected)", r);
        Assert.Equal(new[] { blank.Id, none.Id }, sel);
        // A blank parameter name is refused.
        Assert.Equal("Parameter is required", Go(doc, "model.paramfilled", new[] { full }, ("param", " ")));
    }

    [Fact]
    public void Summary_counts_model_elements_warnings_links_and_imports()
    {
        var doc = new Document();
        var w = doc.Instance(BuiltInCategory.OST_Walls, "Wall", "W"); doc.Instance(BuiltInCategory.OST_Walls, "Wall", "W");
        doc.Instance(BuiltInCategory.OST_Doors, "Door", "D"); doc.Instance(BuiltInCategory.OST_DoorTags, "Tag", "T");
        doc.Add(new RevitLinkInstance(doc)); doc.Add(new ImportInstance(doc));
        doc.Warnings.Add(new FailureMessage("Walls overlap", w.Id));
        // The door tag is not counted among the model elements, which leaves walls 2 and doors 1.
        Assert.Equal("3 model elements (Walls 2, Doors 1), 1 warning, 1 Revit link, 1 CAD import", Go(doc, "model.summary", null));
    }

    [Fact]
    public void Warnings_selects_each_existing_element_once()
    {
        var doc = new Document();
        var a = doc.Instance(BuiltInCategory.OST_Walls, "Wall", "W"); var b = doc.Instance(BuiltInCategory.OST_Walls, "Wall", "W");
        doc.Warnings.Add(new FailureMessage("Walls overlap", a.Id, b.Id));
        // a appears in both warnings and id 999999 matches no element, so 2 distinct existing
        // elements are selected.
        doc.Warnings.Add(new FailureMessage("Duplicate mark", a.Id, new ElementId(999999)));
        var (r, sel) = Select(doc, "model.warnings", new Element[0]);
        Assert.Equal("Selected 2 elements from 2 warnings", r);
        Assert.Equal(new[] { a.Id, b.Id }, sel);
    }
}
