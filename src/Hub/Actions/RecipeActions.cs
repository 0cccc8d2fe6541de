/*
 * Turns recent tool runs from the session history into named recipes, lets recipes be renamed,
 * deleted, exported or imported through the clipboard, and registers one runnable action per
 * stored recipe. The Save and Manage actions and the recipe actions built at registration share
 * one recipe store. Running a recipe goes through Execute. For each step it finds the tool by key
 * among all actions, applies the step's saved inputs to the tool, runs or previews it on the
 * targets that still exist, and then puts the tool's own inputs back. Selection steps can narrow
 * the targets that the later steps receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions
{
    /// <summary>
    /// Recipes are assembled from sessions (Save recipe - from the last runs in this
    /// session) and run all their steps against the current targets as one transaction.
    /// </summary>
    internal static class RecipeActions
    {
        public const string Group = "Recipes";
        /// <summary>
        /// LastRuns leaves these two keys, and any key starting with "recipe.", out of the history,
        /// so the recipe tools never become steps of a recipe.
        /// </summary>
        public const string SaveKey = "recipe.save";
        public const string ManageKey = "recipe.manage";

        public static void Register(HubActionCatalog c, Document doc)
        {
            // The Save and Manage closures and every action built at the end of Register all use
            // this one store instance. The Run handlers call Load before each edit.
            var store = new HubRecipeStore();

            c.Add(new HubAction
            {
                Key = SaveKey,
                Group = Group,
                Icon = "⊡",
                Title = "Save recipe…",
                ReadOnly = true,
                NeedsTargets = false,
                Description =
                    "Turn the last tool runs of this session (with their inputs) into a named " +
                    "recipe. It appears on this tab and runs all its steps on any targets in " +
                    "one undo.",
                Inputs =
                {
                    new HubTextInput("name", "Recipe name", "My recipe", required: true),
                    new HubNumberInput("steps", "Use the last … runs", 2, min: 1, max: 30),
                    new HubCheckInput("stop", "Stop at the first error (rolls everything back)", true)
                },
                Preview = ctx =>
                {
                    // Preview lists the same runs that Run would save, numbered from 1, so the
                    // user sees exactly what the recipe will contain.
                    var steps = LastRuns(ctx);
                    if (steps.Count == 0) return "Run some tools first - the recipe is made of the runs of this session (Save recipe itself is not a step).";
                    return HubCompat.Lines(steps.Select((s, i) => (i + 1) + ". " + s.Describe()), 30, "→ ") +
                        "\nSaves " + HubRunContext.N(steps.Count, "step") + " as '" + ctx.Text("name") + "'";
                },
                Run = ctx =>
                {
                    var name = ctx.RequireText("name", null);
                    var steps = LastRuns(ctx);
                    if (steps.Count == 0) throw new HubActionException("Nothing to save - run some tools first");
                    var recipe = new HubRecipe { Name = name, StopOnError = ctx.Flag("stop"), Steps = steps };
                    // Saving under a name that already exists, ignoring case, replaces the older
                    // recipe: saving "Tidy" removes a stored "tidy". The new recipe is added at
                    // the end of the list.
                    store.Load();
                    store.Recipes.RemoveAll(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                    store.Recipes.Add(recipe);
                    store.Save();
                    return "Saved recipe '" + name + "' with " + HubRunContext.N(steps.Count, "step") +
                        " - it is now on the Recipes tab";
                }
            });

            c.Add(new HubAction
            {
                Key = ManageKey,
                Group = Group,
                Icon = "⚙",
                Title = "Manage recipes",
                ReadOnly = true,
                NeedsTargets = false,
                Description = "Rename, delete, export a recipe to the clipboard as JSON, or import recipes from JSON in the clipboard (share them across the office).",
                Inputs =
                {
                    new HubChoiceInput("what", "Do", HubChoice.Of("Export to clipboard", "Import from clipboard", "Rename", "Delete"), 0, true),
                    new HubChoiceInput("recipe", "Recipe", RecipeChoices(store), 0, false),
                    new HubTextInput("name", "New name", null, required: false)
                },
                Preview = ctx =>
                {
                    var what = ctx.ChoiceText("what");
                    // The choices are told apart by their first word. In Preview, anything other
                    // than Import, Delete or Rename falls through to the Export text. In Run,
                    // anything other than Import, Export or Rename deletes.
                    if (what.StartsWith("Import"))
                    {
                        try
                        {
                            // If the clipboard cannot be read, an empty string is parsed. A
                            // HubActionException from Parse becomes the preview text instead of an
                            // error.
                            var parsed = HubRecipeStore.Parse(Clipboard());
                            return HubCompat.Lines(parsed.Select(r => r.Name + " · " + HubRunContext.N(r.Steps.Count, "step")), 8, "→ ") +
                                "\nImports " + HubRunContext.N(parsed.Count, "recipe");
                        }
                        catch (HubActionException e) { return e.Message; }
                    }
                    // The choice value is the recipe's Id, not its label; see RecipeChoices.
                    var recipe = store.Find(ctx.ChoiceValue("recipe") as string);
                    if (recipe == null) return "Choose a recipe.";
                    var steps = HubCompat.Lines(recipe.Steps.Select((s, i) => (i + 1) + ". " + s.Describe()), 12, "→ ");
                    if (what.StartsWith("Delete")) return "✗ Deletes '" + recipe.Name + "'\n" + steps;
                    if (what.StartsWith("Rename")) return "Renames '" + recipe.Name + "' to '" + ctx.Text("name") + "'";
                    return "Copies '" + recipe.Name + "' as JSON\n" + steps;
                },
                Run = ctx =>
                {
                    var what = ctx.ChoiceText("what");
                    // The store is reloaded before any change, so edits apply to the list as
                    // currently saved.
                    store.Load();
                    if (what.StartsWith("Import"))
                    {
                        var parsed = HubRecipeStore.Parse(Clipboard());
                        foreach (var r in parsed)
                        {
                            // Each imported recipe gets a new id made from the first 8 hex digits
                            // of a GUID, so it does not keep the id it was exported with. A stored
                            // recipe with the same name, ignoring case, is replaced, and so is an
                            // earlier recipe of the same name in the same import.
                            r.Id = Guid.NewGuid().ToString("N").Substring(0, 8);
                            store.Recipes.RemoveAll(x => string.Equals(x.Name, r.Name, StringComparison.OrdinalIgnoreCase));
                            store.Recipes.Add(r);
                        }
                        store.Save();
                        return "Imported " + HubRunContext.N(parsed.Count, "recipe") + ": " +
                            HubCompat.Names(parsed.Select(r => r.Name), 3);
                    }
                    // Every remaining choice needs a chosen recipe, so a missing one stops the run
                    // here.
                    var recipe = store.Find(ctx.ChoiceValue("recipe") as string)
                        ?? throw new HubActionException("Choose a recipe");
                    if (what.StartsWith("Export"))
                    {
                        // Writing to the clipboard can throw when another program holds it. The
                        // error is rethrown as a HubActionException.
                        try { System.Windows.Clipboard.SetText(store.Export(recipe)); }
                        catch (Exception ex) { throw new HubActionException("Clipboard is busy: " + HubCompat.Friendly(ex)); }
                        return "Copied '" + recipe.Name + "' as JSON - paste it to a colleague, who imports it here";
                    }
                    if (what.StartsWith("Rename"))
                    {
                        var name = ctx.RequireText("name", "New name");
                        // Rename changes the name in place and keeps the id.
                        recipe.Name = name;
                        store.Save();
                        return "Renamed to '" + name + "'";
                    }
                    // Only Delete reaches this point.
                    store.Recipes.Remove(recipe);
                    store.Save();
                    return "Deleted recipe '" + recipe.Name + "'";
                }
            });

            // Adds one runnable action per stored recipe. Each action closes over its recipe and
            // the shared store.
            foreach (var r in store.Recipes) c.Add(Build(r, store));
        }

        /// <summary>
        /// Rebuilds the recipe actions from the store and refreshes the recipe list
        /// of Manage recipes.
        /// </summary>
        public static List<HubAction> Refresh(HubActionCatalog catalog, IEnumerable<HubAction> current)
        {
            // Refresh works on a new store. It updates the Manage action's recipe list in place
            // and resets the selection to the first entry, then returns a fresh list of recipe
            // actions for the caller to put in place of the old ones.
            var store = new HubRecipeStore();
            var manage = current.FirstOrDefault(a => a.Key == ManageKey);
            // If the current actions have no Manage action, or it has no choice input keyed
            // "recipe", only the recipe actions are rebuilt.
            var choice = manage == null ? null : manage.Inputs.OfType<HubChoiceInput>().FirstOrDefault(i => i.Key == "recipe");
            if (choice != null)
            {
                choice.Choices = RecipeChoices(store);
                choice.Selected = choice.Choices.FirstOrDefault();
            }
            return store.Recipes.Select(r => Build(r, store)).ToList();
        }

        private static List<HubChoice> RecipeChoices(HubRecipeStore store)
        {
            // Recipes are listed alphabetically. The label shows the name and the step count, and
            // the value carries the Id used by Find.
            return store.Recipes.OrderBy(r => r.Name)
                .Select(r => new HubChoice(r.Name + " · " + HubRunContext.N(r.Steps.Count, "step"), r.Id))
                .ToList();
        }

        private static List<HubRecipeStep> LastRuns(HubRunContext ctx)
        {
            // Values of 0 or below are raised to 1. For example, with history A, B, Save, C and n
            // = 2, the filter gives A, B, C. Reversing gives C, B, A, taking two gives C, B, and
            // reversing again gives B, C.
            var n = Math.Max(1, ctx.Int("steps"));
            // Take the most recent n, oldest of those first.
            return ctx.History.Where(s => s.Key != SaveKey && s.Key != ManageKey && !s.Key.StartsWith("recipe."))
                .Reverse().Take(n).Reverse().ToList();
        }

        private static string Clipboard()
        {
            // Any failure reading the clipboard yields an empty string.
            try { return System.Windows.Clipboard.GetText(); } catch { return ""; }
        }

        // --- running a recipe ----------------------------------------------

        private static HubAction Build(HubRecipe r, HubRecipeStore store)
        {
            // With the dry-run box checked, Run goes through the same preview path as Preview and
            // adds a prefix, so nothing is executed except the selection steps, which Execute
            // always runs.
            return new HubAction
            {
                Key = r.ActionKey,
                Group = Group,
                Icon = "▶",
                Title = r.Name,
                Description = HubRunContext.N(r.Steps.Count, "step") + " on the current targets, one undo: " +
                    string.Join(" → ", r.Steps.Select(s => s.Title)) + ".",
                Confirm = "Runs " + HubRunContext.N(r.Steps.Count, "step") + " in one transaction - one Ctrl+Z reverts all of it.",
                Inputs = { new HubCheckInput("dry", "Only show what each step would do", false) },
                Preview = ctx => Execute(ctx, r, preview: true),
                Run = ctx => ctx.Flag("dry") ? "Dry run only:\n" + Execute(ctx, r, preview: true) : Execute(ctx, r, preview: false)
            };
        }

        private static string Execute(HubRunContext ctx, HubRecipe r, bool preview)
        {
            var report = new StringBuilder();
            // The targets are copied into a local list so a selection step can replace it for the
            // steps that follow.
            var targets = ctx.Targets.ToList();
            int done = 0, skipped = 0, failed = 0;
            int step = 0;
            string summary;

            foreach (var s in r.Steps)
            {
                step++;
                // A step whose key matches no action is reported and counted as skipped; the rest
                // of the recipe still runs.
                var tool = ctx.AllActions.FirstOrDefault(a => a.Key == s.Key);
                var label = step + ". " + s.Title + ": ";
                if (tool == null)
                {
                    report.AppendLine(label + "skipped - tool not available in this model");
                    skipped++;
                    continue;
                }

                // The tool's current inputs are recorded before the step's saved inputs are
                // applied. Whatever ApplyTo reports it could not set is added to the step's report
                // line.
                var before = HubRecipeStep.From(tool);
                var notRestored = s.ApplyTo(tool);
                try
                {
                    // Elements deleted or invalidated by earlier steps are dropped before each
                    // step.
                    var live = targets.Where(e => e != null && e.IsValidObject).ToList();
                    // Tools that do not need targets receive every live target without filtering.
                    var applicable = tool.NeedsTargets ? live.Where(tool.AppliesTo).ToList() : live;
                    if (tool.NeedsTargets && applicable.Count == 0)
                    {
                        report.AppendLine(label + "skipped - no matching targets");
                        skipped++;
                        // The continue still passes through the finally block, so the tool's
                        // inputs are restored even for a skipped step.
                        continue;
                    }
                    List<ElementId> narrowed = null;
                    // Each step gets its own context. Log prefixes entries with the step title,
                    // and CheckRows captures the ids a step selects so Execute can narrow the
                    // targets.
                    var stepCtx = new HubRunContext
                    {
                        App = ctx.App, UiDoc = ctx.UiDoc, Doc = ctx.Doc,
                        Action = tool, Targets = applicable,
                        SkippedByCategory = live.Count - applicable.Count,
                        VisibleParameters = ctx.VisibleParameters,
                        IsPreview = preview,
                        LoadedIds = ctx.LoadedIds,
                        AllActions = ctx.AllActions, History = ctx.History,
                        Log = (el, detail) => ctx.Log(el, s.Title + ": " + detail),
                        CheckRows = ids =>
                        {
                            narrowed = ids.ToList();
                            // In a preview the narrowed ids are kept but not pushed to the visible
                            // check state.
                            if (!preview) ctx.CheckRows(narrowed);
                        }
                    };
                    // The selection steps always run, even in a preview, so that the
                    // targets they narrow to feed the following steps.
                    bool alwaysLive = tool.Key == "sel.byvalue" || tool.Key == "sel.invert";
                    string line;
                    // In a preview, ordinary tools only preview. Selection steps still run so that
                    // later previews see the narrowed targets.
                    if (!preview || alwaysLive)
                    {
                        line = tool.Run(stepCtx);
                    }
                    else if (tool.Preview != null)
                    {
                        line = tool.Preview(stepCtx);
                    }
                    else
                    {
                        // A tool without a Preview is described instead of run: report-only tools
                        // say so, and others give their target count.
                        line = tool.ReadOnly ? "(reports only)" : "runs on " + HubRunContext.N(applicable.Count, "target");
                    }
                    if (narrowed != null)
                    {
                        // Ids that no longer resolve to an element are dropped. The result becomes
                        // the target list for every following step.
                        targets = narrowed.Select(id => ctx.Doc.GetElement(id)).Where(e => e != null).ToList();
                    }
                    // Multi-line step output is indented so it stays under its numbered label.
                    report.AppendLine(label + line.Replace("\n", "\n   ") +
                        (notRestored.Count > 0 ? " (input not restored: " + string.Join(", ", notRestored) + ")" : ""));
                    done++;
                }
                catch (HubActionException e)
                {
                    failed++;
                    report.AppendLine(label + "✗ " + e.Message);
                    // In a real run with StopOnError, the exception leaves Execute and ends the
                    // recipe. Otherwise the failure is counted and the next step runs.
                    if (!preview && r.StopOnError)
                    {
                        before.ApplyTo(tool);
                        throw new HubActionException("Stopped at step " + step + " (" + s.Title + "): " + e.Message +
                            " - nothing was changed");
                    }
                }
                catch (Exception e)
                {
                    failed++;
                    report.AppendLine(label + "✗ " + HubCompat.Friendly(e));
                    if (!preview && r.StopOnError)
                    {
                        before.ApplyTo(tool);
                        throw new HubActionException("Stopped at step " + step + " (" + s.Title + "): " + HubCompat.Friendly(e) +
                            " - nothing was changed");
                    }
                }
                finally
                {
                    // This runs on every path: success, skip, failure and rethrow. The recipe's
                    // saved values therefore never remain in the tool's own inputs.
                    before.ApplyTo(tool);
                }
            }

            // The done count covers steps that produced a report line. Skipped steps are passed to
            // HubCompat.Skipped, and the failed count appears only when it is above zero.
            summary = (preview ? "Would run " : "Ran ") + HubRunContext.N(done, "step") +
                HubCompat.Skipped(skipped, "not applicable") +
                (failed > 0 ? ", " + failed + " failed" : "");

            // A preview puts the summary after the step lines; a real run puts it first.
            return preview
                ? report.ToString().TrimEnd() + "\n" + summary
                : summary + "\n" + report.ToString().TrimEnd();
        }
    }
}
