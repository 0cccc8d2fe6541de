/*
 * Checks two Hub helpers directly, without HubRun: how HubRunContext refuses missing required
 * inputs, and how HubCompat turns exceptions and failure lists into short text.
 */
using Autodesk.Revit.DB;
using RevitElementHub.Hub;
using RevitElementHub.Services;
using Xunit;

namespace ParapetHub.Tests;

public class HubRuleTests
{
    [Fact]
    public void Required_inputs_refuse_with_the_name_of_the_input()
    {
        var doc = new Document();
        var level = doc.Level("Level 1", 0);
        // The inputs are whitespace-only text, a choice list whose first entry carries
        // InvalidElementId, and an empty choice list with index −1.
        var action = new HubAction
        {
            Inputs =
            {
                new HubTextInput("find", "Find", "   "),
                new HubChoiceInput("level", "Level", new List<HubChoice> { new("none", ElementId.InvalidElementId), new("Level 1", level.Id) }),
                new HubChoiceInput("other", "Base level", new List<HubChoice>(), -1),
            },
        };
        var ctx = new HubRunContext { Doc = doc, Action = action };
        Assert.Equal("Find is required", Assert.Throws<HubActionException>(() => ctx.RequireText("find")).Message);
        Assert.Equal("Pattern is required", Assert.Throws<HubActionException>(() => ctx.RequireText("find", "Pattern")).Message);
        // Until a choice with a real id is selected, RequireId refuses with "Choose" followed by
        // the label in lower case.
        Assert.Equal("Choose a level", Assert.Throws<HubActionException>(() => ctx.RequireId("level")).Message);
        Assert.Equal("Choose a base level", Assert.Throws<HubActionException>(() => ctx.RequireId("other")).Message);
        // A key with no matching input falls back to the key itself as the label.
        Assert.Equal("missing is required", Assert.Throws<HubActionException>(() => ctx.RequireText("missing")).Message);
        ((HubChoiceInput)action.Inputs[1]).Selected = ((HubChoiceInput)action.Inputs[1]).Choices[1];
        Assert.Equal(level.Id, ctx.RequireId("level"));
    }

    [Fact]
    public void Failures_read_as_one_short_line()
    {
        Assert.Equal("failed", HubCompat.Friendly(null));
        Assert.Equal("Wall cannot be joined", HubCompat.Friendly(new Exception("Wall cannot be joined.\nDetails follow")));
        // 120 characters shrink to 87 plus an ellipsis.
        Assert.Equal(new string('x', 87) + "…", HubCompat.Friendly(new Exception(new string('x', 120))));

        var doc = new Document();
        var wall = doc.Instance(BuiltInCategory.OST_Walls, "Basic Wall", "Generic 200");
        var failed = new List<string>();
        HubCompat.Fail(failed, wall, new InvalidOperationException("Locked."));
        foreach (var x in new[] { "b", "c", "d", "e" }) failed.Add(x);
        Assert.Equal("", HubCompat.Failures(new List<string>()));
        // Five entries show the count, the first three and "+2" for the rest. The first entry
        // reads the id, the type name and the message without its period.
        Assert.Equal($", 5 failed ({wall.Id.Value} Generic 200: Locked; b; c +2)", HubCompat.Failures(failed));
    }
}
