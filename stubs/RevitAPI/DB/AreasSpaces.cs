// Stand-in for Revit's API: areas, area schemes, MEP spaces and zones, spatial tags and boundaries.
// Boundaries are plain data set by whoever builds the model.
namespace Autodesk.Revit.DB
{
    public partial class Area
    {
        public AreaScheme AreaScheme { get; set; }
    }

    public partial class AreaScheme : Element
    {
        public AreaScheme(Document doc) : base(doc) { }
    }

    public class SpatialElementBoundaryOptions { }

    public partial class BoundarySegment
    {
        public BoundarySegment(Curve curve) { _curve = curve; }
        readonly Curve _curve;
    }

    public partial class SpatialElement
    {
        /// <summary>The boundary loops Revit would compute, set by whoever builds the model.</summary>
        public List<IList<BoundarySegment>> BoundaryLoops { get; set; } = new();
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => BoundaryLoops.ToList();
    }

    public enum SpatialElementTagOrientation { Horizontal, Vertical }

    public partial class SpatialElementTag
    {
        bool _leader; SpatialElementTagOrientation _orientation;
        public bool HasLeader { get => _leader; set => Change(_leader, v => _leader = v, value); }
        public SpatialElementTagOrientation TagOrientation { get => _orientation; set => Change(_orientation, v => _orientation = v, value); }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space
    {
        public Zone Zone { get; set; }
    }

    public partial class Zone : Element
    {
        public Zone(Document doc) : base(doc) { }
    }
}
