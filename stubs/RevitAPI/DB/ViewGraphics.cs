// Stand-in for Revit's API: viewports, per-view element overrides, temporary isolation, hide checks
// and the workset table.
namespace Autodesk.Revit.DB
{
    public partial class Viewport : Element
    {
        public Viewport(Document doc) : base(doc) { }
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
    }

    public partial class OverrideGraphicSettings
    {
        public bool Halftone { get; private set; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();
    }

    public partial class View
    {
        readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new();
        HashSet<ElementId> _isolated;

        public OverrideGraphicSettings GetElementOverrides(ElementId id) =>
            _overrides.TryGetValue(id, out var o) ? o.Copy() : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o)
        {
            Document.Modify();
            var had = _overrides.TryGetValue(id, out var old);
            _overrides[id] = o.Copy();
            Document.Undo(() => { if (had) _overrides[id] = old; else _overrides.Remove(id); });
        }

        /// <summary>The elements the view's temporary isolation keeps, or null when nothing is isolated.</summary>
        public ICollection<ElementId> TemporaryIsolated => _isolated?.ToList();

        public void IsolateElementsTemporary(ICollection<ElementId> ids)
        {
            Document.Modify();
            var old = _isolated;
            _isolated = ids.ToHashSet();
            Document.Undo(() => _isolated = old);
        }
    }

    public partial class Element
    {
        /// <summary>A model element, or one drawn in this view, can be hidden there.</summary>
        public bool CanBeHidden(View view) =>
            this is not ElementType && this is not View && Category != null
            && (OwnerViewId == ElementId.InvalidElementId || OwnerViewId == view.Id);

        public bool IsHidden(View view) => view.IsElementHidden(Id);
    }

    public class WorksetTable
    {
        readonly Document _doc;
        internal WorksetTable(Document doc) { _doc = doc; }
        public Workset GetWorkset(WorksetId id) => _doc.Worksets.FirstOrDefault(w => w.Id == id);
    }

    public partial class Document
    {
        public WorksetTable GetWorksetTable() => new(this);
    }
}
