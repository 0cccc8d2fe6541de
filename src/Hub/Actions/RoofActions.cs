/*
 * Registers the roof actions in the hub catalog. Each action has a Preview that describes the
 * change and a Run that applies it. Both usually call the same private planning method, so the
 * preview and the run skip the same roofs and report the same counts. The planners only read the
 * targets and return tuples of element, new values and a log description; Run then writes those
 * values inside its own try block per element, so one failing roof is recorded and the loop
 * continues. Read-only reports set ReadOnly and have only a Run.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions;

/// <summary>Roofs: type swap, base level/offset fixes, slope report, per-edge overhang, type by slope,
/// rafter cut and fascia depth, ridge height, plus the slab-family area/level/wall checks scoped to roofs.</summary>
internal static class RoofActions
{
    /// <summary>
    /// Group name shared by every action registered below, so they appear together in the hub.
    /// </summary>
    private const string G = "Roofs";
    /// <summary>
    /// Display label used in every log line and report row.
    /// </summary>
    private static string L(Element e) => HubCompat.Label(e);

    /// <summary>
    /// Category filter handed to each action; only roof elements become targets.
    /// </summary>
    private static readonly BuiltInCategory[] Roofs = { BuiltInCategory.OST_Roofs };
    private const BuiltInParameter BaseBip = BuiltInParameter.ROOF_BASE_LEVEL_PARAM;
    private const BuiltInParameter OffBip = BuiltInParameter.ROOF_LEVEL_OFFSET_PARAM;
    /// <summary>
    /// Rafter cut codes, offered as choice values and compared against the integer of the rafter
    /// cut parameter. PlumbCut is also the cut under which fascia depth is not written.
    /// </summary>
    private const int PlumbCut = 33615;
    private const int TwoCutPlumb = 33616;
    private const int TwoCutSquare = 33617;
    /// <summary>
    /// Formats a "skipped" suffix for n elements with the given reason, appended to every summary.
    /// </summary>
    private static string Sk(int n, string why) => HubCompat.Skipped(n, why);
    /// <summary>
    /// One decimal at most and invariant culture, so 30 prints as "30°" and 12.34 as "12.3°" on any
    /// locale.
    /// </summary>
    private static string Deg(double d) => d.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "°";

    public static void Register(HubActionCatalog c, Document doc)
    {
        // The unit label is read once at registration and baked into the descriptions and input
        // captions.
        string u = RevitCompat.LengthUnitLabel(doc);

        c.Add(new HubAction
        {
            Key = "roof.type", Group = G, Icon = "▦", Title = "Change roof type", Categories = Roofs,
            Description = "Swap the target roofs to another roof type.",
            Inputs = { new HubChoiceInput("type", "New type",
                HubChoice.Types(doc, BuiltInCategory.OST_Roofs), 0, true) },
            Preview = ctx =>
            {
                ElementId tid = ctx.RequireId("type", "type");
                // Roofs that already have the chosen type are counted here and left out of the
                // change count.
                int same = ctx.Targets.Count(e => e.GetTypeId() == tid);
                return $"Changes {HubRunContext.N(ctx.Targets.Count - same, "roof")} to {ctx.Choice("type").Label}{Sk(same, "already that type")}";
            },
            Run = ctx =>
            {
                ElementId tid = ctx.RequireId("type", "type");
                string name = ctx.Choice("type").Label;
                int ok = 0, same = 0, bad = 0; var errs = new List<string>();
                foreach (Element e in ctx.Targets)
                {
                    try
                    {
                        // Same-type roofs are skipped before any write, so they are never logged
                        // as changes.
                        if (e.GetTypeId() == tid) { same++; continue; }
                        // IsValidType rejects a type that this roof kind cannot take; such roofs
                        // are counted rather than failed.
                        if (!e.IsValidType(tid)) { bad++; continue; }
                        // The old type name must be read before ChangeTypeId, or the log would
                        // show the new name twice.
                        string from = SlabShared.TypeName(ctx.Doc, e);
                        e.ChangeTypeId(tid);
                        ok++;
                        ctx.Log(L(e), "type " + from + " → " + name);
                    }
                    catch (System.Exception ex) { HubCompat.Fail(errs, e, ex); }
                }
                return $"Changed {HubRunContext.N(ok, "roof")} to {name}{Sk(same, "already that type")}{Sk(bad, "type not valid for element")}{HubCompat.Failures(errs)}";
            },
        });

        var levelChoices = HubChoice.Levels(doc);
        // A null-valued "Keep" entry at index 0 makes ChoiceId return null, which BasePlan reads
        // as "leave the level".
        levelChoices.Insert(0, new HubChoice("Keep", null));
        c.Add(new HubAction
        {
            Key = "roof.baselevel", Group = G, Icon = "↕", Title = "Set base level / offset", Categories = Roofs,
            Description = "Base level and Base Offset From Level (" + u + ") of the target roofs. " +
                "'Keep' leaves the level; tick 'keep elevation' to recompute the offset so the roof " +
                "does not move when its level changes.",
            Inputs =
            {
                new HubChoiceInput("level", "Base level", levelChoices),
                new HubNumberInput("off", "Base offset (" + u + ")", 0, double.MinValue, double.MaxValue),
                new HubCheckInput("keepelev", "Keep elevation (offset follows the level change)", false),
            },
            Preview = ctx =>
            {
                // The planner runs again in Run rather than being cached, so the run reflects the
                // model as it is at execution time.
                var plan = BasePlan(ctx, out int same, out int ro);
                return $"Updates {HubRunContext.N(plan.Count, "roof")}{Sk(same, "already set")}{Sk(ro, "not editable, e.g. in-place")}\n" +
                    HubCompat.Lines(plan.Select(x => L(x.e) + " · " + x.desc));
            },
            Run = ctx =>
            {
                var plan = BasePlan(ctx, out int same, out int ro);
                int ok = 0; var errs = new List<string>();
                foreach (var (e, level, off, desc) in plan)
                {
                    try
                    {
                        // The level is written before the offset, because the planned offset is
                        // relative to the new level when keep-elevation is on.
                        if (level != null)
                        {
                            Parameter pb = e.get_Parameter(BaseBip);
                            // If the level write fails, the offset write is skipped too, so the
                            // roof is not left with a new offset on its old level.
                            if (pb == null || pb.IsReadOnly || !pb.Set(level.Id)) { HubCompat.Fail(errs, e, "level refused"); continue; }
                        }
                        Parameter po = e.get_Parameter(OffBip);
                        // The offset is written only when it differs by more than 1e-9, which
                        // avoids needless writes for roofs whose level alone changed.
                        if (po != null && !po.IsReadOnly && System.Math.Abs(po.AsDouble() - off) > 1e-9 && !po.Set(off))
                        { HubCompat.Fail(errs, e, "offset refused"); continue; }
                        ok++;
                        ctx.Log(L(e), desc);
                    }
                    catch (System.Exception ex) { HubCompat.Fail(errs, e, ex); }
                }
                return $"Updated {HubRunContext.N(ok, "roof")}{Sk(same, "already set")}{Sk(ro, "not editable, e.g. in-place")}{HubCompat.Failures(errs)}";
            },
        });

        c.Add(new HubAction
        {
            Key = "roof.slopereport", Group = G, Icon = "◿", Title = "Slope report", ReadOnly = true, Categories = Roofs,
            Description = "Per roof: the distinct slopes of its top faces (degrees and %), the Slope parameter " +
                "when set, and flat roofs. Roofs below the minimum slope are checked in the grid.",
            Inputs = { new HubNumberInput("min", "Flag roofs flatter than (degrees, 0 = off)", 0, 0, 90) },
            Run = ctx =>
            {
                // The minimum is in degrees, not display units; 0 turns flagging off.
                double minDeg = ctx.Number("min");
                var flagged = new List<ElementId>();
                var lines = new List<string>();
                int flat = 0;
                foreach (Element e in ctx.Targets)
                {
                    List<double> slopes = FaceSlopes(e);
                    // FaceSlopes returns slopes sorted descending, so Max equals the first entry;
                    // a roof with no qualifying faces counts as 0°.
                    double maxDeg = slopes.Count > 0 ? slopes.Max() : 0;
                    // Roofs under 0.05° count as flat in the summary.
                    if (maxDeg < 0.05) flat++;
                    // For example, with min 5, a roof whose steepest face is 3° is flagged, while
                    // one with faces of 3° and 30° is not.
                    if (minDeg > 0 && maxDeg < minDeg) flagged.Add(e.Id);
                    Parameter ps = e.get_Parameter(BuiltInParameter.ROOF_SLOPE);
                    string param = ps != null && ps.HasValue ? " · Slope " + ps.AsValueString() : "";
                    // Up to four slopes are listed, with the percent grade tan(deg)·100 (30° gives
                    // 57.7 %), then "+n" for the rest.
                    string shape = slopes.Count == 0 ? "flat" :
                        string.Join(", ", slopes.Take(4).Select(d => Deg(d) + " (" +
                            (System.Math.Tan(d * System.Math.PI / 180) * 100).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " %)")) +
                        (slopes.Count > 4 ? " +" + (slopes.Count - 4) : "");
                    lines.Add(L(e) + " · " + SlabShared.LevelName(ctx.Doc, e) + " · " + shape + param);
                }
                // Flagged roofs are ticked in the hub grid, not selected in Revit.
                if (flagged.Count > 0) ctx.CheckRows(flagged);
                return $"{HubRunContext.N(ctx.Targets.Count, "roof")}{Sk(flat, "flat")}" +
                    (flagged.Count > 0 ? $", {flagged.Count} under {Deg(minDeg)} checked in the grid" : "") + "\n" +
                    HubCompat.Lines(lines, 10);
            },
        });

        c.Add(new HubAction
        {
            Key = "roof.overhang", Group = G, Icon = "⟷", Title = "Overhang report / set", Categories = Roofs,
            Description = "Footprint roofs: the overhang of every sketch edge (" + u + "). Leave 'Set to' at -1 to " +
                "only report; enter a value to write that overhang on every edge whose current overhang differs. " +
                "Extrusion and in-place roofs are skipped.",
            Inputs = { new HubNumberInput("set", "Set to (" + u + ", -1 = report only)", -1, double.MinValue, double.MaxValue) },
            Preview = ctx => OverhangText(ctx, true),
            Run = ctx => OverhangText(ctx, false),
        });

        c.Add(new HubAction
        {
            Key = "roof.typebyslope", Group = G, Icon = "▦", Title = "Roof type by slope range", Categories = Roofs,
            Description = "Swap each roof to the type the table gives for its steepest slope. Lines: " +
                "min-max degrees = roof type name (0-1 = Warm flat roof, 1-15 = Standing seam, 15-90 = Tile).",
            Inputs = { new HubTextInput("table", "Slope range (°) = roof type", "0-1 = \n1-15 = \n15-90 = ", true) },
            Preview = ctx =>
            {
                // The table is parsed and the types are looked up inside the planner, so a bad
                // table throws in both Preview and Run.
                var plan = TypeBySlopePlan(ctx, out int noRule, out int noType, out int same);
                return $"Changes {HubRunContext.N(plan.Count, "roof")}{Sk(same, "already right")}{Sk(noRule, "slope not in table")}{Sk(noType, "type not found")}\n" +
                    HubCompat.Lines(plan.Select(x => L(x.e) + " · " + Deg(x.deg) + " · " + SlabShared.TypeName(ctx.Doc, x.e) + " → " + x.t.Name));
            },
            Run = ctx =>
            {
                var plan = TypeBySlopePlan(ctx, out int noRule, out int noType, out int same);
                int ok = 0; var errs = new List<string>();
                foreach (var (e, t, deg) in plan)
                {
                    try
                    {
                        // Validity is rechecked at run time; the planner does not test it.
                        if (!e.IsValidType(t.Id)) { HubCompat.Fail(errs, e, "type not valid"); continue; }
                        string from = SlabShared.TypeName(ctx.Doc, e);
                        e.ChangeTypeId(t.Id);
                        ok++;
                        ctx.Log(L(e), "type " + from + " → " + t.Name + " (" + Deg(deg) + ")");
                    }
                    catch (System.Exception ex) { HubCompat.Fail(errs, e, ex); }
                }
                return $"Changed {HubRunContext.N(ok, "roof")}{Sk(same, "already right")}{Sk(noRule, "slope not in table")}{Sk(noType, "type not found")}{HubCompat.Failures(errs)}";
            },
        });

        c.Add(new HubAction
        {
            Key = "roof.rafterfascia", Group = G, Icon = "⚙", Title = "Set rafter cut / fascia depth", Categories = Roofs,
            Description = "Rafter Cut (Plumb, Two cut plumb, Two cut square) and Fascia Depth (" + u + ") of the target roofs. " +
                "'Keep' leaves the cut; fascia depth is written for two-cut roofs only (Revit ignores it on a plumb cut).",
            Inputs =
            {
                new HubChoiceInput("cut", "Rafter cut", new List<HubChoice>
                {
                    new HubChoice("Keep", null),
                    new HubChoice("Plumb cut", PlumbCut),
                    new HubChoice("Two cut - plumb", TwoCutPlumb),
                    new HubChoice("Two cut - square", TwoCutSquare),
                }),
                new HubNumberInput("depth", "Fascia depth (" + u + ")", 0, 0, 1e9),
            },
            Preview = ctx =>
            {
                var plan = RafterPlan(ctx, out int same, out int ro);
                return $"Updates {HubRunContext.N(plan.Count, "roof")}{Sk(same, "already set")}{Sk(ro, "not editable")}\n" +
                    HubCompat.Lines(plan.Select(x => L(x.e) + " · " + x.desc));
            },
            Run = ctx =>
            {
                var plan = RafterPlan(ctx, out int same, out int ro);
                int ok = 0; var errs = new List<string>();
                foreach (var (e, cut, depth, desc) in plan)
                {
                    try
                    {
                        Parameter pc = e.get_Parameter(BuiltInParameter.ROOF_RAFTER_CUT);
                        Parameter pd = e.get_Parameter(BuiltInParameter.ROOF_FASCIA_DEPTH);
                        if (cut.HasValue && pc != null && !pc.IsReadOnly && pc.AsInteger() != cut.Value && !pc.Set(cut.Value))
                        { HubCompat.Fail(errs, e, "cut refused"); continue; }
                        // This reads the cut after the possible write above, so a roof just
                        // switched to a two-cut gets its depth, and one switched to plumb does
                        // not. A missing cut parameter is treated as plumb.
                        if ((pc?.AsInteger() ?? PlumbCut) != PlumbCut
                            && pd != null && !pd.IsReadOnly && System.Math.Abs(pd.AsDouble() - depth) > 1e-9 && !pd.Set(depth))
                        { HubCompat.Fail(errs, e, "depth refused"); continue; }
                        ok++;
                        ctx.Log(L(e), desc);
                    }
                    catch (System.Exception ex) { HubCompat.Fail(errs, e, ex); }
                }
                return $"Updated {HubRunContext.N(ok, "roof")}{Sk(same, "already set")}{Sk(ro, "not editable")}{HubCompat.Failures(errs)}";
            },
        });

        c.Add(new HubAction
        {
            Key = "roof.areabytype", Group = G, Icon = "Σ", Title = "Area & volume report", ReadOnly = true, Categories = Roofs,
            Description = "Count, area and volume of the target roofs per type and per base level, plus the thickness of each type.",
            Run = ctx =>
            {
                // Keys ignore case, so type or level names differing only in case are merged.
                var byType = new Dictionary<string, (int n, double area, double vol, double thick)>(System.StringComparer.OrdinalIgnoreCase);
                var byLevel = new Dictionary<string, (int n, double area, double vol, int z)>(System.StringComparer.OrdinalIgnoreCase);
                foreach (Element e in ctx.Targets)
                {
                    ElementType t = ctx.Doc.GetElement(e.GetTypeId()) as ElementType;
                    double thick = 0;
                    // Any exception reading thickness is swallowed and the thickness becomes 0.
                    try { thick = e.get_Parameter(BuiltInParameter.ROOF_ATTR_THICKNESS_PARAM)?.AsDouble() ?? 0; } catch { }
                    double area = SlabShared.Area(e), vol = SlabShared.Volume(e);
                    string tn = t?.Name ?? "?", lv = SlabShared.LevelName(ctx.Doc, e);
                    // Count, area and volume are summed per type; the thickness kept is the one
                    // read from the last roof of that type.
                    byType[tn] = byType.TryGetValue(tn, out var x) ? (x.n + 1, x.area + area, x.vol + vol, thick) : (1, area, vol, thick);
                    byLevel[lv] = byLevel.TryGetValue(lv, out var y) ? (y.n + 1, y.area + area, y.vol + vol, 0) : (1, area, vol, 0);
                }
                // Totals are summed over the type buckets, which together cover every target.
                // Types are listed largest area first and levels alphabetically, eight of each at
                // most.
                return HubRunContext.N(ctx.Targets.Count, "roof") + " · " + RevitCompat.FormatArea(ctx.Doc, byType.Values.Sum(x => x.area)) + " · " + SlabShared.M3(byType.Values.Sum(x => x.vol)) +
                    "\nTypes: " + string.Join("; ", byType.OrderByDescending(k => k.Value.area).Take(8).Select(k => k.Key + " (" + ctx.Len(k.Value.thick) + ") ×" + k.Value.n + " " + RevitCompat.FormatArea(ctx.Doc, k.Value.area) + " " + SlabShared.M3(k.Value.vol))) +
                    "\nLevels: " + string.Join("; ", byLevel.OrderBy(k => k.Key, System.StringComparer.OrdinalIgnoreCase).Take(8).Select(k => k.Key + " ×" + k.Value.n + " " + RevitCompat.FormatArea(ctx.Doc, k.Value.area) + " " + SlabShared.M3(k.Value.vol)));
            },
        });

        c.Add(new HubAction
        {
            Key = "roof.levelfix", Group = G, Icon = "≡", Title = "Fix base level to match elevation", Categories = Roofs,
            Description = "Roofs whose base level is not the level nearest to the elevation they sit at " +
                "(level + base offset) are re-assigned to that nearest level; the offset is recomputed so " +
                "nothing moves.",
            Preview = ctx => SlabShared.LevelFixPreview(ctx, "roof", BaseBip, OffBip),
            Run = ctx => SlabShared.LevelFixRun(ctx, "roof", BaseBip, OffBip),
        });

        c.Add(new HubAction
        {
            Key = "roof.wallsbelow", Group = G, Icon = "⚠", Title = "Unattached walls under roofs", ReadOnly = true, Categories = Roofs,
            Description = "Walls inside each roof's footprint whose top is not attached and ends within the gap below the " +
                "roof (or pokes through it). Lists them per roof and selects them in Revit so you can Attach Top.",
            Inputs = { new HubNumberInput("gap", "Search below the roof (" + u + ")",
                System.Math.Round(RevitCompat.LengthToDisplay(doc, 3.0), 0), 0, 1e9) },
            Run = ctx =>
            {
                // Length reads the input in display units and returns internal units, which are
                // comparable with bounding-box Z values.
                double gap = ctx.Length("gap");
                var found = new Dictionary<ElementId, Wall>();
                var lines = new List<string>();
                int already = 0;
                foreach (Element roof in ctx.Targets)
                {
                    BoundingBoxXYZ rb = null;
                    try { rb = roof.get_BoundingBox(null); } catch { }
                    // Roofs without a bounding box are skipped silently.
                    if (rb == null) continue;
                    // The underside face is used for the plan-view containment test; if none is
                    // found, the bounding-box test alone decides.
                    Face surface = SlabShared.HorizontalFace(roof, top: false);
                    // The probe is the roof box stretched down by the gap. A gap of 3 under a roof
                    // whose box starts at Z 20 searches down to Z 17.
                    var probe = new Outline(new XYZ(rb.Min.X, rb.Min.Y, rb.Min.Z - gap), rb.Max);
                    int inThis = 0;
                    foreach (Wall w in new FilteredElementCollector(ctx.Doc).OfClass(typeof(Wall))
                                 .WherePasses(new BoundingBoxIntersectsFilter(probe)).Cast<Wall>())
                    {
                        try
                        {
                            // An attachment status of 1 counts as already attached; the count goes
                            // up once per roof whose probe reaches the wall.
                            if (w.get_Parameter(BuiltInParameter.WALL_ATTR_ROOF_EXT_ROOF_STATUS)?.AsInteger() == 1) { already++; continue; }
                            BoundingBoxXYZ wb = w.get_BoundingBox(null);
                            if (wb == null) continue;
                            // The test point is the centre of the wall box in plan, taken at its
                            // top.
                            var mid = new XYZ((wb.Min.X + wb.Max.X) / 2, (wb.Min.Y + wb.Max.Y) / 2, wb.Max.Z);
                            if (surface != null && !SlabShared.ContainsXY(surface, mid)) continue; // not under this roof
                            if (wb.Max.Z < rb.Min.Z - gap) continue;                               // ends below the search window
                            // The dictionary makes a wall under several roofs appear once, listed
                            // under the first roof that finds it.
                            if (found.ContainsKey(w.Id)) continue;
                            found[w.Id] = w;
                            inThis++;
                            // A wall whose box top is above the roof box top is marked as going
                            // through the roof.
                            lines.Add(L(w) + " under " + L(roof) + " · top " + ctx.Len(wb.Max.Z) + (wb.Max.Z > rb.Max.Z ? " (through the roof)" : ""));
                        }
                        catch { }
                    }
                }
                // Selection failures are ignored; the report is still returned.
                if (found.Count > 0) try { ctx.UiDoc.Selection.SetElementIds(found.Keys.ToList()); } catch { }
                return $"{HubRunContext.N(found.Count, "unattached wall")} under {HubRunContext.N(ctx.Targets.Count, "roof")}" +
                    (found.Count > 0 ? " (selected in Revit)" : "") + Sk(already, "already attached") + "\n" + HubCompat.Lines(lines, 10);
            },
        });

        c.Add(new HubAction
        {
            Key = "roof.ridgeheight", Group = G, Icon = "⇥", Title = "Ridge elevation into parameter", Categories = Roofs,
            Description = "Write the highest point of each roof (project elevation) into a length or text parameter, " +
                "plus optionally the lowest (eaves) point into a second one.",
            Inputs = { new HubParamInput("ridge", "Ridge parameter", "Ridge Elevation", true), new HubParamInput("eaves", "Eaves parameter (optional)", required: false), },
            Preview = ctx =>
            {
                var plan = RidgePlan(ctx, out int same, out int missing, out int noGeo);
                return $"Writes {HubRunContext.N(plan.Count, "roof")}{Sk(same, "already right")}{Sk(missing, "no such parameter")}{Sk(noGeo, "no geometry")}\n" +
                    HubCompat.Lines(plan.Select(x => L(x.e) + " · ridge " + ctx.Len(x.ridgeZ) + (x.eavesParam != null ? " · eaves " + ctx.Len(x.eavesZ) : "")));
            },
            Run = ctx =>
            {
                var plan = RidgePlan(ctx, out int same, out int missing, out int noGeo);
                int ok = 0; var errs = new List<string>();
                foreach (var x in plan)
                {
                    try
                    {
                        // WriteValue receives both the number and its formatted text, so it can
                        // fill a length or a text parameter. The roof counts as written if either
                        // the ridge or the eaves write succeeds.
                        bool done = SlabShared.WriteValue(ctx.Doc, x.ridgeParam, x.ridgeZ, ctx.Len(x.ridgeZ));
                        if (x.eavesParam != null) done |= SlabShared.WriteValue(ctx.Doc, x.eavesParam, x.eavesZ, ctx.Len(x.eavesZ));
                        if (done) { ok++; ctx.Log(L(x.e), "ridge " + ctx.Len(x.ridgeZ) + (x.eavesParam != null ? ", eaves " + ctx.Len(x.eavesZ) : "")); }
                        else HubCompat.Fail(errs, x.e, "parameter not editable");
                    }
                    catch (System.Exception ex) { HubCompat.Fail(errs, x.e, ex); }
                }
                return $"Wrote {HubRunContext.N(ok, "roof")}{Sk(same, "already right")}{Sk(missing, "no such parameter")}{Sk(noGeo, "no geometry")}{HubCompat.Failures(errs)}";
            },
        });
    }

    // ---- shared ------------------------------------------------------------

    /// <summary>Distinct slopes (degrees, largest first) of the upward-facing planar faces of the roof,
    /// from the face normals; deduplicated to 0.1 degrees, faces with an area below 0.1 (internal units) ignored.</summary>
    private static List<double> FaceSlopes(Element e)
    {
        var set = new List<double>();
        try
        {
            // Coarse geometry without references is enough for face normals and areas.
            GeometryElement g = e.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Coarse });
            if (g != null)
                foreach (Solid s in SlabShared.Solids(g))
                    foreach (Face face in s.Faces)
                    {
                        // Only planar faces whose normal points up by Z ≥ 0.05 are kept, which is
                        // slopes up to about 87°; faces with an area under 0.1 square internal
                        // units are dropped.
                        if (face is not PlanarFace pf || pf.FaceNormal.Z < 0.05 || face.Area < 0.1) continue;
                        // The slope is the angle between the normal and vertical. A normal Z of
                        // 0.866 gives 30.0°. The Min(1.0, …) keeps Acos from returning NaN when
                        // rounding pushes Z just above 1.
                        double deg = System.Math.Round(System.Math.Acos(System.Math.Min(1.0, pf.FaceNormal.Z)) * 180 / System.Math.PI, 1);
                        // Values within 0.15° are merged after rounding, so 30.0 and 30.1 become
                        // one slope, but 30.0 and 30.2 stay separate.
                        if (!set.Any(x => System.Math.Abs(x - deg) < 0.15)) set.Add(deg);
                    }
        }
        catch { }
        // The descending order is relied on by TypeBySlopePlan, which takes slopes[0] as the
        // steepest.
        return set.OrderByDescending(x => x).ToList();
    }

    private static List<(Element e, Level level, double off, string desc)> BasePlan(HubRunContext ctx, out int same, out int ro)
    {
        // The input offset is converted to internal units by Length.
        ElementId levelId = ctx.ChoiceId("level"); // null = keep
        double off = ctx.Length("off");
        bool keepElev = ctx.Flag("keepelev");
        var plan = new List<(Element, Level, double, string)>();
        same = 0; ro = 0;
        foreach (Element roof in ctx.Targets)
        {
            Parameter pBase = roof.get_Parameter(BaseBip), pOff = roof.get_Parameter(OffBip);
            // Roofs without an editable offset are counted as not editable; in-place roofs land
            // here.
            if (pOff == null || pOff.IsReadOnly) { ro++; continue; }
            Level cur = pBase != null ? ctx.Doc.GetElement(pBase.AsElementId()) as Level : null;
            Level target = levelId != null ? ctx.Doc.GetElement(levelId) as Level : null;
            // The level changes only when a target level is chosen, the current level resolves,
            // and the two differ.
            bool changeLevel = target != null && cur != null && target.Id != cur.Id;
            if (changeLevel && (pBase == null || pBase.IsReadOnly)) { ro++; continue; } // cannot move, and refuse a half change
            // With keep-elevation, the new offset keeps the absolute height: current level 10 +
            // offset 2, moving to level 8, gives offset 4. Otherwise the input offset is used as
            // is, also when only the offset changes.
            double newOff = changeLevel && keepElev ? cur.Elevation + pOff.AsDouble() - target.Elevation : off;
            bool changeOffset = System.Math.Abs(pOff.AsDouble() - newOff) > 1e-9;
            if (!changeLevel && !changeOffset) { same++; continue; }
            string desc = (changeLevel ? "level " + cur.Name + " → " + target.Name : "") +
                          (changeLevel && changeOffset ? ", " : "") +
                          (changeOffset ? "offset " + ctx.Len(pOff.AsDouble()) + " → " + ctx.Len(newOff) : "");
            // A null level in the plan tells Run to leave the base level parameter alone.
            plan.Add((roof, changeLevel ? target : null, newOff, desc));
        }
        return plan;
    }

    private static string OverhangText(HubRunContext ctx, bool preview)
    {
        double set = ctx.Number("set");
        // Any negative input means report only; the -1 default is just one such value.
        bool write = set >= 0;
        // The input is in display units and is converted once to internal units for comparison and
        // writing.
        double target = write ? RevitCompat.LengthToInternal(ctx.Doc, set) : 0;
        var lines = new List<string>();
        int edges = 0, changed = 0, same = 0, nonRf = 0;
        var errs = new List<string>();
        foreach (Element e in ctx.Targets)
        {
            // Only footprint roofs have per-edge overhangs; extrusion and in-place roofs are
            // counted and skipped.
            if (e is not FootPrintRoof fp) { nonRf++; continue; }
            var values = new List<double>();
            int changedEdges = 0;
            try
            {
                foreach (ModelCurveArray ca in fp.GetProfiles())
                    foreach (ModelCurve mc in ca)
                    {
                        double v = fp.get_Overhang(mc);
                        values.Add(v); edges++;
                        // In report mode every edge is only collected. In write mode, edges
                        // already within 1e-9 of the target count as same.
                        if (!write || System.Math.Abs(v - target) < 1e-9) { if (write) same++; continue; }
                        // In preview, edges are counted as changed but nothing is written.
                        if (!preview) fp.set_Overhang(mc, target);
                        changed++; changedEdges++;
                    }
            }
            catch (System.Exception ex) { HubCompat.Fail(errs, e, ex); }
            if (changedEdges > 0 && !preview) ctx.Log(L(e), "overhang → " + ctx.Len(target) + " on " + HubRunContext.N(changedEdges, "edge"));
            // Values are rounded to four decimals before Distinct, so tiny differences do not list
            // as separate overhangs.
            var distinct = values.Select(v => System.Math.Round(v, 4)).Distinct().OrderBy(v => v).ToList();
            lines.Add(L(e) + " · " + HubRunContext.N(values.Count, "edge") + " · overhang " +
                string.Join(", ", distinct.Take(4).Select(v => ctx.Len(v))) + (distinct.Count > 4 ? " +" + (distinct.Count - 4) : "") +
                (changedEdges > 0 ? " → " + ctx.Len(target) : ""));
        }
        string head = write
            ? $"{(preview ? "Sets overhang " : "Set overhang ")}{ctx.Len(target)} on {HubRunContext.N(changed, "edge")}{Sk(same, "already right")}"
            : $"{HubRunContext.N(edges, "edge")} on {HubRunContext.N(ctx.Targets.Count - nonRf, "footprint roof")}";
        return head + Sk(nonRf, "not a footprint roof") + HubCompat.Failures(errs) + "\n" + HubCompat.Lines(lines, 8);
    }

    private static List<(Element e, ElementType t, double deg)> TypeBySlopePlan(HubRunContext ctx, out int noRule, out int noType, out int same)
    {
        // Rules whose Min is NaN come from lines without a numeric range; the table needs at least
        // one line with a range.
        var rules = SlabShared.ParseTable(ctx.RequireText("table"));
        if (rules.Count == 0 || rules.All(r => double.IsNaN(r.Min)))
            throw new HubActionException("Table needs 'min-max = type' lines, e.g. 0-1 = Flat roof");
        var plan = new List<(Element, ElementType, double)>();
        noRule = noType = same = 0;
        var cache = new Dictionary<string, ElementType>(System.StringComparer.OrdinalIgnoreCase);
        foreach (Element e in ctx.Targets)
        {
            List<double> slopes = FaceSlopes(e);
            // The steepest slope picks the rule, so a roof with 3° and 35° faces is matched as
            // 35°.
            double maxDeg = slopes.Count > 0 ? slopes[0] : 0;
            SlabShared.Rule rule = SlabShared.FindRange(rules, maxDeg);
            // A matching range with an empty type name, like the unfilled template lines, counts
            // as no rule.
            if (rule == null || rule.Value.Length == 0) { noRule++; continue; }
            // Type lookups are cached per name for this call, so many roofs with the same rule
            // search the document once; a null result is cached as well.
            if (!cache.TryGetValue(rule.Value, out ElementType t)) cache[rule.Value] = t = SlabShared.FindType(ctx.Doc, BuiltInCategory.OST_Roofs, rule.Value);
            if (t == null) { noType++; continue; }
            if (e.GetTypeId() == t.Id) { same++; continue; }
            plan.Add((e, t, maxDeg));
        }
        return plan;
    }

    private static List<(Element e, int? cut, double depth, string desc)> RafterPlan(HubRunContext ctx, out int same, out int ro)
    {
        // The "Keep" choice carries null, which gives a null cut.
        int? cut = ctx.ChoiceValue("cut") as int?;
        double depth = ctx.Length("depth");
        var plan = new List<(Element, int?, double, string)>();
        same = 0; ro = 0;
        foreach (Element e in ctx.Targets)
        {
            Parameter pc = e.get_Parameter(BuiltInParameter.ROOF_RAFTER_CUT);
            Parameter pd = e.get_Parameter(BuiltInParameter.ROOF_FASCIA_DEPTH);
            // A roof without an editable rafter cut parameter is counted as not editable, whatever
            // the depth input.
            if (pc == null || pc.IsReadOnly) { ro++; continue; }
            bool chCut = cut.HasValue && pc.AsInteger() != cut.Value;
            // The depth is compared only when the effective cut, chosen or current, is not plumb.
            // For example, Keep on a plumb-cut roof never changes its depth.
            bool chDepth = (cut ?? pc.AsInteger()) != PlumbCut
                && pd != null && !pd.IsReadOnly && System.Math.Abs(pd.AsDouble() - depth) > 1e-9;
            if (!chCut && !chDepth) { same++; continue; }
            string desc = (chCut ? "cut → " + ctx.Choice("cut").Label : "") + (chCut && chDepth ? ", " : "") +
                          (chDepth ? "fascia " + ctx.Len(pd.AsDouble()) + " → " + ctx.Len(depth) : "");
            plan.Add((e, cut, depth, desc));
        }
        return plan;
    }

    /// <summary>Ridge = bounding box Z max of the roof, eaves = Z min; a roof without a bounding box
    /// counts as no geometry.</summary>
    private static List<(Element e, Parameter ridgeParam, Parameter eavesParam, double ridgeZ, double eavesZ)> RidgePlan(HubRunContext ctx, out int same, out int missing, out int noGeo)
    {
        // The eaves name may be empty, which means no eaves write.
        string rName = ctx.RequireText("ridge"), eName = ctx.Text("eaves");
        var plan = new List<(Element, Parameter, Parameter, double, double)>();
        same = missing = noGeo = 0;
        foreach (Element e in ctx.Targets)
        {
            Parameter pr = e.LookupParameter(rName);
            // Roofs lacking the ridge parameter, or having it read-only, count as missing.
            if (pr == null || pr.IsReadOnly) { missing++; continue; }
            // A named eaves parameter that this roof lacks gives null, so the roof is planned for
            // the ridge only.
            Parameter pe = eName.Length > 0 ? e.LookupParameter(eName) : null;
            BoundingBoxXYZ bb = null;
            try { bb = e.get_BoundingBox(null); } catch { }
            if (bb == null) { noGeo++; continue; }
            double ridge = bb.Max.Z, eaves = bb.Min.Z;
            // Number parameters are compared within 1e-6 internal units; text parameters are
            // compared as formatted length strings, exactly as WriteValue would write them.
            bool sameRidge = pr.StorageType == StorageType.Double ? pr.HasValue && System.Math.Abs(pr.AsDouble() - ridge) < 1e-6
                                                                  : SlabShared.ReadText(pr) == ctx.Len(ridge);
            bool sameEaves = pe == null || (pe.StorageType == StorageType.Double
                ? pe.HasValue && System.Math.Abs(pe.AsDouble() - eaves) < 1e-6 : SlabShared.ReadText(pe) == ctx.Len(eaves));
            if (sameRidge && sameEaves) { same++; continue; }
            plan.Add((e, pr, pe, ridge, eaves));
        }
        return plan;
    }
}
