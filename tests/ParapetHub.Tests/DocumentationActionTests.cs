/*
 * Exercises the tagging, tag-alignment and sheet-revision actions against an in-memory Document.
 * Each test builds elements, runs an action by its key through HubRun and compares the returned
 * summary string word for word. The summaries carry a count for each skip reason, so a change to
 * wording or counting order breaks these assertions. Tagging and alignment depend on the
 * document's active view, which the tests set or switch before running.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Xunit;

namespace ParapetHub.Tests;

public class DocumentationActionTests
{
    /// <summary>
    /// Gives the element a 2 × 2 × 10 box starting at x, so its centre is (x + 1, 1, 5); for x = 0
    /// the expected tag head is (1, 1, 5).
    /// </summary>
    static Element Boxed(Element e, double x) { e.BoundingBox = new BoundingBoxXYZ(new XYZ(x, 0, 0), new XYZ(x + 2, 2, 10)); return e; }

    [Fact]
    public void Tag_untagged_uses_the_category_default_tag_at_the_box_centre()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); doc.ActiveView = plan;
        // There are two tag types in the door tag category, and the next call makes B the category
        // default, so the test shows the action takes the default rather than the first symbol
        // found.
        var first = doc.Add(new FamilySymbol(doc) { Category = doc.Cat(BuiltInCategory.OST_DoorTags), FamilyName = "Door Tag", Name = "A" });
        var chosen = doc.Add(new FamilySymbol(doc) { Category = doc.Cat(BuiltInCategory.OST_DoorTags), FamilyName = "Door Tag", Name = "B" });
        doc.Edit(() => doc.SetDefaultFamilyTypeId(new ElementId(BuiltInCategory.OST_DoorTags), chosen.Id));
        var d1 = Boxed(doc.Instance(BuiltInCategory.OST_Doors, "Door", "900"), 0);
        var d2 = Boxed(doc.Instance(BuiltInCategory.OST_Doors, "Door", "900"), 10);
        // This door gets no bounding box, and it is the one the summary counts as not visible in
        // view.
        var hidden = doc.Instance(BuiltInCategory.OST_Doors, "Door", "900");
        var room = doc.Add(new Room(doc) { Category = doc.Cat(BuiltInCategory.OST_Rooms) });
        // An existing plan tag on d2 makes it the already-tagged skip.
        doc.Add(new IndependentTag(doc) { OwnerViewId = plan.Id, TaggedIds = { d2.Id }, Category = doc.Cat(BuiltInCategory.OST_DoorTags) });
        var r = HubRun.Action(doc, "doc.tag.untagged").RunOn(doc, new[] { d1, d2, hidden, room });
        Assert.Equal("Tagged 1 element in Plan, 1 skipped (already tagged), 1 skipped (not visible in view), 1 skipped (rooms/spaces/areas)", r);
        var tag = doc.Elements.OfType<IndependentTag>().Single(t => t.TaggedIds.Contains(d1.Id));
        Assert.Equal((chosen.Id, plan.Id), (tag.GetTypeId(), tag.OwnerViewId));
        Assert.True(tag.TagHeadPosition.IsAlmostEqualTo(new XYZ(1, 1, 5)));

        // tag.all does not skip tagged elements: d1, tagged by the previous run, and d2 both
        // count, while the box-less door and the room are still skipped.
        Assert.Equal("Tagged 2 elements in Plan, 1 skipped (not visible in view), 1 skipped (rooms/spaces/areas)",
            HubRun.Action(doc, "doc.tag.all").RunOn(doc, new[] { d1, d2, hidden, room }));
        var wall = Boxed(doc.Instance(BuiltInCategory.OST_Walls, "Basic", "200"), 0);
        // No tag type exists for walls, so the action returns this message instead of a count.
        Assert.Equal("No tag family loaded for Walls", HubRun.Action(doc, "doc.tag.all").RunOn(doc, new[] { wall }));
        // On a sheet the action refuses to place any tags.
        doc.ActiveView = doc.Sheet("A1", "Sheet");
        Assert.Equal("Open a model view (plan, section, elevation, 3D …) to place tags", HubRun.Action(doc, "doc.tag.all").RunOn(doc, new[] { d1 }));
    }

    [Fact]
    public void Align_tags_matches_the_first_tag_on_one_axis()
    {
        var doc = new Document();
        var plan = doc.View("Plan"); doc.ActiveView = plan;
        // Local helper that places a door-category tag head at (x, y, 0) in the plan unless
        // another view is given.
        IndependentTag Tag(double x, double y, View v = null) => doc.Add(new IndependentTag(doc) { OwnerViewId = (v ?? plan).Id, TagHeadPosition = new XYZ(x, y, 0), Category = doc.Cat(BuiltInCategory.OST_DoorTags) });
        // a is the first target and c already shares a's y of 5, while b at y = 1 must move and
        // other lives in a different view.
        var a = Tag(0, 5); var b = Tag(3, 1); var c = Tag(6, 5); var other = Tag(1, 1, doc.View("Other"));
        var door = doc.Instance(BuiltInCategory.OST_Doors, "Door", "900");
        var r = HubRun.Action(doc, "doc.tag.align").RunOn(doc, new Element[] { a, b, c, other, door });
        Assert.Equal($"Aligned 1 tag to tag {a.Id}, 1 skipped (already aligned), 1 skipped (not a tag), 1 skipped (in another view)", r);
        // b keeps x = 3 and takes a's y = 5.
        Assert.True(b.TagHeadPosition.IsAlmostEqualTo(new XYZ(3, 5, 0)));
        // With fewer than two tags picked the action ends with this message, which still reports
        // how many targets were not tags.
        Assert.Equal("Pick at least two tags in Plan (1 targets are not tags)", HubRun.Action(doc, "doc.tag.align").RunOn(doc, new Element[] { a, door }));
    }

    [Fact]
    public void Revisions_are_added_to_and_removed_from_sheets_except_cloud_ones()
    {
        var doc = new Document();
        var rev = doc.Revision(1, "Issue");
        var s1 = doc.Sheet("A1", "One"); var s2 = doc.Sheet("A2", "Two"); var s3 = doc.Sheet("A3", "Three");
        // The cloud on s3 puts rev 1 there, so adding counts s3 as already on the sheet and
        // removing cannot take it off.
        doc.Add(new RevisionCloud(doc) { OwnerViewId = s3.Id, RevisionId = rev.Id });
        // The revision setting is picked by its label, which joins the sequence number and the
        // name with " · ".
        Assert.Equal("Added rev 1 (Issue) to 2 sheets, 1 skipped (already on sheet)", HubRun.Action(doc, "doc.rev.add").Set(("revision", "1 · Issue")).RunOn(doc, new[] { s1, s2, s3 }));
        Assert.Equal(new[] { rev.Id }, s1.GetAdditionalRevisionIds());
        Assert.Equal("All target sheets already carry rev 1 (Issue)", HubRun.Action(doc, "doc.rev.add").Set(("revision", "1 · Issue")).RunOn(doc, new[] { s1 }));
        // Only the additional revision on s1 is removed, and s3 keeps rev 1 because it comes from
        // the cloud.
        Assert.Equal("Removed rev 1 (Issue) from 1 sheet, 1 skipped (from a revision cloud)", HubRun.Action(doc, "doc.rev.remove").Set(("revision", "1 · Issue")).RunOn(doc, new[] { s1, s3 }));
        Assert.Empty(s1.GetAdditionalRevisionIds());
        // When every sheet carries the revision only through clouds, the action answers with
        // advice instead of a count.
        Assert.Equal("rev 1 (Issue) comes from revision clouds on these sheets; delete the clouds instead", HubRun.Action(doc, "doc.rev.remove").Set(("revision", "1 · Issue")).RunOn(doc, new[] { s3 }));
        // s1 lost rev 1 above, so there is nothing left to remove.
        Assert.Equal("None of the target sheets carries rev 1 (Issue)", HubRun.Action(doc, "doc.rev.remove").Set(("revision", "1 · Issue")).RunOn(doc, new[] { s1 }));
    }
}
