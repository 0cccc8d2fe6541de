// Stand-in for Revit's API: curtain grids of walls (panels, mullions, grid lines).
namespace Autodesk.Revit.DB
{
    public partial class Wall
    {
        /// <summary>The curtain grid of a curtain wall; null for a basic wall.</summary>
        public CurtainGrid CurtainGrid { get; set; }
    }

    /// <summary>A curtain wall's grid: the ids of its grid lines, panels and mullions, set by whoever builds the model.</summary>
    public partial class CurtainGrid
    {
        public List<ElementId> UGridLineIds { get; } = new();
        public List<ElementId> VGridLineIds { get; } = new();
        public List<ElementId> PanelIds { get; } = new();
        public List<ElementId> MullionIds { get; } = new();
        public ICollection<ElementId> GetUGridLineIds() => UGridLineIds.ToList();
        public ICollection<ElementId> GetVGridLineIds() => VGridLineIds.ToList();
        public ICollection<ElementId> GetPanelIds() => PanelIds.ToList();
        public ICollection<ElementId> GetMullionIds() => MullionIds.ToList();
    }

    public partial class CurtainGridLine : Element
    {
        public CurtainGridLine(Document doc) : base(doc) { }
        public Curve FullCurve { get; set; }
    }

    public partial class Mullion : FamilyInstance
    {
        public Mullion(Document doc) : base(doc) { }
        public Curve LocationCurve => (Location as LocationCurve)?.Curve;
    }
}
