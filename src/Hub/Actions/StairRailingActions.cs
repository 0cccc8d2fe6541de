/*
 * Registers stair, ramp and railing actions in a HubActionCatalog. The read-only checks mark
 * offending elements through CheckRows and return a summary. The editing actions change levels,
 * marks or railing types. Each editing action builds its plan in one function (LevelPlan, MarkPlan
 * or RailTypePlan) that both Preview and Run call, so the preview text and the later writes come
 * from the same computation; Run then applies each planned write and logs it. Parameters are found
 * through P, which tries a built-in parameter and then display names in order. D turns a missing
 * or non-numeric value into 0, which callers read as no data. Vertical extents come from Span,
 * using a level list sorted by elevation.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitElementHub.Hub.Actions;

/// <summary>Stairs, ramps and railings: level / offset rules, riser, tread, width, slope and
/// railing-host / railing-count checks.</summary>
internal static class StairRailingActions
{
    /// <summary>
    /// Group name shared by every action registered here, so they appear together under one tab.
    /// </summary>
    private const string Tab = "Stairs, ramps & railings";

    /// <summary>
    /// Category arrays handed to each action as its Categories; the mark action uses the combined
    /// stair-and-ramp array so both are numbered together.
    /// </summary>
    private static readonly BuiltInCategory[] StairCats = { BuiltInCategory.OST_Stairs };
    private static readonly BuiltInCategory[] RailCats = { BuiltInCategory.OST_StairsRailing };
    private static readonly BuiltInCategory[] RampCats = { BuiltInCategory.OST_Ramps };
    private static readonly BuiltInCategory[] StairRampCats = { BuiltInCategory.OST_Stairs, BuiltInCategory.OST_Ramps };

    /// <summary>
    /// Shorthands for the element label and the "skipped" suffix used in every summary string.
    /// </summary>
    private static string L(Element e) => HubCompat.Label(e);
    private static string Sk(int n, string why) => HubCompat.Skipped(n, why);

    public static void Register(HubActionCatalog c, Document doc)
    {
        // The unit label is read once at registration and baked into input captions and
        // descriptions.
        string unit = RevitCompat.LengthUnitLabel(doc);

        // Stairs and ramps share one level-rule builder and differ only in key, title, noun and
        // categories.
        c.Add(LevelRule("stair.levels", "Set stair base / top by rule", "stair", StairCats, doc, unit));
        c.Add(LevelRule("ramp.levels", "Set ramp base / top by rule", "ramp", RampCats, doc, unit));

        c.Add(new HubAction
        {
            Key = "stair.risercheck",
            Group = Tab,
            Icon = "✓",
            Title = "Check risers and treads",
            ReadOnly = true,
            Categories = StairCats,
            Description = "Actual riser height and tread depth of every stair against your limits (maximum riser, "
                        + "minimum tread). Offending stairs are checked in the grid.",
            Inputs =
            {
                new HubNumberInput("riser", "Maximum riser height (" + unit + ")",
                    Math.Round(RevitCompat.LengthToDisplay(doc, 0.574), 0), 0, 1e9),
                new HubNumberInput("tread", "Minimum tread depth (" + unit + ")",
                    Math.Round(RevitCompat.LengthToDisplay(doc, 0.82), 0), 0, 1e9),
            },
            Run = ctx =>
            {
                // A limit of 0 for either input turns that half of the check off (see the
                // comparisons below).
                double riser = ctx.Length("riser");
                double tread = ctx.Length("tread");
                var offenders = new List<ElementId>();
                var lines = new List<string>();
                int skipped = 0;

                foreach (Element e in ctx.Targets)
                {
                    // D yields 0 when the parameter is missing or not numeric, so 0 here means no
                    // data rather than a real zero height.
                    double actualRiser = D(e, BuiltInParameter.STAIRS_ACTUAL_RISER_HEIGHT, "Actual Riser Height");
                    double actualTread = D(e, BuiltInParameter.STAIRS_ACTUAL_TREAD_DEPTH, "Actual Tread Depth");
                    // The riser count only feeds the report line; a missing parameter shows as 0
                    // risers.
                    int riserCount = e.get_Parameter(BuiltInParameter.STAIRS_ACTUAL_NUM_RISERS)?.AsInteger() ?? 0;
                    // A stair is skipped only when both values are missing; one with riser data
                    // but no tread data is still checked for risers.
                    if (actualRiser <= 0 && actualTread <= 0) { skipped++; continue; }

                    var fail = new List<string>();
                    // The 1e-6 tolerance keeps a riser equal to the limit, give or take
                    // floating-point noise, from being reported as too high.
                    if (riser > 0 && actualRiser > riser + 1e-6) fail.Add("riser " + ctx.Len(actualRiser) + " > " + ctx.Len(riser));
                    // The actualTread > 0 guard stops a stair with no tread data from failing as
                    // if its tread were 0 deep.
                    if (tread > 0 && actualTread > 0 && actualTread < tread - 1e-6) fail.Add("tread " + ctx.Len(actualTread) + " < " + ctx.Len(tread));
                    if (fail.Count == 0) continue;
                    offenders.Add(e.Id);
                    // Report line for the summary: label, riser count, then each failed rule
                    // joined by commas.
                    lines.Add(L(e) + " · " + riserCount + " risers, " + string.Join(", ", fail));
                }

                // Offenders are marked in the grid whether or not the list is empty.
                ctx.CheckRows(offenders);
                if (offenders.Count == 0)
                    return "All " + HubRunContext.N(ctx.Targets.Count - skipped, "stair") + " within limits" + Sk(skipped, "no riser data") + ".";
                return offenders.Count + " of " + HubRunContext.N(ctx.Targets.Count, "stair") + " outside the limits, checked in the grid" + Sk(skipped, "no riser data") + "\n" + HubCompat.Lines(lines, 8, "→ ");
            },
        });

        c.Add(new HubAction
        {
            Key = "stair.widthcheck",
            Group = Tab,
            Icon = "↔",
            Title = "Check stair width",
            ReadOnly = true,
            Categories = StairCats,
            Description = "Narrowest run of every stair against a minimum clear width. Stairs under the minimum are checked in the grid.",
            Inputs = { new HubNumberInput("min", "Minimum width (" + unit + ")",
                Math.Round(RevitCompat.LengthToDisplay(doc, 3.28), 0), 0, 1e9) },
            Run = ctx =>
            {
                double min = ctx.Length("min");
                var offenders = new List<ElementId>();
                var lines = new List<string>();
                int skipped = 0;

                foreach (Element e in ctx.Targets)
                {
                    // StairWidth returns the narrowest run width, falling back to instance and
                    // then type parameters; 0 means no width found.
                    double width = StairWidth(ctx.Doc, e);
                    if (width <= 0) { skipped++; continue; }
                    // Widths within 1e-6 below the minimum still pass, so a stair exactly at the
                    // limit is not flagged.
                    if (width >= min - 1e-6) continue;
                    offenders.Add(e.Id);
                    lines.Add(L(e) + " · " + ctx.Len(width) + " < " + ctx.Len(min));
                }

                ctx.CheckRows(offenders);
                if (offenders.Count == 0)
                    return "All " + HubRunContext.N(ctx.Targets.Count - skipped, "stair") + " at least " + ctx.Len(min) + " wide" + Sk(skipped, "no width") + ".";
                return offenders.Count + " of " + HubRunContext.N(ctx.Targets.Count, "stair") + " narrower than " + ctx.Len(min) + ", checked in the grid" + Sk(skipped, "no width") + "\n" + HubCompat.Lines(lines, 8, "→ ");
            },
        });

        c.Add(new HubAction
        {
            Key = "stair.markbylevel",
            Group = Tab,
            Icon = "#",
            Title = "Mark stairs by level",
            Categories = StairRampCats,
            Description = "Number stairs and ramps per base level in plan order (top-left first) with a pattern. "
                        + "Tokens: {Level} {n} {n:00} plus {Type} {Family} {AnyParam}.",
            Inputs =
            {
                new HubParamInput("param", "Parameter", "Mark", true),
                new HubTextInput("pattern", "Pattern", "{Level}-ST{n:02}", true),
                new HubNumberInput("start", "Start at", 1, 0, 9999),
            },
            Preview = ctx =>
            {
                // Preview and Run both call MarkPlan with the same inputs, so the preview lists
                // exactly the writes Run will make.
                var writes = MarkPlan(ctx, out var same, out var missing, out var noLevel);
                // An empty previous value is shown as "(empty)" so the arrow line is never blank
                // on the left.
                string text = PlanText("Writes", writes.Select(x => L(x.el) + " · " + (x.was.Length == 0 ? "(empty)" : x.was) + " → " + x.now),
                    writes.Count, "mark");
                return text + Sk(same, "already right") + Sk(noLevel, "no base level") + Sk(missing, "no such text parameter");
            },
            Run = ctx =>
            {
                // The parameter name is read again here only for the log text; MarkPlan resolves
                // the parameter itself.
                string param = ctx.RequireText("param");
                var writes = MarkPlan(ctx, out var same, out var missing, out var noLevel);
                int done = 0;
                var problems = new List<string>();
                foreach (var (el, par, was, now) in writes)
                {
                    // A false return from Set is recorded as "refused"; an exception is recorded
                    // with its message, and the loop moves on to the next mark.
                    try { if (par.Set(now)) { done++; ctx.Log(L(el), param + ": " + was + " → " + now); } else HubCompat.Fail(problems, el, "refused"); }
                    catch (Exception ex) { HubCompat.Fail(problems, el, ex); }
                }
                return "Wrote " + HubRunContext.N(done, "mark") + Sk(same, "already right") + Sk(noLevel, "no base level")
                     + Sk(missing, "no such text parameter") + HubCompat.Failures(problems);
            },
        });

        c.Add(new HubAction
        {
            Key = "stair.multistory",
            Group = Tab,
            Icon = "Σ",
            Title = "Multi-storey stairs",
            ReadOnly = true,
            Categories = StairCats,
            Description = "Stairs that span more than one storey (levels crossed between base and top) or belong to "
                        + "a multistory stair group. Checked in the grid.",
            Run = ctx =>
            {
                // Levels come sorted by elevation; Span and the crossed-level count both use this
                // list.
                var levels = Levels(ctx.Doc);
                var offenders = new List<ElementId>();
                var lines = new List<string>();
                int multistory = 0;
                foreach (Element e in ctx.Targets)
                {
                    // Elements with no resolvable base level are left out silently and are not
                    // counted in any summary figure.
                    if (!Span(ctx.Doc, e, levels, out var bottom, out var top, out var bottomName, out var topName)) continue;
                    // Counts levels strictly between bottom and top, with a 0.01 margin so levels
                    // at the ends don't count. Example: bottom 0, top 20, levels at 0, 10, 20
                    // gives 1 crossed.
                    int crossed = levels.Count(l => l.Elevation > bottom + 0.01 && l.Elevation < top - 0.01);
                    bool partOfGroup = false;
                    // A stair counts as part of a multistory group when its MultistoryStairsId is
                    // set and valid; any exception leaves the flag false.
                    try { partOfGroup = e is Stairs st && st.MultistoryStairsId != null && st.MultistoryStairsId != ElementId.InvalidElementId; }
                    catch { }
                    if (partOfGroup) multistory++;
                    // A stair is reported if it crosses a level or belongs to a group, so a
                    // one-storey stair inside a group is still listed.
                    if (crossed == 0 && !partOfGroup) continue;
                    offenders.Add(e.Id);
                    lines.Add(L(e) + " · " + bottomName + " → " + topName + " (" + ctx.Len(top - bottom) + ", " + HubRunContext.N(crossed, "level") + " crossed"
                              + (partOfGroup ? ", multistory group" : "") + ")");
                }
                ctx.CheckRows(offenders);
                if (offenders.Count == 0)
                    return "No stair spans more than one storey (" + HubRunContext.N(ctx.Targets.Count, "stair") + ").";
                return offenders.Count + " of " + HubRunContext.N(ctx.Targets.Count, "stair") + " span several storeys"
                     + (multistory > 0 ? " (" + multistory + " in multistory groups)" : "") + ", checked in the grid\n" + HubCompat.Lines(lines, 8, "→ ");
            },
        });

        c.Add(new HubAction
        {
            Key = "rail.hosts",
            Group = Tab,
            Icon = "⚠",
            Title = "Check railing hosts",
            ReadOnly = true,
            Categories = RailCats,
            Description = "Railings whose host stair, ramp or floor is missing, or whose base level differs from the "
                        + "host's base level. Offenders are checked in the grid.",
            Run = ctx =>
            {
                var offenders = new List<ElementId>();
                var lines = new List<string>();
                int free = 0;
                foreach (Element e in ctx.Targets)
                {
                    // Non-railing elements give a null host and are counted with the free-standing
                    // railings.
                    ElementId hostId = null;
                    try { hostId = (e as Railing)?.HostId; } catch { }
                    // Railings without a host are not offenders; they only appear in the
                    // free-standing count.
                    if (hostId == null || hostId == ElementId.InvalidElementId) { free++; continue; }
                    Element host = ctx.Doc.GetElement(hostId);
                    // A host id that no longer resolves to an element is reported as a deleted
                    // host.
                    if (host == null) { offenders.Add(e.Id); lines.Add(L(e) + " · host deleted"); continue; }
                    string railBase = LevelName(ctx.Doc, e);
                    string hostBase = LevelName(ctx.Doc, host);
                    // Level names are compared case-insensitively, and an empty name on either
                    // side skips the comparison instead of flagging it.
                    if (railBase.Length > 0 && hostBase.Length > 0 && !string.Equals(railBase, hostBase, StringComparison.OrdinalIgnoreCase))
                    {
                        offenders.Add(e.Id);
                        lines.Add(L(e) + " · on " + railBase + ", host " + L(host) + " on " + hostBase);
                    }
                }
                ctx.CheckRows(offenders);
                if (offenders.Count == 0)
                    return "All hosted railings are fine (" + HubRunContext.N(ctx.Targets.Count - free, "railing") + ")" + Sk(free, "free-standing") + ".";
                return offenders.Count + " of " + HubRunContext.N(ctx.Targets.Count, "railing") + " with host problems, checked in the grid"
                     + Sk(free, "free-standing") + "\n" + HubCompat.Lines(lines, 8, "→ ");
            },
        });

        c.Add(new HubAction
        {
            Key = "rail.heightrule",
            Group = Tab,
            Icon = "▦",
            Title = "Railing type by height rule",
            Categories = RailCats,
            Description = "Swap railing types from a rule table, one rule per line: a height or height range (" + unit + ") or a current type name "
                        + "(with * wildcards) → new type name. First matching rule wins. Example: 900-1000 -> Handrail 900 · Guard* -> Guardrail 1100.",
            Inputs = { new HubTextInput("rules", "Rules (height or type → new type)", "*-899 -> Handrail 900\n900-1000 -> Handrail 900", multiline: true) },
            Preview = ctx =>
            {
                // Shares RailTypePlan with Run; an empty rule table throws from there and stops
                // both preview and run.
                var plan = RailTypePlan(ctx, out var same, out var noRule, out var noType);
                return PlanText("Changes", plan.Select(x => L(x.el) + " · " + x.fromTypeName + " → " + x.to.Name), plan.Count, "railing")
                     + Sk(same, "already right") + Sk(noRule, "no matching rule") + Sk(noType, "type not found");
            },
            Run = ctx =>
            {
                var plan = RailTypePlan(ctx, out var same, out var noRule, out var noType);
                int done = 0;
                var problems = new List<string>();
                foreach (var (el, to, from) in plan)
                {
                    try
                    {
                        // Each target type is checked with IsValidType before ChangeTypeId; an
                        // invalid one is recorded as a failure and no change is made.
                        if (!el.IsValidType(to.Id)) { HubCompat.Fail(problems, el, "type not valid"); continue; }
                        el.ChangeTypeId(to.Id);
                        done++;
                        // The log uses the old type name carried in the plan, since the element
                        // already has its new type at this point.
                        ctx.Log(L(el), "type " + from + " → " + to.Name);
                    }
                    catch (Exception ex) { HubCompat.Fail(problems, el, ex); }
                }
                return "Changed " + HubRunContext.N(done, "railing") + Sk(same, "already right") + Sk(noRule, "no matching rule")
                     + Sk(noType, "type not found") + HubCompat.Failures(problems);
            },
        });

        c.Add(new HubAction
        {
            Key = "rail.reconcile",
            Group = Tab,
            Icon = "⚠",
            Title = "Railings per stair",
            ReadOnly = true,
            Categories = StairCats,
            Description = "Stairs with no railing or more than the expected number of railings. Offenders are checked in the grid.",
            Inputs = { new HubNumberInput("max", "Expected railings per stair (at most)", 2, 1, 20) },
            Run = ctx =>
            {
                // The expected count is an upper bound only; a stair with zero railings is always
                // an offender.
                int expected = ctx.Int("max");
                var offenders = new List<ElementId>();
                var lines = new List<string>();
                int notStair = 0;
                int railings = 0;
                foreach (Element e in ctx.Targets)
                {
                    int? n;
                    // A null count means the element is not a Stairs or the railing query threw;
                    // such elements are counted as "not a stair".
                    try { n = (e as Stairs)?.GetAssociatedRailings()?.Count; }
                    catch { n = null; }
                    if (n == null) { notStair++; continue; }
                    // The railing total covers every stair checked, including those within the
                    // limit.
                    railings += n.Value;
                    if (n.Value == 0)
                    {
                        offenders.Add(e.Id);
                        lines.Add(L(e) + " · no railing");
                    }
                    else if (n.Value > expected)
                    {
                        offenders.Add(e.Id);
                        lines.Add(L(e) + " · " + n.Value + " railings");
                    }
                }
                ctx.CheckRows(offenders);
                // The basis line states how many stairs and railings were actually examined,
                // leaving out non-stairs.
                string basis = HubRunContext.N(ctx.Targets.Count - notStair, "stair") + ", " + HubRunContext.N(railings, "railing");
                if (offenders.Count == 0)
                    return basis + " - every stair has 1 to " + expected + Sk(notStair, "not a stair") + ".";
                return basis + " - " + offenders.Count + " with 0 or more than " + expected + ", checked in the grid"
                     + Sk(notStair, "not a stair") + "\n" + HubCompat.Lines(lines, 8, "→ ");
            },
        });

        c.Add(new HubAction
        {
            Key = "ramp.slopecheck",
            Group = Tab,
            Icon = "✓",
            Title = "Check ramp slope and width",
            ReadOnly = true,
            Categories = RampCats,
            Description = "Ramps whose type allows a steeper slope than 1 : x, whose rise exceeds the type's maximum "
                        + "incline length × slope, or that are narrower than a minimum width. Checked in the grid.",
            Inputs =
            {
                new HubNumberInput("x", "Maximum slope 1 : x", 12, 1, 1000),
                new HubNumberInput("min", "Minimum width (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 3.0), 0), 0, 1e9),
            },
            Run = ctx =>
            {
                // The slope limit is a plain ratio, read with Number rather than Length because it
                // has no unit.
                double limit = ctx.Number("x");
                double minWidth = ctx.Length("min");
                var levels = Levels(ctx.Doc);
                var offenders = new List<ElementId>();
                var lines = new List<string>();
                int skipped = 0;
                foreach (Element e in ctx.Targets)
                {
                    var type = ctx.Doc.GetElement(e.GetTypeId()) as ElementType;
                    // The type's slope and maximum incline length are found by display name only,
                    // trying each listed name in order; a ramp without a type reads both as 0.
                    double typeSlope = type == null ? 0 : D(type, null, "Ramp Max Slope (1/x)", "Maximum Slope (1/x)");
                    double typeRun = type == null ? 0 : D(type, null, "Maximum Incline Length");
                    double width = D(e, null, "Width");
                    // A ramp is skipped only when it has neither a slope nor a width; either one
                    // alone is still checked.
                    if (typeSlope <= 0 && width <= 0) { skipped++; continue; }

                    var fail = new List<string>();
                    // The type slope is stored as x in 1:x, so a smaller x means steeper. Example:
                    // type 1:8 with limit 12 fails because 8 < 12.
                    if (typeSlope > 0 && typeSlope < limit - 1e-6) fail.Add("type slope 1:" + typeSlope.ToString("0.#") + " steeper than 1:" + limit.ToString("0.#"));
                    if (minWidth > 0 && width > 0 && width < minWidth - 1e-6) fail.Add("width " + ctx.Len(width) + " < " + ctx.Len(minWidth));
                    // Needed run = rise × x. Example: rise 3 at 1:12 needs 36; a type allowing 30
                    // fails. The check runs only when Span succeeds and both type values are
                    // positive.
                    if (Span(ctx.Doc, e, levels, out var bottom, out var top, out _, out _) && typeSlope > 0 && typeRun > 0 && (top - bottom) * typeSlope > typeRun + 1e-6)
                        fail.Add("rise " + ctx.Len(top - bottom) + " needs " + ctx.Len((top - bottom) * typeSlope) + " of run, type allows " + ctx.Len(typeRun) + " per flight");
                    if (fail.Count == 0) continue;
                    offenders.Add(e.Id);
                    lines.Add(L(e) + " · " + string.Join(", ", fail));
                }
                ctx.CheckRows(offenders);
                if (offenders.Count == 0)
                    return "All " + HubRunContext.N(ctx.Targets.Count - skipped, "ramp") + " within limits" + Sk(skipped, "no slope or width data") + ".";
                return offenders.Count + " of " + HubRunContext.N(ctx.Targets.Count, "ramp") + " outside the limits, checked in the grid" + Sk(skipped, "no slope or width data") + "\n" + HubCompat.Lines(lines, 8, "→ ");
            },
        });
    }

    // ------------------------------------------------------------------ actions

    private static HubAction LevelRule(string key, string title, string noun, BuiltInCategory[] cats, Document doc, string unit)
    {
        // Each action gets fresh level lists; a "Keep" entry with a null value is put first, so
        // keeping the current level is the first choice.
        var baseChoices = HubChoice.Levels(doc); baseChoices.Insert(0, new HubChoice("Keep", null));
        var topChoices = HubChoice.Levels(doc); topChoices.Insert(0, new HubChoice("Keep", null));
        // The top list adds two rule entries with string values after Keep. The top input is then
        // given 1, the position of the next-level entry.
        topChoices.Insert(1, new HubChoice("Next level above base", "next"));
        topChoices.Insert(2, new HubChoice("Nearest level to the actual top", "nearest"));

        return new HubAction
        {
            Key = key,
            Group = Tab,
            Icon = "↕",
            Title = title,
            Categories = cats,
            Description = "Set base and top level of the target " + noun + "s by rule: a fixed level, the next level above the base, "
                        + "or the level nearest the actual top. Offsets are written only when the box is ticked.",
            Inputs =
            {
                new HubChoiceInput("base", "Base level", baseChoices, 0, true),
                new HubChoiceInput("top", "Top level", topChoices, 1, true),
                new HubCheckInput("off", "Also write offsets", false),
                new HubNumberInput("boff", "Base offset (" + unit + ")", 0, double.MinValue, double.MaxValue),
                new HubNumberInput("toff", "Top offset (" + unit + ")", 0, double.MinValue, double.MaxValue),
            },
            Preview = ctx =>
            {
                // Preview and Run share LevelPlan, so the listed updates are exactly the writes
                // Run will run.
                var plan = LevelPlan(ctx, out var same, out var noNext, out var noWrite);
                string text = PlanText("Updates", plan.Select(x => L(x.el) + " · " + string.Join(", ", x.changes)), plan.Count, noun);
                return text + Sk(same, "already right") + Sk(noNext, "no level above the base") + Sk(noWrite, "levels not editable");
            },
            Run = ctx =>
            {
                var plan = LevelPlan(ctx, out var same, out var noNext, out var noWrite);
                int done = 0;
                var problems = new List<string>();
                foreach (var entry in plan)
                {
                    try
                    {
                        bool wrote = false;
                        // Uses |= rather than || so that every planned write runs even after an
                        // earlier one succeeds; wrote ends true if any write succeeded.
                        foreach (var write in entry.writes) wrote |= write();
                        if (wrote) { done++; ctx.Log(L(entry.el), string.Join(", ", entry.changes)); }
                        else HubCompat.Fail(problems, entry.el, "refused");
                    }
                    catch (Exception ex) { HubCompat.Fail(problems, entry.el, ex); }
                }
                return "Updated " + HubRunContext.N(done, noun) + Sk(same, "already right") + Sk(noNext, "no level above the base")
                     + Sk(noWrite, "levels not editable") + HubCompat.Failures(problems);
            },
        };
    }

    /// <summary>
    /// Builds, per target, human-readable change lines and deferred write closures, so Preview can
    /// show changes without touching the model. Counts unchanged, no-level-above and non-editable
    /// elements through the out parameters.
    /// </summary>
    private static List<(Element el, List<string> changes, List<Func<bool>> writes)> LevelPlan(HubRunContext ctx, out int same, out int noNext, out int readOnly)
    {
        same = 0; noNext = 0; readOnly = 0;
        object baseRule = ctx.ChoiceValue("base");   // ElementId of a level, or null = keep
        object topRule = ctx.ChoiceValue("top");
        bool useOffsets = ctx.Flag("off");
        double baseOff = ctx.Length("boff");
        double topOff = ctx.Length("toff");
        // The list must be sorted ascending for the "next" rule's FirstOrDefault and for the
        // tie-break in the "nearest" rule.
        var levels = Levels(ctx.Doc);

        var result = new List<(Element el, List<string> changes, List<Func<bool>> writes)>();
        foreach (Element e in ctx.Targets)
        {
            Parameter bl = P(e, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, "Base Level");
            Parameter tl = P(e, BuiltInParameter.STAIRS_TOP_LEVEL_PARAM, "Top Level");
            Parameter bo = P(e, BuiltInParameter.STAIRS_BASE_OFFSET, "Base Offset");
            Parameter to = P(e, BuiltInParameter.STAIRS_TOP_OFFSET, "Top Offset");
            // A missing or read-only base level skips the whole element, even if its top or
            // offsets could be written.
            if (bl == null || bl.IsReadOnly) { readOnly++; continue; }

            // Without a forced base, the current base level is used to find the "next" level.
            var wantBase = baseRule as ElementId ?? bl.AsElementId();
            var baseLevel = ctx.Doc.GetElement(wantBase) as Level;

            ElementId wantTop = null;
            string wantTopName = null;
            if (topRule is ElementId fixedTop)
            {
                wantTop = fixedTop;
                // The top name is only for the change text; a fixed id that does not resolve
                // leaves the name null.
                wantTopName = ctx.Doc.GetElement(fixedTop)?.Name;
            }
            else if (topRule as string == "next" && baseLevel != null)
            {
                // Picks the lowest level more than 0.001 above the base. Example: levels 0, 3, 6
                // with base 3 gives 6.
                Level above = levels.FirstOrDefault(l => l.Elevation > baseLevel.Elevation + 0.001);
                if (above == null) { noNext++; continue; }
                wantTop = above.Id;
                wantTopName = above.Name;
            }
            else if (topRule as string == "nearest")
            {
                // Uses the computed top from Span. If Span fails, the top is left unchanged.
                if (Span(ctx.Doc, e, levels, out _, out double currentTop, out _, out _) && levels.Count > 0)
                {
                    // OrderBy is stable on the ascending list, so a tie goes to the lower level.
                    // Example: top 4.5 between levels 3 and 6 gives 3.
                    Level nearest = levels.OrderBy(l => Math.Abs(l.Elevation - currentTop)).First();
                    wantTop = nearest.Id;
                    wantTopName = nearest.Name;
                }
            }

            var changes = new List<string>();
            var writes = new List<Func<bool>>();
            // The base is written only for a fixed-level rule that differs from the current one;
            // "Keep" never writes the base.
            if (baseRule is ElementId forcedBase && bl.AsElementId() != forcedBase)
            {
                changes.Add("base → " + baseLevel?.Name);
                // Writes are added in a fixed order (base, top, base offset, top offset), and Run
                // calls them in that order.
                Parameter p = bl; writes.Add(() => p.Set(forcedBase));
            }
            // The top is written only when a target was resolved and the top parameter exists, is
            // editable and differs.
            if (wantTop != null && tl != null && !tl.IsReadOnly && tl.AsElementId() != wantTop)
            {
                changes.Add("top → " + wantTopName);
                Parameter p = tl; ElementId id = wantTop; writes.Add(() => p.Set(id));
            }
            // Offsets are compared with a 1e-9 tolerance, so an offset already at the requested
            // value is not rewritten.
            if (useOffsets && bo != null && !bo.IsReadOnly && Math.Abs(bo.AsDouble() - baseOff) > 1e-9)
            {
                changes.Add("base offset " + ctx.Len(baseOff));
                Parameter p = bo; writes.Add(() => p.Set(baseOff));
            }
            if (useOffsets && to != null && !to.IsReadOnly && Math.Abs(to.AsDouble() - topOff) > 1e-9)
            {
                changes.Add("top offset " + ctx.Len(topOff));
                Parameter p = to; writes.Add(() => p.Set(topOff));
            }
            // Elements with nothing to write count as already right, including those whose top
            // rule could not resolve a level.
            if (writes.Count == 0) { same++; continue; }
            result.Add((e, changes, writes));
        }
        return result;
    }

    private static List<(Element el, Parameter par, string was, string now)> MarkPlan(HubRunContext ctx, out int same, out int missing, out int noLevel)
    {
        // Inputs are read here, not by the callers, so Preview and Run cannot disagree on them.
        string paramName = ctx.RequireText("param");
        string pattern = ctx.RequireText("pattern");
        int start = ctx.Int("start");
        same = 0; missing = 0; noLevel = 0;

        // Measure first (locations), then number per base level in plan order: top-left to bottom-right.
        var measured = new List<(Element el, string level, double levelZ, XYZ loc)>();
        foreach (Element e in ctx.Targets)
        {
            Parameter bl = P(e, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, "Base Level");
            // The base-level parameter wins; the element's own LevelId is the fallback, and with
            // neither the element is counted as noLevel.
            var lvl = bl == null ? null : ctx.Doc.GetElement(bl.AsElementId()) as Level;
            if (lvl == null) lvl = ctx.Doc.GetElement(e.LevelId) as Level;
            if (lvl == null) { noLevel++; continue; }
            BoundingBoxXYZ box = e.get_BoundingBox(null);
            // The plan position is the bounding-box centre; an element with no box sorts as if it
            // sat at the origin.
            XYZ loc = box == null ? XYZ.Zero : (box.Min + box.Max) / 2;
            measured.Add((e, lvl.Name, lvl.Elevation, loc));
        }

        var writes = new List<(Element el, Parameter par, string was, string now)>();
        // Matches {n} or {n:digits}, in any case; the digits give a zero-padded width.
        var regex = new Regex(@"\{n(?::(\d+))?\}", RegexOptions.IgnoreCase);
        // Groups by level name, not id, and orders groups by the first member's level elevation;
        // the counter restarts at the start value for each level.
        foreach (var group in measured.GroupBy(m => m.level).OrderBy(g => g.First().levelZ))
        {
            int counter = start;
            // Rows are bands of Y rounded to tens, highest first, then left to right by X.
            // Example: Y 104 and 96 both round to row 10 and sort by X, while Y 84 falls in a
            // later row.
            foreach (var m in group.OrderByDescending(g => Math.Round(g.loc.Y / 10)).ThenBy(g => g.loc.X))
            {
                // The number is taken before the parameter checks, so a skipped element still uses
                // up its number and the others keep their positions.
                int number = counter++;
                // {Level} is replaced before {n}. Example: pattern "{Level}-ST{n:02}" on level
                // "L1" with number 3 gives "L1-ST03".
                string now = regex.Replace(pattern.Replace("{Level}", m.level),
                    mm => mm.Groups[1].Success ? number.ToString(new string('0', int.Parse(mm.Groups[1].Value))) : number.ToString());
                // The remaining tokens are passed to DataActions.Expand along with the element.
                now = DataActions.Expand(ctx.Doc, m.el, now);
                Parameter par = m.el.LookupParameter(paramName);
                // Only a writable text parameter qualifies; anything else is counted as missing.
                if (par == null || par.IsReadOnly || par.StorageType != StorageType.String) { missing++; continue; }
                string was = par.AsString() ?? "";
                // Values already equal to the new mark are counted as already right and not
                // rewritten.
                if (was == now) { same++; continue; }
                writes.Add((m.el, par, was, now));
            }
        }
        return writes;
    }

    private static List<(Element el, ElementType to, string fromTypeName)> RailTypePlan(HubRunContext ctx, out int same, out int noRule, out int noType)
    {
        List<(string key, string typeName)> rules = Rules(ctx.RequireText("rules"));
        same = 0; noRule = 0; noType = 0;
        // An empty rule table throws, so the user sees a message instead of an empty plan.
        if (rules.Count == 0) throw new HubActionException("Type at least one rule: height or type → new type");

        // Candidate types are all railing types in the document, collected once per call.
        var types = new FilteredElementCollector(ctx.Doc).OfCategory(BuiltInCategory.OST_StairsRailing)
            .WhereElementIsElementType().Cast<ElementType>().ToList();

        var result = new List<(Element el, ElementType to, string fromTypeName)>();
        foreach (Element e in ctx.Targets)
        {
            // An element whose type can't be resolved is counted under noRule.
            if (!(ctx.Doc.GetElement(e.GetTypeId()) is ElementType current)) { noRule++; continue; }

            double height = D(current, null, "Railing Height", "Height");
            // Heights are converted to display units because range rules are written in the units
            // shown to the user.
            double heightDisplay = RevitCompat.LengthToDisplay(ctx.Doc, height);
            string target = null;
            foreach (var (key, typeName) in rules)
            {
                // Rules are tried in order and the first match wins. A key that parses as a range
                // is tested only against height and never as a type-name pattern.
                if (TryRange(key, out double lo, out double hi))
                {
                    // A type with no height skips the range rules but can still match a later name
                    // rule.
                    if (height <= 0 || heightDisplay < lo - 1e-6 || heightDisplay > hi + 1e-6) continue;
                    target = typeName; break;
                }
                // A non-range key matches the type name or "Family : Type", with * wildcards.
                if (Wild(key, current.Name) || Wild(key, current.FamilyName + " : " + current.Name))
                { target = typeName; break; }
            }
            if (target == null) { noRule++; continue; }

            // The target name is looked up case-insensitively, by type name or by "Family : Type";
            // the first type in collector order wins.
            ElementType to = types.FirstOrDefault(x => string.Equals(x.Name, target, StringComparison.OrdinalIgnoreCase)
                                                      || string.Equals(x.FamilyName + " : " + x.Name, target, StringComparison.OrdinalIgnoreCase));
            if (to == null) { noType++; continue; }
            // Already having the target type counts as already right, not as a change.
            if (to.Id == current.Id) { same++; continue; }
            result.Add((e, to, current.Name));
        }
        return result;
    }

    // ------------------------------------------------------------------ shared helpers

    private static string PlanText(string verb, IEnumerable<string> lines, int count, string noun)
    {
        // With nothing to change, the line list is ignored and a fixed message is returned.
        if (count == 0) return "Nothing to change";
        return verb + " " + HubRunContext.N(count, noun) + "\n" + HubCompat.Lines(lines, 8, "→ ");
    }

    /// <summary>
    /// Tries the built-in parameter first, then each name in order, keeping the first parameter
    /// found; lookup exceptions are treated as not found.
    /// </summary>
    private static Parameter P(Element e, BuiltInParameter? bip, params string[] names)
    {
        Parameter p = null;
        if (bip != null) try { p = e.get_Parameter(bip.Value); } catch { p = null; }
        foreach (string n in names)
        {
            if (p != null) break;
            try { p = e.LookupParameter(n); } catch { }
        }
        return p;
    }

    /// <summary>
    /// Returns 0 when the parameter is missing, has no value or is not stored as a double; callers
    /// treat values of 0 or less as no data.
    /// </summary>
    private static double D(Element e, BuiltInParameter? bip, params string[] names)
    {
        Parameter p = P(e, bip, names);
        return p != null && p.HasValue && p.StorageType == StorageType.Double ? p.AsDouble() : 0;
    }

    /// <summary>
    /// Sorted by elevation ascending; the "next" lookup and the tie-break in the "nearest" rule
    /// rely on this order.
    /// </summary>
    private static List<Level> Levels(Document doc)
        => new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();

    /// <summary>
    /// Returns the base-level parameter's level name, else the name of the element's LevelId level,
    /// else an empty string, which makes the host check skip the comparison.
    /// </summary>
    private static string LevelName(Document doc, Element e)
    {
        Parameter bl = P(e, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, "Base Level");
        if (bl != null && bl.HasValue)
        {
            string name = doc.GetElement(bl.AsElementId())?.Name;
            if (!string.IsNullOrEmpty(name)) return name;
        }
        try
        {
            if (e.LevelId != null && e.LevelId != ElementId.InvalidElementId) return doc.GetElement(e.LevelId)?.Name ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>Base elevation (level + base offset) and top elevation (top level or height above the base).</summary>
    private static bool Span(Document doc, Element e, List<Level> levels,
        out double bottom, out double top, out string baseName, out string topName)
    {
        // Names default to "?" so the outputs are set even when the method returns false.
        bottom = 0; top = 0; baseName = "?"; topName = "?";
        Parameter bl = P(e, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, "Base Level");
        var baseLevel = bl == null ? null : doc.GetElement(bl.AsElementId()) as Level;
        // Falls back to the element's own level when there is no base-level parameter or it does
        // not point to a level.
        if (baseLevel == null) baseLevel = doc.GetElement(e.LevelId) as Level;
        if (baseLevel == null) return false;

        baseName = baseLevel.Name;
        // A missing base offset reads as 0, so the bottom is then just the level elevation.
        bottom = baseLevel.Elevation + D(e, BuiltInParameter.STAIRS_BASE_OFFSET, "Base Offset");

        Parameter tl = P(e, BuiltInParameter.STAIRS_TOP_LEVEL_PARAM, "Top Level");
        var topLevel = tl == null ? null : doc.GetElement(tl.AsElementId()) as Level;
        if (topLevel != null)
        {
            topName = topLevel.Name;
            // With a top level, the top is that level plus its top offset, and the level name is
            // used directly.
            top = topLevel.Elevation + D(e, BuiltInParameter.STAIRS_TOP_OFFSET, "Top Offset");
            return true;
        }

        // Without a top level: the stair height above the base, else the top of the bounding box.
        double height = 0;
        // Height is read only from Stairs; for ramps and other elements it stays 0 and the
        // bounding box is used.
        try { height = (e as Stairs)?.Height ?? 0; } catch { }
        if (height <= 0)
        {
            BoundingBoxXYZ box = e.get_BoundingBox(null);
            if (box == null) return false;
            // The box top is an absolute Z, unlike the height path, which adds to the bottom.
            top = box.Max.Z;
        }
        else top = bottom + height;

        double topZ = top;
        Level nearestTop = levels.OrderBy(l => Math.Abs(l.Elevation - topZ)).FirstOrDefault();
        // A top within 0.01 of a level takes that level's name; otherwise it is described by its
        // rise. Example: bottom 0, top 3.5 with levels at 0 and 3 gives "top … up".
        topName = nearestTop != null && Math.Abs(nearestTop.Elevation - topZ) < 0.01 ? nearestTop.Name : "top " + HubCompat.Len(doc, top - bottom) + " up";
        return true;
    }

    /// <summary>
    /// Returns the narrowest positive run width of a Stairs. If none is found, it tries instance
    /// parameters, then type parameters; 0 means no width.
    /// </summary>
    private static double StairWidth(Document doc, Element e)
    {
        double width = 0;
        try
        {
            if (e is Stairs stairs)
            {
                foreach (ElementId runId in stairs.GetStairsRuns())
                {
                    double w = (doc.GetElement(runId) as StairsRun)?.ActualRunWidth ?? 0;
                    // The first positive width is taken, then only narrower ones replace it.
                    // Example: runs of 4, 3.5 and 0 give 3.5.
                    if (w > 0 && (width <= 0 || w < width)) width = w;
                }
            }
        }
        catch { }
        if (width <= 0) width = D(e, null, "Width", "Actual Run Width");
        if (width <= 0 && doc.GetElement(e.GetTypeId()) is ElementType t)
            width = D(t, null, "Minimum Run Width", "Minimum Tread Width", "Width");
        return width;
    }

    private static List<(string key, string typeName)> Rules(string text)
    {
        var list = new List<(string key, string typeName)>();
        // Splits on '\n' only; the Trim below removes a trailing '\r' from Windows line endings.
        foreach (string raw in (text ?? "").Split('\n'))
        {
            string line = raw.Trim();
            // Blank lines and lines starting with # are ignored.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            int at = -1, len = 0;
            // Separators are tried in this list order, not by position, and one at index 0 is
            // ignored. Example: "900-1000 -> Handrail 900" splits at "->", leaving key "900-1000".
            foreach (string sep in new[] { "->", "→", "\t", "=", "," })
            {
                int i = line.IndexOf(sep, StringComparison.Ordinal);
                if (i > 0) { at = i; len = sep.Length; break; }
            }
            // A line with no usable separator is dropped without a message.
            if (at < 0) continue;
            string key = line.Substring(0, at).Trim(), typeName = line.Substring(at + len).Trim();
            if (key.Length > 0 && typeName.Length > 0) list.Add((key, typeName));
        }
        return list;
    }

    private static bool TryRange(string key, out double lo, out double hi)
    {
        lo = double.MinValue; hi = double.MaxValue;
        string s = key.Trim();
        // The dash search starts at index 1, so a leading minus sign is never taken as the range
        // separator.
        int dash = s.IndexOf('-', 1);
        string a = dash < 0 ? s : s.Substring(0, dash).Trim();
        string b = dash < 0 ? s : s.Substring(dash + 1).Trim();
        // "*" stands for an open end. Example: "*-899" gives lo = double.MinValue, hi = 899; a key
        // with no dash, such as "900", gives lo = hi = 900.
        bool okLo = a == "*" || double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out lo);
        bool okHi = b == "*" || double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out hi);
        if (a == "*") lo = double.MinValue;
        if (b == "*") hi = double.MaxValue;
        // A lone "*" is not a range, so it falls through to the name match, where it matches every
        // type name.
        return okLo && okHi && (a != "*" || b != "*");
    }

    private static bool Wild(string pattern, string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // The pattern is regex-escaped, then each escaped * becomes .*, and the result is anchored
        // so the whole name must match.
        string rx = "^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*") + "$";
        return Regex.IsMatch(text, rx, RegexOptions.IgnoreCase);
    }
}
