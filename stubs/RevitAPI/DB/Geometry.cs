// Stand-in for Revit's API: points, curves, transforms and boxes, with real arithmetic.
namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new(0, 0, 0), BasisX = new(1, 0, 0), BasisY = new(0, 1, 0), BasisZ = new(0, 0, 1);
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { double l = GetLength(); return l == 0 ? this : new XYZ(X / l, Y / l, Z / l); }
        public double DistanceTo(XYZ o) => (this - o).GetLength();
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public XYZ Divide(double f) => new(X / f, Y / f, Z / f);
        public XYZ Negate() => new(-X, -Y, -Z);
        public bool IsAlmostEqualTo(XYZ o, double tol = 1e-9) => DistanceTo(o) <= tol;
        public bool IsZeroLength() => GetLength() < 1e-9;
        public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => new(a.X * f, a.Y * f, a.Z * f);
        public static XYZ operator *(double f, XYZ a) => a * f;
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);
        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
    }

    public abstract partial class Curve
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public virtual bool IsBound => true;
        public abstract Curve CreateTransformed(Transform t);
        public abstract XYZ Evaluate(double parameter, bool normalized);
    }

    public partial class Line : Curve
    {
        readonly XYZ _a, _b;
        Line(XYZ a, XYZ b) { _a = a; _b = b; }
        public static Line CreateBound(XYZ a, XYZ b)
        {
            // Only lines under 1e-9 long are refused here; Revit refuses any line shorter than its
            // short-curve tolerance, so very short lines that Revit rejects succeed in this stub.
            if (a.DistanceTo(b) < 1e-9) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Curve length is too small.");
            return new Line(a, b);
        }
        public static Line CreateUnbound(XYZ origin, XYZ direction) => new(origin, origin + direction) { _unbound = true };
        public XYZ Direction => (_b - _a).Normalize();
        public override XYZ GetEndPoint(int index) => index == 0 ? _a : _b;
        public override double Length => _a.DistanceTo(_b);
        public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_a), t.OfPoint(_b));
        public override XYZ Evaluate(double p, bool normalized) => _a + (_b - _a) * (normalized ? p : p / Length);
    }

    public class Transform
    {
        public static Transform Identity => new(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz) { Origin = origin; BasisX = bx; BasisY = by; BasisZ = bz; }
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        /// <summary>
        /// BasisZ is not compared here, unlike Revit's IsIdentity, which checks the whole
        /// transform, so a transform that differs only in BasisZ counts as identity in this stub.
        /// </summary>
        public bool IsIdentity => Origin.IsZeroLength() && BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY);
        public static Transform CreateTranslation(XYZ v) => new(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        /// <summary>A rotation about an axis through the origin (Rodrigues' formula).</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ Turn(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            return new(XYZ.Zero, Turn(XYZ.BasisX), Turn(XYZ.BasisY), Turn(XYZ.BasisZ));
        }
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public Transform Multiply(Transform r) => new(OfPoint(r.Origin), OfVector(r.BasisX), OfVector(r.BasisY), OfVector(r.BasisZ));
        /// <summary>
        /// Transposing the basis inverts only rotations and reflections; Revit's Inverse also
        /// undoes a scaled basis, which this stub does not.
        /// </summary>
        public Transform Inverse
        {
            get
            {
                // Rows of an orthonormal basis are its inverse's columns.
                var bx = new XYZ(BasisX.X, BasisY.X, BasisZ.X);
                var by = new XYZ(BasisX.Y, BasisY.Y, BasisZ.Y);
                var bz = new XYZ(BasisX.Z, BasisY.Z, BasisZ.Z);
                var t = new Transform(XYZ.Zero, bx, by, bz);
                t.Origin = -t.OfVector(Origin);
                return t;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        public BoundingBoxXYZ(XYZ min, XYZ max) { Min = min; Max = max; }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool Contains(XYZ p, double tol) =>
            p.X >= MinimumPoint.X - tol && p.Y >= MinimumPoint.Y - tol && p.Z >= MinimumPoint.Z - tol &&
            p.X <= MaximumPoint.X + tol && p.Y <= MaximumPoint.Y + tol && p.Z <= MaximumPoint.Z + tol;
        public bool Intersects(Outline o, double tol) =>
            MinimumPoint.X <= o.MaximumPoint.X + tol && o.MinimumPoint.X <= MaximumPoint.X + tol &&
            MinimumPoint.Y <= o.MaximumPoint.Y + tol && o.MinimumPoint.Y <= MaximumPoint.Y + tol &&
            MinimumPoint.Z <= o.MaximumPoint.Z + tol && o.MinimumPoint.Z <= MaximumPoint.Z + tol;
    }

    public abstract class Location
    {
        internal Element Owner;
        public virtual bool Move(XYZ translation) => false;
    }

    public class LocationPoint : Location
    {
        XYZ _point; double _rotation;
        public LocationPoint(XYZ point, double rotation = 0) { _point = point; _rotation = rotation; }
        /// <summary>Setting the point or rotation of an element's location is a model change.</summary>
        public XYZ Point { get => _point; set { if (Owner != null) Owner.Change(_point, v => _point = v, value); else _point = value; } }
        /// <summary>
        /// Revit's LocationPoint.Rotation can only be read; this stub also lets it be set, as a
        /// model change when the location has an owner.
        /// </summary>
        public double Rotation { get => _rotation; set { if (Owner != null) Owner.Change(_rotation, v => _rotation = v, value); else _rotation = value; } }
        public override bool Move(XYZ t) { Point = Point + t; return true; }
    }

    public class LocationCurve : Location
    {
        Curve _curve;
        public LocationCurve(Curve curve) { _curve = curve; }
        /// <summary>Setting the curve of an element's location is a model change.</summary>
        public Curve Curve { get => _curve; set { if (Owner != null) Owner.Change(_curve, v => _curve = v, value); else _curve = value; } }
        public override bool Move(XYZ t) { Curve = _curve.CreateTransformed(Transform.CreateTranslation(t)); return true; }
    }

    public class Color
    {
        public Color(byte r, byte g, byte b) { Red = r; Green = g; Blue = b; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }
}
