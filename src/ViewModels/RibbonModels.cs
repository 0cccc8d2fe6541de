/*
 * View-model types for the ribbon editor and a schedule comparer: two tab shapes holding
 * observable tool groups, a checkable picker row that raises an event on toggle, and a compared
 * cell that turns its state code into a readable label.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace RevitElementHub.ViewModels
{
    /// <summary>A custom tab the user built, holding its tool groups.</summary>
    public sealed class AuditRibbonTab
    {
        public string Name { get; set; }
        /// <summary>The icon shown on the tab itself.</summary>
        public string IconGroup { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<RevitElementHub.Views.Shell.RibbonGroup> Groups { get; }
            = new System.Collections.ObjectModel.ObservableCollection<RevitElementHub.Views.Shell.RibbonGroup>();
        /// <summary>
        /// Recomputed on every read by summing each group's Tools count, so it raises no change
        /// notification of its own; a tab with no groups gives 0.
        /// </summary>
        public int ToolCount => Groups.Sum(g => g.Tools.Count);
        public override string ToString() => Name;
    }

    /// <summary>One checkable row of a picker.</summary>
    public partial class PickItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public string Label { get; set; }
        public string Detail { get; set; }
        public object Tag { get; set; }

        /// <summary>
        /// The toolkit source generator turns this field into an IsChecked property and calls
        /// OnIsCheckedChanged only when the value actually changes.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _isChecked;
        /// <summary>Raised whenever <c>IsChecked</c> changes.</summary>
        public event System.Action Changed;
        /// <summary>
        /// Changed carries no arguments, so a listener re-reads IsChecked or scans its rows itself.
        /// </summary>
        partial void OnIsCheckedChanged(bool value) => Changed?.Invoke();
    }

    /// <summary>A second kind of custom tab, holding its tool groups.</summary>
    public sealed class LinkRibbonTab
    {
        public string Name { get; set; }
        public string IconGroup { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<RevitElementHub.Views.Shell.RibbonGroup> Groups { get; }
            = new System.Collections.ObjectModel.ObservableCollection<RevitElementHub.Views.Shell.RibbonGroup>();
        public int ToolCount => Groups.Sum(g => g.Tools.Count);
        public override string ToString() => Name;
    }

    /// <summary>One compared cell of a parameter schedule.</summary>
    public sealed class CellDetail
    {
        public string Column { get; set; }
        public string Parameter { get; set; }
        public string Source { get; set; }
        public string Revit { get; set; }
        public string Snapshot { get; set; }
        public string State { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Unknown codes fall through as the raw State text, so a null State gives a null label;
        /// "invalid" appends Reason after "cannot write: ".
        /// </summary>
        public string StateText => State switch
        {
            "same" => "same",
            "push" => "source newer → push",
            "pull" => "Revit newer → pull",
            "differs" => "differs (no sync yet)",
            "conflict" => "changed on both sides",
            "invalid" => "cannot write: " + Reason,
            "readonly" => "read-only in Revit → pull only",
            "noparam" => "not on the element",
            "unmapped" => "not mapped",
            "norow" => "no row in the source",
            "noelement" => "no element",
            _ => State
        };
        /// <summary>
        /// Only a null Snapshot counts as missing; an empty string still counts as having one.
        /// </summary>
        public bool HasSnapshot => Snapshot != null;
    }
}
