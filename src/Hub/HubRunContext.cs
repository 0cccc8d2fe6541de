using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitElementHub.Hub;

/// <summary>label shown in a picker plus the Revit value it stands for</summary>
public sealed class HubChoice
{
    public string Label { get; set; }
    public object Value { get; set; }

    public HubChoice(string label, object value)
    {
        Label = label;
        Value = value;
    }

    public override string ToString() => Label;

    public static List<HubChoice> Of(params string[] labels) =>
        labels.Select(l => new HubChoice(l, l)).ToList();

    /// <summary>
    /// lowest level first.
    /// </summary>
    public static List<HubChoice> Levels(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation)
            .Select(l => new HubChoice(l.Name, l.Id)).ToList();

    public static List<HubChoice> Types(Document doc, BuiltInCategory bic) =>
        new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsElementType()
            .Cast<ElementType>().OrderBy(t => t.FamilyName).ThenBy(t => t.Name)
            .Select(t => new HubChoice(TypeLabel(t), t.Id)).ToList();

    public static List<HubChoice> Types<T>(Document doc) where T : ElementType =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<ElementType>()
            .OrderBy(t => t.Name)
            .Select(t => new HubChoice(TypeLabel(t), t.Id)).ToList();

    public static List<HubChoice> Worksets(Document doc)
    {
        // a document without worksharing gives an empty list instead of querying worksets.
        if (!doc.IsWorkshared) return new List<HubChoice>();
        return new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset)
            .OrderBy(w => w.Name)
            .Select(w => new HubChoice(w.Name, w.Id.IntegerValue)).ToList();
    }

    public static List<HubChoice> ViewTemplates(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => v.IsTemplate)
            .OrderBy(v => v.Name)
            .Select(v => new HubChoice(v.Name, v.Id)).ToList();

    public static List<HubChoice> Revisions(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Revision)).Cast<Revision>()
            .OrderBy(r => r.SequenceNumber)
            .Select(r => new HubChoice(r.SequenceNumber + " · " + r.Description, r.Id)).ToList();

    public static List<HubChoice> Phases(Document doc) =>
        doc.Phases.Cast<Phase>().Select(p => new HubChoice(p.Name, p.Id)).ToList();

    private static string TypeLabel(ElementType t)
    {
        // family name in front of the type name, unless it is empty or just repeats it
        var fam = t.FamilyName;
        // e.g. family "Desk" with type "Large" gives "Desk : Large"; a type also named "Desk"
        // gives just "Desk".
        return !string.IsNullOrEmpty(fam) && fam != t.Name ? fam + " : " + t.Name : t.Name;
    }
}

/// <summary>what one run of an action gets: the document, the ticked targets and the values entered in its inputs</summary>
public sealed class HubRunContext
{
    public UIApplication App { get; set; }
    public UIDocument UiDoc { get; set; }
    public Document Doc { get; set; }
    public HubAction Action { get; set; }

    /// <summary>ticked elements, NOT the Revit selection</summary>
    public List<Element> Targets { get; set; } = new();

    /// <summary>how many elements were left out by category</summary>
    public int SkippedByCategory { get; set; }

    public View ActiveView => Doc.ActiveView;

    /// <summary>
    /// builds a new list on every access.
    /// </summary>
    public List<ElementId> TargetIds => Targets.Select(e => e.Id).ToList();

    /// <summary>property columns currently ticked in the tree — not every parameter Revit has on an element</summary>
    public IReadOnlyList<string> VisibleParameters { get; set; } = new List<string>();

    private HubInput Input(string key) => Action?.Inputs?.FirstOrDefault(i => i.Key == key);

    /// <summary>
    /// a missing input, or one of another kind, gives "" rather than null; the trim makes
    /// spaces-only count as empty in RequireText.
    /// </summary>
    public string Text(string key) => (Input(key) as HubTextInput)?.Text?.Trim() ?? "";
    /// <summary>
    /// a missing input gives 0, the same as an entered 0.
    /// </summary>
    public double Number(string key) => (Input(key) as HubNumberInput)?.Number ?? 0;
    /// <summary>
    /// Math.Round rounds halves to even by default: 2.5 gives 2, 3.5 gives 4.
    /// </summary>
    public int Int(string key) => (int)System.Math.Round(Number(key));
    public bool Flag(string key) => (Input(key) as HubCheckInput)?.Checked ?? false;

    public HubChoice Choice(string key) => (Input(key) as HubChoiceInput)?.Selected;

    public object ChoiceValue(string key) => Choice(key)?.Value;

    /// <summary>ElementId straight out, null when nothing's picked or the value isn't an id</summary>
    public ElementId ChoiceId(string key) => Choice(key)?.Value as ElementId;

    /// <summary>text-valued choices (workset name, type name) — falls back to the label when the value isn't text</summary>
    public string ChoiceText(string key) => Choice(key)?.Value as string ?? Choice(key)?.Label ?? "";

    /// <summary>required fields throw naming the input instead of trying to act on an empty string</summary>
    public string RequireText(string key, string what = null)
    {
        var v = Text(key);
        // the message names the input by the given name, then its label, then its key.
        if (v.Length == 0) throw new HubActionException((what ?? Input(key)?.Label ?? key) + " is required");
        return v;
    }

    public ElementId RequireId(string key, string what = null)
    {
        var id = ChoiceId(key);
        // an unpicked choice and InvalidElementId are both refused; the name is lowercased, e.g.
        // "Level" gives "Choose a level".
        if (id == null || id == ElementId.InvalidElementId) throw new HubActionException("Choose a " + (what ?? Input(key)?.Label ?? key).ToLowerInvariant());
        return id;
    }

    /// <summary>"3 elements" / "1 element"</summary>
    public static string N(int n, string singular, string plural = null) => n + " " + (n == 1 ? singular : plural ?? singular + "s");

    /// <summary>a length input in the document's units, as internal feet</summary>
    public double Length(string key) => RevitCompat.LengthToInternal(Doc, Number(key));

    /// <summary>a length in feet as the document shows it</summary>
    public string Len(double feet) => HubCompat.Len(Doc, feet);

    /// <summary>ticks these rows in the Hub's grid; a no-op unless the Hub sets it</summary>
    public System.Action<IEnumerable<ElementId>> CheckRows { get; set; } = ids => { };

    /// <summary>every element loaded in the Hub's grid</summary>
    public List<ElementId> LoadedIds { get; set; } = new();

    /// <summary>every action of the catalog, for recipes that replay them</summary>
    public IReadOnlyList<HubAction> AllActions { get; set; } = new List<HubAction>();

    /// <summary>the actions run in this Hub session, oldest first</summary>
    public List<HubRecipeStep> History { get; set; } = new();

    /// <summary>set while a recipe previews its steps</summary>
    public bool IsPreview { get; set; }

    /// <summary>per-element log line: element and detail</summary>
    public System.Action<string, string> Log { get; set; } = (element, detail) => { };
}
