using System;
using Autodesk.Revit.DB;
using RevitElementHub.ViewModels;

namespace RevitElementHub.Services;

/// <summary>
/// The model as the viewer draws it: the placement of every import and the host geometry, in Revit's feet.
/// </summary>
public static class AuditPlacement
{
    public const int MaxInstances = 2000;

    public sealed class Payload
    {
        public object? Document;
        public int Instances;
        public int Skipped;
        public bool Truncated;
    }

    /// <summary>
    /// Coordinates are rounded to 0.01 ft, so 12.3456 becomes 12.35.
    /// </summary>
    static double[] P(XYZ p) => new[] { Math.Round(p.X, 2), Math.Round(p.Y, 2), Math.Round(p.Z, 2) };

    struct HostBounds { public XYZ? hostMin; public XYZ? hostMax; }
    /// <summary>
    /// a is taken as the lower corner and b as the upper. The first call takes both as given, and
    /// later calls widen each axis separately.
    /// </summary>
    static void GrowHostBounds(XYZ a, XYZ b, ref HostBounds c)
    {
        c.hostMin = c.hostMin == null ? a : new XYZ(Math.Min(c.hostMin.X, a.X), Math.Min(c.hostMin.Y, a.Y), Math.Min(c.hostMin.Z, a.Z));
        c.hostMax = c.hostMax == null ? b : new XYZ(Math.Max(c.hostMax.X, b.X), Math.Max(c.hostMax.Y, b.Y), Math.Max(c.hostMax.Z, b.Z));
    }
}
