/*
 * Tests the annotation actions end to end. Each test builds a fresh Document with small factory
 * helpers and gets an action by id from HubRun.Action. It sets the action's options with Set as
 * name and value pairs, then runs it with RunOn on a list of target elements, or on the active
 * view alone for dim.alonggrids. The summary RunOn returns is compared exactly, in the present
 * tense with preview: true and in the past tense otherwise, before the changed elements are
 * checked. An optional list passed to RunOn receives the ids that the check-only modes put in the
 * grid.
 */
using Autodesk.Revit.DB;
using Xunit;

namespace ParapetHub.Tests;

public class AnnotationActionTests
{
    /// <summary>
    /// Tag extents for the overlap checks: a flat box at z = 0 with its low corner at (x0, y0) and
    /// its high corner at (x1, y1).
    /// </summary>
    static BoundingBoxXYZ Box(double x0, double y0, double x1, double y1) => new(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0));

    /// <summary>
    /// A tag owned by view v. A null host leaves TaggedIds empty, so a test can add a dangling or
    /// linked id by hand. A tag made without a box keeps a null BoundingBox.
    /// </summary>
    static IndependentTag Tag(Document doc, View v, Element host, XYZ head, BoundingBoxXYZ box = null) =>
        doc.Add(new IndependentTag(doc) { OwnerViewId = v.Id, TaggedIds = host == null ? new() : new() { host.Id }, TagHeadPosition = head, BoundingBox = box, Category = doc.Cat(BuiltInCategory.OST_DoorTags) });

    /// <summary>
    /// A door with a point location. A door made by doc.Instance alone, like noHost's host in the
    /// first test, has no location and so gives the no-host-location case.
    /// </summary>
    static Element Door(Document doc, double x, double y)
    {
        var d = doc.Instance(BuiltInCategory.OST_Doors, "Door", "900"); d.Location = new LocationPoint(new XYZ(x, y, 0)); return d;
    }

    /// <summary>
    /// A named straight grid in the Grids category, running from (x0, y0) to (x1, y1).
    /// </summary>
    static Grid Grid(Document doc, string name, double x0, double y0, double x1, double y1) =>
        doc.Add(new Grid(doc) { Name = name, Category = doc.Cat(BuiltInCategory.OST_Grids), Curve = Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)) });

    [Fact]
    public void Place_tags_by_rule_moves_beside_the_host_unless_the_spot_is_taken()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); doc.ActiveView = plan;
        // ok's door at (10, 5) and the expected head (13, 7) differ by 3 in x, the width of its 3
        // by 1 box, and by dy = 2 in y.
        var ok = Tag(doc, plan, Door(doc, 10, 5), XYZ.Zero, Box(0, 0, 3, 1));
        var blocked = Tag(doc, plan, Door(doc, 20, 0), XYZ.Zero, Box(0, 0, 3, 1));
        // An untargeted tag that only serves as an obstacle. By the same shift as ok, blocked's
        // head would go from the origin to (23, 2), moving its box from (0..3, 0..1) to (23..26,
        // 2..3). That box overlaps this one at (24..25, 2.5..3.5). This tag's own head at (50, 50)
        // is far off, so the box is what blocks.
        Tag(doc, plan, null, new XYZ(50, 50, 0), Box(24, 2.5, 25, 3.5));
        // A door with no location, so its tag has nothing to be placed beside.
        var noHost = Tag(doc, plan, doc.Instance(BuiltInCategory.OST_Doors, "Door", "900"), XYZ.Zero);
        // Owned by another view while Plan is active, so it is skipped.
        var elsewhere = Tag(doc, doc.View("Other"), Door(doc, 0, 0), XYZ.Zero);
        var a = HubRun.Action(doc, "tag.placebyrule").Set(("side", "Right"), ("dy", 2), ("orient", "Vertical"));
        // Only the first line of the preview is checked; the lines after the newline are not.
        Assert.StartsWith("Moves 1 tag, 1 skipped (would overlap), 1 skipped (no host location), 1 skipped (not in the active view)\n", a.RunOn(doc, new[] { ok, blocked, noHost, elsewhere }, preview: true));
        Assert.Equal("Moved 1 tag, 1 skipped (would overlap), 1 skipped (no host location), 1 skipped (not in the active view)", a.RunOn(doc, new[] { ok, blocked, noHost, elsewhere }));
        // IsAlmostEqualTo allows for rounding in the computed position.
        Assert.True(ok.TagHeadPosition.IsAlmostEqualTo(new XYZ(13, 7, 0)));
        Assert.Equal(TagOrientation.Vertical, ok.TagOrientation);
        // The tag that would overlap keeps its original head.
        Assert.Equal(XYZ.Zero, blocked.TagHeadPosition);
    }

    [Fact]
    public void Overlapping_tags_nudge_the_later_one_or_only_check()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); doc.ActiveView = plan;
        var first = Tag(doc, plan, null, XYZ.Zero, Box(0, 0, 2, 1));
        // The two 1 high boxes share x from 1 to 2, so they overlap, and later is the second in
        // the target order.
        var later = Tag(doc, plan, null, new XYZ(1, 0, 0), Box(1, 0, 3, 1));
        var rows = new List<ElementId>();
        // With check set nothing moves. Only the later tag of the pair is counted and put in rows,
        // and the earlier one is reported as having no overlap.
        Assert.Equal("1 overlapping tag - checked in the grid, 1 skipped (no overlap)", HubRun.Action(doc, "tag.nooverlap").Set(("check", true)).RunOn(doc, new[] { first, later }, rows));
        Assert.Equal(new[] { later.Id }, rows);
        Assert.Equal("Nudged 1 tag, 1 skipped (no overlap)", HubRun.Action(doc, "tag.nooverlap").RunOn(doc, new[] { first, later }));
        // Nudging moves the later tag up by 1, the height of the boxes, from (1, 0) to (1, 1),
        // where the two boxes only touch.
        Assert.True(later.TagHeadPosition.IsAlmostEqualTo(new XYZ(1, 1, 0)));
    }

    [Fact]
    public void Orphaned_tags_are_found_by_reason_and_deleted_on_request()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); doc.ActiveView = plan;
        // hiddenDoor is placed apart at (5, 0) so it can be hidden in Plan on its own.
        var door = Door(doc, 0, 0); var hiddenDoor = Door(doc, 5, 0);
        var fine = Tag(doc, plan, door, XYZ.Zero);
        // A host id that names no element in the document.
        var deleted = Tag(doc, plan, null, XYZ.Zero); deleted.TaggedIds.Add(new ElementId(999999));
        // A host inside a link. This test adds no link, and the check reports it as a link that is
        // not loaded.
        var linked = Tag(doc, plan, null, XYZ.Zero); linked.TaggedLinkIds.Add(new LinkElementId(new ElementId(5), new ElementId(77)));
        var hidden = Tag(doc, plan, hiddenDoor, XYZ.Zero);
        // HideElements changes the document, so it runs inside doc.Edit. Afterwards the door still
        // exists, but Plan no longer shows it.
        doc.Edit(() => plan.HideElements(new[] { hiddenDoor.Id }));
        var targets = new[] { fine, deleted, linked, hidden };
        var r = HubRun.Action(doc, "tag.hostcheck").RunOn(doc, targets);
        // The reasons follow the target order, one line per orphan, and name the view the host is
        // hidden in.
        Assert.Equal($"3 tags with a missing host - checked in the grid, 1 skipped (host present)\n→ {deleted.Id}: host deleted\n→ {linked.Id}: host in a link that is not loaded\n→ {hidden.Id}: host not visible in Plan", r);
        Assert.Equal("Deleted 3 orphaned tags, 1 skipped (host present)", HubRun.Action(doc, "tag.hostcheck").Set(("delete", true)).RunOn(doc, targets));
        // Deleting removes the three orphaned tags and leaves the one whose host is present.
        Assert.True(fine.IsValidObject && !deleted.IsValidObject && !linked.IsValidObject && !hidden.IsValidObject);
    }

    [Fact]
    public void Dimension_strings_run_across_the_grids_of_the_active_plan()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); doc.ActiveView = plan;
        // Vertical grids A, B and C at x = 0, 10 and 25; horizontal grids 1 and 2 at y = 0 and 20.
        Grid(doc, "A", 0, 0, 0, 30); Grid(doc, "B", 10, 0, 10, 30); Grid(doc, "C", 25, 0, 25, 30); Grid(doc, "1", -5, 0, 30, 0); Grid(doc, "2", -5, 20, 30, 20);
        var a = HubRun.Action(doc, "dim.alonggrids");
        // Each direction gets a string through all its grids plus an overall one from the first
        // grid to the last, so two directions give four strings.
        Assert.Equal("Creates 4 dimension strings\n→ string across 3 vertical grids (A … C)\n→ overall A – C\n→ string across 2 horizontal grids (1 … 2)\n→ overall 1 – 2", a.RunOn(doc, preview: true));
        Assert.Equal("Created 4 dimension strings", a.RunOn(doc));
        // Only the vertical-grid string has three references.
        var across = doc.Elements.OfType<Dimension>().Single(d => d.References.Size == 3);
        // Its segments are the gaps A to B, 10, and B to C, 15.
        Assert.Equal(new double?[] { 10, 15 }, across.Segments.Select(s => s.Value));
        // The string line starts at y = -3, which is 3 below where the vertical grids begin.
        Assert.Equal(-3, across.Curve.GetEndPoint(0).Y, 9);
        Assert.Equal(plan.Id, across.OwnerViewId);
        // A 3D view is refused before anything is created.
        doc.ActiveView = doc.View("3D", ViewType.ThreeD);
        Assert.Equal("Open a plan view first", HubRun.Action(doc, "dim.alonggrids").RunOn(doc));
        doc.ActiveView = doc.View("Empty plan");
        // The new plan shows all five grids until every grid but the first is hidden, leaving only
        // one.
        doc.Edit(() => doc.ActiveView.HideElements(doc.Elements.OfType<Grid>().Skip(1).Select(g => g.Id).ToList()));
        Assert.Equal("Fewer than two straight grids in the active view", HubRun.Action(doc, "dim.alonggrids").RunOn(doc));
    }

    [Fact]
    public void Dimension_cleanup_clears_redundant_overrides_and_deletes_empty_dimensions()
    {
        var doc = new Document();
        var g1 = Grid(doc, "A", 0, 0, 0, 9); var g2 = Grid(doc, "B", 10, 0, 10, 9);
        // A dimension whose references alternate between the two grids, with an optional override
        // on the whole value and optional per-segment values and overrides.
        Dimension Dim(int refs, string over = "", double? value = 10, params (double v, string o)[] segs)
        {
            var d = new Dimension(doc) { Category = doc.Cat(BuiltInCategory.OST_Dimensions), Value = value, ValueOverride = over };
            for (int i = 0; i < refs; i++) d.References.Append(new Reference(i % 2 == 0 ? g1 : g2));
            foreach (var (v, o) in segs) d.AddSegment(v).ValueOverride = o;
            return doc.Add(d);
        }
        // The override 10 ' states the same 10 as the value, space before the foot mark included,
        // so it is cleared.
        var single = Dim(2, "10 '");
        // Of its two segment overrides, 5' repeats its value of 5 and is cleared, while approx is
        // not a number and stays.
        var multi = Dim(3, segs: new[] { (5.0, "5'"), (7.0, "approx") });
        // No override and two references, so there is nothing to do.
        var plain = Dim(2);
        // A single reference; with empty set, this is the one deleted.
        var lone = Dim(1);
        var r = HubRun.Action(doc, "dim.cleanup").Set(("empty", true)).RunOn(doc, new[] { single, multi, plain, lone });
        // single and multi are cleared, lone is deleted and plain is skipped.
        Assert.Equal("Cleared overrides on 2 dimensions, deleted 1, 1 skipped (nothing to do)", r);
        Assert.Equal(("", "", "approx"), (single.ValueOverride, multi.Segments[0].ValueOverride, multi.Segments[1].ValueOverride));
        Assert.False(lone.IsValidObject);
    }

    [Fact]
    public void Text_type_by_rule_matches_text_or_size_first_line_wins()
    {
        // The 1.5-2 range in the rules below is compared in these millimetres.
        var doc = new Document { LengthUnit = UnitTypeId.Millimeters };
        // Text Size is stored in feet, so millimetres are divided by 304.8; 2 mm becomes about
        // 0.00656 ft.
        TextNoteType Type(string name, double mm) => doc.Add(new TextNoteType(doc) { Name = name, Category = doc.Cat(BuiltInCategory.OST_TextNotes) })
            .With("Text Size", mm / 304.8, BuiltInParameter.TEXT_SIZE, type: SpecTypeId.Length);
        var bold = Type("2.5mm Bold", 2.5); var arial = Type("2mm Arial", 2); var big = Type("3mm", 3);
        TextNote Note(string text, Element type) { var n = doc.Add(new TextNote(doc) { Text = text, Category = doc.Cat(BuiltInCategory.OST_TextNotes) }); n.SetTypeIdInternal(type.Id); return n; }
        // note reads Note 12, none reads xyz and missing reads Other, all on the 3 mm type, while
        // small reads hello on the 2 mm type.
        var note = Note("Note 12", big); var small = Note("hello", arial); var none = Note("xyz", big); var missing = Note("Other", big);
        // NOTE* matches Note 12 regardless of case and sends it to 2.5mm Bold. hello fails that
        // line, but its 2 mm size falls in 1.5-2, so the upper bound counts, and it already has
        // that type. xyz at 3 mm matches nothing. The last line uses -> instead of = and still
        // counts as a rule, since Other is reported as type not found rather than unmatched.
        var a = HubRun.Action(doc, "text.rulesetype").Set(("rules", "NOTE* = 2.5mm Bold\n1.5-2 = 2mm Arial\nOther -> Missing*"));
        Assert.Equal("Changed 1 text note, 1 skipped (already that type), 1 skipped (no rule matched), 1 skipped (type not found)", a.RunOn(doc, new[] { note, small, none, missing }));
        Assert.Equal(bold.Id, note.GetTypeId());
        // A line with no separator is not a rule, and with no rule left the action stops with a
        // prompt.
        Assert.Equal("Enter at least one rule line: match = type name", HubRun.Action(doc, "text.rulesetype").Set(("rules", "no separator")).RunOn(doc, new[] { note }));
    }

    [Fact]
    public void Duplicate_text_notes_keep_the_first_of_each_view_and_text()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); var other = doc.View("Other");
        TextNote Note(View v, string text, double x) => doc.Add(new TextNote(doc) { OwnerViewId = v.Id, Text = text, Coord = new XYZ(x, 0, 0), Category = doc.Cat(BuiltInCategory.OST_TextNotes) });
        // dup differs from keep only in case and a trailing space and lies 0.4 away. far has
        // keep's exact text but lies 0.8 away. there repeats the text in another view.
        var keep = Note(plan, "Note", 0); var dup = Note(plan, "NOTE ", 0.4); var far = Note(plan, "Note", 0.8); var there = Note(other, "Note", 0);
        var targets = new[] { keep, dup, far, there };
        // Only dup is reported, as a copy of keep, with its text shown as written. far is not
        // reported, being 0.8 from keep though only 0.4 from dup. The note in the other view is
        // not compared with Plan's.
        Assert.Equal($"1 duplicate text note - checked in the grid\n→ {dup.Id} = {keep.Id} · NOTE ", HubRun.Action(doc, "text.findduplicates").RunOn(doc, targets));
        Assert.Equal("Deleted 1 duplicate text note", HubRun.Action(doc, "text.findduplicates").Set(("delete", true)).RunOn(doc, targets));
        // Deleting removes dup alone.
        Assert.True(!dup.IsValidObject && far.IsValidObject && there.IsValidObject);
    }

    [Fact]
    public void Model_lines_flat_on_a_level_are_counted_and_short_lines_deleted()
    {
        var doc = new Document();
        var l1 = doc.Level("L1", 0);
        // Gives curve c a straight line from a to b in the Lines category, on level lv or on no
        // level.
        T Curve<T>(T c, XYZ a, XYZ b, Level lv = null) where T : CurveElement { c.GeometryCurve = Line.CreateBound(a, b); c.Category = doc.Cat(BuiltInCategory.OST_Lines); c.LevelId = lv?.Id ?? ElementId.InvalidElementId; return doc.Add(c); }
        var flat = Curve(new ModelCurve(doc), XYZ.Zero, new XYZ(5, 0, 0), l1);
        // sloped rises from z = 0 to z = 1, so it is not flat on L1.
        var sloped = Curve(new ModelCurve(doc), XYZ.Zero, new XYZ(5, 0, 1), l1);
        var detail = Curve(new DetailCurve(doc), XYZ.Zero, new XYZ(0.005, 0, 0));
        var rows = new List<ElementId>();
        // The trailing line counts the flat lines per level.
        Assert.Equal("1 model line flat on a level - checked in the grid, 1 skipped (already detail lines), 1 skipped (not flat on a level)\n→ L1 ×1",
            HubRun.Action(doc, "line.modeltodetail").RunOn(doc, new CurveElement[] { flat, sloped, detail }, rows));
        Assert.Equal(new[] { flat.Id }, rows);
        // Only the 0.005 long line is deleted; the flat line, 5 long, and the sloped one, about
        // 5.1 long, are kept.
        Assert.Equal("Deleted 1 short line, 2 skipped (longer)", HubRun.Action(doc, "line.purgeshort").RunOn(doc, new CurveElement[] { flat, sloped, detail }));
        Assert.False(detail.IsValidObject);
    }

    [Fact]
    public void Detail_item_type_by_rule_stays_in_the_family_unless_one_is_named()
    {
        var doc = new Document();
        Element Item(string fam, string type) => doc.Instance(BuiltInCategory.OST_DetailComponents, fam, type);
        // Two types of the Break Line family, an Other item and an Insulation Old item.
        var small = Item("Break Line", "Small"); var large = Item("Break Line", "Large"); var other = Item("Other", "X"); var insulation = Item("Insulation Old", "A");
        // A family that exists only as the target of the custom rule below; it is not among the
        // targets.
        Item("Batt Insulation", "Batt Insulation");
        var a = HubRun.Action(doc, "detail.typebyrule");   // the default rules
        // With the default rules, small is changed, large already has its type, other matches no
        // rule and insulation matches a rule whose type is absent.
        Assert.Equal("Changed 1 detail item, 1 skipped (already that type), 1 skipped (no rule matched), 1 skipped (type not found)", a.RunOn(doc, new[] { small, large, other, insulation }));
        // small ends on large's type, so the default rule kept it in its Break Line family.
        Assert.Equal(large.GetTypeId(), small.GetTypeId());
        // The rule names the family Batt Insulation and, after the colon, the type pattern Batt*,
        // so the item moves into that family.
        Assert.Equal("Changed 1 detail item", HubRun.Action(doc, "detail.typebyrule").Set(("rules", "Insulation* = Batt Insulation : Batt*")).RunOn(doc, new[] { insulation }));
    }
}
