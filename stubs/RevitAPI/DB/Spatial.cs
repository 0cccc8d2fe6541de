// Stand-in for Revit's API: rooms and other spatial elements, tags and images. Area and placement
// are plain data set by whoever builds the model.
namespace Autodesk.Revit.DB
{
    public partial class SpatialElement : Element
    {
        public SpatialElement(Document doc) : base(doc) { }
        public double Area { get; set; }
        string _number = "";
        public string Number { get => _number; set => Change(_number, v => _number = v, value); }
    }

    public partial class IndependentTag : Element
    {
        public IndependentTag(Document doc) : base(doc) { }
        public List<ElementId> TaggedIds { get; set; } = new();
        public ICollection<ElementId> GetTaggedLocalElementIds() => TaggedIds.ToList();
        XYZ _head = XYZ.Zero;
        public XYZ TagHeadPosition { get => _head; set => Change(_head, v => _head = v, value); }
    }

    public partial class ImageType : ElementType
    {
        public ImageType(Document doc) : base(doc) { }
        public string Path { get; set; }
        public bool IsLinked { get; set; }
        public void Reload() { ExternalFileUtils.CheckOnDisk(Path); }
    }

    public partial class ImageInstance : Element
    {
        public ImageInstance(Document doc) : base(doc) { }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        public Room(Document doc) : base(doc) { }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>The room whose bounding box (plain data) holds the point.</summary>
        public Autodesk.Revit.DB.Architecture.Room GetRoomAtPoint(XYZ p) => GetRoomAtPoint(p, null);
    }
}
