/*
 * Registers a set of wall actions into a HubActionCatalog, and most of them follow one pattern. A
 * plan function walks the walls among ctx.Targets, tallies a reason for each wall it leaves out,
 * and returns the list of changes to make. Preview and Run both call that same plan function, so
 * the preview lists exactly what Run will do against the model as it stands at that moment. Run
 * applies the changes one at a time, each inside its own try, so one failing element is recorded
 * and the rest still go ahead. Shared helpers parse the line-based rule tables, match names with *
 * wildcards and find the rooms on either side of a wall. Two actions only report and change
 * nothing.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Text.RegularExpressions;
using Autodesk.Revit.DB; using Autodesk.Revit.DB.Architecture;
namespace RevitElementHub.Hub.Actions
{
    /// <summary>Smarter wall compositions that go beyond the Walls tool: splitting walls per level,
    /// type rules, room-side marks, join ordering, fire ratings per type, attaching tops, flipping by
    /// room and room bounding by rule.</summary>
    internal static class WallSmartActions
    {
        /// <summary>
        /// Category filter shared by every action registered here, so the hub offers them only for
        /// walls.
        /// </summary>
        private static readonly BuiltInCategory[] Walls = { BuiltInCategory.OST_Walls };
        private const string G = "Walls";
        /// <summary>
        /// Margin in Revit internal length units, used by SplitPlan. A level closer than this to a
        /// wall's base or top does not count as a cut, so a level sitting at the wall's own base or
        /// top never creates a sliver wall.
        /// </summary>
        private const double Tol = 0.33;
        private static string L(Element e) => HubCompat.Label(e);
        private static string Sk(int n, string why) => HubCompat.Skipped(n, why);
        private static string N(int n, string s) => HubRunContext.N(n, s);

        public static void Register(HubActionCatalog c, Document doc)
        {
            // The display-unit label is read once, when Register runs, and is baked into the
            // descriptions and input labels.
            string len = RevitCompat.LengthUnitLabel(doc);

            // --- Detached split: cut walls that span more than one level --------------------------
            c.Add(new HubAction
            {
                Key = "wall.splitlevels", Group = G, Icon = "≡", Title = "Split walls per level", Categories = Walls,
                Description = "Cut every wall that spans more than one level into one wall per level. The original keeps the lowest span; the new walls get the same type, flip, location line, structural flag, room bounding, comments, phases, workset and custom parameters and attach to the level above. Walls hosting doors, windows or openings, curtain, stacked, pinned and in-place walls are skipped.",
                Confirm = "Split these walls into one wall per level? Joins and dimensions on the originals may need re-attaching. You can undo in Revit.",
                Preview = ctx => { var plan = SplitPlan(ctx, out var sk);
                    // Each split wall becomes Cuts.Count + 1 walls, because the original keeps the
                    // lowest span. For example, two cut levels give three pieces.
                    return plan.Count == 0 ? "No target spans more than one level" + SkText(sk) + "."
                        : "Splits " + N(plan.Count, "wall") + " into " + N(plan.Sum(x => x.Cuts.Count + 1), "wall") + SkText(sk) + "\n" +
                          HubCompat.Lines(plan.Select(x => L(x.W) + " → " + (x.Cuts.Count + 1) + " pieces (cut at " + string.Join(", ", x.Cuts.Select(l => l.Name)) + ")"), 8); },
                Run = ctx =>
                {
                    // The plan is built again here rather than reused from the preview, so it
                    // reflects the model when Run executes.
                    var plan = SplitPlan(ctx, out var sk); int done = 0, created = 0; var fail = new List<string>();
                    foreach (var s in plan)
                    {
                        try
                        {
                            // The location curve is captured before the original's top changes, so
                            // every new piece is created on the same line. The structural flag
                            // counts only when the parameter reads exactly 1.
                            var w = s.W; var curve = ((LocationCurve)w.Location).Curve; bool structural = w.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT)?.AsInteger() == 1;
                            // Shortens the original first by constraining its top to the lowest
                            // cut level with zero offset. Cuts is ordered by ascending elevation,
                            // so Cuts[0] is the lowest level strictly inside the wall's span.
                            w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(s.Cuts[0].Id);
                            w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(0.0);
                            var newIds = new List<long>();
                            for (int i = 0; i < s.Cuts.Count; i++)
                            {
                                // Piece i runs from cut level i up to the next cut level, or up to
                                // the original top for the last piece. For example, a wall from L1
                                // to L4 with cuts L2 and L3 gives original L1–L2 and new walls
                                // L2–L3 and L3–L4.
                                var lvl = s.Cuts[i]; bool top = i == s.Cuts.Count - 1;
                                double topZ = top ? s.TopZ : s.Cuts[i + 1].Elevation;
                                // The new wall is created with a fixed height first. The height is
                                // floored at 0.01 so it stays positive, and the type and flip
                                // state are taken from the original.
                                var nw = Wall.Create(ctx.Doc, curve, w.GetTypeId(), lvl.Id, Math.Max(topZ - lvl.Elevation, 0.01), 0, w.Flipped, structural);
                                CopyInstance(w, nw);
                                // The last piece takes the original's top level, which is null
                                // when the original top was unconnected. In that case the piece
                                // keeps the unconnected height computed from TopZ. Every other
                                // piece is tied to the next cut level with zero offset.
                                ElementId topLevel = top ? s.TopLevel : s.Cuts[i + 1].Id;
                                if (topLevel != null && topLevel != ElementId.InvalidElementId)
                                {
                                    nw.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(topLevel);
                                    nw.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(top ? s.TopOffset : 0.0);
                                }
                                // created counts new walls across all splits, while done counts
                                // only originals whose whole split finished.
                                newIds.Add(nw.Id.RcValue()); created++;
                            }
                            done = done + 1;
                            // The count in the log includes the original, so it matches the piece
                            // count shown in the preview.
                            ctx.Log(L(w), "split into " + (newIds.Count + 1) + " walls, new: " + string.Join(", ", newIds));
                        }
                        catch (Exception ex) { HubCompat.Fail(fail, s.W, ex); }
                    }
                    return "Split " + N(done, "wall") + ", created " + N(created, "wall") + SkText(sk) + HubCompat.Failures(fail); }
            });

            // --- Type by function and thickness ---------------------------------------------------
            c.Add(new HubAction
            {
                Key = "wall.typebyrule", Group = G, Icon = "▦", Title = "Type by function and thickness", Categories = Walls,
                Description = "Swap wall types by a rule table, one rule per line: function, thickness range -> type name (" + len + "). Example: Exterior, 200-300 -> EW-01. Use * for any function or any thickness; the first matching rule wins. Type names match case-insensitively with * wildcards.",
                Inputs = { new HubTextInput("table", "Rules (function, thickness -> type)", "Exterior, 200-300 -> EW-01\nInterior, * -> IW-01", true) },
                Preview = ctx => { var plan = TypeRulePlan(ctx, out var sk);
                    return plan.Count == 0 ? "No type changes" + SkText(sk) + "."
                        : "Changes " + N(plan.Count, "wall") + SkText(sk) + "\n" +
                          HubCompat.Lines(plan.Select(x => L(x.Item1) + " · " + x.Item1.WallType.Name + " → " + x.Item2.Name), 8); },
                Run = ctx => { var plan = TypeRulePlan(ctx, out var sk); int done = 0; var fail = new List<string>();
                    // The old type name is read before ChangeTypeId so that the log can show both
                    // the old and the new name.
                    foreach (var (w, target) in plan) { try { string from = w.WallType.Name; w.ChangeTypeId(target.Id); done++; ctx.Log(L(w), "Type: " + from + " → " + target.Name); } catch (Exception ex) { HubCompat.Fail(fail, w, ex); } }
                    return "Changed type of " + N(done, "wall") + SkText(sk) + HubCompat.Failures(fail); }
            });

            // --- Mark from the rooms on either side ------------------------------------------------
            c.Add(new HubAction
            {
                Key = "wall.markbyrooms", Group = G, Icon = "⌂", Title = "Mark from rooms on both sides", Categories = Walls,
                Description = "Write a text built from the rooms on either side of each wall. Tokens: {RoomA:Number} {RoomA:Name} {RoomB:Number} {RoomB:Name} {RoomA:AnyParam}, plus {Level} {Type} {Mark} {Id} and any parameter in braces. Side A is the exterior side unless you sort by room number. Rooms are read at the wall's midpoint, just above its base, for the wall's phase.",
                Inputs =
                {
                    new HubTextInput("pattern", "Pattern", "{RoomA:Number}-{RoomB:Number}", true),
                    new HubParamInput("param", "Parameter", "Mark", true),
                    new HubTextInput("none", "Text when a side has no room", "EXT"),
                    new HubCheckInput("sort", "Lower room number first", true),
                    new HubCheckInput("override", "Override existing values", true)
                },
                Preview = ctx => { var plan = RoomMarkPlan(ctx, out var sk);
                    return plan.Count == 0 ? "No values to write" + SkText(sk) + "."
                        : "Writes " + N(plan.Count, "value") + SkText(sk) + "\n" +
                          HubCompat.Lines(plan.Select(x => L(x.Item1) + " · " + (x.Item3.Length == 0 ? "(empty)" : x.Item3) + " → " + x.Item4), 8); },
                Run = ctx => { var plan = RoomMarkPlan(ctx, out var sk); return ApplyValues(ctx, plan, sk, "Wrote"); }
            });

            // --- Join order by type priority --------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "wall.rejoinpriority", Group = G, Icon = "⇌", Title = "Join order by type priority", Categories = Walls,
                Description = "Re-order the joins between walls so the type listed first cuts the other: one type name per line, highest priority first (* wildcards, e.g. CONC-* on line one, CMU-* on line two). Walls joined to a target wall are included even when not targeted. Pairs with equal or unlisted priority are left alone.",
                Inputs = { new HubTextInput("priority", "Type priority (one per line)", "CONC-*\nCMU-*\n*", true) },
                Preview = ctx => { var plan = PriorityPlan(ctx, out var sk);
                    return plan.Count == 0 ? "Every joined pair already follows the priority" + SkText(sk) + "."
                        : "Switches " + N(plan.Count, "join") + SkText(sk) + "\n" +
                          HubCompat.Lines(plan.Select(x => L(x.Item1) + " cuts " + L(x.Item2)), 8); },
                Run = ctx => { var plan = PriorityPlan(ctx, out var sk); int done = 0; var fail = new List<string>();
                    // SwitchJoinOrder toggles which element cuts the other. PriorityPlan keeps
                    // only pairs where the intended cutter does not cut yet, so a single toggle
                    // puts each pair in order. Failures name both walls because a join involves
                    // two elements.
                    foreach (var (cutter, cutWall) in plan) { try { JoinGeometryUtils.SwitchJoinOrder(ctx.Doc, cutter, cutWall); done++; ctx.Log(L(cutter), "now cuts " + L(cutWall)); } catch (Exception ex) { fail.Add(L(cutter) + " + " + L(cutWall) + ": " + HubCompat.Friendly(ex)); } }
                    return "Switched " + N(done, "join") + SkText(sk) + HubCompat.Failures(fail); }
            });

            // --- Fire rating by type or function ----------------------------------------------------
            c.Add(new HubAction
            {
                Key = "wall.firerating", Group = G, Icon = "♨", Title = "Fire rating by table", Categories = Walls,
                Description = "Write a fire rating from a table, one rule per line: type name or function -> rating (e.g. CONC-* -> 120, Interior -> 60, * -> 0). The type name is tried first, then the function. Writes the type parameter (every wall of that type) or an instance parameter.",
                Confirm = "In type mode every wall of the matched types changes, not only the targets. Continue?",
                Inputs =
                {
                    new HubTextInput("table", "Rules (type or function -> rating)", "Exterior -> 120\nCore-shaft -> 120\nInterior -> 60", true),
                    new HubParamInput("param", "Parameter", "Fire Rating", true),
                    new HubChoiceInput("mode", "Write to", HubChoice.Of("Type parameter", "Instance parameter"))
                },
                Preview = ctx => { var plan = RatingPlan(ctx, out var sk);
                    return plan.Count == 0 ? "No ratings to write" + SkText(sk) + "."
                        : "Writes " + N(plan.Count, "rating") + SkText(sk) + "\n" +
                          HubCompat.Lines(plan.Select(x => L(x.Item1) + " · " + (x.Item3.Length == 0 ? "(empty)" : x.Item3) + " → " + x.Item4), 8); },
                Run = ctx => { var plan = RatingPlan(ctx, out var sk); return ApplyValues(ctx, plan, sk, "Wrote"); }
            });

            // --- Attach the top to the level above --------------------------------------------------
            c.Add(new HubAction
            {
                Key = "wall.topbelowabove", Group = G, Icon = "⤒", Title = "Attach top to the level above", Categories = Walls,
                Description = "Set the top constraint of each wall to the first level above its base level, with the offset you give (" + len + "). By default only walls with an unconnected top change.",
                Inputs =
                {
                    new HubNumberInput("offset", "Top offset (" + len + ")", 0),
                    new HubCheckInput("only", "Only walls with an unconnected top", true)
                },
                Preview = ctx => { var plan = TopAbovePlan(ctx, out var sk);
                    return plan.Count == 0 ? "No tops to attach" + SkText(sk) + "."
                        : "Attaches " + N(plan.Count, "wall") + SkText(sk) + "\n" +
                          HubCompat.Lines(plan.Select(x => L(x.Item1) + " · " + x.Item2 + " → " + x.Item3.Name + OffsetText(ctx, x.Item4)), 8); },
                Run = ctx => { var plan = TopAbovePlan(ctx, out var sk); int done = 0; var fail = new List<string>();
                    // Each plan entry carries the wall, the text of its current top, the level to
                    // attach to and the offset to apply.
                    foreach (var (w, now, lvl, off) in plan)
                    {
                        try
                        {
                            var p = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                            // Parameter.Set reports a refused value by returning false. That case
                            // is recorded as a failure, and the offset is written only after the
                            // level was accepted.
                            if (p == null || p.IsReadOnly || !p.Set(lvl.Id)) { HubCompat.Fail(fail, w, "top constraint refused"); continue; }
                            w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(off);
                            done++; ctx.Log(L(w), "Top: " + now + " → " + lvl.Name + OffsetText(ctx, off));
                        }
                        catch (Exception ex) { HubCompat.Fail(fail, w, ex); }
                    }
                    return "Attached " + N(done, "wall") + SkText(sk) + HubCompat.Failures(fail); }
            });

            // --- Flip walls whose exterior face looks into a room ----------------------------------
            c.Add(new HubAction
            {
                Key = "wall.flipexterior", Group = G, Icon = "⟲", Title = "Flip exterior walls facing inwards", Categories = Walls,
                Description = "Flip walls whose exterior face looks into a room while the interior face does not. Rooms are read just outside both faces at the wall midpoint. Walls with rooms on both sides (or neither) are left alone. Only Exterior-function walls by default.",
                Inputs = { new HubCheckInput("any", "Any function, not only Exterior", false) },
                Preview = ctx => { var plan = FlipPlan(ctx, out var sk);
                    return plan.Count == 0 ? "No wall faces the wrong way" + SkText(sk) + "."
                        : "Flips " + N(plan.Count, "wall") + SkText(sk) + "\n" +
                          HubCompat.Lines(plan.Select(x => L(x.Item1) + " · exterior face looks into " + RoomText(x.Item2)), 8); },
                Run = ctx => { var plan = FlipPlan(ctx, out var sk); int done = 0; var fail = new List<string>();
                    // Flip swaps the wall's interior and exterior sides; the log names the room
                    // that the exterior face looked into before the flip.
                    foreach (var (w, r) in plan) { try { w.Flip(); done++; ctx.Log(L(w), "flipped, exterior face was towards " + RoomText(r)); } catch (Exception ex) { HubCompat.Fail(fail, w, ex); } }
                    return "Flipped " + N(done, "wall") + SkText(sk) + HubCompat.Failures(fail); }
            });

            // --- Room bounding by rule ---------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "wall.roombounding", Group = G, Icon = "⌂", Title = "Room bounding by rule", Categories = Walls,
                Description = "Turn Room Bounding on or off by a rule table, one rule per line: function or type name -> on/off (e.g. Exterior -> on, Soffit -> off, FURR-* -> off, * -> on). The type name is tried first, then the function; the first match wins.",
                Inputs = { new HubTextInput("table", "Rules (function or type -> on/off)", "Exterior -> on\nInterior -> on\nSoffit -> off", true) },
                Preview = ctx => { var plan = BoundingPlan(ctx, out var sk);
                    return plan.Count == 0 ? "No room bounding changes" + SkText(sk) + "."
                        : "Changes " + N(plan.Count, "wall") + SkText(sk) + "\n" +
                          HubCompat.Lines(plan.Select(x => L(x.Item1) + " · room bounding " + (x.Item2 ? "off → on" : "on → off")), 8); },
                Run = ctx => { var plan = BoundingPlan(ctx, out var sk); int done = 0; var fail = new List<string>();
                    foreach (var (w, on) in plan)
                    {
                        // Room bounding is stored as an integer, 1 for on and 0 for off. A
                        // missing, read-only or refused parameter is reported as not editable.
                        try { var p = w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING); if (p == null || p.IsReadOnly || !p.Set(on ? 1 : 0)) { HubCompat.Fail(fail, w, "not editable"); continue; } done++; ctx.Log(L(w), "Room bounding: " + (on ? "on" : "off")); }
                        catch (Exception ex) { HubCompat.Fail(fail, w, ex); }
                    }
                    return "Set room bounding on " + N(done, "wall") + SkText(sk) + HubCompat.Failures(fail); }
            });
            // --- Read-only: overlapping wall pairs ------------------------------------------------
            c.Add(new HubAction
            {
                Key = "wall.overlaps", Group = G, Icon = "⧉", Title = "Overlapping walls check", ReadOnly = true, Categories = Walls,
                Description = "Find pairs of straight target walls that run along the same line and overlap in plan and in height: duplicates and double-modelled walls. Offending walls are checked in the grid.",
                Inputs = { new HubNumberInput("tol", "Line tolerance (" + len + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 0.033), 3), 0, 1e9) },
                Run = ctx => { double tol = Math.Max(ctx.Length("tol"), 1e-4);
                    // Seg.Of yields null for curved walls, walls without a location line and walls
                    // of zero plan length, and those are dropped here.
                    var segs = ctx.Targets.OfType<Wall>().Select(Seg.Of).Where(s => s != null).ToList();
                    // Every target that did not become a segment, including non-wall targets, is
                    // reported under the curved or in-place label.
                    int skCurved = ctx.Targets.Count - segs.Count;
                    var lines = new List<string>(); var ids = new HashSet<ElementId>();
                    // Compares each unordered pair once. For example, 100 walls give 4,950
                    // comparisons.
                    for (int i = 0; i < segs.Count - 1; i++)
                        for (int j = i + 1; j < segs.Count; j++)
                        {
                            double o = segs[i].Overlap(segs[j], tol);
                            // A pair must overlap by more than the tolerance. Collinear walls with
                            // a gap between them give a negative overlap and are dropped here as
                            // well.
                            if (o <= tol) continue;
                            ids.Add(segs[i].W.Id); ids.Add(segs[j].W.Id);
                            lines.Add(L(segs[i].W) + " + " + L(segs[j].W) + " · overlap " + ctx.Len(o) + (segs[i].W.GetTypeId() == segs[j].W.GetTypeId() ? " (same type)" : ""));
                        }
                    if (lines.Count == 0) return "No overlapping walls among " + N(segs.Count, "straight wall") + Sk(skCurved, "curved or in-place");
                    // ids is a set, so a wall that takes part in several pairs is checked in the
                    // grid only once.
                    ctx.CheckRows(ids);
                    return N(lines.Count, "overlapping pair") + " (" + N(ids.Count, "wall") + ", checked in the grid)" + Sk(skCurved, "curved or in-place") + "\n" + HubCompat.Lines(lines, 12); }
            });
            // --- Join to host elements ---------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "wall.joinhosts", Group = G, Icon = "⟁", Title = "Join to floors and columns", Categories = Walls,
                Description = "Join each target wall to the floors, columns, structural columns and framing whose geometry intersects it. Pairs already joined are skipped. Use Switch join order afterwards if the wrong element cuts.",
                Confirm = "Join these walls to the intersecting elements? Joins change how elements cut each other. You can undo in Revit.",
                Inputs = { new HubChoiceInput("with", "Join with", HubChoice.Of("Floors", "Columns", "Floors and columns", "Floors, columns and framing")) },
                Preview = ctx => { var plan = HostJoinPlan(ctx, out int already);
                    return plan.Count == 0 ? "Nothing to join" + Sk(already, "already joined") + "."
                        : "Joins " + N(plan.Count, "pair") + " on " + N(plan.Select(x => x.Item1.Id).Distinct().Count(), "wall") + Sk(already, "already joined") + "\n" + HubCompat.Lines(plan.Select(x => L(x.Item1) + " + " + L(x.Item2)), 8); },
                Run = ctx => { var plan = HostJoinPlan(ctx, out int already); int done = 0; var fail = new List<string>();
                    // JoinGeometry makes a fresh join. HostJoinPlan already excluded pairs that
                    // are joined.
                    foreach (var (w, el) in plan) { try { JoinGeometryUtils.JoinGeometry(ctx.Doc, w, el); done++; ctx.Log(L(w), "joined to " + L(el)); } catch (Exception ex) { fail.Add(L(w) + " + " + L(el) + ": " + HubCompat.Friendly(ex)); } }
                    return "Joined " + N(done, "pair") + Sk(already, "already joined") + HubCompat.Failures(fail); }
            });
            // --- Read-only takeoff ---------------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "wall.report", Group = G, Icon = "Σ", Title = "Walls per function, type or level", ReadOnly = true, Categories = Walls,
                Description = "Count, total length and area of the target walls grouped by function, type, level or type per level.",
                Inputs = { new HubChoiceInput("by", "Group by", HubChoice.Of("Function", "Type", "Level", "Type per level")) },
                Run = ctx => { string by = ctx.ChoiceText("by");
                    // Group keys compare case-insensitively, so names that differ only in case
                    // fall into one group.
                    var g = new Dictionary<string, (int n, double len, double area)>(StringComparer.OrdinalIgnoreCase);
                    foreach (var w in ctx.Targets.OfType<Wall>())
                    {
                        string key;
                        // The Type-per-level key joins level and type name, for example "Level 1 ·
                        // Generic 200". Any exception while building a key puts the wall in
                        // "(unknown)".
                        try { string lvl = ctx.Doc.GetElement(w.LevelId)?.Name ?? "(no level)"; key = by == "Function" ? FunctionName(w) : by == "Type" ? w.WallType.Name : by == "Level" ? lvl : lvl + " · " + w.WallType.Name; }
                        catch { key = "(unknown)"; }
                        // A missing length or area parameter counts as zero instead of skipping
                        // the wall, so the wall still adds to its group's count.
                        double l = w.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble() ?? 0;
                        double a = w.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0;
                        // On a missing key, TryGetValue leaves v at its default of (0, 0, 0), so
                        // the first wall of a group starts the count at 1.
                        g.TryGetValue(key, out var v); g[key] = (v.n + 1, v.len + l, v.area + a);
                    }
                    if (g.Count == 0) return "No walls among the targets";
                    // Groups are listed largest first; ties are ordered by name.
                    var lines = g.OrderByDescending(kv => kv.Value.n).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(kv => kv.Key + " · " + N(kv.Value.n, "wall") + " · " + RevitCompat.FormatLength(ctx.Doc, kv.Value.len) + " · " + RevitCompat.FormatArea(ctx.Doc, kv.Value.area));
                    return N(g.Values.Sum(v => v.n), "wall") + " in " + N(g.Count, "group") + " by " + by.ToLowerInvariant() + ", " + RevitCompat.FormatLength(ctx.Doc, g.Values.Sum(v => v.len)) + ", " + RevitCompat.FormatArea(ctx.Doc, g.Values.Sum(v => v.area)) + "\n" + HubCompat.Lines(lines, 40); }
            });
        }

        // --- plans ---------------------------------------------------------------------------------

        private sealed class Split { public Wall W; public double BaseZ; public double TopZ; public double TopOffset; public ElementId TopLevel; public List<Level> Cuts = new List<Level>(); }

        /// <summary>
        /// Builds the list of walls to split and tallies a skip reason for every other target wall.
        /// </summary>
        private static List<Split> SplitPlan(HubRunContext ctx, out Dictionary<string, int> sk)
        {
            sk = new Dictionary<string, int>();
            // Levels are sorted by elevation, so the Cuts list built below is bottom to top. The
            // set of hosting walls is collected once for the whole document rather than once per
            // wall.
            var levels = Levels(ctx.Doc);
            var hosted = HostedWallIds(ctx.Doc);
            var result = new List<Split>();
            foreach (Wall w in ctx.Targets.OfType<Wall>())
            {
                string reason;
                try
                {
                    // The checks run in order and the first one that fails supplies the reason. A
                    // pinned curtain wall, for instance, is counted only as pinned.
                    if (w.Pinned) reason = "pinned";
                    else if (!(w.Location is LocationCurve)) reason = "in-place or no location line";
                    else if (w.IsStackedWall || w.WallType == null || w.WallType.Kind != WallKind.Basic) reason = "curtain or stacked wall";
                    else if (hosted.Contains(w.Id.RcValue())) reason = "hosts doors, windows or openings";
                    else if (!Span(ctx.Doc, w, out var s)) reason = "no base level";
                    else
                    {
                        // A level is a cut only if it lies strictly inside (BaseZ + Tol, TopZ −
                        // Tol). For example, with base 0 and top 30, levels at 0.2, 12 and 29.8
                        // leave only the level at 12 as a cut.
                        s.Cuts = levels.Where(l => l.Elevation > s.BaseZ + Tol && l.Elevation < s.TopZ - Tol).ToList();
                        // Walls added to the plan skip the Count call below, so they are not
                        // tallied as skipped.
                        if (s.Cuts.Count == 0) reason = "within one level"; else { result.Add(s); continue; }
                    }
                }
                catch (Exception ex) { reason = HubCompat.Friendly(ex); }
                Count(sk, reason);
            }
            return result;
        }
        private static List<(Wall, WallType)> TypeRulePlan(HubRunContext ctx, out Dictionary<string, int> sk)
        {
            sk = new Dictionary<string, int>();
            // Rules splits each line at its delimiter. The key is then split again at its last
            // comma into function and thickness, so "Exterior, 200-300 -> EW-01" gives "Exterior",
            // "200-300" and "EW-01". A key without a comma matches any thickness.
            var rules = Rules(ctx.RequireText("table")).Select(r =>
            {
                int comma = r.Key.LastIndexOf(',');
                string fn = comma < 0 ? r.Key : r.Key.Substring(0, comma).Trim();
                string th = comma < 0 ? "*" : r.Key.Substring(comma + 1).Trim();
                return (fn, th, r.Val);
            }).ToList();
            // An empty table stops the action with a message instead of reporting every wall as
            // unmatched.
            if (rules.Count == 0) throw new HubActionException("Add at least one rule: function, thickness -> type");
            var types = new FilteredElementCollector(ctx.Doc).OfClass(typeof(WallType)).Cast<WallType>().ToList();
            var result = new List<(Wall, WallType)>();
            foreach (Wall w in ctx.Targets.OfType<Wall>())
            {
                string reason;
                try
                {
                    // The thickness is converted to display units so it compares directly with the
                    // numbers typed in the rules.
                    string fn = FunctionName(w); double thick = RevitCompat.LengthToDisplay(ctx.Doc, w.Width);
                    // The first matching rule wins. When nothing matches, FirstOrDefault returns
                    // the default tuple, whose Val is null, and the next check relies on that.
                    var rule = rules.FirstOrDefault(r => Like(r.fn, fn) && InRange(r.th, thick));
                    if (rule.Val == null) { reason = "no matching rule"; }
                    else
                    {
                        // The rule's type name is tried against the bare type name first, then
                        // against "Family : Type".
                        var target = types.FirstOrDefault(t => Like(rule.Val, t.Name)) ?? types.FirstOrDefault(t => Like(rule.Val, t.FamilyName + " : " + t.Name));
                        if (target == null) reason = "type not in the model";
                        else if (target.Id == w.GetTypeId()) reason = "already that type";
                        else if (!w.IsValidType(target.Id)) reason = "type not valid for the wall";
                        else { result.Add((w, target)); continue; }
                    }
                }
                catch (Exception ex) { reason = HubCompat.Friendly(ex); }
                Count(sk, reason);
            }
            return result;
        }
        private static List<(Element, Parameter, string, string)> RoomMarkPlan(HubRunContext ctx, out Dictionary<string, int> sk)
        {
            sk = new Dictionary<string, int>();
            string pattern = ctx.RequireText("pattern"); string param = ctx.RequireText("param"); string none = ctx.Text("none");
            bool sort = ctx.Flag("sort"), over = ctx.Flag("override");
            var plan = new List<(Element, Parameter, string, string)>();
            foreach (Wall w in ctx.Targets.OfType<Wall>())
            {
                string reason;
                try
                {
                    // The parameter is found by name on the wall instance and must be a writable
                    // text parameter.
                    var p = w.LookupParameter(param);
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) { reason = "no writable text parameter \"" + param + "\""; }
                    else
                    {
                        SideRooms(ctx.Doc, w, out var a, out var b);
                        if (a == null && b == null) reason = "no room on either side";
                        else
                        {
                            // With sorting on, the rooms swap so that the lower number comes
                            // first. Numbers are compared as text, so "10" sorts before "9".
                            if (sort && a != null && b != null && string.Compare(a.Number, b.Number, StringComparison.OrdinalIgnoreCase) > 0) { var t = a; a = b; b = t; }
                            // The side letter picks room a or b, and the part after the colon
                            // defaults to Number. A side with no room writes the "none" text.
                            string v = RoomTok.Replace(pattern, m => RoomPart(m.Groups[1].Value.ToUpperInvariant() == "A" ? a : b, m.Groups[2].Success ? m.Groups[2].Value : "Number", none));
                            // Room tokens are replaced first; the remaining text then goes through
                            // DataActions.Expand.
                            v = DataActions.Expand(ctx.Doc, w, v);
                            // A null current value is treated as empty, so an unset parameter
                            // counts as blank for the override check.
                            string cur = p.AsString() ?? "";
                            // An identical value is skipped even with override on. Without
                            // override, only blank or whitespace-only values are written.
                            if (cur == v) reason = "already right";
                            else if (!over && cur.Trim().Length > 0) reason = "existing value kept";
                            else { plan.Add((w, p, cur, v)); continue; }
                        }
                    }
                }
                catch (Exception ex) { reason = HubCompat.Friendly(ex); }
                Count(sk, reason);
            }
            return plan;
        }
        /// <summary>
        /// Builds the joins to switch from a priority list, in which a lower line index means
        /// higher priority.
        /// </summary>
        private static List<(Wall, Wall)> PriorityPlan(HubRunContext ctx, out Dictionary<string, int> sk)
        {
            sk = new Dictionary<string, int>();
            // Blank lines and lines starting with # are ignored.
            var pri = ctx.RequireText("priority").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0 && !s.StartsWith("#")).ToList();
            if (pri.Count == 0) throw new HubActionException("List at least one type name");
            var plan = new List<(Wall, Wall)>(); var seen = new HashSet<string>();
            foreach (Wall w in ctx.Targets.OfType<Wall>())
            {
                ICollection<ElementId> ids;
                // A wall whose joined elements cannot be read is skipped without adding a reason.
                try { ids = JoinGeometryUtils.GetJoinedElements(ctx.Doc, w); } catch { continue; }
                foreach (var id in ids)
                {
                    // Only wall-to-wall joins are considered. Joined walls that are not targets
                    // still take part.
                    var other = ctx.Doc.GetElement(id) as Wall; if (other == null) continue;
                    long a = w.Id.RcValue(), b = other.Id.RcValue();
                    // The key is built from the smaller id first, so a pair met from both of its
                    // walls is handled once.
                    var key = a < b ? a + ":" + b : b + ":" + a; if (!seen.Add(key)) continue;
                    int ra = Rank(pri, w), rb = Rank(pri, other);
                    if (ra < 0 || rb < 0) { Count(sk, "type not in the list"); continue; }
                    if (ra == rb) { Count(sk, "same priority"); continue; }
                    // The wall with the smaller rank is the intended cutter.
                    var cutter = ra < rb ? w : other; var cutWall = ra < rb ? other : w;
                    bool isCut;
                    // The pair needs switching only when the intended cutter does not already cut
                    // the other wall.
                    try { isCut = JoinGeometryUtils.IsCuttingElementInJoin(ctx.Doc, cutter, cutWall); }
                    catch { Count(sk, "join state unreadable"); continue; }
                    if (isCut) Count(sk, "already in order"); else plan.Add((cutter, cutWall));
                }
            }
            return plan;
        }
        /// <summary>
        /// Builds fire-rating writes for either the wall instance or its wall type.
        /// </summary>
        private static List<(Element, Parameter, string, string)> RatingPlan(HubRunContext ctx, out Dictionary<string, int> sk)
        {
            sk = new Dictionary<string, int>();
            // The mode is chosen by its "Type" prefix.
            var rules = Rules(ctx.RequireText("table")); string param = ctx.RequireText("param"); bool typeMode = ctx.ChoiceText("mode").StartsWith("Type");
            if (rules.Count == 0) throw new HubActionException("Add at least one rule: type or function -> rating");
            var plan = new List<(Element, Parameter, string, string)>();
            var types = new HashSet<long>();
            foreach (Wall w in ctx.Targets.OfType<Wall>())
            {
                string reason;
                try
                {
                    WallType wt = w.WallType;
                    // Rules are tried against the type name first. The function name is tried only
                    // if no rule matched the type.
                    var rule = rules.FirstOrDefault(r => Like(r.Key, wt.Name));
                    if (rule.Val == null) rule = rules.FirstOrDefault(r => Like(r.Key, FunctionName(w)));
                    // The goto makes the wall fall through to Count with the reason just set.
                    if (rule.Val == null) { reason = "no matching rule"; goto next; }
                    Element target = typeMode ? (Element)wt : w;
                    // In type mode each type is planned once. Later walls of the same type are
                    // passed over without being tallied as skipped.
                    if (typeMode && !types.Add(wt.Id.RcValue())) continue;
                    var p = target.LookupParameter(param);
                    if (p == null || p.IsReadOnly) { reason = "no writable " + (typeMode ? "type" : "instance") + " parameter \"" + param + "\""; goto next; }
                    // Non-text parameters are compared through their display string, so the rule
                    // text must match that display exactly to count as already right.
                    string cur = Cur(p);
                    if (cur == rule.Val) reason = "already right";
                    else { plan.Add((target, p, cur, rule.Val)); continue; }
                }
                catch (Exception ex) { reason = HubCompat.Friendly(ex); }
                next:
                Count(sk, reason);
            }
            return plan;
        }
        /// <summary>
        /// Builds top attachments that move each wall's top to the first level above its base
        /// level.
        /// </summary>
        private static List<(Wall, string, Level, double)> TopAbovePlan(HubRunContext ctx, out Dictionary<string, int> sk)
        {
            sk = new Dictionary<string, int>();
            // The offset is read once, in internal length units, and applies to every wall.
            double offset = ctx.Length("offset"); bool only = ctx.Flag("only");
            var levels = Levels(ctx.Doc);
            var plan = new List<(Wall, string, Level, double)>();
            foreach (Wall w in ctx.Targets.OfType<Wall>())
            {
                string reason;
                try
                {
                    var lvl = ctx.Doc.GetElement(w.LevelId) as Level; if (lvl == null) { reason = "no base level"; goto next; }
                    if (!(w.Location is LocationCurve)) { reason = "in-place wall"; goto next; }
                    var p = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                    var cur = p == null ? null : ctx.Doc.GetElement(p.AsElementId()) as Level;
                    // Levels are in ascending order, so this finds the lowest level more than 0.01
                    // above the base level's elevation. The wall's base offset is ignored here.
                    var above = levels.FirstOrDefault(l => l.Elevation > lvl.Elevation + 0.01);
                    // After the editability check, the "only unconnected" filter is applied, then
                    // the test for a missing level above, and last the test that the wall is
                    // already attached with the same offset.
                    if (p == null || p.IsReadOnly) { reason = "top not editable"; goto next; }
                    if (only && cur != null) { reason = "already attached to a level"; goto next; }
                    if (above == null) { reason = "no level above " + lvl.Name; goto next; }
                    // The wall is already right only when it is tied to that level and its offset
                    // matches within 1e-6. A missing offset parameter reads as 0.
                    if (cur != null && cur.Id == above.Id && Math.Abs((w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0) - offset) < 1e-6) { reason = "already right"; goto next; }
                    // For an unconnected wall, the preview shows its current unconnected height.
                    string now = cur != null ? cur.Name : "unconnected " + ctx.Len(w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0);
                    plan.Add((w, now, above, offset)); continue;
                }
                catch (Exception ex) { reason = HubCompat.Friendly(ex); }
                next:
                Count(sk, reason);
            }
            return plan;
        }
        /// <summary>
        /// Plans flips for walls whose Orientation side has a room while the opposite side has
        /// none.
        /// </summary>
        private static List<(Wall, Room)> FlipPlan(HubRunContext ctx, out Dictionary<string, int> sk)
        {
            sk = new Dictionary<string, int>();
            bool any = ctx.Flag("any");
            var plan = new List<(Wall, Room)>();
            foreach (Wall w in ctx.Targets.OfType<Wall>())
            {
                string reason;
                try
                {
                    // A null WallType counts as not exterior when the "any function" option is
                    // off.
                    if (!any && w.WallType?.Function != WallFunction.Exterior) { reason = "not an exterior wall"; goto next; }
                    if (w.Pinned) { reason = "pinned"; goto next; }
                    if (!(w.Location is LocationCurve)) { reason = "in-place wall"; goto next; }
                    SideRooms(ctx.Doc, w, out Room ra, out Room rb);
                    // In SideRooms, ra is read on the side the wall's Orientation points to, so a
                    // room there with none opposite means the wall is flipped the wrong way.
                    if (ra != null && rb == null) { plan.Add((w, ra)); continue; }
                    // A wall with no room on either side is also reported as facing the right way.
                    reason = ra != null ? "rooms on both sides" : "faces the right way";
                }
                catch (Exception ex) { reason = HubCompat.Friendly(ex); }
                next:
                Count(sk, reason);
            }
            return plan;
        }
        /// <summary>
        /// Plans room bounding changes from an on/off table. As in RatingPlan, type names are tried
        /// before functions.
        /// </summary>
        private static List<(Wall, bool)> BoundingPlan(HubRunContext ctx, out Dictionary<string, int> sk)
        {
            sk = new Dictionary<string, int>();
            var rules = Rules(ctx.RequireText("table"));
            if (rules.Count == 0) throw new HubActionException("Add at least one rule: function or type -> on/off");
            var plan = new List<(Wall, bool)>();
            foreach (Wall w in ctx.Targets.OfType<Wall>())
            {
                string reason;
                try
                {
                    var rule = rules.FirstOrDefault(r => Like(r.Key, w.WallType.Name));
                    if (rule.Val == null) rule = rules.FirstOrDefault(r => Like(r.Key, FunctionName(w)));
                    var p = w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING);
                    if (rule.Val == null) reason = "no matching rule";
                    else if (p == null || p.IsReadOnly) reason = "not editable";
                    else
                    {
                        // Only on, yes, true, 1 and y count as on; any other value means off.
                        bool on = IsOn(rule.Val);
                        // The current state is on only when the parameter reads exactly 1, and
                        // walls already in the wanted state are skipped.
                        if ((p.AsInteger() == 1) == on) reason = "already " + (on ? "on" : "off");
                        else { plan.Add((w, on)); continue; }
                    }
                }
                catch (Exception ex) { reason = HubCompat.Friendly(ex); }
                Count(sk, reason);
            }
            return plan;
        }
        /// <summary>
        /// Finds pairs of target walls and nearby elements whose geometry intersects, and counts
        /// pairs that are already joined instead of planning them.
        /// </summary>
        private static List<(Wall, Element)> HostJoinPlan(HubRunContext ctx, out int already)
        {
            already = 0;
            string with = ctx.ChoiceText("with");
            var cats = new List<BuiltInCategory>();
            // The "Floors" prefix covers the three choices that include floors. The "olumns"
            // substring matches "Columns" and "columns", and the framing test matches only the
            // last choice.
            if (with.StartsWith("Floors")) cats.Add(BuiltInCategory.OST_Floors);
            if (with.Contains("olumns")) { cats.Add(BuiltInCategory.OST_Columns); cats.Add(BuiltInCategory.OST_StructuralColumns); }
            if (with.Contains("framing")) cats.Add(BuiltInCategory.OST_StructuralFraming);
            var multicat = new ElementMulticategoryFilter(cats);
            var plan = new List<(Wall, Element)>();
            foreach (Wall w in ctx.Targets.OfType<Wall>())
            {
                // A wall without a bounding box is skipped, since the fast filter needs its
                // extents.
                BoundingBoxXYZ bb; try { bb = w.get_BoundingBox(null); } catch { bb = null; }
                if (bb == null) continue;
                IList<Element> near;
                try
                {
                    // The bounding-box filter narrows the candidates cheaply before the solid
                    // intersection test. Any collector failure skips that wall.
                    near = new FilteredElementCollector(ctx.Doc).WhereElementIsNotElementType().WherePasses(multicat)
                        .WherePasses(new BoundingBoxIntersectsFilter(new Outline(bb.Min, bb.Max), 0.01))
                        .WherePasses(new ElementIntersectsElementFilter(w)).ToElements();
                }
                catch { continue; }
                foreach (var e in near)
                {
                    // Self-matches are excluded.
                    if (e.Id == w.Id) continue;
                    // Pairs whose join state cannot be read are silently left out.
                    bool joined; try { joined = JoinGeometryUtils.AreElementsJoined(ctx.Doc, w, e); } catch { continue; }
                    if (joined) already++; else plan.Add((w, e));
                }
            }
            return plan;
        }
        /// <summary>
        /// Applies planned parameter writes shared by the room-mark and fire-rating actions, and
        /// summarises done, skipped and failed counts.
        /// </summary>
        private static string ApplyValues(HubRunContext ctx, List<(Element, Parameter, string, string)> plan, Dictionary<string, int> sk, string verb)
        {
            int done = 0; var fail = new List<string>();
            foreach (var (e, p, from, to) in plan)
            {
                // SetValue returns false for unparsable numbers and unsupported storage, and those
                // cases are reported as "value refused".
                try { if (SetValue(p, to)) { done++; ctx.Log(L(e), p.Definition.Name + ": " + (from.Length == 0 ? "(empty)" : from) + " → " + to); } else HubCompat.Fail(fail, e, "value refused"); }
                catch (Exception ex) { HubCompat.Fail(fail, e, ex); }
            }
            return verb + " " + N(done, "value") + SkText(sk) + HubCompat.Failures(fail);
        }
        /// <summary>
        /// Every level in the document, ordered by ascending elevation.
        /// </summary>
        private static List<Level> Levels(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
        /// <summary>
        /// Collects ids of walls that host any family instance or any Opening in the document.
        /// </summary>
        private static HashSet<long> HostedWallIds(Document doc)
        {
            var s = new HashSet<long>();
            // A failing Host read on one element is swallowed so the scan continues with the rest.
            try { foreach (FamilyInstance h in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            { Element host = null; try { host = h.Host; } catch { } if (host is Wall) s.Add(host.Id.RcValue()); } } catch { }
            try { foreach (Opening o in new FilteredElementCollector(doc).OfClass(typeof(Opening)).Cast<Opening>())
            { Element host = null; try { host = o.Host; } catch { } if (host is Wall) s.Add(host.Id.RcValue()); } } catch { }
            return s;
        }
        /// <summary>
        /// Fills a Split with the wall's base and top elevations, and reports whether the top lies
        /// above the base.
        /// </summary>
        private static bool Span(Document doc, Wall w, out Split s)
        {
            s = new Split { W = w };
            var bl = doc.GetElement(w.LevelId) as Level; if (bl == null) return false;
            // The base elevation is the base level's elevation plus the base offset, read as 0
            // when missing.
            s.BaseZ = bl.Elevation + (w.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET)?.AsDouble() ?? 0);
            var topId = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId() ?? ElementId.InvalidElementId;
            var topLvl = topId == ElementId.InvalidElementId ? null : doc.GetElement(topId) as Level;
            // A top constrained to a level gives TopZ as that level's elevation plus the top
            // offset. Otherwise TopZ is the base elevation plus the unconnected height.
            if (topLvl != null)
            {
                s.TopLevel = topLvl.Id; s.TopOffset = w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.AsDouble() ?? 0;
                s.TopZ = topLvl.Elevation + s.TopOffset;
            }
            else s.TopZ = s.BaseZ + (w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM)?.AsDouble() ?? 0);
            // A top at or below the base makes the wall ineligible.
            return s.TopZ > s.BaseZ;
        }
        // copy all the Wall-instance details one segment must carry over
        private static void CopyInstance(Wall from, Wall to)
        {
            // Only these built-in parameters are copied. Parameters that are not built in, such as
            // shared or project parameters, are copied as well.
            var known = new HashSet<BuiltInParameter> { BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, BuiltInParameter.WALL_KEY_REF_PARAM, BuiltInParameter.WALL_ATTR_ROOM_BOUNDING, BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM, BuiltInParameter.ELEM_PARTITION_PARAM, BuiltInParameter.PHASE_CREATED, BuiltInParameter.PHASE_DEMOLISHED };
            foreach (Parameter p in from.Parameters)
            {
                try
                {
                    // Read-only and empty source values are skipped, as are definitions that are
                    // not InternalDefinition.
                    if (p.IsReadOnly || !p.HasValue) { continue; }
                    var def = p.Definition as InternalDefinition;
                    if (def == null) { continue; }
                    bool custom = def.BuiltInParameter == BuiltInParameter.INVALID;
                    if (!custom && !known.Contains(def.BuiltInParameter)) continue;
                    // Non-built-in parameters are matched by their definition, built-in ones by
                    // their enum.
                    var dst = custom ? to.get_Parameter(p.Definition) : to.get_Parameter(def.BuiltInParameter);
                    // A missing, read-only or differently stored target parameter is skipped.
                    // Per-parameter exceptions are swallowed so one bad value does not stop the
                    // copy.
                    if (dst == null || dst.IsReadOnly || dst.StorageType != p.StorageType) continue;
                    switch (p.StorageType)
                    {
                        case StorageType.String: dst.Set(p.AsString()); break;
                        case StorageType.Integer: dst.Set(p.AsInteger()); break;
                        case StorageType.Double: dst.Set(p.AsDouble()); break;
                        case StorageType.ElementId: dst.Set(p.AsElementId()); break;
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Finds the rooms just outside each face at the wall's midpoint. Room a is on the side
        /// Orientation points to, room b on the opposite side.
        /// </summary>
        private static void SideRooms(Document doc, Wall w, out Room a, out Room b)
        {
            a = b = null;
            var loc = w.Location as LocationCurve; if (loc == null) return;
            // With normalised evaluation, 0.5 is the curve midpoint, so the probe point works for
            // curved walls too.
            var mid = loc.Curve.Evaluate(0.5, true);
            double z = mid.Z + 3.5;
            // The probe height is the lower of base + 3.5 and the middle of the bounding box. For
            // example, a box spanning 0 to 4 gives 2. If no box can be read, the height is the
            // midpoint's Z + 3.5.
            try { var bb = w.get_BoundingBox(null); if (bb != null) z = Math.Min(bb.Min.Z + 3.5, (bb.Min.Z + bb.Max.Z) / 2); } catch { }
            // The probe steps half the width plus 0.5 out from the location line, which places it
            // outside the wall's faces when the location line runs down the middle.
            double off = w.Width / 2 + 0.5;
            var n = w.Orientation;
            Phase ph = null;
            // The wall's created phase picks which rooms count. If the phase can't be read, the
            // phase-less lookup is used.
            try { ph = doc.GetElement(w.CreatedPhaseId) as Phase; } catch { }
            a = RoomAt(doc, new XYZ(mid.X + n.X * off, mid.Y + n.Y * off, z), ph);
            b = RoomAt(doc, new XYZ(mid.X - n.X * off, mid.Y - n.Y * off, z), ph);
        }
        /// <summary>
        /// If the phase-specific lookup throws, it retries without a phase, and returns null if
        /// that also fails.
        /// </summary>
        private static Room RoomAt(Document doc, XYZ pt, Phase ph)
        {
            try { return ph != null ? doc.GetRoomAtPoint(pt, ph) : doc.GetRoomAtPoint(pt); }
            catch { try { return doc.GetRoomAtPoint(pt); } catch { return null; } }
        }
        /// <summary>
        /// Expands one room token part. Number, Name and Id are handled directly and
        /// case-insensitively, and any other text is looked up as a room parameter by name.
        /// </summary>
        private static string RoomPart(Room r, string part, string none)
        {
            if (r == null) return none ?? "";
            switch ((part ?? "Number").Trim().ToLowerInvariant())
            {
                case "number": return r.Number ?? "";
                case "name": return r.Name ?? "";
                case "id": return r.Id.RcValue().ToString();
            }
            var p = r.LookupParameter(part.Trim());
            if (p == null) return "";
            // Non-text parameters give their display string, so units follow the project settings.
            return p.StorageType == StorageType.String ? (p.AsString() ?? "") : (p.AsValueString() ?? "");
        }
        /// <summary>
        /// Room label for previews and logs: number and name, trimmed, or "(no room)".
        /// </summary>
        private static string RoomText(Room r) => r == null ? "(no room)" : (r.Number + " " + r.Name).Trim();
        // --- small helpers ----------------------------------------------------------------------
        private static List<(string Key, string Val)> Rules(string text)
        {
            // Parses rule lines into key and value pairs, skipping blank lines and lines starting
            // with #.
            var list = new List<(string Key, string Val)>();
            foreach (var raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim(); if (line.Length == 0 || line.StartsWith("#")) continue;
                // split at the EARLIEST arrow or equals sign, so the value part can contain them
                int best = -1, blen = 0;
                // A tab also works as a delimiter. A delimiter only counts at index 1 or later, so
                // a line beginning with one is not split there.
                foreach (string d in new[] { "->", "→", "=", "\t" })
                { int i = line.IndexOf(d, StringComparison.Ordinal); if (i > 0 && (best < 0 || i < best)) { best = i; blen = d.Length; } }
                // Without an arrow, equals sign or tab, the last comma splits the line. A line
                // with none of these, or one that would leave an empty key, is dropped.
                if (best < 0) { best = line.LastIndexOf(','); blen = 1; }
                if (best <= 0) continue;
                list.Add((line.Substring(0, best).Trim(), line.Substring(best + blen).Trim()));
            }
            return list;
        }
        /// <summary>
        /// Strips everything except letters, digits and * and lowercases the rest, so "Core-shaft"
        /// and "CoreShaft" both become "coreshaft".
        /// </summary>
        private static string Norm(string s) => Regex.Replace(s ?? "", "[^a-z0-9*]", "", RegexOptions.IgnoreCase).ToLowerInvariant();
        /// <summary>
        /// Empty and bare * patterns match everything. Patterns without * compare
        /// case-insensitively, with a second try on the normalised forms. Patterns with * become an
        /// anchored case-insensitive regex, so "CONC-*" matches "conc-200" but not "X CONC-200".
        /// </summary>
        private static bool Like(string pattern, string value)
        {
            pattern = (pattern ?? "").Trim(); value = value ?? "";
            if (pattern.Length == 0 || pattern == "*") return true;
            if (pattern.IndexOf('*') < 0) return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase) || Norm(pattern) == Norm(value);
            return Regex.IsMatch(value, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Tries the invariant culture first, then the current culture, so "2.5" always parses and
        /// "2,5" parses where comma is the current decimal separator.
        /// </summary>
        private static bool Num(string s, out double v)
        {
            if (!double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) &&
                !double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out v)) return false;
            return true;
        }
        /// <summary>
        /// Accepts *, a range such as "200-300", "200 – 300" or "200 to 300", or a single number,
        /// all with ±0.5 slack. For example, 300.4 falls in "200-300" and 199.6 in "200". The
        /// bounds may be given in either order.
        /// </summary>
        private static bool InRange(string spec, double v)
        {
            spec = (spec ?? "").Trim(); if (spec.Length == 0 || spec == "*") return true;
            var m = Regex.Match(spec, @"^(-?[\d.,]+)\s*(?:-|–|to)\s*(-?[\d.,]+)$");
            if (m.Success && Num(m.Groups[1].Value, out double lo) && Num(m.Groups[2].Value, out double hi))
                return v >= Math.Min(lo, hi) - 0.5 && v <= Math.Max(lo, hi) + 0.5;
            return Num(spec, out double one) && Math.Abs(v - one) <= 0.5;
        }
        /// <summary>
        /// Returns true only for on, yes, true, 1 or y after trimming and lowercasing.
        /// </summary>
        private static bool IsOn(string v) { string t = (v ?? "").Trim().ToLowerInvariant(); return t == "on" || t == "yes" || t == "true" || t == "1" || t == "y"; }
        /// <summary>
        /// Returns the index of the first priority line that matches the wall's type name, or -1
        /// when none does. An unreadable name is treated as empty, so it still matches a line of *.
        /// </summary>
        private static int Rank(List<string> pri, Wall w)
        {
            string name; try { name = w.WallType?.Name ?? ""; } catch { name = ""; }
            for (int i = 0; i < pri.Count; i++) if (Like(pri[i], name)) return i;
            return -1;
        }
        /// <summary>
        /// Gives the enum name of the type's function, except that CoreShaft is written as
        /// "Core-shaft". Any failure returns "(unknown)".
        /// </summary>
        private static string FunctionName(Wall w)
        {
            try { var f = w.WallType.Function; return f == WallFunction.CoreShaft ? "Core-shaft" : f.ToString(); } catch { return "(unknown)"; }
        }
        private static string Cur(Parameter p) => p.StorageType == StorageType.String ? (p.AsString() ?? "") : (p.AsValueString() ?? "");
        /// <summary>
        /// Integer parameters take the parsed number rounded, so "59.6" writes 60. ElementId and
        /// other storage types are refused.
        /// </summary>
        private static bool SetValue(Parameter p, string v)
        {
            switch (p.StorageType)
            {
                case StorageType.String: return p.Set(v);
                case StorageType.Integer: return Num(v, out double i) && p.Set((int)Math.Round(i));
                case StorageType.Double: return Num(v, out double d) && p.Set(d);
            }
            return false;
        }
        /// <summary>
        /// Increments the tally for a skip reason, starting from 0 when the reason is new.
        /// </summary>
        private static void Count(Dictionary<string, int> sk, string why) { sk.TryGetValue(why, out int n); sk[why] = n + 1; }
        /// <summary>
        /// Joins the skip reasons, most frequent first, each formatted by Sk.
        /// </summary>
        private static string SkText(Dictionary<string, int> sk) => string.Concat(sk.OrderByDescending(kv => kv.Value).Select(kv => Sk(kv.Value, kv.Key)));
        /// <summary>
        /// A zero offset adds nothing to the text.
        /// </summary>
        private static string OffsetText(HubRunContext ctx, double offset) => Math.Abs(offset) < 1e-9 ? "" : " (offset " + ctx.Len(offset) + ")";

        /// <summary>
        /// Matches {RoomA} or {RoomB}, in any case, with an optional ":part". Group 1 is the side
        /// and group 2 the part.
        /// </summary>
        private static readonly Regex RoomTok = new Regex(@"\{Room([AB])(?::([^}]+))?\}", RegexOptions.IgnoreCase);

        /// <summary>
        /// A straight wall flattened into plan: start point P, unit direction D, parameter range T0
        /// to T1 along D, and height range Z0 to Z1.
        /// </summary>
        private sealed class Seg { public Wall W; public XYZ P; public XYZ D; public double T0, T1, Z0, Z1;
            /// <summary>
            /// Returns null unless the wall's location is a Line with a non-zero plan length.
            /// </summary>
            public static Seg Of(Wall w)
            {
                var line = ((w.Location as LocationCurve)?.Curve as Line); if (line == null) return null;
                var p0 = line.GetEndPoint(0); var p1 = line.GetEndPoint(1);
                // The direction drops Z, so a sloped location line is measured by its plan length.
                var d = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);
                double len = d.GetLength(); if (len < 1e-6) return null;
                BoundingBoxXYZ bb = null; try { bb = w.get_BoundingBox(null); } catch { }
                // The height range comes from the bounding box. If the box cannot be read, it
                // falls back to one unit above the start point's Z.
                return new Seg { W = w, P = new XYZ(p0.X, p0.Y, 0), D = d / len, T0 = 0, T1 = len, Z0 = bb?.Min.Z ?? p0.Z, Z1 = bb?.Max.Z ?? p0.Z + 1 };
            }
            /// <summary>
            /// Returns the length of the shared stretch along this segment, or 0 when the walls are
            /// not parallel, not on one line within tol, or not overlapping in height. The result
            /// is negative when collinear walls have a gap between them.
            /// </summary>
            public double Overlap(Seg o, double tol)
            {
                // The 2D cross product of the unit directions is the sine of the angle between
                // them, so more than 0.02 means the walls are not parallel. Opposite directions
                // still pass.
                if (Math.Abs(D.X * o.D.Y - D.Y * o.D.X) > 0.02) return 0;
                // Perpendicular distance of the other wall's start from this wall's line; more
                // than tol means the lines are offset.
                if (Math.Abs((o.P.X - P.X) * D.Y - (o.P.Y - P.Y) * D.X) > tol) return 0;
                // Projects the other wall's ends onto this wall's axis; if it runs the opposite
                // way, its end lies at a0 − T1.
                double a0 = (o.P.X - P.X) * D.X + (o.P.Y - P.Y) * D.Y;
                double a1 = a0 + (o.D.X * D.X + o.D.Y * D.Y < 0 ? -o.T1 : o.T1);
                // Clips the projected range to this wall's 0 to length. For example, this wall
                // from 0 to 10 and the other from 4 to 14 give u0 = 4 and u1 = 10, an overlap of
                // 6.
                double u0 = Math.Max(T0, Math.Min(a0, a1)), u1 = Math.Min(T1, Math.Max(a0, a1));
                // The walls must share more than tol of height, or the pair does not count.
                if (Math.Min(Z1, o.Z1) - Math.Max(Z0, o.Z0) <= tol) return 0;
                return u1 - u0;
            }
        }
    }
}
