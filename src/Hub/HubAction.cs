using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using RevitElementHub.Views.Shell;

namespace RevitElementHub.Hub;

/// <summary>One action shown in the Hub.</summary>
public sealed partial class HubAction : ObservableObject
{
    public string Key { get; set; }
    public string Group { get; set; }
    public string Icon { get; set; } = "▸";
    public string Title { get; set; }
    public string Description { get; set; }

    /// <summary>Null = any category.</summary>
    public BuiltInCategory[] Categories { get; set; }

    public bool NeedsTargets { get; set; } = true;

    public bool ReadOnly { get; set; }

    /// <summary>Marked actions (delete, pin changes...) get an explicit confirmation before running.</summary>
    public bool Destructive { get; set; }

    /// <summary>Explicit confirmation text when set.</summary>
    public string Confirm { get; set; }

    /// <summary>User inputs. Empty = simple action.</summary>
    public List<HubInput> Inputs { get; set; } = new();

    /// <summary>
    /// Inputs has a public setter and can be assigned null, so this checks for null as well as
    /// empty.
    /// </summary>
    public bool HasInputs => Inputs != null && Inputs.Count > 0;

    /// <summary>The action body. Throws HubActionException for a user-facing refusal (shown in the Result line).</summary>
    public System.Func<HubRunContext, string> Run { get; set; }

    /// <summary>What a run would do, without changing the model; null when the action has no preview.</summary>
    public System.Func<HubRunContext, string> Preview { get; set; }

    /// <summary>Works on model elements only, not on types.</summary>
    public bool ModelOnly { get; set; }

    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private bool _isApplicable = true;
    [ObservableProperty] private string _hint;
    [ObservableProperty] private string _result;
    [ObservableProperty] private bool _resultIsError;
    [ObservableProperty] private bool _isRunning;

    public ICommand RunCommand { get; set; }

    /// <summary>The glyph rendered in the action-list icon column, mapped from Key and Group by the shared
    /// <see cref="Glyphs"/> helper.</summary>
    public string Glyph => Glyphs.For(Key, Group);

    /// <summary>The display label built from Key and <see cref="Title"/> by the shared <see cref="Glyphs"/> helper.</summary>
    public string Label => Glyphs.Label(Key, Title);

    /// <summary>The UPPERCASE group name shown above every action.</summary>
    public string GroupUpper => (Group ?? "").ToUpperInvariant();

    /// <summary>
    /// With no category filter this returns true before the null check, even for a null or
    /// uncategorized element. With a filter, an element without a category never applies.
    /// </summary>
    public bool AppliesTo(Element e)
    {
        if (Categories == null || Categories.Length == 0) return true;
        if (e?.Category == null) return false;
        return AppliesToCategory(e.Category.Id);
    }

    /// <summary>Category-only applicability. Same category rule as <see cref="AppliesTo"/>, with ids compared
    /// via RevitCompat.</summary>
    public bool AppliesToCategory(ElementId categoryId)
    {
        if (Categories == null || Categories.Length == 0) return true;
        if (categoryId == null) return false;
        // The category id and each BuiltInCategory are compared as numeric id values, so both
        // sides are on the same scale.
        long v = RevitCompat.IdValue(categoryId);
        foreach (BuiltInCategory c in Categories)
            if (RevitCompat.IdValue(c) == v) return true;
        return false;
    }
}
