// Stand-in for Revit's API: tags, dimensions, text notes, model and detail lines, references and
// the document's creation calls for dimensions. What Revit would measure or draw (tag boxes, line
// geometry, text positions) is plain data set by whoever builds the model; dimension values are
// measured from the referenced elements' lines.
namespace Autodesk.Revit.DB
{
    public enum TagOrientation { Horizontal, Vertical }
    /// <summary>
    /// Revit's TagMode also has multi-category and material modes; this stub has only the
    /// by-category one, and IndependentTag.Create ignores the mode it is given.
    /// </summary>
    public enum TagMode { TM_ADDBY_CATEGORY }

    public class Reference
    {
        public Reference(Element e) { ElementId = e.Id; Element = e; }
        public ElementId ElementId { get; }
        internal Element Element { get; }
    }

    public class ReferenceArray : IEnumerable<Reference>
    {
        readonly List<Reference> _items = new();
        public void Append(Reference r) => _items.Add(r);
        public int Size => _items.Count;
        public IEnumerator<Reference> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An element id in the host model, or in a linked model through a link instance.</summary>
    public class LinkElementId
    {
        /// <summary>
        /// The host id is dropped here, and the link instance id in the next constructor is too,
        /// whereas Revit's LinkElementId keeps them as HostElementId and LinkInstanceId; only
        /// LinkedElementId is kept, and it stays invalid for host ids as in Revit.
        /// </summary>
        public LinkElementId(ElementId hostId) { }
        public LinkElementId(ElementId linkInstanceId, ElementId linkedId) { LinkedElementId = linkedId; }
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
    }

    public partial class Document
    {
        readonly Dictionary<ElementId, ElementId> _defaultTypes = new();
        public ElementId GetDefaultFamilyTypeId(ElementId categoryId) =>
            _defaultTypes.TryGetValue(categoryId, out var id) && GetElement(id) != null ? id : ElementId.InvalidElementId;
        public void SetDefaultFamilyTypeId(ElementId categoryId, ElementId typeId)
        {
            Modify();
            bool had = _defaultTypes.TryGetValue(categoryId, out var old);
            Undo(() => { if (had) _defaultTypes[categoryId] = old; else _defaultTypes.Remove(categoryId); });
            _defaultTypes[categoryId] = typeId;
        }

        public Autodesk.Revit.Creation.Document Create => new(this);
    }

    public partial class IndependentTag
    {
        TagOrientation _orientation;
        public TagOrientation TagOrientation { get => _orientation; set => Change(_orientation, v => _orientation = v, value); }
        bool _leader;
        public bool HasLeader { get => _leader; set => Change(_leader, v => _leader = v, value); }

        /// <summary>Elements in linked models this tag marks (plain data).</summary>
        public List<LinkElementId> TaggedLinkIds { get; set; } = new();

        public ISet<LinkElementId> GetTaggedElementIds() =>
            TaggedIds.Select(id => new LinkElementId(id)).Concat(TaggedLinkIds).ToHashSet();

        /// <summary>True when every element the tag marks in this model has been deleted.</summary>
        public bool IsOrphaned => TaggedIds.Count > 0 && TaggedIds.All(id => Document.GetElement(id) == null);

        /// <summary>A tag of the category's tag category (its default type, else the first loaded one) at the point.</summary>
        public static IndependentTag Create(Document doc, ElementId ownerViewId, Reference reference, bool addLeader, TagMode mode, TagOrientation orientation, XYZ point)
        {
            if (doc.GetElement(ownerViewId) is not View) throw new Autodesk.Revit.Exceptions.ArgumentException("The owner view does not exist.");
            var target = doc.GetElement(reference.ElementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The referenced element does not exist.");
            string ost = target.Category?.BuiltInCategory.ToString() ?? "";
            var tagCat = doc.Settings.Categories.FirstOrDefault(c => c.BuiltInCategory.ToString() == ost + "Tags" || c.BuiltInCategory.ToString() == ost.TrimEnd('s') + "Tags")
                ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element's category has no tag category.");
            var type = doc.GetDefaultFamilyTypeId(tagCat.Id);
            if (type == ElementId.InvalidElementId)
                type = doc.Elements.OfType<FamilySymbol>().Where(s => s.Category?.Id == tagCat.Id).OrderBy(s => s.Id.Value).Select(s => s.Id).FirstOrDefault()
                    ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No tag family is loaded for " + target.Category.Name + ".");
            doc.Modify();
            var tag = new IndependentTag(doc) { Category = tagCat, OwnerViewId = ownerViewId, TaggedIds = new() { target.Id }, TagHeadPosition = point, TagOrientation = orientation, HasLeader = addLeader };
            tag.SetTypeIdInternal(type);
            return doc.Add(tag);
        }
    }

    /// <summary>Room, area and space tags.</summary>
    public partial class SpatialElementTag : Element
    {
        XYZ _head = XYZ.Zero;
        public SpatialElementTag(Document doc) : base(doc) { }
        public XYZ TagHeadPosition { get => _head; set => Change(_head, v => _head = v, value); }
    }

    public partial class Area : SpatialElement
    {
        public Area(Document doc) : base(doc) { }
    }

    public partial class AreaTag : SpatialElementTag
    {
        public AreaTag(Document doc) : base(doc) { }
        public Area Area { get; set; }
    }

    public partial class DimensionType : ElementType
    {
        public DimensionType(Document doc) : base(doc) { }
    }

    public partial class DimensionSegment
    {
        string _override = "";
        internal Dimension Owner;
        public double? Value { get; set; }
        public string ValueString => Owner.Format(Value);
        public string ValueOverride { get => _override; set => Owner.Change(_override, v => _override = v, value ?? ""); }
    }

    public class DimensionSegmentArray : List<DimensionSegment> { }

    /// <summary>A dimension: one value for two references, one segment per pair of neighbours for more.</summary>
    public partial class Dimension : Element
    {
        string _override = "";
        double? _value;
        public Dimension(Document doc) : base(doc) { }
        public ReferenceArray References { get; set; } = new();
        public Curve Curve { get; set; }
        public DimensionSegmentArray Segments { get; } = new();
        public int NumberOfSegments => Segments.Count;
        public double? Value { get => Segments.Count > 0 ? null : _value; set => _value = value; }
        public string ValueString => Segments.Count > 0 ? null : Format(_value);
        public string ValueOverride { get => _override; set => Change(_override, v => _override = v, value ?? ""); }

        internal string Format(double? v) => v.HasValue ? UnitFormatUtils.Format(Document.GetUnits(), SpecTypeId.Length, v.Value, false) : null;

        public DimensionSegment AddSegment(double? value)
        {
            var s = new DimensionSegment { Owner = this, Value = value };
            Segments.Add(s);
            return s;
        }
    }

    public partial class TextNoteType : ElementType
    {
        public TextNoteType(Document doc) : base(doc) { }
    }

    public partial class TextNote : Element
    {
        string _text = "";
        public TextNote(Document doc) : base(doc) { }
        public string Text { get => _text; set => Change(_text, v => _text = v, value); }
        public XYZ Coord { get; set; } = XYZ.Zero;
    }

    /// <summary>Model and detail lines; the curve is plain data.</summary>
    public partial class CurveElement : Element
    {
        public CurveElement(Document doc) : base(doc) { }
        public Curve GeometryCurve { get; set; }
    }

    public partial class ModelCurve : CurveElement
    {
        public ModelCurve(Document doc) : base(doc) { }
    }

    public partial class DetailCurve : CurveElement
    {
        public DetailCurve(Document doc) : base(doc) { }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class RoomTag : SpatialElementTag
    {
        public RoomTag(Document doc) : base(doc) { }
        public Room Room { get; set; }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space : SpatialElement
    {
        public Space(Document doc) : base(doc) { }
    }

    public partial class SpaceTag : SpatialElementTag
    {
        public SpaceTag(Document doc) : base(doc) { }
        public Space Space { get; set; }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>The document's creation calls.</summary>
    public partial class Document
    {
        readonly Autodesk.Revit.DB.Document _doc;
        public Document(Autodesk.Revit.DB.Document doc) { _doc = doc; }

        public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);

        /// <summary>A dimension along the line; with more than two references each neighbouring pair is a segment,
        /// measured between the referenced elements' lines along the dimension line.</summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType type)
        {
            if (references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("At least two references are needed.");
            _doc.Modify();
            var dim = new Dimension(_doc) { Category = Category.GetCategory(_doc, BuiltInCategory.OST_Dimensions), OwnerViewId = view.Id, Curve = line };
            foreach (var r in references) dim.References.Append(r);
            var at = references.Select(r => Position(r, line)).ToList();
            // Only grids and elements with a location curve yield a position, so a dimension to
            // any other reference gets a null value or a null segment, where Revit measures the
            // referenced geometry.
            if (at.Count == 2) dim.Value = at[0].HasValue && at[1].HasValue ? Math.Abs(at[1].Value - at[0].Value) : null;
            else for (int i = 0; i + 1 < at.Count; i++) dim.AddSegment(at[i].HasValue && at[i + 1].HasValue ? Math.Abs(at[i + 1].Value - at[i].Value) : null);
            var typeId = type?.Id ?? _doc.Elements.OfType<DimensionType>().Select(t => t.Id).FirstOrDefault();
            if (typeId != null) dim.SetTypeIdInternal(typeId);
            return _doc.Add(dim);
        }

        /// <summary>Where the referenced element's line crosses the dimension line, as a distance along it.</summary>
        static double? Position(Reference r, Line line)
        {
            var e = _docElement(r);
            Curve c = e is Grid g ? g.Curve : (e?.Location as LocationCurve)?.Curve;
            if (c is null) return null;
            // The referenced curve's midpoint is projected onto the dimension line's direction,
            // which gives the crossing distance only when that curve is perpendicular to the
            // dimension line.
            return (c.Evaluate(0.5, true) - line.GetEndPoint(0)).DotProduct(line.Direction);
        }

        static Element _docElement(Reference r) => r.Element?.Document?.GetElement(r.ElementId);
    }
}
