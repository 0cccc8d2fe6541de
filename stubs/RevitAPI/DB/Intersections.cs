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

namespace Autodesk.Revit.DB
{
    public enum BooleanOperationsType { Intersect }

    public static class BooleanOperationsUtils
    {
        /// <summary>Intersects the solids' axis-aligned extents (exact for box solids); other operations are not held.</summary>
        public static Solid ExecuteBooleanOperation(Solid a, Solid b, BooleanOperationsType type)
        {
            if (type != BooleanOperationsType.Intersect) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Only Intersect is held by the stand-in.");
            var (amin, amax) = Extent(a); var (bmin, bmax) = Extent(b);
            var min = new XYZ(Math.Max(amin.X, bmin.X), Math.Max(amin.Y, bmin.Y), Math.Max(amin.Z, bmin.Z));
            var max = new XYZ(Math.Min(amax.X, bmax.X), Math.Min(amax.Y, bmax.Y), Math.Min(amax.Z, bmax.Z));
            return min.X < max.X && min.Y < max.Y && min.Z < max.Z ? Solid.Box(min, max) : new Solid(Array.Empty<Face>(), 0);
        }

        static (XYZ, XYZ) Extent(Solid s)
        {
            var pts = s.Faces.OfType<PlanarFace>().SelectMany(f => f.Points).ToList();
            if (pts.Count == 0) return (XYZ.Zero, XYZ.Zero);
            return (new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)), new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
        }
    }
}
