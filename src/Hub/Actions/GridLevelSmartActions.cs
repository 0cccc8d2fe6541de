/*
 * Registers ten grid and level actions into the catalog passed to Register. Each action is a
 * HubAction whose inputs are read through HubRunContext. Every action with a Preview calls the
 * same private plan builder in Preview and in Run, so both work from one list computed from the
 * current inputs and model. Check actions only mark rows with CheckRows and return a report. Edit
 * actions walk their plan with a try/catch per item, so one failing element is added to the
 * failure text and the rest still run. Private helpers below handle pattern parsing, letter
 * naming, name tokens, extent geometry and two-pass renaming.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions
{
    /// <summary>Check and edit actions for grids and levels: regular spacing patterns, extents, storey rules, naming patterns and elevation cleanup.</summary>
    internal static class GridLevelSmartActions
    {
        /// <summary>
        /// Shared group label, so every action registered here is listed under the same heading.
        /// </summary>
        private const string GridsLevels = "Grids & levels";
        /// <summary>
        /// Category filters for the action list: grid-only actions use GridCats and level-only
        /// actions use LevelCats; grid.propagate joins both.
        /// </summary>
        private static readonly BuiltInCategory[] GridCats = { BuiltInCategory.OST_Grids };
        private static readonly BuiltInCategory[] LevelCats = { BuiltInCategory.OST_Levels };

        private static string L(Element e) => HubCompat.Label(e);
        /// <summary>
        /// Shorthand for the skipped-count suffix that every result and preview message appends,
        /// with the reason text for that count.
        /// </summary>
        private static string Sk(int n, string why) => HubCompat.Skipped(n, why);
        /// <summary>
        /// Classifies a straight grid by its dominant axis: a direction with |dY| &gt;= |dX| counts
        /// as vertical, so an exact 45° line such as (1,1) is treated as vertical, and (2,1) as
        /// horizontal.
        /// </summary>
        private static bool IsVertical(Line l) { var d = l.GetEndPoint(1) - l.GetEndPoint(0); return Math.Abs(d.Y) >= Math.Abs(d.X); }

        public static void Register(HubActionCatalog c, Document doc)
        {
            // The unit label is read once here and baked into descriptions and input captions, so
            // they show the document's length unit at registration time.
            string lu = RevitCompat.LengthUnitLabel(doc);
            // Snapshot of the grids at registration, sorted by name ignoring case, offered as
            // origins for new grid runs; grids added later do not appear until the actions are
            // registered again.
            var origins = new FilteredElementCollector(doc).OfClass(typeof(Grid)).Cast<Grid>().OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).Select(g => new HubChoice(g.Name, g.Id)).ToList();
            // The first choice carries a null id; GridSpacingPlan treats a null or unusable origin
            // id as coordinate 0.
            origins.Insert(0, new HubChoice("Project origin (0,0)", null));

            // ---------------------------------------------------------------------
            // grid.fromspacing - create a run of grids from a spacing pattern
            // ---------------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "grid.fromspacing",
                Group = GridsLevels,
                Icon = "⊞",
                Title = "Grids from a spacing pattern",
                Categories = GridCats,
                NeedsTargets = false,
                Description = "Create a run of grids from a spacing pattern in " + lu + ", e.g. 3×8000, 6000, 2×7500 (× or x or *). Vertical grids step along X from an origin grid (or 0,0) plus a start offset; horizontal ones step along Y. Names run as letters or numbers from the start; the first grid sits at the start offset.",
                Inputs =
                {
                    new HubChoiceInput("dir", "Direction", HubChoice.Of("Vertical grids (step along X)", "Horizontal grids (step along Y)"), 0, true),
                    new HubChoiceInput("origin", "Origin", origins, 0, true),
                    new HubNumberInput("offset", "Start offset (" + lu + ")", 0, double.MinValue, double.MaxValue),
                    new HubTextInput("pattern", "Spacing pattern", "3×8000, 6000", true),
                    new HubChoiceInput("style", "Names", HubChoice.Of("Letters A, B, C", "Numbers 1, 2, 3"), 0, true),
                    new HubTextInput("start", "Start name", "A", true),
                    new HubNumberInput("length", "Grid length (" + lu + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 100), 0), 0.001, 1e9),
                    new HubNumberInput("lenoff", "Length start offset (" + lu + ")", 0, double.MinValue, double.MaxValue)
                },
                Preview = ctx =>
                {
                    // The preview runs the same plan builder as Run, so the listed names and
                    // positions are what Run will create as long as nothing changes in between.
                    var plan = GridSpacingPlan(ctx, out var exists);
                    // Each planned grid is listed with the axis it is fixed on: X for vertical
                    // grids, Y for horizontal ones.
                    return "Creates " + HubRunContext.N(plan.Count, "grid") + Sk(exists, "name already used") + "\n" + HubCompat.Lines(plan.Select(x => x.name + " at " + (x.vertical ? "X " : "Y ") + ctx.Len(x.pos)));
                },
                Run = ctx =>
                {
                    // The plan is rebuilt rather than taken from the preview, so the
                    // name-collision checks see the model as it is when Run starts.
                    var plan = GridSpacingPlan(ctx, out var exists);
                    // An empty plan throws so the user sees why nothing happened, including how
                    // many names were already in use.
                    if (plan.Count == 0) throw new HubActionException("Nothing to create" + Sk(exists, "name already used"));
                    int made = 0; var errors = new List<string>();
                    foreach (var p in plan)
                        try
                        {
                            // A vertical grid keeps X fixed at pos and runs in Y from a to b; a
                            // horizontal one keeps Y fixed and runs in X. Both lie at Z = 0.
                            Line ln = p.vertical
                                ? Line.CreateBound(new XYZ(p.pos, p.a, 0), new XYZ(p.pos, p.b, 0))
                                : Line.CreateBound(new XYZ(p.a, p.pos, 0), new XYZ(p.b, p.pos, 0));
                            // The grid is created first and then renamed, since Grid.Create takes
                            // only the curve.
                            var g = Grid.Create(ctx.Doc, ln); g.Name = p.name;
                            made++; ctx.Log(L(g), "created at " + ctx.Len(p.pos));
                        }
                        catch (Exception ex) { errors.Add(p.name + ": " + HubCompat.Friendly(ex)); }
                    // made counts only grids whose creation, naming and logging all succeeded; the
                    // rest appear in the failure text.
                    return "Created " + HubRunContext.N(made, "grid") + Sk(exists, "name already used") + HubCompat.Failures(errors);
                }
            });

            // ---------------------------------------------------------------------
            // level.fromlist - create levels from a list or a pattern
            // ---------------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "level.fromlist",
                Group = GridsLevels,
                Icon = "☰",
                Title = "Levels from a list",
                Categories = LevelCats,
                NeedsTargets = false,
                Description = "Create levels from a list, one per line: Name = elevation (" + lu + "), or a pattern Base, Count × Height (e.g. 0, 12 × 3600 with names from the name pattern, tokens {n} and {Elev}). Existing names and elevations are skipped. Optionally creates a floor plan and a ceiling plan per level.",
                Inputs =
                {
                    new HubTextInput("list", "Levels (Name = elevation per line) or Base, Count × Height", "L01 = 0\nL02 = 3600\nL03 = 7200", true),
                    new HubTextInput("namepat", "Name pattern for the × form", "L{n:00}", false),
                    new HubNumberInput("first", "First number for {n}", 1, 0, 9999),
                    new HubCheckInput("plans", "Create floor plans"),
                    new HubCheckInput("ceil", "Create ceiling plans"),
                    new HubCheckInput("story", "Building storey", true)
                },
                Preview = ctx =>
                {
                    // The three out counts are kept apart because a parsed line is counted under
                    // at most one of duplicate name, duplicate elevation or unreadable.
                    var plan = LevelListPlan(ctx, out int dupName, out int dupElev, out int bad);
                    // The optional plan-view parts are announced only from the checkboxes; whether
                    // a matching view type exists is not known until Run.
                    return "Creates " + HubRunContext.N(plan.Count, "level") + (ctx.Flag("plans") ? " + floor plans" : "") + (ctx.Flag("ceil") ? " + ceiling plans" : "") + Sk(dupName, "name exists") + Sk(dupElev, "elevation exists") + Sk(bad, "unreadable line") + "\n" + HubCompat.Lines(plan.Select(x => x.name + " · " + ctx.Len(x.elev)));
                },
                Run = ctx =>
                {
                    var plan = LevelListPlan(ctx, out int dupName, out int dupElev, out int bad);
                    // With nothing to create, Run throws and repeats all three skip reasons so the
                    // user can see which ones removed every line.
                    if (plan.Count == 0) throw new HubActionException("Nothing to create" + Sk(dupName, "name exists") + Sk(dupElev, "elevation exists") + Sk(bad, "unreadable line"));
                    bool plans = ctx.Flag("plans"), ceil = ctx.Flag("ceil"), story = ctx.Flag("story");
                    // The first floor-plan and ceiling-plan view family types found are used; when
                    // the document has none, the matching views are skipped without an error.
                    var planType = PlanType(ctx.Doc, ViewFamily.FloorPlan);
                    var ceilType = PlanType(ctx.Doc, ViewFamily.CeilingPlan);
                    int made = 0, views = 0; var errors = new List<string>();
                    foreach (var p in plan)
                        try
                        {
                            // Level.Create takes the elevation in internal units, which
                            // LevelListPlan has already converted; the level counts as made before
                            // any view is attempted.
                            var lv = Level.Create(ctx.Doc, p.elev); lv.Name = p.name; made++;
                            // The building-storey flag is best effort: a missing parameter is
                            // skipped by the null-conditional, and any error from Set is ignored
                            // so the level itself still counts.
                            try { lv.get_Parameter(BuiltInParameter.LEVEL_IS_BUILDING_STORY)?.Set(story ? 1 : 0); } catch { }
                            // A failed plan view adds its own error line, but the level stays
                            // created and counted.
                            if (plans && planType != null) try { ViewPlan.Create(ctx.Doc, planType, lv.Id); views++; } catch (Exception ex) { errors.Add(p.name + " floor plan: " + HubCompat.Friendly(ex)); }
                            if (ceil && ceilType != null) try { ViewPlan.Create(ctx.Doc, ceilType, lv.Id); views++; } catch (Exception ex) { errors.Add(p.name + " ceiling plan: " + HubCompat.Friendly(ex)); }
                            ctx.Log(L(lv), "created at " + ctx.Len(p.elev));
                        }
                        catch (Exception ex) { errors.Add(p.name + ": " + HubCompat.Friendly(ex)); }
                    // The view count is mentioned only when at least one plan was made.
                    return "Created " + HubRunContext.N(made, "level") + (views > 0 ? " and " + HubRunContext.N(views, "plan view") : "") + Sk(dupName, "name exists") + Sk(dupElev, "elevation exists") + Sk(bad, "unreadable line") + HubCompat.Failures(errors);
                }
            });

            // ---------------------------------------------------------------------
            // level.consistency - flag odd storey heights, duplicate elevations, order and missing pieces
            // ---------------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "level.consistency",
                Group = GridsLevels,
                Icon = "✓",
                Title = "Level consistency check",
                Categories = LevelCats,
                ReadOnly = true,
                Description = "Checks the target levels: storey heights outside the min / max (" + lu + "), duplicate elevations, names out of order against elevation, and levels without a plan view. Offending levels are checked in the grid.",
                Inputs =
                {
                    new HubNumberInput("min", "Minimum storey height (" + lu + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 8), 0), 0, 1e9),
                    new HubNumberInput("max", "Maximum storey height (" + lu + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 20), 0), 0, 1e9)
                },
                Run = ctx =>
                {
                    // Both limits are read through ctx.Length, like the other length inputs, and
                    // are compared with raw differences of Level.Elevation below.
                    double min = ctx.Length("min"), max = ctx.Length("max");
                    // Only Level targets are checked, sorted from lowest to highest, so each
                    // level's next higher neighbour is the next entry in the list.
                    var levels = ctx.Targets.OfType<Level>().OrderBy(l => l.Elevation).ToList();
                    if (levels.Count == 0) throw new HubActionException("No levels among the targets");
                    // Ids of levels that generate at least one non-template plan view of any kind;
                    // a level with only a template or no plan view gets the "no plan view" flag.
                    var withViews = new HashSet<long>(new FilteredElementCollector(ctx.Doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(v => !v.IsTemplate && v.GenLevel != null).Select(v => v.GenLevel.Id.RcValue()));
                    // Maps a level id to every reason found for it, so one level can collect
                    // several issues and appears once in the report.
                    var bad = new Dictionary<long, List<string>>();
                    // Creates the reason list for a level the first time it is flagged.
                    void Flag(Level l, string why) { if (!bad.TryGetValue(l.Id.RcValue(), out var list)) bad[l.Id.RcValue()] = list = new List<string>(); list.Add(why); }
                    var report = new List<string>();
                    for (int i = 0; i < levels.Count; i++)
                    {
                        var l = levels[i];
                        // The storey height belongs to the lower level of each pair, so the
                        // topmost level never gets a height flag.
                        if (i + 1 < levels.Count)
                        {
                            double h = levels[i + 1].Elevation - l.Elevation;
                            // Equal elevations are tested first, so a zero gap is reported as a
                            // duplicate and never as too low. Example: levels at 3600 and 3600
                            // flag the first one as "same elevation as" the second.
                            if (h < 1e-6) Flag(l, "same elevation as " + levels[i + 1].Name);
                            else if (h < min) Flag(l, "storey " + ctx.Len(h) + " below minimum");
                            else if (h > max) Flag(l, "storey " + ctx.Len(h) + " above maximum");
                        }
                        if (!withViews.Contains(l.Id.RcValue())) Flag(l, "no plan view");
                    }
                    // Levels are sorted again by name in natural order and compared position by
                    // position with elevation order; any position where the two orders differ
                    // flags the level at that elevation rank.
                    var byName = levels.OrderBy(l => l.Name, new NaturalComparer()).ToList();
                    // Example: names L1, L2, L10 at rising elevations match, because natural order
                    // puts L2 before L10; if L2 and L10 swapped elevations, both would be flagged.
                    for (int i = 0; i < levels.Count; i++) if (byName[i].Id != levels[i].Id) Flag(levels[i], "name order ≠ elevation order");
                    // Report lines follow elevation order, each with the level's elevation and all
                    // its reasons joined.
                    foreach (var l in levels) if (bad.TryGetValue(l.Id.RcValue(), out var issues)) report.Add(l.Name + " (" + ctx.Len(l.Elevation) + "): " + string.Join(", ", issues));
                    // Only flagged levels are checked in the grid, so the user can select exactly
                    // the offending rows.
                    ctx.CheckRows(levels.Where(l => bad.ContainsKey(l.Id.RcValue())).Select(l => l.Id));
                    // The all-clear message echoes the limits used, so the user can see which
                    // range was tested.
                    if (bad.Count == 0) return "All " + HubRunContext.N(levels.Count, "level") + " consistent (storeys " + ctx.Len(min) + " – " + ctx.Len(max) + ", plan views present, names in order)";
                    return HubRunContext.N(bad.Count, "level") + " with issues of " + levels.Count + " - checked in the grid\n" + HubCompat.Lines(report, 12);
                }
            });

            // ---------------------------------------------------------------------
            // grid.extents - make grids share the same start/end in 2D or in 3D
            // ---------------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "grid.extents",
                Group = GridsLevels,
                Icon = "↔",
                Title = "Align grid extents",
                Categories = GridCats,
                Description = "Make the target grids in each direction share the same start and end as the longest one. 2D: in the active view only (view-specific extents). 3D: model extents, every view that follows the model. Vertical and horizontal grids are handled separately.",
                Inputs = { new HubChoiceInput("mode", "Extents", HubChoice.Of("2D in active view", "3D model extents"), 0, true) },
                Preview = ctx => { var plan = ExtentsPlan(ctx, out int curved, out int notHere); return "Extends " + HubRunContext.N(plan.Count, "grid") + Sk(curved, "curved") + Sk(notHere, "not in the active view") + "\n" + HubCompat.Lines(plan.Select(x => x.grid.Name + " · " + ctx.Len(x.before) + " → " + ctx.Len(x.line.Length))); },
                Run = ctx =>
                {
                    // The mode is told apart by the leading "2D" of the choice text; any other
                    // choice means model extents.
                    bool two = ctx.ChoiceText("mode").StartsWith("2D");
                    var view = ctx.ActiveView;
                    // The same plan as the preview: only grids whose extent would change, with the
                    // new line already built.
                    var plan = ExtentsPlan(ctx, out int curved, out int notHere);
                    int done = 0; var errors = new List<string>();
                    foreach (var p in plan)
                        try
                        {
                            // Both ends are switched to view-specific before the curve is set, so
                            // the new line applies to this view only and the model extents stay as
                            // they were.
                            if (two) { p.grid.SetDatumExtentType(DatumEnds.End0, view, DatumExtentType.ViewSpecific); p.grid.SetDatumExtentType(DatumEnds.End1, view, DatumExtentType.ViewSpecific); p.grid.SetCurveInView(DatumExtentType.ViewSpecific, view, p.line); }
                            else p.grid.SetCurveInView(DatumExtentType.Model, view, p.line);
                            // before is the length of the curve the plan started from, which is
                            // the view-specific curve in 2D mode when one was read.
                            done++; ctx.Log(L(p.grid), "extent " + ctx.Len(p.before) + " → " + ctx.Len(p.line.Length));
                        }
                        catch (Exception ex) { HubCompat.Fail(errors, p.grid, ex); }
                    return "Aligned the extents of " + HubRunContext.N(done, "grid") + Sk(curved, "curved") + Sk(notHere, "not in the active view") + HubCompat.Failures(errors);
                }
            });

            // ---------------------------------------------------------------------
            // grid.spacingreport - distances between consecutive grids, per direction
            // ---------------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "grid.spacingreport",
                Group = GridsLevels,
                Icon = "☰",
                Title = "Grid spacing report",
                Categories = GridCats,
                ReadOnly = true,
                Description = "Distance between consecutive target grids, per direction (vertical left → right, horizontal bottom → top), with the distinct spacings counted. Copied to the clipboard.",
                Run = ctx =>
                {
                    // GridLines counts curved grids over all grid targets before sorting by
                    // direction, so the count from this first call covers both directions and the
                    // second call's count is discarded.
                    var vert = GridLines(ctx.Targets, true, out int curved).OrderBy(x => x.pos).ToList();
                    // Each list is sorted by its fixed coordinate: vertical grids left to right by
                    // X, horizontal ones bottom to top by Y.
                    var horz = GridLines(ctx.Targets, false, out _).OrderBy(x => x.pos).ToList();
                    // Curved grids take no part, so targets with only curved grids end here.
                    if (vert.Count + horz.Count == 0) throw new HubActionException("No straight grids among the targets");
                    // Tab-separated text with CRLF line ends and a header row, suitable for
                    // pasting into a spreadsheet.
                    var sb = new StringBuilder("From\tTo\tSpacing\r\n");
                    var lines = new List<string>();
                    var counts = new Dictionary<string, int>();
                    // Both directions go through one loop; the tuple's first item is not used in
                    // the output.
                    foreach (var set in new[] { ("Vertical", vert), ("Horizontal", horz) })
                        for (int i = 0; i + 1 < set.Item2.Count; i++)
                        {
                            // Spacings are measured between the fixed coordinates of neighbours in
                            // sorted order, so n grids in a direction give n - 1 rows.
                            string d = ctx.Len(set.Item2[i + 1].pos - set.Item2[i].pos);
                            lines.Add(set.Item2[i].grid.Name + " → " + set.Item2[i + 1].grid.Name + " " + d);
                            sb.Append(set.Item2[i].grid.Name).Append('\t').Append(set.Item2[i + 1].grid.Name).Append('\t').Append(d).Append("\r\n");
                            // Spacings are tallied by their formatted text, so values that display
                            // the same string count as one distinct spacing.
                            counts[d] = counts.TryGetValue(d, out int n) ? n + 1 : 1;
                        }
                    // A clipboard failure is ignored; the report is still returned.
                    try { Clipboard.SetText(sb.ToString()); } catch { }
                    // The summary lists at most the six most frequent spacings, each with its
                    // count.
                    return HubRunContext.N(vert.Count, "vertical grid") + ", " + HubRunContext.N(horz.Count, "horizontal grid") + Sk(curved, "curved") + " · spacings: " + string.Join(", ", counts.OrderByDescending(k => k.Value).Take(6).Select(k => k.Key + " ×" + k.Value)) + " (copied)\n" + HubCompat.Lines(lines, 10);
                }
            });

            // ---------------------------------------------------------------------
            // grid.anglecheck - find non-orthogonal and duplicate grids
            // ---------------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "grid.anglecheck",
                Group = GridsLevels,
                Icon = "∠",
                Title = "Grid angle & duplicate check",
                Categories = GridCats,
                ReadOnly = true,
                Description = "Finds target grids that are not orthogonal (angle off X / Y beyond the tolerance in degrees), curved grids, duplicates on the same line and duplicate names. Offending grids are checked in the grid.",
                Inputs = { new HubNumberInput("tol", "Angle tolerance (°)", 0.1, 0, 45), new HubNumberInput("dist", "Duplicate distance (" + lu + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 0.05), 3), 0, 1e9) },
                Run = ctx =>
                {
                    // The tolerance is a plain number of degrees, while the duplicate distance is
                    // read as a length.
                    double tol = ctx.Number("tol"), dist = ctx.Length("dist");
                    var bad = new Dictionary<long, string>();
                    var grids = ctx.Targets.OfType<Grid>().ToList();
                    var lines = new List<(Grid grid, Line line)>();
                    foreach (var g in grids)
                    {
                        // Curved grids are flagged and left out of the angle and same-line tests,
                        // but still take part in the duplicate-name test.
                        if (!(g.Curve is Line l)) { bad[g.Id.RcValue()] = "curved"; continue; }
                        var d = (l.GetEndPoint(1) - l.GetEndPoint(0)).Normalize();
                        // Taking absolute values folds every direction into 0–90°, so a grid drawn
                        // either way along an axis gives the same angle.
                        double ang = Math.Atan2(Math.Abs(d.Y), Math.Abs(d.X)) * 180.0 / Math.PI;
                        // The deviation is the distance to the nearer axis. Example: direction (1,
                        // 0.01) gives about 0.57°, above the default 0.1°, so it is flagged;
                        // (0.01, 1) gives 89.43° and the same 0.57° deviation.
                        double off = Math.Min(ang, 90 - ang);
                        if (off > tol) bad[g.Id.RcValue()] = "off by " + off.ToString("0.##") + "°";
                        // Skewed grids are still added to the list, so two grids that are both
                        // off-axis can still be found on the same line.
                        lines.Add((g, l));
                    }
                    // Every pair of straight grids is compared once, so the work grows with the
                    // square of the grid count.
                    for (int i = 0; i < lines.Count; i++)
                        for (int j = i + 1; j < lines.Count; j++)
                        {
                            var (ga, la) = lines[i]; var (gb, lb) = lines[j];
                            try
                            {
                                var dir = (la.GetEndPoint(1) - la.GetEndPoint(0)).Normalize();
                                var inf = Line.CreateUnbound(la.GetEndPoint(0), dir);
                                // Pairs that are not parallel are skipped; the absolute dot
                                // product accepts lines drawn in opposite directions.
                                if (Math.Abs(Math.Abs(dir.DotProduct((lb.GetEndPoint(1) - lb.GetEndPoint(0)).Normalize())) - 1) > 1e-4) continue;
                                // Both ends of the second grid must lie within the distance of the
                                // first grid's infinite line; only the distance to that line is
                                // tested, so collinear grids far apart along it also match.
                                if (inf.Distance(lb.GetEndPoint(0)) <= dist && inf.Distance(lb.GetEndPoint(1)) <= dist)
                                { bad[gb.Id.RcValue()] = "same line as " + ga.Name; if (!bad.ContainsKey(ga.Id.RcValue())) bad[ga.Id.RcValue()] = "same line as " + gb.Name; }
                            }
                            catch { }
                        }
                    // Names are grouped ignoring case, so "A" and "a" are duplicates; the reason
                    // is appended to any earlier one instead of replacing it.
                    foreach (var dupName in grids.GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase).Where(k => k.Count() > 1))
                        foreach (var g in dupName) bad[g.Id.RcValue()] = (bad.TryGetValue(g.Id.RcValue(), out var e) ? e + ", " : "") + "duplicate name";
                    // Rows and report lines follow the target order, not the order issues were
                    // found.
                    ctx.CheckRows(grids.Where(g => bad.ContainsKey(g.Id.RcValue())).Select(g => g.Id));
                    // bad counts grids, so a grid with several issues is counted once.
                    if (bad.Count == 0) return "All " + HubRunContext.N(grids.Count, "grid") + " orthogonal, no duplicates";
                    return HubRunContext.N(bad.Count, "grid") + " with issues of " + grids.Count + " - checked in the grid\n" + HubCompat.Lines(grids.Where(g => bad.ContainsKey(g.Id.RcValue())).Select(g => g.Name + ": " + bad[g.Id.RcValue()]), 12);
                }
            });

            // ---------------------------------------------------------------------
            // level.namepattern - rename levels by pattern, numbering by elevation
            // ---------------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "level.namepattern",
                Group = GridsLevels,
                Icon = "✎",
                Title = "Rename levels by pattern",
                Categories = LevelCats,
                Description = "Name the target levels from a pattern, counting up by elevation: {n} or {n:00} = running number from the start, {Elev} = elevation in " + lu + " (sign shown, e.g. L{n:00} +{Elev}), {Old} = current name, {Id}. Different from Rename levels, which is find & replace.",
                Inputs = { new HubTextInput("pattern", "Pattern", "L{n:00}", true), new HubNumberInput("start", "Start number", 1, -999, 9999), new HubCheckInput("top", "Count from the top down") },
                Preview = ctx => { var plan = LevelPatternPlan(ctx); return "Renames " + HubRunContext.N(plan.Count(x => x.old != x.name), "level") + Sk(plan.Count(x => x.old == x.name), "unchanged") + "\n" + HubCompat.Lines(plan.Select(x => x.old + " → " + x.name), 12); },
                Run = ctx => RenameUnique(ctx, LevelPatternPlan(ctx), "level")
            });

            // ---------------------------------------------------------------------
            // level.storeyflag - building story / structural by rule
            // ---------------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "level.storeyflag",
                Group = GridsLevels,
                Icon = "⚑",
                Title = "Building storey / structural flags",
                Categories = LevelCats,
                Description = "Set Building Story and Structural on the target levels by rule: name contains / starts with a text, or every level, with a clear-others option (levels that do not match get the flag off).",
                Inputs =
                {
                    new HubChoiceInput("flag", "Flag", HubChoice.Of("Building Story", "Structural", "Both"), 0, true),
                    new HubChoiceInput("rule", "Rule", HubChoice.Of("Every target level", "Name contains", "Name starts with", "Name matches regex", "Has a plan view"), 0, true),
                    new HubTextInput("text", "Text for the rule", required: false),
                    new HubCheckInput("clear", "Turn the flag off on levels that do not match", true)
                },
                Preview = ctx => { var plan = FlagPlan(ctx, out int same); return "Sets " + HubRunContext.N(plan.Count, "level") + Sk(same, "already right") + "\n" + HubCompat.Lines(plan.Select(x => x.level.Name + " · " + x.summary)); },
                Run = ctx =>
                {
                    // FlagPlan is rebuilt here so the wanted values are compared against the model
                    // as it is when Run starts.
                    var plan = FlagPlan(ctx, out int same);
                    int done = 0; var errors = new List<string>();
                    foreach (var p in plan)
                        try
                        {
                            foreach (var (bip, on) in p.sets)
                            {
                                var par = p.level.get_Parameter(bip);
                                // Each value is checked again before Set, and a missing or
                                // read-only parameter is passed over without an error.
                                if (par != null && !par.IsReadOnly && par.AsInteger() != (on ? 1 : 0)) par.Set(on ? 1 : 0);
                            }
                            // A level counts as done once all its planned parameter sets have run
                            // without an exception.
                            done++; ctx.Log(L(p.level), p.summary);
                        }
                        catch (Exception ex) { HubCompat.Fail(errors, p.level, ex); }
                    return "Set flags on " + HubRunContext.N(done, "level") + Sk(same, "already right") + HubCompat.Failures(errors);
                }
            });

            // ---------------------------------------------------------------------
            // grid.propagate - copy view-specific extents to other views
            // ---------------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "grid.propagate",
                Group = GridsLevels,
                Icon = "⇶",
                Title = "Propagate extents to views",
                Categories = GridCats.Concat(LevelCats).ToArray(),
                Description = "Copy the view-specific extents and bubble settings of the target grids / levels in the active view to other views: every parallel plan view, or only the views whose name contains a text.",
                Inputs =
                {
                    new HubChoiceInput("which", "Views", HubChoice.Of("All views that can receive them", "Views whose name contains"), 0, true),
                    new HubTextInput("text", "Text", required: false)
                },
                Preview = ctx => { var plan = PropagatePlan(ctx, out int bad, out int noViews); return "Propagates " + HubRunContext.N(plan.Count, "datum") + " to " + HubRunContext.N(plan.Sum(x => x.views.Count), "view placement") + Sk(bad, "not in the active view") + Sk(noViews, "no target views") + "\n" + HubCompat.Lines(plan.Select(x => x.datum.Name + " → " + HubRunContext.N(x.views.Count, "view"))); },
                Run = ctx =>
                {
                    // The same plan as the preview: datums shown in the active view, each with the
                    // view ids it can propagate to.
                    var plan = PropagatePlan(ctx, out int bad, out int noViews);
                    var view = ctx.ActiveView;
                    int done = 0, total = 0; var errors = new List<string>();
                    foreach (var p in plan)
                        try { p.datum.PropagateToViews(view, new HashSet<ElementId>(p.views)); done++; total += p.views.Count; ctx.Log(L(p.datum), "extents propagated to " + HubRunContext.N(p.views.Count, "view")); }
                        catch (Exception ex) { HubCompat.Fail(errors, p.datum, ex); }
                    // The two skip counts keep apart datums missing from the active view and
                    // datums with no view left after the name filter.
                    return "Propagated " + HubRunContext.N(done, "datum") + " to " + HubRunContext.N(total, "view placement") + Sk(bad, "not in the active view") + Sk(noViews, "no target views") + HubCompat.Failures(errors);
                }
            });

            // ---------------------------------------------------------------------
            // level.elevcheck - find / fix odd level elevations
            // ---------------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "level.elevcheck",
                Group = GridsLevels,
                Icon = "≈",
                Title = "Round level elevations",
                Categories = LevelCats,
                Destructive = true,
                Description = "Find target levels whose elevation is not a round multiple of a step (" + lu + ", e.g. 5) and round them to the nearest step. Elements hosted on a rounded level move with it.",
                Confirm = "Rounding a level elevation moves every element hosted on it. Continue?",
                Inputs = { new HubNumberInput("step", "Step (" + lu + ")", 5, 0.0001, 1e9), new HubCheckInput("check", "Only check the rows, do not change") },
                Preview = ctx => { var plan = RoundPlan(ctx); return (ctx.Flag("check") ? "Checks " : "Rounds ") + HubRunContext.N(plan.Count, "level") + Sk(ctx.Targets.OfType<Level>().Count() - plan.Count, "already round") + "\n" + HubCompat.Lines(plan.Select(x => x.level.Name + " · " + ctx.Len(x.level.Elevation) + " → " + ctx.Len(x.round))); },
                Run = ctx =>
                {
                    var plan = RoundPlan(ctx);
                    int already = ctx.Targets.OfType<Level>().Count() - plan.Count;
                    // Rows are checked before the check-only return, so the off-step levels are
                    // marked in both modes.
                    ctx.CheckRows(plan.Select(x => x.level.Id));
                    // Check-only mode returns the same list as the preview and never changes an
                    // elevation.
                    if (ctx.Flag("check")) return HubRunContext.N(plan.Count, "level") + " off the step - checked in the grid" + Sk(already, "already round") + "\n" + HubCompat.Lines(plan.Select(x => x.level.Name + " · " + ctx.Len(x.level.Elevation) + " → " + ctx.Len(x.round)));
                    int done = 0; var errors = new List<string>();
                    foreach (var p in plan)
                        try { double before = p.level.Elevation; p.level.Elevation = p.round; done++; ctx.Log(L(p.level), "elevation " + ctx.Len(before) + " → " + ctx.Len(p.round)); }
                        catch (Exception ex) { HubCompat.Fail(errors, p.level, ex); }
                    return "Rounded " + HubRunContext.N(done, "level") + Sk(already, "already round") + HubCompat.Failures(errors);
                }
            });
        }

        /// <summary>
        /// Each tuple holds the grid name, its fixed coordinate, its direction, and the start and
        /// end of its run along the other axis.
        /// </summary>
        private static List<(string name, double pos, bool vertical, double a, double b)> GridSpacingPlan(HubRunContext ctx, out int exists)
        {
            // Direction and naming style are told apart by the leading word of their choice text.
            bool vertical = ctx.ChoiceText("dir").StartsWith("Vertical");
            bool letters = ctx.ChoiceText("style").StartsWith("Letters");
            string start = ctx.RequireText("start");
            double origin = 0;
            var oid = ctx.ChoiceId("origin");
            // The origin is the midpoint of the chosen straight grid, taking X for vertical runs
            // and Y for horizontal ones; a curved grid, a missing element or the null choice keeps
            // 0.
            if (oid != null && ctx.Doc.GetElement(oid) is Grid og && og.Curve is Line ol) { var m = ol.Evaluate(0.5, true); origin = vertical ? m.X : m.Y; }
            // ParsePattern throws on an unreadable segment, and an empty result throws here, so a
            // run always has at least one spacing.
            var offsets = ParsePattern(ctx.Doc, ctx.RequireText("pattern"));
            if (offsets.Count == 0) throw new HubActionException("Enter a spacing pattern like 3×8000, 6000");
            double len = ctx.Length("length"), lenOff = ctx.Length("lenoff");
            // The run along the other axis starts at the length offset measured from 0, not from
            // the origin grid, and extends by the grid length.
            double a = lenOff, b = lenOff + len;
            // Existing names are compared ignoring case, and each planned name is added to the set
            // so one run cannot reuse a name either.
            var existing = new HashSet<string>(new FilteredElementCollector(ctx.Doc).OfClass(typeof(Grid)).Select(g => g.Name), StringComparer.OrdinalIgnoreCase);
            // Letter starts go through LetterIndex, where "A" is 0 and an entry containing other
            // characters gives 0; number starts that do not parse fall back to 1.
            int n0 = letters ? LetterIndex(start) : int.TryParse(start, out int num) ? num : 1;
            var plan = new List<(string name, double pos, bool vertical, double a, double b)>();
            exists = 0;
            double pos = origin + ctx.Length("offset");
            // n spacings give n + 1 grids. Example: "3×8000, 6000" gives four spacings and five
            // grids at offsets 0, 8000, 16000, 24000 and 30000, named A to E.
            for (int i = 0; i <= offsets.Count; i++)
            {
                string name = letters ? Letters(n0 + i) : (n0 + i).ToString();
                // A taken name is skipped but its position still advances, so the other grids keep
                // their places in the pattern.
                if (existing.Contains(name)) exists++;
                else { plan.Add((name, pos, vertical, a, b)); existing.Add(name); }
                if (i < offsets.Count) pos += offsets[i];
            }
            return plan;
        }

        /// <summary>
        /// Reads letters as a base-26 number with no zero digit and returns a 0-based index: "A" is
        /// 0, "Z" is 25, "AA" is 1×26 + 1 - 1 = 26.
        /// </summary>
        private static int LetterIndex(string s)
        {
            s = (s ?? "A").Trim().ToUpperInvariant(); int n = 0;
            // Any character outside A–Z after upper-casing makes the whole name read as index 0.
            foreach (char ch in s) { if (ch < 'A' || ch > 'Z') return 0; n = n * 26 + (ch - 'A' + 1); }
            return n - 1;
        }

        /// <summary>
        /// Inverse of LetterIndex: 0 gives "A", 25 gives "Z", 26 gives "AA" and 27 gives "AB".
        /// </summary>
        private static string Letters(int index)
        {
            string s = "";
            // Each step takes the last letter from index mod 26 and continues with index / 26 - 1,
            // the minus one accounting for there being no zero letter. Example: 27 gives 'B', then
            // index 0 gives 'A', so "AB".
            for (; index >= 0; index = index / 26 - 1) { char ch = (char)('A' + index % 26); s = ch + s; }
            return s;
        }

        /// <summary>
        /// Returns the spacings in internal units in pattern order, with a repeated spacing
        /// expanded into that many entries.
        /// </summary>
        private static List<double> ParsePattern(Document doc, string text)
        {
            var parts = new List<double>();
            // Segments are split on commas, semicolons and whitespace, so a count and its spacing
            // must be written without spaces, as in 3×8000.
            foreach (var seg in Regex.Split(text ?? "", @"[,;\s]+"))
            {
                var s = seg.Trim();
                if (s.Length == 0) continue;
                // A count form is digits, then ×, x or *, then the spacing; anything else is read
                // as a single spacing.
                var m = Regex.Match(s, @"^(\d+)\s*[×x\*]\s*([\d\.]+)$", RegexOptions.IgnoreCase);
                int n = 1; string v = s;
                if (m.Success) { n = int.Parse(m.Groups[1].Value); v = m.Groups[2].Value; }
                // Spacings are parsed with the invariant culture, so the decimal separator is a
                // point; zero, negative or unreadable values throw naming the segment.
                if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double spacing) || spacing <= 0) throw new HubActionException("Cannot read '" + s + "' in the pattern");
                // Example: "2x7500" adds 7500 twice, converted from display units to internal
                // units; a count of 0 adds nothing.
                for (int i = 0; i < n; i++) parts.Add(RevitCompat.LengthToInternal(doc, spacing));
            }
            return parts;
        }

        /// <summary>
        /// Returns new levels with elevations in internal units and counts, per line, what was
        /// skipped for an existing name, an existing elevation or an unreadable line.
        /// </summary>
        private static List<(string name, double elev)> LevelListPlan(HubRunContext ctx, out int dupName, out int dupElev, out int bad)
        {
            // Every level in the document, not just the targets, feeds the duplicate checks.
            var existingLevels = new List<Level>(new FilteredElementCollector(ctx.Doc).OfClass(typeof(Level)).Cast<Level>());
            var names = new HashSet<string>(existingLevels.Select(l => l.Name), StringComparer.OrdinalIgnoreCase);
            var elevs = existingLevels.Select(l => l.Elevation).ToList();
            var result = new List<(string name, double elev)>();
            dupName = dupElev = bad = 0;
            string list = ctx.RequireText("list");
            string pattern = ctx.Text("namepat");
            int first = ctx.Int("first");
            // The pattern form must be the whole trimmed input: base, a comma or semicolon, count,
            // a multiply sign and height. Example: "0, 12 × 3600" plans 12 levels at 0, 3600 …
            // 39600.
            var rangeMatch = Regex.Match(list.Trim(), @"^([\-\d\.]+)\s*[,;]\s*(\d+)\s*[×x\*]\s*([\d\.]+)$", RegexOptions.IgnoreCase);
            var parsed = new List<(string name, double elev)>();
            // If either number fails to parse, the text falls through to the line-by-line form.
            if (rangeMatch.Success && double.TryParse(rangeMatch.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double e0) && double.TryParse(rangeMatch.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double dv))
            {
                if (pattern.Length == 0) throw new HubActionException("Enter a name pattern for the × form");
                int count = int.Parse(rangeMatch.Groups[2].Value);
                // Each name is built from the pattern with the number first + i and the elevation
                // in display units; only the stored elevation is converted to internal units.
                for (int i = 0; i < count; i++) parsed.Add((Tokens(pattern, first + i, e0 + i * dv, "", 0), RevitCompat.LengthToInternal(ctx.Doc, e0 + i * dv)));
            }
            else
                foreach (var raw in list.Split('\n'))
                {
                    var line = raw.Trim(); if (line.Length == 0) continue;
                    // A line splits on =, ->, →, a tab or a comma; the last piece is the elevation
                    // and the earlier pieces join with spaces as the name. Example: "Level 1 =
                    // +3600" gives "Level 1" at 3600.
                    var bits = Regex.Split(line, @"\s*(?:=|->|→|\t|,)\s*");
                    if (bits.Length < 2) { bad++; continue; }
                    string nm = string.Join(" ", bits.Take(bits.Length - 1)).Trim();
                    // A plus sign is removed before parsing, and an empty name or unreadable
                    // elevation counts the line as bad.
                    if (nm.Length == 0 || !double.TryParse(bits[bits.Length - 1].Replace("+", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double e)) { bad++; continue; }
                    parsed.Add((nm, RevitCompat.LengthToInternal(ctx.Doc, e)));
                }
            foreach (var (name, elev) in parsed)
            {
                // The name test runs first, so a line that repeats both a name and an elevation
                // counts only as a duplicate name.
                if (names.Contains(name)) { dupName++; continue; }
                // Elevations count as equal within 1e-6 internal units; accepted entries join both
                // sets, so later lines in the same list are checked against them too.
                if (elevs.Any(x => Math.Abs(x - elev) < 1e-6)) { dupElev++; continue; }
                result.Add((name, elev)); names.Add(name); elevs.Add(elev);
            }
            return result;
        }

        /// <summary>
        /// Fills name tokens: {n} with an optional 0/# format, {Elev} from the display-unit
        /// elevation, {Old} for the current name and {Id} for the element id.
        /// </summary>
        private static string Tokens(string pattern, int n, double elevDisplay, string old, long id)
        {
            // The {n} token matches ignoring case. Example: "L{n:00}" with 3 gives "L03".
            string s = Regex.Replace(pattern, @"\{n(?::([0#]+))?\}", m => m.Groups[1].Success ? n.ToString(m.Groups[1].Value) : n.ToString(), RegexOptions.IgnoreCase);
            string es = elevDisplay.ToString("0.###", CultureInfo.InvariantCulture);
            // For a negative elevation the number loses its leading minus and "+{Elev}" becomes
            // "-{Elev}", so "L +{Elev}" at -3.5 gives "L -3.5".
            if (elevDisplay < 0) { es = es.TrimStart('-'); s = s.Replace("+{Elev}", "-{Elev}"); }
            return s.Replace("{Elev}", es).Replace("{elev}", es).Replace("{Old}", old).Replace("{old}", old).Replace("{Id}", id.ToString());
        }

        /// <summary>
        /// Returns the id of the first view family type of the given family in collector order, or
        /// null when the document has none.
        /// </summary>
        private static ElementId PlanType(Document doc, ViewFamily fam)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == fam)?.Id;
        }

        /// <summary>
        /// Returns the straight target grids of one direction with their fixed coordinate, the
        /// midpoint X for vertical grids and Y for horizontal ones; curved counts every curved grid
        /// target, whatever its direction.
        /// </summary>
        private static List<(Grid grid, Line line, double pos)> GridLines(IEnumerable<Element> targets, bool vertical, out int curved)
        {
            var list = new List<(Grid grid, Line line, double pos)>();
            curved = 0;
            foreach (var g in targets.OfType<Grid>())
                if (!(g.Curve is Line l)) curved++;
                else if (IsVertical(l) == vertical) { var m = l.Evaluate(0.5, true); list.Add((g, l, vertical ? m.X : m.Y)); }
            return list;
        }

        /// <summary>
        /// For each direction, builds new lines that stretch every target grid from the lowest to
        /// the highest end found among them, keeping only grids whose line would change.
        /// </summary>
        private static List<(Grid grid, Line line, double before)> ExtentsPlan(HubRunContext ctx, out int curved, out int notHere)
        {
            bool two = ctx.ChoiceText("mode").StartsWith("2D");
            var view = ctx.ActiveView;
            notHere = 0; curved = 0;
            var list = new List<(Grid grid, Line line, double before)>();
            foreach (bool vertical in new[] { true, false })
            {
                var lines = new List<(Grid grid, Line line)>();
                // The curved count is the same on both passes, so assigning it instead of adding
                // avoids counting curved grids twice.
                var all = GridLines(ctx.Targets, vertical, out int c);
                curved = c;
                foreach (var x in all)
                {
                    var line = x.line;
                    if (two)
                    {
                        // In 2D mode grids not shown in the active view are counted and left out;
                        // notHere adds up over both directions.
                        if (!RevitCompat.ViewContainsElement(ctx.Doc, view.Id, x.grid.Id)) { notHere++; continue; }
                        // The view-specific curve is used when it can be read as a line; otherwise
                        // the model line stands in.
                        try { line = x.grid.GetCurvesInView(DatumExtentType.ViewSpecific, view).OfType<Line>().FirstOrDefault() ?? x.line; }
                        catch { }
                    }
                    lines.Add((x.grid, line));
                }
                // A direction with fewer than two grids has nothing to align to and is skipped.
                if (lines.Count < 2) continue;
                // Extents run along Y for vertical grids and along X for horizontal ones; min and
                // max are the outer ends over the whole set.
                double min = lines.Min(s => vertical ? Math.Min(s.line.GetEndPoint(0).Y, s.line.GetEndPoint(1).Y) : Math.Min(s.line.GetEndPoint(0).X, s.line.GetEndPoint(1).X));
                double max = lines.Max(s => vertical ? Math.Max(s.line.GetEndPoint(0).Y, s.line.GetEndPoint(1).Y) : Math.Max(s.line.GetEndPoint(0).X, s.line.GetEndPoint(1).X));
                foreach (var s in lines)
                {
                    var p0 = s.line.GetEndPoint(0); var p1 = s.line.GetEndPoint(1);
                    // fwd keeps each grid's drawing direction, so its start stays at the same side
                    // and its ends keep their meaning.
                    bool fwd = vertical ? p1.Y >= p0.Y : p1.X >= p0.X;
                    // The new ends keep the first end's fixed coordinate and Z. Example: vertical
                    // grids spanning Y 0–50 and 10–80 both become 0–80.
                    var n0 = vertical ? new XYZ(p0.X, fwd ? min : max, p0.Z) : new XYZ(fwd ? min : max, p0.Y, p0.Z);
                    var n1 = vertical ? new XYZ(p0.X, fwd ? max : min, p0.Z) : new XYZ(fwd ? max : min, p0.Y, p0.Z);
                    // A grid already at the full span with the same start point is left out of the
                    // plan.
                    if (Math.Abs(n0.DistanceTo(n1) - s.line.Length) < 1e-6 && n0.IsAlmostEqualTo(p0)) continue;
                    list.Add((s.grid, Line.CreateBound(n0, n1), s.line.Length));
                }
            }
            return list;
        }

        /// <summary>
        /// Pairs each target level with its current and new name, numbering from the start value in
        /// elevation order, or from the top when the checkbox is set.
        /// </summary>
        private static List<(Element element, string old, string name)> LevelPatternPlan(HubRunContext ctx)
        {
            string pattern = ctx.RequireText("pattern");
            int start = ctx.Int("start");
            bool top = ctx.Flag("top");
            var levels = ctx.Targets.OfType<Level>().OrderBy(l => top ? -l.Elevation : l.Elevation).ToList();
            var plan = new List<(Element, string, string)>();
            for (int i = 0; i < levels.Count; i++)
                plan.Add((levels[i], levels[i].Name, Tokens(pattern, start + i, Math.Round(RevitCompat.LengthToDisplay(ctx.Doc, levels[i].Elevation), 3), levels[i].Name, levels[i].Id.RcValue())));
            return plan;
        }

        /// <summary>
        /// Renames in two passes so that names can be swapped within the set, such as L01 ↔ L02,
        /// without a collision along the way.
        /// </summary>
        private static string RenameUnique(HubRunContext ctx, List<(Element element, string old, string name)> plan, string noun)
        {
            // Levels whose new name equals the old one, or whose new name is blank, are left out
            // and reported as unchanged.
            var todo = plan.Where(x => x.old != x.name && x.name.Trim().Length > 0).ToList();
            if (todo.Count == 0) return "All " + HubRunContext.N(plan.Count, noun) + " already carry these names";
            var errors = new List<string>();
            var parked = new HashSet<long>();
            foreach (var x in todo)
                try { x.element.Name = x.name + "_" + x.element.Id.RcValue(); parked.Add(x.element.Id.RcValue()); }
                catch (Exception ex) { errors.Add(x.old + ": " + HubCompat.Friendly(ex)); }
            int done = 0;
            // Only elements that were parked get their final name; a parking failure leaves that
            // element with its old name.
            foreach (var x in todo)
                if (parked.Contains(x.element.Id.RcValue()))
                    try { x.element.Name = x.name; done++; ctx.Log(x.element.Id.RcValue() + " " + x.old, "name → " + x.name); }
                    catch (Exception ex) { errors.Add(x.old + ": " + HubCompat.Friendly(ex)); try { x.element.Name = x.old; } catch { } }
            return "Renamed " + HubRunContext.N(done, noun) + Sk(plan.Count - todo.Count, "unchanged") + HubCompat.Failures(errors);
        }

        /// <summary>
        /// Lists, for each target level that needs a change, the flag parameters to set on or off
        /// and a text summary; same counts levels whose flags already match.
        /// </summary>
        private static List<(Level level, List<(BuiltInParameter param, bool on)> sets, string summary)> FlagPlan(HubRunContext ctx, out int same)
        {
            string flag = ctx.ChoiceText("flag"), rule = ctx.ChoiceText("rule"), text = ctx.Text("text");
            bool clear = ctx.Flag("clear");
            // The three name rules need text, while "Every target level" and "Has a plan view"
            // need none.
            if (rule.StartsWith("Name") && text.Length == 0) throw new HubActionException("Enter the text for the rule");
            // Ids of levels that generate a non-template plan view, used by the "Has a plan view"
            // rule.
            var withViews = new HashSet<long>(new FilteredElementCollector(ctx.Doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(v => !v.IsTemplate && v.GenLevel != null).Select(v => v.GenLevel.Id.RcValue()));
            var bips = new List<BuiltInParameter>();
            // "Both" adds both parameters, because each test excludes only the other single
            // choice.
            if (flag != "Structural") bips.Add(BuiltInParameter.LEVEL_IS_BUILDING_STORY);
            if (flag != "Building Story") bips.Add(BuiltInParameter.LEVEL_IS_STRUCTURAL);
            var result = new List<(Level, List<(BuiltInParameter, bool)>, string)>();
            same = 0;
            foreach (var lv in ctx.Targets.OfType<Level>())
            {
                // Name tests ignore case; the regex rule uses the text as a .NET pattern.
                bool match = rule.StartsWith("Every") || (rule.StartsWith("Name contains") && lv.Name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (rule.StartsWith("Name starts") && lv.Name.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                    || (rule.StartsWith("Name matches") && Regex.IsMatch(lv.Name, text, RegexOptions.IgnoreCase))
                    || (rule.StartsWith("Has") && withViews.Contains(lv.Id.RcValue()));
                // Without the clear option, non-matching levels are left out entirely and not
                // counted as already right.
                if (!match && !clear) continue;
                var sets = new List<(BuiltInParameter, bool)>();
                var names = new List<string>();
                foreach (var bip in bips)
                {
                    var p = lv.get_Parameter(bip);
                    // Missing or read-only parameters are passed over, so a level whose flags are
                    // all read-only counts as already right.
                    if (p == null || p.IsReadOnly) continue;
                    // The wanted value is on for matching levels and off for the others, which
                    // reach this line only when clearing is enabled.
                    if (p.AsInteger() != (match ? 1 : 0)) { sets.Add((bip, match)); names.Add((bip == BuiltInParameter.LEVEL_IS_BUILDING_STORY ? "Building Story" : "Structural") + " → " + (match ? "on" : "off")); }
                }
                if (sets.Count == 0) { same++; continue; }
                result.Add((lv, sets, string.Join(", ", names)));
            }
            return result;
        }

        /// <summary>
        /// Keeps only targets that are datum planes shown in the active view and pairs each with
        /// the views it can propagate to, filtered by view name when asked.
        /// </summary>
        private static List<(DatumPlane datum, List<ElementId> views)> PropagatePlan(HubRunContext ctx, out int notHere, out int noViews)
        {
            var view = ctx.ActiveView;
            bool all = ctx.ChoiceText("which").StartsWith("All");
            string text = ctx.Text("text");
            // The name filter needs text; the "All views" choice ignores the text box.
            if (!all && text.Length == 0) throw new HubActionException("Enter the text the view names contain");
            var plan = new List<(DatumPlane, List<ElementId>)>();
            notHere = noViews = 0;
            foreach (var d in ctx.Targets.OfType<DatumPlane>())
            {
                if (!RevitCompat.ViewContainsElement(ctx.Doc, view.Id, d.Id)) { notHere++; continue; }
                List<ElementId> views;
                // View names are matched ignoring case, and an id that is not a view matches only
                // an empty text; any exception from reading the views gives an empty list.
                try { views = d.GetPropagationViews(view).Where(id => all || (((ctx.Doc.GetElement(id) as View)?.Name ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)).ToList(); } catch { views = new List<ElementId>(); }
                // A datum with no views left is counted and not planned, so Run never propagates
                // to an empty set.
                if (views.Count == 0) { noViews++; continue; }
                plan.Add((d, views));
            }
            return plan;
        }

        // ---------------------------------------------------------------------
        // level.elevcheck helpers
        // ---------------------------------------------------------------------
        private static List<(Level level, double round)> RoundPlan(HubRunContext ctx)
        {
            // The step is read as a length; a value below 1e-9 throws instead of dividing by
            // almost zero.
            double step = ctx.Length("step");
            if (step < 1e-9) throw new HubActionException("Enter a step");
            var plan = new List<(Level, double)>();
            foreach (var l in ctx.Targets.OfType<Level>())
            {
                // The ratio of elevation to step does not depend on units. Example: step 5 mm at
                // 3602 mm gives 720.4, rounded to 720, so 3600 mm; Math.Round rounds halves to
                // even, so 720.5 also gives 720.
                double r = Math.Round(l.Elevation / step) * step;
                // Differences up to 1e-7 internal units count as already round and are not
                // planned.
                if (Math.Abs(r - l.Elevation) > 1e-7) plan.Add((l, r));
            }
            return plan;
        }

        // ---------------------------------------------------------------------
        // level.consistency: natural name order
        // ---------------------------------------------------------------------
        internal sealed class NaturalComparer : IComparer<string>
        {
            internal static readonly NaturalComparer Instance = new NaturalComparer();

            /// <summary>
            /// Compares names by their runs of digits and text: digit runs compare as numbers, text
            /// compares ignoring case, and a name that runs out of pieces first sorts first.
            /// </summary>
            public int Compare(string a, string b)
            {
                // The capturing group keeps the digit runs in the split result. Example: "L10"
                // splits into "L", "10" and an empty trailing piece.
                var pa = Regex.Split(a ?? "", @"(\d+)"); var pb = Regex.Split(b ?? "", @"(\d+)");
                for (int i = 0; i < Math.Min(pa.Length, pb.Length); i++)
                {
                    // Digit runs too long for int fall back to text comparison. Example: "L2" and
                    // "L10" tie on "L", then 2 < 10 puts L2 first.
                    int c = int.TryParse(pa[i], out int x) && int.TryParse(pb[i], out int y) ? x.CompareTo(y) : string.Compare(pa[i], pb[i], StringComparison.OrdinalIgnoreCase);
                    if (c != 0) return c;
                }
                return pa.Length.CompareTo(pb.Length);
            }
        }
    }
}
