/*
 * Checks the workset, phase, level, pinned and duplicate coordination actions, each on a fresh
 * document built inside the test. Every test asserts the summary text and the parameter values
 * written.
 */
using Autodesk.Revit.DB;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;
using P = Autodesk.Revit.DB.BuiltInParameter;

namespace ParapetHub.Tests;

public class CoordinationActionTests
{
    [Fact]
    public void Move_to_workset_writes_the_workset_id_and_needs_worksharing()
    {
        var doc = new Document { IsWorkshared = true };
        doc.Worksets.Add(new Workset(new WorksetId(1), "Shell")); doc.Worksets.Add(new Workset(new WorksetId(2), "Interior"));
        // Workset membership is the integer ELEM_PARTITION_PARAM; c has no such parameter and is
        // reported as read-only.
        var a = doc.Put<Element>(OST_Walls).With("ws", 1, P.ELEM_PARTITION_PARAM);
        var b = doc.Put<Element>(OST_Walls).With("ws", 2, P.ELEM_PARTITION_PARAM);
        var c = doc.Put<Element>(OST_Walls);
        Assert.Equal("Moved 1 element to Interior, 1 already there, 1 skipped (workset read-only)", doc.Do("coord.workset", new[] { a, b, c }, ("ws", "Interior")));
        Assert.Equal(2, a.get_Parameter(P.ELEM_PARTITION_PARAM).AsInteger());
        var action = HubRun.Action(doc, "coord.workset").Set(("ws", "Shell"));
        // This action was created while the model was workshared, so clearing the flag makes the
        // run refuse; an action created afterwards is disabled with the same hint.
        doc.IsWorkshared = false;
        Assert.Equal("Model is not workshared", HubRun.RunOn(action, doc, new[] { a }));
        action = HubRun.Action(doc, "coord.workset");
        Assert.Equal((false, "Model is not workshared"), (action.IsEnabled, action.Hint));
    }

    [Theory]
    [InlineData("coord.phasecreated", P.PHASE_CREATED, "Phase Created", "Existing")]
    [InlineData("coord.phasedemolished", P.PHASE_DEMOLISHED, "Phase Demolished", "None")]
    public void Phase_actions_write_the_phase_parameter(string key, BuiltInParameter bip, string label, string pick)
    {
        var doc = new Document();
        // Phases are created as elements in the Views category.
        var existing = doc.Put<Phase>(OST_Views, "Existing"); var next = doc.Put<Phase>(OST_Views, "New Construction");
        var e = doc.Put<Element>(OST_Walls).With(label, next.Id, bip);
        // locked's read-only phase parameter makes it the one skipped element.
        var locked = doc.Put<Element>(OST_Walls).With(label, next.Id, bip, readOnly: true);
        Assert.Equal("Set " + label + " = " + pick + " on 1 element, 1 skipped (no phase or refused)", doc.Do(key, new[] { e, locked }, ("phase", pick)));
        // Picking None writes InvalidElementId, and any other pick writes that phase's id; the
        // second run finds the value already set and reports it unchanged.
        Assert.Equal(pick == "None" ? ElementId.InvalidElementId : existing.Id, e.get_Parameter(bip).AsElementId());
        Assert.Equal("Set " + label + " = " + pick + " on 0 elements, 1 unchanged", doc.Do(key, new[] { e }, ("phase", pick)));
    }

    [Fact]
    public void Set_level_uses_level_then_reference_level_of_family_instances()
    {
        var doc = new Document();
        var l1 = doc.Level("L1", 0); var l2 = doc.Level("L2", 10);
        var a = doc.Put<FamilyInstance>(OST_Furniture).With("Level", l1.Id, P.FAMILY_LEVEL_PARAM);
        // b's Level is read-only, so the action falls back to its Reference Level; the plain wall
        // is not a family instance and is skipped.
        var b = doc.Put<FamilyInstance>(OST_Furniture).With("Level", l1.Id, P.FAMILY_LEVEL_PARAM, readOnly: true).With("Reference Level", l1.Id, P.FAMILY_HOST_REFERENCE_LEVEL_PARAM);
        var wall = doc.Put<Element>(OST_Walls);
        Assert.Equal("Set level L2 on 2 elements, 1 skipped (not a family instance or level read-only)", doc.Do("coord.level", new[] { a, b, wall }, ("level", "L2")));
        Assert.Equal((l2.Id, l2.Id), (a.get_Parameter(P.FAMILY_LEVEL_PARAM).AsElementId(), b.get_Parameter(P.FAMILY_HOST_REFERENCE_LEVEL_PARAM).AsElementId()));
    }

    [Fact]
    public void Check_pinned_counts_pinned_targets()
    {
        var doc = new Document();
        var a = doc.Put<Element>(OST_Walls); var b = doc.Put<Element>(OST_Walls);
        doc.Edit(() => a.Pinned = true);
        Assert.Equal("1 element pinned of 2 (selected)", doc.Do("coord.checkpinned", new[] { a, b }));
    }

    [Fact]
    public void Duplicates_match_category_type_and_location_within_the_tolerance()
    {
        var doc = new Document();
        var t = doc.Type<ElementType>(OST_Furniture, "Desk", "A"); var u = doc.Type<ElementType>(OST_Furniture, "Desk", "B");
        // copy sits 0.005 from first with the same type, apart is 1 away, and other has another
        // type; line has a curve location, and the last element has no location at all.
        var first = doc.Put<Element>(OST_Furniture).Typed(t).At(1, 1);
        var copy = doc.Put<Element>(OST_Furniture).Typed(t).At(1.005, 1);
        var apart = doc.Put<Element>(OST_Furniture).Typed(t).At(2, 1);
        var other = doc.Put<Element>(OST_Furniture).Typed(u).At(1, 1);
        var line = doc.Put<Element>(OST_Furniture).Typed(t); line.Location = new LocationCurve(Line.CreateBound(new XYZ(0, 1, 0), new XYZ(2, 1, 0)));
        var all = new[] { first, copy, apart, other, line, doc.Put<Element>(OST_Furniture) };
        // At the default tolerance copy counts, giving 2 duplicates among the 5 located elements;
        // at tolerance 0 the 0.005 offset no longer matches and 1 duplicate remains.
        Assert.Equal("Found 2 duplicates in 5 elements (selected - use Delete to remove), 1 skipped (no location)", doc.Do("coord.duplicates", all));
        Assert.Equal("Found 1 duplicate in 5 elements (selected - use Delete to remove), 1 skipped (no location)", doc.Do("coord.duplicates", all, ("tol", 0)));
    }
}
