// Stand-in for Revit's API: viewports, per-view element overrides, hide checks
// and the workset table.
namespace Autodesk.Revit.DB
{
    public partial class OverrideGraphicSettings
    {
        public bool Halftone { get; private set; }
        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();
    }

    public partial class View
    {
        readonly Dictionary<ElementId, OverrideGraphicSettings> _overrides = new();

        public OverrideGraphicSettings GetElementOverrides(ElementId id) =>
            _overrides.TryGetValue(id, out var o) ? o.Copy() : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId id, OverrideGraphicSettings o)
        {
            Document.Modify();
            var had = _overrides.TryGetValue(id, out var old);
            _overrides[id] = o.Copy();
            Document.Undo(() => { if (had) _overrides[id] = old; else _overrides.Remove(id); });
        }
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
