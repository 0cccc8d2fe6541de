/*
 * Checks how a CadFile turns its kind key, link flag, status and instances into a family, a label,
 * the verbs it allows, issue text and a subtitle. It also checks how AuditViewModel names a file's
 * format and labels a selection. Each test builds CadFile values directly with the File helper and
 * reads their derived properties, so no document is involved.
 */
using Autodesk.Revit.DB;
using RevitElementHub.Services;
using RevitElementHub.ViewModels;
using Xunit;

namespace ParapetHub.Tests;

public class AuditFileTests
{
    /// <summary>
    /// Builds a file named f that is linked by default, so each case varies only the kind, the link
    /// flag and the status.
    /// </summary>
    static CadFile File(string kind, bool linked = true, string status = null) => new() { Name = "f", KindKey = kind, IsLinked = linked, LinkStatus = status };

    [Fact]
    public void Kind_picks_one_family_and_the_verbs_it_allows()
    {
        // Each row gives a kind key, the linked flag, the expected family and label, and whether
        // reload and unload are allowed. Only the Revit and IFC links allow unloading.
        var cases = new (string kind, bool linked, string family, string label, bool reload, bool unload)[]
        {
            ("cad-import", false, "cad", "CAD import", false, false),
            ("cad-link", true, "cad", "CAD link", true, false),
            ("rvt", true, "rvt", "Revit link", true, true),
            ("ifc", true, "rvt", "IFC link", true, true),
            ("cloud", true, "cloud", "Point cloud", false, false),
            ("pdf", true, "image", "PDF link", true, false),
            ("image", false, "image", "Image", false, false),
        };
        foreach (var c in cases)
        {
            var f = File(c.kind, c.linked);
            Assert.Equal(c.family, f.Family);
            Assert.Equal(c.label, f.Kind);
            Assert.Equal(c.reload, f.CanReload);
            Assert.Equal(c.unload, f.CanUnload);
            // Exactly one family flag is set per kind, so IFC counts as Revit and PDF counts as
            // image.
            Assert.Equal(1, new[] { f.IsCad, f.IsRevit, f.IsCloud, f.IsImage }.Count(x => x));
        }
    }

    [Fact]
    public void Status_and_instances_make_the_issues_and_subtitle()
    {
        // The Not found status becomes file missing. The three instances give 1 far, 2 duplicates
        // and 1 view-specific. The subtitle adds the instance count, the single layer and the raw
        // status.
        var f = File("cad-link", status: "Not found");
        f.LayerCount = 1;
        f.Instances.Add(new CadInstance { IsFar = true, Pinned = true });
        f.Instances.Add(new CadInstance { IsDuplicate = true });
        f.Instances.Add(new CadInstance { IsDuplicate = true, IsViewSpecific = true });
        Assert.True(f.HasIssues);
        Assert.Equal("file missing · 1 far from origin · 2 duplicates · 1 view-specific", f.Issues);
        Assert.Equal("CAD link · 3 instances · 1 layer · Not found", f.Subtitle);
        Assert.Equal("far pinned", f.Instances[0].Flags);
        Assert.Equal("dup view", f.Instances[2].Flags);

        // View-specific alone is listed but is no issue; images never list it.
        var img = File("image", linked: false);
        img.Instances.Add(new CadInstance { IsViewSpecific = true });
        Assert.False(img.HasIssues);
        Assert.Equal("", img.Issues);
        Assert.Equal("Image · 1 instance", img.Subtitle);

        var rvt = File("rvt", status: "Unloaded");
        Assert.True(rvt.HasIssues);
        Assert.Equal("unloaded", rvt.Issues);
        Assert.False(rvt.IsScanned);
        // Any ScanState marks the file scanned, even one reporting zero views.
        rvt.ScanState = "0 views";
        Assert.True(rvt.IsScanned);

        // 7920 ft divided by 5280 gives 1.5 mi, while short distances stay in feet.
        Assert.Equal("1.5 mi", new CadInstance { DistanceFt = 7920 }.Distance);
        Assert.EndsWith(" ft", new CadInstance { DistanceFt = 120 }.Distance);
    }
}

public class AuditFormatTests
{
    [Fact]
    public void Format_is_the_upper_case_extension_or_the_fallback()
    {
        // The extension is upper-cased from either a backslash or a forward-slash path. A name
        // without an extension, or a null path, falls back to the given kind.
        Assert.Equal("DWG", AuditViewModel.KindOf(@"C:\plans\site.dwg", "CAD"));
        Assert.Equal("IFC", AuditViewModel.KindOf("/models/site.ifc", "RVT"));
        Assert.Equal("RCP", AuditViewModel.KindOf("Scan 1", "RCP"));
        Assert.Equal("IMG", AuditViewModel.KindOf(null, "IMG"));
        // A single file is labelled by its name, and more than one by a count.
        Assert.Equal("site.dwg", AuditViewModel.FileLabel(new() { new CadFile { Name = "site.dwg" } }));
        Assert.Equal("2 files", AuditViewModel.FileLabel(new() { new CadFile(), new CadFile() }));
    }
}
