/*
 * Runs the structural actions on a small model with levels L1, L2 and L3 at heights 0, 10 and 20
 * feet. Each test checks both the summary text and what was written to each element. Helpers build
 * grids, columns and beams with the location, bounding box, level and offset parameters the
 * actions read. Most tests call Go with optional named inputs; tests that need the flagged element
 * ids call HubRun.Action and RunOn with a rows list that collects them.
 */
using Autodesk.Revit.DB;
using Xunit;
using static ParapetHub.Tests.WallActionTests;

namespace ParapetHub.Tests;

public class StructureActionTests
{
    static XYZ P(double x, double y, double z = 0) => new(x, y, z);
    Document doc = new();
    Level l1, l2, l3;

    public StructureActionTests() { l1 = doc.Level("L1", 0); l2 = doc.Level("L2", 10); l3 = doc.Level("L3", 20); }

    /// <summary>
    /// Grids A and B run along y at x 0 and 20, and grids 1 and 2 run along x at y 0 and 20. They
    /// cross at A1 (0,0), B1 (20,0), A2 (0,20) and B2 (20,20).
    /// </summary>
    void Grids()
    {
        foreach (var (n, a, b) in new[] { ("A", P(0, -10), P(0, 50)), ("B", P(20, -10), P(20, 50)), ("1", P(-10, 0), P(50, 0)), ("2", P(-10, 20), P(50, 20)) })
            doc.Add(new Grid(doc) { Name = n, Curve = Line.CreateBound(a, b) });
    }

    /// <summary>
    /// The one-foot-square box rises from the base level to the top level, or to topZ when top is
    /// null. A null top stores an invalid Top Level id, which the tests below use for columns with
    /// an open top.
    /// </summary>
    Element Column(XYZ at, Level bottom, Level top, string type = "C 300x300", double topZ = double.NaN)
    {
        var c = doc.Instance(BuiltInCategory.OST_StructuralColumns, "Column", type);
        c.Location = new LocationPoint(P(at.X, at.Y, bottom.Elevation)); c.LevelId = bottom.Id;
        c.BoundingBox = new BoundingBoxXYZ(P(at.X - 0.5, at.Y - 0.5, bottom.Elevation), P(at.X + 0.5, at.Y + 0.5, double.IsNaN(topZ) ? top.Elevation : topZ));
        return c.With("Base Level", bottom.Id, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM).With("Top Level", top?.Id ?? ElementId.InvalidElementId, BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)
                .With("Top Offset", 0.0, BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
    }

    /// <summary>
    /// Offsets are each end's height above the reference level. Ends at 10 and 12 give 10 and 12 on
    /// L1, and 0 and 2 on L2.
    /// </summary>
    Element Beam(XYZ a, XYZ b, Level reference, string type = "UB 305")
    {
        var e = doc.Instance(BuiltInCategory.OST_StructuralFraming, "Beam", type);
        e.Location = new LocationCurve(Line.CreateBound(a, b)); e.LevelId = reference.Id;
        return e.With("Reference Level", reference.Id, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)
                .With("Start Offset", a.Z - reference.Elevation, BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION).With("End Offset", b.Z - reference.Elevation, BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION);
    }

    [Fact]
    public void Column_marks_by_grid_number_duplicates_and_skip_marks_used_elsewhere()
    {
        Grids();
        // This column is not a target, but its mark is taken, so a1, which also maps to A1 on L1,
        // has to add a suffix.
        var used = Column(P(0, 0), l2, l3); used.LookupParameter("Mark").Init("C-A1-L1");
        var a1 = Column(P(0.3, 0.2), l1, l2); var b2 = Column(P(20, 20), l1, l2); var b2b = Column(P(20.5, 20), l1, l2); var far = Column(P(100, 100), l1, l2);
        // a1 at (0.3, 0.2) snaps to A1, taking -2. b2 and b2b both snap to B2, so the second also
        // gets -2. far at (100, 100) has no grid close enough and is skipped.
        Assert.Equal("Wrote 3 marks, 1 skipped (no grid within the distance)", Go(doc, "col.marksbygrid", new[] { a1, b2, b2b, far }));
        Assert.Equal(new[] { "C-A1-L1-2", "C-B2-L1", "C-B2-L1-2" }, new[] { a1, b2, b2b }.Select(c => c.LookupParameter("Mark").AsString()));
        // As a preview on a1, which already holds its mark, there is nothing to change and the
        // summary says so.
        Assert.StartsWith("Nothing to write", HubRun.Action(doc, "col.marksbygrid").RunOn(doc, new[] { a1 }, preview: true));
        Assert.Equal("The model has no straight grids", Go(new Document(), "col.marksbygrid", new[] { Column(P(0, 0), l1, l2) }));
    }

    [Fact]
    public void Framing_marks_name_the_grids_at_both_ends()
    {
        Grids();
        var b = Beam(P(0, 0, 10), P(20, 0, 10), l2);
        // The beam runs from (0,0) to (20,0) on L2, so its start is on A1 and its end on B1. The
        // {n:2} placeholder pads the counter to two digits, giving B-A1/B1-L2-01.
        Assert.Equal("Wrote 1 mark", Go(doc, "beam.marksbygrid", new[] { b }, ("pattern", "B-{Start}/{End}-{Level}-{n:2}")));
        Assert.Equal("B-A1/B1-L2-01", b.LookupParameter("Mark").AsString());
    }

    [Fact]
    public void Splice_levels_note_the_top_level_and_check_columns_between_or_through_levels()
    {
        // ok runs from L1 to L2, through spans L1 to L3 and passes L2, and between stops at 15
        // with no top level, 5 feet above L2.
        var ok = Column(P(0, 0), l1, l2); var through = Column(P(5, 0), l1, l3); var between = Column(P(9, 0), l1, null, topZ: 15);
        var rows = new List<ElementId>();
        // tol sets how close a top must be to a level; rows receives the ids of the flagged
        // columns.
        var r = HubRun.Action(doc, "col.splicelevels").Set(("tol", 0.1)).RunOn(doc, new[] { ok, through, between }, rows);
        Assert.StartsWith("Wrote 2 splice notes; 2 checked in the grid\n", r);
        Assert.Contains("passes 1 level before L3", r); Assert.Contains("top 5' above L2", r);
        // Notes name the top level. between has no top level, so only two notes are written, while
        // through and between are both flagged.
        Assert.Equal(("Splice at L2", "Splice at L3"), (ok.LookupParameter("Comments").AsString(), through.LookupParameter("Comments").AsString()));
        Assert.Equal(new[] { through.Id, between.Id }, rows);
    }

    [Fact]
    public void Reference_level_check_moves_framing_and_keeps_its_height()
    {
        // wrong sits at heights 10 and 12 but is referenced to L1 at 0. right sits on L2 with both
        // ends at 10.
        var wrong = Beam(P(0, 0, 10), P(10, 0, 12), l1); var right = Beam(P(0, 5, 10), P(10, 5, 10), l2);
        Assert.StartsWith("1 of 2 beams on the wrong reference level", Go(doc, "struct.reflevelcheck", new[] { wrong, right }));
        // When asked to correct, the action moves wrong to L2 and sets its offsets to 0 and 2, so
        // the ends stay at 10 and 12. right already matches and counts as skipped.
        Assert.Equal("Moved 1 beam to the right reference level, 1 skipped (consistent)", Go(doc, "struct.reflevelcheck", new[] { wrong, right }, ("fix", true)));
        Assert.Equal((l2.Id, 0.0, 2.0), (wrong.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM).AsElementId(),
            wrong.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION).AsDouble(), wrong.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION).AsDouble()));
    }

    [Fact]
    public void Column_top_goes_to_the_level_above_the_base()
    {
        // open has no top level and stops at 8, done already tops at L2, high tops at L3 (a level,
        // but not the next one), and last sits on L3 with nothing above it. Only open changes, and
        // its top goes to L2.
        var open = Column(P(0, 0), l1, null, topZ: 8); var done = Column(P(5, 0), l1, l2); var high = Column(P(9, 0), l1, l3); var last = Column(P(9, 9), l3, l3);
        Assert.Equal("Updated 1 column, 1 skipped (already right), 1 skipped (top already on a level), 1 skipped (no level above the base)", Go(doc, "col.toptolevel", new[] { open, done, high, last }));
        Assert.Equal(l2.Id, open.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM).AsElementId());
    }

    [Fact]
    public void Section_size_comes_from_type_parameters_or_the_type_name()
    {
        // Sizes are written in millimetres. b and h are stored in feet as 300/304.8 and 600/304.8,
        // which convert back to 300 and 600.
        doc.LengthUnit = UnitTypeId.Millimeters;
        var byParams = Column(P(0, 0), l1, l2, "Rect"); doc.GetElement(byParams.GetTypeId()).With("b", 300 / 304.8).With("h", 600 / 304.8);
        // byName has no size parameters, so 203x203 comes from its type name and the trailing 46
        // is left out. Odd gives no size at all and is skipped.
        var byName = Beam(P(0, 0, 10), P(10, 0, 10), l2, "UC 203x203x46"); var none = Beam(P(0, 5, 10), P(10, 5, 10), l2, "Odd");
        // {b} and {h} come from the size and {Family} from the family name; the result is written
        // to Comments.
        Assert.Equal("Wrote 2 values, 1 skipped (no size found)", Go(doc, "beam.sizeinmark", new[] { byParams, byName, none }, ("pattern", "{b}x{h} {Family}")));
        Assert.Equal(("300x600 Column", "203x203 Beam"), (byParams.LookupParameter("Comments").AsString(), byName.LookupParameter("Comments").AsString()));
    }

    [Fact]
    public void Material_check_flags_wrong_or_missing_materials_and_needs_a_rule()
    {
        var steel = doc.Add(new Material(doc) { Name = "Steel S355" }); var conc = doc.Add(new Material(doc) { Name = "Concrete C30" });
        var uc = Column(P(0, 0), l1, l2, "UC 203"); doc.GetElement(uc.GetTypeId()).With("Structural Material", steel.Id, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
        var ub = Beam(P(0, 0, 10), P(10, 0, 10), l2); ub.With("Structural Material", conc.Id, BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
        var bare = Beam(P(0, 5, 10), P(10, 5, 10), l2, "UB 406"); var other = Beam(P(0, 9, 10), P(10, 9, 10), l2, "Timber");
        var rows = new List<ElementId>();
        // uc gets steel through its type, ub gets concrete on the instance, bare has no material,
        // and Timber matches no rule. No rules input is set, so the action's own rules apply: ub
        // and bare are flagged, uc passes and Timber is skipped.
        var r = HubRun.Action(doc, "struct.materialcheck").RunOn(doc, new[] { uc, ub, bare, other }, rows);
        Assert.StartsWith("2 of 4 elements with the wrong material, checked in the grid, 1 skipped (no matching rule)\n", r);
        Assert.Equal(new[] { ub.Id, bare.Id }, rows);
        // A rules value without the → separator yields no rule, so the action refuses to run.
        Assert.Equal("Type at least one rule: type → material", Go(doc, "struct.materialcheck", new[] { uc }, ("rules", "no separator")));
    }

    [Fact]
    public void Foundation_check_flags_tops_off_the_level_and_footings_without_a_column()
    {
        // Each footing is a four-foot square on L1, with its location point and box top at the
        // given height.
        Element Footing(double x, double top)
        {
            var f = doc.Instance(BuiltInCategory.OST_StructuralFoundation, "Footing", "F");
            f.LevelId = l1.Id; f.Location = new LocationPoint(P(x, 0, top)); f.BoundingBox = new BoundingBoxXYZ(P(x - 2, -2, top - 2), P(x + 2, 2, top));
            return f;
        }
        // good tops out at L1, with the column at (0,0) standing on it; low, 30 feet away, tops at
        // -1 and has no column.
        var good = Footing(0, 0); var low = Footing(30, -1); Column(P(0, 0), l1, l2);
        // The flagged line lists both faults of low: 1 foot below L1, and no column on it.
        Assert.StartsWith("1 of 2 foundations flagged, checked in the grid\n→ " + low.Id + " F · top 1' below L1, no column on it", Go(doc, "found.levelcheck", new[] { good, low }, ("tol", 0.1)));
        Assert.Equal("All 1 foundation at their level with a column.", Go(doc, "found.levelcheck", new[] { good }, ("tol", 0.1)));
    }

    [Fact]
    public void Cantilever_finds_beams_with_free_ends()
    {
        // Columns at (0,0) and (20,0) rise to L2's height at 10, where the beams sit; beam ends
        // within tol of them count as held.
        Column(P(0, 0), l1, l2); Column(P(20, 0), l1, l2);
        var held = Beam(P(0, 0, 10), P(20, 0, 10), l2); var cant = Beam(P(0, 0, 10), P(0, 8, 10), l2); var floating = Beam(P(50, 50, 10), P(60, 50, 10), l2);
        // onWall starts on the column at (20,0) and ends on a wall crossing x = 30 from y -5 to 5,
        // so both of its ends are held.
        var onWall = Beam(P(20, 0, 10), P(30, 0, 10), l2); doc.Wall(doc.WallType("W"), l1, P(30, -5), P(30, 5), 10);
        // held rests on both columns. cant rests only at (0,0), so its end at (0,8) is free.
        // floating touches nothing at either end.
        var r = Go(doc, "beam.cantilever", new[] { held, cant, floating, onWall }, ("tol", 0.5));
        Assert.StartsWith("1 cantilever, 1 floating beam of 4 beams, checked in the grid", r);
        Assert.Contains(cant.Id + " UB 305 · free end", r);
    }
}
