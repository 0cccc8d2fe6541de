// Stand-in for Revit's API: prefix and suffix of dimensions, line styles and filled regions.
namespace Autodesk.Revit.DB
{
    public partial class Dimension
    {
        string _prefix, _suffix;
        public string Prefix { get => _prefix; set => Change(_prefix, v => _prefix = v, value); }
        public string Suffix { get => _suffix; set => Change(_suffix, v => _suffix = v, value); }
    }

    public partial class DimensionSegment
    {
        string _prefix, _suffix;
        public string Prefix { get => _prefix; set => Owner.Change(_prefix, v => _prefix = v, value); }
        public string Suffix { get => _suffix; set => Owner.Change(_suffix, v => _suffix = v, value); }
    }

    /// <summary>
    /// Only Projection is defined here; Revit's GraphicsStyleType also has Cut.
    /// </summary>
    public enum GraphicsStyleType { Projection }

    public partial class GraphicsStyle : Element
    {
        /// <summary>
        /// Revit gives GraphicsStyle no public constructor; there the styles come from categories.
        /// </summary>
        public GraphicsStyle(Document doc) : base(doc) { }
    }

    public partial class Category
    {
        /// <summary>The category's graphics styles, set by whoever builds the model.</summary>
        public Dictionary<GraphicsStyleType, GraphicsStyle> GraphicsStyles { get; } = new();
        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType type) => GraphicsStyles.TryGetValue(type, out var g) ? g : null;
    }

    public partial class CurveElement
    {
        Element _style;
        public Element LineStyle { get => _style; set => Change(_style, v => _style = v, value); }
        /// <summary>The projection styles of the Lines category's subcategories.</summary>
        public ICollection<ElementId> GetLineStyleIds() =>
            (Category.GetCategory(Document, BuiltInCategory.OST_Lines)?.SubCategories ?? new CategoryNameMap()).Values
                .Select(c => c.GetGraphicsStyle(GraphicsStyleType.Projection)?.Id).Where(id => id != null).ToList();
    }

    public partial class FilledRegion : Element { public FilledRegion(Document doc) : base(doc) { } }
    public partial class FilledRegionType : ElementType { public FilledRegionType(Document doc) : base(doc) { } }
}
