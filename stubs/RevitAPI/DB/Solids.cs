// Stand-in for Revit's API: solids, faces and meshes. Geometry Revit would compute is plain data
// here: whoever builds the model sets an element's Geometry (planar polygon faces), and the stand-in
// does the plane arithmetic asked of it (areas, normals, projection, inside tests, triangulation).
namespace Autodesk.Revit.DB
{
    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    }

    public abstract class GeometryObject
    {
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        readonly List<GeometryObject> _items;
        public GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }
        public GeometryElement(params GeometryObject[] items) : this((IEnumerable<GeometryObject>)items) { }
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        readonly GeometryElement _symbolGeometry;
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { _symbolGeometry = symbolGeometry; Transform = transform; }
        public Transform Transform { get; }
        /// <summary>
        /// Only solids are moved by the transform, and within them only planar faces; any other
        /// object comes back as stored, whereas Revit returns all of the instance geometry
        /// transformed.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => new(_symbolGeometry.Select(o => o is Solid s ? s.Transformed(Transform) : o));
    }

    public partial class Element
    {
        /// <summary>The element's geometry as plain data, set by whoever builds the model.</summary>
        public GeometryElement Geometry { get; set; }
        /// <summary>
        /// The options are ignored here and the stored geometry comes back as is, whereas in Revit
        /// the detail level, ComputeReferences and IncludeNonVisibleObjects change what is
        /// returned.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry;
    }

    public class Solid : GeometryObject
    {
        public Solid(IEnumerable<Face> faces, double volume) { Faces = new FaceArray(faces); Volume = volume; }
        public FaceArray Faces { get; }
        public double Volume { get; }

        /// <summary>A box between two corners: six planar faces, outward normals.</summary>
        public static Solid Box(XYZ min, XYZ max)
        {
            XYZ P(double x, double y, double z) => new(x, y, z);
            double x0 = min.X, y0 = min.Y, z0 = min.Z, x1 = max.X, y1 = max.Y, z1 = max.Z;
            var faces = new Face[]
            {
                new PlanarFace(P(x0, y0, z1), P(x1, y0, z1), P(x1, y1, z1), P(x0, y1, z1)),
                new PlanarFace(P(x0, y0, z0), P(x0, y1, z0), P(x1, y1, z0), P(x1, y0, z0)),
                new PlanarFace(P(x0, y0, z0), P(x1, y0, z0), P(x1, y0, z1), P(x0, y0, z1)),
                new PlanarFace(P(x0, y1, z0), P(x0, y1, z1), P(x1, y1, z1), P(x1, y1, z0)),
                new PlanarFace(P(x0, y0, z0), P(x0, y0, z1), P(x0, y1, z1), P(x0, y1, z0)),
                new PlanarFace(P(x1, y0, z0), P(x1, y1, z0), P(x1, y1, z1), P(x1, y0, z1)),
            };
            return new Solid(faces, (x1 - x0) * (y1 - y0) * (z1 - z0));
        }

        internal Solid Transformed(Transform t) =>
            new(Faces.Select(f => f is PlanarFace pf ? new PlanarFace(pf.Points.Select(t.OfPoint).ToArray()) : f), Volume);
    }

    public class FaceArray : List<Face>
    {
        public FaceArray(IEnumerable<Face> faces) : base(faces) { }
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class IntersectionResult
    {
        public XYZ XYZPoint { get; set; }
        public UV UVPoint { get; set; }
        public double Parameter { get; set; }
        public double Distance { get; set; }
    }

    public abstract class Face : GeometryObject
    {
        public abstract double Area { get; }
        public abstract Mesh Triangulate();
        public abstract IntersectionResult Project(XYZ point);
        public abstract bool IsInside(UV point);
    }

    /// <summary>A planar polygon face (points in order).</summary>
    public class PlanarFace : Face
    {
        public PlanarFace(params XYZ[] points)
        {
            Points = points;
            XYZ n = XYZ.Zero;
            for (int i = 0; i < points.Length; i++) n += points[i].CrossProduct(points[(i + 1) % points.Length]);
            _area = n.GetLength() / 2;
            FaceNormal = n.Normalize();
            Origin = points[0];
            XVector = (points[1] - points[0]).Normalize();
            YVector = FaceNormal.CrossProduct(XVector);
        }
        readonly double _area;
        public IReadOnlyList<XYZ> Points { get; }
        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public override double Area => _area;

        UV ToUV(XYZ p) { var d = p - Origin; return new UV(d.DotProduct(XVector), d.DotProduct(YVector)); }

        public override Mesh Triangulate()
        {
            var tris = new List<MeshTriangle>();
            for (int i = 1; i + 1 < Points.Count; i++) tris.Add(new MeshTriangle(Points[0], Points[i], Points[i + 1]));
            return new Mesh(tris);
        }

        /// <summary>
        /// This always projects onto the face's plane and returns a result even for points beyond
        /// the outline, whereas Revit's Face.Project returns null when the nearest point lies
        /// outside the face.
        /// </summary>
        public override IntersectionResult Project(XYZ point)
        {
            double h = (point - Origin).DotProduct(FaceNormal);
            var onPlane = point - FaceNormal * h;
            return new IntersectionResult { XYZPoint = onPlane, UVPoint = ToUV(onPlane), Distance = Math.Abs(h) };
        }

        public override bool IsInside(UV p)
        {
            var poly = Points.Select(ToUV).ToList();
            bool inside = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].V > p.V) != (poly[j].V > p.V) &&
                    p.U < (poly[j].U - poly[i].U) * (p.V - poly[i].V) / (poly[j].V - poly[i].V) + poly[i].U)
                    inside = !inside;
            return inside;
        }
    }

    public class Mesh : GeometryObject
    {
        readonly List<MeshTriangle> _tris;
        public Mesh(List<MeshTriangle> tris) { _tris = tris; }
        public int NumTriangles => _tris.Count;
        public MeshTriangle get_Triangle(int i) => _tris[i];
    }

    public class MeshTriangle
    {
        readonly XYZ[] _v;
        public MeshTriangle(XYZ a, XYZ b, XYZ c) { _v = new[] { a, b, c }; }
        public XYZ get_Vertex(int i) => _v[i];
    }
}
