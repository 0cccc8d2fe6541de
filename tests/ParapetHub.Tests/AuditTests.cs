using Autodesk.Revit.DB;
using RevitElementHub.Services;
using RevitElementHub.ViewModels;
using Xunit;

namespace ParapetHub.Tests;

public class AuditFileTests
{
    static CadFile File(string kind, bool linked = true, string status = null) => new() { Name = "f", KindKey = kind, IsLinked = linked, LinkStatus = status };

    [Fact]
    public void Kind_picks_one_family_and_the_verbs_it_allows()
    {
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
            Assert.Equal(1, new[] { f.IsCad, f.IsRevit, f.IsCloud, f.IsImage }.Count(x => x));
        }
    }

    [Fact]
    public void Status_and_instances_make_the_issues_and_subtitle()
    {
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
        rvt.ScanState = "0 views";
        Assert.True(rvt.IsScanned);

        Assert.Equal("1.5 mi", new CadInstance { DistanceFt = 7920 }.Distance);
        Assert.EndsWith(" ft", new CadInstance { DistanceFt = 120 }.Distance);
    }
}

public class AuditHistoryTests
{
    static AuditSnapshot Snap(params AuditSnapshotFile[] items) => new() { Taken = DateTime.UtcNow, Items = items.ToList() };

    [Fact]
    public void History_is_kept_on_the_model_and_keeps_the_last_twelve()
    {
        var doc = new Document("Tower");
        Assert.Empty(AuditHistory.Load(doc));
        Assert.False(AuditHistory.Save(doc, new(), Snap()));   // no project information to keep it on

        doc.Add(new ProjectInfo(doc));
        var history = new List<AuditSnapshot>();
        for (int i = 0; i < 13; i++)
        {
            Assert.True(AuditHistory.Save(doc, history, new AuditSnapshot { Files = i }));
            history = AuditHistory.Load(doc);
        }
        Assert.Equal(12, history.Count);
        Assert.Equal(1, history[0].Files);
        Assert.Equal(12, history[^1].Files);
        Assert.False(doc.IsModifiable);

        doc.IsReadOnly = true;
        Assert.False(AuditHistory.Save(doc, history, Snap()));
        Assert.Equal(12, AuditHistory.Load(doc).Count);
    }

    [Fact]
    public void Diff_matches_by_id_then_name_and_notes_what_changed()
    {
        var before = Snap(
            new AuditSnapshotFile { Id = 1, Name = "site.dwg", Path = @"C:\a\site.dwg", Status = "Loaded", Instances = 3, Positioning = "Origin" },
            new AuditSnapshotFile { Id = 2, Name = "Structure.rvt", Status = "Unloaded", Instances = 1 },
            new AuditSnapshotFile { Id = 3, Name = "old.dwg", Instances = 1 });
        var now = Snap(
            new AuditSnapshotFile { Id = 1, Name = "site.dwg", Path = @"C:\b\site.dwg", Status = "Not found", Instances = 5, Positioning = "Shared" },
            new AuditSnapshotFile { Id = 9, Name = "STRUCTURE.rvt", Status = "Loaded", Instances = 1 },
            new AuditSnapshotFile { Id = 10, Name = "new.pdf", Instances = 2 });

        var d = AuditHistory.Diff(before, now);
        Assert.Equal(new long[] { 10 }, d.Added.Select(x => x.Id));
        Assert.Equal(new long[] { 3 }, d.Removed.Select(x => x.Id));
        Assert.Equal("path changed · now missing · +2 instances · now shared", d.Changed[1]);
        Assert.Equal("loaded again", d.Changed[9]);
        Assert.Equal("1 new, 1 removed, 1 now missing, 1 loaded again, 1 path changed, 1 moved, 1 re-placed", d.Summary());

        var first = AuditHistory.Diff(null, now);
        Assert.True(first.IsEmpty);
        Assert.Equal("", first.Summary());
        Assert.True(AuditHistory.Diff(now, now).IsEmpty);
    }
}

public class AuditScheduleTests
{
    [Fact]
    public void Scheduler_runs_on_the_chosen_trigger_and_records_the_result()
    {
        var dir = Directory.CreateTempSubdirectory("parapet-audit-").FullName;
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {
            Assert.Equal("off", AuditScheduleSettings.Load().Summary);
            new AuditScheduleSettings { OnOpen = true, Share = true, MaxModelMb = 1 }.Save();
            Assert.Equal("on open · shared · models under 1 MB", AuditScheduleSettings.Load().Summary);
            Assert.Equal("on open and on sync", new AuditScheduleSettings { OnOpen = true, OnSync = true, MaxModelMb = 0 }.Summary);

            var calls = new List<bool>();
            AuditScheduler.Runner = (doc, share) => { calls.Add(share); return "3 files"; };
            var model = new Document("Tower");
            AuditScheduler.OnSynced(model);                        // not wanted on sync
            Assert.Empty(calls);
            AuditScheduler.OnOpened(new Document("Fam") { IsFamilyDocument = true });
            Assert.Empty(calls);
            AuditScheduler.OnOpened(model);
            Assert.Equal(new[] { true }, calls);
            Assert.Equal("Tower (open): 3 files", AuditScheduleSettings.Load().LastResult);
            Assert.NotNull(AuditScheduleSettings.Load().LastRun);

            var big = Path.Combine(dir, "big.rvt");
            File.WriteAllBytes(big, new byte[1_500_000]);
            AuditScheduler.OnOpened(new Document("Big", big));
            Assert.Single(calls);
            Assert.Equal("skipped Big (open): bigger than 1 MB", AuditScheduleSettings.Load().LastResult);

            AuditScheduler.Runner = (doc, share) => throw new InvalidOperationException("no access");
            AuditScheduler.OnOpened(model);
            Assert.Equal("failed: no access", AuditScheduleSettings.Load().LastResult);
        }
        finally
        {
            AuditScheduler.Runner = null;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
            Directory.Delete(dir, true);
        }
    }
}

public class AuditFormatTests
{
    [Fact]
    public void Format_is_the_upper_case_extension_or_the_fallback()
    {
        Assert.Equal("DWG", AuditViewModel.KindOf(@"C:\plans\site.dwg", "CAD"));
        Assert.Equal("IFC", AuditViewModel.KindOf("/models/site.ifc", "RVT"));
        Assert.Equal("RCP", AuditViewModel.KindOf("Scan 1", "RCP"));
        Assert.Equal("IMG", AuditViewModel.KindOf(null, "IMG"));
        Assert.Equal("site.dwg", AuditViewModel.FileLabel(new() { new CadFile { Name = "site.dwg" } }));
        Assert.Equal("2 files", AuditViewModel.FileLabel(new() { new CadFile(), new CadFile() }));
    }
}
