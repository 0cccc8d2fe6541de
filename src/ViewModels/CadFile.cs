using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using RevitElementHub.Services;

namespace RevitElementHub.ViewModels;

/// <summary>A loaded CAD file.</summary>
/// <remarks>Also the Linked Graphics inventory row: the file's KIND is what makes it drillable - a
///  CAD wants instances + layers, a Revit link wants parts + works, an image wants its view uses.
///  Picked once by <see cref="KindKey"/>.</remarks>
public partial class CadFile : ObservableObject
{
    public ElementId TypeId { get; set; }
    public string Name { get; set; }
    public bool IsLinked { get; set; }

    /// <summary>cad-import | cad-link | rvt | ifc | cloud | pdf | image</summary>
    public string KindKey { get; set; } = "cad-import";

    public string Format { get; set; } = "";

    public string Kind => KindKey == "cad-import" ? "CAD import"
        : KindKey == "cad-link" ? "CAD link"
        : KindKey == "rvt" ? "Revit link"
        : KindKey == "ifc" ? "IFC link"
        : KindKey == "cloud" ? "Point cloud"
        : KindKey == "pdf" ? (IsLinked ? "PDF link" : "PDF")
        : (IsLinked ? "Image link" : "Image");

    /// <summary>The one drill-down driver. cad | rvt | cloud | image.</summary>
    public string Family => KindKey.StartsWith("cad") ? "cad"
        : KindKey is "rvt" or "ifc" ? "rvt" : KindKey == "cloud" ? "cloud" : "image";

    /// <summary>
    /// Family always yields one of four values, so exactly one of these is true; IFC counts as
    /// Revit and PDF counts as image.
    /// </summary>
    public bool IsCad => Family == "cad";
    public bool IsRevit => Family == "rvt";
    public bool IsCloud => Family == "cloud";
    public bool IsImage => Family == "image";

    /// <summary>Revit exposes only the reload verb - a linked CAD reloads in place, a linked image
    /// reloads from disk. An imported CAD has no link to reload.</summary>
    public bool CanReload => KindKey == "cad-link" || KindKey == "rvt" || KindKey == "ifc"
        || (IsImage && IsLinked);

    /// <summary>Unload flips the loaded flag without touching the file on disk; only Revit and IFC
    /// links offer it.</summary>
    public bool CanUnload => IsRevit;

    /// <summary>Full host/absolute path - unreliable for imported names and relative/cloud links.</summary>
    public string Path { get; set; }

    /// <summary>Loaded | Unloaded | Not found | Imported</summary>
    public string LinkStatus { get; set; }

    /// <summary>CAD layer count, known after a full scan.</summary>
    public int LayerCount { get; set; }

    public ObservableCollection<CadInstance> Instances { get; } = new();
    public ObservableCollection<ViewUsage> Views { get; } = new();
    /// <summary>
    /// These counts rescan Instances on every read and raise no change notice themselves, so call
    /// NotifyCounts after editing Instances or an instance's flags.
    /// </summary>
    public int InstanceCount => Instances.Count;
    public int ViewSpecificCount => Instances.Count(i => i.IsViewSpecific);
    public int PinnedCount => Instances.Count(i => i.Pinned);
    public int FarCount => Instances.Count(i => i.IsFar);
    public int DuplicateCount => Instances.Count(i => i.IsDuplicate);
    /// <summary>
    /// View-specific instances appear in Issues but do not set HasIssues, so Issues can be
    /// non-empty while this is false.
    /// </summary>
    public bool HasIssues => FarCount > 0 || DuplicateCount > 0 || LinkStatus == "Not found" || LinkStatus == "Unloaded";

    public string Issues
    {
        get
        {
            var parts = new List<string>();
            if (LinkStatus == "Not found") parts.Add("file missing");
            if (LinkStatus == "Unloaded") parts.Add("unloaded");
            // Far is never pluralised, as in "3 far from origin"; duplicates are, as in "1
            // duplicate" and "2 duplicates".
            if (FarCount > 0) parts.Add(FarCount + " far from origin");
            if (DuplicateCount > 0) parts.Add(DuplicateCount + " duplicate" + (DuplicateCount > 1 ? "s" : ""));
            // Images never list view-specific placements here.
            if (ViewSpecificCount > 0 && !IsImage) parts.Add(ViewSpecificCount + " view-specific");
            // Returns an empty string when nothing applies.
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// For example "CAD link · 3 instances · 12 layers · Loaded". Layers appear only for CAD, and
    /// status only for linked files with a non-empty status.
    /// </summary>
    public string Subtitle =>
        $"{Kind} · {InstanceCount} instance{(InstanceCount == 1 ? "" : "s")}" +
        (IsCad ? $" · {LayerCount} layer{(LayerCount == 1 ? "" : "s")}" : "")
        + (IsLinked && !string.IsNullOrEmpty(LinkStatus) ? " · " + LinkStatus : "");

    [ObservableProperty] private bool _isChecked;
    [ObservableProperty] private bool _isSelected;

    /// <summary>Filter facet - a scan ran for this file even if it came up empty (0 instances is a
    ///  definite answer, not "unknown").</summary>
    public bool IsScanned => Views.Count > 0 || ScanState.EndsWith("views") || ScanState == "0 views";

    /// <summary>Scan progress for this file's mini status line, "not scanned" until a scan runs.</summary>
    [ObservableProperty] private string _scanState = "not scanned";

    /// <summary>
    /// Raises every derived property in one call, including IsScanned, which depends on Views; call
    /// after a scan fills Instances or Views.
    /// </summary>
    public void NotifyCounts()
    {
        OnPropertyChanged(nameof(InstanceCount));
        OnPropertyChanged(nameof(ViewSpecificCount));
        OnPropertyChanged(nameof(PinnedCount));
        OnPropertyChanged(nameof(FarCount));
        OnPropertyChanged(nameof(DuplicateCount));
        OnPropertyChanged(nameof(HasIssues));
        OnPropertyChanged(nameof(Issues));
        OnPropertyChanged(nameof(Subtitle));
        OnPropertyChanged(nameof(IsScanned));
    }
}

public partial class CadInstance : ObservableObject
{
    public ElementId Id { get; set; }
    public XYZ Origin { get; set; }
    public string IdText => RevitCompat.IdValue(Id).ToString();
    public string HostView { get; set; }
    public bool IsViewSpecific { get; set; }
    public string Workset { get; set; }
    public double DistanceFt { get; set; }

    /// <summary>
    /// Under 5280 ft it shows whole feet; from 5280 up it shows miles to one decimal, as in 7920 →
    /// "1.5 mi". Digit grouping follows the current culture.
    /// </summary>
    public string Distance => DistanceFt >= 5280 ? (DistanceFt / 5280.0).ToString("N1") + " mi" : DistanceFt.ToString("N0") + " ft";

    public bool IsFar { get; set; }
    public bool IsDuplicate { get; set; }
    public string DrawOrder { get; set; }

    /// <summary>
    /// Tags always come in the order far, dup, pinned, view; the result is empty when no flag is
    /// set.
    /// </summary>
    public string Flags => string.Join(" ", new[] { IsFar ? "far" : null, IsDuplicate ? "dup" : null, Pinned ? "pinned" : null, IsViewSpecific ? "view" : null }
        .Where(s => s != null));

    /// <summary>
    /// Only Pinned notifies on change; the other flags are plain properties.
    /// </summary>
    [ObservableProperty] private bool _pinned;
}

/// <summary>One view an instance is (visibly) used in - the "where is this used" link target.
///  OnSheet flags usages that appear on a sheet.</summary>
public class ViewUsage : ObservableObject
{
    public ElementId ViewId { get; set; }
    public string ViewName { get; set; }
    public string ViewType { get; set; }
    public bool OnSheet { get; set; }
    public string SheetInfo { get; set; }
}
