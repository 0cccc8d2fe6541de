/*
 * Registers annotation actions on a HubActionCatalog and holds the planning helpers they call.
 * Most actions compute their work with a private plan method that returns the elements to change,
 * with skip counters passed back through out parameters. Preview formats that list. Run calls the
 * same method again against the current model, then applies each entry in its own try, so one
 * failing element only adds a line to the failure list. The tag actions share ViewTags, HostOf,
 * Anchor and Overlaps, and both rule-table actions share the Rules parser. The report actions
 * build tab-separated text and copy it to the clipboard.
 */
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions;

/// <summary>Smarter annotation work: tag positioning (rule, clear of overlaps, orphan check), grid string
/// dimensions, dimension override cleanup, text rules, model-line triage.</summary>
internal static class AnnotationSmartActions
{
    private const string Annotation = "Annotation";
    /// <summary>
    /// Built once, when the class is first used, from every BuiltInCategory whose enum name ends in
    /// "Tags". It is the category filter of the three tag actions and part of the view report's
    /// set.
    /// </summary>
    private static readonly BuiltInCategory[] TagCats = Enum.GetValues<BuiltInCategory>().Where(b => b.ToString().EndsWith("Tags")).ToArray();
    private static readonly BuiltInCategory[] DimCats = { BuiltInCategory.OST_Dimensions };
    private static readonly BuiltInCategory[] TextCats = { BuiltInCategory.OST_TextNotes };
    private static readonly BuiltInCategory[] LineCats = { BuiltInCategory.OST_Lines };
    private static readonly BuiltInCategory[] DetailCats = { BuiltInCategory.OST_DetailComponents };

    /// <summary>
    /// Takes the document so that unit labels and default numbers follow its display length units.
    /// Tag, dimension, text, line, detail and report actions are added in that order.
    /// </summary>
    public static void Register(HubActionCatalog c, Document doc)
    {
        string len = RevitCompat.LengthUnitLabel(doc);
        var tagCats = TagCats;
        // ----- tags -----
        var types = HubChoice.Types<DimensionType>(doc);
        // A null id marks "Default". Run then calls the NewDimension overload that takes no type.
        types.Insert(0, new HubChoice("Default", null));

        c.Add(new HubAction
        {
            Key = "tag.placebyrule",
            Group = Annotation,
            Icon = "⌖",
            Title = "Place tags by rule",
            Categories = tagCats,
            Description = $"Move the target tags (active view) to a fixed side of their host: above / below / left / right of the host's location plus an X / Y offset ({len}), optional orientation. Tags whose new spot would overlap another tag in the view are skipped.",
            Inputs =
            {
                new HubChoiceInput("side", "Side of host", HubChoice.Of("Centre", "Above", "Below", "Left", "Right")),
                new HubNumberInput("dx", $"X offset ({len})", 0),
                new HubNumberInput("dy", $"Y offset ({len})", 0),
                new HubChoiceInput("orient", "Orientation", HubChoice.Of("Keep", "Horizontal", "Vertical")),
                new HubCheckInput("skip", "Skip when the new spot overlaps another tag", true),
            },
            Preview = ctx => {
                // Preview and Run both call PlacePlan, so the run repeats every test against the
                // model as it is at run time, not as it was when previewed.
                var plan = PlacePlan(ctx, out int noHost, out int overlap, out int otherView, out int same);
                return $"Moves {HubRunContext.N(plan.Count, "tag")}{Sk(same, "already there")}{Sk(overlap, "would overlap")}{Sk(noHost, "no host location")}{Sk(otherView, "not in the active view")}\n" + HubCompat.Lines(plan.Select(x => $"{L(x.tag)} → {ctx.Len(x.to.X)}, {ctx.Len(x.to.Y)}"), 8); },
            Run = ctx => {
                var plan = PlacePlan(ctx, out int noHost, out int overlap, out int otherView, out int same);
                string orient = ctx.ChoiceText("orient");
                int done = 0;
                var fail = new List<string>();
                foreach (var (tag, to) in plan) {
                    try { SetHead(tag, to);
                        // Only IndependentTag gets an orientation here. Room, area and space tags
                        // are moved but keep their orientation even when Horizontal or Vertical is
                        // picked.
                        if (orient != "Keep" && tag is IndependentTag it) it.TagOrientation = orient == "Horizontal" ? TagOrientation.Horizontal : TagOrientation.Vertical;
                        done++; ctx.Log(L(tag), $"moved to {ctx.Len(to.X)}, {ctx.Len(to.Y)}"); }
                    catch (Exception e) { HubCompat.Fail(fail, tag, e); }
                }
                return $"Moved {HubRunContext.N(done, "tag")}{Sk(same, "already there")}{Sk(overlap, "would overlap")}{Sk(noHost, "no host location")}{Sk(otherView, "not in the active view")}" + HubCompat.Failures(fail); }
        });
        // clear of overlaps
        c.Add(new HubAction
        {
            Key = "tag.nooverlap",
            Group = Annotation,
            Icon = "⇹",
            Title = "Overlapping tags",
            Categories = tagCats,
            Description = $"Find target tags in the active view whose boxes overlap another tag and nudge the later one away by a step ({len}) until it is clear (up to 6 steps), or only check the rows.",
            Inputs =
            {
                new HubNumberInput("step", $"Nudge step ({len})", Math.Round(RevitCompat.LengthToDisplay(doc, 1), 0), 0.0001, 1e9),
                new HubChoiceInput("dir", "Nudge direction", HubChoice.Of("Up", "Down", "Right", "Left")),
                new HubCheckInput("check", "Only check the rows"),
            },
            Preview = ctx => { var plan = OverlapPlan(ctx, out int otherView, out int clear);
                return $"{(ctx.Flag("check") ? "Checks" : "Nudges")} {HubRunContext.N(plan.Count, "tag")}{Sk(clear, "no overlap")}{Sk(otherView, "not in the active view")}\n" + HubCompat.Lines(plan.Select(x => $"{L(x.tag)} overlaps {L(x.over)}" + (x.to is null ? " (no clear spot)" : $" → {ctx.Len(x.to.X)}, {ctx.Len(x.to.Y)}")), 8); },
            Run = ctx => {
                var plan = OverlapPlan(ctx, out int otherView, out int clear);
                // Rows are checked before the check-only return. Both modes therefore mark every
                // overlapping tag, including those that found no clear spot.
                ctx.CheckRows([.. plan.Select(x => x.tag.Id)]);
                if (ctx.Flag("check")) return $"{HubRunContext.N(plan.Count, "overlapping tag")} - checked in the grid{Sk(clear, "no overlap")}{Sk(otherView, "not in the active view")}";
                int done = 0, none = 0;
                var fail = new List<string>();
                foreach (var (tag, over, to) in plan) {
                    // A null destination means all six trial shifts still overlapped. The tag
                    // stays put and is counted apart from failures.
                    if (to is null) { none++; continue; }
                    try { SetHead(tag, to); done++; ctx.Log(L(tag), $"nudged clear of {L(over)}"); }
                    catch (Exception e) { HubCompat.Fail(fail, tag, e); }
                }
                return $"Nudged {HubRunContext.N(done, "tag")}{Sk(none, "no clear spot within 6 steps")}{Sk(clear, "no overlap")}{Sk(otherView, "not in the active view")}" + HubCompat.Failures(fail); }
        });
        // host check / delete orphans
        c.Add(new HubAction
        {
            Key = "tag.hostcheck",
            Group = Annotation,
            Icon = "✓",
            Title = "Orphaned tags",
            Categories = tagCats,
            Destructive = true,
            Description = "Find target tags whose element was deleted, sits in a linked model that is unloaded, or is not visible in the tag's own view. Checks the rows; optionally deletes the orphaned ones.",
            Confirm = "Delete the orphaned tags?",
            Inputs = { new HubCheckInput("delete", "Delete orphaned tags"), new HubCheckInput("hidden", "Also flag tags whose host is not visible in the tag's view", true) },
            Preview = ctx => { var plan = HostPlan(ctx, out int ok); return $"{(ctx.Flag("delete") ? "Deletes" : "Checks")} {HubRunContext.N(plan.Count, "tag")}{Sk(ok, "host present")}\n" + HubCompat.Lines(plan.Select(x => $"{L(x.tag)}: {x.why}"), 8); },
            Run = ctx => { var plan = HostPlan(ctx, out int ok);
                // As in the overlap action, rows are checked whether or not deletion is chosen.
                ctx.CheckRows([.. plan.Select(x => x.tag.Id)]);
                if (!ctx.Flag("delete")) return $"{HubRunContext.N(plan.Count, "tag")} with a missing host - checked in the grid{Sk(ok, "host present")}\n" + HubCompat.Lines(plan.Select(x => $"{L(x.tag)}: {x.why}"), 8);
                int done = 0;
                var fail = new List<string>();
                foreach (var (el, why) in plan) {
                    // The label is read before Delete because the deleted element can no longer be
                    // read for the log line.
                    try { string name = L(el); ctx.Doc.Delete(el.Id); done++; ctx.Log(name, $"deleted ({why})"); }
                    catch (Exception e) { HubCompat.Fail(fail, el, e); }
                }
                return $"Deleted {HubRunContext.N(done, "orphaned tag")}{Sk(ok, "host present")}" + HubCompat.Failures(fail); }
        });

        // ----- dimensions -----
        var dimCats = DimCats;
        // NeedsTargets is false because the grids come from the active view, not from the targets.
        c.Add(new HubAction
        {
            Key = "dim.alonggrids",
            Group = Annotation,
            Icon = "⟷",
            Title = "Dimension strings along grids",
            Categories = dimCats,
            NeedsTargets = false,
            Description = $"Create one dimension string per direction across every straight grid visible in the active plan view, placed at an offset ({len}) outside the grid extents, plus an optional overall string further out.",
            Inputs =
            {
                new HubNumberInput("offset", $"Offset from grid ends ({len})", Math.Round(RevitCompat.LengthToDisplay(doc, 3), 0), double.MinValue),
                new HubChoiceInput("where", "Place", HubChoice.Of("Bottom and left", "Top and right")),
                new HubCheckInput("overall", "Add overall string", true),
                new HubChoiceInput("type", "Dimension type", types),
            },
            Preview = ctx => { var lines = GridDimPlan(ctx, out int curved);
                return $"Creates {HubRunContext.N(lines.Count, "dimension string")}{Sk(curved, "curved grid")}\n" + HubCompat.Lines(lines.Select(x => x.label), 8); },
            Run = ctx => { var lines = GridDimPlan(ctx, out int curved);
                // GridDimPlan returns nothing when neither direction has two straight grids. The
                // run then stops with a message instead of reporting zero created.
                if (lines.Count == 0) throw new HubActionException("Fewer than two straight grids in the active view");
                var type = ctx.ChoiceId("type") == null ? null : ctx.Doc.GetElement(ctx.ChoiceId("type")) as DimensionType;
                int made = 0;
                var fail = new List<string>();
                foreach (var (line, refs, label) in lines) {
                    try { var d = type is null ? ctx.Doc.Create.NewDimension(ctx.ActiveView, line, refs) : ctx.Doc.Create.NewDimension(ctx.ActiveView, line, refs, type);
                        made++; ctx.Log(L(d), label); }
                    catch (Exception e) { fail.Add($"{label}: {HubCompat.Friendly(e)}"); }
                }
                return $"Created {HubRunContext.N(made, "dimension string")}{Sk(curved, "curved grid")}" + HubCompat.Failures(fail); }
        });

        c.Add(new HubAction { Key = "dim.cleanup", Group = Annotation, Icon = "⌫", Title = "Clean dimension overrides",
            Categories = dimCats, Destructive = true,
            Description = "Target dimensions whose text override equals the measured value get the override cleared (segment by segment). Optionally also delete dimensions with no references left or zero length.",
            Confirm = "Clear the redundant overrides (and delete empty dimensions when ticked)?",
            Inputs = { new HubCheckInput("empty", "Delete dimensions with no references or zero length") },
            Preview = ctx => { var plan = DimCleanPlan(ctx, out int same);
                return $"Clears overrides on {HubRunContext.N(plan.Count(x => !x.empty), "dimension")}, deletes {plan.Count(x => x.empty)}{Sk(same, "nothing to do")}\n" + HubCompat.Lines(plan.Select(x => $"{L(x.dim)}: {x.why}"), 8); },
            Run = ctx => { var plan = DimCleanPlan(ctx, out int same);
                int cleared = 0, deleted = 0;
                var fail = new List<string>();
                foreach (var (dim, empty, why) in plan) {
                    try {
                        // Empty dimensions are deleted and skip the override step. The name is
                        // captured first so the log can still show it.
                        if (empty) { string name = L(dim); ctx.Doc.Delete(dim.Id); deleted++; ctx.Log(name, $"deleted ({why})"); continue; }
                        // For a multi-segment dimension, only segments whose override is redundant
                        // are cleared, so deliberate overrides on other segments remain. A
                        // single-segment dimension enters the plan only when its own override is
                        // redundant, so it is cleared outright.
                        if (dim.NumberOfSegments > 1) {
                            foreach (DimensionSegment seg in dim.Segments)
                                if (RedundantOverride(seg.ValueOverride, seg.ValueString)) seg.ValueOverride = "";
                        }
                        else dim.ValueOverride = "";
                        cleared++; ctx.Log(L(dim), why);
                    } catch (Exception e) { HubCompat.Fail(fail, dim, e); }
                }
                return $"Cleared overrides on {HubRunContext.N(cleared, "dimension")}{(deleted > 0 ? $", deleted {deleted}" : "")}{Sk(same, "nothing to do")}" + HubCompat.Failures(fail); }
        });

        // ----- text -----
        var txtCats = TextCats;
        c.Add(new HubAction
        {
            Key = "text.rulesetype",
            Group = Annotation,
            Icon = "▦",
            Title = "Text type by rule",
            Categories = txtCats,
            Description = $"Change the type of target text notes by a rule table, one per line: contains text = type name, or a size range in {len} like 2-3 = type name (text size of the current type; * wildcards; first matching line wins). Type names may use * too.",
            Inputs = { new HubTextInput("rules", "Rules (match = type name per line)", "NOTE* = 2.5mm Bold\n1.5-2 = 2mm Arial", true) },
            Preview = ctx => { var plan = TextTypePlan(ctx, out int noRule, out int same, out int noType);
                return $"Changes {HubRunContext.N(plan.Count, "text note")}{Sk(same, "already that type")}{Sk(noRule, "no rule matched")}{Sk(noType, "type not found")}\n" + HubCompat.Lines(plan.Select(x => $"{L(x.note)} · {Short(x.note.Text)} → {x.type.Name}"), 8); },
            Run = ctx => { var plan = TextTypePlan(ctx, out int noRule, out int same, out int noType);
                int done = 0;
                var fail = new List<string>();
                foreach (var (note, type) in plan) {
                    try { note.ChangeTypeId(type.Id); done++; ctx.Log(L(note), $"type → {type.Name}"); }
                    catch (Exception e) { HubCompat.Fail(fail, note, e); }
                }
                return $"Changed {HubRunContext.N(done, "text note")}{Sk(same, "already that type")}{Sk(noRule, "no rule matched")}{Sk(noType, "type not found")}" + HubCompat.Failures(fail); }
        });
        c.Add(new HubAction { Key = "text.findduplicates", Group = Annotation, Icon = "⧉", Title = "Duplicate text notes",
            Categories = txtCats, Destructive = true,
            Description = $"Target text notes that sit within a distance ({len}) of another note with the same text in the same view. The later copies are checked in the grid; optionally delete them.",
            Confirm = "Delete the duplicate text notes (the first of each group is kept)?",
            Inputs = { new HubNumberInput("dist", $"Distance ({len})", Math.Round(RevitCompat.LengthToDisplay(doc, 0.5), 2), 0, 1e9), new HubCheckInput("delete", "Delete duplicates") },
            Preview = ctx => { var plan = TextDupPlan(ctx);
                return $"{(ctx.Flag("delete") ? "Deletes" : "Checks")} {HubRunContext.N(plan.Count, "duplicate")}\n" + HubCompat.Lines(plan.Select(x => $"{L(x.dup)} = {L(x.keep)} · {Short(x.dup.Text)}"), 8); },
            Run = ctx => { var plan = TextDupPlan(ctx);
                ctx.CheckRows([.. plan.Select(x => x.dup.Id)]);
                // Check-only mode returns here, with the duplicates checked and listed, and
                // deletes nothing.
                if (!ctx.Flag("delete")) return $"{HubRunContext.N(plan.Count, "duplicate text note")} - checked in the grid\n" + HubCompat.Lines(plan.Select(x => $"{L(x.dup)} = {L(x.keep)} · {Short(x.dup.Text)}"), 8);
                int done = 0;
                var fail = new List<string>();
                foreach (var (dup, keep) in plan) {
                    try { string name = L(dup); ctx.Doc.Delete(dup.Id); done++; ctx.Log(name, $"deleted duplicate of {L(keep)}"); }
                    catch (Exception e) { HubCompat.Fail(fail, dup, e); }
                }
                return $"Deleted {HubRunContext.N(done, "duplicate text note")}" + HubCompat.Failures(fail); }
        });

        // ----- lines -----
        var lineCats = LineCats;
        // This is read-only with no Preview: Run only checks the matching rows and reports counts
        // per level.
        c.Add(new HubAction { Key = "line.modeltodetail", Group = Annotation, Icon = "☰", Title = "Model lines that should be detail lines",
            Categories = lineCats, ReadOnly = true,
            Description = "Target model lines drawn flat on a plan level (sketch plane at a level, horizontal) that show in every view - usually meant as detail lines. Checked in the grid, counted per level.",
            Run = ctx => {
                var hits = new List<ModelCurve>();
                int already = 0, skipped = 0;
                var levels = new Dictionary<string, int>();
                foreach (var el in ctx.Targets) {
                    // Detail curves are counted as already done and excluded before the ModelCurve
                    // test.
                    if (el is DetailCurve) { already++; continue; }
                    if (el is not ModelCurve mc) { skipped++; continue; }
                    try {
                        Curve? c = mc.GeometryCurve;
                        // Flatness is judged from the two endpoints only. Their Z values must
                        // differ by at most 1e-6. A missing geometry curve also counts as skipped.
                        if (c is null || Math.Abs(c.GetEndPoint(0).Z - c.GetEndPoint(1).Z) > 1e-6) { skipped++; continue; }
                        // Lines whose LevelId does not resolve to a Level are skipped. The level
                        // name is the grouping key, so two levels with the same name share one
                        // count.
                        string? lvl = (ctx.Doc.GetElement(mc.LevelId) as Level)?.Name;
                        if (lvl is null) { skipped++; continue; }
                        hits.Add(mc);
                        levels[lvl] = levels.TryGetValue(lvl, out int ln) ? ln + 1 : 1;
                    } catch { skipped++; }
                }
                ctx.CheckRows([.. hits.Select(x => x.Id)]);
                if (hits.Count == 0) return "No flat model lines on a level" + Sk(already, "already detail lines") + Sk(skipped, "not flat on a level");
                // Per-level counts are listed largest first, capped by HubCompat.Lines at 8.
                return $"{HubRunContext.N(hits.Count, "model line")} flat on a level - checked in the grid{Sk(already, "already detail lines")}{Sk(skipped, "not flat on a level")}\n" + HubCompat.Lines(levels.OrderByDescending(k => k.Value).Select(k => $"{k.Key} ×{k.Value}"), 8); } });
        c.Add(new HubAction { Key = "line.purgeshort", Group = Annotation, Icon = "⌫", Title = "Delete short lines",
            Categories = lineCats, Destructive = true,
            Description = $"Delete the target model / detail lines shorter than a length ({len}) - slivers left by trims and sketches.",
            Confirm = "Delete the short lines?",
            Inputs = { new HubNumberInput("max", $"Shorter than ({len})", Math.Round(RevitCompat.LengthToDisplay(doc, 0.01), 3), 0, 1e9) },
            Preview = ctx => { var plan = ShortPlan(ctx, out int longer);
                return $"Deletes {HubRunContext.N(plan.Count, "line")}{Sk(longer, "longer")}\n" + HubCompat.Lines(plan.Select(x => $"{L(x.line)} · {ctx.Len(x.len)}"), 8); },
            Run = ctx => { var plan = ShortPlan(ctx, out int longer);
                int done = 0;
                var fail = new List<string>();
                // The name len2 avoids a clash with the len unit label captured in Register.
                foreach (var (line, len2) in plan) {
                    try { string name = L(line); ctx.Doc.Delete(line.Id); done++; ctx.Log(name, $"deleted ({ctx.Len(len2)})"); }
                    catch (Exception e) { HubCompat.Fail(fail, line, e); }
                }
                return $"Deleted {HubRunContext.N(done, "short line")}{Sk(longer, "longer")}" + HubCompat.Failures(fail); }
        });

        // ----- detail items -----
        var detCats = DetailCats;
        c.Add(new HubAction
        {
            Key = "detail.typebyrule",
            Group = Annotation,
            Icon = "▦",
            Title = "Detail item type by rule",
            Categories = detCats,
            Description = "Swap the type of target detail items from a rule table, one per line: current family : type (or family only, * wildcards) = new Family : Type. Types stay within the same family unless the new name gives another family.",
            Inputs = { new HubTextInput("rules", "Rules (current = new per line)", "Break Line* = Break Line : Large\nInsulation* = Batt Insulation", true) },
            Preview = ctx => { var plan = DetailTypePlan(ctx, out int noRule, out int same, out int noType);
                return $"Changes {HubRunContext.N(plan.Count, "detail item")}{Sk(same, "already that type")}{Sk(noRule, "no rule matched")}{Sk(noType, "type not found")}\n" + HubCompat.Lines(plan.Select(x => $"{L(x.item)} → {TypeLabel(x.type)}"), 8); },
            Run = ctx => { var plan = DetailTypePlan(ctx, out int noRule, out int same, out int noType);
                int done = 0;
                var fail = new List<string>();
                foreach (var (item, type) in plan) {
                    // Activation runs only while the symbol is inactive, so later items that use
                    // the same type skip it.
                    try { if (type is FamilySymbol fs && !fs.IsActive) fs.Activate();
                        item.ChangeTypeId(type.Id);
                        done++; ctx.Log(L(item), $"type → {TypeLabel(type)}"); }
                    catch (Exception e) { HubCompat.Fail(fail, item, e); }
                }
                return $"Changed {HubRunContext.N(done, "detail item")}{Sk(same, "already that type")}{Sk(noRule, "no rule matched")}{Sk(noType, "type not found")}" + HubCompat.Failures(fail); }
        });
        c.Add(new HubAction
        {
            Key = "detail.report",
            Group = Annotation,
            Icon = "☰",
            Title = "Detail items per type & view",
            Categories = detCats,
            ReadOnly = true,
            Description = "Counts of the target detail items per family : type and per view, with the views that use the most. Copied to the clipboard.",
            Run = ctx =>
            {
                var byType = new Dictionary<string, int>();
                var byView = new Dictionary<string, int>();
                foreach (Element e in ctx.Targets) {
                    // Elements without a type resolve to null and are labelled "?" by TypeLabel.
                    // Elements with no owner view are grouped under "(no view)".
                    string t = TypeLabel(ctx.Doc.GetElement(e.GetTypeId()) as ElementType);
                    byType[t] = byType.TryGetValue(t, out int nt) ? nt + 1 : 1;
                    string v = (ctx.Doc.GetElement(e.OwnerViewId) as View)?.Name ?? "(no view)";
                    byView[v] = byView.TryGetValue(v, out int nv) ? nv + 1 : 1;
                }
                // The output is two tables of tab-separated rows ending in CRLF, one per type and
                // one per view, separated by a blank line.
                var sb = new System.Text.StringBuilder("Type\tCount\r\n");
                foreach (var k in byType.OrderByDescending(x => x.Value)) sb.Append(k.Key).Append('\t').Append(k.Value).Append("\r\n");
                sb.Append("\r\nView\tCount\r\n");
                foreach (var k in byView.OrderByDescending(x => x.Value)) sb.Append(k.Key).Append('\t').Append(k.Value).Append("\r\n");
                // Clipboard errors are ignored. The summary is still returned, though it says
                // "copied".
                try { System.Windows.Clipboard.SetText(sb.ToString()); } catch { }
                // The summary shows the six most common types and the five busiest views.
                return $"{HubRunContext.N(ctx.Targets.Count, "detail item")} · {HubRunContext.N(byType.Count, "type")} in {HubRunContext.N(byView.Count, "view")} (copied)\n" + HubCompat.Lines(byType.OrderByDescending(x => x.Value).Take(6).Select(x => $"{x.Key} ×{x.Value}"), 8) + "\n" + HubCompat.Lines(byView.OrderByDescending(x => x.Value).Take(5).Select(x => $"{x.Key} ×{x.Value}"), 5, "▸ ");
            }
        });

        // ----- view report -----
        c.Add(new HubAction
        {
            Key = "anno.viewreport",
            Group = Annotation,
            Icon = "☰",
            Title = "Annotation per view",
            ReadOnly = true,
            Categories = [.. TagCats.Concat(DimCats).Concat(TextCats).Concat(LineCats).Concat(DetailCats)],
            Description = "Counts of the target annotation per view and per category (tags, dimensions, text, lines, detail items), busiest views first. Copied to the clipboard.",
            Run = ctx =>
            {
                // The map is view name → category name → count. Views that share a name are merged
                // into one entry.
                var data = new Dictionary<string, Dictionary<string, int>>();
                foreach (Element e in ctx.Targets) {
                    string v = (ctx.Doc.GetElement(e.OwnerViewId) as View)?.Name ?? "(no view)";
                    string cat = e.Category?.Name ?? "?";
                    // An empty inner dictionary is created and stored the first time a view is
                    // seen, before its first category is counted.
                    if (!data.TryGetValue(v, out var m)) data[v] = m = [];
                    m[cat] = m.TryGetValue(cat, out int n) ? n + 1 : 1;
                }
                var sb = new System.Text.StringBuilder("View\tCategory\tCount\r\n");
                var summary = new List<string>();
                // Views are ordered by their total across categories, and each view's categories
                // by count. The summary line keeps the top four categories.
                foreach (var v in data.OrderByDescending(x => x.Value.Sum(y => y.Value))) {
                    foreach (var cat in v.Value.OrderByDescending(y => y.Value)) sb.Append(v.Key).Append('\t').Append(cat.Key).Append('\t').Append(cat.Value).Append("\r\n");
                    summary.Add($"{v.Key} ×{v.Value.Sum(y => y.Value)}: {string.Join(", ", v.Value.OrderByDescending(y => y.Value).Take(4).Select(x => $"{x.Key} {x.Value}"))}");
                }
                try { System.Windows.Clipboard.SetText(sb.ToString()); } catch { }
                return $"{HubRunContext.N(ctx.Targets.Count, "annotation element")} in {HubRunContext.N(data.Count, "view")} (copied)\n" + HubCompat.Lines(summary, 10, "→ ");
            }
        });
    }

    private static string Sk(int n, string why) => HubCompat.Skipped(n, why);
    private static string L(Element e) => HubCompat.Label(e);
    /// <summary>
    /// Null becomes an empty string, and line breaks become spaces so a preview row stays on one
    /// line. Text over 36 characters keeps its first 33 plus "…", for example 50 characters become
    /// 34.
    /// </summary>
    private static string Short(string s) { s = (s ?? "").Replace("\r", " ").Replace("\n", " "); return s.Length > 36 ? s[..33] + "…" : s; }
    /// <summary>
    /// Family "Break Line" with type "Large" gives "Break Line : Large". An empty family name, or
    /// one equal to the type name, gives just the name. A null type gives "?".
    /// </summary>
    private static string TypeLabel(ElementType? t) => t is null ? "?" : t.FamilyName is { Length: > 0 } f && f != t.Name ? $"{f} : {t.Name}" : t.Name;

    /// <summary>
    /// This is the tag test used by every tag action. Head and SetHead rely on callers having
    /// applied it, since anything that is not an IndependentTag is cast to SpatialElementTag.
    /// </summary>
    private static bool IsTag(Element e) => e is IndependentTag or SpatialElementTag;
    private static XYZ Head(Element t) => t is IndependentTag it ? it.TagHeadPosition : ((SpatialElementTag)t).TagHeadPosition;
    private static void SetHead(Element t, XYZ p) { if (t is IndependentTag it) it.TagHeadPosition = p; else ((SpatialElementTag)t).TagHeadPosition = p; }

    /// <summary>The element a room/area/space tag marks, or the first tagged element of an independent tag - the location to tag to.</summary>
    private static Element? HostOf(Document doc, Element t)
    {
        // For an independent tag only the first local tagged id counts. An absent or invalid id,
        // or any API exception, returns null, which callers treat as no host.
        try {
            if (t is Autodesk.Revit.DB.Architecture.RoomTag rt) return rt.Room;
            if (t is AreaTag at) return at.Area;
            if (t is Autodesk.Revit.DB.Mechanical.SpaceTag st) return st.Space;
            if (t is IndependentTag it) {
                var id = RevitCompat.TaggedLocalIds(it).FirstOrDefault();
                return id is null || id == ElementId.InvalidElementId ? null : doc.GetElement(id);
            }
        } catch { }
        return null;
    }
    /// <summary>
    /// The anchor is taken in this order: location point, then the curve midpoint at normalized
    /// parameter 0.5, then the centre of the model bounding box (null view). A wall from (0,0) to
    /// (10,0) anchors at (5,0). The result is null when none exists.
    /// </summary>
    private static XYZ? Anchor(Element? host)
    {
        if (host is null) return null;
        var p = (host.Location as LocationPoint)?.Point ?? (host.Location as LocationCurve)?.Curve?.Evaluate(0.5, true);
        if (p is not null) return p;
        var bb = host.get_BoundingBox(null);
        return bb is null ? null : (bb.Min + bb.Max) / 2;
    }
    /// <summary>
    /// Only X and Y are compared. The comparisons are strict, so boxes that only touch do not
    /// overlap: a spanning X 0–1 and b spanning 1–2 gives 1 &lt; 1, which is false. A positive gap
    /// also counts boxes closer than gap as overlapping. Every caller here uses 0.
    /// </summary>
    private static bool Overlaps(BoundingBoxXYZ? a, BoundingBoxXYZ? b, double gap = 0)
        => a is not null && b is not null && a.Min.X - gap < b.Max.X && b.Min.X - gap < a.Max.X && a.Min.Y - gap < b.Max.Y && b.Min.Y - gap < a.Max.Y;

    // ----- tag placement -----
    private static List<(Element tag, XYZ to)> PlacePlan(HubRunContext ctx, out int noHost, out int overlap, out int otherView, out int same)
    {
        var view = ctx.ActiveView;
        string side = ctx.ChoiceText("side");
        double dx = ctx.Length("dx"), dy = ctx.Length("dy");
        bool skip = ctx.Flag("skip");
        var peers = ViewTags(ctx, view);
        var plan = new List<(Element, XYZ)>();
        noHost = overlap = otherView = same = 0;
        foreach (var t in ctx.Targets.Where(IsTag)) {
            // Tags owned by other views are skipped because placement and the overlap test use
            // boxes in the active view.
            if (t.OwnerViewId != view.Id) { otherView++; continue; }
            var anchor = Anchor(HostOf(ctx.Doc, t));
            if (anchor is null) { noHost++; continue; }
            BoundingBoxXYZ? box = null;
            try { box = t.get_BoundingBox(view); } catch { }
            // The box width and height set how far Left, Right, Above or Below moves past the
            // anchor. Without a box both are 0, so every side falls back to anchor plus offset.
            double w = box is null ? 0 : box.Max.X - box.Min.X, h = box is null ? 0 : box.Max.Y - box.Min.Y;
            // Example: anchor (10, 5), side Right, box 2 wide, dx 0.5, dy 0. The head goes to
            // (12.5, 5) and keeps its current Z. Centre ignores the box size.
            var to = new XYZ(anchor.X + dx + (side == "Left" ? -w : side == "Right" ? w : 0),
                             anchor.Y + dy + (side == "Above" ? h : side == "Below" ? -h : 0), Head(t).Z);
            // A target within IsAlmostEqualTo tolerance of the current head counts as already
            // there and is not planned.
            if (to.IsAlmostEqualTo(Head(t))) { same++; continue; }
            if (skip && box is not null) {
                // The current box is shifted by the head's move to predict the new box. It is
                // tested against the peers' current boxes, not against spots other planned tags
                // will take. Tags with no box skip the test.
                var moved = new BoundingBoxXYZ { Min = box.Min + (to - Head(t)), Max = box.Max + (to - Head(t)) };
                if (peers.Any(o => o.tag.Id != t.Id && Overlaps(moved, o.box)))
                { overlap++; continue; }
            }
            plan.Add((t, to));
        }
        return plan;
    }

    /// <summary>Every tag in the view with its box.</summary>
    private static List<(Element tag, BoundingBoxXYZ box)> ViewTags(HubRunContext ctx, View v)
    {
        var list = new List<(Element tag, BoundingBoxXYZ box)>();
        try {
            // The collector is scoped to the view id. Tags that yield no box in that view are left
            // out. A failure in the outer try returns whatever was gathered so far.
            foreach (Element e in new FilteredElementCollector(ctx.Doc, v.Id).WhereElementIsNotElementType().Where(IsTag)) {
                BoundingBoxXYZ? b = null;
                try { b = e.get_BoundingBox(v); } catch { }
                if (b is not null) list.Add((e, b));
            }
        } catch { }
        return list;
    }

    // ----- overlapping tags -----
    private static List<(Element tag, Element over, XYZ to)> OverlapPlan(HubRunContext ctx, out int otherView, out int clear)
    {
        var view = ctx.ActiveView;
        double step = ctx.Length("step");
        string dir = ctx.ChoiceText("dir");
        // A unit vector that is scaled by step and the trial index below. Any text other than Up,
        // Down or Right falls to Left.
        var offset = dir == "Up" ? XYZ.BasisY : dir == "Down" ? -XYZ.BasisY : dir == "Right" ? XYZ.BasisX : -XYZ.BasisX;
        var all = ViewTags(ctx, view);
        // Boxes are keyed by RcValue of the id. Target tags with no box are missing here and are
        // counted as clear.
        var boxOf = all.ToDictionary(x => x.tag.Id.RcValue(), x => x.box);
        var plan = new List<(Element, Element, XYZ?)>();
        otherView = clear = 0;
        var targetIds = new HashSet<long>(ctx.Targets.Select(e => e.Id.RcValue()));
        // Id order defines "earlier". If targets 100 and 200 overlap only each other, 100 finds no
        // eligible partner (200 is a later target) and counts as clear, while 200 yields to 100
        // and is nudged.
        foreach (var t in ctx.Targets.Where(IsTag).OrderBy(e => e.Id.RcValue())) {
            if (t.OwnerViewId != view.Id) { otherView++; continue; }
            if (!boxOf.TryGetValue(t.Id.RcValue(), out var box)) { clear++; continue; }
            // A target tag yields to an earlier one it overlaps, so pairs are not nudged twice and crossed.
            var first = all.FirstOrDefault(o => o.tag.Id != t.Id && Overlaps(box, o.box)
                && (!targetIds.Contains(o.tag.Id.RcValue()) || o.tag.Id.RcValue() < t.Id.RcValue()));
            // FirstOrDefault on a tuple list returns a default tuple, so a null tag means no
            // eligible overlap.
            if (first.tag is null) { clear++; continue; }
            XYZ? to = null;
            // Shifts of step, 2×step, … 6×step are tried in order. With step 1 and Up these are
            // (0,1) to (0,6). The first shifted box that overlaps no other tag wins. The boxes in
            // all are those collected before any move.
            for (int i = 1; i <= 6; i++) {
                var shift = offset * step * i;
                var moved = new BoundingBoxXYZ { Min = box.Min + shift, Max = box.Max + shift };
                if (all.Any(o => o.tag.Id != t.Id && Overlaps(moved, o.box))) continue;
                // The head moves by the same shift as the trial box.
                to = Head(t) + shift; boxOf[t.Id.RcValue()] = moved; break;
            }
            // A tag with no clear spot still enters the plan, with a null destination, so the
            // preview and check mode list it.
            plan.Add((t, first.tag, to));
        }
        return plan;
    }

    // ----- tag host check -----
    private static List<(Element tag, string why)> HostPlan(HubRunContext ctx, out int ok)
    {
        bool hidden = ctx.Flag("hidden");
        var plan = new List<(Element, string)>();
        ok = 0;
        foreach (var t in ctx.Targets.Where(IsTag)) {
            bool orphan = false;
            // IsOrphaned is read only for independent tags, and any exception leaves orphan false.
            try { if (t is IndependentTag it) orphan = it.IsOrphaned; } catch { }
            var host = HostOf(ctx.Doc, t);
            // The orphan flag wins: it reports "host deleted" even when HostOf returned an
            // element.
            if (orphan) { plan.Add((t, "host deleted")); continue; }
            if (host is null) {
                bool linkMissing = false;
                // A null host is blamed on a link when any tagged id carries a valid
                // LinkedElementId. Otherwise it is "host missing".
                try { linkMissing = t is IndependentTag it && it.GetTaggedElementIds().Any(x => x.LinkedElementId != ElementId.InvalidElementId); } catch { }
                plan.Add((t, linkMissing ? "host in a link that is not loaded" : "host missing"));
                continue;
            }
            // Visibility is tested in the tag's own owner view, not the active view. ok counts
            // only tags that pass every test.
            if (hidden && !RevitCompat.ViewContainsElement(ctx.Doc, t.OwnerViewId, host.Id)) {
                plan.Add((t, $"host not visible in {(ctx.Doc.GetElement(t.OwnerViewId) as View)?.Name ?? "its view"}"));
                continue;
            }
            ok++;
        }
        return plan;
    }

    // ----- dimension strings along grids -----
    private static List<(Line line, ReferenceArray refs, string label)> GridDimPlan(HubRunContext ctx, out int curved)
    {
        var view = ctx.ActiveView;
        // Thrown from both Preview and Run, so a non-plan view shows the message before anything
        // is created.
        if (view is not ViewPlan) throw new HubActionException("Open a plan view first");
        double off = ctx.Length("offset");
        bool bottom = ctx.ChoiceText("where").StartsWith("Bottom");
        bool overall = ctx.Flag("overall");
        var grids = new List<(Grid g, Line line)>();
        curved = 0;
        foreach (Grid g in new FilteredElementCollector(ctx.Doc, view.Id).OfClass(typeof(Grid)).Cast<Grid>()) {
            Line? line = null;
            // The view-specific extent curve is preferred, then the model curve. If that read
            // throws, only the model curve is tried. Arcs and other non-Line curves count as
            // curved and are left out.
            try { line = g.GetCurvesInView(DatumExtentType.ViewSpecific, view).OfType<Line>().FirstOrDefault() ?? g.Curve as Line; } catch { line = g.Curve as Line; }
            if (line is null) { curved++; continue; }
            grids.Add((g, line));
        }
        var plan = new List<(Line, ReferenceArray, string)>();
        foreach (bool vertical in new[] { true, false }) {
            // A grid from (0,0) to (0.5,40) has |dY| 40 ≥ |dX| 0.5, so it is vertical with pos =
            // midpoint X 0.25. A 45° grid has equal components and is treated as vertical. Each
            // set is sorted by pos.
            var set = grids.Where(x => { var d = x.line.GetEndPoint(1) - x.line.GetEndPoint(0); return Math.Abs(d.Y) >= Math.Abs(d.X) == vertical; })
                .Select(x => (g: x.g, pos: vertical ? x.line.Evaluate(0.5, true).X : x.line.Evaluate(0.5, true).Y, line: x.line)).OrderBy(x => x.pos).ToList();
            // A direction with fewer than two grids produces no string.
            if (set.Count < 2) continue;
            // Vertical grids whose endpoints reach Y 0 at the lowest and 30 at the highest, with
            // an offset of 3, put the string at Y = -3 for bottom and Y = 33 for top. Horizontal
            // grids use their X extents for left and right.
            double pos = vertical ? (bottom ? set.Min(x => Math.Min(x.line.GetEndPoint(0).Y, x.line.GetEndPoint(1).Y)) - off : set.Max(x => Math.Max(x.line.GetEndPoint(0).Y, x.line.GetEndPoint(1).Y)) + off)
                                  : (bottom ? set.Min(x => Math.Min(x.line.GetEndPoint(0).X, x.line.GetEndPoint(1).X)) - off : set.Max(x => Math.Max(x.line.GetEndPoint(0).X, x.line.GetEndPoint(1).X)) + off);
            // All strings take Z from the first grid's start point.
            double z = set[0].line.GetEndPoint(0).Z;
            // Span runs from the first to the last grid position, at coordinate e across the
            // grids.
            Line Span(double e) => vertical ? Line.CreateBound(new XYZ(set.First().pos, e, z), new XYZ(set.Last().pos, e, z))
                                            : Line.CreateBound(new XYZ(e, set.First().pos, z), new XYZ(e, set.Last().pos, z));
            string name = vertical ? "vertical" : "horizontal";
            var refs = new ReferenceArray();
            // One Reference per grid element, in position order, so each pair of neighbouring
            // grids gives one segment.
            foreach (var s in set) refs.Append(new Reference(s.g));
            plan.Add((Span(pos), refs, $"string across {HubRunContext.N(set.Count, name + " grid")} ({set.First().g.Name} … {set.Last().g.Name})"));
            if (overall) {
                var ends = new ReferenceArray();
                ends.Append(new Reference(set.First().g)); ends.Append(new Reference(set.Last().g));
                // The overall string sits one more offset out: Y = -6 in the example above. Its
                // references are only the end grids.
                plan.Add((Span(pos + (bottom ? -off : off)), ends, $"overall {set.First().g.Name} – {set.Last().g.Name}"));
            }
        }
        return plan;
    }

    // ----- dimension override cleanup -----
    /// <summary>An override that equals the measured value, ignoring whitespace and case, is redundant.</summary>
    private static bool RedundantOverride(string over, string value)
    {
        // A blank override means none is set, so it is never redundant.
        if (string.IsNullOrWhiteSpace(over)) return false;
        // Whitespace is stripped and case is ignored. Override "1 200" against value "1200" is
        // redundant, and so is "12'-0\"" against "12' - 0\"".
        static string N(string s) => Regex.Replace(s, @"\s+", "");
        return string.Equals(N(over), N(value ?? ""), StringComparison.OrdinalIgnoreCase);
    }

    private static List<(Dimension dim, bool empty, string why)> DimCleanPlan(HubRunContext ctx, out int same)
    {
        bool empty = ctx.Flag("empty");
        var plan = new List<(Dimension, bool, string)>();
        same = 0;
        foreach (Dimension d in ctx.Targets.OfType<Dimension>()) {
            try {
                int refs = 0;
                // If References cannot be read, refs stays 0. With deletion enabled, that
                // dimension is then planned for deletion as "no references".
                try { refs = d.References.Size; } catch { }
                // Zero length is tested only on single-segment dimensions that report a value
                // below 1e-9.
                if (empty && (refs < 2 || (d.NumberOfSegments <= 1 && d.Value.HasValue && d.Value.Value < 1e-9))) {
                    plan.Add((d, true, refs < 2 ? "no references" : "zero length")); continue;
                }
                int hits = 0;
                // A multi-segment dimension counts each redundant segment separately. The count
                // feeds the "on N segments" text.
                if (d.NumberOfSegments > 1)
                    foreach (DimensionSegment seg in d.Segments) { if (RedundantOverride(seg.ValueOverride, seg.ValueString)) hits++; }
                else if (RedundantOverride(d.ValueOverride, d.ValueString)) hits = 1;
                if (hits == 0) { same++; continue; }
                plan.Add((d, false, $"override = value on {HubRunContext.N(hits, "segment")} cleared"));
            } catch { same++; }
        }
        return plan;
    }

    // ----- text notes -----
    /// <summary>Rules: "match = type name"; match is text (contains, * wildcard) or size range start-end in display units.</summary>
    private static List<(System.Text.RegularExpressions.Regex rx, string match, string type)> Rules(string text)
    {
        var list = new List<(System.Text.RegularExpressions.Regex, string, string)>();
        // Input is split on \n. Trim then removes a trailing \r, so CRLF text works.
        foreach (string raw in (text ?? "").Split('\n')) {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            // The separator is =, ->, → or a tab, with any whitespace around it. "NOTE* -> 2mm"
            // gives match "NOTE*" and type "2mm". A line without a separator is dropped.
            var parts = System.Text.RegularExpressions.Regex.Split(line, @"\s*(?:=|->|→|\t)\s*");
            if (parts.Length < 2) continue;
            // Parts after the first are rejoined with "=", so "a = b = c" yields type "b=c".
            string m = parts[0].Trim(), t = string.Join("=", parts.Skip(1)).Trim();
            // The match is escaped, and then only * becomes .*. It is anchored at both ends and
            // matched case-insensitively: "NOTE*" becomes ^NOTE.*$, and other regex characters
            // stay literal.
            list.Add((new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(m).Replace(@"\*", ".*") + "$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase), m, t));
        }
        return list;
    }

    private static List<(TextNote note, ElementType type)> TextTypePlan(HubRunContext ctx, out int noRule, out int same, out int noType)
    {
        var rules = Rules(ctx.RequireText("rules"));
        if (rules.Count == 0) throw new HubActionException("Enter at least one rule line: match = type name");
        // The candidates are every TextNoteType in the document. Collector order decides which one
        // a wildcard type name picks first.
        var types = new FilteredElementCollector(ctx.Doc).OfClass(typeof(TextNoteType)).Cast<ElementType>().ToList();
        var plan = new List<(TextNote, ElementType)>();
        noRule = same = noType = 0;
        foreach (TextNote note in ctx.Targets.OfType<TextNote>()) {
            string text = note.Text ?? "";
            double size = 0;
            // The size is the current type's TEXT_SIZE in display units. On failure it stays 0, so
            // only ranges starting at 0 can match.
            try { var ts = ctx.Doc.GetElement(note.GetTypeId()); size = RevitCompat.LengthToDisplay(ctx.Doc, ts?.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0); }
            catch { }
            string? wantedName = null;
            foreach (var r in rules) {
                // "1.5-2" is read as a size range 1.5 to 2, with 1e-6 slack at both ends. Parsing
                // uses the invariant culture, so '.' is the decimal mark.
                var range = System.Text.RegularExpressions.Regex.Match(r.match, @"^([\d\.]+)\s*-\s*([\d\.]+)$");
                bool hit = range.Success
                    ? size >= double.Parse(range.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) - 1e-6 && size <= double.Parse(range.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) + 1e-6
                    : r.rx.IsMatch(text) || (r.match.IndexOf('*') < 0 && text.IndexOf(r.match, StringComparison.OrdinalIgnoreCase) >= 0);
                // The first matching rule wins, so more specific lines must come first.
                if (hit) { wantedName = r.type; break; }
            }
            if (wantedName is null) { noRule++; continue; }
            var rx = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(wantedName).Replace(@"\*", ".*") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var match = types.FirstOrDefault(x => rx.IsMatch(x.Name));
            if (match is null) { noType++; continue; }
            // Notes already of the chosen type are counted as same and not planned.
            if (match.Id == note.GetTypeId()) { same++; continue; }
            plan.Add((note, match));
        }
        return plan;
    }

    private static List<(TextNote dup, TextNote keep)> TextDupPlan(HubRunContext ctx)
    {
        double dist = ctx.Length("dist");
        var plan = new List<(TextNote, TextNote)>();
        // The group key joins the owner view id and the trimmed text. The comparer ignores case,
        // so "Note" and "NOTE" in one view are compared.
        foreach (var g in ctx.Targets.OfType<TextNote>().GroupBy(t => t.OwnerViewId.RcValue() + "|" + (t.Text ?? "").Trim(), StringComparer.OrdinalIgnoreCase)) {
            var kept = new List<TextNote>();
            // Within a group the lowest id is kept first. With notes at A (0,0), B (0.3,0) and C
            // (1,0) and dist 0.5, B is a duplicate of A, while C is 1 from A and is kept.
            foreach (TextNote t in g.OrderBy(x => x.Id.RcValue())) {
                TextNote? dup = null;
                // If Coord cannot be read, dup stays null and the note is kept.
                try { dup = kept.FirstOrDefault(k => k.Coord.DistanceTo(t.Coord) <= dist); } catch { }
                if (dup is not null) plan.Add((t, dup)); else kept.Add(t);
            }
        }
        return plan;
    }

    // ----- delete short lines -----
    private static List<(CurveElement line, double len)> ShortPlan(HubRunContext ctx, out int longer)
    {
        double max = ctx.Length("max");
        var plan = new List<(CurveElement, double)>();
        longer = 0;
        foreach (CurveElement line in ctx.Targets.OfType<CurveElement>()) {
            double len;
            // A null geometry curve gives length 0, which is planned whenever max > 0. An
            // exception counts the line as longer.
            try { len = line.GeometryCurve?.Length ?? 0; } catch { longer++; continue; }
            // The comparison is strict, so a line exactly max long is kept.
            if (len < max) plan.Add((line, len)); else longer++;
        }
        return plan;
    }

    // ----- detail item type by rule -----
    private static List<(Element item, ElementType type)> DetailTypePlan(HubRunContext ctx, out int noRule, out int same, out int noType)
    {
        var rules = Rules(ctx.RequireText("rules"));
        if (rules.Count == 0) throw new HubActionException("Enter at least one rule line: current = new");
        // The candidates are every element type in the detail component category, across all
        // families.
        var types = new FilteredElementCollector(ctx.Doc).OfCategory(BuiltInCategory.OST_DetailComponents)
            .WhereElementIsElementType().Cast<ElementType>().ToList();
        var plan = new List<(Element, ElementType)>();
        noRule = same = noType = 0;
        foreach (Element item in ctx.Targets) {
            // Every target is checked, not only detail items. Targets whose type is not an
            // ElementType count as no rule.
            if (!(ctx.Doc.GetElement(item.GetTypeId()) is ElementType cur)) { noRule++; continue; }
            string label = TypeLabel(cur);
            // A rule may match the "Family : Type" label, the type name or the family name. "Break
            // Line*" matches a type labelled "Break Line : Small" through the label.
            var match = rules.FirstOrDefault(r => r.rx.IsMatch(label) || r.rx.IsMatch(cur.Name) || r.rx.IsMatch(cur.FamilyName ?? ""));
            if (match.type is null) { noRule++; continue; }
            // The new type can be Family : Type or just Type (then keep the current family).
            var parts = match.type.Split(':');
            string fam = parts.Length > 1 ? parts[0].Trim() : (cur.FamilyName ?? "");
            string name = parts[^1].Trim();
            var rxF = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(fam).Replace(@"\*", ".*") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var rxT = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(name).Replace(@"\*", ".*") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The first candidate whose family and type name both match is chosen, and both
            // patterns allow * wildcards.
            var wanted = types.FirstOrDefault(x => rxF.IsMatch(x.FamilyName ?? "") && rxT.IsMatch(x.Name));
            if (wanted is null) { noType++; continue; }
            if (wanted.Id == cur.Id) { same++; continue; }
            // A type that the item does not accept counts as type not found, so ChangeTypeId is
            // never attempted for it.
            if (!item.IsValidType(wanted.Id)) { noType++; continue; }
            plan.Add((item, wanted));
        }
        return plan;
    }

}
