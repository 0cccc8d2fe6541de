// Stand-in for Revit's API: stairs, their runs and railings.
namespace Autodesk.Revit.DB.Architecture
{
    public partial class Stairs : Element
    {
        public Stairs(Document doc) : base(doc) { }
        public ElementId MultistoryStairsId { get; set; } = ElementId.InvalidElementId;
        public double Height { get; set; }
        /// <summary>The runs of the stair: the StairsRun elements that name it.</summary>
        public ICollection<ElementId> GetStairsRuns() =>
            Document.Elements.OfType<StairsRun>().Where(r => r.StairsId == Id).Select(r => r.Id).ToList();
        /// <summary>The railings hosted on the stair.</summary>
        public ICollection<ElementId> GetAssociatedRailings() =>
            Document.Elements.OfType<Railing>().Where(r => r.HostId == Id).Select(r => r.Id).ToList();
    }

    public partial class StairsRun : Element
    {
        public StairsRun(Document doc) : base(doc) { }
        public ElementId StairsId { get; set; } = ElementId.InvalidElementId;
        public double ActualRunWidth { get; set; }
    }

    public partial class Railing : Element
    {
        public Railing(Document doc) : base(doc) { }
        public ElementId HostId { get; set; } = ElementId.InvalidElementId;
    }
}
