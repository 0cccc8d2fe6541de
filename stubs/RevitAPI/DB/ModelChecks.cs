// Stand-in for Revit's API: the model's warnings (Revit links and CAD imports are in Imports.cs). Warnings are plain
// data whoever builds the model adds; Revit would post them itself.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public List<FailureMessage> Warnings { get; } = new();
        public IList<FailureMessage> GetWarnings() => Warnings.ToList();
    }

    public partial class FailureMessage
    {
        readonly List<ElementId> _failing;
        public FailureMessage(string description, params ElementId[] failing) { _failing = failing.ToList(); }
        public ICollection<ElementId> GetFailingElements() => _failing.ToList();
    }
}
