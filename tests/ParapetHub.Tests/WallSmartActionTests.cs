/*
 * Checks the rule-driven wall actions: splitting at levels, choosing types, fire ratings and room
 * bounding from rule tables, marks from room patterns, flipping and rejoining by rooms or
 * priority, attaching tops, finding overlaps, joining hosts and grouped reports. Each test builds
 * levels, wall types, walls and, where needed, rooms, hosted instances or other host elements,
 * runs an action through Go or HubRun.Action and compares the summary, whose counts give a reason
 * for each skip or failure. It then reads back parameters, types, levels or join records.
 * WallRuleTableTests feeds rule tables with mixed separators, comment lines, loose names and
 * thickness ranges.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Xunit;
using static ParapetHub.Tests.WallActionTests;

namespace ParapetHub.Tests;

public class WallSmartActionTests
{
    static XYZ P(double x, double y, double z = 0) => new(x, y, z);

    [Fact]
    public void Split_per_level_cuts_at_inner_levels_copies_the_instance_and_skips_hosts()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0); var l2 = doc.Level("L2", 10); var l3 = doc.Level("L3", 20); var t = doc.WallType("A");
        // The wall runs 20 feet from L1, and its top is set to L3 below, so L2 at 10 is the only
        // inner level and the wall splits into 2.
        var w = doc.Wall(t, l1, P(0, 0), P(10, 0), 20).With("Fire Rating", "60");
        w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Init(l3.Id); w.LookupParameter("Comments").Init("keep");
        // A family instance hosted on this wall makes the split skip it.
        var host = doc.Wall(t, l1, P(0, 5), P(10, 5), 20); doc.Add(new FamilyInstance(doc) { Host = host });
        var a = HubRun.Action(doc, "wall.splitlevels");
        // The preview run reports the planned counts in the same wording style before the real
        // run.
        Assert.StartsWith("Splits 1 wall into 2 walls, 1 skipped (hosts doors, windows or openings)", a.RunOn(doc, new[] { w, host }, preview: true));
        Assert.Equal("Split 1 wall, created 1 wall, 1 skipped (hosts doors, windows or openings)", a.RunOn(doc, new[] { w, host }));
        // The piece created by the split is taken as the last wall in the element list.
        var nw = doc.Elements.OfType<Wall>().Last();
        // The original wall now stops at L2 instead of L3.
        Assert.Equal(l2.Id, w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId());
        // The new piece runs from L2 to L3 and carries over the instance values of Comments and
        // the added Fire Rating.
        Assert.Equal((l2.Id, l3.Id, "keep", "60"), (nw.LevelId, nw.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId(), nw.LookupParameter("Comments").AsString(), nw.LookupParameter("Fire Rating").AsString()));
    }

    [Fact]
    public void Type_by_rule_reads_function_and_thickness_in_document_units()
    {
        var doc = new Document { LengthUnit = UnitTypeId.Millimeters }; var l1 = doc.Level("L1", 0);
        // Old is 250 mm wide, inside the 200-300 range of the first rule, and EW-01 is the type
        // that rule names.
        var old = doc.WallType("Old", width: 250 / 304.8); var ew = doc.WallType("EW-01"); doc.WallType("Thin", WallFunction.Interior, 100 / 304.8);
        var w1 = doc.Wall(old, l1, P(0, 0), P(10, 0)); var w2 = doc.Wall(doc.WallType("Int", WallFunction.Interior), l1, P(0, 5), P(10, 5));
        var w3 = doc.Wall(doc.WallType("Fdn", WallFunction.Foundation), l1, P(0, 9), P(10, 9));
        // "ew-01" finds EW-01 regardless of case; the Interior wall points to IW-01, which is not
        // in the model; the Foundation wall matches no rule.
        var r = Go(doc, "wall.typebyrule", new[] { w1, w2, w3 }, ("table", "Exterior, 200-300 -> ew-01\nInterior, * -> IW-01"));
        Assert.Equal("Changed type of 1 wall, 1 skipped (type not in the model), 1 skipped (no matching rule)", r);
        Assert.Equal(ew.Id, w1.GetTypeId());
        // A table holding only comment lines returns the prompt instead of counts.
        Assert.Equal("Add at least one rule: function, thickness -> type", Go(doc, "wall.typebyrule", new[] { w1 }, ("table", "# only a comment")));
    }

    /// <summary>
    /// The room spans X -20..20 and Y y0..y1, 10 high, with its point midway in Y, so two rooms
    /// sharing an edge at y=0 lie on each side of a wall along that line.
    /// </summary>
    static Room Room(Document doc, string number, Level lvl, double y0, double y1) => doc.Add(new Room(doc)
    {
        Category = doc.Cat(BuiltInCategory.OST_Rooms), Name = "R" + number, Number = number, LevelId = lvl.Id, Area = 100,
        Location = new LocationPoint(P(5, (y0 + y1) / 2)), BoundingBox = new BoundingBoxXYZ(P(-20, y0), P(20, y1, 10)),
    });

    [Fact]
    public void Mark_from_rooms_reads_both_sides_and_sorts_the_numbers()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0); var t = doc.WallType("A");
        var w = doc.Wall(t, l1, P(0, 0), P(10, 0)); var alone = doc.Wall(t, l1, P(0, 50), P(10, 50));
        // Room 102 is on the +Y side of w and room 101 on the −Y side; alone at y=50 touches
        // neither.
        Room(doc, "102", l1, 0, 10); Room(doc, "101", l1, -10, 0);
        Assert.Equal("Wrote 1 value, 1 skipped (no room on either side)", Go(doc, "wall.markbyrooms", new[] { w, alone }, ("pattern", "{RoomA:Number}-{RoomB:Name}/{Type}")));
        // RoomA takes the lower number 101, although room 102 was added first; RoomB's name is
        // R102, and {Type} gives the type name A.
        Assert.Equal("101-R102/A", w.LookupParameter("Mark").AsString());
    }

    [Fact]
    public void Flip_exterior_flips_walls_whose_exterior_face_looks_into_a_room()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0);
        var w = doc.Wall(doc.WallType("A"), l1, P(0, 0), P(10, 0)); var inner = doc.Wall(doc.WallType("I", WallFunction.Interior), l1, P(0, 5), P(10, 5));
        // The room covers Y 0..10, on the +Y side of w and around inner at y=5.
        Room(doc, "1", l1, 0, 10);
        // w is an exterior wall facing into the room and is flipped; the interior wall is skipped
        // by function.
        Assert.Equal("Flipped 1 wall, 1 skipped (not an exterior wall)", Go(doc, "wall.flipexterior", new[] { w, inner }));
        Assert.True(w.Flipped);
        // After the flip, a preview finds nothing left to turn.
        Assert.Equal("No wall faces the wrong way, 1 skipped (faces the right way).", HubRun.Action(doc, "wall.flipexterior").RunOn(doc, new[] { w }, preview: true));
    }

    [Fact]
    public void Rejoin_by_priority_makes_the_listed_first_type_cut()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0);
        var conc = doc.Wall(doc.WallType("CONC-200"), l1, P(0, 0), P(10, 0)); var cmu = doc.Wall(doc.WallType("CMU-100"), l1, P(10, 0), P(10, 10));
        // cmu is passed first, so it cuts conc, which is the order the priority list must reverse.
        doc.Edit(() => JoinGeometryUtils.JoinGeometry(doc, cmu, conc));
        Assert.Equal("Switched 1 join", Go(doc, "wall.rejoinpriority", new[] { conc }, ("priority", "CONC-*\nCMU-*")));
        Assert.True(JoinGeometryUtils.IsCuttingElementInJoin(doc, conc, cmu));
        // Both targets share one join, and it is counted once as already in order.
        Assert.Equal("Switched 0 joins, 1 skipped (already in order)", Go(doc, "wall.rejoinpriority", new[] { conc, cmu }, ("priority", "CONC-*\nCMU-*")));
    }

    [Fact]
    public void Fire_rating_writes_each_type_once_or_the_instances()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0);
        // Only the CONC-200 type carries a Fire Rating parameter; Part has none.
        var conc = doc.WallType("CONC-200").With("Fire Rating", ""); var part = doc.WallType("Part", WallFunction.Interior);
        var w1 = doc.Wall(conc, l1, P(0, 0), P(10, 0)).With("Fire Rating", ""); var w2 = doc.Wall(conc, l1, P(0, 5), P(10, 5));
        var w3 = doc.Wall(part, l1, P(0, 9), P(10, 9)).With("Fire Rating", "");
        // w1 and w2 share CONC-200, so its type value is written once as 120; w3's type lacks the
        // parameter and is skipped.
        Assert.Equal("Wrote 1 value, 1 skipped (no writable type parameter \"Fire Rating\")", Go(doc, "wall.firerating", new[] { w1, w2, w3 }, ("table", "CONC-* -> 120\nInterior = 60")));
        Assert.Equal("120", conc.LookupParameter("Fire Rating").AsString());
        // In instance mode w1 gets 120 from its type-name pattern and w3 gets 60 from its Interior
        // function; w2 has no instance parameter.
        Assert.Equal("Wrote 2 values, 1 skipped (no writable instance parameter \"Fire Rating\")", Go(doc, "wall.firerating", new[] { w1, w2, w3 }, ("table", "CONC-* -> 120\nInterior = 60"), ("mode", "Instance parameter")));
        Assert.Equal("60", w3.LookupParameter("Fire Rating").AsString());
    }

    [Fact]
    public void Top_to_level_above_attaches_unconnected_tops_with_the_offset()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0); var l2 = doc.Level("L2", 10); var t = doc.WallType("A");
        var w = doc.Wall(t, l1, P(0, 0), P(10, 0)); var done = doc.Wall(t, l1, P(0, 5), P(10, 5)); var top = doc.Wall(t, l2, P(0, 9), P(10, 9));
        // done already has a top constraint and is skipped.
        done.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Init(l2.Id);
        // top sits on L2, the highest level, so no level above exists.
        Assert.Equal("Attached 1 wall, 1 skipped (already attached to a level), 1 skipped (no level above L2)", Go(doc, "wall.topbelowabove", new[] { w, done, top }, ("offset", -1.0)));
        // w is attached to L2 with the requested top offset of -1 foot.
        Assert.Equal((l2.Id, -1.0), (w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId(), w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).AsDouble()));
    }

    [Fact]
    public void Room_bounding_by_rule_tries_the_type_then_the_function()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0);
        var soffit = doc.Wall(doc.WallType("S1", WallFunction.Soffit), l1, P(0, 0), P(10, 0)); var ext = doc.Wall(doc.WallType("E1"), l1, P(0, 5), P(10, 5));
        var furr = doc.Wall(doc.WallType("FURR-1", WallFunction.Interior), l1, P(0, 9), P(10, 9));
        // S1 turns off by its Soffit function; FURR-1 turns off by its type-name pattern, since
        // its Interior function has no line; E1 is already on from Hosts.Wall. "off" and "no" both
        // write 0.
        Assert.Equal("Set room bounding on 2 walls, 1 skipped (already on)", Go(doc, "wall.roombounding", new[] { soffit, ext, furr }, ("table", "Soffit -> off\nFURR-* -> no\nExterior -> on")));
        Assert.Equal((0, 1, 0), (soffit.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).AsInteger(), ext.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).AsInteger(), furr.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).AsInteger()));
    }

    [Fact]
    public void Overlaps_finds_walls_on_one_line_and_checks_them()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0); var t = doc.WallType("A");
        // a covers X 0..10, b runs backwards from 12 to 5, c covers 10..20 and far is on y=3. a-b
        // overlap over 5..10 and b-c over 10..12, while a and c only touch at 10 and form no pair.
        var a = doc.Wall(t, l1, P(0, 0), P(10, 0)); var b = doc.Wall(t, l1, P(12, 0), P(5, 0)); var c = doc.Wall(t, l1, P(10, 0), P(20, 0)); var far = doc.Wall(t, l1, P(0, 3), P(10, 3));
        var rows = new List<ElementId>();
        // rows receives the ids of the walls that take part in a pair.
        var r = HubRun.Action(doc, "wall.overlaps").RunOn(doc, new[] { a, b, c, far }, rows);
        Assert.StartsWith("2 overlapping pairs (3 walls, checked in the grid)", r);
        Assert.Contains(a.Id + " A + " + b.Id + " A · overlap 5' (same type)", r);
        // far is on another line and is left out of the rows.
        Assert.Equal(new[] { a.Id, b.Id, c.Id }, rows.OrderBy(i => i.Value));
    }

    [Fact]
    public void Join_hosts_joins_intersecting_floors_once()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0); var w = doc.Wall(doc.WallType("A"), l1, P(0, 0), P(10, 0));
        var floor = doc.Instance(BuiltInCategory.OST_Floors, "Floor", "F"); floor.BoundingBox = new BoundingBoxXYZ(P(-5, -5, -1), P(15, 5, 0));
        var col = doc.Instance(BuiltInCategory.OST_Columns, "Col", "C"); col.BoundingBox = new BoundingBoxXYZ(P(0, 0), P(1, 1, 10));
        // The floor is listed on the wall's intersections, while the column lists the wall on its
        // own side.
        w.IntersectingIds.Add(floor.Id); col.IntersectingIds.Add(w.Id);
        // With "Floors" only the wall-floor pair is joined.
        Assert.Equal("Joined 1 pair", Go(doc, "wall.joinhosts", new[] { w }, ("with", "Floors")));
        Assert.True(JoinGeometryUtils.AreElementsJoined(doc, w, floor));
        // The wall-floor pair is skipped as already joined, and the column is still found and
        // joined through its own intersection list.
        Assert.Equal("Joined 1 pair, 1 skipped (already joined)", Go(doc, "wall.joinhosts", new[] { w }, ("with", "Floors and columns")));
    }

    [Fact]
    public void Report_groups_by_function_type_or_level()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0);
        var ws = new[] { doc.Wall(doc.WallType("A"), l1, P(0, 0), P(10, 0)), doc.Wall(doc.WallType("B", WallFunction.Interior), l1, P(0, 5), P(20, 5)) };
        // The exterior wall is 10 feet and the interior one 20, both 10 high, so the groups hold
        // 100 and 200 SF and the totals 30' and 300 SF.
        Assert.Equal("2 walls in 2 groups by function, 30', 300 SF\n→ Exterior · 1 wall · 10' · 100 SF\n→ Interior · 1 wall · 20' · 200 SF",
            Go(doc, "wall.report", ws, ("by", "Function")));
        // Both walls are on L1, so grouping by level gives one group.
        Assert.StartsWith("2 walls in 1 group by level", Go(doc, "wall.report", ws, ("by", "Level")));
    }
}

public class WallRuleTableTests
{
    static XYZ P(double x, double y) => new(x, y, 0);

    [Fact]
    public void Rules_split_at_the_first_arrow_equals_tab_or_last_comma_and_match_names_loosely()
    {
        var doc = new Document(); var l1 = doc.Level("L1", 0);
        // Each wall gets an empty text Fire Rating instance parameter for the rules to fill.
        Wall W(string type, WallFunction fn, double y) => doc.Wall(doc.WallType(type, fn), l1, P(0, y), P(10, y)).With("Fire Rating", "");
        var shaft = W("CS", WallFunction.CoreShaft, 0); var inner = W("Part", WallFunction.Interior, 5); var ew = W("EW", WallFunction.Exterior, 9); var fdn = W("F", WallFunction.Foundation, 12);
        // ODD's Fire Rating holds the integer 0, so a text rating cannot be written to it.
        var odd = doc.Wall(doc.WallType("ODD"), l1, P(0, 20), P(10, 20)).With("Fire Rating", 0);
        // The table mixes a comment line, "=", comma, tab and arrow separators; "core shaft"
        // matches the CoreShaft function despite case and spacing.
        var r = WallActionTests.Go(doc, "wall.firerating", new[] { shaft, inner, ew, fdn, odd }, ("table", "# ratings\ncore shaft = 120\nInterior, 60\nEW\t90\n= 5\nODD -> two hours"), ("mode", "Instance parameter"));
        // The Foundation wall matches no line, and ODD's refusal of "two hours" is reported as a
        // failure with its id and type name.
        Assert.Equal("Wrote 3 values, 1 skipped (no matching rule), 1 failed (" + odd.Id + " ODD: value refused)", r);
        Assert.Equal(new[] { "120", "60", "90" }, new[] { shaft, inner, ew }.Select(w => w.LookupParameter("Fire Rating").AsString()));
    }

    [Fact]
    public void Thickness_ranges_take_either_order_and_half_a_unit_of_slack()
    {
        var doc = new Document { LengthUnit = UnitTypeId.Millimeters }; var l1 = doc.Level("L1", 0); var ew = doc.WallType("EW-01");
        Wall W(double mm, double y) => doc.Wall(doc.WallType("T" + mm, width: mm / 304.8), l1, P(0, y), P(10, y));
        var inside = W(199.6, 0); var outside = W(199.4, 5); var exact = W(350, 9);
        // "300 to 200" still covers 200..300; 199.6 mm lies within half a millimetre of 200 and
        // matches, 199.4 does not, and "*, 350" matches any function at exactly 350 mm.
        Assert.Equal("Changed type of 2 walls, 1 skipped (no matching rule)", WallActionTests.Go(doc, "wall.typebyrule", new[] { inside, outside, exact }, ("table", "Exterior, 300 to 200 -> EW-01\n*, 350 -> ew-01")));
        Assert.Equal(new[] { ew.Id, ew.Id }, new[] { inside, exact }.Select(w => w.GetTypeId()));
    }
}
