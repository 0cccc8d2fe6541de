/*
 * Registers floor actions in a catalog. Most editing actions share one private planner between
 * Preview and Run, so both apply the same filtering and report the same skip counts. Run rebuilds
 * the plan, applies it item by item, and collects per-item failures instead of stopping. Read-only
 * actions (overlaps, thickness, slope) compute their result in Run and may tick the affected
 * floors in the grid. Geometry-heavy steps share a per-run solid cache keyed by element id, so
 * each element's geometry is read at most once per run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitElementHub.Hub.Actions
{
    /// <summary>Floor work with the what-it-sits-on reasoning: type by the planned room above it, fill
    /// the room's Floor Finish from the floor type, offsets by level, overlap and thickness audits.</summary>
    internal static class FloorSmartActions
    {
        /// <summary>
        /// Group name given to every action registered below.
        /// </summary>
        private const string G = "Floors";

        /// <summary>
        /// Category filter shared by every action here, so each one only sees floors as targets.
        /// </summary>
        private static readonly BuiltInCategory[] Floors = { BuiltInCategory.OST_Floors };

        /// <summary>
        /// Short wrappers that keep the long report expressions readable.
        /// </summary>
        private static string L(Element e) => HubCompat.Label(e);
        private static string Sk(int n, string why) => HubCompat.Skipped(n, why);

        /// <summary>The matching plan loop for the type-by-room run and its preview.</summary>
        private static List<(Element Floor, ElementType Type, string Room)> TypeByRoomPlan(HubRunContext ctx,
            out int noRoom, out int noRule, out int noType, out int same)
        {
            // The table input is required, and an empty parse throws before any floor is examined,
            // so both Preview and Run stop with the same message.
            var rules = SlabShared.ParseTable(ctx.RequireText("table"));
            if (rules.Count == 0) throw new HubActionException("Table is empty - one 'room = floor type' line per row");
            var plan = new List<(Element Floor, ElementType Type, string Room)>();
            noRoom = 0; noRule = 0; noType = 0; same = 0;
            // Cache keyed case-insensitively on the rule's right-hand side, and misses are stored
            // as null too. Forty floors under "Office*" cost one FindType call, and an unknown
            // type name is not looked up again.
            var typeCache = new Dictionary<string, ElementType>(StringComparer.OrdinalIgnoreCase);
            foreach (Element f in ctx.Targets)
            {
                // Floors with no room found for them are counted in noRoom and never reach the
                // rule lookup.
                Room r = SlabShared.RoomAt(ctx.Doc, f, true);
                if (r == null) { noRoom++; continue; }
                SlabShared.Rule m = SlabShared.Find(rules, SlabShared.RoomKeys(r));
                // A matched line with nothing after the equals sign, like the default "Office* =
                // ", counts as no rule, so the template's blank lines skip floors rather than fail
                // them.
                if (m == null || m.Value.Length == 0) { noRule++; continue; }
                if (!typeCache.TryGetValue(m.Value, out ElementType t))
                {
                    t = SlabShared.FindType(ctx.Doc, BuiltInCategory.OST_Floors, m.Value);     // floor types
                    typeCache[m.Value] = t;
                }
                if (t == null) { noType++; continue; }
                // Floors already on the wanted type are counted as same and left out, so Run never
                // calls ChangeTypeId for a no-op.
                if (f.GetTypeId() == t.Id) { same++; continue; }
                // The room label is kept with the plan entry so the preview and log can show which
                // room chose the type.
                plan.Add((f, t, SlabShared.RoomLabel(r)));
            }
            return plan;
        }

        // --- registration ---

        public static void Register(HubActionCatalog c, Document doc)
        {
            // Read once at registration, so every description and input label below uses the
            // document's length unit as it was when the catalog was built.
            string unit = RevitCompat.LengthUnitLabel(doc);

            // ---- type a floor by the planned room above it ----
            c.Add(new HubAction
            {
                Key = "floor.typebyroom", Group = G, Icon = "▦",
                Title = "Floor type by room", Categories = Floors,
                Description = "Swap each floor to the type the table gives for the room sitting on it "
                    + "(room found above the floor's top face). Lines: room name, department or number = "
                    + "floor type name. * wildcards allowed (Office* = Carpet 10mm). Floors without a room or "
                    + "without a matching line are skipped.",
                Inputs =
                {
                    new HubTextInput("table", "Room = floor type (one per line)", "Office* = \nCorridor = \nWC* = ",
                        multiline: true),
                },
                Preview = ctx =>
                {
                    // Same planner as Run, so the preview's counts and lines match what Run will
                    // do if the model has not changed in between.
                    var plan = TypeByRoomPlan(ctx, out int noRoom, out int noRule, out int noType, out int same);
                    return "Changes " + HubRunContext.N(plan.Count, "floor") + Sk(same, "already right") + Sk(noRoom, "no room on the floor")
                        + Sk(noRule, "room not in table") + Sk(noType, "type not found") + "\n"
                        + HubCompat.Lines(plan.Select(x => L(x.Floor) + " · " + x.Room + " · " + SlabShared.TypeName(ctx.Doc, x.Floor)
                            + " → " + x.Type.Name));
                },
                Run = ctx =>
                {
                    // The plan is rebuilt here rather than carried over from the preview, so model
                    // edits made after previewing are taken into account.
                    var plan = TypeByRoomPlan(ctx, out int noRoom, out int noRule, out int noType, out int same);
                    int done = 0; var failed = new List<string>();
                    foreach (var x in plan)
                    {
                        try
                        {
                            // Checked per floor because a type can be valid for one floor and not
                            // another; an invalid one is recorded as a failure and the loop moves
                            // on without throwing.
                            if (!x.Floor.IsValidType(x.Type.Id)) { HubCompat.Fail(failed, x.Floor, "type not valid"); continue; }
                            // Captured before ChangeTypeId, because reading the type name
                            // afterwards would return the new type.
                            string before = SlabShared.TypeName(ctx.Doc, x.Floor);
                            x.Floor.ChangeTypeId(x.Type.Id);
                            done++;
                            ctx.Log(L(x.Floor), "type " + before + " → " + x.Type.Name + " (" + x.Room + ")");
                        }
                        catch (Exception ex) { HubCompat.Fail(failed, x.Floor, ex); }
                    }
                    // Skip counts come from the planner; failures are appended last so the summary
                    // lists changed, skipped and failed floors together.
                    return "Changed " + HubRunContext.N(done, "floor") + Sk(same, "already right") + Sk(noRoom, "no room on the floor")
                        + Sk(noRule, "room not in table") + Sk(noType, "type not found") + HubCompat.Failures(failed);
                },
            });

            // ---- copy the floor type name into the room's Floor Finish ----
            c.Add(new HubAction
            {
                Key = "floor.finishtoroom", Group = G, Icon = "⇥",
                Title = "Floor type into room Floor Finish", Categories = Floors,
                Description = "For every placed room standing on a target floor, write the floor's type name "
                    + "(or the type's Description / a type parameter you name) into the room's Floor Finish. "
                    + "Rooms on several floors get the last one written.",
                Inputs =
                {
                    new HubParamInput("src", "Type parameter to copy (blank = type name)", required: false),
                    new HubCheckInput("skipfilled", "Keep rooms that already have a Floor Finish"),
                },
                Preview = ctx =>
                {
                    // Old is shown as "(empty)" when the room has no Floor Finish, so
                    // blank-to-value writes stand out in the list.
                    var plan = FinishPlan(ctx, out int noRooms, out int same, out int kept);
                    return "Writes Floor Finish on " + HubRunContext.N(plan.Count, "room") + Sk(same, "already right") + Sk(kept, "already filled")
                        + Sk(noRooms, "floors with no room") + "\n"
                        + HubCompat.Lines(plan.Select(x => SlabShared.RoomLabel(x.Room) + " · "
                            + (x.Old.Length == 0 ? "(empty)" : x.Old) + " → " + x.New));
                },
                Run = ctx =>
                {
                    // The plan already holds the last floor's value for each room, so each room is
                    // written at most once here.
                    var plan = FinishPlan(ctx, out int noRooms, out int same, out int kept);
                    int done = 0; var failed = new List<string>();
                    foreach (var x in plan)
                    {
                        try
                        {
                            // Looked up again from the room at run time rather than taken from the
                            // plan, since the plan only stores text values.
                            Parameter p = x.Room.get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR);
                            // A null parameter, a read-only one and a Set that returns false all
                            // end up in the same "not editable" failure.
                            if (p != null && !p.IsReadOnly && p.Set(x.New)) { done++; ctx.Log(L(x.Room), "Floor Finish: " + x.Old + " → " + x.New); }
                            else HubCompat.Fail(failed, x.Room, "Floor Finish not editable");
                        }
                        catch (Exception ex) { HubCompat.Fail(failed, x.Room, ex); }
                    }
                    return "Wrote Floor Finish on " + HubRunContext.N(done, "room") + Sk(same, "already right") + Sk(kept, "already filled")
                        + Sk(noRooms, "floors with no room") + HubCompat.Failures(failed);
                },
            });

            // ---- offset to level by table ----
            c.Add(new HubAction
            {
                Key = "floor.offsetbylevel", Group = G, Icon = "↕",
                Title = "Level offset by level table", Categories = Floors,
                Description = "Set Height Offset From Level per level from a table: level name = offset ("
                    + unit + "). * wildcards allowed (Level * = 0, Roof = -50). Floors on levels not in the table are skipped.",
                Inputs =
                {
                    new HubTextInput("table", "Level = offset (" + unit + ")", "* = 0",
                        multiline: true),
                },
                Preview = ctx =>
                {
                    // Offsets in the plan are internal values; ctx.Len turns both sides into
                    // display text.
                    var plan = OffsetPlan(ctx, out int noRule, out int same, out int ro);
                    return "Sets offset on " + HubRunContext.N(plan.Count, "floor") + Sk(same, "already right")
                        + Sk(noRule, "level not in table") + Sk(ro, "offset not editable") + "\n"
                        + HubCompat.Lines(plan.Select(x => L(x.Floor) + " · " + x.Level + " · " + ctx.Len(x.Old) + " → " + ctx.Len(x.New)));
                },
                Run = ctx =>
                {
                    // Rebuilt at run time so a table edited after the preview is applied as it now
                    // reads.
                    var plan = OffsetPlan(ctx, out int noRule, out int same, out int ro);
                    int done = 0; var failed = new List<string>();
                    foreach (var x in plan)
                    {
                        try
                        {
                            // x.P is the parameter object captured while planning, and x.New is
                            // already in internal units, so no conversion happens here.
                            if (x.P.Set(x.New)) { done++; ctx.Log(L(x.Floor), "offset " + ctx.Len(x.Old) + " → " + ctx.Len(x.New)); }
                            else HubCompat.Fail(failed, x.Floor, "refused");
                        }
                        catch (Exception ex) { HubCompat.Fail(failed, x.Floor, ex); }
                    }
                    // A Set that returns false is reported as "refused", kept apart from
                    // exceptions, which go through Fail with the exception.
                    return "Set offset on " + HubRunContext.N(done, "floor") + Sk(same, "already right") + Sk(noRule, "level not in table")
                        + Sk(ro, "offset not editable") + HubCompat.Failures(failed);
                },
            });

            // ---- overlapping floors (own-checks the grid) ----
            c.Add(new HubAction
            {
                Key = "floor.overlaps", Group = G, Icon = "⧉",
                Title = "Overlapping floors", ReadOnly = true, Categories = Floors,
                Description = "Pairs of target floors on the same level whose solids overlap (more than the "
                    + "tolerance). Overlapping floors are checked in the grid.",
                Inputs =
                {
                    new HubNumberInput("min", "Ignore overlaps thinner than (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 0.01), 3),
                        0, 1e9),
                },
                Run = ctx =>
                {
                    // ctx.Length("min") gives the threshold, floored at 1e-6 so an input of 0
                    // still ignores bare contact. The same eps serves as Z slack in the box test
                    // and as the limit on overlap thickness below.
                    double eps = Math.Max(ctx.Length("min"), 1e-6);
                    var hits = new HashSet<ElementId>();
                    var report = new List<string>();
                    int pairs = 0;
                    // Solid cache shared by all pairs, so a floor that appears in many pairs has
                    // its geometry read once.
                    var solids = new Dictionary<ElementId, Solid>();
                    // Bounding boxes once per floor so the pair test is a few comparisons
                    // instead of a box query per pair.
                    var boxes = new Dictionary<ElementId, BoundingBoxXYZ>();
                    // Floors whose box is null or throws are not added to boxes, so they drop out
                    // of the pair test without being counted anywhere.
                    foreach (Element e in ctx.Targets)
                    {
                        BoundingBoxXYZ box = null;
                        try { box = e.get_BoundingBox(null); } catch { }
                        if (box != null) boxes[e.Id] = box;
                    }
                    // Grouped by level id value, so only floors on the same level are compared;
                    // floors on different levels are never paired even if their solids overlap.
                    foreach (var g in ctx.Targets.Where(e => boxes.ContainsKey(e.Id))
                                                 .GroupBy(e => RevitCompat.IdValue(e.LevelId)))
                    {
                        var on = g.ToList();
                        // j starts after i, so each unordered pair is tested once: ten floors on a
                        // level give 45 pairs.
                        for (int i = 0; i < on.Count; i++)
                            for (int j = i + 1; j < on.Count; j++)
                            {
                                BoundingBoxXYZ bi = boxes[on[i].Id];
                                BoundingBoxXYZ bj = boxes[on[j].Id];
                                // Strict separation on X or Y rejects the pair. Z gets eps of
                                // slack, so boxes stacked within the tolerance still go on to the
                                // solid test.
                                if (bi.Min.X > bj.Max.X || bj.Min.X > bi.Max.X || bi.Min.Y > bj.Max.Y
                                    || bj.Min.Y > bi.Max.Y || bi.Min.Z > bj.Max.Z + eps || bj.Min.Z > bi.Max.Z + eps) continue;
                                Solid si = Solid(ctx.Doc, on[i], solids), sj = Solid(ctx.Doc, on[j], solids);
                                // A pair where either floor has no solid is skipped without a
                                // report line.
                                if (si == null || sj == null) continue;
                                double vol = 0;
                                // A throwing boolean intersection skips the pair; a null result
                                // counts as zero volume.
                                try { vol = BooleanOperationsUtils.ExecuteBooleanOperation(si, sj, BooleanOperationsType.Intersect)?.Volume ?? 0; }
                                catch { continue; }
                                double smaller = Math.Min(SlabShared.Area(on[i]), SlabShared.Area(on[j]));
                                // vol / smaller is the overlap volume spread over the smaller
                                // floor's area, which is its average thickness. 0.5 ft³ over 100
                                // ft² is 0.005 ft, below an eps of 0.01 ft, so it is dropped. If
                                // the area is 0, only the 1e-6 volume test applies.
                                if (vol < 1e-6 || (smaller > 0 && vol / smaller < eps)) continue;    // ignore contact sliver
                                pairs++;
                                // A HashSet, so a floor in several overlapping pairs is checked
                                // once while pairs counts every pair.
                                hits.Add(on[i].Id); hits.Add(on[j].Id);
                                report.Add(L(on[i]) + " ∩ " + L(on[j]) + " · "
                                    + g.First().Document.GetElement(on[i].LevelId)?.Name + " · " + SlabShared.M3(vol));
                            }
                    }
                    // Grid rows are only ticked when something overlaps, so a clean result leaves
                    // the current checks untouched.
                    if (hits.Count > 0) ctx.CheckRows(hits);
                    return pairs == 0
                        ? "No overlapping floors among " + HubRunContext.N(ctx.Targets.Count, "floor")
                        : HubRunContext.N(pairs, "overlapping pair") + ", " + HubRunContext.N(hits.Count, "floor") + " checked in the grid\n"
                          + HubCompat.Lines(report);
                },
            });

            // ---- per-floor structural / not by type rule + optional material ----
            c.Add(new HubAction
            {
                Key = "floor.structural", Group = G, Icon = "⚙",
                Title = "Structural flag by type rule", Categories = Floors,
                Description = "Tick / untick Structural on each floor from a table keyed on the floor type name: "
                    + "type pattern = yes | no (* wildcards, e.g. *Slab* = yes, *Finish* = no). Optional: a material name "
                    + "written into Structural Material of every type marked yes.",
                Inputs =
                {
                    new HubTextInput("table", "Type = yes / no (one per line)", "*Slab* = yes\n*Finish* = no\n*Screed* = no",
                        multiline: true),
                    new HubTextInput("mat", "Structural material for 'yes' types (blank = keep)", string.Empty, required: false),
                },
                Preview = ctx =>
                {
                    // matTypes is filled by the planner only when a material name was entered, so
                    // the extra text and lines appear only then.
                    var plan = StructuralPlan(ctx, out int noRule, out int same, out int ro, out var matTypes);
                    return "Changes Structural on " + HubRunContext.N(plan.Count, "floor") + (matTypes.Count > 0 ? ", sets material on " + HubRunContext.N(matTypes.Count, "type") : "")
                        + Sk(same, "already right") + Sk(noRule, "type not in table") + Sk(ro, "not editable") + "\n"
                        + HubCompat.Lines(plan.Select(x => L(x.Floor) + " · " + SlabShared.TypeName(ctx.Doc, x.Floor)
                            + " · structural " + (x.Structural ? "no → yes" : "yes → no"))
                          .Concat(matTypes.Select(t => "type " + t.Name + " · material → " + ctx.Text("mat"))));
                },
                Run = ctx =>
                {
                    // The floor flags are applied first; the material step below runs afterwards
                    // on its own.
                    var plan = StructuralPlan(ctx, out int noRule, out int same, out int ro, out var matTypes);
                    int done = 0, matDone = 0; var failed = new List<string>();
                    foreach (var x in plan)
                    {
                        try
                        {
                            // The Structural parameter is an integer flag: 1 ticks it and 0
                            // unticks it.
                            if (x.P.Set(x.Structural ? 1 : 0)) { done++; ctx.Log(L(x.Floor), "structural → " + (x.Structural ? "yes" : "no")); }
                            else HubCompat.Fail(failed, x.Floor, "refused");
                        }
                        catch (Exception ex) { HubCompat.Fail(failed, x.Floor, ex); }
                    }
                    if (matTypes.Count > 0)
                    {
                        string matName = ctx.Text("mat");
                        // Looked up once, by exact name ignoring case; the first match wins if
                        // several materials share a name.
                        Element mat = new FilteredElementCollector(ctx.Doc).OfClass(typeof(Material)).Cast<Element>().FirstOrDefault(
                            x => string.Equals(x.Name, matName, StringComparison.OrdinalIgnoreCase));
                        // A missing material adds one failure line for the whole step, and no type
                        // is touched; floor flag changes already made are kept.
                        if (mat == null) failed.Add("material '" + matName + "' not found");
                        else foreach (ElementType t in matTypes)
                        {
                            try
                            {
                                Parameter mp = t.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                                // Types already carrying this material, read-only parameters and
                                // refused sets are passed over without counting and without a
                                // failure line.
                                if (mp != null && !mp.IsReadOnly && mp.AsElementId() != mat.Id && mp.Set(mat.Id))
                                { matDone++; ctx.Log(L(t), "structural material → " + mat.Name); }
                            }
                            catch (Exception ex) { HubCompat.Fail(failed, t, ex); }
                        }
                    }
                    return "Changed Structural on " + HubRunContext.N(done, "floor") + (matDone > 0 ? ", material on " + HubRunContext.N(matDone, "type") : "")
                        + Sk(same, "already right") + Sk(noRule, "type not in table") + Sk(ro, "not editable") + HubCompat.Failures(failed);
                },
            });

            // ---- join floors to intersecting walls (+ floor cuts wall) ----
            c.Add(new HubAction
            {
                Key = "floor.joinwalls", Group = G, Icon = "⊞",
                Title = "Join floors to walls", Categories = Floors,
                Description = "Join each target floor with every wall whose geometry intersects it (walls found "
                    + "inside the floor's box, solids tested). Optionally make the floor cut the wall (switch "
                    + "join order) so wall finishes stop at the slab.",
                Inputs =
                {
                    new HubCheckInput("floorcuts", "Floor cuts the wall (floor first in join order)"),
                    new HubCheckInput("onlylevel", "Only walls on the floor's level", true),
                },
                Preview = ctx =>
                {
                    // Each entry is one floor with one wall; a floor can appear once per
                    // intersecting wall.
                    var pairs = JoinPlan(ctx, out int already, out int noWalls);
                    return "Joins " + HubRunContext.N(pairs.Count, "floor-wall pair") + Sk(already, "already joined") + Sk(noWalls, "floors with no intersecting wall")
                        + "\n" + HubCompat.Lines(pairs.Select(x => L(x.Floor) + " ⊞ " + L(x.Wall)));
                },
                Run = ctx =>
                {
                    var pairs = JoinPlan(ctx, out int already, out int noWalls);
                    // Read once, outside the loop, since it applies to every pair.
                    bool floorCuts = ctx.Flag("floorcuts");
                    int done = 0, switched = 0; var failed = new List<string>();
                    foreach (var x in pairs)
                    {
                        try
                        {
                            // The join is made before the cut order is checked, since that check
                            // needs the two elements to be joined already.
                            JoinGeometryUtils.JoinGeometry(ctx.Doc, x.Floor, x.Wall);
                            done++;
                            // Switched only when the floor is not already the cutting element, so
                            // running twice does not flip the order back.
                            if (floorCuts && !JoinGeometryUtils.IsCuttingElementInJoin(ctx.Doc, x.Floor, x.Wall))
                            { JoinGeometryUtils.SwitchJoinOrder(ctx.Doc, x.Floor, x.Wall); switched++; }
                            ctx.Log(L(x.Floor), "joined with " + L(x.Wall));
                        }
                        catch (Exception ex) { failed.Add(L(x.Floor) + " / " + L(x.Wall) + ": " + HubCompat.Friendly(ex)); }
                    }
                    return "Joined " + HubRunContext.N(done, "floor-wall pair") + (switched > 0 ? ", " + switched + " switched so the floor cuts" : "")
                        + Sk(already, "already joined") + Sk(noWalls, "floors with no intersecting wall") + HubCompat.Failures(failed);
                },
            });
            // Read-only report that groups target floors by type name, sums count, area and
            // volume, and splits the area by level.
            c.Add(new HubAction
            {
                Key = "floor.thicknessreport", Group = G, Icon = "Σ",
                Title = "Thickness & area report", ReadOnly = true, Categories = Floors,
                Description = "Per floor type: thickness, count, total area and volume, then the split per level. "
                    + "Floors whose own thickness differs from the type (variable thickness / sloped) are noted.",
                Run = ctx =>
                {
                    // Keyed on the type name alone, ignoring case, so types with the same name in
                    // different families fall into one row.
                    var typeGroups = new Dictionary<string, (double T, int Count, double Area, double Vol, Dictionary<string, double> PerLevel)>(System.StringComparer.OrdinalIgnoreCase);
                    foreach (Element f in ctx.Targets)
                    {
                        ElementType t = ctx.Doc.GetElement(f.GetTypeId()) as ElementType;
                        string tn = t?.Name ?? "?";
                        // Thickness comes from the type; a missing parameter or a throw leaves 0.
                        double th = 0; try { th = t?.get_Parameter(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0; } catch { }
                        // The tuple is created when a type name is first seen, so its thickness is
                        // the one read for that first floor.
                        if (!typeGroups.TryGetValue(tn, out var g)) g = (th, 0, 0, 0, new Dictionary<string, double>(System.StringComparer.OrdinalIgnoreCase));
                        // g is a copy of the value tuple, so these changes only last because of
                        // the write-back at the end of the loop.
                        g.Count++; g.Area += SlabShared.Area(f); g.Vol += SlabShared.Volume(f);
                        string lvl = SlabShared.LevelName(ctx.Doc, f);
                        // Adds this floor's area to its level's running total, starting from 0 the
                        // first time a level appears.
                        g.PerLevel[lvl] = (g.PerLevel.TryGetValue(lvl, out double a) ? a : 0) + SlabShared.Area(f);
                        // Writes the changed copy back; without this every count and sum would
                        // stay at its starting value.
                        typeGroups[tn] = g;
                    }
                    // Types are sorted by total area, largest first. Per-level parts are sorted by
                    // level name, and only the first six are listed on a line.
                    var lines = typeGroups.OrderByDescending(k => k.Value.Area)
                        .Select(k => k.Key + " · " + ctx.Len(k.Value.T) + " · " + k.Value.Count + " · "
                            + RevitCompat.FormatArea(ctx.Doc, k.Value.Area) + " · " + SlabShared.M3(k.Value.Vol) + " · "
                            + string.Join(", ", k.Value.PerLevel.OrderBy(x => x.Key, System.StringComparer.OrdinalIgnoreCase)
                                .Take(6).Select(x => x.Key + " " + RevitCompat.FormatArea(ctx.Doc, x.Value))));
                    // The header totals are summed over all groups, so they cover every target
                    // floor, including floors whose type could not be read ("?").
                    return HubRunContext.N(ctx.Targets.Count, "floor") + " in " + HubRunContext.N(typeGroups.Count, "type") + " · "
                        + RevitCompat.FormatArea(ctx.Doc, typeGroups.Values.Sum(v => v.Area)) + " · " + SlabShared.M3(typeGroups.Values.Sum(v => v.Vol)) + "\n"
                        + HubCompat.Lines(lines, 12, "");
                },
            });

            // ---- re-level floors to the level nearest their elevation ----
            c.Add(new HubAction
            {
                Key = "floor.levelfix", Group = G, Icon = "≡",
                Title = "Fix level to match elevation", Categories = Floors,
                Description = "Floors whose Level is not the level nearest to the elevation they actually sit at "
                    + "(level + offset) are re-assigned to that nearest level; the offset is recomputed so nothing moves.",
                Preview = ctx => SlabShared.LevelFixPreview(ctx, "floor", BuiltInParameter.LEVEL_PARAM, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM),
                Run = ctx => SlabShared.LevelFixRun(ctx, "floor", BuiltInParameter.LEVEL_PARAM, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM),
            });

            // ---- sloped floors (own-checks the grid) ----
            c.Add(new HubAction
            {
                Key = "floor.slopecheck", Group = G, Icon = "◿",
                Title = "Sloped floors", ReadOnly = true, Categories = Floors,
                Description = "Lists floors whose top surface is not flat (slope arrow, shape-edited points or sloped "
                    + "sketch) with their steepest slope; checks them in the grid. Flat floors are counted only.",
                Run = ctx =>
                {
                    // Read-only check: finds each floor's steepest upward planar face and ticks
                    // the sloped floors in the grid.
                    var sloped = new List<ElementId>();
                    var report = new List<string>();
                    int flat = 0, noGeometry = 0;
                    foreach (Element f in ctx.Targets)
                    {
                        // -1 marks "no upward planar face found". It survives when geometry is
                        // null, throws, or has only curved or downward faces, and then the floor
                        // counts as no geometry.
                        double steepest = -1;
                        try
                        {
                            // Coarse geometry without references is all the face normals need.
                            GeometryElement geo = f.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Coarse });
                            if (geo != null)
                                foreach (Solid s in SlabShared.Solids(geo))
                                    foreach (Face face in s.Faces)
                                    {
                                        // The cut at a normal Z of 0.05 also drops faces steeper
                                        // than about 87°, so floor edges and near-vertical faces
                                        // never count as slope.
                                        if (!(face is PlanarFace pf) || pf.FaceNormal.Z < 0.05) continue;    // upward faces only
                                        // Min(1, …) keeps rounding slightly above 1 from making
                                        // Acos return NaN. A normal with Z 0.99 gives about 8.1°.
                                        double deg = Math.Acos(Math.Min(1, pf.FaceNormal.Z)) * 180 / Math.PI;
                                        if (deg > steepest) steepest = deg;
                                    }
                        }
                        catch { }
                        if (steepest < 0) { noGeometry++; continue; }
                        // Faces within 0.05° of level count as flat.
                        if (steepest < 0.05) { flat++; continue; }
                        sloped.Add(f.Id);
                        // The percentage is the tangent of the angle: 5° gives about 8.7 %.
                        string pct = (Math.Tan(steepest * Math.PI / 180) * 100).ToString("0.#", CultureInfo.InvariantCulture);
                        report.Add(L(f) + " · " + SlabShared.LevelName(ctx.Doc, f) + " · "
                            + steepest.ToString("0.#", CultureInfo.InvariantCulture) + "° (" + pct + " %)");
                    }
                    if (sloped.Count > 0) ctx.CheckRows(sloped);
                    return HubRunContext.N(sloped.Count, "sloped floor") + (sloped.Count > 0 ? " checked in the grid" : "")
                        + Sk(flat, "flat") + Sk(noGeometry, "no geometry") + "\n" + HubCompat.Lines(report);
                },
            });
        }

        /// <summary>Source value + matching rooms per floor. Rooms standing on several floors take the
        /// last floor; existing values are kept when asked.</summary>
        private static List<(Room Room, string Old, string New)> FinishPlan(HubRunContext ctx,
            out int noRooms, out int same, out int kept)
        {
            // A blank parameter name means the type name is copied.
            string src = ctx.Text("src");
            bool skipFilled = ctx.Flag("skipfilled");
            var plan = new List<(Room Room, string Old, string New)>();
            noRooms = 0; same = 0; kept = 0;
            // Tracks rooms already counted as same or kept, so a room reached through several
            // floors adds to those counts only once.
            var counted = new HashSet<ElementId>();
            // Placed rooms are fetched once for all target levels, then filtered per floor by
            // level below.
            var levels = new HashSet<long>(ctx.Targets.Select(e => RevitCompat.IdValue(e.LevelId)));
            List<Room> placed = SlabShared.PlacedRooms(ctx.Doc, levels);
            foreach (Element f in ctx.Targets)
            {
                // Only rooms on the floor's own level are offered to RoomsOver.
                List<Room> rooms = SlabShared.RoomsOver(ctx.Doc, f, true, placed.Where(r => r.LevelId == f.LevelId).ToList());
                if (rooms.Count == 0) { noRooms++; continue; }
                ElementType t = ctx.Doc.GetElement(f.GetTypeId()) as ElementType;
                // With a parameter named, the text comes from the type's parameter of that name;
                // otherwise it is the type name, or "" if the type cannot be read.
                string value = src.Length != 0 ? SlabShared.ReadText(t?.LookupParameter(src)) : t?.Name ?? "";
                // A floor with no text to copy is skipped without adding to any count.
                if (value.Length == 0) continue;
                foreach (Room r in rooms)
                {
                    string old = SlabShared.ReadText(r.get_Parameter(BuiltInParameter.ROOM_FINISH_FLOOR));
                    // An exact, case-sensitive match with the room's current text counts as
                    // already right.
                    if (old == value) { if (counted.Add(r.Id)) same++; }
                    else if (skipFilled && old.Length > 0) { if (counted.Add(r.Id)) kept++; }
                    else
                    {
                        // A room that is already planned has its entry replaced, so the last floor
                        // in target order decides the value. Old is always read from the model,
                        // not from the earlier entry.
                        int at = plan.FindIndex(x => x.Room.Id == r.Id);
                        if (at >= 0) plan[at] = (r, old, value);
                        else plan.Add((r, old, value));
                    }
                }
            }
            return plan;
        }

        /// <summary>Floor-wall pairs whose solids intersect and are not joined yet.</summary>
        private static List<(Element Floor, Element Wall)> JoinPlan(HubRunContext ctx, out int already, out int noWalls)
        {
            var plan = new List<(Element, Element)>();
            already = 0; noWalls = 0;
            // With this on, walls on other levels are ignored even when they cross the floor.
            bool onlyLevel = ctx.Flag("onlylevel");
            var solids = new Dictionary<ElementId, Solid>();
            foreach (Element f in ctx.Targets)
            {
                BoundingBoxXYZ box = null;
                try { box = f.get_BoundingBox(null); } catch { }
                // A floor without a bounding box counts as having no intersecting wall.
                if (box == null) { noWalls++; continue; }
                // The box is grown by 0.1 internal units (feet) on each side, so walls that only
                // touch the floor's faces are still collected.
                var outline = new Outline(box.Min - new XYZ(0.1, 0.1, 0.1), box.Max + new XYZ(0.1, 0.1, 0.1));
                var walls = new FilteredElementCollector(ctx.Doc).OfClass(typeof(Wall))
                    .WherePasses(new BoundingBoxIntersectsFilter(outline))
                    .Cast<Wall>().Where(w => !onlyLevel || w.LevelId == f.LevelId).ToList();
                // The floor's solid and each wall's solid are cached in the same dictionary, so a
                // wall near several floors is read once.
                Solid fs = Solid(ctx.Doc, f, solids);
                int candidates = 0;
                foreach (Wall w in walls)
                {
                    try
                    {
                        // An already joined wall counts as a candidate too, so a floor that is
                        // fully joined is not reported as having no wall.
                        if (JoinGeometryUtils.AreElementsJoined(ctx.Doc, f, w)) { already++; candidates++; continue; }
                        Solid ws = Solid(ctx.Doc, w, solids);
                        // If either solid is missing, no volume test is made and the box hit alone
                        // puts the pair in the plan.
                        if (fs != null && ws != null)
                        {
                            double v = 0;
                            try { v = BooleanOperationsUtils.ExecuteBooleanOperation(fs, ws, BooleanOperationsType.Intersect)?.Volume ?? 0; }
                            catch { v = 1; }
                            // A zero-volume result means the walls only touch the floor; those
                            // pairs are skipped.
                            if (v < 1e-6) continue;
                        }
                        plan.Add((f, w)); candidates++;
                    }
                    catch { }
                }
                // Counted per floor, not per wall.
                if (candidates == 0) noWalls++;
            }
            return plan;
        }

        /// <summary>Largest solid of the element's geometry, cached per run.</summary>
        private static Solid Solid(Document doc, Element e, Dictionary<ElementId, Solid> cache)
        {
            // Cached nulls are returned as well, so an element whose geometry failed is not read
            // again during the run.
            if (cache.TryGetValue(e.Id, out Solid s)) return s;
            try
            {
                GeometryElement g = e.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Coarse });
                // Only the largest solid by volume is kept; any other solids of the element are
                // ignored by the callers.
                s = g == null ? null : SlabShared.Solids(g).OrderByDescending(x => x.Volume).FirstOrDefault();
            }
            catch { s = null; }
            cache[e.Id] = s;
            return s;
        }

        /// <summary>
        /// Plans one Height Offset From Level value per floor, found by matching the floor's level
        /// name against the table.
        /// </summary>
        private static List<(Element Floor, Parameter P, string Level, double Old, double New)> OffsetPlan(HubRunContext ctx,
            out int noRule, out int same, out int ro)
        {
            var rules = SlabShared.ParseTable(ctx.RequireText("table"));
            if (rules.Count == 0) throw new HubActionException("Table is empty - one 'level = offset' line per row");
            var plan = new List<(Element, Parameter, string, double, double)>();
            noRule = 0; same = 0; ro = 0;
            foreach (Element f in ctx.Targets)
            {
                string lvl = SlabShared.LevelName(ctx.Doc, f);
                SlabShared.Rule r = SlabShared.Find(rules, lvl);
                // A comma is turned into a dot so that "-50,5" parses. A level with no matching
                // line, or a value that does not parse, counts as noRule.
                if (r == null || !double.TryParse(r.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double off))
                { noRule++; continue; }
                // Table values are in the display unit; "Roof = -50" becomes -50 of that unit
                // converted to internal length.
                double wantedInt = RevitCompat.LengthToInternal(ctx.Doc, off);
                Parameter p = f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                // A missing or read-only offset counts as not editable; these floors are not in
                // the plan.
                if (p == null || p.IsReadOnly) { ro++; continue; }
                double cur = p.AsDouble();
                // Compared in internal units with a 1e-9 tolerance, so values already equal are
                // counted as same and not set again.
                if (Math.Abs(cur - wantedInt) < 1e-9) { same++; continue; }
                plan.Add((f, p, lvl, cur, wantedInt));
            }
            return plan;
        }

        // ---------------------------------------------------------------- floors w/ structural + material

        private static List<(Element Floor, Parameter P, bool Structural)> StructuralPlan(HubRunContext ctx,
            out int noRule, out int same, out int ro, out List<ElementType> matTypes)
        {
            var rules = SlabShared.ParseTable(ctx.RequireText("table"));
            if (rules.Count == 0) throw new HubActionException("Table is empty - one 'type = yes/no' line per row");
            var plan = new List<(Element, Parameter, bool)>();
            noRule = 0; same = 0; ro = 0;
            matTypes = new List<ElementType>();
            bool wantsMaterial = ctx.Text("mat").Length > 0;
            var matTypeIds = new HashSet<ElementId>();
            foreach (Element f in ctx.Targets)
            {
                ElementType t = ctx.Doc.GetElement(f.GetTypeId()) as ElementType;
                // Both the bare type name and "Family : Type" are passed to Find, so a pattern can
                // match either form.
                string tn = t?.Name ?? "", full = t != null ? t.FamilyName + " : " + tn : tn;
                SlabShared.Rule r = SlabShared.Find(rules, tn, full);
                if (r == null) { noRule++; continue; }
                // Only yes, y, true, 1 and structural mean ticked; any other value, a typo like
                // "yse" included, unticks the floor.
                var v = r.Value.Trim().ToLowerInvariant();
                bool structural = v == "yes" || v == "y" || v == "true" || v == "1" || v == "structural";
                // A yes-type is queued for the material before the flag checks, so it gets the
                // material even when its floors are already structural or read-only; the id set
                // keeps each type listed once.
                if (structural && wantsMaterial && t != null && matTypeIds.Add(t.Id)) matTypes.Add(t);
                Parameter p = f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                if (p == null || p.IsReadOnly) { ro++; continue; }
                // AsInteger() == 1 means ticked; floors already matching the rule count as same.
                if ((p.AsInteger() == 1) == structural) { same++; continue; }
                plan.Add((f, p, structural));
            }
            return plan;
        }
    }
}
