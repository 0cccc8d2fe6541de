/*
 * Builds a pinned two-by-two curtain wall fixture and runs the curtain wall actions on it: type
 * swaps by panel size, position or mullion direction, unpinning, grid and area reports, panel
 * marks, and size or empty-panel checks. Each test makes a new Facade, so earlier changes do not
 * carry over. Each one asserts both the summary text and the types, marks and pins left on the
 * panels and mullions.
 */
using Autodesk.Revit.DB;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;
using P = Autodesk.Revit.DB.BuiltInParameter;

namespace ParapetHub.Tests;

public class CurtainWallActionTests
{
    /// <summary>A 10 × 8 curtain wall along X, 2 columns × 2 rows of Glazed panels (5 × 4), grid lines at x 2.5, 5, 7.5
    /// and z 4, mullions at x 0, 5, 10 and z 0, 8, all pinned.</summary>
    sealed class Facade
    {
        public readonly Document Doc = new();
        public readonly Wall Wall;
        /// <summary>
        /// Panels are listed bottom row first, left to right: [0] bottom-left, [1] bottom-right,
        /// [2] top-left, [3] top-right.
        /// </summary>
        public readonly List<Element> Panels = new();
        /// <summary>
        /// Mullions are listed vertical at x 0, 5 and 10 first, then horizontal at z 0 and 8.
        /// </summary>
        public readonly List<Mullion> Mullions = new();
        public readonly ElementType Glazed, Spandrel, Empty;
        public readonly FamilySymbol Round, Square;

        public Facade()
        {
            var d = Doc;
            Glazed = d.Type<ElementType>(OST_CurtainWallPanels, "System Panel", "Glazed");
            Spandrel = d.Type<ElementType>(OST_CurtainWallPanels, "System Panel", "Spandrel");
            Empty = d.Type<ElementType>(OST_CurtainWallPanels, "System Panel", "Empty");
            Round = d.Type<FamilySymbol>(OST_CurtainWallMullions, "Circular Mullion", "50");
            Square = d.Type<FamilySymbol>(OST_CurtainWallMullions, "Rectangular Mullion", "50 x 150");
            Wall = d.Put<Wall>(OST_Walls, "CW").Box(0, 0, 10, 0, 0, 8).With("Mark", "W1", P.ALL_MODEL_MARK);
            Wall.Location = new LocationCurve(Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)));
            var g = Wall.CurtainGrid = new CurtainGrid();
            foreach (var z in new[] { 0.0, 4 })
                foreach (var x in new[] { 0.0, 5 })
                {
                    var p = d.Put<Element>(OST_CurtainWallPanels).Typed(Glazed).Box(x, 0, x + 5, 0, z, z + 4).With("Mark", "");
                    Panels.Add(p); g.PanelIds.Add(p.Id);
                }
            foreach (var x in new[] { 2.5, 5, 7.5 }) g.VGridLineIds.Add(d.Put<CurtainGridLine>(OST_CurtainWallMullions).Id);
            // The vertical lines are fetched with OfType before the horizontal line is put, so the
            // list holds just those three; each then gets a vertical curve at x = 2.5 × (i + 1).
            var lines = d.Elements.OfType<CurtainGridLine>().ToList();
            for (int i = 0; i < 3; i++) lines[i].FullCurve = Line.CreateBound(new XYZ(2.5 * (i + 1), 0, 0), new XYZ(2.5 * (i + 1), 0, 8));
            var h = d.Put<CurtainGridLine>(OST_CurtainWallMullions); h.FullCurve = Line.CreateBound(new XYZ(0, 0, 4), new XYZ(10, 0, 4)); g.UGridLineIds.Add(h.Id);
            void M(XYZ a, XYZ b) { var m = d.Put<Mullion>(OST_CurtainWallMullions).Typed(Round); m.Location = new LocationCurve(Line.CreateBound(a, b)); Mullions.Add(m); g.MullionIds.Add(m.Id); }
            foreach (var x in new[] { 0.0, 5, 10 }) M(new XYZ(x, 0, 0), new XYZ(x, 0, 8));
            foreach (var z in new[] { 0.0, 8 }) M(new XYZ(0, 0, z), new XYZ(10, 0, z));
            // All nine members are pinned inside one Edit, so tests can check that actions skip or
            // unpin pinned members.
            d.Edit(() => { foreach (var e in Panels.Concat(Mullions)) e.Pinned = true; });
        }
    }

    [Fact]
    public void Panel_type_by_size_swaps_by_the_first_matching_range()
    {
        var f = new Facade(); var d = f.Doc;
        var odd = d.Put<Element>(OST_CurtainWallPanels).Typed(f.Glazed).With("w", 2.0, P.CURTAIN_WALL_PANELS_WIDTH).With("h", 4.0, P.CURTAIN_WALL_PANELS_HEIGHT);
        var targets = new Element[] { f.Wall, odd, d.Put<Element>(OST_CurtainWallPanels) };
        // Lines starting with # are ignored. odd (2 × 4) falls in the first range, and the 5 × 4
        // facade panels fall in the second, whose type is named as family : type.
        const string rules = "# narrow\n0-3 × * -> Spandrel\n5 x 4 -> System Panel : Empty";
        Assert.StartsWith("Changes 5 panels, 1 skipped (no size)\n→ " + f.Panels[0].Id + " · Glazed → Empty", d.Peek("cw.panelbysize", targets, ("rules", rules)));
        // With unpin false the four pinned panels are skipped, and odd's width of 2 misses the 5-6
        // range.
        Assert.Equal("Changed 0 panels, 4 skipped (pinned - tick the box), 1 skipped (no matching rule)", d.Do("cw.panelbysize", new[] { f.Wall, odd }, ("rules", "5-6 × * -> Empty"), ("unpin", false)));
        Assert.Equal("Changed 5 panels, 1 skipped (no size)", d.Do("cw.panelbysize", targets, ("rules", rules)));
        Assert.Equal(f.Spandrel.Id, odd.GetTypeId());
        // The default run unpins the panels it retypes, so they end up Empty and unpinned.
        Assert.All(f.Panels, p => Assert.Equal((f.Empty.Id, false), (p.GetTypeId(), p.Pinned)));
        Assert.Equal("Bad rule 'wide': use width-range × height-range, e.g. 0-600 × *", d.Do("cw.panelbysize", targets, ("rules", "wide -> Empty")));
        Assert.Equal("Type at least one rule: width × height → type", d.Do("cw.panelbysize", targets, ("rules", "# none")));
        // = and x are accepted in place of -> and ×; a type name that is not in the model skips
        // each matched panel.
        Assert.Equal("Changed 0 panels, 5 skipped (type 'Gold' not found), 1 skipped (no size)", d.Do("cw.panelbysize", targets, ("rules", "* x * = Gold")));
    }

    [Fact]
    public void Panel_type_by_position_tags_rows_columns_and_edges()
    {
        var f = new Facade(); var d = f.Doc;
        // top right matches only Panels[3] and bottom matches Panels[0] and [1]; Panels[2],
        // top-left, matches nothing.
        var r = d.Do("cw.panelbyposition", new[] { f.Wall }, ("rules", "top right -> Spandrel\nbottom → Empty"));
        Assert.Equal("Changed 3 panels, 1 skipped (no matching rule)", r);
        Assert.Equal(new[] { f.Empty.Id, f.Empty.Id, f.Glazed.Id, f.Spandrel.Id }, f.Panels.Select(p => p.GetTypeId()));
    }

    [Fact]
    public void Mullion_type_by_direction_tags_borders_and_ends()
    {
        var f = new Facade(); var d = f.Doc;
        // vertical border hits the mullions at x 0 and 10, and horizontal top hits the one at z 8;
        // a bare type name works as well as family : type.
        Assert.Equal("Changed 3 mullions, 2 skipped (no matching rule)", d.Do("cw.mullionbydirection", new[] { f.Wall }, ("rules", "vertical border -> Rectangular Mullion : 50 x 150\nhorizontal top = 50 x 150")));
        Assert.Equal(new[] { f.Square.Id, f.Round.Id, f.Square.Id, f.Round.Id, f.Square.Id }, f.Mullions.Select(m => m.GetTypeId()));
    }

    [Fact]
    public void Unpin_all_unpins_the_members_of_the_walls()
    {
        var f = new Facade(); var d = f.Doc;
        var basic = d.Put<Wall>(OST_Walls);
        // 9 = 4 panels + 5 mullions; the plain wall has no curtain grid.
        Assert.StartsWith("Unpins 9 elements of 9, 1 skipped (not curtain)", d.Peek("cw.unpinall", new[] { f.Wall, basic }));
        Assert.Equal("Unpinned 9 elements, 1 skipped (not curtain)", d.Do("cw.unpinall", new[] { f.Wall, basic }));
        Assert.DoesNotContain(f.Panels.Concat(f.Mullions), e => e.Pinned);
        Assert.Equal("Unpinned 0 elements, 4 skipped (not pinned)", d.Do("cw.unpinall", f.Panels));
    }

    [Fact]
    public void Grid_report_collapses_equal_spacings()
    {
        var f = new Facade(); var d = f.Doc;
        // Lines at 2.5, 5 and 7.5 leave two gaps of 2.5, collapsed into "2.5' ×2"; the gaps to the
        // wall edges do not count.
        Assert.Equal("1 curtain wall, 1 skipped (not curtain)\n→ " + f.Wall.Id + " CW · 3 vertical lines @ 2.5' ×2; 1 horizontal line ", d.Do("cw.gridreport", new[] { f.Wall, d.Put<Wall>(OST_Walls) }));
    }

    [Fact]
    public void Mark_panels_writes_wall_row_and_column()
    {
        var f = new Facade(); var d = f.Doc;
        Assert.StartsWith("Writes 4 marks\n→ " + f.Panels[0].Id + " · (empty) → W1-01-01", d.Peek("cw.markpanels", new[] { f.Wall }));
        // {Row} is unpadded and {Col:02} is padded to two digits, so row 1, column 1 gives 101;
        // rows count from the bottom, as Panels[2] gets 201.
        Assert.Equal("Wrote 4 marks", d.Do("cw.markpanels", new[] { f.Wall }, ("pattern", "{Wall}/{Row}{Col:02}/{Type}")));
        Assert.Equal(new[] { "W1/101/Glazed", "W1/102/Glazed", "W1/201/Glazed", "W1/202/Glazed" }, f.Panels.Select(p => p.LookupParameter("Mark").AsString()));
        Assert.Equal("Wrote 0 marks, 4 skipped (already right), 1 skipped (not in a curtain wall)", d.Do("cw.markpanels", new Element[] { f.Wall, d.Put<Element>(OST_CurtainWallPanels) }, ("pattern", "{Wall}/{Row}{Col:02}/{Type}")));
    }

    [Fact]
    public void Panel_size_check_flags_panels_or_their_walls()
    {
        var f = new Facade(); var d = f.Doc;
        var rows = new List<ElementId>();
        // Every 5' panel exceeds wmax 4.5; with the wall as the target, the wall rather than its
        // panels goes into the rows.
        var r = HubRun.RunOn(HubRun.Action(d, "cw.panelsizecheck").Set(("wmax", 4.5), ("hmin", 1)), d, new[] { f.Wall }, rows);
        Assert.StartsWith("4 of 4 panels outside the range, checked in the grid\n→ " + f.Panels[0].Id + " · width 5' > 4.5'", r);
        Assert.Equal(new[] { f.Wall.Id }, rows);
        Assert.Equal("All 4 panels within the range.", d.Do("cw.panelsizecheck", f.Panels));
    }

    [Fact]
    public void Empty_panels_are_found_per_wall()
    {
        var f = new Facade(); var d = f.Doc;
        Assert.Equal("No empty panels among 4 panels.", d.Do("cw.emptypanels", new[] { f.Wall }));
        d.Edit(() => f.Panels[1].ChangeTypeId(f.Empty.Id));
        var rows = new List<ElementId>();
        // Targeting the panels directly puts the empty panel itself into the rows, while the
        // summary still groups by wall.
        Assert.Equal("1 empty panel in 1 wall, checked in the grid\n→ " + f.Wall.Id + " CW · 1 empty panel", HubRun.RunOn(HubRun.Action(d, "cw.emptypanels"), d, f.Panels, rows));
        Assert.Equal(new[] { f.Panels[1].Id }, rows);
    }

    [Fact]
    public void Panel_area_by_type_uses_host_area_or_size()
    {
        var f = new Facade(); var d = f.Doc;
        f.Panels[0].With("a", 30.0, P.HOST_AREA_COMPUTED);
        // Panels[0] uses its computed area of 30 instead of 5 × 4 = 20, so the total is 30 + 3 ×
        // 20 = 90 SF.
        Assert.Equal("4 panels, 90 SF in 1 group\n→ Glazed · ×4 · 90 SF", d.Do("cw.areabytype", new[] { f.Wall }));
        Assert.Equal("4 panels, 90 SF in 1 group\n→ " + f.Wall.Id + " CW · Glazed · ×4 · 90 SF", d.Do("cw.areabytype", new[] { f.Wall }, ("perwall", true)));
    }

    [Fact]
    public void Metric_rules_are_read_in_millimetres_and_invalid_targets_fail()
    {
        var f = new Facade(); var d = f.Doc;
        d.LengthUnit = UnitTypeId.Millimeters;
        d.Type<WallType>(OST_Walls, "Basic Wall", "Generic");
        // Row 1 is the bottom row, so the two lower panels become Spandrel.
        Assert.Equal("Changed 2 panels, 2 skipped (no matching rule)", d.Do("cw.panelbyposition", new[] { f.Wall }, ("rules", "row 1 -> Spandrel")));
        // 5' = 1524 mm and 4' = 1219.2 mm both fit the ranges; the two bottom panels are already
        // Spandrel from the line before.
        Assert.Equal("Changed 2 panels, 2 skipped (already right)", d.Do("cw.panelbysize", new[] { f.Wall }, ("rules", "1500-1600 x 1200-1220 -> Spandrel")));
        // A wall type is not valid for panels; the first three failures are listed and the rest
        // counted as +1.
        Assert.Equal("Changed 0 panels, 4 failed (" + f.Panels[0].Id + ": type not valid; " + f.Panels[1].Id + ": type not valid; " + f.Panels[2].Id + ": type not valid +1)",
            d.Do("cw.panelbysize", new[] { f.Wall }, ("rules", "* x * -> Basic Wall : Generic")));
        Assert.StartsWith("4 of 4 panels outside the range, checked in the grid\n→ " + f.Panels[0].Id + " · width 1524 mm > 1500 mm", d.Do("cw.panelsizecheck", new[] { f.Wall }, ("wmax", 1500)));
    }
}
