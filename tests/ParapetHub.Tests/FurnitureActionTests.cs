/*
 * Drives each furniture action through HubRun on desks placed with the Desk helper in the rooms
 * inherited from TwoRooms. It then compares the returned result line with the changed marks,
 * parameters, types, rows or orientation. A desk at (50, 50) serves as the item outside every
 * room, so the skipped counts include it. Checks pass a list that collects the element ids they
 * tick in the grid.
 */
using Autodesk.Revit.DB;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;

namespace ParapetHub.Tests;

public class FurnitureActionTests : TwoRooms
{
    /// <summary>
    /// Type defaults to "1600" and level to l1 when none is passed.
    /// </summary>
    FamilyInstance Desk(double x, double y, string type = "1600", Level lvl = null) => doc.Fi(OST_Furniture, "Desk", type, x, y, lvl ?? l1);

    [Fact]
    public void Number_by_room_counts_left_to_right_top_to_bottom_in_each_room()
    {
        // Expected order is b, a, c: the desks near y 8 form the upper row ahead of the one at y
        // 2, and within that row x 2 comes before x 5.
        var (a, b, c) = (Desk(5, 8), Desk(2, 8.04), Desk(2, 2));
        var r = HubRun.Action(doc, "furn.markbyroom").RunOn(doc, [a, b, c, Desk(50, 50)]);
        Assert.Equal("Wrote 3 numbers, 1 skipped (not in a room)", r);
        Assert.Equal(["101-01", "101-02", "101-03"], new[] { b, a, c }.Select(e => e.Str("Mark")));
    }

    [Fact]
    public void Number_by_room_per_type_restarts_for_each_type_and_keeps_numbers_already_right()
    {
        // With pertype each type restarts at 3, so Desk gets N3 and N4 while Chair gets N3 again;
        // a already holds N3, so it is skipped as already right.
        var (a, b, c) = (Desk(2, 8), Desk(5, 8, "Chair"), Desk(8, 8));
        a.LookupParameter("Mark").Init("N3");
        var r = HubRun.Action(doc, "furn.markbyroom").Set(("pattern", "N{n}"), ("start", 3), ("pertype", true)).RunOn(doc, [a, b, c]);
        Assert.Equal("Wrote 2 numbers, 1 skipped (already right)", r);
        Assert.Equal(["N3", "N3", "N4"], new[] { a, b, c }.Select(e => e.Str("Mark")));
    }

    [Fact]
    public void Room_into_a_parameter_writes_the_room_department()
    {
        var d = Desk(2, 2);
        Assert.Equal("Wrote 1 value, 1 skipped (not in a room)", HubRun.Action(doc, "furn.roomtoparam").Set(("pattern", "{Room:Number} {Department}")).RunOn(doc, [d, Desk(50, 50)]));
        Assert.Equal("101 Admin", d.Str("Comments"));
    }

    [Fact]
    public void Count_into_the_rooms_writes_counts_and_zero_into_empty_rooms()
    {
        // Meeting starts at 5 and holds no desk, so the expected 0 shows that empty rooms are
        // overwritten.
        office.With("Furniture Count", 0); meeting.With("Furniture Count", 5);
        var r = HubRun.Action(doc, "furn.counttoroom").RunOn(doc, [Desk(2, 2), Desk(4, 2)]);
        Assert.Equal("Wrote Furniture Count on 2 rooms", r);
        Assert.Equal((2, 0), (office.LookupParameter("Furniture Count").AsInteger(), meeting.LookupParameter("Furniture Count").AsInteger()));
    }

    [Fact]
    public void Type_by_room_table_swaps_to_the_type_of_the_room_line()
    {
        var big = doc.Sym(OST_Furniture, "Desk", "1800");
        var d = Desk(2, 2);
        // The office desk swaps to 1800, the meeting desk finds no "Table" type in the Desk
        // family, the outside desk has no room, and the 1800 desk already matches.
        var r = HubRun.Action(doc, "furn.typebyroom").Set(("table", "Office* = 1800\nMeeting* = Table")).RunOn(doc, [d, Desk(2, 12), Desk(50, 50), Desk(3, 3, "1800")]);
        Assert.Equal("Changed 1 type, 1 skipped (already that type), 1 skipped (not in a room), 1 skipped (type not found in the family)", r);
        Assert.Equal(big.Id, d.GetTypeId());
        Assert.Equal("The table has no `room = type` lines", HubRun.Action(doc, "furn.typebyroom").RunOn(doc, [d]));
    }

    [Fact]
    public void Counts_per_type_groups_by_room()
    {
        var r = HubRun.Action(doc, "furn.countreport").RunOn(doc, [Desk(2, 2), Desk(3, 3), Desk(50, 50)]);
        Assert.StartsWith("3 items in 2 groups\n→ Office 101 · Desk : 1600: 2\n→ (no room) · Desk : 1600: 1", r);
    }

    [Fact]
    public void Total_adds_a_number_parameter_per_room()
    {
        // 100.0 as a number and "250.5" as text sum to 350.5; "n/a" counts as no value and the
        // fourth desk lacks a Cost parameter.
        var r = HubRun.Action(doc, "furn.total").RunOn(doc, [Desk(2, 2).With("Cost", 100.0), Desk(3, 3).With("Cost", "250.5"), Desk(4, 4).With("Cost", "n/a"), Desk(5, 5)]);
        Assert.Equal("Cost totals 350.5 over 2 items in 1 group, 1 skipped (no such parameter), 1 skipped (no value)\n→ Office 101: 350.5 (2)", r);
    }

    [Fact]
    public void Check_items_outside_rooms_checks_their_rows()
    {
        var rows = new List<ElementId>();
        var lost = Desk(50, 50);
        // Only the outside desk reaches rows, grouped in the summary by its level L1.
        Assert.Equal("1 item outside every room, checked in the grid, 1 fine\n→ L1: 1", HubRun.Action(doc, "furn.checkroom").RunOn(doc, [Desk(2, 2), lost], rows));
        Assert.Equal([lost.Id], rows);
    }

    [Fact]
    public void Check_required_data_counts_empty_parameters()
    {
        var full = Desk(2, 2).With("Cost", 5.0);
        full.LookupParameter("Mark").Init("A");
        var r = HubRun.Action(doc, "furn.checkdata").Set(("params", "Mark; Cost")).RunOn(doc, [full, Desk(3, 3)]);
        Assert.Equal("1 item with data missing, checked in the grid, 1 complete\n→ Mark empty on 1\n→ Cost empty on 1", r);
    }

    [Fact]
    public void Check_level_flags_items_standing_on_another_level()
    {
        var up = Desk(2, 2, lvl: l2); var fine = Desk(3, 3);
        // Placed on l2 but then assigned to l1, so it sits at L2 while it is on L1.
        up.LevelId = l1.Id;
        var rows = new List<ElementId>();
        Assert.Equal($"1 item on the wrong level, checked in the grid, 1 fine\n→ {up.Id} 1600 · on L1, sits at L2", HubRun.Action(doc, "furn.checklevel").RunOn(doc, [up, fine], rows));
        Assert.Equal([up.Id], rows);
        // Elevations read from a base point 100' above the internal origin: the levels stay where they are.
        doc.Edit(() => { foreach (var l in new[] { l1, l2 }) { l.Elevation -= 100; l.ElevationBaseHeight = 100; } });
        // It is still flagged once both elevations are measured from a base height of 100.
        Assert.StartsWith("1 item on the wrong level", HubRun.Action(doc, "furn.checklevel").RunOn(doc, [up, fine]));
    }

    [Fact]
    public void Check_overlap_flags_items_on_top_of_each_other()
    {
        var (a, b) = (Desk(2, 2), Desk(2.2, 2));
        var r = HubRun.Action(doc, "furn.checkoverlap").RunOn(doc, [a, b, Desk(8, 8)]);
        Assert.Equal($"1 overlapping pair (2 items checked in the grid)\n→ {a.Id} 1600 ↔ {b.Id} 1600 · 80%", r);
    }

    [Fact]
    public void Face_the_nearest_wall_turns_free_standing_items_away_from_it()
    {
        // The wall runs along the X axis at y 0, and the desk at (1, 9) is beyond the default
        // distance.
        doc.Wall("W", WallFunction.Interior, new XYZ(-10, 0, 0), new XYZ(10, 0, 0));
        var d = Desk(1, 2);
        d.FacingOrientation = XYZ.BasisX;
        var a = HubRun.Action(doc, "furn.rotatetowall");
        Assert.StartsWith("Rotates 1 item, 1 skipped (no wall within the distance)\n→ ", a.RunOn(doc, [d, Desk(1, 9)], preview: true));
        Assert.Equal("Rotated 1 item, 1 skipped (no wall within the distance)", a.RunOn(doc, [d, Desk(1, 9)]));
        // Facing turns from +X to +Y, away from the wall, while the insertion point stays put.
        Assert.True(d.FacingOrientation.IsAlmostEqualTo(XYZ.BasisY, 1e-9));
        Assert.True(((LocationPoint)d.Location).Point.IsAlmostEqualTo(new XYZ(1, 2, 0), 1e-9));
    }
}
