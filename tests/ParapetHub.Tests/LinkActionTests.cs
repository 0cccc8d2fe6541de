/*
 * Tests the link tools (pin, workset, report, origin check, nested links and select) on a small
 * model of two linked files and three placements, built fresh by Links for each test. Each test
 * runs an action by key through Doc.Peek, Doc.Do or HubRun.RunOn and compares the whole result
 * text. It then checks the changed model, or the ids the action put in the grid rows.
 */
using Autodesk.Revit.DB;
using Xunit;
using static Autodesk.Revit.DB.BuiltInCategory;
using P = Autodesk.Revit.DB.BuiltInParameter;

namespace ParapetHub.Tests;

public class LinkActionTests
{
    /// <summary>Arch.rvt (on disk, placed twice: Site A pinned, Site B) and Str.rvt (missing, attached, Site C).</summary>
    sealed class Links
    {
        public readonly Document Doc = new();
        public readonly RevitLinkType Arch, Str;
        public readonly RevitLinkInstance A, B, S;
        public Links()
        {
            // Pointing Arch at the test assembly gives it a path that exists, so it reports as
            // Loaded. Str's path does not exist, so it reports NotFound and counts as not loaded.
            Arch = Doc.Put<RevitLinkType>(OST_RvtLinks, "Arch.rvt").With("ws", 0, P.ELEM_PARTITION_PARAM); Arch.Path = typeof(Links).Assembly.Location; // any file that exists
            Str = Doc.Put<RevitLinkType>(OST_RvtLinks, "Str.rvt"); Str.Path = "/nowhere/Str.rvt"; Str.AttachmentType = AttachmentType.Attachment;
            // Placement names follow 'file : site', and the result texts quote them back, e.g.
            // 'Arch.rvt : Site B'.
            RevitLinkInstance I(RevitLinkType t, string site) => Doc.Put<RevitLinkInstance>(OST_RvtLinks, t.Name + " : " + site).Typed(t).With("ws", 0, P.ELEM_PARTITION_PARAM);
            A = I(Arch, "Site A"); B = I(Arch, "Site B"); S = I(Str, "Site C");
            // Pinning A inside an edit gives the pin tools one already-pinned placement to skip.
            Doc.Edit(() => A.Pinned = true);
        }
    }

    [Fact]
    public void Pin_expands_link_types_to_their_instances()
    {
        var l = new Links();
        // Passing only the type expands to both of its placements; A is already pinned, so the
        // preview lists just B.
        Assert.Equal("Pins 1 link instance, 1 skipped (already pinned)\n→ " + l.B.Id + " Arch.rvt : Site B", l.Doc.Peek("link.pin", new[] { l.Arch }));
        // The type and its own placement A are both targets, yet A is counted once.
        Assert.Equal("Pinned 1 link instance, 1 skipped (already pinned)", l.Doc.Do("link.pin", new Element[] { l.Arch, l.A }));
        Assert.True(l.B.Pinned);
        Assert.Equal("Unpinned 2 link instances", l.Doc.Do("link.pin", new[] { l.A, l.B }, ("mode", "Unpin")));
    }

    [Fact]
    public void Links_move_to_worksets_by_file_name_rules()
    {
        var l = new Links();
        Assert.Equal("The model is not workshared", l.Doc.Do("link.workset", new[] { l.A }));
        l.Doc.IsWorkshared = true;
        l.Doc.Worksets.Add(new Workset(new WorksetId(1), "Z-Link Arch"));
        // Both Arch placements and the Arch type match '*arch*' and move to workset 1, which makes
        // 3. Str's rule names a workset the model lacks, so S is skipped.
        Assert.Equal("Moved 3 elements, 1 skipped (workset not found)", l.Doc.Do("link.workset", new[] { l.A, l.B, l.S }, ("table", "*arch* -> Z-Link Arch\n* -> Z-Link Str")));
        Assert.All(new Element[] { l.A, l.B, l.Arch }, e => Assert.Equal(1, e.get_Parameter(P.ELEM_PARTITION_PARAM).AsInteger()));
        Assert.Equal("Rules need lines like '*STR* -> Z-Link Structure'", l.Doc.Do("link.workset", new[] { l.A }, ("table", "Arch")));
    }

    [Fact]
    public void Link_report_gives_status_attachment_pins_and_placements()
    {
        var l = new Links();
        var rows = new List<ElementId>();
        // The rows come out ordered by file name even though S is passed first. Only S, whose file
        // is not loaded, goes into rows.
        Assert.Equal("3 instances of 2 linked files · 1 not loaded (checked in the grid)\n→ Arch.rvt · 2 instances · Loaded · overlay · 1 pinned · Site A, Site B\n→ Str.rvt · 1 instance · NotFound · attachment · unpinned · Site C",
            HubRun.RunOn(HubRun.Action(l.Doc, "link.report"), l.Doc, new[] { l.S, l.A, l.B }, rows));
        Assert.Equal(new[] { l.S.Id }, rows);
    }

    [Fact]
    public void Origin_check_reports_offset_and_rotation()
    {
        var l = new Links();
        // B moves 3' in x and 4' in y, so its offset is sqrt(3² + 4²) = 5'. The π/2 turn about Z
        // reads as 90°.
        l.Doc.Edit(() => l.B.Transform = Transform.CreateTranslation(new XYZ(3, 4, 0)).Multiply(Transform.CreateRotation(XYZ.BasisZ, Math.PI / 2)));
        Assert.Equal("1 link instance moved from the origin of 3 · checked in the grid\n→ " + l.B.Id + " Arch.rvt : Site B · offset 5' (x 3', y 4', z 0') · rotated 90°", l.Doc.Do("link.origincheck", new[] { l.A, l.B, l.S }));
        Assert.Equal("All 1 link instance sit origin-to-origin", l.Doc.Do("link.origincheck", new[] { l.A }));
    }

    [Fact]
    public void Nested_links_are_read_from_loaded_links_only()
    {
        var l = new Links();
        var inner = new Document("Arch");
        var grid = inner.Put<RevitLinkType>(OST_RvtLinks, "Grid.rvt"); grid.AttachmentType = AttachmentType.Attachment;
        // Both placements get a link document, but only A's file is loaded. So S is still skipped,
        // and Grid.rvt is read as an attached nested link reported notfound.
        l.A.LinkDocument = l.S.LinkDocument = inner;
        Assert.Equal("1 nested link in 1 linked file, 1 skipped (not loaded)\n→ Arch.rvt · 1 nested link: Grid.rvt (attached) notfound\n→ Str.rvt · not loaded", l.Doc.Do("link.nested", new[] { l.A, l.S }));
        // A bare element in the link category is not a link instance, so no target qualifies.
        Assert.Equal("No link instances among the targets", l.Doc.Do("link.nested", new[] { l.Doc.Put<Element>(OST_RvtLinks) }));
    }

    [Fact]
    public void Select_takes_every_placement_of_the_files()
    {
        var l = new Links();
        var view = l.Doc.ActiveView = l.Doc.Put<View>(OST_Views, "Plan");
        // Hiding B in the active view gives the view option below one placement to leave out.
        l.Doc.Edit(() => view.HideElements(new[] { l.B.Id }));
        var rows = new List<ElementId>();
        // Only A is a target, yet both placements of Arch.rvt are selected.
        Assert.Equal("Selected 2 link instances of 1 linked file", HubRun.RunOn(HubRun.Action(l.Doc, "link.select"), l.Doc, new[] { l.A }, rows));
        Assert.Equal(new[] { l.A.Id, l.B.Id }, rows);
        Assert.Equal("Selected 1 link instance of 1 linked file in the active view", l.Doc.Do("link.select", new[] { l.A }, ("view", true)));
    }
}
