/*
 * Tests the selection tools (select, isolate, hide, unhide, pin, unpin and delete) on two walls in
 * a fresh document whose active view is the plan 'Level 1', built by Walls. Each test checks the
 * result text and the view, pin or validity state left afterwards.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitElementHub.Hub;
using Xunit;

namespace ParapetHub.Tests;

public class SelectionActionTests
{
    static (Document doc, View view, Element a, Element b) Walls()
    {
        var doc = new Document();
        var view = doc.Add(new ViewPlan(doc) { Name = "Level 1" });
        doc.ActiveView = view;
        return (doc, view, doc.Instance(BuiltInCategory.OST_Walls, "Basic Wall", "Generic 200", "W1"),
                doc.Instance(BuiltInCategory.OST_Walls, "Basic Wall", "Generic 200", "W2"));
    }

    [Fact]
    public void Select_sets_the_revit_selection_and_shows_the_targets()
    {
        var (doc, _, a, b) = Walls();
        UIDocument ui = null;
        var r = HubRun.Action(doc, "sel.select").RunOn(doc, new[] { a, b }, fill: c => ui = c.UiDoc);
        Assert.Equal("Selected 2 elements", r);
        // fill keeps the UIDocument, so both the selection and the ids it was asked to show can be
        // checked.
        Assert.Equal(new[] { a.Id, b.Id }, ui.Selection.GetElementIds());
        Assert.Equal(new[] { a.Id, b.Id }, ui.Shown);
    }

    [Fact]
    public void Isolate_keeps_what_the_active_view_can_show_and_refuses_when_nothing_is_left()
    {
        var (doc, view, a, _) = Walls();
        var other = doc.Add(new ViewPlan(doc) { Name = "Level 2" });
        // note is owned by the other view, so Level 1 cannot show it.
        var note = doc.Add(new Element(doc) { Category = doc.Cat(BuiltInCategory.OST_Walls), OwnerViewId = other.Id });
        var isolate = HubRun.Action(doc, "sel.isolate");
        Assert.Equal("Isolated 1 element in Level 1", isolate.RunOn(doc, new[] { a, note }));
        Assert.Equal(new[] { a.Id }, view.TemporaryIsolated);
        // With note as the only target, nothing is left to isolate.
        Assert.Equal("None of the targets can be shown in Level 1", isolate.RunOn(doc, new[] { note }));
    }

    [Fact]
    public void Hide_skips_hidden_targets_and_unhide_shows_them_again()
    {
        var (doc, view, a, b) = Walls();
        Assert.Equal("Hidden 1 element", HubRun.Action(doc, "sel.hide").RunOn(doc, new[] { a }));
        // a is still hidden from the first run, so only b is hidden now.
        Assert.Equal("Hidden 1 element, 1 skipped (already hidden or not hideable)", HubRun.Action(doc, "sel.hide").RunOn(doc, new[] { a, b }));
        Assert.True(view.IsElementHidden(a.Id) && view.IsElementHidden(b.Id));

        Assert.Equal("Unhidden 2 elements", HubRun.Action(doc, "sel.unhide").RunOn(doc, new[] { a, b }));
        Assert.False(view.IsElementHidden(a.Id) || view.IsElementHidden(b.Id));
    }

    [Fact]
    public void Pin_and_unpin_count_only_the_changed_elements()
    {
        var (doc, _, a, b) = Walls();
        doc.Tx(() => a.Pinned = true);
        // a was pinned beforehand, so only b is counted.
        Assert.Equal("Pinned 1 element", HubRun.Action(doc, "sel.pin").RunOn(doc, new[] { a, b }));
        Assert.True(b.Pinned);
        doc.Tx(() => a.Pinned = false);
        Assert.Equal("Unpinned 1 element", HubRun.Action(doc, "sel.unpin").RunOn(doc, new[] { a, b }));
        Assert.False(a.Pinned || b.Pinned);
    }

    [Fact]
    public void Delete_skips_pinned_targets_unless_ticked()
    {
        var (doc, _, a, b) = Walls();
        var c = doc.Instance(BuiltInCategory.OST_Walls, "Basic Wall", "Generic 200", "W3");
        doc.Tx(() => c.Pinned = true);
        var delete = HubRun.Action(doc, "sel.delete");
        // When every target is pinned, the tool refuses instead of reporting 0 deleted.
        Assert.Equal("All targets are pinned", delete.RunOn(doc, new[] { c }));
        Assert.Equal("Deleted 2 elements, 1 skipped (pinned)", delete.RunOn(doc, new[] { a, b, c }));
        Assert.False(a.IsValidObject || b.IsValidObject);
        Assert.True(c.IsValidObject);
        // With unpin on, the pinned wall is deleted too.
        Assert.Equal("Deleted 1 element", delete.Set(("unpin", true)).RunOn(doc, new[] { c }));
        Assert.False(c.IsValidObject);
    }
}
