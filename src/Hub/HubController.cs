using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RevitElementHub.Hub
{
    /// <summary>
    /// One step of a recipe: an action key and title with its input values written down as text.
    /// Steps carry no element ids.
    /// </summary>
    public sealed class HubRecipeStep
    {
        /// <summary>HubAction.Inputs keys -> the value HubInput holds.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("inputs")]
        public Dictionary<string, string> Inputs { get; set; } = new Dictionary<string, string>();
        [System.Text.Json.Serialization.JsonPropertyName("key")]
        public string Key { get; set; }
        /// <summary>Written for a human reading the file.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("title")]
        public string Title { get; set; }
        public static HubRecipeStep From(HubAction a)
        {
            var s = new HubRecipeStep { Key = a.Key, Title = a.Title };
            // An action with null Inputs is treated as having none.
            foreach (HubInput i in a.Inputs ?? new List<HubInput>())
            {
                switch (i)
                {
                    case HubTextInput t: s.Inputs[i.Key] = t.Text ?? ""; break;
                    // Invariant culture keeps "1.5" readable on any locale; ApplyTo parses with
                    // the same culture.
                    case HubNumberInput n: s.Inputs[i.Key] = n.Number.ToString(CultureInfo.InvariantCulture); break;
                    case HubCheckInput c: s.Inputs[i.Key] = c.Checked ? "true" : "false"; break;
                    // Choices are stored by label, so a renamed choice no longer matches on
                    // replay.
                    case HubChoiceInput ch: s.Inputs[i.Key] = ch.Selected?.Label ?? ""; break;
                }
            }
            return s;
        }

        /// <summary>
        /// Loads a step's captured values back onto the current action's inputs. Returns the ones
        /// that could not be applied, so the caller can say which.
        /// </summary>
        public List<string> ApplyTo(HubAction a)
        {
            var missed = new List<string>();
            foreach (HubInput i in a.Inputs ?? new List<HubInput>())
            {
                // Inputs the step lacks keep their current value. Keys with no matching input are
                // ignored.
                if (!Inputs.TryGetValue(i.Key, out string v)) continue;
                switch (i)
                {
                    case HubTextInput t: t.Text = v; break;
                    case HubNumberInput n:
                        if (double.TryParse(v, System.Globalization.NumberStyles.Float,
                                CultureInfo.InvariantCulture, out double d)) n.Number = d;
                        else missed.Add(i.Label);
                        break;
                    // Any value other than "true" (in any case) unchecks.
                    case HubCheckInput c: c.Checked = string.Equals(v, "true", StringComparison.OrdinalIgnoreCase); break;
                    case HubChoiceInput ch:
                        // Match by label. No match keeps the current pick.
                        HubChoice match = ch.Choices.FirstOrDefault(x =>
                            string.Equals(x.Label, v, StringComparison.OrdinalIgnoreCase));
                        if (match != null) ch.Selected = match;
                        else if (v.Length > 0) missed.Add(i.Label + " = " + v);
                        break;
                }
            }
            return missed;
        }

        /// <summary>One line for the preview, e.g. `Add (phase DEF, type New, count 12)`.</summary>
        public string Describe()
        {
            IEnumerable<string> shown = Inputs
                .Where(kv => !string.IsNullOrEmpty(kv.Value) && kv.Value != "false")
                .Select(kv => kv.Key + " " + (kv.Value == "true" ? "✓" : kv.Value));
            return Title + (shown.Any() ? " (" + string.Join(", ", shown) + ")" : "");
        }
    }

    /// <summary>One saved play: a name, a stop-on-error switch, its steps in order.</summary>
    public sealed class HubRecipe
    {
        /// <summary>How it shows up as an action key.</summary>
        public string ActionKey => "recipe." + Id;
        [System.Text.Json.Serialization.JsonPropertyName("created")]
        public DateTime Created { get; set; } = DateTime.Now;
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 8);
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("steps")]
        public List<HubRecipeStep> Steps { get; set; } = new List<HubRecipeStep>();

        /// <summary>A failed step ends the play. On by default.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("stopOnError")]
        public bool StopOnError { get; set; } = true;
    }

    /// <summary>
    /// Recipes persist as JSON under the user's application data folder.
    /// </summary>
    public sealed class HubRecipeStore
    {
        public List<HubRecipe> Recipes { get; private set; } = new List<HubRecipe>();
        private bool loadFailed;
        public HubRecipeStore() { Load(); }
        public static string Path
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Parapet", "Hub", "recipes.json"); }
        }
        public void Load()
        {
            loadFailed = false;
            try
            {
                // A file holding JSON null gives an empty list. Any read or parse failure also
                // empties the list, and the next Save first keeps a copy of the file beside it.
                if (File.Exists(Path)) Recipes = JsonSerializer.Deserialize<List<HubRecipe>>(File.ReadAllText(Path), Opts) ?? new List<HubRecipe>();
            }
            catch { Recipes = new List<HubRecipe>(); loadFailed = true; }
            // Nameless or stepless recipes are dropped; Parse applies the same filter to clipboard
            // text.
            Recipes.RemoveAll(r => r == null || string.IsNullOrWhiteSpace(r.Name) || r.Steps == null || r.Steps.Count == 0);
        }
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                if (loadFailed && File.Exists(Path)) File.Copy(Path, Path + ".bak", true);
                loadFailed = false;
                File.WriteAllText(Path, JsonSerializer.Serialize(Recipes, Opts));
            }
            catch (Exception ex) { throw new HubActionException("Could not save recipes: " + HubCompat.Friendly(ex)); }
        }
        /// <summary>
        /// Null when absent. With duplicate ids, the first wins.
        /// </summary>
        public HubRecipe Find(string id) { return Recipes.FirstOrDefault(r => r.Id == id); }
        /// <summary>One recipe as the text the panel puts on the clipboard.</summary>
        public string Export(HubRecipe r) { return JsonSerializer.Serialize(r, Opts); }
        /// <summary>Text off the clipboard: one recipe or a list of them, same shape either way.</summary>
        public static List<HubRecipe> Parse(string json)
        {
            json = (json ?? "").Trim();
            if (json.Length == 0) throw new HubActionException("The clipboard is empty - copy a recipe's JSON first");
            try
            {
                // The text was trimmed above, so leading whitespace before "[" still selects the
                // list form.
                var all = json.StartsWith("[") ? JsonSerializer.Deserialize<List<HubRecipe>>(json, Opts)
                                              : new List<HubRecipe> { JsonSerializer.Deserialize<HubRecipe>(json, Opts) };
                all = (all ?? new List<HubRecipe>()).Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name) && r.Steps != null && r.Steps.Count > 0).ToList();
                if (all.Count == 0) throw new HubActionException("No recipe in the clipboard text");
                return all;
            }
            catch (JsonException ex) { throw new HubActionException("The clipboard does not hold a recipe: " + HubCompat.Friendly(ex)); }
        }
        /// <summary>
        /// Names come from JsonPropertyName, and matching is case-sensitive under these options, so
        /// "Name" does not bind to "name".
        /// </summary>
        static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { WriteIndented = true };
    }
}
