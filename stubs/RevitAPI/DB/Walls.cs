// Stand-in for Revit's API: walls, wall types and openings. A wall's bounding box and the rooms
// around it are plain data set by whoever builds the model.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Revit also defines Unknown and Curtain, which this stub lacks, so no wall type here is a
    /// curtain wall.
    /// </summary>
    public enum WallKind { Basic = 0, Stacked = 2 }
    /// <summary>
    /// Revit also defines Retaining (3), which this stub lacks.
    /// </summary>
    public enum WallFunction { Interior = 0, Exterior = 1, Foundation = 2, Soffit = 4, CoreShaft = 5, Coreshaft = CoreShaft }
    public enum WallLocationLine { WallCenterline = 0, CoreCenterline = 1, FinishFaceExterior = 2, FinishFaceInterior = 3, CoreExterior = 4, CoreInterior = 5 }

    public partial class WallType : HostObjAttributes
    {
        public WallType(Document doc) : base(doc) { }
        /// <summary>
        /// Settable here, while Revit's WallType.Kind is read-only.
        /// </summary>
        public WallKind Kind { get; set; } = WallKind.Basic;
        public WallFunction Function { get; set; } = WallFunction.Exterior;
        public double Width { get; set; }
    }

    public partial class Wall : Element
    {
        bool _flipped;
        public Wall(Document doc) : base(doc) { }

        public WallType WallType => Document?.GetElement(GetTypeId()) as WallType;
        public double Width => WallType?.Width ?? 0;
        public bool IsStackedWall => WallType?.Kind == WallKind.Stacked;
        public bool Flipped => _flipped;

        /// <summary>The exterior side: left of the location line's direction in plan, the other side when flipped.</summary>
        public XYZ Orientation
        {
            get
            {
                var d = ((Location as LocationCurve)?.Curve as Line)?.Direction ?? XYZ.BasisX;
                var n = new XYZ(-d.Y, d.X, 0).Normalize();
                return _flipped ? n.Negate() : n;
            }
        }

        public void Flip()
        {
            if (IsStackedWall) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A stacked wall cannot be flipped.");
            Change(_flipped, v => _flipped = v, !_flipped);
        }

        /// <summary>A wall on the curve with an unconnected top of the given height.</summary>
        public static Wall Create(Document doc, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
        {
            doc.Modify();
            if (height <= 0) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("height must be positive.");
            if (doc.GetElement(wallTypeId) is not WallType t) throw new Autodesk.Revit.Exceptions.ArgumentException("wallTypeId is not a wall type.");
            if (doc.GetElement(levelId) is not Level) throw new Autodesk.Revit.Exceptions.ArgumentException("levelId is not a level.");
            var w = new Wall(doc) { Category = Category.GetCategory(doc, BuiltInCategory.OST_Walls), Location = new LocationCurve(curve), Name = t.Name };
            w._flipped = flip;
            w.SetTypeIdInternal(wallTypeId);
            w.AddBuiltIn("Base Constraint", BuiltInParameter.WALL_BASE_CONSTRAINT, levelId);
            w.AddBuiltIn("Top Constraint", BuiltInParameter.WALL_HEIGHT_TYPE, ElementId.InvalidElementId);
            w.AddBuiltIn("Unconnected Height", BuiltInParameter.WALL_USER_HEIGHT_PARAM, height, SpecTypeId.Length);
            w.AddBuiltIn("Base Offset", BuiltInParameter.WALL_BASE_OFFSET, offset, SpecTypeId.Length);
            w.AddBuiltIn("Top Offset", BuiltInParameter.WALL_TOP_OFFSET, 0.0, SpecTypeId.Length);
            w.AddBuiltIn("Structural", BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, structural ? 1 : 0, SpecTypeId.YesNo);
            w.AddBuiltIn("Location Line", BuiltInParameter.WALL_KEY_REF_PARAM, (int)WallLocationLine.WallCenterline);
            w.AddBuiltIn("Room Bounding", BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, 1, SpecTypeId.YesNo);
            w.AddBuiltIn("Structural Usage", BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM, 0);
            w.AddBuiltIn("Comments", BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "");
            w.AddBuiltIn("Mark", BuiltInParameter.ALL_MODEL_MARK, "");
            w.AddBuiltIn("Length", BuiltInParameter.CURVE_ELEM_LENGTH, curve.Length, SpecTypeId.Length, true);
            w.AddBuiltIn("Phase Created", BuiltInParameter.PHASE_CREATED, ElementId.InvalidElementId);
            w.AddBuiltIn("Phase Demolished", BuiltInParameter.PHASE_DEMOLISHED, ElementId.InvalidElementId);
            // Project parameters: the ones the category's other walls carry, empty on the new wall.
            foreach (var other in doc.Elements.OfType<Wall>())
                foreach (var p in other.Parameters)
                    if (p.Definition is InternalDefinition d && d.BuiltInParameter == BuiltInParameter.INVALID && w.LookupParameter(d.Name) == null)
                    { var copy = p.CopyUnbound(); copy.Init(null); w.AddParameter(copy); }
            return doc.Add(w);
        }

        void AddBuiltIn(string name, BuiltInParameter bip, object value, ForgeTypeId type = null, bool readOnly = false)
        {
            var storage = value switch { string => StorageType.String, int => StorageType.Integer, double => StorageType.Double, _ => StorageType.ElementId };
            AddParameter(new Parameter(name, storage, readOnly, bip, type)).Init(value);
        }
    }

    /// <summary>An opening cut in a host element.</summary>
    public partial class Opening : Element
    {
        public Opening(Document doc) : base(doc) { }
        /// <summary>
        /// Settable here, while Revit's Opening.Host is read-only.
        /// </summary>
        public Element Host { get; set; }
    }

    public partial class Element
    {
        /// <summary>A type of the element's own kind and category.</summary>
        public virtual bool IsValidType(ElementId typeId)
        {
            if (Document?.GetElement(typeId) is not ElementType t || t.Category?.Id != Category?.Id) return false;
            return Document.GetElement(GetTypeId()) is not ElementType cur || cur.GetType() == t.GetType();
        }

        public Parameter get_Parameter(Definition definition) =>
            _params.FirstOrDefault(p => ReferenceEquals(p.Definition, definition))
            ?? _params.FirstOrDefault(p => p.Definition.Name == definition?.Name && (p.Definition as InternalDefinition)?.BuiltInParameter == (definition as InternalDefinition)?.BuiltInParameter);
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Floor : Element { public Floor(Document doc) : base(doc) { } }
    public partial class Ceiling : Element { public Ceiling(Document doc) : base(doc) { } }
    public partial class RoofBase : Element { public RoofBase(Document doc) : base(doc) { } }
}
