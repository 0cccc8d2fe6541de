/*
 * Covers door and window actions: fire rating from the host wall, swing checks and flips, hardware
 * sets, mark uniqueness, room checks, type swaps from size tables, sill and head alignment, and
 * host-wall rules. Each test gets one level with two rooms that meet along y = 0 and places
 * openings through small helpers. It then runs an action by key and asserts its summary, the rows
 * it checks in the grid and the parameters it wrote. Several expected values come from the
 * actions' default tables, which these tests never set.
 */
using Autodesk.Revit.DB;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;

namespace ParapetHub.Tests;

public class DoorWindowActionTests
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each fact gets its own document and rooms.
    /// </summary>
    readonly Document doc = new();
    readonly Level l1;
    readonly Autodesk.Revit.DB.Architecture.Room office, corridor;

    /// <summary>
    /// The office covers y 0..10 and the corridor y −10..0, so a door at the origin facing +Y faces
    /// the office and one facing −Y faces the corridor.
    /// </summary>
    public DoorWindowActionTests()
    {
        l1 = doc.Level("L1", 0);
        office = doc.Room("101", "Office", -10, 0, 10, 10, l1);
        corridor = doc.Room("102", "Corridor", -10, -10, 10, 0, l1);
    }

    /// <summary>
    /// Every door sits at the origin on L1, facingY sets the room its facing points into, and host
    /// stays null when no wall is given.
    /// </summary>
    FamilyInstance Door(string type = "D1", double facingY = 1, Wall host = null, string mark = "")
    {
        var d = doc.Fi(OST_Doors, "Door", type, 0, 0, l1, mark);
        d.FacingOrientation = new XYZ(0, facingY, 0);
        d.Host = host;
        return d;
    }

    /// <summary>
    /// An interior wall along the rooms' shared edge, carrying a Fire Rating text value.
    /// </summary>
    Wall RatedWall(string rating) => doc.Wall("Int", WallFunction.Interior, new XYZ(-10, 0, 0), new XYZ(10, 0, 0)).With("Fire Rating", rating);

    [Fact]
    public void Fire_rating_from_host_wall_writes_the_rating_the_table_gives()
    {
        // The wall says 120 but the door expects 90, because the value comes from the action's
        // default rating table rather than being copied from the wall.
        var d = Door(host: RatedWall("120")).With("Fire Rating", "");
        Assert.Equal("Wrote 1 rating", HubRun.Action(doc, "door.firefromwall").Set(("mode", "Instance parameter")).RunOn(doc, [d]));
        Assert.Equal("90", d.Str("Fire Rating"));
    }

    [Fact]
    public void Fire_rating_in_type_mode_skips_types_whose_hosts_disagree_and_openings_without_a_rated_wall()
    {
        // With no mode set the action works on types: the two D1 doors imply 90 and 30, so that
        // type is skipped, D2 has no host, and D3's host has an empty rating.
        var targets = new Element[] { Door(host: RatedWall("120")), Door(host: RatedWall("60")), Door("D2"), Door("D3", host: RatedWall("")) };
        var r = HubRun.Action(doc, "door.firefromwall").RunOn(doc, targets);
        Assert.Equal("Wrote 0 ratings, 1 skipped (not hosted by a wall), 1 skipped (host wall has no rating), 1 skipped (type implies different values (90/30))", r);
    }

    [Fact]
    public void Swing_check_flags_doors_swinging_into_the_wrong_room_or_too_narrow()
    {
        // good faces the office (+Y) and is 3 ft wide, while bad faces the corridor and is 2 ft
        // wide, so bad fails both checks and good fails neither.
        var good = Door().With("Width", 3.0, BuiltInParameter.DOOR_WIDTH);
        var bad = Door(facingY: -1).With("Width", 2.0, BuiltInParameter.DOOR_WIDTH);
        foreach (var d in new[] { good, bad }) { d.ToRoom = office; d.FromRoom = corridor; }
        var rows = new List<ElementId>();
        var r = HubRun.Action(doc, "door.swingcheck").RunOn(doc, [good, bad], rows);
        Assert.StartsWith("1 door flagged, checked in the grid: 1 wrong swing, 1 too narrow\n→ ", r);
        Assert.Contains("swings into 102 Corridor, expected 101 Office", r);
        // Only flagged doors are added to the grid rows.
        Assert.Equal([bad.Id], rows);
    }

    [Fact]
    public void Hardware_set_is_written_from_the_first_matching_type_rule()
    {
        // Type D-EXT-01 gets HW-01 from the action's default rule table.
        var d = doc.Fi(OST_Doors, "Door", "D-EXT-01", 0, 0, l1).With("Hardware Set", "");
        Assert.Equal("Wrote 1 hardware set", HubRun.Action(doc, "door.hardware").RunOn(doc, [d]));
        Assert.Equal("HW-01", d.Str("Hardware Set"));
    }

    [Fact]
    public void Swing_into_matching_room_flips_doors_that_swing_the_other_way()
    {
        // The door faces +Y, into the office, while ToRoom is the corridor that the pattern
        // matches.
        var d = Door();
        d.ToRoom = corridor; d.FromRoom = office;
        var a = HubRun.Action(doc, "door.swingintoroom").Set(("pattern", "*Corridor*"));
        // Preview reports the flip without changing the facing, as the next assertion checks.
        Assert.StartsWith("Flips 1 door\n→ ", a.RunOn(doc, [d], preview: true));
        Assert.Equal(1, d.FacingOrientation.Y);
        Assert.Equal("Flipped 1 door", a.RunOn(doc, [d]));
        Assert.Equal(-1, d.FacingOrientation.Y);
    }

    [Fact]
    public void Swing_into_matching_room_skips_pinned_doors_rooms_matching_on_both_sides_and_doors_already_right()
    {
        var pinned = Door(); pinned.ToRoom = corridor;
        // Pinned is set inside a started and committed transaction.
        using (var t = new Transaction(doc)) { t.Start(); pinned.Pinned = true; t.Commit(); }
        var both = Door(); both.ToRoom = corridor; both.FromRoom = corridor;
        // right already faces −Y, into the corridor.
        var right = Door(facingY: -1); right.ToRoom = corridor;
        var r = HubRun.Action(doc, "door.swingintoroom").Set(("pattern", "*Corridor*")).RunOn(doc, [pinned, both, right]);
        Assert.Equal("Flipped 0 doors, 1 skipped (pinned), 1 skipped (matching room on both sides), 1 skipped (already swings into it)", r);
        Assert.Equal(1, pinned.FacingOrientation.Y);
    }

    [Fact]
    public void Unique_marks_flags_duplicates_per_level_and_empty_marks()
    {
        var rows = new List<ElementId>();
        // D1 and d1 count as one duplicate mark, and a mark made of a single space counts as
        // empty, so the rows hold those three doors.
        var r = HubRun.Action(doc, "door.uniquemarks").RunOn(doc, [Door(mark: "D1"), Door(mark: "d1"), Door(mark: " "), Door(mark: "D2")], rows);
        Assert.StartsWith("1 duplicate mark on 2 doors, 1 empty mark, checked in the grid\n→ L1 · D1 ×2: ", r);
        Assert.Equal(3, rows.Count);
    }

    [Fact]
    public void Openings_without_a_room_are_flagged()
    {
        // roomed has only a FromRoom, which is enough, while lost has neither side set.
        var roomed = Door(); roomed.FromRoom = office;
        var lost = Door();
        var rows = new List<ElementId>();
        Assert.StartsWith("1 door without a room, checked in the grid\n→ " + lost.Id, HubRun.Action(doc, "door.noroom").RunOn(doc, [roomed, lost], rows));
        Assert.Equal([lost.Id], rows);
    }

    [Fact]
    public void Type_by_size_swaps_to_the_type_the_size_table_names_in_millimetres()
    {
        doc.LengthUnit = UnitTypeId.Millimeters;
        var d01 = doc.Sym(OST_Doors, "Door", "D-01");
        var tall = doc.Sym(OST_Doors, "Door", "D-TALL");
        // Sizes are given in millimetres and stored in feet by dividing by 304.8 mm per foot.
        FamilyInstance Sized(double w, double h) => Door("D-00").With("Width", w / 304.8, BuiltInParameter.FAMILY_WIDTH_PARAM).With("Height", h / 304.8, BuiltInParameter.FAMILY_HEIGHT_PARAM);
        var a = Sized(900.4, 2100); var b = Sized(1200, 2400); var c = Sized(700, 2000);
        // a (900.4 × 2100) falls in the first range and goes to D-01, and b (1200 × 2400) matches
        // the wildcard-width line, where d-tall resolves to D-TALL despite the case. c matches the
        // D-99 line, but no type in the model has that name. The leading # line is a comment in
        // the table.
        var r = HubRun.Action(doc, "dw.typebysize").Set(("table", "# sizes\n800-1000 x 2000-2200 -> D-01\n* x 2400 -> d-tall\n700x2000 -> D-99")).RunOn(doc, [a, b, c]);
        Assert.Equal("Changed type of 2 doors, 1 skipped (type not in the model)", r);
        Assert.Equal(d01.Id, a.GetTypeId());
        Assert.Equal(tall.Id, b.GetTypeId());
    }

    /// <summary>
    /// Window helper whose sill and head heights are built-in parameters on the instance.
    /// </summary>
    FamilyInstance Window(double sill = 0, double head = 0) =>
        doc.Fi(OST_Windows, "Window", "W1", 0, 0, l1).With("Sill", sill, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM).With("Head", head, BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM);

    [Fact]
    public void Sill_consistency_sets_windows_to_their_level_majority()
    {
        var odd = Window(sill: 2.5);
        // 3 and 3.0001 are treated as the same height, so both are already right and the majority
        // is 3; only the 2.5 sill changes.
        var r = HubRun.Action(doc, "window.sillconsistency").Set(("mode", "Set to the level majority")).RunOn(doc, [Window(sill: 3), Window(sill: 3.0001), odd]);
        Assert.Equal("Set sill height on 1 window, 2 skipped (already right)", r);
        Assert.Equal(3, odd.Dbl(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM));
    }

    [Fact]
    public void Head_align_sets_window_heads_to_the_door_heads_of_their_level()
    {
        // Three door heads on L1. 7 is both the value two of them share and the highest, so this
        // data does not tell those two rules apart.
        foreach (var h in new[] { 7.0, 7.0, 6.5 }) Door().With("Head", h, BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM);
        var w = Window(head: 6);
        Assert.Equal("Set head height on 1 window", HubRun.Action(doc, "window.headalign").RunOn(doc, [w]));
        Assert.Equal(7, w.Dbl(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM));
    }

    [Fact]
    public void Host_check_flags_openings_in_walls_the_rule_does_not_allow()
    {
        var inner = doc.Wall("Partition", WallFunction.Interior, new XYZ(-10, 0, 0), new XYZ(10, 0, 0));
        var ext = Door("D-EXT-01", host: inner);
        var rows = new List<ElementId>();
        // ext and D-EXT-02 are the wrong-wall doors, the first standing in an interior wall and
        // the second having no host. D-INT-01 in the interior wall is fine, and X has no rule.
        var r = HubRun.Action(doc, "dw.hostcheck").RunOn(doc, [ext, Door("D-INT-01", host: inner), Door("D-EXT-02"), Door("X")], rows);
        Assert.StartsWith("2 doors in the wrong wall, checked in the grid; 1 fine, 1 skipped (no matching rule)\n→ ", r);
        Assert.Contains("in Interior wall Partition, rule wants Exterior", r);
        Assert.Equal(2, rows.Count);
    }
}
