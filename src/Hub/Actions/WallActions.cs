/*
 * Registers the wall actions in a hub action catalog. Each action declares inputs where it needs
 * them and a Run delegate that walks the run context's targets, reads or changes Revit parameters,
 * wall types or geometry joins, and logs each changed element. Each Run returns a one-line
 * summary, and Skip appends a reason for every nonzero skip count. Lengths typed by a person are
 * converted from the document's display unit to internal feet before they are written. Join and
 * unjoin work over every pair of target walls, and switching join order is handed to FloorActions.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitElementHub.Hub.Engine;

namespace RevitElementHub.Hub.Actions
{
    /// <summary>
    /// Wall-specific actions. Units are read in document settings: the offsets
    /// and heights a person typed are in the document's length unit, not imperial.
    /// </summary>
    internal static class WallActions
    {
        /// <summary>
        /// Category filter shared by every action registered below, so they all apply to walls
        /// only.
        /// </summary>
        private static readonly BuiltInCategory[] Walls =
        {
            BuiltInCategory.OST_Walls,
        };

        /// <summary>
        /// Log prefix built from the id value returned by RcValue, then the element name; an
        /// element with id 123 and name X gives "123 X".
        /// </summary>
        private static string Label(Element e) => e.Id.RcValue().ToString() + " " + e.Name;

        /// <summary>
        /// The type list, the level lists and the unit label are built from doc when this runs, so
        /// the choices reflect the document at registration time.
        /// </summary>
        public static void Register(HubActionCatalog c, Document doc)
        {
            // The unit label is placed in the offset action's description and input captions, so
            // the numbers typed match the conversion done in its Run.
            var unit = RevitCompat.LengthUnitLabel(doc);

            c.Add(new HubAction
            {
                Key = "wall.type", Group = "Walls", Icon = "▣", Title = "Change wall type",
                Categories = Walls, Description = "Swap the target walls to another wall type.",
                Inputs = { new HubChoiceInput("type", "New type", HubChoice.Types<WallType>(doc), 0, true) },
                Run = ctx =>
                {
                    var typeId = ctx.RequireId("type", "wall type");
                    var name = ctx.Choice("type").Label;
                    // The same and skipped counters only feed the Skip suffixes of the summary.
                    int done = 0, same = 0, skipped = 0;
                    foreach (var e in ctx.Targets)
                    {
                        // Targets that are not Wall instances are counted under "type not valid"
                        // alongside walls that reject the type.
                        if (e is not Wall wall) { skipped++; continue; }
                        // Checked before IsValidType so that walls already of the chosen type are
                        // reported as "already that type" instead of being changed again.
                        if (wall.GetTypeId() == typeId) { same++; continue; }
                        // A type the wall cannot take is skipped here rather than passed to
                        // ChangeTypeId.
                        if (!wall.IsValidType(typeId)) { skipped++; continue; }
                        // The old name is read before the change; if WallType is null the
                        // concatenation in the log simply leaves the name empty.
                        var old = wall.WallType?.Name;
                        wall.ChangeTypeId(typeId);
                        ctx.Log(Label(wall), "Type: " + old + " → " + name);
                        done++;
                    }
                    // With 3 changed, 1 already that type and 0 invalid, the summary gets ", 1
                    // skipped (already that type)" and nothing for the zero count.
                    return "Changed type of " + HubRunContext.N(done, "wall")
                        + Skip(same, "already that type") + Skip(skipped, "type not valid");
                },
            });

            c.Add(new HubAction
            {
                Key = "wall.offsets", Group = "Walls", Icon = "▬", Title = "Set top/base offsets",
                Categories = Walls,
                Description = "Set the top offset and/or base offset of the target walls (" + unit + ").",
                Inputs =
                {
                    new HubChoiceInput("which", "Apply to", HubChoice.Of(new[] { "Top and base", "Top only", "Base only" }), 0, true),
                    new HubNumberInput("top", "Top offset (" + unit + ")", 0, double.MinValue, double.MaxValue),
                    new HubNumberInput("base", "Base offset (" + unit + ")", 0, double.MinValue, double.MaxValue),
                },
                Run = ctx =>
                {
                    var which = ctx.ChoiceText("which");
                    // "Top and base" sets both flags, "Top only" clears bas, and "Base only"
                    // clears top; any other text leaves both set.
                    bool top = which != "Base only";
                    bool bas = which != "Top only";
                    // User gave lengths in the document's units. Revit stores feet.
                    double topFt = RevitCompat.LengthToInternal(ctx.Doc, ctx.Number("top"));
                    // Both values are converted even when only one side is applied; the unused one
                    // is never written.
                    double baseFt = RevitCompat.LengthToInternal(ctx.Doc, ctx.Number("base"));
                    // ro counts walls where nothing was set but at least one requested parameter
                    // was missing or read-only.
                    int done = 0, ro = 0;
                    foreach (var e in ctx.Targets)
                    {
                        var changed = new List<string>();
                        // A wall whose top is set while its base is locked counts as done, not
                        // read-only; touched takes precedence over locked at the end.
                        bool touched = false, locked = false;
                        if (top)
                        {
                            var p = e.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET);
                            if (p != null && !p.IsReadOnly)
                            {
                                // A false return from Set marks neither flag, so a wall where
                                // every requested Set returns false is counted in neither total.
                                if (p.Set(topFt)) { touched = true; changed.Add("Top offset: " + RevitCompat.FormatLength(ctx.Doc, topFt)); }
                            }
                            else locked = true;
                        }
                        if (bas)
                        {
                            var p = e.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                            if (p != null && !p.IsReadOnly)
                            {
                                if (p.Set(baseFt)) { touched = true; changed.Add("Base offset: " + RevitCompat.FormatLength(ctx.Doc, baseFt)); }
                            }
                            else locked = true;
                        }
                        // One log line per wall lists every offset that was set, for example "Top
                        // offset: …, Base offset: …".
                        if (touched) { done++; ctx.Log(Label(e), string.Join(", ", changed)); }
                        else if (locked) ro++;
                    }
                    return "Set offsets on " + HubRunContext.N(done, "wall")
                        + Skip(ro, "offset read-only, e.g. unconnected top or in-place wall");
                },
            });

            // Passes the parameter that holds the top level, so SetLevel writes the chosen level
            // id there.
            c.Add(new HubAction
            {
                Key = "wall.top", Group = "Walls", Icon = "⤒", Title = "Set top constraint to level",
                Categories = Walls, Description = "Attach the top of the target walls to a level (Top Constraint).",
                Inputs = { new HubChoiceInput("level", "Top level", HubChoice.Levels(doc), 0, true) },
                Run = ctx => SetLevel(ctx, BuiltInParameter.WALL_HEIGHT_TYPE, "Top constraint"),
            });

            // Same flow as the top action, but it writes the base constraint parameter.
            c.Add(new HubAction
            {
                Key = "wall.base", Group = "Walls", Icon = "⤓", Title = "Set base constraint to level",
                Categories = Walls, Description = "Move the base of the target walls to a level (Base Constraint).",
                Inputs = { new HubChoiceInput("level", "Base level", HubChoice.Levels(doc), 0, true) },
                Run = ctx => SetLevel(ctx, BuiltInParameter.WALL_BASE_CONSTRAINT, "Base constraint"),
            });

            c.Add(new HubAction
            {
                Key = "wall.locline", Group = "Walls", Icon = "┆", Title = "Set location line",
                Categories = Walls, Description = "Change the wall Location Line. The wall stays where it is; only the reference changes.",
                Inputs = { new HubChoiceInput("line", "Location line", LocationLines(), 0, true) },
                Run = ctx =>
                {
                    var line = ctx.Choice("line");
                    // The choice is checked for null here before its Value is cast.
                    if (line == null) throw new HubActionException("Choose a location line");
                    // The value is the integer form of a WallLocationLine member stored by
                    // LocationLines, so it compares directly with the parameter's integer.
                    var value = (int)line.Value;
                    int done = 0, same = 0, ro = 0;
                    foreach (var e in ctx.Targets)
                    {
                        var p = e.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
                        // A missing or read-only parameter is counted as not editable.
                        if (p == null || p.IsReadOnly) { ro++; continue; }
                        // Walls already using this location line are left untouched and counted as
                        // already set.
                        if (p.AsInteger() == value) { same++; continue; }
                        if (p.Set(value)) { done++; ctx.Log(Label(e), "Location line: " + line.Label); }
                        else ro++;
                    }
                    return "Set location line on " + HubRunContext.N(done, "wall")
                        + Skip(same, "already set") + Skip(ro, "not editable");
                },
            });

            c.Add(new HubAction
            {
                Key = "wall.flip", Group = "Walls", Icon = "⟲", Title = "Flip orientation",
                Categories = Walls, Description = "Flip the exterior/interior side of the target walls.",
                Run = ctx =>
                {
                    // other counts both non-wall targets and walls whose Flip threw.
                    int done = 0, pinned = 0, other = 0;
                    foreach (var e in ctx.Targets)
                    {
                        if (e is not Wall wall) { other++; continue; }
                        // Pinned walls are counted and skipped before any flip is tried.
                        if (wall.Pinned) { pinned++; continue; }
                        // Any exception from Flip is swallowed so that one wall cannot stop the
                        // loop; done and the log line are reached only after Flip returns.
                        try { wall.Flip(); done++; ctx.Log(Label(wall), "flipped"); }
                        catch { other++; } // stacked/basement etc. cannot be flipped
                    }
                    return "Flipped " + HubRunContext.N(done, "wall") + Skip(pinned, "pinned")
                        + Skip(other, "cannot flip");
                },
            });

            c.Add(new HubAction
            {
                Key = "wall.join", Group = "Walls", Icon = "⟁", Title = "Join walls",
                Categories = Walls, Description = "Join geometry between every pair of target walls that touch or overlap.",
                Run = ctx =>
                {
                    // OfType drops non-wall targets silently, so the two-wall minimum applies to
                    // walls alone.
                    var walls = ctx.Targets.OfType<Wall>().ToList();
                    if (walls.Count < 2) throw new HubActionException("Pick at least 2 walls");
                    int joined = 0, already = 0, failed = 0;
                    // Holds the ids already logged, so a wall joined to several partners gets one
                    // log line; walls A, B and C that all touch give 3 joined pairs but 3 log
                    // lines, not 6.
                    var touched = new HashSet<ElementId>();
                    // Visits each unordered pair once; 10 walls give 45 pair checks.
                    for (int i = 0; i < walls.Count; i++)
                        for (int j = i + 1; j < walls.Count; j++)
                        {
                            var a = walls[i]; var b = walls[j];
                            // The bounding-box test skips far-apart pairs before the join queries
                            // are called.
                            if (!BoxesTouch(a, b)) continue;
                            if (JoinGeometryUtils.AreElementsJoined(ctx.Doc, a, b)) { already++; continue; }
                            try
                            {
                                JoinGeometryUtils.JoinGeometry(ctx.Doc, a, b);
                                joined++;
                                if (touched.Add(a.Id)) ctx.Log(Label(a), "joined");
                                if (touched.Add(b.Id)) ctx.Log(Label(b), "joined");
                            }
                            catch { failed++; }
                        }
                    // The counts are pairs, not walls, so N is given "wall pair".
                    return "Joined " + HubRunContext.N(joined, "wall pair")
                        + Skip(already, "already joined") + Skip(failed, "could not join");
                },
            });

            c.Add(new HubAction
            {
                Key = "wall.unjoin", Group = "Walls", Icon = "⟂", Title = "Unjoin walls",
                Categories = Walls, Description = "Remove geometry joins between pairs of target walls.",
                Run = ctx =>
                {
                    var walls = ctx.Targets.OfType<Wall>().ToList();
                    if (walls.Count < 2) throw new HubActionException("Pick at least 2 walls");
                    int done = 0, failed = 0;
                    var touched = new HashSet<ElementId>();
                    for (int i = 0; i < walls.Count; i++)
                        for (int j = i + 1; j < walls.Count; j++)
                        {
                            var a = walls[i]; var b = walls[j];
                            // There is no box test here: every pair is asked whether it is joined,
                            // and only joined pairs are unjoined.
                            if (!JoinGeometryUtils.AreElementsJoined(ctx.Doc, a, b)) continue;
                            try
                            {
                                JoinGeometryUtils.UnjoinGeometry(ctx.Doc, a, b);
                                done++;
                                if (touched.Add(a.Id)) ctx.Log(Label(a), "unjoined");
                                if (touched.Add(b.Id)) ctx.Log(Label(b), "unjoined");
                            }
                            catch { failed++; }
                        }
                    // When no pair was joined, the summary says so and reports the wall count
                    // instead of zero pairs.
                    if (done == 0 && failed == 0) return "No joined pairs among " + HubRunContext.N(walls.Count, "wall");
                    return "Unjoined " + HubRunContext.N(done, "wall pair") + Skip(failed, "could not unjoin");
                },
            });

            // The whole run context is handed to FloorActions.SwitchJoinOrder, which builds the
            // summary.
            c.Add(new HubAction
            {
                Key = "wall.joinorder", Group = "Walls", Icon = "⇌", Title = "Switch join order",
                Categories = Walls, Description = "Reverse the cut priority between each target wall and the elements it is joined to.",
                Run = ctx => FloorActions.SwitchJoinOrder(ctx),
            });

            // Marked ReadOnly; its Run only reads parameters and returns totals.
            c.Add(new HubAction
            {
                Key = "wall.totals", Group = "Walls", Icon = "Σ", Title = "Total wall area & length",
                ReadOnly = true,
                Categories = Walls, Description = "Sum the computed area and the length of the target walls.",
                Run = ctx =>
                {
                    double area = 0, length = 0;
                    int n = 0;
                    foreach (var e in ctx.Targets)
                    {
                        // Values are in internal units and are summed raw; they are formatted
                        // once, at the end.
                        var a = e.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
                        var l = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                        if (a != null && a.HasValue) area += a.AsDouble();
                        if (l != null && l.HasValue) length += l.AsDouble();
                        // n counts every target, including those without one of the two
                        // parameters, so it may exceed the number of values summed.
                        n++;
                    }
                    return HubRunContext.N(n, "wall") + ": area " + RevitCompat.FormatArea(ctx.Doc, area)
                        + ", length " + RevitCompat.FormatLength(ctx.Doc, length);
                },
            });
        }

        /// <summary>Sets a level constraint parameter; a level the wall does not accept is counted as skipped.</summary>
        private static string SetLevel(HubRunContext ctx, BuiltInParameter bip, string what)
        {
            // Shared by the top and base actions; both read the input key "level".
            var id = ctx.RequireId("level", "level");
            var name = ctx.Choice("level").Label;
            int done = 0, same = 0, ro = 0;
            foreach (var e in ctx.Targets)
            {
                var p = e.get_Parameter(bip);
                // A missing or read-only parameter is counted as not accepted, the same as a
                // rejected level.
                if (p == null || p.IsReadOnly) { ro++; continue; }
                // Comparing element ids avoids writing a level the wall already has.
                if (p.AsElementId() == id) { same++; continue; }
                // Set may return false or throw for a level the wall will not take; both outcomes
                // increment ro.
                try
                {
                    if (p.Set(id)) { done++; ctx.Log(Label(e), what + ": " + name); }
                    else ro++;
                }
                catch { ro++; }
            }
            // what is lower-cased for the sentence, so "Top constraint" becomes "set top
            // constraint on …".
            return "Set " + what.ToLowerInvariant() + " on " + HubRunContext.N(done, "wall")
                + Skip(same, "already " + name) + Skip(ro, "not accepted, e.g. level below base");
        }

        /// <summary>
        /// Maps display labels to the WallLocationLine members as ints; the location-line action
        /// casts Value back to int to compare and set the parameter.
        /// </summary>
        private static List<HubChoice> LocationLines() => new List<HubChoice>
        {
            new HubChoice("Wall Centerline",     (int)WallLocationLine.WallCenterline),
            new HubChoice("Core Centerline",     (int)WallLocationLine.CoreCenterline),
            new HubChoice("Finish Face: Exterior", (int)WallLocationLine.FinishFaceExterior),
            new HubChoice("Finish Face: Interior", (int)WallLocationLine.FinishFaceInterior),
            new HubChoice("Core Face: Exterior", (int)WallLocationLine.CoreExterior),
            new HubChoice("Core Face: Interior", (int)WallLocationLine.CoreInterior),
        };

        /// <summary>Cheap broad-phase before the real join test.</summary>
        private static bool BoxesTouch(Element a, Element b)
        {
            // Passing null asks for the model-space box rather than a box in a particular view.
            var ba = a.get_BoundingBox(null);
            var bb = b.get_BoundingBox(null);
            // When either box is missing, the pair is kept, and AreElementsJoined and JoinGeometry
            // decide for it.
            if (ba == null || bb == null) return true;
            // At 0.01 feet, this is about 3 mm of slack, so walls whose ends meet exactly still
            // count as touching.
            const double tol = 0.01; // internal feet, a hair of slack for touching ends
            // Intervals overlap on all three axes; if a's Max.X is 10 and b's Min.X is 10.005, the
            // test 10.005 <= 10.01 passes.
            return ba.Min.X <= bb.Max.X + tol && bb.Min.X <= ba.Max.X + tol
                && ba.Min.Y <= bb.Max.Y + tol && bb.Min.Y <= ba.Max.Y + tol
                && ba.Min.Z <= bb.Max.Z + tol && bb.Min.Z <= ba.Max.Z + tol;
        }

        /// <summary>
        /// Zero or negative counts add nothing; Skip(2, "pinned") gives ", 2 skipped (pinned)".
        /// </summary>
        internal static string Skip(int n, string why) => n <= 0 ? "" : ", " + n + " skipped (" + why + ")";
    }
}
