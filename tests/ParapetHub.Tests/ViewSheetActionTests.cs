/*
 * Tests the view and sheet actions: sheets from views, duplication, templates, renaming, scale,
 * detail and discipline, viewport alignment, renumbering and cleanup. The Sheets extensions build
 * views, sheets, viewports and revisions directly. Each test starts from a new Document and checks
 * the summary RunOn returns together with the state the run left behind. Some tests also check
 * that a refused run left the model as it was.
 */
using Autodesk.Revit.DB;
using Xunit;

namespace ParapetHub.Tests;

/// <summary>Views, sheets, viewports and revisions the view and documentation tests build on.</summary>
public static class Sheets
{
    public static View View(this Document doc, string name, ViewType type = ViewType.FloorPlan, bool template = false)
    {
        // Floor plans are built as ViewPlan; every other type is a plain View with its ViewType
        // set.
        View v = type == ViewType.FloorPlan ? new ViewPlan(doc) : new View(doc);
        v.Name = name; v.ViewType = type; v.IsTemplate = template; v.Category = doc.Cat(BuiltInCategory.OST_Views);
        return doc.Add(v);
    }

    public static ViewSheet Sheet(this Document doc, string number, string name) =>
        doc.Add(new ViewSheet(doc) { Name = name, SheetNumber = number, Category = doc.Cat(BuiltInCategory.OST_Sheets) });

    /// <summary>Places the view on the sheet outside a run (building the model).</summary>
    public static Viewport Place(this Document doc, ViewSheet sheet, View view, XYZ at)
    {
        Viewport vp = null;
        // Viewport.Create changes the model, so it runs inside doc.Edit, and the lambda hands the
        // new viewport out through vp.
        doc.Edit(() => vp = Viewport.Create(doc, sheet.Id, view.Id, at));
        return vp;
    }

    public static Revision Revision(this Document doc, int seq, string description) =>
        doc.Add(new Revision(doc) { SequenceNumber = seq, Description = description });
}

public class ViewSheetActionTests
{
    [Fact]
    public void Sheets_from_views_number_from_the_pattern_and_skip_placed_views()
    {
        var doc = new Document();
        var tb = doc.Add(new FamilySymbol(doc) { Category = doc.Cat(BuiltInCategory.OST_TitleBlocks), FamilyName = "TB", Name = "A1" });
        // A101 already exists, so the next number from the pattern is A102.
        doc.Sheet("A101", "Existing");
        var placed = doc.View("Placed"); doc.Place(doc.Sheet("X1", "Holder"), placed, XYZ.Zero);
        var free = doc.View("Level 1");
        // The title block is given as family : type. placed is already on sheet X1, so it is
        // skipped.
        var r = HubRun.Action(doc, "view.sheets").Set(("titleblock", "TB : A1")).RunOn(doc, new Element[] { placed, free });
        Assert.Equal("Created 1 sheet (A102), 1 skipped (already on a sheet or not placeable)", r);
        var sheet = doc.Elements.OfType<ViewSheet>().Single(s => s.SheetNumber == "A102");
        // The new sheet takes the view's name, holds one viewport showing that view, and gets a
        // title block instance owned by the sheet.
        Assert.Equal("Level 1", sheet.Name);
        Assert.Equal(free.Id, doc.GetElement(sheet.GetAllViewports().Single()) is Viewport vp ? vp.ViewId : null);
        Assert.Contains(doc.Elements, e => e.OwnerViewId == sheet.Id && e.GetTypeId() == tb.Id);
        Assert.Equal("None of the views can be placed on a sheet (already on a sheet, or not a placeable view type)",
            HubRun.Action(doc, "view.sheets").Set(("titleblock", "TB : A1")).RunOn(doc, new Element[] { placed }));
        Assert.Equal(3, doc.Elements.OfType<ViewSheet>().Count());   // the refused run rolled back
    }

    [Fact]
    public void Duplicate_with_detailing_copies_annotation_and_counts_a_taken_name()
    {
        var doc = new Document();
        var v = doc.View("L1"); doc.View("L1 Copy");   // the default suffix " Copy" keeps its space
        doc.Add(new TextNote(doc) { Category = doc.Cat(BuiltInCategory.OST_TextNotes), OwnerViewId = v.Id, Text = "note" });
        // In this mode, view-owned annotation is copied too, so the text note gets a twin owned by
        // the copy.
        var r = HubRun.Action(doc, "view.duplicate").Set(("mode", "With detailing")).RunOn(doc, new[] { v });
        Assert.Equal("Duplicated 1 view", r);
        // The name L1 Copy is taken, so the copy becomes L1 Copy (2).
        var copy = doc.Elements.OfType<View>().Single(x => x.Name == "L1 Copy (2)");
        Assert.Single(doc.Elements.OfType<TextNote>(), t => t.OwnerViewId == copy.Id);
        var legend = doc.View("Legend", ViewType.Legend);
        // A legend cannot be duplicated as a dependent. When no target qualifies, the run returns
        // a message instead of a count.
        Assert.Equal("None of the views can be duplicated this way", HubRun.Action(doc, "view.duplicate").Set(("mode", "As dependent")).RunOn(doc, new[] { legend }));
    }

    [Fact]
    public void Templates_apply_where_they_fit_and_come_off()
    {
        var doc = new Document();
        var t = doc.View("Arch plan", template: true);
        var a = doc.View("A"); var b = doc.View("B"); var s = doc.View("S", ViewType.Section);
        // b has the template before the run, so it counts as already applied; the plan template
        // does not fit the section s.
        doc.Edit(() => b.ViewTemplateId = t.Id);
        Assert.Equal("Applied Arch plan to 1 view, 1 skipped (already applied), 1 skipped (template not valid for view type)",
            HubRun.Action(doc, "view.template").Set(("template", "Arch plan")).RunOn(doc, new[] { a, b, s }));
        Assert.Equal(t.Id, a.ViewTemplateId);
        // a and b lose their template, and s never had one.
        Assert.Equal("Removed the template from 2 views, 1 skipped (no template)", HubRun.Action(doc, "view.untemplate").RunOn(doc, new[] { a, b, s }));
        Assert.Equal(ElementId.InvalidElementId, b.ViewTemplateId);
        Assert.Equal("None of the views has a template", HubRun.Action(doc, "view.untemplate").RunOn(doc, new[] { a }));
    }

    [Fact]
    public void Rename_views_replaces_literally_and_refuses_without_find_or_affix()
    {
        var doc = new Document();
        var a = doc.View("Level 1"); var b = doc.View("Level 2"); var c = doc.View("Roof"); doc.View("L 2");
        // find "level" matches "Level" regardless of case and is replaced as plain text by "L".
        var r = HubRun.Action(doc, "view.rename").Set(("mode", "Find & replace"), ("find", "level"), ("replace", "L")).RunOn(doc, new[] { a, b, c });
        Assert.Equal("Renamed 2 views, 1 skipped (no match)", r);
        // Level 2 would become L 2, which another view already has, so it takes (2). Roof has no
        // match and is skipped.
        Assert.Equal(("L 1", "L 2 (2)"), (a.Name, b.Name));
        // Find & replace without find, prefix mode without an affix, and a find that matches no
        // name each refuse with their own message.
        Assert.Equal("Find is required", HubRun.Action(doc, "view.rename").Set(("mode", "Find & replace")).RunOn(doc, new[] { a }));
        Assert.Equal("Enter a prefix or a suffix", HubRun.Action(doc, "view.rename").Set(("mode", "Prefix / suffix")).RunOn(doc, new[] { a }));
        Assert.Equal("\"zzz\" not found in any view name", HubRun.Action(doc, "view.rename").Set(("mode", "Find & replace"), ("find", "zzz")).RunOn(doc, new[] { a }));
    }

    [Fact]
    public void Scale_detail_and_discipline_skip_template_controlled_views()
    {
        var doc = new Document();
        var t = doc.View("T", template: true);
        var a = doc.View("A"); var b = doc.View("B"); var ctl = doc.View("C");
        // b is already 1:50 and ctl is controlled by template T, so each lands in a different
        // skip.
        doc.Edit(() => { b.Scale = 50; ctl.ViewTemplateId = t.Id; });
        Assert.Equal("Set 1:50 on 1 view, 1 skipped (already 1:50), 1 skipped (template-controlled or not supported)",
            HubRun.Action(doc, "view.scale").Set(("scale", 50)).RunOn(doc, new[] { a, b, ctl }));
        Assert.Equal(50, a.Scale);
        // When every target is skipped, the summary becomes a single refusal.
        Assert.Equal("Scale is controlled by a template or not supported on these views", HubRun.Action(doc, "view.scale").Set(("scale", 20)).RunOn(doc, new[] { ctl }));
        // Detail level is a separate setting from scale, so a and b both take Fine.
        Assert.Equal("Set Fine on 2 views, 1 skipped (template-controlled or not supported)", HubRun.Action(doc, "view.detail").Set(("level", "Fine")).RunOn(doc, new[] { a, b, ctl }));
        Assert.Equal(ViewDetailLevel.Fine, b.DetailLevel);
        var d = doc.View("D", ViewType.DraftingView);
        // A drafting view does not take a discipline, so d is skipped in the same way as a
        // template-controlled view.
        Assert.Equal("Set Structural on 1 view, 1 skipped (template-controlled or not supported)", HubRun.Action(doc, "view.discipline").Set(("discipline", "Structural")).RunOn(doc, new[] { a, d }));
        Assert.Equal(ViewDiscipline.Structural, a.Discipline);
    }

    [Fact]
    public void Align_viewports_moves_each_first_viewport_to_the_reference()
    {
        var doc = new Document();
        var s1 = doc.Sheet("A1", "One"); var s2 = doc.Sheet("A2", "Two"); var s3 = doc.Sheet("A3", "Three");
        // The first sheet's viewport centre, (1, 2), is where every other sheet's first viewport
        // is moved.
        doc.Place(s1, doc.View("V1"), new XYZ(1, 2, 0));
        var vp2 = doc.Place(s2, doc.View("V2"), new XYZ(5, 5, 0));
        Assert.Equal("Aligned 1 viewport to A1, 1 skipped (no viewport)", HubRun.Action(doc, "sheet.align").RunOn(doc, new[] { s1, s2, s3 }));
        Assert.True(vp2.GetBoxCenter().IsAlmostEqualTo(new XYZ(1, 2, 0)));
        Assert.Equal("Pick at least two sheets", HubRun.Action(doc, "sheet.align").RunOn(doc, new[] { s1 }));
        // The first sheet picked is the reference, so with s3 first there is nothing to align to.
        Assert.Equal("A3 has no viewport to align to", HubRun.Action(doc, "sheet.align").RunOn(doc, new[] { s3, s1 }));
    }

    [Fact]
    public void Renumber_shifts_within_targets_and_refuses_a_clash_outside()
    {
        var doc = new Document();
        var a = doc.Sheet("A102", "First"); var b = doc.Sheet("A101", "Second"); doc.Sheet("A200", "Other");
        // b, which has the lower current number, is numbered first: b gets A102 and a gets A103.
        // a's old A102 does not count as a clash because a is also a target.
        Assert.Equal("Renumbered 2 sheets (A102–A103)", HubRun.Action(doc, "sheet.renumber").Set(("prefix", "A"), ("start", 102)).RunOn(doc, new[] { a, b }));
        Assert.Equal(("A102", "A103"), (b.SheetNumber, a.SheetNumber));
        // a200 clashes with A200 outside the targets, so number comparison ignores case. The run
        // is refused and b keeps A102.
        Assert.Equal("a200 is already used by a sheet outside the targets", HubRun.Action(doc, "sheet.renumber").Set(("prefix", "a"), ("start", 200)).RunOn(doc, new[] { b }));
        Assert.Equal("A102", b.SheetNumber);
    }

    [Fact]
    public void Rename_sheets_adds_a_prefix_and_keeps_numbers()
    {
        var doc = new Document();
        var s = doc.Sheet("A1", "Plan");
        // Prefix / suffix mode changes only the name; the number stays.
        Assert.Equal("Renamed 1 sheet", HubRun.Action(doc, "sheet.rename").Set(("mode", "Prefix / suffix"), ("prefix", "GA-")).RunOn(doc, new[] { s }));
        Assert.Equal(("GA-Plan", "A1"), (s.Name, s.SheetNumber));
    }

    [Fact]
    public void Cleanup_deletes_unplaced_views_and_empty_sheets_but_keeps_the_protected_ones()
    {
        var doc = new Document();
        var sheet = doc.Sheet("A1", "Full");
        var placed = doc.View("Placed"); doc.Place(sheet, placed, XYZ.Zero);
        var parent = doc.View("Parent");
        View dep = null;
        // Duplicating as a dependent changes the model, so it runs in doc.Edit, and the returned
        // id is looked up to get the view.
        doc.Edit(() => dep = (View)doc.GetElement(parent.Duplicate(ViewDuplicateOption.AsDependent)));
        doc.Place(doc.Sheet("A2", "Dep"), dep, XYZ.Zero);
        var active = doc.View("Active"); doc.ActiveView = active;
        var loose = doc.View("Loose"); doc.View("Sched", ViewType.Schedule); doc.View("T", template: true);
        // Only Loose is deleted. Parent stays even though it is on no sheet, and so do the placed
        // and active views.
        Assert.Equal("Deleted 1 unplaced view, 4 views kept (on sheets, active or protected)", HubRun.Action(doc, "view.cleanup").RunOn(doc));
        Assert.False(loose.IsValidObject);
        Assert.True(parent.IsValidObject && active.IsValidObject && placed.IsValidObject);

        var empty = doc.Sheet("A3", "Empty"); var withSchedule = doc.Sheet("A4", "Schedule");
        doc.Add(new ScheduleSheetInstance(doc) { OwnerViewId = withSchedule.Id });
        var revisionsOnly = doc.Sheet("A5", "Title block revisions");
        // A plain schedule instance keeps A4. A title block revision schedule alone does not count
        // as content, so A5 goes along with the empty A3.
        doc.Add(new ScheduleSheetInstance(doc) { OwnerViewId = revisionsOnly.Id, IsTitleblockRevisionSchedule = true });
        Assert.Equal("Deleted 2 empty sheets, 3 sheets kept", HubRun.Action(doc, "sheet.cleanup").RunOn(doc));
        Assert.False(empty.IsValidObject || revisionsOnly.IsValidObject);
        // A second run finds nothing and says so rather than reporting zero deleted.
        Assert.Equal("Nothing to delete: no empty sheets", HubRun.Action(doc, "sheet.cleanup").RunOn(doc));
    }
}
