// Stand-in for Revit's API: walls and the other hosts the door, window and fixture actions meet.
// Width and orientation are plain data set by whoever builds the model.
namespace Autodesk.Revit.DB
{
    public enum WallFunction { Interior, Exterior, Foundation, Retaining, Soffit, Coreshaft }

    public partial class WallType : ElementType
    {
        public WallType(Document doc) : base(doc) { }
        public WallFunction Function { get; set; }
    }

    public partial class Wall : Element
    {
        public Wall(Document doc) : base(doc) { }
        public WallType WallType => Document?.GetElement(GetTypeId()) as WallType;
        public double Width { get; set; }
        /// <summary>The wall's exterior normal in plan.</summary>
        public XYZ Orientation { get; set; } = XYZ.BasisY;
    }

    public partial class Floor : Element { public Floor(Document doc) : base(doc) { } }
    public partial class Ceiling : Element { public Ceiling(Document doc) : base(doc) { } }
    public partial class RoofBase : Element { public RoofBase(Document doc) : base(doc) { } }
}
