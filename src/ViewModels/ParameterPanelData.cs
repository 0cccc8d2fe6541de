/*
 * Plain row and node objects hold values filled in elsewhere and turn them into display text and
 * flags for panels that list CAD layers, sheets, link trees, file checks, plot points and
 * parameter use. Nothing here queries the Revit model. Every derived property is recomputed from
 * the stored values on each read, so setting a property is enough to change what a fresh read
 * returns. None of the classes raise change notifications themselves.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RevitElementHub.ViewModels
{
    public sealed class CadLayer
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public int CurveCount { get; set; }
        public int MeshCount { get; set; }
        public int PointCount { get; set; }
        public bool HiddenInActiveView { get; set; }
        public bool WeightKnown { get; set; }           // false when the geometry was never counted
        /// <summary>
        /// A layer counts as unused only when it has been counted and all three counts are zero. An
        /// uncounted layer is never reported as unused, even when every count is zero.
        /// </summary>
        public bool IsUnused => WeightKnown && CurveCount == 0 && MeshCount == 0 && PointCount == 0;

        public string Meta
        {
            get
            {
                if (!WeightKnown) return "geometry not counted";
                if (IsUnused) return "no geometry";
                // Zero counts drop out of the join. For example, CurveCount 1200, MeshCount 0 and
                // PointCount 1 read "1,200 curves · 1 point", with digit grouping from the current
                // culture.
                return string.Join(" · ", new[]
                {
                    CurveCount > 0 ? CurveCount.ToString("N0") + (CurveCount == 1 ? " curve" : " curves") : null,
                    MeshCount > 0 ? MeshCount.ToString("N0") + (MeshCount == 1 ? " mesh" : " meshes") : null,
                    PointCount > 0 ? PointCount.ToString("N0") + (PointCount == 1 ? " point" : " points") : null
                }.Where(s => s != null));
            }
        }

        public override string ToString() => Name;
    }

    public sealed class SheetRow
    {
        public int Depth { get; set; }              // 0 = a sheet, 1+ = indented under what it carries
        /// <summary>
        /// Each level indents by 18, so a row at Depth 2 sits 36 units in.
        /// </summary>
        public double Indent => Depth * 18;
        public bool IsSheet => Depth == 0;
        public string Name { get; set; }
        public string Meta { get; set; }
        /// <summary>
        /// Starting at empty lets HasBadge read Length without a null check when no badge has been
        /// assigned.
        /// </summary>
        public string Badge { get; set; } = "";
        public bool HasBadge => Badge.Length > 0;
        public ViewUsage View { get; set; }         // what this row opens, when it is a view at all
        public bool CanOpen => View != null;
    }

    public sealed class LinkNode
    {
        public ElementId TypeId { get; set; }
        public string Name { get; set; }
        public int Depth { get; set; }                // 0 = the root model, 1+ = what it carries
        public double Indent => Depth * 18;
        public bool IsRoot => Depth == 0;
        public string Status { get; set; }            // Loaded / Unloaded / Not found
        public string Attachment { get; set; }        // Overlay / Attachment
        /// <summary>
        /// This matches the exact text "Attachment". Any other value, including null, makes this
        /// false.
        /// </summary>
        public bool IsAttachment => Attachment == "Attachment";
        public string Path { get; set; }
        public string PathType { get; set; }
        public string Positioning { get; set; }
        public string CoordText { get; set; }
        public string Worksets { get; set; }
        public int WorksetCount { get; set; }
        public int InstanceCount { get; set; }
        public string DuplicateNote { get; set; }

        public bool IsDuplicate => !string.IsNullOrEmpty(DuplicateNote);
        public bool IsMissing => Status == "Not found";
        public bool IsUnloaded => Status == "Unloaded";
        /// <summary>
        /// Only these two exact positioning texts flag a link as off coordinates. Any other value,
        /// null included, does not.
        /// </summary>
        public bool IsOffCoordinates => Positioning == "Manual" || Positioning == "Origin to origin";

        public string Meta
        {
            get
            {
                // Null or empty parts are skipped. For example, an Overlay link that is Loaded,
                // with 3 instances and no worksets, reads "Overlay  ·  Loaded  ·  3 instances".
                return string.Join("  ·  ", new[]
                {
                    Attachment,
                    Status,
                    InstanceCount > 0 ? InstanceCount + (InstanceCount == 1 ? " instance" : " instances") : null,
                    WorksetCount > 0 ? WorksetCount + " worksets" : null
                }.Where(s => !string.IsNullOrEmpty(s)));
            }
        }
    }

    public sealed class FileCheck
    {
        public string Severity { get; set; }
        public string Text { get; set; }
        public string FixLabel { get; set; }
        public System.Windows.Input.ICommand FixCommand { get; set; }
        /// <summary>
        /// A check offers a fix only when a command is attached; a FixLabel on its own does not
        /// make HasFix true.
        /// </summary>
        public bool HasFix => FixCommand != null;
    }

    public sealed class PlotPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public bool IsFar { get; set; }
        public bool IsDuplicate { get; set; }
        public string Label { get; set; }
    }

    public sealed class ParamCategoryUse
    {
        public string Name { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Zero gets its own sentence instead of "0 elements", and IsEmpty uses the same zero test.
        /// </summary>
        public string CountText => Count == 0 ? "no element has a value"
            : Count.ToString("N0") + (Count == 1 ? " element" : " elements");
        public bool IsEmpty => Count == 0;
    }

    /// <summary>
    /// One element that reports a parameter on its own, shown under the family
    /// that would otherwise own it. The count above says how many there are;
    /// this says which, and what each one holds.
    /// </summary>
    public sealed class ParamCarrier
    {
        public ElementId Id { get; set; }
        public string IdText { get; set; }
        public string Category { get; set; }
        public string Family { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
