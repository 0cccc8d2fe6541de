using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitElementHub.Hub;

// Tests share the user's data folder (recipes, licences) and process settings, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ParapetHub.Tests;

/// <summary>Runs a Hub action as HubViewModel.RunAction does: the catalog of the model, the ticked
/// targets of the action's categories, its inputs checked, a transaction unless it is read-only.</summary>
public static class HubRun
{
    public static HubAction Action(Document doc, string key) =>
        HubActionCatalog.Build(doc).Actions.Single(a => a.Key == key);

    /// <summary>Sets inputs by key: text, number, bool, or a choice label.</summary>
    public static HubAction Set(this HubAction a, params (string key, object value)[] values)
    {
        foreach (var (key, value) in values)
        {
            switch (a.Inputs.Single(i => i.Key == key))
            {
                case HubTextInput t: t.Text = (string)value; break;
                case HubNumberInput n: n.Number = Convert.ToDouble(value); break;
                case HubCheckInput c: c.Checked = (bool)value; break;
                case HubChoiceInput ch: ch.Selected = value == null ? null : ch.Choices.Single(x => x.Label == (string)value); break;
            }
        }
        return a;
    }

    /// <summary>The result line, or the refusal's message when the action throws (the Hub shows "✗ " + it).</summary>
    public static string RunOn(this HubAction a, Document doc, IEnumerable<Element> targets = null, List<ElementId> checkedRows = null, bool preview = false, Action<HubRunContext> fill = null)
    {
        var all = (targets ?? Enumerable.Empty<Element>()).ToList();
        var applicable = a.NeedsTargets ? all.Where(e => a.AppliesToCategory(e.Category?.Id)).ToList() : new List<Element>();
        if (a.NeedsTargets && applicable.Count == 0) return "No matching targets";
        foreach (var inp in a.Inputs)
        {
            if (inp is HubTextInput t && t.Required && string.IsNullOrWhiteSpace(t.Text)) return t.Label + " is required";
            if (inp is HubChoiceInput ch && ch.Required && ch.Selected == null) return "Choose " + ch.Label.ToLowerInvariant();
            if (inp is HubNumberInput n && (n.Number < n.Min || n.Number > n.Max)) return n.Label + " out of range";
        }
        var app = new UIApplication(doc);
        var ctx = new HubRunContext
        {
            App = app, UiDoc = app.ActiveUIDocument, Doc = doc, Action = a, Targets = applicable,
            SkippedByCategory = a.NeedsTargets ? all.Count - applicable.Count : 0,
            CheckRows = ids => checkedRows?.AddRange(ids),
            LoadedIds = all.Select(e => e.Id).ToList(),
            IsPreview = preview,
        };
        // What else the Hub fills (grid columns, every action, history) when a test needs it.
        fill?.Invoke(ctx);
        try
        {
            if (preview) return a.Preview(ctx);
            if (a.ReadOnly) return a.Run(ctx);
            using var tr = new Transaction(doc, a.Title);
            tr.Start();
            try { var r = a.Run(ctx); tr.Commit(); return r; }
            catch { tr.RollBack(); throw; }
        }
        catch (HubActionException ex) { return ex.Message; }
    }
}

/// <summary>Small model pieces the tests build on.</summary>
public static class Model
{
    public static Category Cat(this Document doc, BuiltInCategory bic) => Category.GetCategory(doc, bic);

    /// <summary>A change to the model made in a transaction of its own.</summary>
    public static void Edit(this Document doc, Action change)
    {
        using var t = new Transaction(doc, "edit"); t.Start(); change(); t.Commit();
    }

    public static Level Level(this Document doc, string name, double elevation) =>
        doc.Add(new Level(doc) { Name = name, Elevation = elevation, Category = doc.Cat(BuiltInCategory.OST_Levels) });

    /// <summary>A parameter with a value, by built-in id or by name.</summary>
    public static T With<T>(this T e, string name, object value, BuiltInParameter bip = BuiltInParameter.INVALID, bool readOnly = false, ForgeTypeId type = null) where T : Element
    {
        var storage = value switch { string => StorageType.String, int or bool => StorageType.Integer, double => StorageType.Double, ElementId => StorageType.ElementId, _ => StorageType.String };
        if (value is bool) type ??= SpecTypeId.YesNo;
        e.AddParameter(new Parameter(name, storage, readOnly, bip, type)).Init(value);
        return e;
    }

    /// <summary>An instance of a category with its type (family name, type name).</summary>
    public static Element Instance(this Document doc, BuiltInCategory bic, string family, string type, string mark = null)
    {
        var t = doc.Elements.OfType<ElementType>().FirstOrDefault(x => x.Category?.BuiltInCategory == bic && x.FamilyName == family && x.Name == type)
                ?? doc.Add(new ElementType(doc) { Category = doc.Cat(bic), FamilyName = family, Name = type });
        var e = new Element(doc) { Category = doc.Cat(bic), Name = type };
        e.SetTypeIdInternal(t.Id);
        e.With("Mark", mark ?? "", BuiltInParameter.ALL_MODEL_MARK).With("Comments", "", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        return doc.Add(e);
    }
}
