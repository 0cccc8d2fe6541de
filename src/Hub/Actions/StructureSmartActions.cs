/*
 * Registers the "Structure" actions into a HubActionCatalog and implements the plan builders
 * behind them. Each writing action's Preview and Run call the same plan method, which reads the
 * inputs from the HubRunContext, walks the targets and returns pending writes plus skip counts.
 * Run rebuilds that plan rather than reusing the preview's, then sets each parameter, logs it and
 * collects failures. The read-only checks tick offenders with CheckRows and return a summary.
 * Grids, levels, columns, walls and framing are collected afresh from the document on each call,
 * and the static category arrays are the only shared state.
 */
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions;

/// <summary>
/// Structure-specific actions: grid marks, splice levels, reference and top levels, section sizes
/// and read-only checks of materials, foundations and beam supports.
/// </summary>
internal static partial class StructureSmartActions {
    /// <summary>
    /// Group name given to every action registered below.
    /// </summary>
    private const string Tab = "Structure";

    /// <summary>
    /// Architectural columns are included, so the column actions target both kinds. Columns() also
    /// uses this list to find supports for the foundation and cantilever checks.
    /// </summary>
    private static readonly BuiltInCategory[] ColumnCats = {
        BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_Columns
    };

    private static readonly BuiltInCategory[] FramingCats = { BuiltInCategory.OST_StructuralFraming };

    /// <summary>
    /// Floors are included, so slab-type foundations get the level test too. Only point-located
    /// elements also get the column-on-top test.
    /// </summary>
    private static readonly BuiltInCategory[] FoundationCats = {
        BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Floors
    };

    /// <summary>
    /// Section size covers framing and structural columns, but not architectural columns.
    /// </summary>
    private static readonly BuiltInCategory[] SizeCats = {
        BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns
    };

    /// <summary>
    /// Categories checked against the material rule table.
    /// </summary>
    private static readonly BuiltInCategory[] StructCats = {
        BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_StructuralStiffener
    };
    /// <summary>
    /// Forwards to HubCompat.Label; every log line and report row starts with it.
    /// </summary>
    private static string L(Element e) => HubCompat.Label(e);
    /// <summary>
    /// Forwards to HubCompat.Skipped; summaries chain one call per skip reason, each with its own
    /// count.
    /// </summary>
    private static string Sk(int n, string why) => HubCompat.Skipped(n, why);

    /// <summary>
    /// Adds nine actions. The writing actions share a shape: Preview shows the plan, and Run
    /// rebuilds the plan from the current inputs, writes it, and counts refusals and exceptions per
    /// element.
    /// </summary>
    public static void Register(HubActionCatalog c, Document doc) {
        // Unit label shown in the input captions, so entered lengths read in the display unit.
        string len = RevitCompat.LengthUnitLabel(doc);
        // Defaults are written in internal units and converted to the display unit once, at
        // registration, then rounded to a whole number. For example, the 0.1 tolerance used below
        // becomes 0 if the display unit is coarse enough that 0.1 converts to less than 0.5.
        double maxDefault = Math.Round(RevitCompat.LengthToDisplay(doc, 5.0), 0);

        // ---- Marks from the grid ----
        c.Add(new HubAction {
            Key = "col.marksbygrid", Group = Tab, Icon = "⌗", Title = "Column marks by grid and level",
            Categories = ColumnCats,
            Description =
                "Conflict-free column marks from the nearest grid intersection and the base level. "
              + "Tokens: {V} {H} (vertical / horizontal grid) {Level} {n}. "
              + "Two columns at the same intersection and level get {n} = 1, 2 … (or a -2, -3 suffix "
              + "when the pattern has no {n}); marks already used by other elements are skipped over.",
            Inputs = {
                new HubParamInput("param", "Parameter", initial: "Mark"),
                new HubTextInput("pattern", "Pattern", initial: "C-{V}{H}-{Level}"),
                new HubNumberInput("max", $"Maximum distance to a grid ({len})", maxDefault)
            },
            Preview = ctx => MarkText("Writes", GridMarkPlan(ctx, false, out var skip), skip),
            Run = ctx => WriteMarks(ctx, GridMarkPlan(ctx, false, out var skip), skip)
        });
        // Same flow as the column marks, but with beams = true: the two end points are matched to
        // grid intersections instead of the one location point.
        c.Add(new HubAction {
            Key = "beam.marksbygrid", Group = Tab, Icon = "⌗", Title = "Framing marks by start / end grids",
            Categories = FramingCats,
            Description =
                "Conflict-free framing marks from the grid intersections at each end and the reference "
              + "level. Tokens: {Start} {End} (A3 / B3 - a single grid name when only one grid is near) {Level} {n}. "
              + "Duplicates get {n} = 1, 2 … (or a -2, -3 suffix).",
            Inputs = {
                new HubParamInput("param", "Parameter", initial: "Mark"),
                new HubTextInput("pattern", "Pattern", initial: "B-{Start}/{End}-{Level}"),
                new HubNumberInput("max", $"Maximum distance to a grid ({len})", maxDefault)
            },
            Preview = ctx => MarkText("Writes", GridMarkPlan(ctx, true, out var skip), skip),
            Run = ctx => WriteMarks(ctx, GridMarkPlan(ctx, true, out var skip), skip)
        });

        // ---- Splice levels ----
        c.Add(new HubAction {
            Key = "col.splicelevels", Group = Tab, Icon = "⚠", Title = "Splice levels",
            Categories = ColumnCats,
            Description =
                "Where each column ends: the level at its top (within the tolerance) is written as a "
              + "splice note into a parameter (leave the parameter empty to only report). Columns whose "
              + "top is between levels, or that pass through more than one level, are checked in the "
              + "grid.",
            Inputs = {
                new HubParamInput("param", "Parameter (optional)", initial: "Comments", required: false),
                new HubTextInput("pattern", "Note pattern", initial: "Splice at {Level}"),
                new HubNumberInput("tol", $"Level tolerance ({len})", Math.Round(RevitCompat.LengthToDisplay(doc, 0.1), 0))
            },
            Preview = ctx => {
                // The preview lists columns not ending at a level, or crossing levels, only as a
                // count. Run lists them and ticks them.
                var plan = SplicePlan(ctx, out var bad, out var same, out var missing);
                return (plan.Count == 0 ? "Nothing to write" : $"Writes {HubRunContext.N(plan.Count, "note")}\n"
                        + HubCompat.Lines(plan.Select(x => L(x.el) + " · " + x.after), 8, "→ "))
                    + Sk(same, "already right") + Sk(missing, "no such text parameter")
                    + (bad.Count > 0 ? $"\n{bad.Count} columns not ending at a level or crossing several - checked in the grid" : "");
            },
            Run = ctx => {
                // Recomputed from the current inputs; nothing is carried over from the preview.
                var plan = SplicePlan(ctx, out var bad, out var same, out var missing);
                int n = 0; var fails = new List<string>();
                foreach (var (el, p, before, after) in plan) {
                    // Set returning false is recorded as "refused" instead of throwing, so one
                    // element's failure does not stop the loop.
                    try { if (p.Set(after)) { n++; ctx.Log(L(el), $"{p.Definition.Name}: {before} → {after}"); } else HubCompat.Fail(fails, el, "refused"); }
                    catch (Exception ex) { HubCompat.Fail(fails, el, ex); }
                }
                // Ticks the problem columns whether or not anything was written, including in
                // report-only mode.
                ctx.CheckRows(bad.Select(b => b.el.Id));
                var checkMsg = bad.Count == 0 ? "" : $"; {bad.Count} checked in the grid\n"
                    + HubCompat.Lines(bad.Select(b => L(b.el) + " · " + b.problem), 8, "→ ");
                // With an empty parameter, SplicePlan adds nothing to the plan, so the summary
                // reports the target count instead of writes.
                return (ctx.Text("param").Length == 0
                        ? "Reported " + HubRunContext.N(ctx.Targets.Count, "column")
                        : "Wrote " + HubRunContext.N(n, "splice note") + Sk(same, "already right")
                          + Sk(missing, "no such text parameter") + HubCompat.Failures(fails))
                    + checkMsg;
            }
        });

        // ---- Framing reference-level check ----
        c.Add(new HubAction {
            Key = "struct.reflevelcheck", Group = Tab, Icon = "✓", Title = "Check reference levels",
            Categories = FramingCats,
            Description =
                "Framing whose reference level is not the level its geometry sits on (the highest level "
              + "at or below the beam, within the tolerance). Offenders are checked in the grid; tick Fix "
              + "to move them to the right level while keeping their position (end offsets are rewritten).",
            Inputs = {
                new HubNumberInput("tol", $"Tolerance below a level ({len})", Math.Round(RevitCompat.LengthToDisplay(doc, 0.5), 0)),
                new HubCheckInput("fix", "Fix: set the reference level and keep the position", false)
            },
            Preview = ctx => {
                // Plan entries are beams whose reference level differs from the level found from
                // their geometry.
                var plan = RefLevelPlan(ctx, out var noLoc, out var same);
                return (plan.Count == 0 ? "All reference levels consistent"
                            : $"{plan.Count} inconsistent" + (ctx.Flag("fix") ? " - fixes" : " - check only") + "\n"
                              + HubCompat.Lines(plan.Select(x => $"{L(x.el)} · {x.old} → {x.lvl.Name}"), 8, "→ "))
                    + Sk(same, "consistent") + Sk(noLoc, "no location");
            },
            Run = ctx => {
                var plan = RefLevelPlan(ctx, out var noLoc, out var same);
                bool fix = ctx.Flag("fix");
                // Offenders are ticked before the fix branch, so they stay ticked after being
                // moved.
                ctx.CheckRows(plan.Select(x => x.el.Id));
                // Without Fix nothing is changed; the run reports exactly what the preview listed.
                if (!fix) return $"{plan.Count} of {HubRunContext.N(ctx.Targets.Count, "beam")} on the wrong reference level, "
                    + "checked in the grid\n" + HubCompat.Lines(plan.Select(x => $"{L(x.el)} · {x.old} → {x.lvl.Name}"), 8, "→ ")
                    + Sk(same, "consistent") + Sk(noLoc, "no location");
                int n = 0; var fails = new List<string>();
                foreach (var (el, lvl, old, start, end) in plan) {
                    try {
                        // The reference level must be set first. If that fails, the end offsets
                        // are left alone and the element is recorded as a failure.
                        var ip = el.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
                        if (ip == null || ip.IsReadOnly || !ip.Set(lvl.Id)) { HubCompat.Fail(fails, el, "reference level not editable"); continue; }
                        // Offsets are rewritten against the new level so the absolute end heights
                        // from the plan are kept. For example, an end at Z 12 with the new level
                        // at 10 gets an offset of 2.
                        var s = el.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END0_ELEVATION);
                        var e = el.get_Parameter(BuiltInParameter.STRUCTURAL_BEAM_END1_ELEVATION);
                        // A missing or read-only offset parameter is skipped silently. The beam
                        // still counts as moved.
                        if (s != null && !s.IsReadOnly) s.Set(start - lvl.ProjectElevation);
                        if (e != null && !e.IsReadOnly) e.Set(end - lvl.ProjectElevation);
                        n++; ctx.Log(L(el), $"reference level {old} → {lvl.Name}");
                    } catch (Exception ex) { HubCompat.Fail(fails, el, ex); }
                }
                return $"Moved {HubRunContext.N(n, "beam")} to the right reference level"
                    + Sk(same, "consistent") + Sk(noLoc, "no location") + HubCompat.Failures(fails);
            }
        });

        // ---- Column top to the level above its base ----
        c.Add(new HubAction {
            Key = "col.toptolevel", Group = Tab, Icon = "↕", Title = "Column top to the level above",
            Categories = ColumnCats,
            Description = "Set every column's top level to the next level above its base level (plus an offset). Columns already there are skipped.",
            Inputs = {
                new HubNumberInput("toff", $"Top offset ({len})", 0, double.MinValue, double.MaxValue),
                new HubCheckInput("onlybad", "Only columns whose top is unconnected, below the base, or not the level above", true)
            },
            Preview = ctx => {
                // TopPlan does the sorting: same, no next level, read-only or no base level, and
                // tops left alone because they are already on another level.
                var plan = TopPlan(ctx, out var same, out var noNext, out var readOnly, out var ok);
                return (plan.Count == 0 ? "Nothing to change" : $"Updates {HubRunContext.N(plan.Count, "column")}\n"
                        + HubCompat.Lines(plan.Select(x => $"{L(x.el)} · {x.after}"), 8, "→ "))
                    + Sk(same, "already right") + Sk(ok, "top already on a level")
                    + Sk(noNext, "no level above the base") + Sk(readOnly, "top level not editable");
            },
            Run = ctx => {
                var plan = TopPlan(ctx, out var same, out var noNext, out var readOnly, out var ok);
                int n = 0; var fails = new List<string>();
                // Same offset input TopPlan used to build the "after" text.
                double off = ctx.Length("toff");
                foreach (var (el, lvl, after) in plan) {
                    try {
                        var top = el.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
                        var toffP = el.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
                        // The top level is set before the offset. The offset is only written when
                        // it differs from the input by more than 1e-9.
                        if (!top.Set(lvl.Id)) { HubCompat.Fail(fails, el, "refused"); continue; }
                        if (toffP != null && !toffP.IsReadOnly && Math.Abs(toffP.AsDouble() - off) > 1e-9) toffP.Set(off);
                        n++; ctx.Log(L(el), after);
                    } catch (Exception ex) { HubCompat.Fail(fails, el, ex); }
                }
                return $"Updated {HubRunContext.N(n, "column")}" + Sk(same, "already right") + Sk(ok, "top already on a level")
                    + Sk(noNext, "no level above the base") + Sk(readOnly, "top level not editable") + HubCompat.Failures(fails);
            }
        });

        // ---- Section size ----
        c.Add(new HubAction {
            Key = "beam.sizeinmark", Group = Tab, Icon = "✎", Title = "Write section size",
            Categories = SizeCats,
            Description =
                "Write the section size of framing and columns into a parameter, from the type's b / h "
              + "(or Width / Depth, bf / d, Height) parameters, or from the type name when it contains two "
              + "numbers (300x600). Tokens: {b} {h} plus {Type} {Family} {AnyParam}.",
            Inputs = {
                new HubParamInput("param", "Parameter", initial: "Comments"),
                new HubTextInput("pattern", "Pattern", initial: "{b}x{h}")
            },
            Preview = ctx => {
                // The before value is shown as "(empty)" when blank, so a first write is easy to
                // tell from an overwrite.
                var plan = SizePlan(ctx, out var same, out var missing, out var noSize);
                return (plan.Count == 0 ? "Nothing to write" : $"Writes {HubRunContext.N(plan.Count, "value")}\n"
                        + HubCompat.Lines(plan.Select(x => $"{L(x.el)} · {(x.before.Length == 0 ? "(empty)" : x.before)} → {x.after}"), 8, "→ "))
                    + Sk(same, "already right") + Sk(noSize, "no size found") + Sk(missing, "no such text parameter");
            },
            Run = ctx => {
                // Read again here only for the log line; SizePlan also requires it.
                string pname = ctx.RequireText("param");
                var plan = SizePlan(ctx, out var same, out var missing, out var noSize);
                int n = 0; var fails = new List<string>();
                foreach (var (el, p, before, after) in plan) {
                    try { if (p.Set(after)) { n++; ctx.Log(L(el), $"{pname}: {before} → {after}"); } else HubCompat.Fail(fails, el, "refused"); }
                    catch (Exception ex) { HubCompat.Fail(fails, el, ex); }
                }
                return $"Wrote {HubRunContext.N(n, "value")}" + Sk(same, "already right") + Sk(noSize, "no size found")
                    + Sk(missing, "no such text parameter") + HubCompat.Failures(fails);
            }
        });

        // ---- Structural material check, read-only ----
        c.Add(new HubAction {
            Key = "struct.materialcheck", Group = Tab, Icon = "✓", Title = "Check structural material",
            ReadOnly = true, Categories = StructCats,
            Description =
                "Structural material of every element against a rule table, one rule per line: type name "
              + "(or Family : Type, * wildcards) → expected material name (* wildcards). Elements whose "
              + "material does not match, or have none, are checked in the grid.",
            Inputs = {
                new HubTextInput("rules", "Rules (type → material)",
                    initial: "UC* -> *Steel*\nUB* -> *Steel*\n*Concrete* -> *Concrete*", multiline: true)
            },
            Run = ctx => {
                // An empty rule table is refused before any element is examined.
                var rules = Rules(ctx.RequireText("rules"));
                if (rules.Count == 0) throw new HubActionException("Type at least one rule: type → material");
                var bad = new List<ElementId>();
                var rows = new List<string>(); int cleared = 0;
                foreach (Element e in ctx.Targets) {
                    // A rule matches against either the bare type name or "Family : Type". The
                    // first matching rule in table order wins.
                    var type = ctx.Doc.GetElement(e.GetTypeId()) as ElementType;
                    string name = type?.Name ?? "", full = type == null ? "" : type.FamilyName + " : " + type.Name;
                    var rule = rules.FirstOrDefault(r => Wild(r.pattern, name) || Wild(r.pattern, full));
                    // Elements no rule covers are counted as cleared. They are left out of the
                    // "All N match" count.
                    if (rule.pattern == null) { cleared++; continue; }
                    string mat = MaterialName(ctx.Doc, e, type);
                    // A missing material never passes when a rule applies. It is reported as "no
                    // material".
                    if (mat.Length > 0 && Wild(rule.material, mat)) continue;
                    bad.Add(e.Id); rows.Add(L(e) + " · " + (mat.Length == 0 ? "no material" : mat) + ", expected " + rule.material);
                }
                ctx.CheckRows(bad);
                return bad.Count == 0
                    ? "All " + HubRunContext.N(ctx.Targets.Count - cleared, "element") + " match their material rule" + Sk(cleared, "no matching rule") + "."
                    : $"{bad.Count} of {HubRunContext.N(ctx.Targets.Count, "element")} with the wrong material, "
                      + "checked in the grid" + Sk(cleared, "no matching rule") + "\n" + HubCompat.Lines(rows, 8, "→ ");
            }
        });

        // ---- Foundations against their level ----
        c.Add(new HubAction {
            Key = "found.levelcheck", Group = Tab, Icon = "⚠", Title = "Check foundations",
            ReadOnly = true, Categories = FoundationCats,
            Description =
                "Foundations whose top is not at their level's elevation (within the tolerance), and "
              + "isolated footings with no column standing on them. Offenders are checked in the grid.",
            Inputs = {
                new HubNumberInput("tol", $"Tolerance ({len})", Math.Round(RevitCompat.LengthToDisplay(doc, 0.1), 0)),
                new HubCheckInput("cols", "Also flag isolated footings without a column", true)
            },
            Run = ctx => {
                // Tolerance in internal units, used both for the elevation test and to widen the
                // column search box.
                double tol = ctx.Length("tol");
                bool cols = ctx.Flag("cols");
                // The column list is only collected when the column test is on.
                var columns = cols ? Columns(ctx.Doc) : new List<(XYZ pt, double bot, double top)>();
                var bad = new List<ElementId>(); var rows = new List<string>();
                int noGeom = 0, same = 0, fine = 0;
                foreach (Element e in ctx.Targets) {
                    Level? lvl = SlabShared.LevelOf(ctx.Doc, e);
                    var bb = e.get_BoundingBox(null);
                    // Elements without a level or a bounding box are counted and skipped.
                    if (lvl == null || bb == null) { noGeom++; continue; }
                    var problems = new List<string>();
                    // The expected top is the level's project elevation plus the element's level
                    // offset. For example, level 0 with offset -1.5 expects the box top at -1.5,
                    // so dz = 0.
                    double off = e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0;
                    double dz = bb.Max.Z - (lvl.ProjectElevation + off);
                    // The report gives the distance and whether the top sits above or below the
                    // level.
                    if (Math.Abs(dz) > tol) problems.Add($"top {ctx.Len(Math.Abs(dz))}{(dz > 0 ? " above " : " below ")}{lvl.Name}");
                    else same++;
                    // Only point-located elements, treated as isolated footings, get the column
                    // test. Line-based or sketch-based foundations skip it.
                    if (cols && e.Location is LocationPoint) {
                        // A column supports the footing when its location point lies inside the
                        // footing's plan box widened by tol. Its bottom must be no more than tol +
                        // 0.5 above the footing top, and its top at least at the footing top minus
                        // tol.
                        bool supported = columns.Any(cl =>
                            cl.pt.X >= bb.Min.X - tol && cl.pt.X <= bb.Max.X + tol
                            && cl.pt.Y >= bb.Min.Y - tol && cl.pt.Y <= bb.Max.Y + tol
                            && cl.bot <= bb.Max.Z + tol + 0.5 && cl.top >= bb.Max.Z - tol);
                        if (supported) fine++; else problems.Add("no column on it");
                    }
                    // One row per foundation, joining every problem found for it.
                    if (problems.Count > 0) { bad.Add(e.Id); rows.Add($"{L(e)} · {string.Join(", ", problems)}"); }
                }
                ctx.CheckRows(bad);
                // The success text counts the targets that had a level and geometry.
                return bad.Count == 0
                    ? $"All {HubRunContext.N(ctx.Targets.Count - noGeom, "foundation")} at their level" + (cols ? " with a column" : "") + Sk(noGeom, "no level or geometry") + "."
                    : $"{bad.Count} of {HubRunContext.N(ctx.Targets.Count, "foundation")} flagged, checked in the grid"
                      + Sk(noGeom, "no level or geometry") + "\n" + HubCompat.Lines(rows, 8, "→ ");
            }
        });

        // ---- Cantilevers / floating beams ----
        c.Add(new HubAction {
            Key = "beam.cantilever", Group = Tab, Icon = "⚠", Title = "Find cantilevers",
            ReadOnly = true, Categories = FramingCats,
            Description =
                "Framing with an end that meets no column, wall or other framing member (within the "
              + "tolerance): one free end = cantilever, two = floating. Both are checked in the grid.",
            Inputs = {
                new HubNumberInput("tol", $"Support search distance ({len})", Math.Round(RevitCompat.LengthToDisplay(doc, 0.5), 0))
            },
            Run = ctx => {
                // Supports are gathered once per run from the whole document, not only from the
                // targets.
                double tol = ctx.Length("tol");
                var columns = Columns(ctx.Doc);
                var walls = Walls(ctx.Doc);
                var beams = Beams(ctx.Doc);
                var cant = new List<ElementId>(); var floating = new List<ElementId>(); var rows = new List<string>();
                int noLoc = 0;
                foreach (Element e in ctx.Targets) {
                    Curve? c = (e.Location as LocationCurve)?.Curve;
                    if (c == null) { noLoc++; continue; }
                    // The beam's own id is passed on so it cannot count as its own support.
                    long self = e.Id.RcValue();
                    var free = new List<string>();
                    // End 0 is reported as "start", end 1 as "end".
                    foreach (var kv in new[] { (0, "start"), (1, "end") }) {
                        if (!Supported(c.GetEndPoint(kv.Item1), tol, self, columns, walls, beams)) free.Add(kv.Item2);
                    }
                    if (free.Count == 0) continue;
                    (free.Count == 2 ? floating : cant).Add(e.Id);
                    rows.Add($"{L(e)} · {(free.Count == 2 ? "both ends free" : "free " + free[0])}");
                }
                ctx.CheckRows(cant.Concat(floating));
                return cant.Count + floating.Count == 0
                    ? $"Every end of {HubRunContext.N(ctx.Targets.Count - noLoc, "beam")} meets a support" + Sk(noLoc, "no location") + "."
                    : $"{HubRunContext.N(cant.Count, "cantilever")}" + (floating.Count > 0 ? $", {HubRunContext.N(floating.Count, "floating beam")}" : "")
                      + $" of {HubRunContext.N(ctx.Targets.Count, "beam")}, checked in the grid" + Sk(noLoc, "no location") + "\n"
                      + HubCompat.Lines(rows, 8, "→ ");
            }
        });
    }

    // ---- Grid-coordinate marks ----
    private sealed class GridLine {
        /// <summary>
        /// Name is the grid's name. Vertical is decided in Grids() from the line's direction.
        /// </summary>
        public string Name; public Line Line; public bool Vertical;
    }

    /// <summary>
    /// Builds the mark plan in three passes. It computes a raw mark per target, collects marks
    /// other elements already hold, then numbers each group of equal marks so that no result
    /// collides with a taken mark.
    /// </summary>
    private static List<(Element el, Parameter p, string before, string after)> GridMarkPlan(
            HubRunContext ctx, bool beams, out Dictionary<string, int> skipped) {
        string pname = ctx.RequireText("param"), pattern = ctx.RequireText("pattern");
        double max = ctx.Length("max");
        skipped = new Dictionary<string, int>();
        var grids = Grids(ctx.Doc);
        // Curved grids are dropped in Grids(), so a model with only arc grids also fails here.
        if (grids.Count == 0) throw new HubActionException("The model has no straight grids");
        // Detects {n} or {n:width} in the pattern. Without it, duplicates get a "-2", "-3" suffix.
        bool numbered = Regex.IsMatch(pattern, @"\{n(:\d+)?\}", RegexOptions.IgnoreCase);
        // marks are grouped later; the {n} sequence skips every mark already used by other elements
        // of the action's categories.
        var items = new List<(Element el, string mark, double lvl, double x, double y)>();
        foreach (Element e in ctx.Targets) {
            string mark;
            if (beams) {
                Curve? c = (e.Location as LocationCurve)?.Curve;
                if (c == null) { Bump(skipped, "no location"); continue; }
                // Intersection returns null only when neither orientation is within max. One near
                // grid still yields a single name.
                string? a = Intersection(grids, c.GetEndPoint(0), max), b = Intersection(grids, c.GetEndPoint(1), max);
                if (a == null || b == null) { Bump(skipped, "no grid within the distance"); continue; }
                // {Start} and {End} are replaced here; other tokens are left for {Level} and
                // Expand.
                mark = pattern.Replace("{Start}", a).Replace("{End}", b);
            }
            else {
                // Columns use their location point, or the start of their curve when they are
                // line-based.
                XYZ? pt = (e.Location as LocationPoint)?.Point ?? (e.Location as LocationCurve)?.Curve?.Evaluate(0, true);
                if (pt == null) { Bump(skipped, "no location"); continue; }
                string? v = Nearest(grids, true, pt, max), h = Nearest(grids, false, pt, max);
                // Both a vertical and a horizontal grid must be within max.
                if (v == null || h == null) { Bump(skipped, "no grid within the distance"); continue; }
                mark = pattern.Replace("{V}", v).Replace("{H}", h);
            }
            // An element with no level gets {Level} replaced with an empty string.
            mark = mark.Replace("{Level}", SlabShared.LevelOf(ctx.Doc, e)?.Name ?? "");
            // Position used only for ordering within a group: the point, else the curve midpoint,
            // else the origin.
            XYZ loc = (e.Location as LocationPoint)?.Point
                ?? (e.Location as LocationCurve)?.Curve?.Evaluate(0.5, true) ?? XYZ.Zero;
            items.Add((e, mark, loc.Z, loc.X, loc.Y));
        }
        // Targets are excluded from the taken set because their current marks will be replaced.
        var own = new HashSet<long>(ctx.Targets.Select(t => t.Id.RcValue()));
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (BuiltInCategory bic in ctx.Action.Categories)
            foreach (Element e in new FilteredElementCollector(ctx.Doc).OfCategory(bic).WhereElementIsNotElementType()) {
                if (own.Contains(e.Id.RcValue())) continue; // re-marked, so it is handled below
                // A non-text parameter with that name may throw on AsString; such values are
                // ignored.
                string? v = null; try { v = e.LookupParameter(pname)?.AsString(); } catch { /* typed value */ }
                if (!string.IsNullOrEmpty(v)) taken.Add(v!);
            }
        // Group 1 captures the optional zero-padding width.
        var numRx = new Regex(@"\{n(?::(\d+))?\}", RegexOptions.IgnoreCase);
        var plan = new List<(Element el, Parameter p, string before, string after)>();
        // Groups by raw mark text, ignoring case. The group key, the first spelling seen, is what
        // gets expanded for each element.
        foreach (var group in items.GroupBy(i => i.mark, StringComparer.OrdinalIgnoreCase)) {
            // Numbering runs from the lowest element up, then by X and Y, so the same model yields
            // the same sequence.
            var ordered = group.OrderBy(i => i.lvl).ThenBy(i => i.x).ThenBy(i => i.y).ToList();
            // The counter runs on across the whole group, so each element starts after the last
            // number used.
            int n = 1;
            foreach (var it in ordered) {
                string mark; // candidate before availability check or set
                do {
                    string body = DataActions.Expand(ctx.Doc, it.el, group.Key);
                    // {n:2} with n = 3 gives "03". Unnumbered, the first candidate is the bare
                    // body and later ones get "-n". With "C-A1-L1" already taken, the first column
                    // tries n = 1 (taken), then takes "C-A1-L1-2". The second column then gets
                    // "-3".
                    mark = numbered
                        ? numRx.Replace(body, m => m.Groups[1].Success ? n.ToString(new string('0', int.Parse(m.Groups[1].Value)))
                            : n.ToString())
                        : n == 1 ? body : body + "-" + n;
                    n++;
                } while (taken.Contains(mark));
                // Reserved at once, so later elements and groups cannot reuse it. This happens
                // even if the element is skipped below.
                taken.Add(mark);
                var p = it.el.LookupParameter(pname);
                // The mark is only written to a writable text parameter.
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) { Bump(skipped, "no such text parameter"); continue; }
                string before = p.AsString() ?? "";
                // Ordinal comparison: a mark differing only in case is rewritten.
                if (before == mark) { Bump(skipped, "already right"); continue; }
                plan.Add((it.el, p, before, mark));
            }
        }
        return plan;
    }

    /// <summary>
    /// Shared by both grid-mark previews. Each skip reason in the dictionary becomes its own
    /// suffix.
    /// </summary>
    private static string MarkText(string verb, List<(Element el, Parameter p, string before, string after)> plan,
        Dictionary<string, int> skipped) {
        string skip = string.Concat(skipped.Select(k => Sk(k.Value, k.Key)));
        if (plan.Count == 0) return "Nothing to write" + skip;
        return $"{verb} {HubRunContext.N(plan.Count, "mark")}{skip}\n" + HubCompat.Lines(plan.Select(x =>
            L(x.el) + " · " + (x.before.Length == 0 ? "(empty)" : x.before) + " → " + x.after), 8, "→ ");
    }

    /// <summary>
    /// Applies a GridMarkPlan built in the same Run call.
    /// </summary>
    private static string WriteMarks(HubRunContext ctx, List<(Element el, Parameter p, string before, string after)> plan,
        Dictionary<string, int> skipped) {
        int n = 0; var fails = new List<string>();
        // The parameter name is only read for the log text; the Parameter objects come from the
        // plan.
        string pname = ctx.Text("param");
        foreach (var (el, p, before, after) in plan) {
            try { if (p.Set(after)) { n++; ctx.Log(L(el), pname + ": " + before + " → " + after); } else HubCompat.Fail(fails, el, "refused"); }
            catch (Exception ex) { HubCompat.Fail(fails, el, ex); }
        }
        return "Wrote " + HubRunContext.N(n, "mark") + string.Concat(skipped.Select(k => Sk(k.Value, k.Key))) + HubCompat.Failures(fails);
    }

    /// <summary>
    /// Only straight grids are kept. A grid counts as vertical when its Y extent is at least its X
    /// extent, so an exact 45° grid is vertical.
    /// </summary>
    private static List<GridLine> Grids(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().Where(g => g.Curve is Line)
            .Select(g => {
                var ln = (Line)g.Curve;
                var d = ln.GetEndPoint(1) - ln.GetEndPoint(0);
                return new GridLine { Name = g.Name, Line = ln, Vertical = Math.Abs(d.Y) >= Math.Abs(d.X) };
            }).ToList();

    /// <summary>Distance from the point to each grid of that orientation, taking the closest.</summary>
    private static string? Nearest(List<GridLine> grids, bool vertical, XYZ pt, double max) {
        // Z is dropped from the point and from the grid ends, so distances are measured in plan.
        string? best = null; double bestD = double.MaxValue;
        var flat = new XYZ(pt.X, pt.Y, 0);
        foreach (var g in grids.Where(g => g.Vertical == vertical)) {
            try {
                var a = g.Line.GetEndPoint(0); var b = g.Line.GetEndPoint(1);
                var pa = new XYZ(a.X, a.Y, 0); var pb = new XYZ(b.X, b.Y, 0);
                // An unbound line is used, so a grid counts even when the point lies beyond its
                // drawn ends. A zero-length grid throws on Normalize and is skipped.
                double d = Line.CreateUnbound(pa, (pb - pa).Normalize()).Distance(flat);
                if (d < bestD) { bestD = d; best = g.Name; }
            }
            catch { /* degenerate grid */ }
        }
        // The limit is tested only against the closest grid, so max never changes which grid wins.
        return bestD <= max ? best : null;
    }

    /// <summary>Two axis-aligned grid names, or one when only one orientation is near.</summary>
    private static string? Intersection(List<GridLine> grids, XYZ pt, double max) {
        // Names are joined vertical first: "A" and "3" give "A3". With one side missing, the other
        // name alone is returned.
        string? v = Nearest(grids, true, pt, max), h = Nearest(grids, false, pt, max);
        if (v == null || h == null) return v ?? h;
        return v + h;
    }

    // ---- Splice levels ----
    private static List<(Element el, Parameter p, string before, string after)> SplicePlan(
            HubRunContext ctx, out List<(Element el, string problem)> bad, out int same, out int missing) {
        // The parameter is optional here. Empty means report only, and the plan stays empty.
        string pname = ctx.Text("param"), pattern = ctx.RequireText("pattern");
        double tol = ctx.Length("tol");
        same = 0; missing = 0;
        var levels = Levels(ctx.Doc);
        bad = new List<(Element, string)>();
        var plan = new List<(Element el, Parameter p, string before, string after)>();
        foreach (Element e in ctx.Targets) {
            var bb = e.get_BoundingBox(null);
            // Columns without a bounding box are skipped without being counted.
            if (bb == null) continue;
            // top is the column's top level plus its Top Offset when that level is known, the box Z otherwise
            double top = bb.Max.Z;
            Parameter? topP = e.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
            var topLvl = topP == null ? null : ctx.Doc.GetElement(topP.AsElementId()) as Level;
            if (topLvl != null)
                top = topLvl.ProjectElevation + (e.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM)?.AsDouble() ?? 0);
            double bottom = bb.Min.Z;
            // Levels are sorted ascending, so the lowest level within tol of the top is used.
            var atTop = levels.FirstOrDefault(l => Math.Abs(l.ProjectElevation - top) <= tol);
            // Counts levels strictly between bottom + tol and top - tol. Bottom 0, top 7 and
            // levels at 0, 3.5 and 7 with tol 0.1 give one crossed level.
            int crossed = levels.Count(l => l.ProjectElevation > bottom + tol && l.ProjectElevation < top - tol);
            // The report measures from the highest level below the top, or from 0 labelled "base"
            // when there is none.
            if (atTop == null) bad.Add((e, $"top {ctx.Len(top - (levels.LastOrDefault(l => l.ProjectElevation < top)?.ProjectElevation ?? 0))} above {levels.LastOrDefault(l => l.ProjectElevation < top)?.Name ?? "base"}"));
            else if (crossed > 0) bad.Add((e, $"passes {HubRunContext.N(crossed, "level")} before {atTop.Name}"));
            // A column that crosses levels but ends on one is flagged and still gets its note.
            if (pname.Length == 0 || atTop == null) continue;
            // {Level} is substituted before Expand handles the remaining tokens.
            string after = DataActions.Expand(ctx.Doc, e, pattern.Replace("{Level}", atTop.Name));
            var p = e.LookupParameter(pname);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) { missing++; continue; }
            string before = p.AsString() ?? "";
            // Ordinal comparison with the current text; equal values are counted, not rewritten.
            if (before == after) { same++; continue; }
            plan.Add((e, p, before, after));
        }
        return plan;
    }

    // ---- Framing against its reference level ----
    private static List<(Element el, Level lvl, string old, double start, double end)> RefLevelPlan(
            HubRunContext ctx, out int noLoc, out int same) {
        double tol = ctx.Length("tol");
        var levels = Levels(ctx.Doc);
        noLoc = 0; same = 0;
        var bad = new List<(Element el, Level lvl, string old, double start, double end)>();
        foreach (Element e in ctx.Targets) {
            Curve? c = (e.Location as LocationCurve)?.Curve;
            if (c == null) { noLoc++; continue; }
            // The higher end decides the level, so a sloped beam is judged by its upper end.
            double zs = c.GetEndPoint(0).Z, ze = c.GetEndPoint(1).Z, zmax = Math.Max(zs, ze);
            // Target level is the highest with project elevation at or below zmax + tol, else the
            // lowest level. With levels at 0 and 3.0, a beam at 2.8 and tol 0.5 belongs to 3.0,
            // because 3.0 ≤ 3.3.
            var lvl = levels.LastOrDefault(l => l.ProjectElevation <= zmax + tol) ?? levels.FirstOrDefault();
            // No levels in the model at all is counted under "no location".
            if (lvl == null) { noLoc++; continue; }
            var rp = e.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
            if (rp == null) { noLoc++; continue; }
            var cur = rp.AsElementId();
            // Ids are compared, so a level with the same name but a different id still counts as
            // wrong.
            if (cur == lvl.Id) { same++; continue; }
            // The end heights are carried into the plan so Run can keep the absolute position.
            bad.Add((e, lvl, ctx.Doc.GetElement(cur)?.Name ?? "(none)", zs, ze));
        }
        return bad;
    }

    // ---- Column top to the next level up ----
    private static List<(Element el, Level lvl, string after)> TopPlan(
            HubRunContext ctx, out int same, out int noNext, out int readOnly, out int ok) {
        double off = ctx.Length("toff");
        bool onlyBad = ctx.Flag("onlybad");
        var levels = Levels(ctx.Doc);
        same = 0; noNext = 0; readOnly = 0; ok = 0;
        var plan = new List<(Element el, Level lvl, string after)>();
        foreach (Element e in ctx.Targets) {
            var baseP = e.get_Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_PARAM);
            var topP = e.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM);
            var toffP = e.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM);
            var baseLvl = baseP == null ? null : ctx.Doc.GetElement(baseP.AsElementId()) as Level;
            // A missing base level, missing top parameter or read-only top all land in the
            // read-only count.
            if (baseLvl == null || topP == null || topP.IsReadOnly) { readOnly++; continue; }
            // Levels are sorted ascending. The first level more than 0.001 above the base is the
            // next one up.
            var next = levels.FirstOrDefault(l => l.Elevation > baseLvl.Elevation + 0.001);
            if (next == null) { noNext++; continue; }
            var cur = ctx.Doc.GetElement(topP.AsElementId()) as Level;
            double curToff = toffP?.AsDouble() ?? 0;
            // Counts as already right only when the top is that level and the offset equals the
            // input.
            if (cur != null && cur.Id == next.Id && Math.Abs(curToff - off) < 1e-9) { same++; continue; }
            // With "only bad" on, a top on another level above the base with zero offset is left
            // alone. For example, base L1 and top L3, skipping L2, is not changed.
            if (onlyBad && cur != null && cur.Elevation > baseLvl.Elevation && cur.Id != next.Id && Math.Abs(curToff) < 1e-9) { ok++; continue; }
            // The text shows the old top, or "(unconnected)", the new one and any non-zero offset.
            plan.Add((e, next, "top " + (cur?.Name ?? "(unconnected)") + " → " + next.Name + (Math.Abs(off) > 1e-9 ? " + " + ctx.Len(off) : "")));
        }
        return plan;
    }

    // ---- Section size ----
    private static List<(Element el, Parameter p, string before, string after)> SizePlan(
            HubRunContext ctx, out int same, out int missing, out int noSize) {
        string pname = ctx.RequireText("param"), pattern = ctx.RequireText("pattern");
        same = 0; missing = 0; noSize = 0;
        var plan = new List<(Element el, Parameter p, string before, string after)>();
        // Sizes are cached per type id, so each type is read only once.
        var sizes = new Dictionary<long, (string? b, string? h)>();
        foreach (Element e in ctx.Targets) {
            long tid = e.GetTypeId().RcValue();
            if (!sizes.TryGetValue(tid, out var s))
                sizes[tid] = s = SectionSize(ctx.Doc, ctx.Doc.GetElement(e.GetTypeId()) as ElementType);
            // SectionSize returns both values or neither, so checking b alone is enough.
            if (s.b == null) { noSize++; continue; }
            // {b} and {h} are replaced first; Expand then fills the other tokens.
            string after = DataActions.Expand(ctx.Doc, e, pattern.Replace("{b}", s.b).Replace("{h}", s.h));
            var p = e.LookupParameter(pname);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) { missing++; continue; }
            string before = p.AsString() ?? "";
            if (before == after) { same++; continue; }
            plan.Add((e, p, before, after));
        }
        return plan;
    }

    private static (string? b, string? h) SectionSize(Document doc, ElementType? t) {
        if (t == null) return (null, null);
        // Pairs are tried in order. The first pair where both are positive double parameters wins.
        var pairs = new[] { ("b", "h"), ("Width", "Depth"), ("bf", "d"), ("Width", "Height"), ("B", "H"), ("w", "d") };
        foreach (var (bn, hn) in pairs) {
            Parameter? bp = t.LookupParameter(bn), hp = t.LookupParameter(hn);
            if (bp != null && hp != null && bp.HasValue && hp.HasValue && bp.StorageType == StorageType.Double
                && hp.StorageType == StorageType.Double && bp.AsDouble() > 0 && hp.AsDouble() > 0)
                return (Num(doc, bp.AsDouble()), Num(doc, hp.AsDouble()));
        }
        // Name fallback: "UB 300x600" gives "300" and "600". Separators are x, X or ×. These
        // numbers are used as typed, without unit conversion.
        var m = Regex.Match(t.Name ?? "", @"(\d+(?:\.\d+)?)\s*[xX×]\s*(\d+(?:\.\d+)?)");
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value) : (null, null);
    }

    /// <summary>
    /// Converted to the display unit, rounded to one decimal and formatted with invariant culture.
    /// "0.#" drops a zero decimal: 152.46 gives "152.5" and 300.04 gives "300".
    /// </summary>
    private static string Num(Document doc, double feet) =>
        Math.Round(RevitCompat.LengthToDisplay(doc, feet), 1).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    // ---- Shared element collections ----
    /// <summary>(location point, bottom z, top z) of every structural and architectural column.</summary>
    private static List<(XYZ pt, double bot, double top)> Columns(Document doc) {
        var r = new List<(XYZ, double, double)>();
        foreach (BuiltInCategory bic in ColumnCats)
            foreach (Element e in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType()) {
                var bb = e.get_BoundingBox(null);
                if (bb == null) continue;
                // Position falls back from location point to curve midpoint to bounding-box
                // centre. The Z range always comes from the box.
                XYZ p = (e.Location as LocationPoint)?.Point ?? (e.Location as LocationCurve)?.Curve?.Evaluate(0.5, true) ?? (bb.Min + bb.Max) / 2;
                r.Add((p, bb.Min.Z, bb.Max.Z));
            }
        return r;
    }

    /// <summary>(location curve, half-width, bottom z, top z) of every wall.</summary>
    private static List<(Curve c, double half, double bot, double top)> Walls(Document doc) {
        var r = new List<(Curve, double, double, double)>();
        foreach (Wall w in new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()) {
            Curve? c = (w.Location as LocationCurve)?.Curve;
            var bb = w.get_BoundingBox(null);
            if (c == null || bb == null) continue;
            // Half-width falls back to 0.5 when the wall type's width cannot be read.
            double half = 0.5;
            try { half = w.WallType.Width / 2; } catch { /* width not available */ }
            r.Add((c, half, bb.Min.Z, bb.Max.Z));
        }
        return r;
    }

    /// <summary>(element id, location curve) of every structural framing member.</summary>
    private static List<(long id, Curve c)> Beams(Document doc) {
        var r = new List<(long, Curve)>();
        foreach (Element e in new FilteredElementCollector(doc)
                 .OfCategory(BuiltInCategory.OST_StructuralFraming).WhereElementIsNotElementType()) {
            Curve? c = (e.Location as LocationCurve)?.Curve;
            // Framing without a location curve is left out and can never act as a support.
            if (c != null) r.Add((e.Id.RcValue(), c));
        }
        return r;
    }

    /// <summary>
    /// Does a framing end point meet something? Columns count when the point is within their height
    /// and within the tolerance plus one foot in plan, walls within their height and half-width plus
    /// the tolerance, other framing members within the tolerance in 3-D.
    /// </summary>
    private static bool Supported(XYZ p, double tol, long self,
            List<(XYZ pt, double bot, double top)> columns, List<(Curve c, double half, double bot, double top)> walls,
            List<(long id, Curve c)> beams) {
        foreach (var cl in columns) {
            // The end must lie within the column's box height extended by tol.
            if (p.Z < cl.bot - tol || p.Z > cl.top + tol) continue;
            // Plan distance to the column point must be within tol + 1. With tol 0.5 that is 1.5.
            if (Math.Sqrt((cl.pt.X - p.X) * (cl.pt.X - p.X) + (cl.pt.Y - p.Y) * (cl.pt.Y - p.Y)) <= tol + 1) return true;
        }
        foreach (var wl in walls) {
            // Same height test for walls, using their bounding box.
            if (p.Z < wl.bot - tol || p.Z > wl.top + tol) continue;
            try {
                // measured in plan, at the elevation of the wall's location curve
                var q = new XYZ(p.X, p.Y, wl.c.GetEndPoint(0).Z);
                // Distance to a bounded curve counts to its ends, so a beam just past a wall end
                // can still be supported within half + tol.
                if (wl.c.Distance(q) <= wl.half + tol) return true;
            }
            catch { /* unbound curve */ }
        }
        foreach (var b in beams) {
            if (b.id == self) continue;
            // Any other framing member within tol in 3-D counts, whichever part of it is touched.
            try { if (b.c.Distance(p) <= tol) return true; }
            catch { /* unbound curve */ }
        }
        return false;
    }

    /// <summary>
    /// Ascending by Elevation. The level lookups above rely on this order for FirstOrDefault and
    /// LastOrDefault.
    /// </summary>
    private static List<Level> Levels(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();

    /// <summary>The material name of the element, else of its type (both can carry Structural Material).</summary>
    private static string MaterialName(Document doc, Element e, ElementType? t) {
        // The element's own material is tried before its type's. The first non-empty name wins.
        foreach (Element? host in new Element?[] { e, t }) {
            if (host == null) continue;
            try {
                // The built-in parameter is tried first, then a parameter named "Structural
                // Material".
                var p = host.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM) ?? host.LookupParameter("Structural Material");
                if (p != null && p.HasValue && p.StorageType == StorageType.ElementId) {
                    string? mn = doc.GetElement(p.AsElementId())?.Name;
                    if (!string.IsNullOrEmpty(mn)) return mn!;
                }
            }
            catch { /* the type may not carry a material */ }
        }
        // Empty means no material was found on either. The material check reports this as "no
        // material".
        return "";
    }

    /// <summary>
    /// Counts one more skip under that reason, starting at 1.
    /// </summary>
    private static void Bump(Dictionary<string, int> d, string k) => d[k] = d.TryGetValue(k, out int n) ? n + 1 : 1;

    /// <summary>Rules as (pattern, expected); lines of "type-pattern -> material-pattern" (arrow, tab, = or ,).</summary>
    private static List<(string pattern, string material)> Rules(string? text) {
        var rules = new List<(string, string)>();
        // Splitting on '\n' and trimming also drops '\r', so Windows line endings work.
        foreach (var raw in (text ?? "").Split('\n')) {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            int cut = -1, sep = 0;
            // Separators are tried in this order, and one only counts past position 0. "A=B -> C"
            // splits at "->" into "A=B" and "C", because "->" is checked before "=".
            foreach (string s in new[] { "->", "→", "\t", "=", "," }) { int i = line.IndexOf(s, StringComparison.Ordinal); if (i > 0) { cut = i; sep = s.Length; break; } }
            if (cut < 0) continue;
            string p = line[..cut].Trim(), m = line[(cut + sep)..].Trim();
            // Lines with an empty side are dropped silently.
            if (p.Length > 0 && m.Length > 0) rules.Add((p, m));
        }
        return rules;
    }

    /// <summary>* wildcards, the rest literal, case-insensitive.</summary>
    private static bool Wild(string pattern, string text) {
        // An empty name never matches, even against "*".
        if (string.IsNullOrEmpty(text)) return false;
        // The pattern is trimmed and regex-escaped, then each * becomes ".*", anchored at both
        // ends. "UC*" matches "uc 254x254" but not "XUC".
        string rx = "^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*") + "$";
        return Regex.IsMatch(text, rx, RegexOptions.IgnoreCase);
    }
}
