/*
 * Covers add-in startup, command availability, payload signatures, recipe capture and replay, tree
 * tick propagation and the CSV data provider, each through its public entry points. Startup output
 * is caught by swapping the static TaskDialog.Output writer, so that test restores it in a finally
 * block for the tests that run after it. Each recipe test builds its action from the Action
 * helper, because ApplyTo writes into the inputs it is given.
 */
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitElementHub.Hub;
using RevitElementHub.Licensing;
using RevitElementHub.Services;
using RevitElementHub.Views.Shell;
using Xunit;

namespace ParapetHub.Tests;

public class StartTests
{
    [Fact]
    public void Startup_stops_at_the_ribbon_icons_without_wpf_and_says_so()
    {
        var ui = new UIControlledApplication();
        var said = new StringWriter();
        // TaskDialog.Output is static, so the finally block puts Console.Out back even when an
        // assertion fails and later tests would otherwise write into this StringWriter.
        TaskDialog.Output = said;
        try
        {
            // OnStartup returns Result.Failed rather than throwing. By then the tab and exactly
            // one panel, Apps, exist, and the failure text has gone to the dialog writer.
            var result = new RevitElementHub.App().OnStartup(ui);
            Assert.Equal(Result.Failed, result);
            Assert.Contains("Parapet", ui.Tabs);
            Assert.Equal(new[] { "Apps" }, ui.GetRibbonPanels("Parapet").Select(p => p.Name));
            Assert.Contains("Failed to initialize Parapet", said.ToString());
        }
        finally { TaskDialog.Output = Console.Out; }
    }

    [Fact]
    public void Availability_class_named_by_the_app_buttons_exists_and_needs_a_document()
    {
        // The class is found by its full name with throwOnError true, so after a rename GetType
        // throws and the test fails. The buttons refer to it by string, so a compile alone would
        // not catch that.
        var type = typeof(RevitElementHub.App).Assembly.GetType("RevitElementHub.Views.Shell.ElementHubAvailability", true);
        var avail = (IExternalCommandAvailability)Activator.CreateInstance(type);
        // Only an open document decides the answer: an application without one gives false, and
        // one wrapping a Document gives true. The category set is empty in both calls.
        Assert.False(avail.IsCommandAvailable(new UIApplication(), new CategorySet()));
        Assert.True(avail.IsCommandAvailable(new UIApplication(new Document()), new CategorySet()));
    }

    [Fact]
    public void Signature_that_does_not_match_the_payload_is_refused()
    {
        // 256 zero bytes in unpadded base64url: trailing '=' dropped, '+' turned to '-', '/'
        // turned to '_'. This is well formed, but it does not match the payload.
        string sig = Convert.ToBase64String(new byte[256]).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.False(Signatures.Verify("{\"product\":\"hub\"}", sig));
        // Text that is not base64url gives false rather than an exception, and so does an empty
        // payload.
        Assert.False(Signatures.Verify("{\"product\":\"hub\"}", "not base64!"));
        Assert.False(Signatures.Verify("", sig));
        // Sha256Hex reads the stream to its end and returns the digest as 64 lowercase hex
        // characters, here for the UTF-8 bytes of abc.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
            Signatures.Sha256Hex(new MemoryStream(Encoding.UTF8.GetBytes("abc"))));
    }
}

public class RecipeTests
{
    /// <summary>
    /// The choice starts at index 1, so its selected label is Two. A new action is built on each
    /// call, so applying a step in one test cannot touch another.
    /// </summary>
    static HubAction Action() => new()
    {
        Key = "data.set", Title = "Set value",
        Inputs = new List<HubInput>
        {
            new HubTextInput("text", "Text", "hello"),
            new HubNumberInput("n", "Count", 1.5),
            new HubCheckInput("all", "All", true),
            new HubChoiceInput("pick", "Pick", HubChoice.Of("One", "Two"), 1),
        }
    };

    [Fact]
    public void Step_captures_inputs_as_text_and_applies_them_back()
    {
        // From stores each input as text under its key: 1.5 becomes "1.5", the tick becomes
        // "true", and the choice is kept by its label rather than its index.
        var step = HubRecipeStep.From(Action());
        Assert.Equal("hello", step.Inputs["text"]);
        Assert.Equal("1.5", step.Inputs["n"]);
        Assert.Equal("true", step.Inputs["all"]);
        Assert.Equal("Two", step.Inputs["pick"]);
        Assert.Equal("Set value (text hello, n 1.5, all ✓, pick Two)", step.Describe());

        var fresh = new HubAction { Key = "data.set", Title = "Set value", Inputs = new List<HubInput>
        {
            new HubTextInput("text", "Text"), new HubNumberInput("n", "Count"),
            new HubCheckInput("all", "All"), new HubChoiceInput("pick", "Pick", HubChoice.Of("one", "two")),
        } };
        // ApplyTo returns what it could not set, so an empty list means all four took. The fresh
        // choice labels are lower case and "Two" still selects "two", so label matching ignores
        // case.
        Assert.Empty(step.ApplyTo(fresh));
        Assert.Equal("hello", ((HubTextInput)fresh.Inputs[0]).Text);
        Assert.Equal(1.5, ((HubNumberInput)fresh.Inputs[1]).Number);
        Assert.True(((HubCheckInput)fresh.Inputs[2]).Checked);
        Assert.Equal("two", ((HubChoiceInput)fresh.Inputs[3]).Selected.Label);
    }

    [Fact]
    public void Replay_names_the_values_it_could_not_apply()
    {
        var step = new HubRecipeStep { Key = "data.set", Inputs = { ["n"] = "many", ["pick"] = "Three" } };
        var a = Action();
        var missed = step.ApplyTo(a);
        // A miss is named by the input's label: "many" is not a number, giving Count, and a
        // refused choice also carries its value, giving Pick = Three. The inputs text and all are
        // not in the step, so they are neither changed nor reported.
        Assert.Equal(new[] { "Count", "Pick = Three" }, missed);
        // A refused choice leaves the current selection, Two, in place.
        Assert.Equal("Two", ((HubChoiceInput)a.Inputs[3]).Selected.Label);
    }

    [Fact]
    public void Parse_takes_one_recipe_or_a_list_and_refuses_other_text()
    {
        string one = "{\"name\":\"Tidy\",\"steps\":[{\"key\":\"data.set\",\"title\":\"Set\",\"inputs\":{\"text\":\"x\"}}]}";
        var single = HubRecipeStore.Parse(one);
        Assert.Equal("Tidy", Assert.Single(single).Name);
        Assert.Equal("x", single[0].Steps[0].Inputs["text"]);

        // Leading spaces before an array are accepted. The middle entry, with an empty name and no
        // steps, is dropped, so Tidy and Again come back in order.
        var list = HubRecipeStore.Parse("  [" + one + ", {\"name\":\"\",\"steps\":[]}, " + one.Replace("Tidy", "Again") + "]");
        Assert.Equal(new[] { "Tidy", "Again" }, list.Select(r => r.Name));

        // Blank text, JSON holding no usable recipe, and text that is not JSON each throw
        // HubActionException with a message of their own.
        Assert.Contains("clipboard is empty", Assert.Throws<HubActionException>(() => HubRecipeStore.Parse("  ")).Message);
        Assert.Contains("No recipe", Assert.Throws<HubActionException>(() => HubRecipeStore.Parse("{\"Name\":\"x\"}")).Message);
        Assert.Contains("does not hold a recipe", Assert.Throws<HubActionException>(() => HubRecipeStore.Parse("hello")).Message);
    }
}

public class HubNodeTests
{
    /// <summary>
    /// Both links are set: ticks cascade down through Children and roll up through Parent.
    /// </summary>
    static HubNode Node(string name, HubNode parent = null)
    {
        var n = new HubNode { Name = name, Parent = parent };
        parent?.Children.Add(n);
        return n;
    }

    [Fact]
    public void Ticks_cascade_down_and_roll_up_as_mixed_then_full()
    {
        var cat = Node("Walls");
        var fam = Node("Basic Wall", cat);
        var t1 = Node("Generic 200", fam);
        var t2 = Node("Generic 300", fam);
        int raised = 0;
        // Events are counted on the root only, to show that a cascade raises CheckChanged there
        // once and not again as descendants roll back up.
        cat.CheckChanged += (_, _) => raised++;

        cat.IsChecked = true;
        Assert.True(t1.IsChecked == true && t2.IsChecked == true && fam.IsChecked == true);
        Assert.Equal(1, raised);

        // With one type off, the family becomes mixed, shown as null, and the mixed state rolls up
        // to the category.
        t1.IsChecked = false;
        Assert.Null(fam.IsChecked);
        Assert.Null(cat.IsChecked);

        // With both types off, the family and the category become false rather than null.
        t2.IsChecked = false;
        Assert.False(fam.IsChecked);
        Assert.False(cat.IsChecked);
        Assert.Same(cat, t2.Root);
    }
}

public class CsvProviderTests
{
    [Fact]
    public async Task Reads_rows_and_updates_them_by_key()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
        // A header plus two data rows: the blank line is skipped, and the quoted field keeps its
        // comma.
        File.WriteAllText(path, "Mark,Comments\nW1,old\n\nW2,\"kept, quoted\"\n");
        try
        {
            var csv = new CsvDataProvider(path);
            Assert.Equal(new[] { "Mark", "Comments" }, await csv.GetColumnNamesAsync("CSV File"));
            var rows = await csv.GetDataAsync("CSV File");
            Assert.Equal(2, rows.Count);
            Assert.Equal("kept, quoted", rows[1]["Comments"]);

            // Rows are matched on the Mark column, so only W1 changes and W2 keeps its quoted
            // value after a re-read.
            Assert.True(await csv.UpdateDataAsync("CSV File", new List<Dictionary<string, string>> { new() { ["Mark"] = "W1", ["Comments"] = "new" } }, "Mark"));
            rows = await csv.GetDataAsync("CSV File");
            Assert.Equal("new", rows[0]["Comments"]);
            Assert.Equal("kept, quoted", rows[1]["Comments"]);
            // No rows and a key column the file lacks give false rather than an exception.
            Assert.False(await csv.UpdateDataAsync("CSV File", new List<Dictionary<string, string>>(), "Nope"));
        }
        finally { File.Delete(path); }
    }
}
