/*
 * Tests the roof tools on roofs that Roof builds as slabs on levels l1 and l2 of the inherited
 * SlabModel, with base level, base offset, rafter cut and fascia depth parameters. Each test runs
 * one tool by key through Go or HubRun, sometimes with a preview first. It then checks the result
 * text and the parameters, types, overhangs or selection the tool changed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitElementHub.Hub;
using Xunit;
using static ParapetHub.Tests.WallActionTests;

namespace ParapetHub.Tests;

public class RoofActionTests : SlabModel
{
    /// <summary>
    /// The slab spans x0..x1 by 0..10 in plan, from the level's elevation plus offset to 1' above
    /// that.
    /// </summary>
    Element Roof(string type, Level lvl, double offset = 0, double x0 = 0, double x1 = 10) =>
        Slab(BuiltInCategory.OST_Roofs, type, lvl, x0, 0, x1, 10, lvl.Elevation + offset, lvl.Elevation + offset + 1)
            .With("Base Level", lvl.Id, BuiltInParameter.ROOF_BASE_LEVEL_PARAM).With("Base Offset", offset, BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM, type: SpecTypeId.Length)
            .With("Rafter Cut", 33615, BuiltInParameter.ROOF_RAFTER_CUT).With("Fascia Depth", 0.0, BuiltInParameter.ROOF_FASCIA_DEPTH, type: SpecTypeId.Length);

    /// <summary>A gable: two 30° planes meeting at a ridge along y = 5.</summary>
    static GeometryElement Gable()
    {
        // A rise h = 5·tan 30° ≈ 2.89' over a 5' half-width gives each plane a 30° pitch.
        double h = 5 * Math.Tan(Math.PI / 6);
        return new GeometryElement(new Solid(new Face[] { new PlanarFace(P(0, 0, 10), P(10, 0, 10), P(10, 5, 10 + h), P(0, 5, 10 + h)), new PlanarFace(P(0, 5, 10 + h), P(10, 5, 10 + h), P(10, 10, 10), P(0, 10, 10)) }, 100));
    }

    [Fact]
    public void Type_swaps_roofs()
    {
        var a = Roof("Tile", l1); var b = Roof("Flat", l1);
        Assert.Equal("Changed 1 roof to Roofs : Flat, 1 skipped (already that type)", Go(doc, "roof.type", new[] { a, b }, ("type", "Roofs : Flat")));
        Assert.Equal(b.GetTypeId(), a.GetTypeId());
    }

    [Fact]
    public void Base_level_moves_roofs_and_can_keep_their_elevation()
    {
        // locked's read-only offset makes it the roof that cannot be edited.
        var r = Roof("R", l1, 3); var locked = Roof("R", l1); locked.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM).IsReadOnly = true;
        var a = HubRun.Action(doc, "roof.baselevel").Set(("level", "L2"), ("keepelev", true));
        // Keeping the elevation turns offset 3' on L1 into -7' on L2, matching a 10' gap between
        // the levels.
        Assert.Equal("Updates 1 roof, 1 skipped (not editable, e.g. in-place)\n→ " + r.Id + " R · level L1 → L2, offset 3' → -7'", a.RunOn(doc, new[] { r, locked }, preview: true));
        Assert.Equal("Updated 1 roof, 1 skipped (not editable, e.g. in-place)", a.RunOn(doc, new[] { r, locked }));
        Assert.Equal((l2.Id, -7.0), (r.get_Parameter(BuiltInParameter.ROOF_BASE_LEVEL_PARAM).AsElementId(), r.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM).AsDouble()));
        // 'Keep' leaves the level at L2, and only the offset becomes 1'.
        Assert.Equal("Updated 1 roof", Go(doc, "roof.baselevel", new[] { r }, ("level", "Keep"), ("off", 1.0)));
        Assert.Equal((l2.Id, 1.0), (r.get_Parameter(BuiltInParameter.ROOF_BASE_LEVEL_PARAM).AsElementId(), r.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM).AsDouble()));
    }

    [Fact]
    public void Slope_report_and_type_by_slope_read_the_top_faces()
    {
        // The third roof puts a roof type named Tile in the model for type-by-slope to find.
        var gable = Roof("R", l2); gable.Geometry = Gable(); var flat = Roof("R", l2); Roof("Tile", l1, 0, 50, 51);
        var rows = new List<ElementId>();
        var r = HubRun.Action(doc, "roof.slopereport").Set(("min", 5.0)).RunOn(doc, new[] { gable, flat }, rows);
        // 30° reads as 57.7 % since tan 30° ≈ 0.577. The flat roof is under the 5° minimum and is
        // the only id in rows.
        Assert.Equal("2 roofs, 1 skipped (flat), 1 under 5° checked in the grid\n→ " + gable.Id + " R · L2 · 30° (57.7 %)\n→ " + flat.Id + " R · L2 · 0° (0 %)", r);
        Assert.Equal(new[] { flat.Id }, rows);
        // The gable's 30° falls in 15-45 and becomes Tile. The flat roof's 0° falls in 0-1, but
        // there is no Membrane type.
        Assert.Equal("Changed 1 roof, 1 skipped (type not found)", Go(doc, "roof.typebyslope", new[] { gable, flat }, ("table", "0-1 = Membrane\n15-45 = Tile")));
        Assert.Equal("Tile", TypeOf(gable).Name);
        Assert.Equal("Table needs 'min-max = type' lines, e.g. 0-1 = Flat roof", Go(doc, "roof.typebyslope", new[] { gable }, ("table", "steep = Tile")));
    }

    [Fact]
    public void Overhang_reports_and_sets_each_footprint_edge()
    {
        var fp = doc.Add(new FootPrintRoof(doc) { Category = doc.Cat(BuiltInCategory.OST_Roofs), Name = "FP" });
        var loop = new ModelCurveArray();
        // Three edges close a triangle. Only the first gets a 1.5' overhang, so the report lists
        // the distinct values 0' and 1.5'.
        foreach (var (a, b) in new[] { (P(0, 0), P(10, 0)), (P(10, 0), P(10, 10)), (P(10, 10), P(0, 0)) }) loop.Add(doc.Add(new ModelCurve(doc) { GeometryCurve = Line.CreateBound(a, b) }));
        fp.Profiles.Add(loop);
        doc.Edit(() => fp.set_Overhang(loop[0], 1.5));
        var other = Roof("R", l1);
        Assert.Equal("3 edges on 1 footprint roof, 1 skipped (not a footprint roof)\n→ " + fp.Id + " FP · 3 edges · overhang 0', 1.5'", Go(doc, "roof.overhang", new Element[] { fp, other }));
        Assert.StartsWith("Sets overhang 1.5' on 2 edges", HubRun.Action(doc, "roof.overhang").Set(("set", 1.5)).RunOn(doc, new[] { fp }, preview: true));
        // Setting 1.5' changes the two edges at 0' and skips the one already at 1.5'.
        Assert.StartsWith("Set overhang 1.5' on 2 edges, 1 skipped (already right)", Go(doc, "roof.overhang", new[] { fp }, ("set", 1.5)));
        Assert.All(loop, e => Assert.Equal(1.5, fp.get_Overhang(e)));
    }

    [Fact]
    public void Rafter_cut_and_fascia_depth_only_write_the_depth_on_two_cut_roofs()
    {
        var r = Roof("R", l1); var plumb = Roof("R", l1);
        // Rafter cut is stored as an integer, and the depth is written because the new cut is a
        // two-cut one.
        Assert.Equal("Updated 1 roof", Go(doc, "roof.rafterfascia", new[] { r }, ("cut", "Two cut - square"), ("depth", 0.75)));
        Assert.Equal((33617, 0.75), (r.get_Parameter(BuiltInParameter.ROOF_RAFTER_CUT).AsInteger(), r.get_Parameter(BuiltInParameter.ROOF_FASCIA_DEPTH).AsDouble()));
        // With the cut kept, plumb's depth is not written and the roof counts as skipped.
        Assert.Equal("Updated 0 roofs, 1 skipped (already set)", Go(doc, "roof.rafterfascia", new[] { plumb }, ("cut", "Keep"), ("depth", 0.75)));
    }

    [Fact]
    public void Area_report_and_level_fix()
    {
        var a = Roof("R", l1, 9); a.With("Thickness", 1.0, BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM); var b = Roof("S", l2, 0, 0, 5);
        // a covers 10×10 = 100 SF and b covers 5×10 = 50 SF. Each slab is 1' thick, so 100 ft³ ≈
        // 2.83 m³ and the total comes to 4.25 m³.
        Assert.Equal("2 roofs · 150 SF · 4.25 m³\nTypes: R (1') ×1 100 SF 2.83 m³; S (0') ×1 50 SF 1.42 m³\nLevels: L1 ×1 100 SF 2.83 m³; L2 ×1 50 SF 1.42 m³", Go(doc, "roof.areabytype", new[] { a, b }));
        // a sits 9' above L1, nearer to L2, so it moves there with offset -1' to keep its height;
        // b already matches.
        Assert.Equal("Moved 1 roof to the nearest level (elevation kept), 1 skipped (level already matches)", Go(doc, "roof.levelfix", new[] { a, b }));
        Assert.Equal((l2.Id, -1.0), (a.get_Parameter(BuiltInParameter.ROOF_BASE_LEVEL_PARAM).AsElementId(), a.get_Parameter(BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM).AsDouble()));
    }

    [Fact]
    public void Walls_below_lists_unattached_walls_under_the_roof_and_selects_them()
    {
        var roof = Roof("R", l2); var t = doc.WallType("W");
        // With a 3' gap, the roof on L2 catches low (top 8.5') and through (top 12', above the
        // roof). attached is already attached, and outside lies beyond the footprint.
        var low = doc.Wall(t, l1, P(2, 5), P(8, 5), 8.5); var through = doc.Wall(t, l1, P(5, 1), P(5, 9), 12);
        var attached = doc.Wall(t, l1, P(1, 1), P(1, 9), 10).With("Attached", 1, BuiltInParameter.WALL_ATTR_ROOF_EXT_ROOF_STATUS);
        var outside = doc.Wall(t, l1, P(30, 0), P(40, 0), 10);
        UIDocument ui = null;
        var r = HubRun.Action(doc, "roof.wallsbelow").Set(("gap", 3.0)).RunOn(doc, new[] { roof }, fill: x => ui = x.UiDoc);
        Assert.Equal("2 unattached walls under 1 roof (selected in Revit), 1 skipped (already attached)\n→ " + low.Id + " W under " + roof.Id + " R · top 8.5'\n→ " + through.Id + " W under " + roof.Id + " R · top 12' (through the roof)", r);
        Assert.Equal(new[] { low.Id, through.Id }, ui.Selection.GetElementIds());
    }

    [Fact]
    public void Ridge_height_writes_the_top_and_optionally_the_eaves()
    {
        var r = Roof("R", l2).With("Ridge Elevation", 0.0, type: SpecTypeId.Length).With("Eaves", ""); var none = Roof("R", l2);
        // The roof on L2 gives a top of 11' and eaves of 10', written as text to Eaves. none lacks
        // Ridge Elevation.
        Assert.Equal("Wrote 1 roof, 1 skipped (no such parameter)", Go(doc, "roof.ridgeheight", new[] { r, none }, ("eaves", "Eaves")));
        Assert.Equal((11.0, "10'"), (r.LookupParameter("Ridge Elevation").AsDouble(), r.LookupParameter("Eaves").AsString()));
        // An empty eaves name writes no eaves, and the ridge already holds 11'.
        Assert.Equal("Wrote 0 roofs, 1 skipped (already right)", Go(doc, "roof.ridgeheight", new[] { r }, ("eaves", "")));
    }
}
