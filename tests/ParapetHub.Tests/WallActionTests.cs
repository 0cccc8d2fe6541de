/*
 * Builds walls and wall types with Hosts and checks the basic wall actions through Go, which finds
 * an action by key, applies named inputs and runs it on the targets, returning one summary line.
 * Hosts.Wall gives each wall a type id, a bounding box and the parameters the actions read and
 * write, with Length and Area derived from the end points and height. Each test compares the
 * summary counts of changed and skipped walls, then reads back types, parameters, flip state or
 * join records. WallSmartActionTests and WallRuleTableTests reuse Go and these helpers.
 */
using Autodesk.Revit.DB;
using RevitElementHub.Hub;
using Xunit;

namespace ParapetHub.Tests;

/// <summary>Walls, floors, ceilings, roofs and framing for the tests of their actions.</summary>
public static class Hosts
{
    /// <summary>A model change made the way a user makes it, inside a transaction.</summary>
    public static WallType WallType(this Document doc, string name, WallFunction fn = WallFunction.Exterior, double width = 0.66, WallKind kind = WallKind.Basic) =>
        doc.Add(new WallType(doc) { Category = doc.Cat(BuiltInCategory.OST_Walls), FamilyName = "Basic Wall", Name = name, Function = fn, Width = width, Kind = kind });

    /// <summary>A straight wall from a to b on the level with an unconnected top; its box is set from its width and height.</summary>
    public static Wall Wall(this Document doc, WallType t, Level lvl, XYZ a, XYZ b, double height = 10)
    {
        var w = new Wall(doc) { Category = doc.Cat(BuiltInCategory.OST_Walls), Location = new LocationCurve(Line.CreateBound(a, b)), LevelId = lvl.Id, Name = t.Name };
        // Setting the type id directly makes GetTypeId return t without running any type-change
        // action.
        w.SetTypeIdInternal(t.Id);
        // Half the type width pads the box on both sides in X and Y; for a=(0,0), b=(10,0), width
        // 0.66 and a level at 0 the box is (-0.33,-0.33,0)-(10.33,0.33,10).
        double h = t.Width / 2;
        w.BoundingBox = new BoundingBoxXYZ(new XYZ(Math.Min(a.X, b.X) - h, Math.Min(a.Y, b.Y) - h, lvl.Elevation), new XYZ(Math.Max(a.X, b.X) + h, Math.Max(a.Y, b.Y) + h, lvl.Elevation + height));
        // Top Constraint starts as the invalid id, which leaves the top unconnected; Length is the
        // end-point distance and Area is length times height, so a 10 foot wall of height 10
        // reports 100.
        w.With("Base Constraint", lvl.Id, BuiltInParameter.WALL_BASE_CONSTRAINT).With("Top Constraint", ElementId.InvalidElementId, BuiltInParameter.WALL_HEIGHT_TYPE)
         .With("Unconnected Height", height, BuiltInParameter.WALL_USER_HEIGHT_PARAM, type: SpecTypeId.Length)
         .With("Base Offset", 0.0, BuiltInParameter.WALL_BASE_OFFSET, type: SpecTypeId.Length).With("Top Offset", 0.0, BuiltInParameter.WALL_TOP_OFFSET, type: SpecTypeId.Length)
         .With("Location Line", 0, BuiltInParameter.WALL_KEY_REF_PARAM).With("Room Bounding", true, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)
         .With("Structural", false, BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT).With("Comments", "", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)
         .With("Mark", "", BuiltInParameter.ALL_MODEL_MARK)
         .With("Length", a.DistanceTo(b), BuiltInParameter.CURVE_ELEM_LENGTH, true, SpecTypeId.Length)
         .With("Area", a.DistanceTo(b) * height, BuiltInParameter.HOST_AREA_COMPUTED, true, SpecTypeId.Area);
        return doc.Add(w);
    }
}

public class WallActionTests
{
    static readonly XYZ O = XYZ.Zero;
    static XYZ P(double x, double y, double z = 0) => new(x, y, z);
    /// <summary>
    /// Inputs are (name, value) pairs matched to the action's input keys; the result is the
    /// action's summary string.
    /// </summary>
    internal static string Go(Document doc, string key, IEnumerable<Element> targets, params (string, object)[] inputs) =>
        HubRun.Action(doc, key).Set(inputs).RunOn(doc, targets);

    [Fact]
    public void Type_swaps_walls_and_counts_same_and_invalid()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0);
        var a = doc.WallType("A"); var b = doc.WallType("B");
        var w1 = doc.Wall(a, l1, O, P(10, 0)); var w2 = doc.Wall(b, l1, P(0, 5), P(10, 5));
        var notWall = doc.Instance(BuiltInCategory.OST_Walls, "In-place", "Blob");
        // w2 already has type B, and the generic in-place instance falls under the "type not
        // valid" count; the type input uses the "Family : Type" form.
        Assert.Equal("Changed type of 1 wall, 1 skipped (already that type), 1 skipped (type not valid)",
            Go(doc, "wall.type", new Element[] { w1, w2, notWall }, ("type", "Basic Wall : B")));
        Assert.Equal(b.Id, w1.GetTypeId());
    }

    [Fact]
    public void Offsets_convert_from_document_units_and_count_read_only()
    {
        // In a millimetre document 304.8 mm is stored as 1.0 foot, which the top offset check
        // below confirms.
        var doc = new Document { LengthUnit = UnitTypeId.Millimeters }; var l1 = doc.Level("L1", 0); var t = doc.WallType("A");
        var w1 = doc.Wall(t, l1, O, P(10, 0)); var w2 = doc.Wall(t, l1, P(0, 5), P(10, 5));
        // A read-only top offset on w2 makes it skipped instead of failing the run.
        w2.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).IsReadOnly = true;
        // "Top only" leaves the base offset at 0, even though a base value of 999 is supplied.
        var r = Go(doc, "wall.offsets", new Element[] { w1, w2 }, ("which", "Top only"), ("top", 304.8), ("base", 999.0));
        Assert.Equal("Set offsets on 1 wall, 1 skipped (offset read-only, e.g. unconnected top or in-place wall)", r);
        Assert.Equal(1.0, w1.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble(), 9);
        Assert.Equal(0.0, w1.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble());
    }

    [Fact]
    public void Top_and_base_constraints_set_levels_and_refuse_a_missing_choice()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0); var l2 = doc.Level("L2", 10); var t = doc.WallType("A");
        var w = doc.Wall(t, l1, O, P(10, 0));
        Assert.Equal("Set top constraint on 1 wall", Go(doc, "wall.top", new[] { w }, ("level", "L2")));
        Assert.Equal(l2.Id, w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId());
        // The base is already L1, so nothing changes and the skip reason names the level.
        Assert.Equal("Set base constraint on 0 walls, 1 skipped (already L1)", Go(doc, "wall.base", new[] { w }, ("level", "L1")));
        // A null level choice returns a prompt instead of counts.
        Assert.Equal("Choose base level", Go(doc, "wall.base", new[] { w }, ("level", null)));
    }

    [Fact]
    public void Location_line_is_written_as_its_number()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0); var w = doc.Wall(doc.WallType("A"), l1, O, P(10, 0));
        // The display label is written as the integer of the matching WallLocationLine value.
        Assert.Equal("Set location line on 1 wall", Go(doc, "wall.locline", new[] { w }, ("line", "Core Face: Interior")));
        Assert.Equal((int)WallLocationLine.CoreInterior, w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM).AsInteger());
    }

    [Fact]
    public void Flip_turns_the_exterior_side_and_skips_pinned_and_stacked()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0);
        var w = doc.Wall(doc.WallType("A"), l1, O, P(10, 0));
        var pinned = doc.Wall(doc.WallType("B"), l1, P(0, 5), P(10, 5)); doc.Edit(() => pinned.Pinned = true);
        // The stacked type counts as "cannot flip", separate from the pinned wall's skip.
        var stacked = doc.Wall(doc.WallType("S", kind: WallKind.Stacked), l1, P(0, 9), P(10, 9));
        var before = w.Orientation;
        Assert.Equal("Flipped 1 wall, 1 skipped (pinned), 1 skipped (cannot flip)", Go(doc, "wall.flip", new[] { w, pinned, stacked }));
        Assert.True(w.Flipped);
        // Flipping negates the wall's orientation vector.
        Assert.True(w.Orientation.IsAlmostEqualTo(before.Negate()));
    }

    [Fact]
    public void Join_unjoin_and_switch_order_keep_the_join_records()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0); var t = doc.WallType("A");
        // a and b meet at (10,0), while far lies about 50 feet away, so only a and b become a
        // pair.
        var a = doc.Wall(t, l1, O, P(10, 0)); var b = doc.Wall(t, l1, P(10, 0), P(10, 10)); var far = doc.Wall(t, l1, P(50, 50), P(60, 50));
        Assert.Equal("Pick at least 2 walls", Go(doc, "wall.join", new[] { a }));
        Assert.Equal("Joined 1 wall pair", Go(doc, "wall.join", new[] { a, b, far }));
        Assert.True(JoinGeometryUtils.AreElementsJoined(doc, a, b));
        Assert.False(JoinGeometryUtils.AreElementsJoined(doc, a, far));
        // A second join on the same pair is counted as already joined rather than joined again.
        Assert.Equal("Joined 0 wall pairs, 1 skipped (already joined)", Go(doc, "wall.join", new[] { a, b }));

        // After the join a cuts b; switching the order makes b the cutting element.
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, a, b));
        Assert.Equal("Switched join order on 1 joined pair", Go(doc, "wall.joinorder", new[] { a, b }));
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, b, a));
        // far has no joins, so the action reports that instead of switching anything.
        Assert.Equal("No joined elements on 1 target", Go(doc, "wall.joinorder", new[] { far }));

        Assert.Equal("Unjoined 1 wall pair", Go(doc, "wall.unjoin", new[] { a, b, far }));
        Assert.False(JoinGeometryUtils.AreElementsJoined(doc, a, b));
        // Once unjoined, a second unjoin finds no pairs left among the targets.
        Assert.Equal("No joined pairs among 2 walls", Go(doc, "wall.unjoin", new[] { a, b }));
    }

    [Fact]
    public void Totals_sum_area_and_length_in_document_units()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0); var t = doc.WallType("A");
        var ws = new[] { doc.Wall(t, l1, O, P(10, 0)), doc.Wall(t, l1, P(0, 5), P(20, 5)) };
        // Lengths 10 + 20 give 30 feet and areas 10×10 + 20×10 give 300 square feet, printed in
        // the default foot units.
        Assert.Equal("2 walls: area 300 SF, length 30'", Go(doc, "wall.totals", ws));
    }
}
