/*
 * Checks the sheet, view and schedule actions run through HubRun on an in-memory Document. Each
 * test checks two things: the summary string an action returns, and the model state it leaves
 * behind. Tests build sheets, views, title blocks and revisions with helper extensions, set
 * options with Set, and call RunOn, sometimes with preview or with a rows list that receives the
 * ids checked in the grid. Second runs inside a test check repeat behaviour, such as skipping work
 * already done or replacing a saved print set. The last test calls the static helpers ParseRules,
 * Wild and SetParam directly.
 */
using Autodesk.Revit.DB;
using RevitElementHub.Hub.Actions;
using Xunit;

namespace ParapetHub.Tests;

public class SheetSmartActionTests
{
    /// <summary>
    /// Adds a title block type named by type and an instance of it owned by sheet s. The instance's
    /// bounding box runs from the origin to (w, h), and its Sheet Width and Sheet Height parameters
    /// carry the same w and h, so layout and size checks read matching extents.
    /// </summary>
    static FamilyInstance TitleBlock(Document doc, ViewSheet s, string type, double w, double h)
    {
        var t = doc.Add(new FamilySymbol(doc) { Category = doc.Cat(BuiltInCategory.OST_TitleBlocks), Name = type });
        var tb = new FamilyInstance(doc) { Category = doc.Cat(BuiltInCategory.OST_TitleBlocks), OwnerViewId = s.Id, BoundingBox = new BoundingBoxXYZ(XYZ.Zero, new XYZ(w, h, 0)) };
        tb.SetTypeIdInternal(t.Id);
        return doc.Add(tb).With("Sheet Width", w, BuiltInParameter.SHEET_WIDTH).With("Sheet Height", h, BuiltInParameter.SHEET_HEIGHT);
    }

    [Fact]
    public void Issue_set_creates_the_revision_dates_the_sheets_and_saves_the_print_set()
    {
        var doc = new Document();
        // Sheet a gets an empty issue date to fill, and b has no such parameter, which is why the
        // summary reads "dated 1" for two sheets.
        var a = doc.Sheet("A-101", "Plan").With("Sheet Issue Date", "", BuiltInParameter.SHEET_ISSUE_DATE);
        var b = doc.Sheet("A-102", "Section");
        // The targets are passed as b then a, yet the saved set is expected to list a before b, so
        // the set's order does not follow the target order.
        var r = HubRun.Action(doc, "sheet.issueset").Set(("date", "2026-01-05")).RunOn(doc, new[] { b, a });
        Assert.Equal("Added Rev 1 Issued for coordination to 2 sheets · dated 1 · print set '2026-01-05 Rev 1' saved", r);
        var rev = doc.Elements.OfType<Revision>().Single();
        Assert.Equal(new[] { rev.Id }, a.GetAllRevisionIds());
        Assert.Equal("2026-01-05", a.LookupParameter("Sheet Issue Date").AsString());
        Assert.Equal(new View[] { a, b }, doc.Elements.OfType<ViewSheetSet>().Single().Views);
        // The second run names the existing revision. Sheet a already carries it, so 0 sheets are
        // added and 1 is skipped. The summary has no dated part, the same-named print set is
        // replaced, and the set now holds only a.
        r = HubRun.Action(doc, "sheet.issueset").Set(("rev", "1 · Issued for coordination"), ("date", "2026-01-05")).RunOn(doc, new[] { a });
        Assert.Equal("Added Rev 1 Issued for coordination to 0 sheets, 1 skipped (already on sheet) · print set '2026-01-05 Rev 1' replaced", r);
        Assert.Equal(new View[] { a }, doc.Elements.OfType<ViewSheetSet>().Single().Views);
    }

    [Fact]
    public void Print_set_saves_once_and_refuses_an_existing_name_without_replace()
    {
        var doc = new Document();
        var a = doc.Sheet("A-101", "Plan");
        Assert.Equal("Saved print set 'Set A' with 1 sheet", HubRun.Action(doc, "sheet.printset").Set(("set", "Set A")).RunOn(doc, new[] { a }));
        // "set a" differs from the saved "Set A" only in case, and the refusal shows the name
        // match ignores case. With replace off, the preview and the real run each return a refusal
        // instead of saving.
        var again = HubRun.Action(doc, "sheet.printset").Set(("set", "set a"), ("replace", false));
        Assert.StartsWith("Cannot save - a set named 'set a' exists; tick Replace", again.RunOn(doc, new[] { a }, preview: true));
        Assert.Equal("A print set named 'set a' exists - tick Replace or choose another name", again.RunOn(doc, new[] { a }));
    }

    [Fact]
    public void Index_qa_reports_names_views_fields_and_gaps()
    {
        var doc = new Document();
        // Sheet ok has both fields filled and one placed view, so it raises nothing.
        var ok = doc.Sheet("A-101", "Plan").With("Drawn By", "AH", BuiltInParameter.SHEET_DRAWN_BY).With("Checked By", "MK", BuiltInParameter.SHEET_CHECKED_BY);
        doc.Place(ok, doc.View("L1"), XYZ.Zero);
        // Sheet bad has an empty name, no views and no Drawn By or Checked By values. It also sits
        // after A-101 with A-102 absent, so it raises all four issues, and only its id reaches
        // rows.
        var bad = doc.Sheet("A-103", "");
        var rows = new List<ElementId>();
        var r = HubRun.Action(doc, "sheet.indexqa").RunOn(doc, new[] { bad, ok }, rows);
        Assert.Equal("1 sheet with issues of 2 - empty name ×1, no views ×1, empty field ×1, gap in series ×1 · checked in the grid\n"
            + "→ A-103 · empty name\n→ A-103 · no views\n→ A-103 · empty field (Drawn By, Checked By)\n→ A-103 · gap in series (A-101 → A-103)", r);
        Assert.Equal(new[] { bad.Id }, rows);
        Assert.Equal("No issues in 1 sheet", HubRun.Action(doc, "sheet.indexqa").RunOn(doc, new[] { ok }));
    }

    [Fact]
    public void Renumber_by_series_follows_the_first_view_type()
    {
        var doc = new Document();
        // Makes a sheet whose number and name are equal and, when a view type is given, places one
        // view of that type on it.
        ViewSheet With(string number, ViewType? type) { var s = doc.Sheet(number, number); if (type is ViewType t) doc.Place(s, doc.View("v" + number, t), XYZ.Zero); return s; }
        var plan = With("X1", ViewType.FloorPlan); var section = With("X2", ViewType.Section); var drafting = With("X3", ViewType.DraftingView); var empty = With("X4", null);
        // The floor plan becomes A-101 and the section becomes A-301. The drafting view's sheet
        // keeps X3 because its type has no table line, and the sheet with no view is skipped.
        var r = HubRun.Action(doc, "sheet.numberbyseries").RunOn(doc, new[] { plan, section, drafting, empty });
        Assert.Equal("Renumbered 2 sheets, 1 skipped (no views), 1 skipped (view type not in the table)", r);
        Assert.Equal(("A-101", "A-301", "X3"), (plan.SheetNumber, section.SheetNumber, drafting.SheetNumber));
        // The ceiling plan sheet would also take A-101, which the floor plan sheet now holds
        // outside this run's targets, so the action refuses.
        Assert.Equal("A-101 is already used by a sheet outside the targets", HubRun.Action(doc, "sheet.numberbyseries").RunOn(doc, new[] { With("X5", ViewType.CeilingPlan) }));
    }

    [Fact]
    public void Fields_from_table_write_matching_sheets()
    {
        var doc = new Document();
        var a = doc.Sheet("A-101", "Plan").With("Drawn By", "").With("Checked By", "MK");
        var other = doc.Sheet("B-201", "Other");
        // A-1* matches A-101. Drawn By is empty and gets AH, Checked By is already MK, and Nope
        // does not exist on the sheet. B-201 matches no line. So the counts are per value, except
        // "not in the table", which is per sheet.
        var r = HubRun.Action(doc, "sheet.fieldsfromtable").Set(("table", "A-1* -> Drawn By=AH; Checked By=MK; Nope=1")).RunOn(doc, new[] { a, other });
        Assert.Equal("Wrote 1 value, 1 skipped (already right), 1 skipped (sheet not in the table), 1 skipped (no such field)", r);
        Assert.Equal("AH", a.LookupParameter("Drawn By").AsString());
    }

    [Fact]
    public void Viewports_are_laid_out_in_cells_inside_the_title_block()
    {
        var doc = new Document();
        // The title block spans 3 by 2, and the viewport centres below are laid out inside it.
        var s = doc.Sheet("A1", "Sheet"); TitleBlock(doc, s, "A3", 3, 2);
        // Two viewports sit at height 1.5 and one lower at 0.2, which gives two rows with left
        // then right in the top row.
        var right = doc.Place(s, doc.View("a"), new XYZ(2, 1.5, 0)); var left = doc.Place(s, doc.View("b"), new XYZ(0.5, 1.5, 0)); var low = doc.Place(s, doc.View("c"), new XYZ(1, 0.2, 0));
        low.BoxWidth = 2;
        var bare = doc.Sheet("A2", "No title block"); doc.Place(bare, doc.View("d"), XYZ.Zero);
        // The expected centres are 1.35 apart across and 0.95 apart down. low's box width of 2
        // exceeds its 1.35 cell, and the sheet without a title block is skipped.
        Assert.Equal("Moved 3 viewports, 1 skipped (no title block) · 1 larger than their cell", HubRun.Action(doc, "sheet.viewportsgrid").RunOn(doc, new[] { s, bare }));
        Assert.True(left.GetBoxCenter().IsAlmostEqualTo(new XYZ(0.725, 1.475, 0), 1e-9) && right.GetBoxCenter().IsAlmostEqualTo(new XYZ(2.075, 1.475, 0), 1e-9) && low.GetBoxCenter().IsAlmostEqualTo(new XYZ(0.725, 0.525, 0), 1e-9));
    }

    [Fact]
    public void Revision_report_per_sheet_and_per_revision()
    {
        var doc = new Document();
        // r1 has a description and a date; r2 has neither, so it prints as a bare number.
        var r1 = doc.Revision(1, "First"); doc.Edit(() => r1.RevisionDate = "2024-01-01"); var r2 = doc.Revision(2, "");
        var a = doc.Sheet("A1", "One"); var b = doc.Sheet("A2", "Two"); var c = doc.Sheet("A3", "Three");
        // a lists r2 before r1, but the report prints 1 before 2.
        doc.Edit(() => a.SetAdditionalRevisionIds(new[] { r2.Id, r1.Id }));
        // b gets r2 only through a revision cloud placed on it, and the report still counts that
        // revision. c gets nothing and is the one id put in rows.
        doc.Add(new RevisionCloud(doc) { OwnerViewId = b.Id, RevisionId = r2.Id });
        var rows = new List<ElementId>();
        Assert.Equal("2 revisions on 2 sheets, 1 without any revision (checked in the grid)\n→ A1 · 1 2024-01-01, 2\n→ A2 · 2", HubRun.Action(doc, "sheet.revisionreport").RunOn(doc, new[] { a, b, c }, rows));
        Assert.Equal(new[] { c.Id }, rows);
        // Per-revision mode lists each revision with the sheets that carry it: A1 and A2 share Rev
        // 2.
        Assert.EndsWith("\n→ Rev 1 First · 1 sheet: A1\n→ Rev 2 · 2 sheets: A1, A2", HubRun.Action(doc, "sheet.revisionreport").Set(("mode", "Sheets per revision")).RunOn(doc, new[] { a, b, c }));
    }

    [Fact]
    public void Package_info_gives_sizes_and_lists_mixed_scales_first()
    {
        var doc = new Document();
        var a = doc.Sheet("A1", "One"); var b = doc.Sheet("A2", "Two");
        // Only b gets a title block. At 3 by 2 it is reported as landscape 3' × 2'.
        TitleBlock(doc, b, "ISO A3", 3, 2);
        doc.Place(a, doc.View("p"), XYZ.Zero);
        // v2 is set to 1:50 while the other views report 1:100, so b mixes two scales. It is
        // listed first although it was passed second.
        var v1 = doc.View("q"); var v2 = doc.View("r"); doc.Edit(() => v2.Scale = 50);
        doc.Place(b, v1, XYZ.Zero); doc.Place(b, v2, XYZ.Zero);
        Assert.Equal("2 sheets - no title block ×1; ISO A3 landscape 3' × 2' ×1 · 1 with mixed scales, 1 skipped (no title block)\n→ A2 · ISO A3 landscape 3' × 2' · 1:50, 1:100\n→ A1 · no title block · 1:100",
            HubRun.Action(doc, "sheet.packageinfo").RunOn(doc, new[] { a, b }));
    }

    [Fact]
    public void Name_views_by_rule_fills_tokens_and_counts_collisions()
    {
        var doc = new Document();
        var l1 = doc.Level("Level 1", 0);
        View Plan(string name) { var v = doc.View(name); v.LevelId = l1.Id; return v; }
        // done already carries the name the pattern gives with an empty Comments, and the trailing
        // space is dropped. a yields the same name and gets " (2)", while b's Comments adds
        // "east".
        var done = Plan("Level 1 - Floor Plan 1-100").With("Comments", ""); var a = Plan("a").With("Comments", ""); var b = Plan("b").With("Comments", "east");
        var r = HubRun.Action(doc, "view.namebyrule").Set(("pattern", "{Level} - {ViewType} {Scale} {Comments}")).RunOn(doc, new[] { done, a, b });
        Assert.Equal("Renamed 2 views, 1 skipped (already right)", r);
        Assert.Equal(("Level 1 - Floor Plan 1-100 (2)", "Level 1 - Floor Plan 1-100 east"), (a.Name, b.Name));
    }

    [Fact]
    public void Views_not_on_sheets_are_grouped_by_type()
    {
        var doc = new Document();
        var placed = doc.View("Placed"); doc.Place(doc.Sheet("A1", "S"), placed, XYZ.Zero);
        var t = doc.View("T", template: true); var loose = doc.View("Loose"); doc.Edit(() => loose.ViewTemplateId = t.Id);
        // dep is a dependent copy of sec and reports as "Sec - Dependent 1". sec itself is not a
        // target.
        var sec = doc.View("Sec", ViewType.Section); View dep = null; doc.Edit(() => dep = (View)doc.GetElement(sec.Duplicate(ViewDuplicateOption.AsDependent)));
        var legend = doc.View("Legend", ViewType.Legend);
        var rows = new List<ElementId>();
        // Of four targets the count says "of 3", so the legend is left out. placed sits on a
        // sheet, loose carries a template, and loose and dep go to rows.
        Assert.Equal("2 views not on any sheet of 3 · 1 with a template · 1 dependent · checked in the grid\n→ Floor Plan ×1: Loose\n→ Section ×1: Sec - Dependent 1",
            HubRun.Action(doc, "view.orphans").RunOn(doc, new[] { placed, loose, dep, legend }, rows));
        Assert.Equal(new[] { loose.Id, dep.Id }, rows);
        Assert.Equal("All 1 view sit on a sheet", HubRun.Action(doc, "view.orphans").RunOn(doc, new[] { placed }));
    }

    [Fact]
    public void Schedule_fields_report_lists_fields_filters_and_sorting()
    {
        var doc = new Document();
        var l1 = doc.Level("L1", 0);
        ViewSchedule Schedule(string name) => doc.Add(new ViewSchedule(doc) { Name = name, Category = doc.Cat(BuiltInCategory.OST_Schedules) });
        var doors = Schedule("Doors"); var d = doors.Definition;
        var mark = d.AddField("Mark"); d.AddField("Width", hidden: true); var level = d.AddField("Level");
        // The filter compares Level to L1's id and is reported by the level's name.
        d.AddFilter(new ScheduleFilter(level.FieldId, ScheduleFilterType.Equal, l1.Id));
        // The descending sort with header shows as "Mark ↓ (header)", and the hidden Width field
        // appears in parentheses.
        d.AddSortGroupField(new ScheduleSortGroupField(mark.FieldId, ScheduleSortOrder.Descending) { ShowHeader = true });
        var rooms = Schedule("Rooms"); rooms.Definition.AddField("Name"); rooms.Definition.IsItemized = false;
        // Doors is reported before Rooms though it was passed after it.
        Assert.Equal("2 schedules · 1 filtered · 1 itemized\n→ Doors · 3 fields (1 hidden): Mark, (Width), Level · filter: Level Equal L1 · sort: Mark ↓ (header)\n→ Rooms · 1 field: Name · no filter · unsorted · not itemized",
            HubRun.Action(doc, "schedule.fieldsreport").RunOn(doc, new[] { rooms, doors }));
    }

    [Fact]
    public void Rule_tables_wildcards_and_typed_values()
    {
        // With true, "=", "->" and tab all separate key from value, and the value keeps any later
        // "=". Lines starting with #, blank lines and lines with an empty key such as "=skip" are
        // dropped.
        Assert.Equal(new[] { ("Floor Plan", "A-1"), ("A", "B=C"), ("x", "y,z") },
            SheetSmartActions.ParseRules("Floor Plan = A-1\r\n# note\n\nA -> B=C\n=skip\nx\ty,z", true));
        // With false, only "->" lines count, and a line holding only "=" is dropped.
        Assert.Equal(new[] { ("A-101", "Drawn By=AH") }, SheetSmartActions.ParseRules("A-101 -> Drawn By=AH\nno separator = here", false));
        // Matching ignores case, * also matches an empty string, and "." is a literal dot rather
        // than any character.
        Assert.True(SheetSmartActions.Wild("a-1*", "A-101") && SheetSmartActions.Wild("*", "") && SheetSmartActions.Wild("A.1", "a.1"));
        Assert.False(SheetSmartActions.Wild("A.1", "AX1") || SheetSmartActions.Wild("A-1*", "B-101"));

        // The document works in millimetres, so "600" for a length parameter is stored as 600 /
        // 304.8 feet.
        var doc = new Document { LengthUnit = UnitTypeId.Millimeters };
        var l1 = doc.Level("L1", 0);
        var e = doc.Instance(BuiltInCategory.OST_Walls, "W", "T").With("Flag", false).With("Count", 0).With("Depth", 0.0, type: SpecTypeId.Length).With("Base", ElementId.InvalidElementId);
        doc.Edit(() =>
        {
            // "Yes" sets an integer flag to 1 and "7" parses as a count. The element id parameter
            // resolves "l1" to level L1 by name despite the case.
            Assert.True(SheetSmartActions.SetParam(doc, e.LookupParameter("Flag"), "Yes") && SheetSmartActions.SetParam(doc, e.LookupParameter("Count"), "7"));
            Assert.True(SheetSmartActions.SetParam(doc, e.LookupParameter("Depth"), "600") && SheetSmartActions.SetParam(doc, e.LookupParameter("Base"), "l1"));
            // Text that does not parse, or a name with no matching element, makes SetParam return
            // false.
            Assert.False(SheetSmartActions.SetParam(doc, e.LookupParameter("Count"), "seven") || SheetSmartActions.SetParam(doc, e.LookupParameter("Base"), "nowhere"));
        });
        Assert.Equal((1, 7, 600 / 304.8, l1.Id), (e.LookupParameter("Flag").AsInteger(), e.LookupParameter("Count").AsInteger(), e.LookupParameter("Depth").AsDouble(), e.LookupParameter("Base").AsElementId()));
    }
}
