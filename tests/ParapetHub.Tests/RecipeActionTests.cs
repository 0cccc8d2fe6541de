/*
 * Tests saving, managing and replaying recipes, which HubRecipeStore keeps in the file at
 * HubRecipeStore.Path. The class snapshots that file in a field initialiser and deletes it and its
 * .bak copy in the constructor, so each test starts with no recipes. Dispose writes the snapshot
 * back, or deletes again if there was none. Step and Store build and save a one-recipe store named
 * 'Checks', whose action key the catalog then offers.
 */
using Autodesk.Revit.DB;
using RevitElementHub.Hub;
using RevitElementHub.Hub.Actions;
using Xunit;

namespace ParapetHub.Tests;

/// <summary>Recipes live in the user's recipes.json: each test starts without one and puts back what was there.</summary>
public class RecipeActionTests : IDisposable
{
    /// <summary>
    /// Read before the constructor's Drop runs, so Dispose can restore what was there.
    /// </summary>
    readonly string _saved = File.Exists(HubRecipeStore.Path) ? File.ReadAllText(HubRecipeStore.Path) : null;
    readonly Document doc = new();
    readonly Element wall;

    public RecipeActionTests()
    {
        Drop();
        wall = doc.Instance(BuiltInCategory.OST_Walls, "Basic Wall", "Generic 200", "W1");
        wall.LookupParameter("Comments").Init("north");
    }

    public void Dispose()
    {
        if (_saved != null) File.WriteAllText(HubRecipeStore.Path, _saved);
        else Drop();
    }

    static void Drop() { foreach (var p in new[] { HubRecipeStore.Path, HubRecipeStore.Path + ".bak" }) if (File.Exists(p)) File.Delete(p); }

    static HubRecipeStep Step(string key, string title, params (string k, string v)[] inputs) =>
        new() { Key = key, Title = title, Inputs = inputs.ToDictionary(i => i.k, i => i.v) };

    static HubRecipe Store(params HubRecipeStep[] steps)
    {
        var store = new HubRecipeStore();
        var r = new HubRecipe { Name = "Checks", Steps = steps.ToList() };
        store.Recipes.Add(r);
        store.Save();
        return r;
    }

    [Fact]
    public void Save_turns_the_last_runs_into_a_recipe_that_refresh_offers()
    {
        var catalog = HubActionCatalog.Build(doc);
        var save = catalog.Actions.Single(a => a.Key == RecipeActions.SaveKey).Set(("name", "Marks"), ("steps", 1));
        Assert.Equal("Nothing to save - run some tools first", save.RunOn(doc));

        var set = catalog.Actions.Single(a => a.Key == "data.set").Set(("param", "Comments"), ("value", "checked"));
        // History holds a pin and then a set. With steps 1 only the latest entry, the set, is
        // saved, as its Comments input checked below shows.
        var history = new List<HubRecipeStep> { HubRecipeStep.From(catalog.Actions.Single(a => a.Key == "sel.pin")), HubRecipeStep.From(set) };
        Assert.Equal("Saved recipe 'Marks' with 1 step - it is now on the Recipes tab", save.RunOn(doc, fill: c => c.History = history));

        var fresh = RecipeActions.Refresh(catalog, catalog.Actions).Single();
        Assert.Equal("Marks", fresh.Title);
        // The refreshed action key is 'recipe.' followed by the name the fresh store finds the
        // recipe by.
        Assert.Equal("Comments", new HubRecipeStore().Find(fresh.Key["recipe.".Length..]).Steps.Single().Inputs["param"]);
        var choice = (HubChoiceInput)catalog.Actions.Single(a => a.Key == RecipeActions.ManageKey).Inputs.Single(i => i.Key == "recipe");
        Assert.Equal("Marks · 1 step", choice.Selected.Label);

        // A recipes file that can't be read is kept beside the one the next save writes.
        File.WriteAllText(HubRecipeStore.Path, "[{");
        Assert.StartsWith("Saved recipe 'Marks'", save.RunOn(doc, fill: c => c.History = history));
        Assert.Equal("[{", File.ReadAllText(HubRecipeStore.Path + ".bak"));
    }

    /// <summary>Manage recipes' run names WPF's clipboard, which can't load here: its preview shows what a run would do.</summary>
    [Fact]
    public void Manage_needs_no_new_name_to_delete_or_export()
    {
        Store(Step("sel.pin", "Pin"));
        var manage = HubActionCatalog.Build(doc).Actions.Single(a => a.Key == RecipeActions.ManageKey);
        // Previews list the recipe's steps numbered from 1.
        Assert.Equal("✗ Deletes 'Checks'\n→ 1. Pin", manage.Set(("what", "Delete")).RunOn(doc, preview: true));
        Assert.Equal("Copies 'Checks' as JSON\n→ 1. Pin", manage.Set(("what", "Export to clipboard")).RunOn(doc, preview: true));
        Assert.Equal("Renames 'Checks' to 'Pins'", manage.Set(("what", "Rename"), ("name", "Pins")).RunOn(doc, preview: true));
    }

    [Fact]
    public void A_recipe_replays_its_steps_skips_missing_tools_reports_unknown_choices_and_restores_inputs()
    {
        var r = Store(Step("data.set", "Set parameter value", ("param", "Comments"), ("value", "checked")),
                      Step("gone.tool", "Gone"),
                      Step("data.case", "Change case", ("param", "Comments"), ("mode", "Sentence")));
        var catalog = HubActionCatalog.Build(doc);
        var recipe = catalog.Actions.Single(a => a.Key == r.ActionKey);
        // AllActions gives the recipe the catalog it looks step keys up in, and gone.tool is not
        // among them.
        string Run() => recipe.RunOn(doc, new[] { wall }, fill: c => c.AllActions = catalog.Actions);

        // With dry on, each step is described against the targets without changing them.
        recipe.Set(("dry", true));
        Assert.StartsWith("Dry run only:\n1. Set parameter value: runs on 1 target", Run());
        Assert.Equal("north", wall.LookupParameter("Comments").AsString());

        recipe.Set(("dry", false));
        // Step 1 writes 'checked' and step 2's tool is missing. Step 3's mode 'Sentence' is not
        // accepted, so the case change runs as UPPER and the report says that input was not
        // restored.
        Assert.Equal("Ran 2 steps, 1 skipped (not applicable)\n" +
                     "1. Set parameter value: Set Comments on 1 element\n" +
                     "2. Gone: skipped - tool not available in this model\n" +
                     "3. Change case: UPPER case on Comments for 1 element (input not restored: Case = Sentence)",
            Run());
        Assert.Equal("CHECKED", wall.LookupParameter("Comments").AsString());
        // After the run, the data.set tool's first input is empty again, not left at the recipe's
        // 'Comments'.
        Assert.Equal("", ((HubTextInput)catalog.Actions.Single(a => a.Key == "data.set").Inputs[0]).Text);
    }

    [Fact]
    public void A_failing_step_stops_the_recipe_and_rolls_back_the_earlier_ones()
    {
        // Step 2 has an empty param, which data.set refuses.
        var r = Store(Step("data.clear", "Clear parameter", ("param", "Comments")), Step("data.set", "Set parameter value", ("param", "")));
        var catalog = HubActionCatalog.Build(doc);
        // The clear in step 1 is undone as well, so Comments keeps 'north'.
        Assert.Equal("Stopped at step 2 (Set parameter value): Parameter is required - nothing was changed",
            catalog.Actions.Single(a => a.Key == r.ActionKey).RunOn(doc, new[] { wall }, fill: c => c.AllActions = catalog.Actions));
        Assert.Equal("north", wall.LookupParameter("Comments").AsString());
    }
}
