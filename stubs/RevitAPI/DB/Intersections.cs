// Stand-in for Revit's API: filters by bounding box and by solid intersection. Which elements'
// solids intersect is plain data whoever builds the model sets (Element.IntersectingIds).
namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>The elements whose solids intersect this one's (either side may list the pair).</summary>
        public HashSet<ElementId> IntersectingIds { get; } = new();
    }

    public class BoundingBoxIntersectsFilter : ElementFilter
    {
        readonly Outline _outline; readonly double _tol;
        public BoundingBoxIntersectsFilter(Outline outline, double tolerance = 0) { _outline = outline; _tol = tolerance; }
        public override bool PassesFilter(Element e) =>
            e.get_BoundingBox(null) is BoundingBoxXYZ b && _outline.Intersects(new Outline(b.Min, b.Max), _tol);
    }

    public class ElementIntersectsElementFilter : ElementFilter
    {
        readonly Element _element;
        public ElementIntersectsElementFilter(Element element) { _element = element; }
        public override bool PassesFilter(Element e) =>
            e.Id != _element.Id && (_element.IntersectingIds.Contains(e.Id) || e.IntersectingIds.Contains(_element.Id));
    }
}
