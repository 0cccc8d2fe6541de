// Stand-in for Revit's API: what the door, window, furniture and fixture actions ask of family
// instances (facing, the rooms on either side, the MEP model, the family's placement), whether a
// type suits an element, and rotating an element. Rooms and facing are plain data set by whoever
// builds the model.
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, WorkPlaneBased }

    public partial class Family
    {
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
    }

    public partial class FamilyInstance
    {
        XYZ _facing = XYZ.BasisY;

        /// <summary>The direction the instance faces; flipping or rotating it turns this too.</summary>
        public XYZ FacingOrientation { get => _facing; set => _facing = value; }
        public bool CanFlipFacing { get; set; } = true;

        public void flipFacing()
        {
            if (!CanFlipFacing) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The facing of this instance cannot be flipped.");
            Change(_facing, v => _facing = v, _facing.Negate());
        }

        /// <summary>The room the instance stands in and, for doors and windows, the rooms on its two sides.</summary>
        public Room Room { get; set; }
        public Room ToRoom { get; set; }
        public Room FromRoom { get; set; }
        public Room get_ToRoom(Phase phase) => InPhase(ToRoom, phase);
        public Room get_FromRoom(Phase phase) => InPhase(FromRoom, phase);
        static Room InPhase(Room r, Phase phase) =>
            r != null && (phase == null || r.CreatedPhaseId == ElementId.InvalidElementId || r.CreatedPhaseId == phase.Id) ? r : null;

        public MEPModel MEPModel { get; set; }
    }

    public static partial class ElementTransformUtils
    {
        /// <summary>Turns the element about a vertical axis: its location and its facing.</summary>
        public static void RotateElement(Document doc, ElementId id, Line axis, double angle)
        {
            var e = doc.GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist: " + id);
            var at = axis.GetEndPoint(0);
            var r = Transform.CreateRotation(axis.Direction, angle);
            XYZ Turn(XYZ p) => at + r.OfPoint(p - at);
            var fi = e as FamilyInstance;
            switch (e.Location)
            {
                case LocationPoint lp:
                    lp.Point = Turn(lp.Point);
                    lp.Rotation += angle;
                    if (fi != null) e.Change(fi.FacingOrientation, v => fi.FacingOrientation = v, r.OfVector(fi.FacingOrientation));
                    break;
                case LocationCurve lc:
                    lc.Curve = Line.CreateBound(Turn(lc.Curve.GetEndPoint(0)), Turn(lc.Curve.GetEndPoint(1)));
                    break;
                default: throw new Autodesk.Revit.Exceptions.InvalidOperationException("The element has no location to rotate.");
            }
        }
    }

    public abstract partial class Curve
    {
        /// <summary>The nearest point of the curve to the point, from 256 points along it.</summary>
        public virtual IntersectionResult Project(XYZ point)
        {
            XYZ best = null; double at = 0;
            for (int i = 0; i <= 256; i++) { var q = Evaluate(i / 256.0, true); if (best == null || q.DistanceTo(point) < best.DistanceTo(point)) { best = q; at = i / 256.0; } }
            return new IntersectionResult { XYZPoint = best, Distance = best.DistanceTo(point), Parameter = at * Length };
        }
    }

    public partial class Line
    {
        /// <summary>To the segment, or to the whole line when it is unbound.</summary>
        public override IntersectionResult Project(XYZ p)
        {
            var d = _b - _a;
            double t = (p - _a).DotProduct(d) / d.DotProduct(d);
            if (!_unbound) t = Math.Clamp(t, 0, 1);
            var q = _a + d * t;
            return new IntersectionResult { XYZPoint = q, Distance = q.DistanceTo(p), Parameter = t * d.GetLength() };
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>The room of the phase (any phase when null) whose box (plain data on the room) holds the point.</summary>
        public Room GetRoomAtPoint(XYZ point, Phase phase) =>
            Elements.OfType<Room>().FirstOrDefault(r => r.BoundingBox != null && (phase == null || r.CreatedPhaseId == ElementId.InvalidElementId || r.CreatedPhaseId == phase.Id)
                && new Outline(r.BoundingBox.Min, r.BoundingBox.Max).Contains(point, 0));
    }
}
