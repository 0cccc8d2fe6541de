/*
 * Registers curtain-wall actions in a HubActionCatalog and implements the planners and geometry
 * helpers behind them. Every type-swap action takes the same path: a planner parses the rule text
 * with Rules, expands the targets with Members or Cells, and takes the first matching rule for
 * each element. Add then resolves the named type and records a reason for each element it skips.
 * Preview turns that plan into text with TypePlanText, and Run applies it with ApplyTypes; each
 * computes the plan again from scratch. Members clears the shared static panel/mullion-to-wall
 * map, so the next WallOf or Cells call rebuilds it from the current document.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using RevitElementHub.Models;

namespace RevitElementHub.Hub.Actions;

/// <summary>
/// Curtain wall actions: panel and mullion type swaps by rule, unpinning,
/// grid and panel reports and panel marks.
/// </summary>
internal static class CurtainWallSmartActions
{
    /// <summary>
    /// Group name shown for every action registered here.
    /// </summary>
    const string Tab = "Curtain walls";

    /// <summary>
    /// Category sets used as each action's Categories; the combined arrays let an action accept
    /// curtain walls as targets as well as their panels or mullions.
    /// </summary>
    static readonly BuiltInCategory[] PanelCats =
        { BuiltInCategory.OST_CurtainWallPanels };

    static readonly BuiltInCategory[] MullionCats =
        { BuiltInCategory.OST_CurtainWallMullions };

    static readonly BuiltInCategory[] WallCats =
        { BuiltInCategory.OST_Walls };

    static readonly BuiltInCategory[] WallPanelCats = { BuiltInCategory.OST_CurtainWallPanels, BuiltInCategory.OST_Walls };
    static readonly BuiltInCategory[] WallMullionCats = { BuiltInCategory.OST_CurtainWallMullions, BuiltInCategory.OST_Walls };
    static readonly BuiltInCategory[] AllCats =
        { BuiltInCategory.OST_CurtainWallPanels, BuiltInCategory.OST_CurtainWallMullions, BuiltInCategory.OST_Walls };

    /// <summary>
    /// Short aliases: L labels an element for output, and Sk appends a skip note of count n with a
    /// reason (its output for a zero count is decided by HubCompat).
    /// </summary>
    static string L(Element e) => HubCompat.Label(e);
    static string Sk(int n, string why) => HubCompat.Skipped(n, why);

    /// <summary>
    /// The length unit label is read once here and embedded in the descriptions, because rule and
    /// limit numbers are typed in display units, not internal ones.
    /// </summary>
    public static void Register(HubActionCatalog c, Document doc)
    {
        var u = RevitCompat.LengthUnitLabel(doc);

        // The Preview and Run lambdas each call SizePlan, so the rules are parsed and matched
        // again on Run rather than reusing the previewed plan.
        c.Add(new HubAction
        {
            Key = "cw.panelbysize",
            Group = Tab,
            Icon = "▦",
            Title = "Panel type by size",
            Categories = WallPanelCats,
            Description = $"Swap panel types from a size table, one rule per line: width range × height range ({u}) → panel type. Ranges are min-max or *; first matching rule wins. Example: 0-600 × * -> Spandrel · 600-1500 × 0-1200 -> Glazed small.",
            Inputs =
            {
                new HubTextInput("rules", "Rules (width × height → type)",
                    "0-600 × * -> Spandrel\n* × 0-900 -> Spandrel", true),
                new HubCheckInput("unpin", "Unpin panels first", true)
            },
            Preview = ctx => TypePlanText(ctx, SizePlan(ctx, out var skipped), "panel", skipped),
            Run = ctx => ApplyTypes(ctx, SizePlan(ctx, out var skipped), "panel", skipped)
        });

        // Rows count from the bottom because Cells ranks panel centre heights in ascending order,
        // and columns count from the wall start because positions come from the parameter along
        // the wall's location curve.
        c.Add(new HubAction
        {
            Key = "cw.panelbyposition",
            Group = Tab,
            Icon = "▦",
            Title = "Panel type by position",
            Categories = WallPanelCats,
            Description = "Swap panel types by where they sit in the wall: bottom, top, left, right, edge, interior, row N, col N (rows count from the bottom, columns from the wall start) → panel type, one rule per line, first match wins.",
            Inputs =
            {
                new HubTextInput("rules", "Rules (position → type)",
                    "bottom -> Spandrel\ntop -> Spandrel", true),
                new HubCheckInput("unpin", "Unpin panels first", true)
            },
            Preview = ctx => TypePlanText(ctx, PositionPlan(ctx, out var skipped), "panel", skipped),
            Run = ctx => ApplyTypes(ctx, PositionPlan(ctx, out var skipped), "panel", skipped)
        });

        // A rule's words must all be tags of the mullion computed by MullionTags, so "horizontal
        // border" matches only horizontal mullions at the wall's top or bottom.
        c.Add(new HubAction
        {
            Key = "cw.mullionbydirection",
            Group = Tab,
            Icon = "┆",
            Title = "Mullion type by direction",
            Categories = WallMullionCats,
            Description = "Swap mullion types by direction and position: vertical, horizontal, border, interior, top, bottom, start, end (combine with a space: vertical border) → mullion type, one rule per line, first match wins.",
            Inputs =
            {
                new HubTextInput("rules", "Rules (direction → type)",
                    "horizontal border -> Rectangular Mullion : 50 x 150mm\nvertical -> Rectangular Mullion : 50 x 150mm", true),
                new HubCheckInput("unpin", "Unpin mullions first", true)
            },
            Preview = ctx => TypePlanText(ctx, MullionPlan(ctx, out var skipped), "mullion", skipped),
            Run = ctx => ApplyTypes(ctx, MullionPlan(ctx, out var skipped), "mullion", skipped)
        });

        // Targets can be whole curtain walls, which are expanded to all their panels and mullions,
        // or the panels and mullions themselves.
        c.Add(new HubAction
        {
            Key = "cw.unpinall",
            Group = Tab,
            Icon = "⊘",
            Title = "Unpin panels and mullions",
            Categories = AllCats,
            Destructive = true,
            Confirm = "Unpinned panels and mullions no longer follow the curtain grid - they keep their place until you move or retype them. Continue?",
            Description = "Unpin every panel and mullion of the target curtain walls (or the target panels / mullions themselves) so their types can be changed.",
            Preview = ctx =>
            {
                // Preview lists only the pinned members (first 8), while the total shown after
                // "of" counts every panel and mullion found.
                var members = Members(ctx, true, true, out var other);
                var pinned = members.Where(e => e.Pinned).ToList();
                return pinned.Count == 0
                    ? "Nothing pinned" + Sk(other, "not curtain")
                    : $"Unpins {HubRunContext.N(pinned.Count, "element")} of {members.Count}" + Sk(other, "not curtain") + "\n" +
                      HubCompat.Lines(pinned.Select(L), 8, "→ ");
            },
            Run = ctx =>
            {
                // Members is called again here, so the Run result reflects the current targets and
                // pin state rather than the Preview.
                var members = Members(ctx, true, true, out var other);
                int done = 0, notPinned = 0;
                var failures = new List<string>();
                foreach (var e in members)
                {
                    // Elements that are already unpinned are counted separately, and a failure on
                    // one element is recorded without stopping the loop.
                    try { if (!e.Pinned) { notPinned++; continue; } e.Pinned = false; done++; ctx.Log(L(e), "unpinned"); }
                    catch (Exception ex) { HubCompat.Fail(failures, e, ex); }
                }
                return $"Unpinned {HubRunContext.N(done, "element")}" + Sk(notPinned, "not pinned") + Sk(other, "not curtain") + HubCompat.Failures(failures);
            }
        });

        // Read-only report: each curtain wall gets one line with its vertical and horizontal grid
        // line counts and collapsed spacings.
        c.Add(new HubAction
        {
            Key = "cw.gridreport",
            Group = Tab,
            Icon = "Σ",
            Title = "Grid spacing report",
            ReadOnly = true,
            Categories = WallCats,
            Description = "Per curtain wall: number of vertical and horizontal grid lines and their spacing (repeated spacings are collapsed: 1500 ×7).",
            Run = ctx =>
            {
                var lines = new List<string>();
                int notCurtain = 0, done = 0;
                foreach (var wall in ctx.Targets.OfType<Wall>())
                {
                    CurtainGrid? grid = null;
                    // Reading CurtainGrid can throw on some walls; a throw is treated the same as
                    // a null grid, so the wall counts as not curtain.
                    try { grid = wall.CurtainGrid; } catch { }
                    if (grid == null) { notCurtain++; continue; }
                    done++;
                    var lc = wall.Location as LocationCurve;
                    var vertical = new List<double>();
                    var horizontal = new List<double>();
                    // U and V grid lines are pooled, and each line is classified by its own
                    // geometry instead of by which set it came from.
                    foreach (var lid in grid.GetUGridLineIds().Concat(grid.GetVGridLineIds()))
                    {
                        Curve? curve = null;
                        try { curve = (ctx.Doc.GetElement(lid) as CurtainGridLine)?.FullCurve; } catch { }
                        if (curve == null) continue;
                        var p0 = curve.GetEndPoint(0); var p1 = curve.GetEndPoint(1);
                        var mid = curve.Evaluate(0.5, true);
                        // A line counts as vertical when its Z rise exceeds its plan length. For
                        // example, endpoints (0,0,0) and (0,0,10) give 10 > 0, so the line is
                        // vertical.
                        var isVertical = Math.Abs(p1.Z - p0.Z) > Math.Sqrt((p1.X - p0.X) * (p1.X - p0.X) + (p1.Y - p0.Y) * (p1.Y - p0.Y));
                        // Vertical lines are placed by their parameter along the wall curve and
                        // horizontal lines by their midpoint height. Only the vertical set passes
                        // the wall curve to Spacings, so only it can fall back to a bay count on
                        // curved walls.
                        if (isVertical) vertical.Add(Along(lc, mid));
                        else horizontal.Add(mid.Z);
                    }
                    lines.Add($"{L(wall)} · {HubRunContext.N(vertical.Count, "vertical line")} {Spacings(ctx, vertical, lc)}; " +
                              $"{HubRunContext.N(horizontal.Count, "horizontal line")} {Spacings(ctx, horizontal, null)}");
                }
                // Targets that are not walls at all are added here, on top of the walls that had
                // no curtain grid.
                notCurtain += ctx.Targets.Count(e => e is not Wall);
                return (done == 0 ? "No curtain walls among the targets" + Sk(notCurtain, "not curtain") + "." :
                        HubRunContext.N(done, "curtain wall") + Sk(notCurtain, "not curtain") + "\n" +
                        HubCompat.Lines(lines, 12, "→ "));
            }
        });

        c.Add(new HubAction
        {
            Key = "cw.markpanels",
            Group = Tab,
            Icon = "#",
            Title = "Mark panels by wall, row, column",
            Categories = WallPanelCats,
            Description = "Write a mark per panel from its wall and grid position. Tokens: {Wall} (the wall's mark, or its id) {Row} {Col} {Row:00} {Col:00} plus {Type} {Family} {Level} {AnyParam}. Rows count from the bottom, columns from the wall start.",
            Inputs =
            {
                new HubParamInput("param", "Parameter", "Mark", required: true),
                new HubTextInput("pattern", "Pattern", "{Wall}-{Row:02}-{Col:02}", required: true)
            },
            Preview = ctx =>
            {
                // Preview and Run both build the mark plan from scratch; only panels whose current
                // text differs from the new value are listed.
                var plan = MarkPlan(ctx, out var same, out var missing, out var other);
                return plan.Count == 0 ? "Nothing to write" :
                    $"Writes {HubRunContext.N(plan.Count, "mark")}\n" +
                    HubCompat.Lines(plan.Select(x => $"{L(x.Panel)} · {(x.Old.Length == 0 ? "(empty)" : x.Old)} → {x.New}"), 8, "→ ") +
                    Sk(same, "already right") + Sk(other, "not in a curtain wall") + Sk(missing, "no such text parameter");
            },
            Run = ctx =>
            {
                var pName = ctx.RequireText("param");
                var plan = MarkPlan(ctx, out var same, out var missing, out var other);
                int done = 0; var failures = new List<string>();
                foreach (var x in plan)
                {
                    try
                    {
                        // Parameter.Set returning false is recorded as a refusal rather than an
                        // exception.
                        if (x.Param.Set(x.New)) { done++; ctx.Log(L(x.Panel), $"{pName}: {x.Old} → {x.New}"); }
                        else HubCompat.Fail(failures, x.Panel, "refused");
                    }
                    catch (Exception ex) { HubCompat.Fail(failures, x.Panel, ex); }
                }
                return $"Wrote {HubRunContext.N(done, "mark")}" + Sk(same, "already right") + Sk(other, "not in a curtain wall") +
                       Sk(missing, "no such text parameter") + HubCompat.Failures(failures);
            }
        });

        c.Add(new HubAction
        {
            Key = "cw.panelsizecheck",
            Group = Tab,
            Icon = "✓",
            Title = "Check panel sizes",
            ReadOnly = true,
            Categories = WallPanelCats,
            Description = $"Panels narrower / wider or shorter / taller than the allowed range ({u}, 0 = no limit). Offending panels (or their walls, when walls are the targets) are checked in the grid.",
            Inputs =
            {
                new HubNumberInput("wmin", "Minimum width", 0, 0, 1e9),
                new HubNumberInput("wmax", "Maximum width", Math.Round(RevitCompat.LengthToDisplay(doc, 6), 0), 0, 1e9),
                new HubNumberInput("hmin", "Minimum height", 0, 0, 1e9),
                new HubNumberInput("hmax", "Maximum height", Math.Round(RevitCompat.LengthToDisplay(doc, 13), 0), 0, 1e9)
            },
            Run = ctx =>
            {
                // A limit of 0 disables that bound. Each comparison allows 1e-6 of slack, so a
                // panel exactly at a limit passes.
                var wMin = ctx.Length("wmin"); var wMax = ctx.Length("wmax"); var hMin = ctx.Length("hmin"); var hMax = ctx.Length("hmax");
                var panels = Members(ctx, true, false, out var other);
                var lines = new List<string>(); var bad = new List<Element>();
                int noSize = 0;
                foreach (var p in panels)
                {
                    // Panels without a usable width and height are counted as "no size" and are
                    // never reported as out of range.
                    if (!Size(p, out var w, out var h)) { noSize++; continue; }
                    var issues = new List<string>();
                    if (wMin > 0 && w < wMin - 1e-6) issues.Add($"width {ctx.Len(w)} < {ctx.Len(wMin)}");
                    if (wMax > 0 && w > wMax + 1e-6) issues.Add($"width {ctx.Len(w)} > {ctx.Len(wMax)}");
                    if (hMin > 0 && h < hMin - 1e-6) issues.Add($"height {ctx.Len(h)} < {ctx.Len(hMin)}");
                    if (hMax > 0 && h > hMax + 1e-6) issues.Add($"height {ctx.Len(h)} > {ctx.Len(hMax)}");
                    if (issues.Count > 0) { bad.Add(p); lines.Add($"{L(p)} · " + string.Join(", ", issues)); }
                }
                // Offending panels are passed on to be checked in the hub grid, either the panel
                // rows themselves or their host walls when those are loaded.
                CheckPanelsOrWalls(ctx, bad);
                return bad.Count == 0
                    ? $"All {HubRunContext.N(panels.Count - noSize, "panel")} within the range" + Sk(noSize, "no size") + Sk(other, "not curtain") + "."
                    : $"{bad.Count} of {HubRunContext.N(panels.Count, "panel")} outside the range, checked in the grid" + Sk(noSize, "no size") + Sk(other, "not curtain") + "\n" +
                      HubCompat.Lines(lines, 8, "→ ");
            }
        });

        c.Add(new HubAction
        {
            Key = "cw.emptypanels",
            Group = Tab,
            Icon = "⚠",
            Title = "Find empty panels",
            ReadOnly = true,
            Categories = WallPanelCats,
            Description = "Panels of the Empty system panel type (holes in the facade) among the targets or inside the target curtain walls. Checked in the grid (panels, or their walls when walls are the targets).",
            Run = ctx =>
            {
                // Panels are counted as empty only by their type name: "Empty", compared
                // case-insensitively.
                var panels = Members(ctx, true, false, out var other);
                var found = new List<Element>();
                foreach (var p in panels)
                    if (ctx.Doc.GetElement(p.GetTypeId()) is ElementType et &&
                        string.Equals(et.Name, "Empty", StringComparison.OrdinalIgnoreCase))
                        found.Add(p);
                CheckPanelsOrWalls(ctx, found);
                if (found.Count == 0)
                    return $"No empty panels among {HubRunContext.N(panels.Count, "panel")}" + Sk(other, "not curtain") + ".";
                // Found panels are grouped by host wall id, with -1 for panels without a known
                // wall. Each group keeps its first panel so the wall label can be looked up again
                // for output.
                var byWall = found.GroupBy(e => WallOf(ctx, e)?.Id.RcValue() ?? -1)
                                  .Select(g => (Panel: g.First(), N: g.Count())).ToList();
                return $"{HubRunContext.N(found.Count, "empty panel")} in {HubRunContext.N(byWall.Count, "wall")}, checked in the grid" + Sk(other, "not curtain") + "\n" +
                       HubCompat.Lines(byWall.Select(x => $"{(WallOf(ctx, x.Panel) is Wall w ? L(w) : "(no wall)")} · {HubRunContext.N(x.N, "empty panel")}"), 8, "→ ");
            }
        });

        c.Add(new HubAction
        {
            Key = "cw.areabytype",
            Group = Tab,
            Icon = "Σ",
            Title = "Panel area by type",
            ReadOnly = true,
            Categories = WallPanelCats,
            Description = "Total panel area and count per panel type, optionally per wall, for the target panels or the panels of the target curtain walls.",
            Inputs = { new HubCheckInput("perwall", "Break down per wall") },
            Run = ctx =>
            {
                // Groups are keyed by type name, or by wall label plus type name when per wall is
                // ticked. Keys ignore case, so type names differing only in case share a group.
                var panels = Members(ctx, true, false, out var other);
                var per = ctx.Flag("perwall");
                var areas = new Dictionary<string, (int N, double Area)>(StringComparer.OrdinalIgnoreCase);
                double total = 0;
                foreach (var p in panels)
                {
                    var typeName = (ctx.Doc.GetElement(p.GetTypeId()) as ElementType)?.Name ?? "?";
                    if (per) typeName = (WallOf(ctx, p) is Wall w ? L(w) : "(no wall)") + " · " + typeName;
                    // Computed area is used when positive; otherwise width × height from Size. For
                    // example, 1.5 by 2 internal units gives 3. A panel with neither adds 0 but
                    // still counts.
                    var a = p.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0;
                    if (a <= 0 && Size(p, out var w0, out var h0)) a = w0 * h0;
                    total += a;
                    areas[typeName] = areas.TryGetValue(typeName, out var ex) ? (ex.N + 1, ex.Area + a) : (1, a);
                }
                return panels.Count == 0
                    ? "No panels among the targets" + Sk(other, "not curtain") + "."
                    : $"{HubRunContext.N(panels.Count, "panel")}, {RevitCompat.FormatArea(ctx.Doc, total)} in {HubRunContext.N(areas.Count, "group")}" + Sk(other, "not curtain") + "\n" +
                      HubCompat.Lines(areas.OrderByDescending(k => k.Value.Area).Select(k => $"{k.Key} · ×{k.Value.N} · {RevitCompat.FormatArea(ctx.Doc, k.Value.Area)}"), 15, "→ ");
            }
        });
    }

    // ---- Panel planners ----

    sealed class Cell
    {
        /// <summary>
        /// One panel placed in its host wall's grid. Row and Col are 1-based ranks of its centre
        /// height and position along the wall. Rows and Cols are the cluster counts for all panels
        /// of that wall, not only the targeted ones.
        /// </summary>
        public Element Panel = null!;
        public Wall Wall = null!;
        public int Row, Col, Rows, Cols;
        public double W, H;
    }

    /// <summary>Panel type changes from the width × height rules.</summary>
    static List<(Element Element, ElementType To, string From)> SizePlan(HubRunContext ctx, out Dictionary<string, int> skipped)
    {
        // Rules returns key/value pairs; here each key must be "widthRange × heightRange", and a
        // malformed key aborts the whole plan with an exception.
        var rows = Rules(ctx.RequireText("rules"));
        if (rows.Count == 0) throw new HubActionException("Type at least one rule: width × height → type");

        var rules = rows.Select(r =>
        {
            // Keys split on x, × or X with any spaces around it; a key must give exactly two
            // parts, so "0-600 x *" works but a key without a separator is rejected.
            var parts = Regex.Split(r.Key, @"\s*[x×X]\s*");
            if (parts.Length != 2 || !TryRange(parts[0], out var wMin, out var wMax) || !TryRange(parts[1], out var hMin, out var hMax))
                throw new HubActionException($"Bad rule '{r.Key}': use width-range × height-range, e.g. 0-600 × *");
            return (wMin, wMax, hMin, hMax, target: r.Value);
        }).ToList();

        var types = PanelTypes(ctx.Doc);
        skipped = new Dictionary<string, int>();
        var plan = new List<(Element, ElementType, string)>();

        int other;
        foreach (var p in Members(ctx, true, false, out other))
        {
            if (!Size(p, out var w, out var h)) { Bump(skipped, "no size"); continue; }
            // Sizes are converted to display units so they compare against the numbers the user
            // typed. A 500 by 1000 panel in millimetres matches "0-600 × *" but not "600-1500 ×
            // 0-1200".
            double wd = RevitCompat.LengthToDisplay(ctx.Doc, w), hd = RevitCompat.LengthToDisplay(ctx.Doc, h);
            // With no matching rule, FirstOrDefault yields a default tuple whose target is null,
            // and Add records that as "no matching rule".
            var target = rules.FirstOrDefault(r => wd >= r.wMin - 1e-6 && wd <= r.wMax + 1e-6 && hd >= r.hMin - 1e-6 && hd <= r.hMax + 1e-6).target;
            Add(ctx, plan, skipped, p, target, types);
        }
        // The count of targets that were not curtain elements is merged into the skip reasons
        // shown in the summary.
        if (other > 0) skipped["not curtain"] = other;
        return plan;
    }

    static List<(Element Element, ElementType To, string From)> PositionPlan(HubRunContext ctx, out Dictionary<string, int> skipped)
    {
        var rows = Rules(ctx.RequireText("rules"));
        if (rows.Count == 0) throw new HubActionException("Type at least one rule: position → type");

        var types = PanelTypes(ctx.Doc);
        skipped = new Dictionary<string, int>();
        var plan = new List<(Element, ElementType, string)>();

        int other;
        foreach (var cell in Cells(ctx, out other))
        {
            // Each cell gets these tags: "row N", "col N", "column N" and "*", plus position
            // words. A one-row wall therefore tags every panel both bottom and top, and every
            // panel of a one-row or one-column wall is edge.
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "row " + cell.Row, "col " + cell.Col, "column " + cell.Col, "*" };
            if (cell.Row == 1) tags.Add("bottom");
            if (cell.Row == cell.Rows) tags.Add("top");
            if (cell.Col == 1) tags.Add("left");
            if (cell.Col == cell.Cols) tags.Add("right");
            if (cell.Row == 1 || cell.Row == cell.Rows || cell.Col == 1 || cell.Col == cell.Cols) tags.Add("edge");
            else tags.Add("interior");
            var target = rows.FirstOrDefault(r =>
            {
                // Runs of whitespace in the key are collapsed first, so "row  2" matches the tag
                // "row 2".
                var key = Regex.Replace(r.Key.Trim(), @"\s+", " ");
                // The whole key is tried as one tag first, because "row 2" split into words would
                // fail; otherwise every space- or plus-separated word must be a tag, as in "bottom
                // left" or "top + edge".
                return tags.Contains(key) || key.Split(' ', '+').Where(t => t.Length > 0).All(tags.Contains);
            }).Value;
            Add(ctx, plan, skipped, cell.Panel, target, types);
        }
        if (other > 0) skipped["not in a curtain wall"] = other;
        return plan;
    }

    static List<(Element Element, ElementType To, string From)> MullionPlan(HubRunContext ctx, out Dictionary<string, int> skipped)
    {
        var rows = Rules(ctx.RequireText("rules"));
        if (rows.Count == 0) throw new HubActionException("Type at least one rule: direction → type");

        // Mullion rules can name only mullion-category element types; wall types are not offered
        // here, unlike the panel planners.
        var types = new FilteredElementCollector(ctx.Doc).OfCategory(BuiltInCategory.OST_CurtainWallMullions)
            .WhereElementIsElementType().Cast<ElementType>().ToList();
        skipped = new Dictionary<string, int>();
        var plan = new List<(Element, ElementType, string)>();

        int other;
        foreach (var m in Members(ctx, false, true, out other))
        {
            var tags = MullionTags(ctx, m);
            if (tags == null) { Bump(skipped, "no location"); continue; }
            // A key of just "*" matches every mullion. Other keys split on space, plus or comma,
            // and every non-empty word must be among the mullion's tags.
            var target = rows.FirstOrDefault(r => r.Key.Trim() == "*" || r.Key.Split(' ', '+', ',').Select(k => k.Trim()).Where(k => k.Length > 0).All(tags.Contains)).Value;
            Add(ctx, plan, skipped, m, target, types);
        }
        if (other > 0) skipped["not curtain"] = other;
        return plan;
    }

    /// <summary>
    /// Builds the mark values for targeted panels in order of wall id, then row, then column. It
    /// counts panels whose value is unchanged (same) and panels lacking a writable text parameter
    /// of that name (missing).
    /// </summary>
    static List<(Element Panel, Parameter Param, string Old, string New)> MarkPlan(HubRunContext ctx, out int same, out int missing, out int other)
    {
        var pName = ctx.RequireText("param");
        var pattern = ctx.RequireText("pattern");
        same = 0; missing = 0;
        // Matches {Row}, {Col} or {Wall} with an optional digit count, ignoring case; other tokens
        // are left for the expansion step below.
        var re = new Regex(@"\{(Row|Col|Wall)(?::(\d+))?\}", RegexOptions.IgnoreCase);
        var plan = new List<(Element, Parameter, string, string)>();

        foreach (var cell in Cells(ctx, out other).OrderBy(c => c.Wall.Id.RcValue()).ThenBy(c => c.Row).ThenBy(c => c.Col))
        {
            var wallMark = cell.Wall.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
            // The wall's Mark is used when it is non-empty; otherwise the wall's id number stands
            // in for it.
            if (string.IsNullOrEmpty(wallMark)) wallMark = cell.Wall.Id.RcValue().ToString();
            var value = re.Replace(pattern, m =>
            {
                var kind = m.Groups[1].Value.ToLowerInvariant();
                if (kind == "wall") return wallMark;
                var n = kind == "row" ? cell.Row : cell.Col;
                // The digits set a zero-padded width: {Row:02} becomes format "00", so row 3
                // becomes "03" and row 12 stays "12".
                return m.Groups[2].Success ? n.ToString(new string('0', int.Parse(m.Groups[2].Value))) : n.ToString();
            });
            // Only after the grid tokens are replaced is the text handed to DataActions.Expand
            // with the panel.
            value = DataActions.Expand(ctx.Doc, cell.Panel, value);
            var param = cell.Panel.LookupParameter(pName);
            // A parameter that is missing, read-only or not text storage is counted as missing and
            // gets no plan entry.
            if (param == null || param.IsReadOnly || param.StorageType != StorageType.String) { missing++; continue; }
            var old = param.AsString() ?? "";
            if (old == value) { same++; continue; }
            plan.Add((cell.Panel, param, old, value));
        }
        return plan;
    }

    /// <summary>
    /// Shared final step of the type planners: it resolves the rule's target type and either adds a
    /// plan entry or counts one skip reason for the element.
    /// </summary>
    static void Add(HubRunContext ctx, List<(Element, ElementType, string)> plan, Dictionary<string, int> skipped,
                    Element e, string? target, List<ElementType> types)
    {
        if (target == null) { Bump(skipped, "no matching rule"); return; }
        // Names match case-insensitively as the type name alone, "Family : Type" or "Family:Type".
        // The first match in the list order wins, so a bare name shared by two families resolves
        // to whichever comes first.
        var to = types.FirstOrDefault(x => string.Equals(x.Name, target, StringComparison.OrdinalIgnoreCase) ||
                                           string.Equals($"{x.FamilyName} : {x.Name}", target, StringComparison.OrdinalIgnoreCase) ||
                                           string.Equals($"{x.FamilyName}:{x.Name}", target, StringComparison.OrdinalIgnoreCase));
        if (to == null) { Bump(skipped, $"type '{target}' not found"); return; }
        if (e.GetTypeId() == to.Id) { Bump(skipped, "already right"); return; }
        // A pinned element is planned only when the "unpin" box is ticked; ApplyTypes then unpins
        // it before changing the type.
        if (e.Pinned && !ctx.Flag("unpin")) { Bump(skipped, "pinned - tick the box"); return; }
        // The old type name is captured now, so the log and preview show it even after the type
        // changes.
        plan.Add((e, to, (ctx.Doc.GetElement(e.GetTypeId()) as ElementType)?.Name ?? "?"));
    }

    static string TypePlanText(HubRunContext ctx, List<(Element Element, ElementType To, string From)> plan, string noun, Dictionary<string, int> skipped)
    {
        // Skip reasons are appended in dictionary order, each with its count; the changes list
        // shows at most 8 lines.
        var sk = string.Concat(skipped.Select(k => Sk(k.Value, k.Key)));
        return plan.Count == 0 ? "Nothing to change" + sk :
            $"Changes {HubRunContext.N(plan.Count, noun)}" + sk + "\n" +
            HubCompat.Lines(plan.Select(x => $"{L(x.Element)} · {x.From} → {x.To.Name}"), 8, "→ ");
    }

    static string ApplyTypes(HubRunContext ctx, List<(Element Element, ElementType To, string From)> plan, string noun, Dictionary<string, int> skipped)
    {
        int done = 0; var failures = new List<string>();
        foreach (var (e, to, from) in plan)
        {
            try
            {
                // Unpinning comes first, because pinned elements cannot be retyped. The plan only
                // contains pinned elements when the unpin box was ticked.
                if (e.Pinned) e.Pinned = false;
                // IsValidType is checked before the change, so a type that does not fit the
                // element becomes a recorded failure rather than an exception.
                if (!e.IsValidType(to.Id)) { HubCompat.Fail(failures, e, "type not valid"); continue; }
                // An inactive FamilySymbol is activated before use, as Revit requires symbols to
                // be active before elements can use them.
                if (to is FamilySymbol fs && !fs.IsActive) fs.Activate();
                e.ChangeTypeId(to.Id);
                done++;
                ctx.Log(L(e), $"type {from} → {to.Name}");
            }
            catch (Exception ex) { HubCompat.Fail(failures, e, ex); }
        }
        return $"Changed {HubRunContext.N(done, noun)}" + string.Concat(skipped.Select(k => Sk(k.Value, k.Key))) + HubCompat.Failures(failures);
    }

    // ---- Host lookup and grid geometry ----

    static Dictionary<long, Wall>? _map;
    /// <summary>
    /// Cache from panel and mullion id values to their host curtain wall, valid only for the
    /// document stored alongside it; Members resets it, so each run sees current grids.
    /// </summary>
    static Document? _mapDoc;

    static Dictionary<long, Wall> Map(HubRunContext ctx)
    {
        // The cache is reused only for the same Document instance; a different document triggers a
        // full rebuild.
        if (_map != null && ReferenceEquals(_mapDoc, ctx.Doc)) return _map;
        var map = new Dictionary<long, Wall>();
        foreach (var w in new FilteredElementCollector(ctx.Doc).OfClass(typeof(Wall)).Cast<Wall>())
        {
            CurtainGrid? grid = null;
            // Walls whose CurtainGrid throws or is null are skipped, and a failure while listing
            // one wall's ids leaves the ids added so far in the map.
            try { grid = w.CurtainGrid; } catch { }
            if (grid == null) continue;
            try
            {
                foreach (var pid in grid.GetPanelIds()) map[pid.RcValue()] = w;
                foreach (var mid in grid.GetMullionIds()) map[mid.RcValue()] = w;
            }
            catch { }
        }
        _map = map;
        _mapDoc = ctx.Doc;
        return map;
    }

    /// <summary>
    /// Returns null for elements that are in no curtain grid of the document, for example panels
    /// whose host wall is not a curtain wall.
    /// </summary>
    static Wall? WallOf(HubRunContext ctx, Element e) => Map(ctx).TryGetValue(e.Id.RcValue(), out var w) ? w : null;

    /// <summary>Target panels/mullions, expanded from wall targets through their curtain grid.</summary>
    static List<Element> Members(HubRunContext ctx, bool panels, bool mullions, out int other)
    {
        // Clearing the cache here is what forces WallOf to rebuild the map after edits made by
        // earlier runs.
        _map = null;
        var seen = new HashSet<long>();
        var list = new List<Element>();
        other = 0;
        foreach (var e in ctx.Targets)
        {
            // A wall target is expanded to its panels and/or mullions, as the flags request; a
            // wall without a curtain grid counts as other.
            if (e is Wall wall)
            {
                CurtainGrid? grid = null;
                try { grid = wall.CurtainGrid; } catch { }
                if (grid == null) { other++; continue; }
                var ids = new List<ElementId>();
                if (panels) ids.AddRange(grid.GetPanelIds());
                if (mullions) ids.AddRange(grid.GetMullionIds());
                foreach (var id in ids)
                {
                    var el = ctx.Doc.GetElement(id);
                    // Id values seen before are skipped, so a panel targeted directly and also
                    // through its wall appears once.
                    if (el != null && seen.Add(id.RcValue())) list.Add(el);
                }
            }
            else if ((RevitCompat.IsCategory(e, BuiltInCategory.OST_CurtainWallPanels) && panels) ||
                     (RevitCompat.IsCategory(e, BuiltInCategory.OST_CurtainWallMullions) && mullions))
            {
                if (seen.Add(e.Id.RcValue())) list.Add(e);
            }
            else other++;
        }
        return list;
    }

    static List<Cell> Cells(HubRunContext ctx, out int other)
    {
        var panels = Members(ctx, true, false, out other);
        var cells = new List<Cell>();
        // Targeted panels are grouped by host wall. Panels with no known wall are added to the
        // other count and get no cell.
        foreach (var byWall in panels.GroupBy(p => WallOf(ctx, p)))
        {
            if (byWall.Key == null) { other += byWall.Count(); continue; }
            var wall = byWall.Key;
            var lc = wall.Location as LocationCurve;
            var grid = wall.CurtainGrid!;
            // Cluster panels by their position along + up the wall into grid cells.
            var pts = new List<(Element P, double Up, double Along)>();
            // Positions are gathered for every panel in the wall's grid, not just the targets, so
            // row and column counts describe the whole wall.
            foreach (var pid in grid.GetPanelIds())
            {
                var p = ctx.Doc.GetElement(pid);
                var bb = p?.get_BoundingBox(null);
                if (bb == null) continue;
                // The bounding-box centre stands for the panel position; panels without a bounding
                // box are left out of the clustering.
                var mid = (bb.Min + bb.Max) / 2;
                pts.Add((p!, mid.Z, Along(lc, mid)));
            }
            var rows = Clusters(pts.Select(a => a.Up), 0.1);
            // Rows cluster centre heights within 0.1; columns use 0.1 along straight walls and
            // 0.005 along other curve types.
            var cols = Clusters(pts.Select(a => a.Along), lc?.Curve is Line ? 0.1 : 0.005);
            var byWallSet = new HashSet<long>(byWall.Select(p => p.Id.RcValue()));
            foreach (var (p, up, along) in pts)
            {
                if (!byWallSet.Contains(p.Id.RcValue())) continue;
                // Width and height are stored as Size leaves them, which is 0 when neither
                // parameters nor bounding box give a value.
                Size(p, out var w, out var h);
                cells.Add(new Cell { Panel = p, Wall = wall, Row = Rank(rows, up) + 1, Col = Rank(cols, along) + 1, Rows = rows.Count, Cols = cols.Count, W = w, H = h });
            }
        }
        return cells;
    }

    /// <summary>
    /// Returns null when the element is not a Mullion or has no location curve. Otherwise it
    /// returns "vertical" or "horizontal", "*", any of start/end/top/bottom found, and "border" or
    /// "interior".
    /// </summary>
    static HashSet<string>? MullionTags(HubRunContext ctx, Element e)
    {
        Curve? curve = null;
        try { curve = (e as Mullion)?.LocationCurve; } catch { }
        if (curve == null) return null;
        var a = curve.GetEndPoint(0); var b = curve.GetEndPoint(1);
        var mid = curve.Evaluate(0.5, true);
        // This is the same rise-versus-plan-length test the grid report uses for grid lines.
        var vertical = Math.Abs(b.Z - a.Z) > Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { vertical ? "vertical" : "horizontal", "*" };
        var wall = WallOf(ctx, e);
        var bb = wall?.get_BoundingBox(null);
        var lc = wall?.Location as LocationCurve;
        bool border = false;
        // Without the host wall's bounding box or location curve, no border tags can be computed,
        // so the mullion is tagged interior.
        if (bb != null && lc != null)
        {
            if (vertical)
            {
                // Vertical mullions are compared with the wall curve's end parameters; within 0.2
                // of either end they get start or end.
                double u = Along(lc, mid), u0 = Along(lc, lc.Curve.GetEndPoint(0)), u1 = Along(lc, lc.Curve.GetEndPoint(1));
                if (Math.Abs(u - u0) < 0.2) { tags.Add("start"); border = true; }
                if (Math.Abs(u - u1) < 0.2) { tags.Add("end"); border = true; }
            }
            else
            {
                // Horizontal mullions are compared with the wall's bounding-box bottom and top
                // heights, also within 0.2.
                if (Math.Abs(mid.Z - bb.Min.Z) < 0.2) { tags.Add("bottom"); border = true; }
                if (Math.Abs(mid.Z - bb.Max.Z) < 0.2) { tags.Add("top"); border = true; }
            }
        }
        tags.Add(border ? "border" : "interior");
        return tags;
    }

    /// <summary>
    /// Marks rows in the hub grid for the offending elements: the panel itself when it is loaded,
    /// and its host wall when that is loaded; duplicates are removed first.
    /// </summary>
    static void CheckPanelsOrWalls(HubRunContext ctx, List<Element> bad)
    {
        var loaded = new HashSet<long>(ctx.LoadedIds.Select(i => i.RcValue()));
        var ids = new List<ElementId>();
        foreach (var p in bad)
        {
            if (loaded.Contains(p.Id.RcValue())) ids.Add(p.Id);
            if (WallOf(ctx, p) is { } w && loaded.Contains(w.Id.RcValue())) ids.Add(w.Id);
        }
        ctx.CheckRows(ids.Distinct());
    }

    /// <summary>
    /// Wall types are added to the panel-category types, so a panel rule may name a wall type as
    /// its target.
    /// </summary>
    static List<ElementType> PanelTypes(Document doc)
    {
        var list = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_CurtainWallPanels)
            .WhereElementIsElementType().Cast<ElementType>().ToList();
        list.AddRange(new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>());
        return list;
    }

    /// <summary>Panel width and height in internal units, from its parameters or else its bounding box.</summary>
    static bool Size(Element e, out double w, out double h)
    {
        // Width and height parameters are used when positive. Either missing value is filled from
        // the bounding box, with width taken as the plan diagonal: a box 3 by 4 in X and Y gives
        // width 5.
        w = 0; h = 0;
        var pw = e.get_Parameter(BuiltInParameter.CURTAIN_WALL_PANELS_WIDTH);
        var ph = e.get_Parameter(BuiltInParameter.CURTAIN_WALL_PANELS_HEIGHT);
        if (pw != null && pw.HasValue) w = pw.AsDouble();
        if (ph != null && ph.HasValue) h = ph.AsDouble();
        if (w <= 0 || h <= 0)
        {
            var bb = e.get_BoundingBox(null);
            if (bb == null) return false;
            if (h <= 0) h = bb.Max.Z - bb.Min.Z;
            if (w <= 0) w = Math.Sqrt(Math.Pow(bb.Max.X - bb.Min.X, 2) + Math.Pow(bb.Max.Y - bb.Min.Y, 2));
        }
        // False when either dimension is still not positive, for example a flat bounding box with
        // zero height.
        return w > 0 && h > 0;
    }

    /// <summary>Parameter of a point projected onto the wall's location curve, or X+Y when that fails.</summary>
    static double Along(LocationCurve lc, XYZ pt)
    {
        // Project returns the closest point's curve parameter; if the curve is missing or
        // projection fails, X+Y of the point serves as a rough ordering value.
        try { if (lc?.Curve != null && lc.Curve.Project(pt) is { } r) return r.Parameter; } catch { }
        return pt.X + pt.Y;
    }

    /// <summary>
    /// Sorts the values and starts a new centre whenever a value lies more than tol beyond the last
    /// centre. Values 0, 0.05, 0.12 and 3 with tol 0.1 give centres 0, 0.12 and 3; each centre is
    /// its cluster's smallest value.
    /// </summary>
    static List<double> Clusters(IEnumerable<double> values, double tol)
    {
        var sorted = values.OrderBy(v => v).ToList();
        var centers = new List<double>();
        foreach (var v in sorted)
            if (centers.Count == 0 || v - centers[^1] > tol) centers.Add(v);
        return centers;
    }

    /// <summary>
    /// Index of the nearest centre; ties go to the lower index, and an empty list returns 0.
    /// </summary>
    static int Rank(List<double> centers, double v)
    {
        int best = 0;
        for (int i = 1; i < centers.Count; i++)
            if (Math.Abs(centers[i] - v) < Math.Abs(centers[best] - v)) best = i;
        return best;
    }

    /// <summary>
    /// Positions are sorted into gaps, and consecutive gaps within 0.01 of each other are
    /// collapsed. Positions 0, 5, 10, 15 and 17 give gaps 5, 5, 5, 2, shown as "5 ×3, 2" in display
    /// form.
    /// </summary>
    static string Spacings(HubRunContext ctx, List<double> pos, LocationCurve? lc)
    {
        // Fewer than two lines gives no gaps, so nothing is shown after the count.
        if (pos.Count < 2) return "";
        var srt = pos.OrderBy(p => p).ToList();
        var gaps = new List<double>();
        for (int i = 1; i < srt.Count; i++) gaps.Add(srt[i] - srt[i - 1]);
        // Along a non-line wall curve the positions are curve parameters, so only the bay count is
        // reported.
        if (lc != null && lc.Curve is not Line) return $"({HubRunContext.N(gaps.Count, "bay")})";
        var groups = new List<string>();
        for (int i = 0; i < gaps.Count; i++)
        {
            int n = 1;
            // Each gap is compared with the one before it, so a slow drift of small differences
            // can merge gaps whose first and last differ by more than 0.01.
            while (i + 1 < gaps.Count && Math.Abs(gaps[i + 1] - gaps[i]) < 0.01) { n++; i++; }
            groups.Add(ctx.Len(gaps[i]) + (n > 1 ? " ×" + n : ""));
        }
        // At most 8 spacing groups are listed, with an ellipsis when there are more.
        return "@ " + string.Join(", ", groups.Take(8)) + (groups.Count > 8 ? " …" : "");
    }

    // ---- Rule parsing ----

    static void Bump(Dictionary<string, int> d, string k) => d[k] = d.TryGetValue(k, out var n) ? n + 1 : 1;

    /// <summary>
    /// Parses one rule per line. Blank lines and lines starting with # are ignored, and lines
    /// without a separator, or with an empty side, are dropped without error.
    /// </summary>
    static List<KeyValuePair<string, string>> Rules(string text)
    {
        var list = new List<KeyValuePair<string, string>>();
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            int idx = -1, len = 0;
            // Separators are tried in this fixed order, and the first one found past position 0
            // wins. A line with both "->" and "=" splits at "->" even when "=" comes earlier.
            foreach (var sep in new[] { "->", "→", "\t", "=" })
            {
                var i = line.IndexOf(sep, StringComparison.Ordinal);
                if (i > 0) { idx = i; len = sep.Length; break; }
            }
            if (idx < 0) continue;
            var key = line[..idx].Trim();
            var value = line[(idx + len)..].Trim();
            if (key.Length > 0 && value.Length > 0) list.Add(new(key, value));
        }
        return list;
    }

    /// <summary>
    /// Parses "min-max", "*", "*-max", "min-*" or a single number, which sets both bounds to that
    /// number. A missing side means no bound.
    /// </summary>
    static bool TryRange(string key, out double lo, out double hi)
    {
        lo = double.MinValue; hi = double.MaxValue;
        var k = key.Trim();
        if (k == "*") return true;
        // The dash search starts at index 1, so a leading minus is read as a sign: "-5-10" gives
        // -5 to 10.
        int dash = k.IndexOf('-', 1);
        var a = dash < 0 ? k : k[..dash].Trim();
        var b = dash < 0 ? k : k[(dash + 1)..].Trim();
        bool ok1 = a == "*" || double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out lo);
        bool ok2 = b == "*" || double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out hi);
        // TryParse has already written its out value by this point, so star bounds are reset to
        // the open limits here.
        if (a == "*") lo = double.MinValue;
        if (b == "*") hi = double.MaxValue;
        return ok1 && ok2;
    }
}
