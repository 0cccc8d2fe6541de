// Stand-in for Revit's API: text notes, dimensions, tag leaders, revision clouds, line styles and
// filled regions.
namespace Autodesk.Revit.DB
{
    public partial class TextNote : Element
    {
        string _text = "";
        public TextNote(Document doc) : base(doc) { }
        public string Text { get => _text; set => Change(_text, v => _text = v, value); }
    }

    public partial class TextNoteType : ElementType { public TextNoteType(Document doc) : base(doc) { } }
    public partial class DimensionType : ElementType { public DimensionType(Document doc) : base(doc) { } }

    /// <summary>Value override, prefix and suffix of a dimension or one of its segments; changes go through the dimension.</summary>
    public abstract class DimensionTexts
    {
        string _override, _prefix, _suffix;
        internal abstract Element Owner { get; }
        void Set(string old, Action<string> set, string value) { if (Owner != null) Owner.Change(old, set, value); else set(value); }
        public string ValueOverride { get => _override; set => Set(_override, v => _override = v, value); }
        public string Prefix { get => _prefix; set => Set(_prefix, v => _prefix = v, value); }
        public string Suffix { get => _suffix; set => Set(_suffix, v => _suffix = v, value); }
    }

    public partial class DimensionSegment : DimensionTexts
    {
        readonly Dimension _dim;
        public DimensionSegment(Dimension dim) { _dim = dim; }
        internal override Element Owner => _dim;
    }

    public partial class Dimension : Element
    {
        public Dimension(Document doc) : base(doc) { Texts = new Own(this); }
        sealed class Own : DimensionTexts { readonly Dimension _d; public Own(Dimension d) { _d = d; } internal override Element Owner => _d; }
        readonly DimensionTexts Texts;
        public List<DimensionSegment> Segments { get; } = new();
        public int NumberOfSegments => Segments.Count;
        public string ValueOverride { get => Texts.ValueOverride; set => Texts.ValueOverride = value; }
        public string Prefix { get => Texts.Prefix; set => Texts.Prefix = value; }
        public string Suffix { get => Texts.Suffix; set => Texts.Suffix = value; }
    }

    public enum TagOrientation { Horizontal, Vertical }

    public partial class IndependentTag
    {
        bool _leader; TagOrientation _orientation;
        public bool HasLeader { get => _leader; set => Change(_leader, v => _leader = v, value); }
        public TagOrientation TagOrientation { get => _orientation; set => Change(_orientation, v => _orientation = v, value); }
    }

    public partial class RevisionCloud : Element
    {
        ElementId _rev = ElementId.InvalidElementId;
        public RevisionCloud(Document doc) : base(doc) { }
        public ElementId RevisionId { get => _rev; set => Change(_rev, v => _rev = v, value); }
    }

    public enum GraphicsStyleType { Projection, Cut }

    public partial class GraphicsStyle : Element
    {
        public GraphicsStyle(Document doc) : base(doc) { }
        public Category GraphicsStyleCategory { get; set; }
        public GraphicsStyleType GraphicsStyleType { get; set; }
    }

    public partial class Category
    {
        /// <summary>The category's graphics styles, set by whoever builds the model.</summary>
        public Dictionary<GraphicsStyleType, GraphicsStyle> GraphicsStyles { get; } = new();
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type) => GraphicsStyles.TryGetValue(type, out var g) ? g : null;
    }

    public partial class CurveElement : Element
    {
        Element _style;
        public CurveElement(Document doc) : base(doc) { }
        public Element LineStyle { get => _style; set => Change(_style, v => _style = v, value); }
        /// <summary>The projection styles of the Lines category's subcategories.</summary>
        public ICollection<ElementId> GetLineStyleIds() =>
            (Category.GetCategory(Document, BuiltInCategory.OST_Lines)?.SubCategories ?? new CategoryNameMap()).Values
                .Select(c => c.GetGraphicsStyle(GraphicsStyleType.Projection)?.Id).Where(id => id != null).ToList();
    }

    public partial class FilledRegion : Element { public FilledRegion(Document doc) : base(doc) { } }
    public partial class FilledRegionType : ElementType { public FilledRegionType(Document doc) : base(doc) { } }
}
