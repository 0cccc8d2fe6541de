// Stand-in for Revit's API: the workset table (viewports are in Sheets.cs, per-view element
// overrides in Overrides.cs).
namespace Autodesk.Revit.DB
{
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
