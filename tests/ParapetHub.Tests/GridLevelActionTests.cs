/*
 * Runs the grid and level actions of the Hub through HubRun on documents built inside each test.
 * Each test checks result lines, refusals and the resulting curves, names, elevations, flags and
 * checked rows. Documents set to millimetres take lengths in mm and store feet, so expected points
 * divide by Mm. Several actions run twice: first in preview or check mode and then for real, or
 * with a required input left empty to read the refusal.
 */
using Autodesk.Revit.DB;
using Xunit;

namespace ParapetHub.Tests;

public class GridLevelActionTests
{
    /// <summary>
    /// Millimetres per foot, used to convert expected mm values to the model's internal feet.
    /// </summary>
    const double Mm = 304.8;

    /// <summary>
    /// Adds a named grid in the grids category, with a straight curve from (x0, y0) to (x1, y1) at
    /// z 0.
    /// </summary>
    static Grid Grid(Document doc, string name, double x0, double y0, double x1, double y1) =>
        doc.Add(new Grid(doc) { Name = name, Category = doc.Cat(BuiltInCategory.OST_Grids), Curve = Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)) });

    /// <summary>
    /// A level whose building-story and structural flags are stored as 0 or 1 integers through
    /// their built-in parameters.
    /// </summary>
    static Level Storey(Document doc, string name, double elevation, int story = 0, int structural = 0) =>
        doc.Level(name, elevation).With("Building Story", story, BuiltInParameter.LEVEL_IS_BUILDING_STORY).With("Structural", structural, BuiltInParameter.LEVEL_IS_STRUCTURAL);

    /// <summary>An arc-like grid line: a curve that is not a Line.</summary>
    sealed class Bent : Curve
    {
        /// <summary>
        /// End points span (0,0) to (10,10), while Evaluate and Project return (7, 3), a point off
        /// that straight line.
        /// </summary>
        public override XYZ GetEndPoint(int i) => i == 0 ? XYZ.Zero : new XYZ(10, 10, 0);
        public override double Length => 15;
        public override Curve CreateTransformed(Transform t) => this;
        public override XYZ Evaluate(double p, bool n) => new XYZ(7, 3, 0);
        public override IntersectionResult Project(XYZ p) => new() { XYZPoint = Evaluate(0.5, true) };
    }

    [Fact]
    public void Grids_from_a_spacing_pattern_in_millimetres_skip_taken_names()
    {
        var doc = new Document { LengthUnit = UnitTypeId.Millimeters };
        Grid(doc, "B", -50, 0, -50, 10);
        // Offset 1000 and steps 8000, 8000, 6000 give X 1000, 9000, 17000 and 23000, named A to D.
        // B exists, so 3 grids are created. Lenoff −5000 with length 30000 runs each grid from Y
        // −5000 to 25000.
        var a = HubRun.Action(doc, "grid.fromspacing").Set(("pattern", "2×8000, 6000"), ("offset", 1000), ("length", 30000), ("lenoff", -5000));
        Assert.StartsWith("Creates 3 grids, 1 skipped (name already used)\n→ A at X 1000 mm", a.RunOn(doc, preview: true));
        Assert.Equal("Created 3 grids, 1 skipped (name already used)", a.RunOn(doc));
        var c = (Line)doc.Elements.OfType<Grid>().Single(g => g.Name == "C").Curve;
        Assert.True(c.GetEndPoint(0).IsAlmostEqualTo(new XYZ(17000 / Mm, -5000 / Mm, 0), 1e-9) && c.GetEndPoint(1).IsAlmostEqualTo(new XYZ(17000 / Mm, 25000 / Mm, 0), 1e-9));
        Assert.Equal("Cannot read '×' in the pattern", HubRun.Action(doc, "grid.fromspacing").Set(("pattern", "3 × 8000")).RunOn(doc));
        // A single spacing yields two grids, numbered from 7, with the second at Y 4000.
        Assert.Equal("Created 2 grids", HubRun.Action(doc, "grid.fromspacing").Set(("dir", "Horizontal grids (step along Y)"), ("style", "Numbers 1, 2, 3"), ("start", "7"), ("pattern", "4000")).RunOn(doc));
        Assert.Contains(doc.Elements.OfType<Grid>(), g => g.Name == "8" && Math.Abs(g.Curve.GetEndPoint(0).Y - 4000 / Mm) < 1e-9);
    }

    [Fact]
    public void Levels_from_a_list_or_a_count_pattern_with_plan_views()
    {
        var doc = new Document { LengthUnit = UnitTypeId.Millimeters };
        doc.Level("L01", 0);
        doc.Add(new ViewFamilyType(doc) { Name = "Floor Plan", ViewFamily = ViewFamily.FloorPlan });
        // The name L01 exists; L02 at 3600 mm is created with a plan from the Floor Plan type; L03
        // repeats 3600; and "nonsense" cannot be read.
        var r = HubRun.Action(doc, "level.fromlist").Set(("list", "L01 = 0\nL02 = +3600\nnonsense\nL03 = 3600"), ("plans", true)).RunOn(doc);
        Assert.Equal("Created 1 level and 1 plan view, 1 skipped (name exists), 1 skipped (elevation exists), 1 skipped (unreadable line)", r);
        var l2 = doc.Elements.OfType<Level>().Single(l => l.Name == "L02");
        Assert.Equal(3600 / Mm, l2.Elevation, 9);
        Assert.Single(doc.Elements.OfType<ViewPlan>(), v => v.GenLevel == l2);
        // Of the three levels from the × form, one lands on an existing elevation and is skipped
        // but keeps its {n}, so the names jump from B1 to B3.
        Assert.Equal("Created 2 levels, 1 skipped (elevation exists)", HubRun.Action(doc, "level.fromlist").Set(("list", "-3000, 3 × 3000"), ("namepat", "B{n} {Elev}"), ("story", false)).RunOn(doc));
        var below = doc.Elements.OfType<Level>().Where(l => l.Name.StartsWith("B")).ToList();
        Assert.Equal(new[] { "B1 3000", "B3 3000" }, below.Select(l => l.Name));
        Assert.Equal((1, 0), (l2.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY).AsInteger(), below[0].get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY).AsInteger()));
        Assert.Equal("Enter a name pattern for the × form", HubRun.Action(doc, "level.fromlist").Set(("list", "0, 2 × 3000"), ("namepat", "")).RunOn(doc));
    }

    [Fact]
    public void Level_consistency_flags_storeys_missing_plans_and_name_order()
    {
        var doc = new Document();
        // Elevations 0, 10, 12 and 40 give storeys of 10, 2 and 28 up to each next level, checked
        // against 8'–20'. Only L1 has a plan view.
        var l1 = doc.Level("L1", 0); var l2 = doc.Level("L2", 10); var l10 = doc.Level("L10", 12); var l3 = doc.Level("L3", 40);
        doc.Add(new ViewPlan(doc) { Name = "L1", LevelId = l1.Id, Category = doc.Cat(BuiltInCategory.OST_Views) });
        var rows = new List<ElementId>();
        var r = HubRun.Action(doc, "level.consistency").RunOn(doc, new[] { l1, l2, l10, l3 }, rows);
        Assert.StartsWith("3 levels with issues of 4 - checked in the grid\n", r);
        Assert.Contains("L2 (10'): storey 2' below minimum, no plan view", r);
        Assert.Contains("L10 (12'): storey 28' above maximum, no plan view, name order ≠ elevation order", r);
        Assert.Equal(new[] { l2.Id, l10.Id, l3.Id }, rows);
        Assert.Equal("All 1 level consistent (storeys 8' – 20', plan views present, names in order)", HubRun.Action(doc, "level.consistency").RunOn(doc, new[] { l1 }));
    }

    [Fact]
    public void Grid_extents_align_in_the_view_then_in_the_model()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); doc.ActiveView = plan;
        // g2 runs downward from y 40 to 5, so aligning keeps each grid's direction while
        // stretching both to the common span of 0 to 40.
        var g1 = Grid(doc, "1", 0, 0, 0, 30); var g2 = Grid(doc, "2", 10, 40, 10, 5);
        Assert.Equal("Aligned the extents of 2 grids", HubRun.Action(doc, "grid.extents").RunOn(doc, new[] { g1, g2 }));
        // The default view-specific mode leaves the model curve at 30.
        Assert.Equal(30, g1.Curve.Length, 9);
        var inView = (Line)g2.GetCurvesInView(DatumExtentType.ViewSpecific, plan).Single();
        Assert.True(inView.GetEndPoint(0).IsAlmostEqualTo(new XYZ(10, 40, 0)) && inView.GetEndPoint(1).IsAlmostEqualTo(new XYZ(10, 0, 0)));
        Assert.Equal("Aligned the extents of 2 grids", HubRun.Action(doc, "grid.extents").Set(("mode", "3D model extents")).RunOn(doc, new[] { g1, g2 }));
        // The 3D mode changes the model curve itself, to the full 40.
        Assert.Equal(40, g1.Curve.Length, 9);
    }

    [Fact]
    public void Grid_angle_check_flags_skew_duplicate_lines_names_and_curves()
    {
        var doc = new Document();
        // B leans 0.2 over 10, and atan(0.02) is about 1.15°. C is collinear with A at x 0, and
        // "a" repeats "A" regardless of case.
        var a = Grid(doc, "A", 0, 0, 0, 10); var skew = Grid(doc, "B", 5, 0, 5.2, 10); var again = Grid(doc, "C", 0, 20, 0, 30);
        var twin = Grid(doc, "a", 50, 0, 50, 10);
        var bent = doc.Add(new Grid(doc) { Name = "E", Category = doc.Cat(BuiltInCategory.OST_Grids), Curve = new Bent() });
        var rows = new List<ElementId>();
        var r = HubRun.Action(doc, "grid.anglecheck").RunOn(doc, new[] { a, skew, again, twin, bent }, rows);
        Assert.Equal("5 grids with issues of 5 - checked in the grid\n→ A: same line as C, duplicate name\n→ B: off by 1.15°\n→ C: same line as A\n→ a: duplicate name\n→ E: curved", r);
        Assert.Equal("All 1 grid orthogonal, no duplicates", HubRun.Action(doc, "grid.anglecheck").RunOn(doc, new[] { a }));
    }

    [Fact]
    public void Rename_levels_by_pattern_swaps_names_through_temporary_ones()
    {
        var doc = new Document();
        // Numbering follows elevation, so the two names swap, and each target name is already
        // taken when the rename starts.
        var low = doc.Level("L02", 0); var high = doc.Level("L01", 3.5);
        var a = HubRun.Action(doc, "level.namepattern").Set(("pattern", "L{n:00} +{Elev}"));
        Assert.Equal("Renames 2 levels\n→ L02 → L01 +0\n→ L01 → L02 +3.5", a.RunOn(doc, new[] { low, high }, preview: true));
        Assert.Equal("Renamed 2 levels", HubRun.Action(doc, "level.namepattern").Set(("pattern", "L{n:00}")).RunOn(doc, new[] { low, high }));
        Assert.Equal(("L01", "L02"), (low.Name, high.Name));
        Assert.Equal("All 2 levels already carry these names", HubRun.Action(doc, "level.namepattern").Set(("pattern", "L{n:00}")).RunOn(doc, new[] { low, high }));
    }

    [Fact]
    public void Storey_flags_follow_the_rule_and_clear_the_others()
    {
        var doc = new Document();
        var l1 = Storey(doc, "L1", 0, story: 1); var roof = Storey(doc, "Roof", 30); var l2 = Storey(doc, "L2", 10);
        // The text "roof" matches "Roof", so Roof gains the flag and L1 loses it. L2 is already 0
        // and is skipped, and Roof's structural flag stays 0.
        var r = HubRun.Action(doc, "level.storeyflag").Set(("rule", "Name contains"), ("text", "roof")).RunOn(doc, new[] { l1, roof, l2 });
        Assert.Equal("Set flags on 2 levels, 1 skipped (already right)", r);
        Assert.Equal((0, 1), (l1.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY).AsInteger(), roof.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY).AsInteger()));
        Assert.Equal(0, roof.get_Parameter(BuiltInParameter.LEVEL_IS_STRUCTURAL).AsInteger());
        Assert.Equal("Enter the text for the rule", HubRun.Action(doc, "level.storeyflag").Set(("rule", "Name starts with")).RunOn(doc, new[] { l1 }));
    }

    [Fact]
    public void Propagate_copies_view_extents_to_the_named_parallel_views()
    {
        var doc = new Document();
        var p1 = doc.View("Level 1"); var p2 = doc.View("Level 2"); var roof = doc.View("Roof"); doc.ActiveView = p1;
        var g = Grid(doc, "A", 0, 0, 0, 30); var hidden = Grid(doc, "B", 9, 0, 9, 30);
        var shorter = Line.CreateBound(new XYZ(0, 5, 0), new XYZ(0, 20, 0));
        // In p1, grid A is made view-specific at both ends and shortened to y 5–20, a length of
        // 15, and grid B is hidden.
        doc.Edit(() => { g.SetDatumExtentType(DatumEnds.End0, p1, DatumExtentType.ViewSpecific); g.SetDatumExtentType(DatumEnds.End1, p1, DatumExtentType.ViewSpecific); g.SetCurveInView(DatumExtentType.ViewSpecific, p1, shorter); p1.HideElements(new[] { hidden.Id }); });
        // "level" matches "Level 1" and "Level 2". With p1 as the active source, only p2 receives
        // the 15-long copy and Roof keeps 30; B is skipped as not in the active view.
        var r = HubRun.Action(doc, "grid.propagate").Set(("which", "Views whose name contains"), ("text", "level")).RunOn(doc, new[] { g, hidden });
        Assert.Equal("Propagated 1 datum to 1 view placement, 1 skipped (not in the active view)", r);
        Assert.Equal(15, g.GetCurvesInView(DatumExtentType.ViewSpecific, p2).Single().Length, 9);
        Assert.Equal(30, g.GetCurvesInView(DatumExtentType.ViewSpecific, roof).Single().Length, 9);
        Assert.Equal("Enter the text the view names contain", HubRun.Action(doc, "grid.propagate").Set(("which", "Views whose name contains")).RunOn(doc, new[] { g }));
    }

    [Fact]
    public void Round_level_elevations_to_the_step_or_only_check()
    {
        var doc = new Document();
        var a = doc.Level("A", 0); var b = doc.Level("B", 12.4); var c = doc.Level("C", 12.5);
        var rows = new List<ElementId>();
        // Check mode with the default step reports 12.4 and 12.5 as 10, since that is nearer than
        // 20. It ticks both rows and changes nothing.
        Assert.Equal("2 levels off the step - checked in the grid, 1 skipped (already round)\n→ B · 12.4' → 10'\n→ C · 12.5' → 10'",
            HubRun.Action(doc, "level.elevcheck").Set(("check", true)).RunOn(doc, new[] { a, b, c }, rows));
        Assert.Equal((12.4, 2), (b.Elevation, rows.Count));
        Assert.Equal("Rounded 2 levels, 1 skipped (already round)", HubRun.Action(doc, "level.elevcheck").RunOn(doc, new[] { a, b, c }));
        Assert.Equal((10.0, 10.0), (b.Elevation, c.Elevation));
    }
}
