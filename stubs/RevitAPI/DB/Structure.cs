// Stand-in for Revit's API: the distance from a curve to a point (grids are in Datums.cs).
namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        /// <summary>The shortest distance from the point to the curve.</summary>
        public double Distance(XYZ point) => Project(point).Distance;
    }

    public partial class Line
    {
        bool _unbound;
        public override bool IsBound => !_unbound;
    }
}
