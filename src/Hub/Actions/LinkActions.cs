/*
 * Registers the link actions in the hub catalog: an audit launcher, pin or unpin, workset moves by
 * file-name rules, a per-file report, an origin check, a nested-link report and a selection
 * helper. Every action except the launcher gets its work list from Instances, which turns targeted
 * link instances and link types into one de-duplicated list of instances. The two editing actions
 * compute the same candidates in Preview and again in Run. Small helpers wrap Revit reads in
 * try/catch and fall back to "?", so one broken link adds a placeholder instead of aborting a
 * whole report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions
{
    internal static class LinkActions
    {
        const string Group = "Links";
        /// <summary>
        /// Category list given to all seven actions below; its only entry is the Revit links
        /// category.
        /// </summary>
        static readonly BuiltInCategory[] LinkCats =
        {
            BuiltInCategory.OST_RvtLinks
        };

        static string L(Element e) => HubCompat.Label(e);
        static string Sk(int n, string why) => HubCompat.Skipped(n, why);

        /// <summary>
        /// Expands the targets into link instances. An instance is kept as it is, and a link type
        /// pulls in every instance of that type in the document. The seen set keeps each instance
        /// once when both an instance and its type are targeted, and it keeps first-seen order.
        /// Targets of any other kind are ignored, so the list can be empty.
        /// </summary>
        static List<RevitLinkInstance> Instances(HubRunContext ctx)
        {
            var list = new List<RevitLinkInstance>();
            var seen = new HashSet<ElementId>();
            foreach (var e in ctx.Targets)
            {
                if (e is RevitLinkInstance ri)
                {
                    if (seen.Add(ri.Id)) list.Add(ri);
                    continue;
                }
                if (e is RevitLinkType lt)
                {
                    // Runs a full document collector for each targeted link type, filtered by type
                    // id.
                    foreach (var i in new FilteredElementCollector(ctx.Doc).OfClass(typeof(RevitLinkInstance))
                        .Cast<RevitLinkInstance>().Where(x => x.GetTypeId() == lt.Id))
                        if (seen.Add(i.Id)) list.Add(i);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns null when the lookup throws or the element is not a RevitLinkType; callers must
        /// handle null.
        /// </summary>
        static RevitLinkType TypeOf(Document doc, RevitLinkInstance i)
        {
            try { return doc.GetElement(i.GetTypeId()) as RevitLinkType; }
            catch { return null; }
        }
        static string TypeName(Document doc, RevitLinkInstance i)
        {
            try { return TypeOf(doc, i)?.Name ?? "?"; }
            catch { return "?"; }
        }
        /// <summary>
        /// Gives the status enum's name as text. Callers compare it with the literal "Loaded", so
        /// the "?" from a null type or a failed read counts as not loaded.
        /// </summary>
        static string Status(RevitLinkType t)
        {
            try { return t?.GetLinkedFileStatus().ToString() ?? "?"; }
            catch { return "?"; }
        }

        public static void Register(HubActionCatalog c, Document doc)
        {
            // Needs no targets; it only hands the "audit" key and the application to the launcher
            // and returns a message.
            c.Add(new HubAction
            {
                Key = "link.audit", Group = Group, Icon = "⌕",
                Title = "Open Parapet Audit", ReadOnly = true, NeedsTargets = false,
                Categories = LinkCats,
                Description = "Reload, repath, coordinate and nesting problems of every linked file are handled in Parapet Audit - open it from here.",
                Run = ctx => { Commands.AppLauncher.Open("audit", ctx.App); return "Opened Parapet Audit"; }
            });

            c.Add(new HubAction
            {
                Key = "link.pin", Group = Group, Icon = "●", Title = "Pin / unpin links",
                Categories = LinkCats,
                Description = "Pin (or unpin) the target link instances so they cannot be nudged by accident.",
                Inputs = { new HubChoiceInput("mode", "Action", HubChoice.Of("Pin", "Unpin")) },
                Preview = ctx =>
                {
                    // Only the exact text "Pin" means pin; any other choice unpins.
                    bool pin = ctx.ChoiceText("mode") == "Pin";
                    var all = Instances(ctx);
                    // An instance whose Pinned flag cannot be read is treated as needing no
                    // change. Example: five instances, two already pinned, mode Pin gives "Pins 3
                    // link instances" with two skipped as already pinned.
                    var todo = all.Where(i => { try { return i.Pinned != pin; } catch { return false; } }).ToList();
                    return (pin ? "Pins " : "Unpins ") + HubRunContext.N(todo.Count, "link instance") + Sk(all.Count - todo.Count, pin ? "already pinned" : "not pinned")
                        + "\n" + HubCompat.Lines(todo.Select(L), 8);
                },
                Run = ctx =>
                {
                    bool pin = ctx.ChoiceText("mode") == "Pin";
                    int done = 0, skipped = 0;
                    var fails = new List<string>();
                    foreach (var i in Instances(ctx))
                    {
                        try
                        {
                            // Run re-reads each instance instead of reusing the preview list.
                            // Errors go to the fails list, so one element that cannot be changed
                            // does not stop the loop.
                            if (i.Pinned == pin) { skipped++; continue; }
                            i.Pinned = pin; done++;
                            ctx.Log(L(i), pin ? "pinned" : "unpinned");
                        }
                        catch (Exception ex) { HubCompat.Fail(fails, i, ex); }
                    }
                    return (pin ? "Pinned " : "Unpinned ") + HubRunContext.N(done, "link instance") + Sk(skipped, pin ? "already pinned" : "not pinned") + HubCompat.Failures(fails);
                }
            });

            c.Add(new HubAction
            {
                Key = "link.workset", Group = Group, Icon = "⊞", Title = "Links to worksets by rule",
                Categories = LinkCats,
                Description = "Move link instances (and their link types) to worksets by file name: one rule per line '*STR* -> Z-Link Structure', '*MEP* -> Z-Link MEP', '* -> Z-Links'. Worksets must exist.",
                Inputs = { new HubTextInput("table", "Rules (file name -> workset)", "*STR* -> Z-Link Structure\n*MEP* -> Z-Link MEP\n* -> Z-Links", true),
                           new HubCheckInput("types", "Move the link types too", true) },
                Preview = ctx =>
                {
                    // Preview and Run both call WorksetPlan, so the skip counts come from
                    // planning, not from the edits.
                    var plan = WorksetPlan(ctx, out var noRule, out var noWs, out var same);
                    return "Moves " + HubRunContext.N(plan.Count, "element") + Sk(same, "already there") + Sk(noRule, "no rule matches") + Sk(noWs, "workset not found")
                        + "\n" + HubCompat.Lines(plan.Select(x => L(x.Item1) + " → " + x.Item2.Name), 8);
                },
                Run = ctx =>
                {
                    var plan = WorksetPlan(ctx, out var noRule, out var noWs, out var same);
                    int done = 0;
                    var fails = new List<string>();
                    foreach (var (el, ws) in plan)
                        try
                        {
                            // ELEM_PARTITION_PARAM is the element's workset parameter. A missing
                            // or read-only parameter, or a Set that returns false, is reported as
                            // "workset not editable" rather than thrown.
                            var p = el.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                            if (p != null && !p.IsReadOnly && p.Set(RevitCompat.WorksetIdValue(ws.Id))) { done++; ctx.Log(L(el), "workset → " + ws.Name); }
                            else HubCompat.Fail(fails, el, "workset not editable");
                        }
                        catch (Exception ex) { HubCompat.Fail(fails, el, ex); }
                    return "Moved " + HubRunContext.N(done, "element") + Sk(same, "already there") + Sk(noRule, "no rule matches") + Sk(noWs, "workset not found") + HubCompat.Failures(fails);
                }
            });

            c.Add(new HubAction
            {
                Key = "link.report", Group = Group, Icon = "☰", Title = "Link report",
                ReadOnly = true, Categories = LinkCats,
                Description = "Per linked file: instances, load status, attachment / overlay, pinned count, worksets and the placement names (shared site). Unloaded or missing files are checked in the grid.",
                Run = ctx =>
                {
                    var instances = Instances(ctx);
                    if (instances.Count == 0) throw new HubActionException("No link instances among the targets");
                    var lines = new List<string>();
                    var unloadedIds = new List<ElementId>();
                    int unloaded = 0;
                    // One group per link type id, so each linked file gives one report line; the
                    // groups are sorted case-insensitively by type name.
                    foreach (var g in instances.GroupBy(i => i.GetTypeId()).OrderBy(g => TypeName(ctx.Doc, g.First()), StringComparer.OrdinalIgnoreCase))
                    {
                        var type = TypeOf(ctx.Doc, g.First());
                        string status = Status(type);
                        // Any status other than "Loaded", including "?", counts the file as not
                        // loaded and queues all its instances to be checked in the grid.
                        if (status != "Loaded") { unloaded++; unloadedIds.AddRange(g.Select(i => i.Id)); }
                        string attach = "";
                        // A null type gives "overlay", and a failed read leaves the text empty.
                        try { attach = type != null && type.AttachmentType == AttachmentType.Attachment ? "attachment" : "overlay"; } catch { }
                        int pinned = g.Count(i => { try { return i.Pinned; } catch { return false; } });
                        string worksets = "";
                        // Worksets are listed only in workshared models, as distinct names joined
                        // by "/". An empty result drops that segment from the line.
                        try { if (ctx.Doc.IsWorkshared) worksets = string.Join("/", g.Select(i => ctx.Doc.GetWorksetTable().GetWorkset(i.WorksetId)?.Name ?? "?").Distinct()); } catch { }
                        // Keeps the text after the first " : " in each instance name, so "A : B"
                        // gives "B"; a name without the separator is kept whole.
                        string sites = HubCompat.Names(g.Select(i => { try { string n = i.Name; int k = n.IndexOf(" : ", StringComparison.Ordinal); return k >= 0 ? n.Substring(k + 3) : n; } catch { return "?"; } }), 3);
                        lines.Add((type?.Name ?? "?") + " · " + HubRunContext.N(g.Count(), "instance") + " · " + status + " · " + attach
                            + (pinned > 0 ? " · " + pinned + " pinned" : " · unpinned")
                            + (worksets.Length > 0 ? " · " + worksets : "") + " · " + sites);
                    }
                    // Called even with an empty list.
                    ctx.CheckRows(unloadedIds);
                    return HubRunContext.N(instances.Count, "instance") + " of " + HubRunContext.N(lines.Count, "linked file")
                        + (unloaded > 0 ? " · " + unloaded + " not loaded (checked in the grid)" : "") + "\n" + HubCompat.Lines(lines, 15);
                }
            });

            c.Add(new HubAction
            {
                Key = "link.origincheck", Group = Group, Icon = "⌖", Title = "Check link origins",
                ReadOnly = true, Categories = LinkCats,
                Description = "Link instances that are not placed origin-to-origin: offset from the internal origin, rotation and mirroring. Moved links are checked in the grid - fix placement in Parapet Audit or with shared coordinates.",
                Run = ctx =>
                {
                    var instances = Instances(ctx);
                    if (instances.Count == 0) throw new HubActionException("No link instances among the targets");
                    var lines = new List<string>();
                    var off = new List<ElementId>();
                    int mirr = 0;
                    foreach (var i in instances)
                    {
                        try
                        {
                            var t = i.GetTotalTransform();
                            // An identity transform means no offset, rotation or mirroring, so the
                            // instance is neither listed nor checked.
                            if (t.IsIdentity) continue;
                            off.Add(i.Id);
                            // The plan rotation is the direction of the X basis: BasisX (0,1,0)
                            // gives atan2(1,0) = 90°. Angles of 0.01° or less are not reported.
                            var angle = Math.Atan2(t.BasisX.Y, t.BasisX.X) * 180 / Math.PI;
                            // A pure rotation keeps BasisX × BasisY pointing up (+Z). A mirror
                            // flips it: BasisX (-1,0,0) with BasisY (0,1,0) gives Z = -1.
                            bool mirrored = t.BasisX.CrossProduct(t.BasisY).Z < 0;
                            if (mirrored) mirr++;
                            // The offset is the length of the origin vector, passed to ctx.Len for
                            // display; an origin of (3,4,0) gives 5.
                            lines.Add(L(i) + " · offset " + ctx.Len(t.Origin.GetLength())
                                + " (x " + ctx.Len(t.Origin.X) + ", y " + ctx.Len(t.Origin.Y) + ", z " + ctx.Len(t.Origin.Z) + ")"
                                + (Math.Abs(angle) > 0.01 ? " · rotated " + Math.Round(angle, 2) + "°" : "") + (mirrored ? " · mirrored" : ""));
                        }
                        catch (Exception ex) { lines.Add(L(i) + " · " + HubCompat.Friendly(ex)); }
                    }
                    ctx.CheckRows(off);
                    if (off.Count == 0) return "All " + HubRunContext.N(instances.Count, "link instance") + " sit origin-to-origin";
                    return HubRunContext.N(off.Count, "link instance") + " moved from the origin of " + instances.Count
                        + (mirr > 0 ? " · " + mirr + " mirrored" : "") + " · checked in the grid\n" + HubCompat.Lines(lines, 12);
                }
            });

            c.Add(new HubAction
            {
                Key = "link.nested", Group = Group, Icon = "⧉", Title = "Nested links report",
                ReadOnly = true, Categories = LinkCats,
                Description = "What each linked file links itself: nested files, attachment or overlay, loaded or not. Only loaded links can be inspected.",
                Run = ctx =>
                {
                    var instances = Instances(ctx);
                    if (instances.Count == 0) throw new HubActionException("No link instances among the targets");
                    var lines = new List<string>();
                    int unloaded = 0, files = 0, found = 0;
                    // These groups are not sorted, so lines follow the order in which each file
                    // first appears among the instances.
                    foreach (var g in instances.GroupBy(i => i.GetTypeId()))
                    {
                        string name = TypeName(ctx.Doc, g.First());
                        Document linkDoc = null;
                        // Takes the first non-null linked document among the file's instances. If
                        // none is found, or the call throws, the file counts as not loaded.
                        try { linkDoc = g.Select(i => i.GetLinkDocument()).FirstOrDefault(d => d != null); } catch { }
                        if (linkDoc == null) { unloaded++; lines.Add(name + " · not loaded"); continue; }
                        List<RevitLinkType> nested;
                        // Link types inside the linked document are its nested links. A failed
                        // collection becomes an empty list and shows as "no nested links".
                        try { nested = new FilteredElementCollector(linkDoc).OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>().ToList(); }
                        catch { nested = new List<RevitLinkType>(); }
                        if (nested.Count == 0) { lines.Add(name + " · no nested links"); continue; }
                        // Only files that have nested links raise the file and nested-link counts
                        // in the summary.
                        files++; found += nested.Count;
                        // At most six nested names are written out; with nine nested links the
                        // line ends in " +3".
                        lines.Add(name + " · " + HubRunContext.N(nested.Count, "nested link") + ": " + string.Join(", ", nested.Take(6).Select(t =>
                        {
                            string attach = "";
                            try { attach = t.AttachmentType == AttachmentType.Attachment ? " (attached)" : " (overlay)"; } catch { }
                            // Loaded nested links show no status; any other status is appended in
                            // lower case.
                            return t.Name + attach + (Status(t) == "Loaded" ? "" : " " + Status(t).ToLowerInvariant());
                        })) + (nested.Count > 6 ? " +" + (nested.Count - 6) : ""));
                    }
                    return HubRunContext.N(found, "nested link") + " in " + HubRunContext.N(files, "linked file") + Sk(unloaded, "not loaded")
                        + "\n" + HubCompat.Lines(lines, 12);
                }
            });

            c.Add(new HubAction
            {
                Key = "link.select", Group = Group, Icon = "⬚", Title = "Select all instances of these links",
                ReadOnly = true, Categories = LinkCats,
                Description = "Select every instance of the targets' linked files in Revit (all placements of the same file), model-wide or in the active view only.",
                Inputs = { new HubCheckInput("view", "Active view only", false) },
                Run = ctx =>
                {
                    // The distinct type ids of the targeted instances; every instance of these
                    // files is selected, not only the targeted ones.
                    var types = new HashSet<ElementId>(Instances(ctx).Select(i => i.GetTypeId()));
                    if (types.Count == 0) throw new HubActionException("No link instances among the targets");
                    // With the view flag the collector is limited to elements in the active view,
                    // so placements of the same files elsewhere are left out.
                    var col = ctx.Flag("view") ? new FilteredElementCollector(ctx.Doc, ctx.ActiveView.Id) : new FilteredElementCollector(ctx.Doc);
                    var ids = col.OfClass(typeof(RevitLinkInstance)).Where(e => types.Contains(e.GetTypeId())).Select(e => e.Id).ToList();
                    // Replaces the current Revit selection with the found instances.
                    ctx.UiDoc.Selection.SetElementIds(ids);
                    ctx.CheckRows(ids);
                    return "Selected " + HubRunContext.N(ids.Count, "link instance") + " of " + HubRunContext.N(types.Count, "linked file") + (ctx.Flag("view") ? " in the active view" : "");
                }
            });
        }

        /// <summary>
        /// Builds the workset moves without changing anything. It needs a workshared model and at
        /// least one parsed rule. It matches each instance's type name against the rules, then
        /// finds a user workset with the rule's name, ignoring case. The out counters count
        /// instances only. A type already in its target workset is silently left out.
        /// </summary>
        static List<(Element, Workset)> WorksetPlan(HubRunContext ctx, out int noRule, out int noWs, out int same)
        {
            if (!ctx.Doc.IsWorkshared) throw new HubActionException("The model is not workshared");
            var rules = SheetSmartActions.ParseRules(ctx.RequireText("table"), true);
            if (rules.Count == 0) throw new HubActionException("Rules need lines like '*STR* -> Z-Link Structure'");
            // Only user worksets are candidates, so a rule that names any other kind of workset
            // counts as "workset not found".
            var wss = new FilteredWorksetCollector(ctx.Doc).OfKind(WorksetKind.UserWorkset).ToList();
            noRule = noWs = same = 0;
            var plan = new List<(Element, Workset)>();
            var doneTypes = new HashSet<ElementId>();
            foreach (var i in Instances(ctx))
            {
                string name = TypeName(ctx.Doc, i);
                // The first matching rule wins, so a catch-all '*' line must come last or it hides
                // the rules after it. No match yields the default tuple, whose value is null.
                var rule = rules.FirstOrDefault(r => SheetSmartActions.Wild(r.key, name));
                if (rule.value == null) { noRule++; continue; }
                var ws = wss.FirstOrDefault(w => string.Equals(w.Name, rule.value, StringComparison.OrdinalIgnoreCase));
                if (ws == null) { noWs++; continue; }
                // An instance already in the target workset counts as "already there", but its
                // type is still checked below.
                if (i.WorksetId == ws.Id) same++; else plan.Add((i, ws));
                // Each link type is planned at most once, with the workset chosen for the first of
                // its instances reached. Later instances of the same type that match a different
                // rule do not move the type again.
                if (ctx.Flag("types") && doneTypes.Add(i.GetTypeId()))
                {
                    var type = ctx.Doc.GetElement(i.GetTypeId());
                    if (type != null && type.WorksetId != ws.Id) plan.Add((type, ws));
                }
            }
            return plan;
        }
    }
}
