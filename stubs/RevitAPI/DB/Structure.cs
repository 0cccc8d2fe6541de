// Stand-in for Revit's API: the distance from a curve to a point (grids are in Datums.cs).
namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        /// <summary>The shortest distance from the point to the curve, from 256 points along it.</summary>
        public virtual double Distance(XYZ point)
        {
            double best = double.MaxValue;
            for (int i = 0; i <= 256; i++) best = Math.Min(best, Evaluate(i / 256.0, true).DistanceTo(point));
            return best;
        }
    }

    public partial class Line
    {
        bool _unbound;

        /// <summary>To the segment, or to the whole line when it is unbound.</summary>
        public override double Distance(XYZ point)
        {
            XYZ a = GetEndPoint(0), d = GetEndPoint(1) - a;
            double t = (point - a).DotProduct(d) / d.DotProduct(d);
            if (!_unbound) t = Math.Clamp(t, 0, 1);
            return (a + d * t).DistanceTo(point);
        }
    }
}
