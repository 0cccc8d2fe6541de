// Stand-in for Revit's API: imported and linked CAD, Revit links, point clouds, their types and
// external file references, base points, and moving elements. Where an instance sits is plain data
// (its transform) set by whoever builds the model; a link's status follows its file on disk.
namespace Autodesk.Revit.DB
{
    public enum LinkedFileStatus { Loaded, Unloaded, LocallyUnloaded, NotFound }

    public partial class ImportInstance : Element
    {
        Transform _transform = Transform.Identity;
        public ImportInstance(Document doc) : base(doc) { }
        public bool IsLinked { get; set; }
        public Transform Transform { get => _transform; set => Change(_transform, v => _transform = v, value); }
        public Transform GetTransform() => _transform;
    }

    public partial class CADLinkType : ElementType
    {
        public CADLinkType(Document doc) : base(doc) { }
        public string Path { get; set; }
        /// <summary>Reloads from disk, outside a transaction; a missing file is refused.</summary>
        public void Reload() => ExternalFileUtils.CheckOnDisk(Path);
    }

    public partial class RevitLinkInstance : Element
    {
        Transform _transform = Transform.Identity;
        public RevitLinkInstance(Document doc) : base(doc) { }
        public Transform Transform { get => _transform; set => Change(_transform, v => _transform = v, value); }
        public Transform GetTotalTransform() => _transform;
    }

    public partial class RevitLinkType : ElementType
    {
        public RevitLinkType(Document doc) : base(doc) { }
        public string Path { get; set; }
        public bool IsNestedLink { get; set; }
        public bool IsUnloaded { get; private set; }
        /// <summary>Reloads from disk, outside a transaction; a missing file is refused.</summary>
        public void Reload() { ExternalFileUtils.CheckOnDisk(Path); IsUnloaded = false; }
        public void Unload(object saveCoordinatesCallback) { IsUnloaded = true; }
    }

    public partial class PointCloudInstance : Element
    {
        Transform _transform = Transform.Identity;
        public PointCloudInstance(Document doc) : base(doc) { }
        public Transform Transform { get => _transform; set => Change(_transform, v => _transform = v, value); }
        public Transform GetTransform() => _transform;
    }

    public partial class PointCloudType : ElementType
    {
        public PointCloudType(Document doc) : base(doc) { }
        public string Path { get; set; }
    }

    public class ModelPath
    {
        internal ModelPath(string path) { Path = path; }
        internal string Path { get; }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath p) => p?.Path ?? "";
    }

    /// <summary>A linked file's path and its status: unloaded when its type was unloaded, else loaded when the file is on disk.</summary>
    public class ExternalFileReference
    {
        readonly string _path; readonly bool _unloaded;
        internal ExternalFileReference(string path, bool unloaded) { _path = path; _unloaded = unloaded; }
        public ModelPath GetAbsolutePath() => new(_path);
        public LinkedFileStatus GetLinkedFileStatus() =>
            _unloaded ? LinkedFileStatus.Unloaded : File.Exists(_path) ? LinkedFileStatus.Loaded : LinkedFileStatus.NotFound;
    }

    public static class ExternalFileUtils
    {
        /// <summary>The reference of a linked file's type; null for anything that links no file.</summary>
        public static ExternalFileReference GetExternalFileReference(Document doc, ElementId id) => doc.GetElement(id) switch
        {
            CADLinkType c => new(c.Path, false),
            RevitLinkType r => new(r.Path, r.IsUnloaded),
            PointCloudType p => new(p.Path, false),
            ImageType { IsLinked: true } i => new(i.Path, false),
            _ => null
        };

        internal static void CheckOnDisk(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The linked file cannot be found: " + path);
        }
    }

    public partial class BasePoint : Element
    {
        public BasePoint(Document doc) : base(doc) { }
        public bool IsShared { get; set; }
        public XYZ Position { get; set; } = XYZ.Zero;
    }

    public static partial class ElementTransformUtils
    {
        /// <summary>Moves an instance's transform, or else its location, inside the open transaction.</summary>
        public static void MoveElement(Document doc, ElementId id, XYZ translation)
        {
            var e = doc.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist: " + id);
            Transform Moved(Transform t) => Transform.CreateTranslation(translation).Multiply(t);
            switch (e)
            {
                case ImportInstance i: i.Transform = Moved(i.Transform); break;
                case RevitLinkInstance l: l.Transform = Moved(l.Transform); break;
                case PointCloudInstance p: p.Transform = Moved(p.Transform); break;
                default:
                    doc.Modify();
                    if (e.Location == null || !e.Location.Move(translation)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot be moved.");
                    break;
            }
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Category
    {
        /// <summary>A subcategory (an import's layer, a line style): an element of the model, so it can be
        /// deleted by its id, listed under its parent's SubCategories.</summary>
        public Category(Document doc, Category parent, string name)
        {
            Name = name;
            BuiltInCategory = BuiltInCategory.INVALID;
            CategoryType = parent.CategoryType;
            Id = doc.Add(new Element(doc) { Name = name }).Id;
            parent.SubCategories[name] = this;
        }
    }
}
