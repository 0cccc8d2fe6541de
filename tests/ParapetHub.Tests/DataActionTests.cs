/*
 * Tests the data actions that edit parameter text and numbers on walls and doors (replace, set,
 * copy, combine, math, clear, trim, sequence, type to instance and case), plus the helpers
 * TrySetParameter and Expand. Actions are configured through Set and run through RunOn on the
 * class's own document. TestExtensions supplies Also for inline setup and Tx to wrap direct
 * parameter writes in a transaction.
 */
using Autodesk.Revit.DB;
using RevitElementHub.Hub;
using RevitElementHub.Hub.Actions;
using Xunit;

namespace ParapetHub.Tests;

public class DataActionTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets an empty document.
    /// </summary>
    readonly Document doc = new();

    /// <summary>
    /// Builds a Generic 200 wall with its mark, an empty Description and the given Comments.
    /// </summary>
    Element Wall(string mark, string comments = "") =>
        doc.Instance(BuiltInCategory.OST_Walls, "Basic Wall", "Generic 200", mark).With("Description", "").Also(e => e.LookupParameter("Comments").Init(comments));

    static string Text(Element e, string name) => e.LookupParameter(name).AsString();

    [Fact]
    public void Replace_changes_text_ignoring_case_and_skips_read_only_values()
    {
        var a = Wall("W1", "Old wall, old door");
        var b = doc.Instance(BuiltInCategory.OST_Walls, "Basic Wall", "Generic 200").With("Note", "old", readOnly: true);
        // OLD matches both Old and old regardless of case, and each is replaced by new exactly as
        // typed. Only the columns named in VisibleParameters are touched, and b's read-only Note
        // is skipped.
        var r = HubRun.Action(doc, "data.replace").Set(("find", "OLD"), ("replace", "new"))
            .RunOn(doc, new[] { a, b }, fill: c => c.VisibleParameters = new[] { "Comments", "Note" });
        Assert.Equal("Replaced in 1 value on 1 element, 1 skipped (read-only)", r);
        Assert.Equal("new wall, new door", Text(a, "Comments"));
        Assert.Equal("old", Text(b, "Note"));
    }

    [Fact]
    public void Set_writes_a_type_parameter_once_when_the_instances_lack_it()
    {
        var a = Wall("W1");
        var b = Wall("W2");
        var type = (ElementType)doc.GetElement(a.GetTypeId());
        type.With("Fire Rating", "");
        var door = doc.Instance(BuiltInCategory.OST_Doors, "Single", "900");
        // a and b share one type, so Fire Rating is written once, on the type; the door is skipped
        // for lacking the parameter.
        var r = HubRun.Action(doc, "data.set").Set(("param", "Fire Rating"), ("value", "2h"), ("type", true)).RunOn(doc, new[] { a, b, door });
        Assert.Equal("Set Fire Rating on 0 elements and 1 type, 1 skipped (no such parameter)", r);
        Assert.Equal("2h", Text(type, "Fire Rating"));
    }

    [Fact]
    public void Copy_copies_one_parameter_into_another_and_refuses_the_same_one()
    {
        var a = Wall("W1");
        var copy = HubRun.Action(doc, "data.copy");
        Assert.Equal("Copied Mark → Comments on 1 element", copy.Set(("source", "Mark"), ("target", "Comments")).RunOn(doc, new[] { a }));
        Assert.Equal("W1", Text(a, "Comments"));
        // Set keeps earlier inputs, so source is still Mark and now equals the target.
        Assert.Equal("Source and target are the same parameter", copy.Set(("target", "Mark")).RunOn(doc, new[] { a }));
    }

    [Fact]
    public void Combine_joins_two_values_into_a_text_parameter()
    {
        var a = Wall("W1", "north");
        var r = HubRun.Action(doc, "data.combine").Set(("s1", "Mark"), ("s2", "Comments"), ("target", "Description")).RunOn(doc, new[] { a });
        Assert.Equal("Combined into Description on 1 element", r);
        // The two values are joined with " - ".
        Assert.Equal("W1 - north", Text(a, "Description"));
    }

    [Fact]
    public void Math_adds_in_display_units_rounds_integers_and_refuses_a_zero_divisor()
    {
        doc.LengthUnit = UnitTypeId.Millimeters;
        var a = Wall("W1").With("Unconnected Height", 10.0, type: SpecTypeId.Length).With("Count", 7).With("Visible", true);
        var math = HubRun.Action(doc, "data.math");
        // Inputs are in display millimetres: 304.8 mm is 1 ft, so 10 ft becomes 11.
        Assert.Equal("Add 304.8 on Unconnected Height for 1 element", math.Set(("param", "Unconnected Height"), ("value", "304.8")).RunOn(doc, new[] { a }));
        Assert.Equal(11.0, a.LookupParameter("Unconnected Height").AsDouble(), 6);
        Assert.Equal("Multiply 0.5 on Count for 1 element", math.Set(("param", "Count"), ("op", "Multiply"), ("value", "0.5")).RunOn(doc, new[] { a }));
        // 7 × 0.5 = 3.5 is rounded to the integer 4.
        Assert.Equal(4, a.LookupParameter("Count").AsInteger());
        // op and value carry over from the previous Set, and a yes/no parameter is refused.
        Assert.Equal("Multiply 0.5 on Visible for 0 elements, 1 skipped (yes/no parameter)", math.Set(("param", "Visible")).RunOn(doc, new[] { a }));
        // A zero divisor is refused for the whole run.
        Assert.Equal("Cannot divide by 0", math.Set(("op", "Divide"), ("value", "0")).RunOn(doc, new[] { a }));
    }

    [Fact]
    public void Clear_empties_values_and_counts_the_empty_ones()
    {
        var a = Wall("W1", "note");
        var b = Wall("W2");
        // b's Comments is already empty, so it is counted as such rather than as cleared.
        Assert.Equal("Cleared Comments on 1 element, 1 already empty", HubRun.Action(doc, "data.clear").Set(("param", "Comments")).RunOn(doc, new[] { a, b }));
        Assert.Equal("", Text(a, "Comments"));
    }

    [Fact]
    public void Trim_strips_every_shown_text_column()
    {
        var a = Wall(" W1 ", "note  ");
        var r = HubRun.Action(doc, "data.trim").RunOn(doc, new[] { a }, fill: c => c.VisibleParameters = new[] { "Mark", "Comments" });
        Assert.Equal("Trimmed 2 values on 1 element", r);
        Assert.Equal(("W1", "note"), (Text(a, "Mark"), Text(a, "Comments")));
        // With no param input and no visible columns, there is nothing to trim.
        Assert.Equal("No parameter given and no columns shown in the grid", HubRun.Action(doc, "data.trim").RunOn(doc, new[] { a }));
    }

    [Fact]
    public void Sequence_numbers_the_targets_by_location()
    {
        // The walls are made at x 3, 1 and 2, and numbering follows location, so they get 03, 01
        // and 02, padded to two digits.
        var walls = new[] { 3.0, 1.0, 2.0 }.Select(x => Wall("").Also(e => e.Location = new LocationPoint(new XYZ(x, 0, 0)))).ToList();
        var r = HubRun.Action(doc, "data.sequence").Set(("prefix", "W-"), ("pad", 2)).RunOn(doc, walls);
        Assert.Equal("Numbered 3 elements (1 to 3)", r);
        Assert.Equal(new[] { "W-03", "W-01", "W-02" }, walls.Select(w => Text(w, "Mark")));
        Assert.Equal("Step cannot be 0", HubRun.Action(doc, "data.sequence").Set(("step", 0)).RunOn(doc, walls));
    }

    [Fact]
    public void Type_to_instance_copies_the_type_value_and_counts_missing_sides()
    {
        var a = Wall("W1").With("Fire Rating", "");
        var b = Wall("W2");
        ((ElementType)doc.GetElement(a.GetTypeId())).With("Fire Rating", "1h");
        var door = doc.Instance(BuiltInCategory.OST_Doors, "Single", "900");
        var r = HubRun.Action(doc, "data.type2inst").Set(("param", "Fire Rating")).RunOn(doc, new[] { a, b, door });
        // b's instance lacks Fire Rating although its type has it, while the door's type lacks it.
        Assert.Equal("Copied Fire Rating from type on 1 element, 1 skipped (type has no such parameter), 1 skipped (instance has no such parameter)", r);
        Assert.Equal("1h", Text(a, "Fire Rating"));
    }

    [Fact]
    public void Case_changes_text_to_title_case()
    {
        var a = Wall("W1", "NORTH wall");
        var b = Wall("W2", "");
        Assert.Equal("Title case on Comments for 1 element, 1 unchanged",
            HubRun.Action(doc, "data.case").Set(("param", "Comments"), ("mode", "Title")).RunOn(doc, new[] { a, b }));
        // b's empty Comments stays as it is and counts as unchanged.
        Assert.Equal("North Wall", Text(a, "Comments"));
    }

    [Fact]
    public void TrySetParameter_converts_by_storage_type_and_says_why_it_refuses()
    {
        doc.LengthUnit = UnitTypeId.Millimeters;
        var level = doc.Level("Level 2", 10);
        var e = Wall("W1").With("Height", 0.0, type: SpecTypeId.Length).With("Count", 0).With("Visible", false)
            .With("Base", ElementId.InvalidElementId).With("Locked", "x", readOnly: true);
        // Writes go through doc.Tx, so each parameter value is set inside a transaction.
        string Try(string name, string text) => doc.Tx(() =>
            DataActions.TrySetParameter(doc, e.LookupParameter(name), text, out var err) ? "ok" : err);

        // Text is stored trimmed.
        Assert.Equal("ok", Try("Comments", "  padded  "));
        Assert.Equal("padded", Text(e, "Comments"));
        // A bare number is read in the display unit, so 3048 mm = 10 ft; a unit suffix overrides
        // it, so 1 m = 1 / 0.3048 ft.
        Assert.Equal("ok", Try("Height", "3048"));
        Assert.Equal(10.0, e.LookupParameter("Height").AsDouble(), 6);
        Assert.Equal("ok", Try("Height", "1 m"));
        Assert.Equal(1 / 0.3048, e.LookupParameter("Height").AsDouble(), 6);
        Assert.Equal("not a number", Try("Height", "tall"));
        Assert.Equal("ok", Try("Count", "12"));
        Assert.Equal(12, e.LookupParameter("Count").AsInteger());
        Assert.Equal("not a whole number", Try("Count", "1.5"));
        Assert.Equal("ok", Try("Visible", "Yes"));
        Assert.Equal(1, e.LookupParameter("Visible").AsInteger());
        Assert.Equal("not yes/no", Try("Visible", "maybe"));
        // Element ids accept a case-insensitive level name or a numeric id; an unknown name gets
        // an error listing the kinds searched.
        Assert.Equal("ok", Try("Base", "level 2"));
        Assert.Equal(level.Id, e.LookupParameter("Base").AsElementId());
        Assert.Equal("ok", Try("Base", level.Id.Value.ToString()));
        Assert.Equal("no element with id 99999", Try("Base", "99999"));
        Assert.Equal("no level, material, phase or type named \"Roof\"", Try("Base", "Roof"));
        Assert.Equal("read-only", Try("Locked", "y"));
        // Missing is not on the element and is reported as such.
        Assert.Equal("no such parameter", Try("Missing", "y"));
    }

    [Fact]
    public void Expand_fills_the_named_tokens_then_instance_and_type_parameters()
    {
        var level = doc.Level("Level 1", 0);
        var e = Wall("W7", "east");
        e.LevelId = level.Id;
        ((ElementType)doc.GetElement(e.GetTypeId())).With("Fire Rating", "1h").With("Comments", "type note");
        // Named tokens are filled first, then instance values (Comments gives east, not the type's
        // note), then type values (Fire Rating); the unknown {n} is left as written.
        Assert.Equal($"Generic 200|Basic Wall|Level 1|W7|{e.Id.Value}|east|1h|{{n}}",
            DataActions.Expand(doc, e, "{Type}|{Family}|{Level}|{Mark}|{Id}|{Comments}|{Fire Rating}|{n}"));
    }
}

static class TestExtensions
{
    /// <summary>
    /// Runs act on x and returns x, so setup can be chained inside an expression.
    /// </summary>
    public static T Also<T>(this T x, Action<T> act) { act(x); return x; }

    /// <summary>A change to the model made the way Revit allows it: inside a transaction.</summary>
    public static T Tx<T>(this Document doc, Func<T> change)
    {
        // The transaction is committed after change returns; if change throws, it is disposed
        // without Commit.
        using var t = new Transaction(doc, "test");
        t.Start();
        var r = change();
        t.Commit();
        return r;
    }

    /// <summary>
    /// Adapts an Action to the Func overload by returning a dummy 0.
    /// </summary>
    public static void Tx(this Document doc, Action change) => doc.Tx(() => { change(); return 0; });
}
