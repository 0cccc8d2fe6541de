/*
 * Builds a two-level model in which floors are one-foot box solids with computed area and volume
 * and rooms are boxes rising from their level, then runs the floor actions against it. SlabModel
 * holds the document, the levels and the helpers. FloorActionTests covers type swaps by room,
 * finish and offset writing, overlap and slope checks, structural flags, wall joins, thickness
 * reports and level fixes. Each slab gets the same extent as its solid and its bounding box, and
 * the expected areas and volumes come from these box sizes.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Xunit;
using static ParapetHub.Tests.WallActionTests;

namespace ParapetHub.Tests;

/// <summary>A model with two levels, slabs as boxes (geometry as data) and rooms as boxes from their level up.</summary>
public abstract class SlabModel
{
    /// <summary>
    /// Short point constructor, with z defaulting to 0.
    /// </summary>
    protected static XYZ P(double x, double y, double z = 0) => new(x, y, z);
    protected readonly Document doc = new();
    protected readonly Level l1, l2;
    protected SlabModel() { l1 = doc.Level("L1", 0); l2 = doc.Level("L2", 10); }

    /// <summary>A slab of the category between two corners in plan and two heights, with its computed area and volume.</summary>
    protected Element Slab(BuiltInCategory bic, string type, Level lvl, double x0, double y0, double x1, double y1, double z0, double z1)
    {
        // The family name comes from the category name, and the area and volume parameters are
        // read-only values taken from the plan and height extents.
        var e = doc.Instance(bic, Categories.NameOf(bic), type);
        e.LevelId = lvl.Id;
        e.Geometry = new GeometryElement(Solid.Box(P(x0, y0, z0), P(x1, y1, z1)));
        e.BoundingBox = new BoundingBoxXYZ(P(x0, y0, z0), P(x1, y1, z1));
        return e.With("Area", (x1 - x0) * (y1 - y0), BuiltInParameter.HOST_AREA_COMPUTED, true, SpecTypeId.Area)
                .With("Volume", (x1 - x0) * (y1 - y0) * (z1 - z0), BuiltInParameter.HOST_VOLUME_COMPUTED, true, SpecTypeId.Volume);
    }

    /// <summary>
    /// The slab is one foot thick with its top at the level elevation plus the offset; on L2 with
    /// no offset it spans z 9..10.
    /// </summary>
    protected Element Floor(string type, Level lvl, double x0, double y0, double x1, double y1, double offset = 0) =>
        Slab(BuiltInCategory.OST_Floors, type, lvl, x0, y0, x1, y1, lvl.Elevation + offset - 1, lvl.Elevation + offset)
            .With("Level", lvl.Id, BuiltInParameter.LEVEL_PARAM).With("Height Offset From Level", offset, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, type: SpecTypeId.Length)
            .With("Structural", false, BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);

    /// <summary>
    /// Rooms rise 9.5 ft from their level and start with empty department and finish values, which
    /// the finish tests read and write.
    /// </summary>
    protected Room Room(string number, string name, Level lvl, double x0, double y0, double x1, double y1) => doc.Add(new Room(doc)
    {
        Category = doc.Cat(BuiltInCategory.OST_Rooms), Name = name, Number = number, LevelId = lvl.Id, Area = (x1 - x0) * (y1 - y0),
        Location = new LocationPoint(P((x0 + x1) / 2, (y0 + y1) / 2, lvl.Elevation)), BoundingBox = new BoundingBoxXYZ(P(x0, y0, lvl.Elevation), P(x1, y1, lvl.Elevation + 9.5)),
    }.With("Number", number, BuiltInParameter.ROOM_NUMBER).With("Name", name, BuiltInParameter.ROOM_NAME).With("Department", "", BuiltInParameter.ROOM_DEPARTMENT)
     .With("Floor Finish", "", BuiltInParameter.ROOM_FINISH_FLOOR).With("Ceiling Finish", "", BuiltInParameter.ROOM_FINISH_CEILING));

    /// <summary>
    /// Looks up the element's type so tests can set type parameters on it.
    /// </summary>
    protected ElementType TypeOf(Element e) => (ElementType)doc.GetElement(e.GetTypeId());
}

public class FloorActionTests : SlabModel
{
    [Fact]
    public void Type_by_room_swaps_floors_to_the_type_of_the_room_on_them()
    {
        // Three rooms at x 0..10, 20..30 and 40..50 on L1.
        Room("1", "Office 1", l1, 0, 0, 10, 10); Room("2", "Corridor", l1, 20, 0, 30, 10); Room("3", "WC", l1, 40, 0, 50, 10);
        // This floor exists only so that a Carpet type is in the model.
        var carpet = Floor("Carpet", l1, 100, 100, 101, 101);
        // bare, at x 60..70, has no room over it.
        var office = Floor("Generic", l1, 0, 0, 10, 10); var corridor = Floor("Generic", l1, 20, 0, 30, 10); var wc = Floor("Generic", l1, 40, 0, 50, 10); var bare = Floor("Generic", l1, 60, 0, 70, 10);
        // Office* matches the room Office 1, and carpet finds the Carpet type despite the case.
        // The Corridor and WC lines account for the not-in-table and type-not-found skips.
        var a = HubRun.Action(doc, "floor.typebyroom").Set(("table", "Office* = carpet\nCorridor = Tile\nWC* = "));
        // Preview lists each change as id, type, room name and number, then old and new type.
        Assert.StartsWith("Changes 1 floor, 1 skipped (no room on the floor), 1 skipped (room not in table), 1 skipped (type not found)\n→ " + office.Id + " Generic · Office 1 1 · Generic → Carpet",
            a.RunOn(doc, new[] { office, corridor, wc, bare }, preview: true));
        Assert.Equal("Changed 1 floor, 1 skipped (no room on the floor), 1 skipped (room not in table), 1 skipped (type not found)", a.RunOn(doc, new[] { office, corridor, wc, bare }));
        Assert.Equal(carpet.GetTypeId(), office.GetTypeId());
        Assert.Equal("Table is empty - one 'room = floor type' line per row", Go(doc, "floor.typebyroom", new[] { office }, ("table", "# nothing")));
    }

    [Fact]
    public void Finish_to_room_writes_the_type_name_or_a_type_parameter_into_the_rooms()
    {
        // r2 already carries Stone.
        var r1 = Room("1", "A", l1, 0, 0, 10, 10); var r2 = Room("2", "B", l1, 20, 0, 30, 10); r2.LookupParameter("Floor Finish").Init("Stone");
        var f1 = Floor("Oak", l1, 0, 0, 10, 10); var f2 = Floor("Oak", l1, 20, 0, 30, 10); var none = Floor("Oak", l1, 50, 0, 60, 10);
        // With skipfilled, r1 takes the floor type name Oak, r2 keeps Stone, and the floor at x
        // 50..60 has no room.
        Assert.Equal("Wrote Floor Finish on 1 room, 1 skipped (already filled), 1 skipped (floors with no room)", Go(doc, "floor.finishtoroom", new[] { f1, f2, none }, ("skipfilled", true)));
        Assert.Equal(("Oak", "Stone"), (r1.LookupParameter("Floor Finish").AsString(), r2.LookupParameter("Floor Finish").AsString()));
        // Giving the type a Finish value and choosing it as the source writes OAK-01 into both
        // rooms, r2 included.
        TypeOf(f1).With("Finish", "OAK-01");
        Assert.Equal("Wrote Floor Finish on 2 rooms, 1 skipped (floors with no room)", Go(doc, "floor.finishtoroom", new[] { f1, f2, none }, ("src", "Finish")));
        Assert.Equal("OAK-01", r2.LookupParameter("Floor Finish").AsString());
    }

    [Fact]
    public void Offset_by_level_reads_the_table_in_document_units()
    {
        doc.LengthUnit = UnitTypeId.Millimeters;
        // f3 on L2 already sits at −50 mm, while f2 on L2 starts at 0.
        var f1 = Floor("F", l1, 0, 0, 10, 10); var f2 = Floor("F", l2, 0, 0, 10, 10); var f3 = Floor("F", l2, 20, 0, 30, 10, -50 / 304.8);
        // L1 = n/a is not a number, so f1 counts as level not in table, and the −50 is read in
        // millimetres and stored as −50 / 304.8 ft.
        Assert.Equal("Set offset on 1 floor, 1 skipped (already right), 1 skipped (level not in table)", Go(doc, "floor.offsetbylevel", new[] { f1, f2, f3 }, ("table", "L2 = -50\nL1 = n/a")));
        Assert.Equal(-50 / 304.8, f2.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble(), 9);
    }

    [Fact]
    public void Overlaps_reports_pairs_on_one_level_thicker_than_the_tolerance()
    {
        // a and b share x 5..10, an overlap of 5 × 10 × 1 ft = 50 ft³, shown as 1.42 m³. touch
        // meets b only at x = 15, and above is on another level.
        var a = Floor("F", l1, 0, 0, 10, 10); var b = Floor("F", l1, 5, 0, 15, 10); var touch = Floor("F", l1, 15, 0, 20, 10); var above = Floor("F", l2, 0, 0, 10, 10);
        var rows = new List<ElementId>();
        var r = HubRun.Action(doc, "floor.overlaps").RunOn(doc, new[] { a, b, touch, above }, rows);
        Assert.Equal("1 overlapping pair, 2 floors checked in the grid\n→ " + a.Id + " F ∩ " + b.Id + " F · L1 · 1.42 m³", r);
        Assert.Equal(new[] { a.Id, b.Id }, rows);
    }

    [Fact]
    public void Structural_by_type_rule_flips_the_flag_and_sets_the_material_of_yes_types()
    {
        var concrete = doc.Add(new Material(doc) { Name = "Concrete" });
        // The type starts with no structural material.
        var slab = Floor("Slab 200", l1, 0, 0, 10, 10); TypeOf(slab).With("Structural Material", ElementId.InvalidElementId, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
        var finish = Floor("Finish 50", l1, 0, 0, 10, 10); var other = Floor("Deck", l1, 0, 0, 10, 10);
        // Slab 200 is made structural and its type gets Concrete, matched despite the case. Finish
        // 50 is already non-structural, and Deck is not in the default table.
        Assert.Equal("Changed Structural on 1 floor, material on 1 type, 1 skipped (already right), 1 skipped (type not in table)",
            Go(doc, "floor.structural", new[] { slab, finish, other }, ("mat", "concrete")));
        Assert.Equal((1, concrete.Id), (slab.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL).AsInteger(), TypeOf(slab).get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM).AsElementId()));
        Assert.Equal("Changed Structural on 0 floors, 1 skipped (already right), 1 failed (material 'Steel' not found)", Go(doc, "floor.structural", new[] { slab }, ("mat", "Steel")));
    }

    [Fact]
    public void Join_walls_joins_floors_with_walls_whose_solids_meet_them()
    {
        var f = Floor("F", l1, 0, 0, 10, 10);
        // w's solid crosses the floor's thickness (z −1..0) at y 4.7..5.3. apart's solid starts at
        // y 10.05, just past the floor edge at y 10, so it is not joined.
        var w = doc.Wall(doc.WallType("W"), l1, P(0, 5), P(10, 5)); w.Geometry = new GeometryElement(Solid.Box(P(0, 4.7, -1), P(10, 5.3, 10)));
        var apart = doc.Wall(doc.WallType("W"), l1, P(0, 9.95), P(10, 9.95)); apart.Geometry = new GeometryElement(Solid.Box(P(0, 10.05, 0), P(10, 10.5, 10)));
        // floorcuts makes the floor the cutting element in the join.
        Assert.Equal("Joined 1 floor-wall pair", Go(doc, "floor.joinwalls", new[] { f }, ("floorcuts", true)));
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, f, w));
        Assert.False(JoinGeometryUtils.AreElementsJoined(doc, f, apart));
        // Running again in preview finds the pair already joined.
        Assert.Equal("Joins 0 floor-wall pairs, 1 skipped (already joined)\n", HubRun.Action(doc, "floor.joinwalls").RunOn(doc, new[] { f }, preview: true));
    }

    [Fact]
    public void Thickness_report_totals_per_type_and_level()
    {
        // 100 SF on L1 and 50 SF on L2 of one type with 1 ft thickness; 150 ft³ is 4.25 m³.
        var a = Floor("Slab", l1, 0, 0, 10, 10); Floor("Slab", l2, 0, 0, 10, 5); TypeOf(a).With("Thickness", 1.0, BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM);
        // All floor instances, with type elements left out.
        var fs = doc.Elements.Where(e => e.Category?.BuiltInCategory == BuiltInCategory.OST_Floors && e is not ElementType);
        Assert.Equal("2 floors in 1 type · 150 SF · 4.25 m³\nSlab · 1' · 2 · 150 SF · 4.25 m³ · L1 100 SF, L2 50 SF", Go(doc, "floor.thicknessreport", fs));
    }

    [Fact]
    public void Level_fix_moves_floors_to_the_nearest_level_keeping_their_height()
    {
        // f's top is at 9.5 ft, nearer L2 at 10 than L1 at 0, so it moves to L2 with offset −0.5
        // and keeps its height.
        var f = Floor("F", l1, 0, 0, 10, 10, 9.5); var ok = Floor("F", l1, 0, 0, 10, 10);
        Assert.Equal("Moved 1 floor to the nearest level (elevation kept), 1 skipped (level already matches)", Go(doc, "floor.levelfix", new[] { f, ok }));
        Assert.Equal((l2.Id, -0.5), (f.get_Parameter(BuiltInParameter.LEVEL_PARAM).AsElementId(), f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble()));
    }

    [Fact]
    public void Slope_check_lists_floors_with_a_tilted_top_face()
    {
        // none has its geometry removed.
        var flat = Floor("F", l1, 0, 0, 10, 10); var none = Floor("F", l1, 0, 0, 10, 10); none.Geometry = null;
        var ramp = Floor("F", l1, 20, 0, 30, 10);
        // One planar face rising 1 ft over 10 ft, a 10 % slope of about 5.7°.
        ramp.Geometry = new GeometryElement(new Solid(new Face[] { new PlanarFace(P(20, 0, 0), P(30, 0, 1), P(30, 10, 1), P(20, 10, 0)) }, 50));
        var rows = new List<ElementId>();
        Assert.Equal("1 sloped floor checked in the grid, 1 skipped (flat), 1 skipped (no geometry)\n→ " + ramp.Id + " F · L1 · 5.7° (10 %)",
            HubRun.Action(doc, "floor.slopecheck").RunOn(doc, new[] { flat, none, ramp }, rows));
        Assert.Equal(new[] { ramp.Id }, rows);
    }
}
