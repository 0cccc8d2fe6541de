// Stand-in for Revit's API: structural usage and justification of framing, and the face an instance
// is hosted on.
namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralInstanceUsage { Automatic, Girder, Joist, Purlin, HorizontalBracing, KickerBracing, TrussChord, TrussWeb, Other }
    public enum ZJustification { Top, Center, Origin, Bottom }
}

namespace Autodesk.Revit.DB
{
    public partial class FamilyInstance
    {
        Structure.StructuralInstanceUsage _usage;
        public Structure.StructuralInstanceUsage StructuralUsage { get => _usage; set => Change(_usage, v => _usage = v, value); }
        /// <summary>The face the instance is hosted on, set by whoever builds the model.</summary>
        public Reference HostFace { get; set; }
    }
}
