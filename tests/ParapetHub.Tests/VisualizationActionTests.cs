/*
 * Checks the view actions reached through HubRun. Each test builds a new Document, looks up an
 * action by key, sets its inputs, runs it on target elements and compares the returned summary,
 * then reads back the view or override state it changed. Boxed gives a wall instance a bounding
 * box for the section-box and crop actions to measure; an instance left without one is reported as
 * having no geometry. Most tests set doc.ActiveView first, because the color, crop, override and
 * reset summaries name that view, and a sheet or 3D view is refused.
 */
using Autodesk.Revit.DB;
using Xunit;

namespace ParapetHub.Tests;

public class VisualizationActionTests
{
    /// <summary>
    /// The optional mark lets the color-by test group instances by their Mark value.
    /// </summary>
    static Element Boxed(Document doc, XYZ min, XYZ max, string mark = "")
    {
        var e = doc.Instance(BuiltInCategory.OST_Walls, "Basic", "200", mark); e.BoundingBox = new BoundingBoxXYZ(min, max); return e;
    }

    [Fact]
    public void Section_box_view_wraps_the_targets_plus_the_buffer()
    {
        var doc = new Document();
        var targets = new[] { Boxed(doc, XYZ.Zero, new XYZ(1, 1, 1)), Boxed(doc, new XYZ(4, 4, 0), new XYZ(5, 6, 3)), doc.Instance(BuiltInCategory.OST_Walls, "Basic", "200") };
        // Until a 3D view family type exists the action returns this message instead of a view.
        Assert.Equal("No 3D view type in this model", HubRun.Action(doc, "viz.sectionbox").RunOn(doc, targets));
        doc.Add(new ViewFamilyType(doc) { Name = "3D View", ViewFamily = ViewFamily.ThreeDimensional });
        var r = HubRun.Action(doc, "viz.sectionbox").RunOn(doc, targets);
        // The third target has no bounding box, so it is counted as skipped rather than widening
        // the box.
        Assert.Matches(@"^Created Parapet 3D \d\d-\d\d-\d\d around 2 elements, 1 skipped \(no geometry\)\. Open it from the Project Browser\.$", r);
        var box = doc.Elements.OfType<View3D>().Single().GetSectionBox();
        // The two boxes join to (0,0,0)-(5,6,3); a buffer of 2 on every side turns that into
        // (-2,-2,-2)-(7,8,5).
        Assert.True(box.Min.IsAlmostEqualTo(new XYZ(-2, -2, -2)) && box.Max.IsAlmostEqualTo(new XYZ(7, 8, 5)));
    }

    [Fact]
    public void Color_by_value_gives_each_group_a_palette_colour()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); doc.ActiveView = plan;
        // A mark of one space still forms its own group apart from "A", which gives 2 groups for 3
        // elements.
        var a1 = Boxed(doc, XYZ.Zero, XYZ.Zero, "A"); var a2 = Boxed(doc, XYZ.Zero, XYZ.Zero, "A"); var blank = Boxed(doc, XYZ.Zero, XYZ.Zero, " ");
        // With no solid fill pattern in the model, only line colours are applied and the summary
        // says so.
        Assert.Equal("Colored 3 elements in 2 groups, no solid fill pattern found - lines only", HubRun.Action(doc, "viz.colorby").Set(("param", "Mark")).RunOn(doc, new[] { blank, a1, a2 }));
        var solid = doc.Add(new FillPatternElement(doc) { Name = "<Solid fill>", Pattern = new FillPattern("<Solid fill>", FillPatternTarget.Drafting, true) });
        Assert.Equal("Colored 3 elements in 2 groups", HubRun.Action(doc, "viz.colorby").Set(("param", "Mark")).RunOn(doc, new[] { blank, a1, a2 }));
        var o = plan.GetElementOverrides(a2.Id);
        // The group holding a2 gets this palette colour on its lines and the solid pattern as its
        // surface foreground.
        Assert.Equal((0x42, 0x85, 0xF4, solid.Id), (o.ProjectionLineColor.Red, o.ProjectionLineColor.Green, o.ProjectionLineColor.Blue, o.SurfaceForegroundPatternId));
        // The second group gets a different palette entry, read here through the surface pattern
        // colour.
        Assert.Equal(0xF4, plan.GetElementOverrides(blank.Id).SurfaceForegroundPatternColor.Red);
        doc.ActiveView = doc.Sheet("S1", "Sheet");
        // A sheet cannot hold element overrides, so the action refuses before colouring anything.
        Assert.Equal("Active view cannot show element overrides", HubRun.Action(doc, "viz.colorby").Set(("param", "Mark")).RunOn(doc, new[] { a1 }));
    }

    [Fact]
    public void Crop_fits_the_visible_targets_with_a_margin_and_keeps_the_depth()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); doc.ActiveView = plan;
        // The crop box is preset so the test can show that its Z range of -10 to 10 survives the
        // fit.
        doc.Edit(() => plan.CropBox = new BoundingBoxXYZ(new XYZ(0, 0, -10), new XYZ(1, 1, 10)));
        var a = Boxed(doc, XYZ.Zero, new XYZ(10, 5, 3)); var b = Boxed(doc, new XYZ(-2, 1, 0), new XYZ(1, 8, 3)); var hidden = Boxed(doc, new XYZ(50, 50, 0), new XYZ(60, 60, 1));
        doc.Edit(() => plan.HideElements(new[] { hidden.Id }));
        // The hidden element is not visible in Plan, so it is skipped and does not stretch the
        // crop.
        Assert.Equal("Cropped Plan to 2 elements, 1 skipped (not in view)", HubRun.Action(doc, "viz.crop").RunOn(doc, new[] { a, b, hidden }));
        // The visible boxes join to X -2..10 and Y 0..8; a margin of 1 gives (-3,-1) to (11,9), Z
        // keeps the preset -10..10, and cropping is switched on.
        Assert.True(plan.CropBoxActive && plan.CropBox.Min.IsAlmostEqualTo(new XYZ(-3, -1, -10)) && plan.CropBox.Max.IsAlmostEqualTo(new XYZ(11, 9, 10)));
        Assert.Equal("None of the targets is visible in Plan", HubRun.Action(doc, "viz.crop").RunOn(doc, new[] { hidden }));
        doc.ActiveView = doc.Add(new View3D(doc) { Name = "3D" });
        // A 3D view is refused with a pointer to the section-box action.
        Assert.Equal("Active view is 3D - use \"3D view with section box\"", HubRun.Action(doc, "viz.crop").RunOn(doc, new[] { a }));
    }

    [Fact]
    public void Overrides_add_up_per_aspect_and_reset_clears_them()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); doc.ActiveView = plan;
        var wall = Boxed(doc, XYZ.Zero, XYZ.Zero);
        // The note is owned by another view, so Plan cannot override it and it counts as skipped.
        var note = doc.Add(new TextNote(doc) { OwnerViewId = doc.View("Other").Id, Category = doc.Cat(BuiltInCategory.OST_TextNotes) });
        var both = new[] { wall, note };
        Assert.Equal("Transparency 40%: 1 element in Plan, 1 skipped (not in view or override refused)", HubRun.Action(doc, "viz.transparency").Set(("pct", 40)).RunOn(doc, both));
        Assert.Equal("Halftone: 1 element in Plan, 1 skipped (not in view or override refused)", HubRun.Action(doc, "viz.halftone").RunOn(doc, both));
        Assert.Equal("Red: 1 element in Plan", HubRun.Action(doc, "viz.color").Set(("color", "Red")).RunOn(doc, new[] { wall }));
        var o = plan.GetElementOverrides(wall.Id);
        // Transparency, halftone and colour are set by three separate runs and all remain on the
        // wall, so each action changes only its own aspect.
        Assert.Equal((40, true, (byte)0xE5), (o.Transparency, o.Halftone, o.ProjectionLineColor.Red));
        Assert.Equal("Reset: 1 element in Plan", HubRun.Action(doc, "viz.reset").RunOn(doc, new[] { wall }));
        o = plan.GetElementOverrides(wall.Id);
        // Reset clears every aspect set above: transparency back to 0, halftone off and no
        // projection line colour.
        Assert.Equal((0, false, null), (o.Transparency, o.Halftone, o.ProjectionLineColor));
    }

    [Fact]
    public void Reset_temporary_isolate_leaves_the_mode()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); doc.ActiveView = plan;
        plan.IsolateElementsTemporary(new[] { Boxed(doc, XYZ.Zero, XYZ.Zero).Id });
        Assert.Equal("Reset temporary hide/isolate in Plan", HubRun.Action(doc, "viz.resettemp").RunOn(doc));
        Assert.False(plan.IsInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate));
        // The first call already left the mode, so a second call reports that instead of
        // resetting.
        Assert.Equal("Plan is not in temporary hide/isolate", HubRun.Action(doc, "viz.resettemp").RunOn(doc));
    }
}
