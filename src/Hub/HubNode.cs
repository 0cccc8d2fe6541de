using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RevitElementHub.Hub;

/// <summary>a node in the tree: category → family → type. its tick is tri-state, cascades down to the children and rolls up to the parent.</summary>
public partial class HubNode : ObservableObject
{
    /// <summary>
    /// Kind decides KindText: Category shows no label, Family shows "family", anything else shows
    /// "type".
    /// </summary>
    public HubNodeKind Kind { get; set; }

    public string CategoryName { get; set; }

    public string Name { get; set; }

    public ElementId CategoryId { get; set; }

    /// <summary>null = indeterminate (tri-state). category or family node.</summary>
    [ObservableProperty]
    private bool? _isChecked = false;

    [ObservableProperty]
    private int _count;

    [ObservableProperty]
    private bool _isExpanded;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>false when filtered out of view; the node stays in memory</summary>
    [ObservableProperty]
    private bool _isVisible = true;

    public ObservableCollection<HubNode> Children { get; } = new();

    /// <summary>type ids behind this node</summary>
    public List<ElementId> TypeIds { get; } = new();

    public string CountText => Count.ToString("N0");

    public string KindText => Kind == HubNodeKind.Category ? "" : Kind == HubNodeKind.Family ? "family" : "type";

    /// <summary>set while the tick is changed from code, so the change doesn't cascade, roll up or raise CheckChanged again</summary>
    internal bool Silent { get; set; }

    private void CascadeDown(bool v)
    {
        foreach (var c in Children)
        {
            // Silent stops the child's own change handler, so a cascade raises no per-node
            // CheckChanged and no roll-up from every child; the recursion below does the cascading
            // instead.
            c.Silent = true;
            c.IsChecked = v;
            c.Silent = false;
            c.CascadeDown(v);
        }
    }

    /// <summary>sets the tick from the children (all on, all off or mixed) and rolls up to the parent</summary>
    internal void RecomputeFromChildren()
    {
        // a node with no children keeps its own tick; there is nothing to derive it from.
        if (Children.Count == 0) return;
        var allOn = Children.All(c => c.IsChecked == true);
        var allOff = Children.All(c => c.IsChecked == false);
        // e.g. two children on and one off gives null; any child that is null makes both checks
        // false, so the parent is null too.
        bool? want = allOn ? true : allOff ? false : null;
        if (IsChecked != want)
        {
            Silent = true;
            IsChecked = want;
            Silent = false;
        }
        Parent?.RecomputeFromChildren();
    }

    partial void OnCountChanged(int value) => OnPropertyChanged(nameof(CountText));

    partial void OnIsCheckedChanged(bool? value)
    {
        // ticks set from code stop here, so only the node the user changed raises CheckChanged,
        // and only once.
        if (Silent) return;
        // setting null from code never reaches here unsilenced, but if it does the children keep
        // their own ticks.
        if (value.HasValue) CascadeDown(value.Value);
        Parent?.RecomputeFromChildren();
        CheckChanged?.Invoke(this, System.EventArgs.Empty);
    }

    public event System.EventHandler CheckChanged;

    public HubNode Parent { get; set; }

    /// <summary>children are loaded lazily, when the node is expanded</summary>
    public bool ChildrenLoaded { get; set; }

    public bool IsLoadingChildren { get; set; }

    public HubNode Root
    {
        get { var n = this; while (n.Parent != null) n = n.Parent; return n; }
    }
}
