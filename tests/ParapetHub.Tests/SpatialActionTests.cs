/*
 * Checks the actions that fill MEP spaces and areas from the room at their point, set space upper
 * limits, and find or delete unplaced, unenclosed or redundant spaces and areas. doc.Peek returns
 * the preview summary and doc.Do runs the action with named options. Office gives a room 101 over
 * the square 0..10 that the spaces and areas land inside or outside.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;
using P = Autodesk.Revit.DB.BuiltInParameter;

namespace ParapetHub.Tests;

public class SpatialActionTests
{
    /// <summary>A placed room 101 Office over 0..10 × 0..10 with a department and comments.</summary>
    static Room Office(Document doc)
    {
        // The room is set with Number changed inside doc.Edit and its Area set to 100.
        var r = doc.Put<Room>(OST_Rooms, "Office").Box(0, 0, 10, 10).At(5, 5).With("Department", "Admin").With("Comments", "north");
        r.Area = 100; doc.Edit(() => r.Number = "101");
        return r;
    }

    /// <summary>
    /// Department, Comments and Occupancy start empty so that copied values show up.
    /// </summary>
    static Space Space(Document doc, double x, double y) =>
        doc.Put<Space>(OST_MEPSpaces, "Space").At(x, y).With("Department", "").With("Comments", "").With("Occupancy", "");

    [Fact]
    public void Spaces_take_name_number_and_listed_parameters_from_the_room_at_their_point()
    {
        var doc = new Document(); Office(doc);
        // s at (2, 3) lies inside the room; outside at (20, 3) does not.
        var s = Space(doc, 2, 3); var outside = Space(doc, 20, 3);
        Assert.StartsWith("Updates 1 space, 1 skipped (no room at the space)\n→ " + s.Id + " Space ← 101 Office: name → Office, number → 101, Department → Admin", doc.Peek("space.fromrooms", new[] { s, outside }));
        // After a list naming "comments; Occupancy", Comments is still empty, while Department is
        // copied without being listed.
        Assert.Equal("Updated 1 space, 1 skipped (no room at the space)", doc.Do("space.fromrooms", new[] { s, outside }, ("extra", "comments; Occupancy")));
        Assert.Equal(("Office", "101", "Admin", ""), (s.Name, s.Number, s.LookupParameter("Department").AsString(), s.LookupParameter("Comments").AsString()));
        // Naming "Comments" exactly copies "north" across.
        Assert.Equal("Updated 1 space, 1 skipped (no room at the space)", doc.Do("space.fromrooms", new[] { s, outside }, ("extra", "Comments")));
        Assert.Equal("north", s.LookupParameter("Comments").AsString());
        // A third run finds nothing to change and counts the space as already right.
        Assert.Equal("Updated 0 spaces, 1 skipped (already right), 1 skipped (no room at the space)", doc.Do("space.fromrooms", new[] { s, outside }, ("extra", "Comments")));
    }

    [Fact]
    public void Unplaced_unenclosed_and_redundant_spaces_are_deleted_by_flag()
    {
        var doc = new Document();
        // ok is placed with area 20. unplaced has no point, open has a point but no boundary, and
        // redundant has one boundary segment and no area.
        var ok = doc.Put<Space>(OST_MEPSpaces).At(1, 1); ok.Area = 20;
        var unplaced = doc.Put<Space>(OST_MEPSpaces);
        var open = doc.Put<Space>(OST_MEPSpaces).At(2, 2);
        var redundant = doc.Put<Space>(OST_MEPSpaces).At(3, 3);
        redundant.BoundaryLoops.Add(new List<BoundarySegment> { new(Line.CreateBound(XYZ.Zero, XYZ.BasisX)) });
        var all = new[] { ok, unplaced, open, redundant };
        // With unplaced off, the preview lists only the open and redundant spaces.
        Assert.Equal("Deletes 2 spaces, 2 skipped (placed with area)\n→ " + open.Id + " · not enclosed\n→ " + redundant.Id + " · redundant", doc.Peek("space.unplaced", all, ("unplaced", false)));
        // With default options all three bad spaces are deleted, and IsValidObject then shows only
        // ok still alive.
        Assert.Equal("Deleted 3 spaces, 1 skipped (placed with area)", doc.Do("space.unplaced", all));
        Assert.Equal(new[] { true, false, false, false }, all.Select(s => s.IsValidObject));
    }

    [Fact]
    public void Upper_limit_goes_to_the_level_above_or_a_height_on_the_top_level()
    {
        var doc = new Document();
        var l1 = doc.Level("L1", 0); var l2 = doc.Level("L2", 12);
        // Makes a space on level l whose upper limit is the same level with offset 0.
        Space On(Level l) { var s = doc.Put<Space>(OST_MEPSpaces).With("ul", l.Id, P.ROOM_UPPER_LEVEL).With("uo", 0.0, P.ROOM_UPPER_OFFSET); s.LevelId = l.Id; return s; }
        var low = On(l1); var top = On(l2); var none = doc.Put<Space>(OST_MEPSpaces);
        // low on L1 moves up to L2 with offset -1'. top on L2 has no level above, so it keeps L2
        // with a +10' offset. The space with no level is skipped.
        Assert.Equal("Updates 2 spaces, 1 skipped (no level)\n→ " + low.Id + " → L2 -1'\n→ " + top.Id + " → L2 +10'", doc.Peek("space.heightfromlevel", new[] { low, top, none }, ("off", -1)));
        Assert.Equal("Updated 2 spaces, 1 skipped (no level)", doc.Do("space.heightfromlevel", new[] { low, top, none }, ("off", -1)));
        Assert.Equal((l2.Id, -1.0, 10.0), (low.get_Parameter(P.ROOM_UPPER_LEVEL).AsElementId(), low.get_Parameter(P.ROOM_UPPER_OFFSET).AsDouble(), top.get_Parameter(P.ROOM_UPPER_OFFSET).AsDouble()));
        // Running again with the same offset counts both spaces as already right.
        Assert.Equal("Updated 0 spaces, 2 skipped (already right)", doc.Do("space.heightfromlevel", new[] { low, top }, ("off", -1)));
        // A read-only upper offset makes the space fail, and its id and reason appear in the
        // summary.
        var fixedSpace = On(l1); fixedSpace.get_Parameter(P.ROOM_UPPER_OFFSET).IsReadOnly = true;
        Assert.Equal("Updated 0 spaces, 1 failed (" + fixedSpace.Id + ": upper limit is read-only)", doc.Do("space.heightfromlevel", new[] { fixedSpace }));
    }

    [Fact]
    public void Spaces_without_a_room_are_checked_in_the_grid()
    {
        var doc = new Document(); Office(doc);
        // inRoom at (1, 1) is inside the room, outside at (30, 1) is not, and the third space has
        // no point.
        var inRoom = Space(doc, 1, 1); var outside = Space(doc, 30, 1); var unplaced = doc.Put<Space>(OST_MEPSpaces);
        var rows = new List<ElementId>();
        var r = HubRun.RunOn(HubRun.Action(doc, "space.noroom"), doc, new[] { inRoom, outside, unplaced }, rows);
        Assert.StartsWith("1 space without a room + 1 unplaced space - checked in the grid, 1 skipped (room found)", r);
        // Both the roomless space and the unplaced one go to rows.
        Assert.Equal(new[] { outside.Id, unplaced.Id }, rows);
        Assert.Equal("All 1 space have a room", doc.Do("space.noroom", new[] { inRoom }));
    }

    [Fact]
    public void Areas_take_name_and_prefixed_number_from_the_room()
    {
        var doc = new Document(); Office(doc);
        var a = doc.Put<Area>(OST_Areas, "Area").At(4, 4); var b = doc.Put<Area>(OST_Areas).At(40, 4);
        // Only a, at (4, 4), falls inside the room, and its number takes the prefix: A-101.
        Assert.Equal("Updates 1 area, 1 skipped (no room at the area)\n→ " + a.Id + " Area ← name → Office, number → A-101", doc.Peek("area.namebyrule", new[] { a, b }, ("prefix", "A-")));
        // With name off and no prefix given, a keeps its name "Area" and gets the plain number
        // 101.
        Assert.Equal("Updated 1 area, 1 skipped (no room at the area)", doc.Do("area.namebyrule", new[] { a, b }, ("name", false)));
        Assert.Equal(("Area", "101"), (a.Name, a.Number));
        // Turning off both name and number gives a prompt instead of a run.
        Assert.Equal("Tick name or number", doc.Do("area.namebyrule", new[] { a }, ("name", false), ("number", false)));
    }

    [Fact]
    public void Area_check_lists_bad_areas_and_deletes_them_when_asked()
    {
        var doc = new Document();
        var good = doc.Put<Area>(OST_Areas).At(1, 1); good.Area = 5;
        var bad = doc.Put<Area>(OST_Areas);
        var rows = new List<ElementId>();
        // Without the delete option the bad area is only listed and checked; the test then
        // confirms it is still valid.
        Assert.Equal("1 area with issues - checked in the grid, 1 skipped (placed with area)\n→ " + bad.Id + " · unplaced", HubRun.RunOn(HubRun.Action(doc, "area.check"), doc, new[] { good, bad }, rows));
        Assert.Equal(new[] { bad.Id }, rows);
        Assert.True(bad.IsValidObject);
        // With delete on, the same area is removed.
        Assert.Equal("Deleted 1 area, 1 skipped (placed with area)", doc.Do("area.check", new[] { good, bad }, ("delete", true)));
        Assert.False(bad.IsValidObject);
    }
}
