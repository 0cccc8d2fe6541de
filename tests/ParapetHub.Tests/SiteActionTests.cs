/*
 * Checks the site actions for parking, planting and masses on a Document whose constructor adds L1
 * at elevation 0 and L2 at 10. xUnit builds a fresh class instance for every test, so each test
 * starts with its own doc and levels. Bay and Tree place parking and planting instances at x, y on
 * a level. The tests then read each action's summary, the rows it checks in the grid, and the
 * values it writes.
 */
using Autodesk.Revit.DB;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;

namespace ParapetHub.Tests;

public class SiteActionTests
{
    readonly Document doc = new();
    readonly Level l1, l2;

    public SiteActionTests()
    {
        l1 = doc.Level("L1", 0);
        l2 = doc.Level("L2", 10);
    }

    /// <summary>
    /// Each bay starts with an empty Number for the marking action to fill.
    /// </summary>
    FamilyInstance Bay(double x, double y, string type = "Standard") => doc.Fi(OST_Parking, "Parking", type, x, y, l1).With("Number", "");
    FamilyInstance Tree(double x, double y = 0, string family = "Tree", string type = "Oak", Level lvl = null) => doc.Fi(OST_Planting, family, type, x, y, lvl ?? l1);

    [Fact]
    public void Number_parking_row_by_row_from_the_top_band()
    {
        // a sits at y 0, and b and c sit at y 20, with c left of b.
        var (a, b, c) = (Bay(0, 0), Bay(10, 20), Bay(0, 20));
        var act = HubRun.Action(doc, "site.parkingmark");
        Assert.StartsWith("Writes 3 numbers in 2 rows\n→ ", act.RunOn(doc, [a, b, c], preview: true));
        Assert.Equal("Wrote 3 numbers", act.RunOn(doc, [a, b, c]));
        // Numbering starts with the higher row, left to right, then moves down: c is P001, b is
        // P002, a is P003.
        Assert.Equal(["P001", "P002", "P003"], new[] { c, b, a }.Select(e => e.Str("Number")));
    }

    [Fact]
    public void Parking_report_counts_types_levels_and_the_accessible_share()
    {
        var acc = Bay(0, 0, "Accessible Van");
        var rows = new List<ElementId>();
        // One accessible bay out of three gives 33.3%. With checkacc on, only that bay's id lands
        // in rows.
        var r = HubRun.Action(doc, "site.parkingreport").Set(("checkacc", true)).RunOn(doc, [Bay(1, 0), Bay(2, 0), acc], rows);
        Assert.Equal("3 spaces · 1 accessible (33.3%) · 2 types on 1 level, accessible rows checked in the grid\n→ Parking : Standard: 2\n→ Parking : Accessible Van: 1\n→ L1: 3", r);
        Assert.Equal([acc.Id], rows);
    }

    [Fact]
    public void Elevation_by_type_table_sets_the_offset_the_line_gives()
    {
        // Places a planting instance of the given family and sets its level offset.
        FamilyInstance T(string family, double off) => Tree(0, 0, family).With("Offset", off, BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM);
        var oak = T("Tree", 1);
        // "Tree* = 0" moves oak from 1 to 0. The shrub is already at 0.5, and Rock matches no
        // line.
        var r = HubRun.Action(doc, "site.elevationtable").Set(("table", "Tree* = 0\nShrub* = 0.5")).RunOn(doc, [oak, T("Shrub", 0.5), T("Rock", 1)]);
        Assert.Equal("Moved 1 element, 1 skipped (already right), 1 skipped (no matching line)", r);
        Assert.Equal(0, oak.Dbl(BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM));
    }

    [Fact]
    public void Type_by_value_table_swaps_to_the_type_named_for_the_parameter_value()
    {
        var quercus = doc.Sym(OST_Planting, "Tree", "Quercus 6m");
        // Places a tree and stores code in its Comments, which is the value looked up in the
        // table.
        FamilyInstance C(string code) { var t = Tree(0); t.LookupParameter("Comments").Init(code); return t; }
        var oak = C("OAK");
        // OAK maps to an existing type. The empty code is skipped as empty, and PINE has no line.
        var r = HubRun.Action(doc, "site.typebytable").Set(("table", "OAK = Quercus 6m\nACER = Acer 4m")).RunOn(doc, [oak, C(""), C("PINE")]);
        Assert.Equal("Changed 1 type, 1 skipped (parameter empty), 1 skipped (value not in the table)", r);
        Assert.Equal(quercus.Id, oak.GetTypeId());
    }

    [Fact]
    public void Counts_per_type_groups_by_category()
    {
        var r = HubRun.Action(doc, "site.countreport").RunOn(doc, [Tree(0), Tree(1), Bay(0, 0)]);
        // Rows group by category and then family : type, with the two trees listed before the
        // single bay.
        Assert.Equal("3 elements in 2 groups\n→ Planting · Tree : Oak: 2\n→ Parking · Parking : Standard: 1", r);
    }

    [Fact]
    public void Mass_report_totals_volume_and_footprint_of_the_masses()
    {
        // A solid mass gets a 10 by 10 by 10 box as geometry and bounding box; the other has no
        // geometry.
        Element Mass(double x, bool solid)
        {
            var m = doc.Instance(OST_Mass, "Mass", "Block");
            if (solid) { m.Geometry = new GeometryElement(Solid.Box(new XYZ(x, 0, 0), new XYZ(x + 10, 10, 10))); m.BoundingBox = new BoundingBoxXYZ(new XYZ(x, 0, 0), new XYZ(x + 10, 10, 10)); }
            return m;
        }
        var (a, b) = (Mass(0, true), Mass(20, true));
        var r = HubRun.Action(doc, "site.massreport").RunOn(doc, [a, b, Mass(40, false)]);
        // Each box is 1000 ft³ with a 100 SF footprint and 10' height, so the two give 2000 and
        // 200. The mass with no geometry is skipped.
        Assert.Equal($"2 masses · 2000 ft³ · 200 SF of footprint, 1 skipped (no geometry)\n→ {a.Id} Block · 1000 ft³ · 100 SF footprint · 10' high\n→ {b.Id} Block · 1000 ft³ · 100 SF footprint · 10' high", r);
    }

    [Fact]
    public void Check_required_data_counts_empty_parameters()
    {
        var full = Tree(0);
        full.LookupParameter("Mark").Init("T1"); full.LookupParameter("Comments").Init("oak");
        var r = HubRun.Action(doc, "site.checkdata").RunOn(doc, [full, Tree(1)]);
        // The second tree has both Mark and Comments empty. Each empty parameter gets its own line
        // and counts one element.
        Assert.Equal("1 element with data missing, checked in the grid, 1 complete\n→ Mark empty on 1\n→ Comments empty on 1", r);
    }

    [Fact]
    public void Check_spacing_flags_plants_closer_than_the_minimum()
    {
        var (a, b) = (Tree(0), Tree(5));
        var rows = new List<ElementId>();
        // At x 0 and 5 the trees are 5' apart, under the 10' minimum. The tree at 30 is 25' from
        // the nearest, so only a and b go to rows.
        Assert.Equal($"1 pair closer than 10' (2 plants checked in the grid)\n→ {a.Id} Oak ↔ {b.Id} Oak · 5'", HubRun.Action(doc, "site.spacing").RunOn(doc, [a, b, Tree(30)], rows));
        Assert.Equal([a.Id, b.Id], rows);
    }

    [Fact]
    public void Check_level_flags_elements_standing_on_another_level()
    {
        // The tree is placed on L2, then its LevelId is pointed at L1, so it reads "on L1, sits at
        // L2".
        var up = Tree(0, lvl: l2);
        up.LevelId = l1.Id;
        Assert.Equal($"1 element on the wrong level, checked in the grid, 1 fine\n→ {up.Id} Oak · on L1, sits at L2", HubRun.Action(doc, "site.checklevel").RunOn(doc, [up, Tree(5)]));
    }

    [Fact]
    public void Check_overlap_pairs_footprints_of_the_same_category()
    {
        // Two bays at the same point overlap 100%. The tree is another category and is not paired
        // with them.
        var (a, b) = (Bay(0, 0), Bay(0, 0));
        var r = HubRun.Action(doc, "site.checkoverlap").RunOn(doc, [a, b, Tree(0)]);
        Assert.Equal($"1 overlapping pair (2 elements checked in the grid)\n→ {a.Id} Standard ↔ {b.Id} Standard · 100%", r);
    }
}
