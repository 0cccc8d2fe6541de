/*
 * Runs the hub's ceiling actions by key on a fake document and asserts both the exact summary each
 * one returns and the change it leaves in the model. Preview runs phrase their counts as "Changes"
 * and real runs as "Changed", and the check actions also report flagged grid rows or a Revit
 * selection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitElementHub.Hub;
using Xunit;
using static ParapetHub.Tests.WallActionTests;

namespace ParapetHub.Tests;

public class CeilingActionTests : SlabModel
{
    /// <summary>
    /// Makes a ceiling as a 0.1-thick slab at the level's elevation plus height (default 9), and
    /// writes the Level and Height Offset From Level parameters that the actions read.
    /// </summary>
    Element Ceiling(string type, Level lvl, double x0, double y0, double x1, double y1, double height = 9) =>
        Slab(BuiltInCategory.OST_Ceilings, type, lvl, x0, y0, x1, y1, lvl.Elevation + height, lvl.Elevation + height + 0.1)
            .With("Level", lvl.Id, BuiltInParameter.LEVEL_PARAM).With("Height Offset From Level", height, BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM, type: SpecTypeId.Length);

    [Fact]
    public void Type_swaps_ceilings_after_a_preview()
    {
        var act = Ceiling("ACT", l1, 0, 0, 10, 10); var gyp = Ceiling("GYP", l1, 0, 0, 10, 10);
        var a = HubRun.Action(doc, "ceil.type").Set(("type", "Ceilings : GYP"));
        // The same action object runs twice, so the preview must leave act unchanged; otherwise
        // the real run would report 0 changes.
        Assert.Equal("Changes 1 ceiling to Ceilings : GYP, 1 skipped (already that type)", a.RunOn(doc, new[] { act, gyp }, preview: true));
        Assert.Equal("Changed 1 ceiling to Ceilings : GYP, 1 skipped (already that type)", a.RunOn(doc, new[] { act, gyp }));
        Assert.Equal(gyp.GetTypeId(), act.GetTypeId());
    }

    [Fact]
    public void Type_and_height_by_room_read_the_room_below()
    {
        doc.LengthUnit = UnitTypeId.Millimeters;
        // The ceiling at 50,50 is not a target; it only supplies the ACT 600 type that the table
        // names.
        Room("1", "Office", l1, 0, 0, 10, 10); Room("2", "Store", l1, 20, 0, 30, 10); Ceiling("ACT 600", l1, 50, 50, 51, 51);
        var c1 = Ceiling("GYP", l1, 0, 0, 10, 10); var c2 = Ceiling("GYP", l1, 20, 0, 30, 10); var c3 = Ceiling("GYP", l1, 40, 0, 50, 10);
        Assert.Equal("Changed 1 ceiling, 1 skipped (no room below), 1 skipped (room not in table)", Go(doc, "ceil.typebyroom", new[] { c1, c2, c3 }, ("table", "Office = ACT 600")));
        Assert.Equal("ACT 600", TypeOf(c1).Name);
        // With millimetres as the length unit and a comma decimal, 2438,4 / 304.8 = 8.0 ft. Store
        // = high has no number, so Store counts as not in the table.
        Assert.Equal("Set height on 1 ceiling, 1 skipped (no room below), 1 skipped (room not in table)", Go(doc, "ceil.heightbyroom", new[] { c1, c2, c3 }, ("table", "Office = 2438,4\nStore = high")));
        Assert.Equal(8.0, c1.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble(), 9);
        Assert.Equal("Table is empty - one 'room = height' line per row", Go(doc, "ceil.heightbyroom", new[] { c1 }, ("table", "no rule here")));
    }

    [Fact]
    public void Height_into_rooms_writes_the_lowest_ceiling_over_each_room()
    {
        var r = Room("1", "Hall", l1, 0, 0, 10, 10).With("Ceiling Height", 0.0, type: SpecTypeId.Length); var bare = Room("2", "Void", l1, 20, 0, 30, 10);
        // high (9) and low (8) both cover Hall, which gets 8. Void lacks the parameter, and none
        // lies over no room.
        var high = Ceiling("A", l1, 0, 0, 10, 10, 9); var low = Ceiling("A", l1, 0, 0, 10, 10, 8); var other = Ceiling("A", l1, 20, 0, 30, 10); var none = Ceiling("A", l1, 60, 0, 70, 10);
        Assert.Equal("Wrote Ceiling Height on 1 room, 1 skipped (rooms without the parameter), 1 skipped (ceilings with no room)", Go(doc, "ceil.heighttoroom", new[] { high, low, other, none }));
        Assert.Equal(8.0, r.LookupParameter("Ceiling Height").AsDouble());
    }

    [Fact]
    public void Finish_to_room_writes_the_ceiling_type_into_the_rooms_below()
    {
        var r = Room("1", "Hall", l1, 0, 0, 10, 10); var c = Ceiling("ACT", l1, 0, 0, 10, 10);
        Assert.Equal("Wrote Ceiling Finish on 1 room", Go(doc, "ceil.finishtoroom", new[] { c }));
        Assert.Equal("ACT", r.LookupParameter("Ceiling Finish").AsString());
        // The second run finds Ceiling Finish already equal to ACT and writes nothing.
        Assert.Equal("Wrote Ceiling Finish on 0 rooms, 1 skipped (already right)", Go(doc, "ceil.finishtoroom", new[] { c }));
    }

    [Fact]
    public void Ceilings_without_a_room_are_checked_and_rooms_without_a_ceiling_selected()
    {
        Room("1", "Hall", l1, 0, 0, 10, 10); var bareRoom = Room("2", "Store", l1, 20, 0, 30, 10); Room("3", "Shaft A", l1, 40, 0, 50, 10);
        var c = Ceiling("A", l1, 0, 0, 10, 10); var lost = Ceiling("A", l1, 60, 0, 70, 10);
        var rows = new List<ElementId>();
        Assert.Equal("1 ceiling without a room, checked in the grid, 1 skipped (have a room)\n→ " + lost.Id + " A · L1 · A", HubRun.Action(doc, "ceil.noroom").RunOn(doc, new[] { c, lost }, rows));
        Assert.Equal(new[] { lost.Id }, rows);
        UIDocument ui = null;
        // Only c is targeted, yet all 3 rooms on L1 are weighed; fill keeps the UI document so the
        // selection can be read afterwards.
        var r = HubRun.Action(doc, "ceil.roomsnoceiling").RunOn(doc, new[] { c }, fill: x => ui = x.UiDoc);
        Assert.Equal("1 room without a ceiling of 3 on 1 level (selected in Revit), 1 skipped (ignored by name)\n→ Store 2 · L1", r);
        Assert.Equal(new[] { bareRoom.Id }, ui.Selection.GetElementIds());
    }

    [Fact]
    public void Height_check_flags_ceilings_off_the_level_norm()
    {
        // L1 holds ceilings at 9, 9 and 8.5, so its norm is the 9' that two of them share; L2's
        // single 8' ceiling sets its own norm.
        var cs = new[] { Ceiling("A", l1, 0, 0, 1, 1, 9), Ceiling("A", l1, 0, 0, 1, 1, 9), Ceiling("A", l1, 0, 0, 1, 1, 8.5), Ceiling("A", l2, 0, 0, 1, 1, 8) };
        var rows = new List<ElementId>();
        Assert.Equal("1 ceiling off the level norm, checked in the grid · norms: L1 9', L2 8'\n→ " + cs[2].Id + " A · L1 · 8.5' (norm 9')", HubRun.Action(doc, "ceil.heightcheck").RunOn(doc, cs, rows));
        Assert.Equal(new[] { cs[2].Id }, rows);
    }

    [Fact]
    public void Level_fix_and_report()
    {
        // Areas come from the boxes: 10 × 10 = 100 SF and 10 × 5 = 50 SF.
        var c = Ceiling("A", l1, 0, 0, 10, 10, 11); var ok = Ceiling("B", l2, 0, 0, 10, 5, 3);
        Assert.Equal("2 ceilings · 150 SF\nTypes: A ×1 100 SF; B ×1 50 SF\nLevels: L1 ×1 100 SF; L2 ×1 50 SF\nHeights: 11' ×1 100 SF; 3' ×1 50 SF", Go(doc, "ceil.report", new[] { c, ok }));
        // The report runs first, while c is still 11' above L1; the fix then gives c L2 with a 1'
        // offset, which keeps its absolute height.
        Assert.Equal("Moved 1 ceiling to the nearest level (elevation kept), 1 skipped (level already matches)", Go(doc, "ceil.levelfix", new[] { c, ok }));
        Assert.Equal((l2.Id, 1.0), (c.get_Parameter(BuiltInParameter.LEVEL_PARAM).AsElementId(), c.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble()));
    }
}
