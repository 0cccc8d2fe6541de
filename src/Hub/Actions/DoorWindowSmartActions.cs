/*
 * Registers ten door and window actions into a HubActionCatalog and holds the planning, parsing
 * and lookup helpers they share. Each editing action builds its work list in one plan helper
 * (ValuePlan, SwingPlan, SizePlan, SillPlan or HeadPlan), and both Preview and Run call that
 * helper, so the run rebuilds the list from the model as it is at that moment. Skipped targets are
 * mostly tallied by reason in a dictionary that SkText turns into a summary tail. Read-only checks
 * walk the targets directly and mark offenders with CheckRows. Rule tables are parsed by Rules
 * into pattern/value pairs and matched with Like; size specs go through InRange.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitElementHub.Hub.Actions;

/// <summary>Smarter door and window fixes: fire-rating inheritance, swing checks, family picking by size, unique marks, hardware tables.</summary>
internal static class DoorWindowSmartActions
{
    /// <summary>
    /// Group label shared by every action registered here, so they appear together in the catalog.
    /// </summary>
    private const string G = "Doors & windows";
    /// <summary>
    /// Category filters handed to each action: both opening categories, doors only, or windows
    /// only.
    /// </summary>
    private static readonly BuiltInCategory[] Both = { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows };
    private static readonly BuiltInCategory[] Doors = { BuiltInCategory.OST_Doors };
    private static readonly BuiltInCategory[] Windows = { BuiltInCategory.OST_Windows };
    /// <summary>
    /// One-line shorthands forwarding to HubCompat and HubRunContext, used to keep the
    /// message-building expressions below short.
    /// </summary>
    private static string L(Element e) => HubCompat.Label(e);
    private static string Sk(int n, string why) => HubCompat.Skipped(n, why);
    private static string N(int n, string s) => HubRunContext.N(n, s);
    /// <summary>
    /// Level lookup is delegated to SlabShared, so the per-level grouping below follows whatever
    /// level rule that helper applies.
    /// </summary>
    private static Level? LevelOf(global::Autodesk.Revit.DB.Document doc, Element e) => SlabShared.LevelOf(doc, e);

    /// <summary>
    /// Adds each action in turn; the document is only used here to pick the length unit label and
    /// to turn the default numbers into display units.
    /// </summary>
    public static void Register(HubActionCatalog c, global::Autodesk.Revit.DB.Document doc)
    {
        // Display-unit label, spliced into descriptions and input captions so users know what unit
        // the size tables and numbers use.
        var len = RevitCompat.LengthUnitLabel(doc);
        // Fire rating keys come from FireKeys (the host wall's rating text), so the rule table
        // maps a wall rating to an opening rating; the shared ValuePlan does matching and writing.
        c.Add(new HubAction
        {
            Key = "door.firefromwall", Group = G, Icon = "♨",
            Title = "Fire rating from host wall",
            Categories = Both,
            Description = "Derive each door's or window's rating from its host wall's rating through a code table, one rule per line: wall rating -> opening rating (e.g. 120 -> 90, 60 -> 30, * -> 0). The wall rating is read from the wall instance, then its type. Writes an instance or a type parameter; in type mode a type whose hosts imply different ratings is skipped.",
            Confirm = "In type mode every door or window of the matched types changes, not only the targets. Continue?",
            Inputs =
            {
                new HubTextInput("table", "Rules (wall rating -> opening rating)", "120 -> 90\n90 -> 60\n60 -> 30", required: true),
                new HubParamInput("wallparam", "Wall rating parameter", "Fire Rating"),
                new HubParamInput("param", "Opening rating parameter", "Fire Rating"),
                new HubChoiceInput("mode", "Write to", HubChoice.Of("Type parameter", "Instance parameter")),
            },
            Preview = ctx => PlanText(ctx, ValuePlan(ctx, FireKeys, out var sk), sk, "Writes", "rating"),
            Run = ctx => ApplyValues(ctx, ValuePlan(ctx, FireKeys, out var sk), sk, "Wrote", "rating"),
        });

        // Read-only check: each door is tested for swing side and for width, independently, and
        // can be flagged for either or both.
        c.Add(new HubAction
        {
            Key = "door.swingcheck", Group = G, Icon = "◠",
            Title = "Swing and width check",
            ReadOnly = true,
            Categories = Doors,
            Description = $"Check that each door swings into the room you expect (its To room or From room; the swing side is the door's facing side, which is the side it opens toward in standard families) and that its width is at least the minimum ({len}). Offending doors are checked in the grid.",
            Inputs =
            {
                new HubChoiceInput("side", "Should swing into", HubChoice.Of("To room", "From room")),
                new HubNumberInput("min", $"Minimum width ({len})", Math.Round(RevitCompat.LengthToDisplay(doc, 2.7), 0), 0, 1e9),
            },
            Run = ctx =>
            {
                // The choice text decides which side is expected: a choice starting with "To"
                // compares against the To room, anything else against the From room.
                var intoTo = ctx.ChoiceText("side").StartsWith("To");
                // Read as an internal length, so it compares directly with Dim's result, which
                // also comes back in internal units.
                var minimum = ctx.Length("min");
                var lines = new List<string>();
                var flagged = new HashSet<ElementId>();
                int wrongSwing = 0, tooNarrow = 0, unknown = 0;
                // Only family instances can report rooms and facing, so other targets are silently
                // ignored.
                foreach (var fi in ctx.Targets.OfType<FamilyInstance>())
                {
                    try
                    {
                        // Strict lookup: a door with no room on the expected side yields null
                        // instead of falling back to the other side, and so counts as unknown.
                        var wanted = RoomOf(ctx.Doc, fi, intoTo, strict: true);
                        var actual = SwingRoom(ctx.Doc, fi);
                        // An unknown room only skips the swing test; the width test below still
                        // runs for that door.
                        if (wanted is null || actual is null) { unknown++; }
                        else if (actual.Id != wanted.Id)
                        {
                            wrongSwing++;
                            flagged.Add(fi.Id);
                            lines.Add($"{L(fi)} · swings into {RoomText(actual)}, expected {RoomText(wanted)}");
                        }
                        // Width is read from the instance first, then its type; 0 means no
                        // positive width was found.
                        var width = Dim(ctx.Doc, fi, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.DOOR_WIDTH, "Width");
                        // A width of 0 is never flagged, and the 1e-6 slack stops rounding noise
                        // from flagging a door equal to the minimum. A door that swings wrong and
                        // is too narrow adds to both counters but is flagged once.
                        if (width > 0 && width < minimum - 1e-6)
                        {
                            tooNarrow++;
                            flagged.Add(fi.Id);
                            lines.Add($"{L(fi)} · width {ctx.Len(width)} below {ctx.Len(minimum)}");
                        }
                    }
                    catch { unknown++; }
                }
                // The message counts all targets, including non-family-instance ones and those
                // with unknown rooms, as passing.
                if (flagged.Count == 0) { return $"All {N(ctx.Targets.Count, "door")} pass" + Sk(unknown, "room on one side unknown"); }
                // Marks the flagged doors in the grid before the summary is returned.
                ctx.CheckRows(flagged);
                return N(flagged.Count, "door") + $" flagged, checked in the grid: {wrongSwing} wrong swing, {tooNarrow} too narrow" + Sk(unknown, "room on one side unknown") + "\n" + HubCompat.Lines(lines, 12);
            },
        });

        // Same pipeline as the fire rating action, but keys are the element's type name, family
        // name and "Family : Type", so a rule can target any of the three.
        c.Add(new HubAction
        {
            Key = "door.hardware", Group = G, Icon = "⚙",
            Title = "Hardware set by type table",
            Categories = Doors,
            Description = "Write a hardware set from a table, one rule per line: door type -> hardware set (e.g. D-EXT-* -> HW-01, *Fire* -> HW-05, * -> HW-00). Matched against the type name, the family name and \"Family : Type\"; the first rule that matches wins. Writes a type or an instance parameter.",
            Confirm = "In type mode every door of the matched types changes, not only the targets. Continue?",
            Inputs =
            {
                new HubTextInput("table", "Rules (door type -> hardware set)", "D-EXT-* -> HW-01\n*Fire* -> HW-05\n* -> HW-00", required: true),
                new HubParamInput("param", "Hardware parameter", "Hardware Set"),
                new HubChoiceInput("mode", "Write to", HubChoice.Of("Instance parameter", "Type parameter")),
            },
            Preview = ctx => PlanText(ctx, ValuePlan(ctx, TypeKeys, out var sk), sk, "Writes", "hardware set"),
            Run = ctx => ApplyValues(ctx, ValuePlan(ctx, TypeKeys, out var sk), sk, "Wrote", "hardware set"),
        });

        // Flips doors so they open into the room matching the pattern; all eligibility checks live
        // in SwingPlan.
        c.Add(new HubAction
        {
            Key = "door.swingintoroom", Group = G, Icon = "⟲",
            Title = "Swing into matching room",
            Categories = Doors,
            Description = "Flip the facing of doors so they swing into the room whose name, department or number matches the pattern (* wildcards, e.g. *Office*, *Corridor*, 1*). Doors with the matching room on both sides, on neither, or already swinging into it are left alone. Pinned doors are skipped.",
            Inputs =
            {
                new HubChoiceInput("on", "Match rooms on", HubChoice.Of("Name", "Department", "Number")),
                new HubTextInput("pattern", "Pattern", "*Office*", required: true),
            },
            Preview = ctx =>
            {
                // Preview lists each door with the room it would end up swinging into.
                var plan = SwingPlan(ctx, out var sk);
                return plan.Count == 0 ? "No doors to flip" + SkText(sk) + "." : "Flips " + N(plan.Count, "door") + SkText(sk) + "\n" + HubCompat.Lines(plan.Select(x => L(x.Fi) + " · into " + RoomText(x.Room)));
            },
            Run = ctx =>
            {
                // The plan is rebuilt at run time rather than reused from the preview.
                var plan = SwingPlan(ctx, out var sk);
                int done = 0;
                var failures = new List<string>();
                foreach (var x in plan)
                {
                    // flipFacing reverses the facing, and SwingRoom probes along the facing
                    // direction, so after one flip the door swings into the other side's room. A
                    // failure is recorded and the loop continues with the next door.
                    try { x.Fi.flipFacing(); done++; ctx.Log(L(x.Fi), "swing → " + RoomText(x.Room)); }
                    catch (Exception ex) { HubCompat.Fail(failures, x.Fi, ex); }
                }
                return "Flipped " + N(done, "door") + SkText(sk) + HubCompat.Failures(failures);
            },
        });

        // Read-only check that groups marks to find duplicates, and optionally collects blank
        // ones.
        c.Add(new HubAction
        {
            Key = "door.uniquemarks", Group = G, Icon = "≠",
            Title = "Duplicate and empty marks check",
            ReadOnly = true,
            Categories = Both,
            Description = "Find target doors and windows that share a mark (per level or across the model) and those with an empty mark. Offending elements are checked in the grid.",
            Inputs =
            {
                new HubChoiceInput("scope", "Unique", HubChoice.Of("Per level", "Across the model")),
                new HubCheckInput("empty", "Flag empty marks too", true),
            },
            Run = ctx =>
            {
                // Per-level mode folds the level name into the grouping key so equal marks on
                // different levels don't clash.
                var perLevel = ctx.ChoiceText("scope").StartsWith("Per");
                var flagEmpty = ctx.Flag("empty");
                // Keys compare case-insensitively, so "D01" and "d01" count as the same mark.
                var groups = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
                var empties = new List<Element>();
                foreach (var e in ctx.Targets)
                {
                    var mark = Mark(e);
                    // Blank marks never enter the duplicate groups; with the flag off they are
                    // simply ignored.
                    if (mark.Length == 0) { if (flagEmpty) { empties.Add(e); } continue; }
                    // Example: mark "D01" on "Level 1" gives key "Level 1 · D01"; elements without
                    // a level share the "(no level)" prefix.
                    var key = (perLevel ? (LevelOf(ctx.Doc, e)?.Name ?? "(no level)") + " · " : "") + mark;
                    if (!groups.TryGetValue(key, out var list)) { groups[key] = list = new List<Element>(); }
                    list.Add(e);
                }
                // Only groups with two or more elements count; the largest groups come first, ties
                // in key order.
                var dupes = groups.Where(kv => kv.Value.Count > 1).OrderByDescending(kv => kv.Value.Count).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
                // Every member of a duplicate group is flagged, not only the extras, plus every
                // blank-mark element.
                var flagged = dupes.SelectMany(kv => kv.Value).Concat(empties).Select(e => e.Id).ToList();
                // Noun picks "door", "window" or "opening" from the target mix.
                if (flagged.Count == 0) { return $"All marks unique" + (flagEmpty ? " and filled" : "") + $" on {N(ctx.Targets.Count, Noun(ctx))}"; }
                ctx.CheckRows(flagged);
                // Each duplicate line shows the key, the group size and up to four element names.
                var lines = dupes.Select(kv => $"{kv.Key} ×{kv.Value.Count}: {HubCompat.Names(kv.Value, 4)}").ToList();
                if (empties.Count > 0) { lines.Add($"(empty) ×{empties.Count}: {HubCompat.Names(empties, 4)}"); }
                return N(dupes.Count, "duplicate mark") + " on " + N(dupes.Sum(kv => kv.Value.Count), Noun(ctx)) + ", " + N(empties.Count, "empty mark") + $", checked in the grid\n{HubCompat.Lines(lines, 12)}";
            },
        });

        // Read-only check of the To/From rooms each opening reports for its phase.
        c.Add(new HubAction
        {
            Key = "door.noroom", Group = G, Icon = "⌂",
            Title = "Openings without a room",
            ReadOnly = true,
            Categories = Both,
            Description = "Find target doors and windows with no To room and/or no From room for their phase. Exterior openings naturally have a room on one side only, so \"both sides\" is the usual check. Offenders are checked in the grid.",
            Inputs =
            {
                new HubChoiceInput("which", "Flag when", HubChoice.Of("No room on both sides", "No room on either side")),
            },
            Run = ctx =>
            {
                // The "both sides" choice contains "both" and flags openings with no room
                // anywhere; the other choice flags any opening missing a room on at least one
                // side.
                var both = ctx.ChoiceText("which").Contains("both");
                var lines = new List<string>();
                var bad = new List<ElementId>();
                foreach (var fi in ctx.Targets.OfType<FamilyInstance>())
                {
                    var to = RoomOf(ctx.Doc, fi, toSide: true, strict: true);
                    var from = RoomOf(ctx.Doc, fi, toSide: false, strict: true);
                    // Example: an exterior door with To room 101 and no From room passes in "both"
                    // mode but is flagged in "either" mode.
                    var missing = both ? to is null && from is null : to is null || from is null;
                    if (!missing) { continue; }
                    bad.Add(fi.Id);
                    lines.Add($"{L(fi)} · To {RoomText(to)}, From {RoomText(from)}");
                }
                // The wording describes what the passing openings have, the inverse of the
                // flagging rule.
                if (bad.Count == 0) { return $"Every target has a room" + (both ? " on at least one side" : " on both sides"); }
                ctx.CheckRows(bad);
                return N(bad.Count, Noun(ctx)) + " without a room" + (both ? "" : " on one side") + $", checked in the grid\n{HubCompat.Lines(lines, 12)}";
            },
        });

        // Swaps types by a size table; widths and heights are compared in display units so the
        // table can be written in the project's units.
        c.Add(new HubAction
        {
            Key = "dw.typebysize", Group = G, Icon = "▦",
            Title = "Type by width and height",
            Categories = Both,
            Description = "Swap types by a size table in " + len + ", one rule per line: width x height -> type name (e.g. 900x2100 -> D-01, 800-1000 x 2000-2200 -> D-02, * x 2400 -> D-TALL). Width and height come from the instance, then the type. The type is looked up by name in the same family first, then in any family of the category.",
            Inputs = { new HubTextInput("table", "Rules (width x height -> type)", "900x2100 -> D-01\n1000x2100 -> D-02", required: true) },
            Preview = ctx =>
            {
                // Preview shows current type name → new type name per element.
                var plan = SizePlan(ctx, out var sk);
                return plan.Count == 0 ? "No type changes" + SkText(sk) + "." : "Changes " + N(plan.Count, Noun(ctx)) + SkText(sk) + "\n" + HubCompat.Lines(plan.Select(x => L(x.El) + " · " + TypeName(ctx.Doc, x.El) + " → " + x.Symbol.Name));
            },
            Run = ctx =>
            {
                // The plan is rebuilt at run time from the current model.
                var plan = SizePlan(ctx, out var sk);
                int done = 0;
                var failures = new List<string>();
                foreach (var x in plan)
                {
                    try
                    {
                        // An inactive symbol is activated before the element is switched to it.
                        if (!x.Symbol.IsActive) { x.Symbol.Activate(); }
                        var was = TypeName(ctx.Doc, x.El);
                        x.El.ChangeTypeId(x.Symbol.Id);
                        done++;
                        ctx.Log(L(x.El), "Type: " + was + " → " + x.Symbol.Name);
                    }
                    catch (Exception ex) { HubCompat.Fail(failures, x.El, ex); }
                }
                return "Changed type of " + N(done, Noun(ctx)) + SkText(sk) + HubCompat.Failures(failures);
            },
        });

        // Sill heights are grouped per level name; the target is either that level's majority sill
        // or one fixed value.
        c.Add(new HubAction
        {
            Key = "window.sillconsistency", Group = G, Icon = "▬",
            Title = "Sill height consistency",
            Categories = Windows,
            Description = $"Find windows whose sill height differs from the majority sill on their level, and optionally fix them: to that majority or to a value ({len}). In check mode the offenders are only checked in the grid.",
            Inputs =
            {
                new HubChoiceInput("mode", "Action", HubChoice.Of("Check only", "Set to the level majority", "Set to a value")),
                new HubNumberInput("value", $"Value ({len})", Math.Round(RevitCompat.LengthToDisplay(doc, 3.0), 0), 0, 1e9),
            },
            Preview = ctx =>
            {
                // same counts windows already within tolerance; it is reported with the other
                // skips.
                var plan = SillPlan(ctx, out var same);
                return plan.Count == 0 ? "Every window matches its level's majority sill" + Sk(same, "already right") + "." : (ctx.ChoiceText("mode").StartsWith("Check") ? "Flags " : "Sets ") + N(plan.Count, "window") + Sk(same, "already right") + "\n" + HubCompat.Lines(plan.Select(x => L(x.El) + " · " + ctx.Len(x.Was) + " → " + ctx.Len(x.Will) + " (" + x.Level + ")"));
            },
            Run = ctx =>
            {
                var plan = SillPlan(ctx, out var same);
                // Check mode only marks offenders; x.Will holds the level majority, shown as
                // "majority".
                if (ctx.ChoiceText("mode").StartsWith("Check"))
                {
                    if (plan.Count == 0) { return "Every window matches its level's majority sill"; }
                    ctx.CheckRows(plan.Select(x => x.El.Id));
                    return N(plan.Count, "window") + " off the level majority, checked in the grid\n" + HubCompat.Lines(plan.Select(x => L(x.El) + " · " + ctx.Len(x.Was) + ", majority " + ctx.Len(x.Will) + " (" + x.Level + ")"), 12);
                }
                // The fix modes share SetHeights with the head alignment action, writing the sill
                // parameter.
                return SetHeights(ctx, plan, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, "Sill height", same);
            },
        });

        // Window heads are matched to door heads on the same level, with doors taken from the
        // whole model.
        c.Add(new HubAction
        {
            Key = "window.headalign", Group = G, Icon = "▀",
            Title = "Align window heads to door heads",
            Categories = Windows,
            Description = "Set each window's head height to the door head height on the same level: the majority or the highest head of all doors on that level (the whole model, not only targets). Windows on levels without doors are skipped.",
            Inputs = { new HubChoiceInput("pick", "Door head to use", HubChoice.Of("Majority per level", "Highest per level")) },
            Preview = ctx =>
            {
                // Each line shows old → new head height and the level name.
                var plan = HeadPlan(ctx, out var sk);
                return plan.Count == 0 ? "No head heights to change" + SkText(sk) + "." : "Sets " + N(plan.Count, "window") + SkText(sk) + "\n" + HubCompat.Lines(plan.Select(x => L(x.El) + " · " + ctx.Len(x.Was) + " → " + ctx.Len(x.Will) + " (" + x.Level + ")"));
            },
            Run = ctx =>
            {
                var plan = HeadPlan(ctx, out var sk);
                // same is passed as 0 because HeadPlan already tallies "already right" into sk,
                // which is appended after the result.
                return SetHeights(ctx, plan, BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM, "Head height", 0) + SkText(sk);
            },
        });

        // Read-only check pairing opening types with the wall they must sit in; the first matching
        // rule decides the requirement.
        c.Add(new HubAction
        {
            Key = "dw.hostcheck", Group = G, Icon = "▣",
            Title = "Host wall check",
            ReadOnly = true,
            Categories = Both,
            Description = "Check each door or window against a rule table, one rule per line: opening type -> required host wall function or type (e.g. D-EXT-* -> Exterior, W-* -> Exterior, D-INT-* -> Interior, *Shaft* -> Core-shaft). The rule matches the type name, family name or \"Family : Type\"; the requirement matches the wall's function or type name. Openings not hosted by a wall are flagged too. Offenders are checked in the grid.",
            Inputs = { new HubTextInput("table", "Rules (opening type -> wall function or type)", "D-EXT-* -> Exterior\nW-* -> Exterior\nD-INT-* -> Interior", required: true) },
            Run = ctx =>
            {
                // Uses the same rule parser as the value tables; here the right-hand side names a
                // wall function or wall type.
                var rules = Rules(ctx.RequireText("table"));
                if (rules.Count == 0) { throw new HubActionException("Add at least one rule: opening type -> wall function or type"); }
                var lines = new List<string>();
                var flagged = new List<ElementId>();
                int right = 0, noRule = 0;
                foreach (var fi in ctx.Targets.OfType<FamilyInstance>())
                {
                    try
                    {
                        var keys = TypeKeys(ctx, fi);
                        // The first rule in table order whose pattern matches any of the three
                        // type keys wins, so general rules such as "*" belong last.
                        var rule = rules.FirstOrDefault(r => keys.Any(k => Like(r.Pattern, k)));
                        // FirstOrDefault on a tuple list yields a default tuple with null fields
                        // when nothing matches, so a null Should means no rule applies.
                        if (rule.Should is null) { noRule++; continue; }
                        Wall? host = null;
                        // A failing Host read is swallowed and treated as no wall host, which is
                        // then flagged.
                        try { host = fi.Host as Wall; } catch { }
                        if (host is null) { flagged.Add(fi.Id); lines.Add($"{L(fi)} · not hosted by a wall, rule wants " + rule.Should); continue; }
                        var function = FunctionName(host);
                        var typeName = host.WallType?.Name ?? "";
                        // The requirement is satisfied by the wall's function text or its type
                        // name. Example: "D-EXT-*" -> "Exterior" passes for a door in a wall whose
                        // function is Exterior.
                        if (Like(rule.Should, function) || Like(rule.Should, typeName)) { right++; continue; }
                        flagged.Add(fi.Id);
                        lines.Add($"{L(fi)} · in {function} wall {typeName}, rule wants {rule.Should}");
                    }
                    catch (Exception ex) { flagged.Add(fi.Id); lines.Add($"{L(fi)} · {HubCompat.Friendly(ex)}"); }
                }
                if (flagged.Count == 0) { return $"All {N(right, Noun(ctx))} sit in the right walls" + Sk(noRule, "no matching rule"); }
                ctx.CheckRows(flagged);
                return N(flagged.Count, Noun(ctx)) + $" in the wrong wall, checked in the grid; {right} fine" + Sk(noRule, "no matching rule") + "\n" + HubCompat.Lines(lines, 12);
            },
        });
    }

    /// <summary>
    /// Three candidate keys per element, for example type "900x2100" in family "Flush" gives
    /// "900x2100", "Flush" and "Flush : 900x2100". With no readable type the list is empty.
    /// </summary>
    private static string[] TypeKeys(HubRunContext ctx, Element e)
    {
        // A type id that resolves to no ElementType yields no keys, so no rule can match.
        if (ctx.Doc.GetElement(e.GetTypeId()) is not ElementType type) { return Array.Empty<string>(); }
        return new[] { type.Name ?? "", type.FamilyName ?? "", type.FamilyName + " : " + type.Name };
    }

    /// <summary>
    /// Supplies ValuePlan with one key, the host wall's rating text. Null means not wall-hosted and
    /// an empty array means the wall has no rating; ValuePlan reports those two cases separately.
    /// </summary>
    private static string[]? FireKeys(HubRunContext ctx, Element e)
    {
        var paramName = ctx.RequireText("wallparam");
        Wall? wall = null;
        // A failing Host read counts as having no wall.
        try { wall = (e as FamilyInstance)?.Host as Wall; } catch { }
        if (wall is null) { return null; }
        // The instance parameter wins; the wall type is only consulted when the wall itself has no
        // parameter of that name.
        var p = wall.LookupParameter(paramName) ?? wall.WallType?.LookupParameter(paramName);
        var value = p is null ? "" : Cur(p).Trim();
        // The rating is compared as text through Cur, so for non-string parameters it is the
        // formatted value string.
        return value.Length == 0 ? Array.Empty<string>() : new[] { value };
    }

    /// <summary>Builds a value-write plan shared by hardware and fire-rating style actions. Rules are matched by pattern over candidate key strings.</summary>
    private static List<(Element El, Parameter Param, string Was, string Should)> ValuePlan(HubRunContext ctx, Func<HubRunContext, Element, string[]?> keysOf, out Dictionary<string, int> sk)
    {
        // Skip reasons are collected fresh on each call, so preview and run each report their own
        // counts.
        sk = new();
        var rules = Rules(ctx.RequireText("table"));
        var paramName = ctx.RequireText("param");
        // Any choice text starting with "Type" selects type mode; all others write instance
        // parameters.
        var typeMode = ctx.ChoiceText("mode").StartsWith("Type");
        if (rules.Count == 0) { throw new HubActionException("Add at least one rule"); }
        var plan = new List<(Element, Parameter, string, string)>();
        // In type mode wanted values are gathered per type id first, so the decision is made once
        // per type after every target has voted.
        var typeValues = new Dictionary<long, (Element Type, HashSet<string> Values)>();
        foreach (var e in ctx.Targets)
        {
            string why;
            try
            {
                // The keys function decides what the rule patterns are matched against: type names
                // for hardware, wall rating for fire rating.
                var keys = keysOf(ctx, e);
                if (keys is null) { why = "not hosted by a wall"; }
                else if (keys.Length == 0) { why = "host wall has no rating"; }
                else
                {
                    // The first rule in table order whose pattern matches any key wins.
                    var rule = rules.FirstOrDefault(r => keys.Any(k => Like(r.Pattern, k)));
                    if (rule.Should is null) { why = "no matching rule"; }
                    else if (typeMode)
                    {
                        // Type-mode targets add no skip count of their own; only the type-level
                        // outcome below is counted.
                        var type = ctx.Doc.GetElement(e.GetTypeId());
                        // The set compares values case-insensitively, so "HW-01" and "hw-01" count
                        // as one wanted value.
                        if (!typeValues.TryGetValue(type.Id.RcValue(), out var bag)) { typeValues[type.Id.RcValue()] = bag = (type, new HashSet<string>(StringComparer.OrdinalIgnoreCase)); }
                        bag.Values.Add(rule.Should);
                        continue;
                    }
                    else
                    {
                        var p = e.LookupParameter(paramName);
                        if (p is null || p.IsReadOnly) { why = "no writable instance parameter \"" + paramName + "\""; }
                        else if (Cur(p) == rule.Should) { why = "already right"; }
                        else { plan.Add((e, p, Cur(p), rule.Should)); continue; }
                    }
                }
            }
            catch (Exception ex) { why = HubCompat.Friendly(ex); }
            Count(sk, why);
        }
        // Each collected type becomes at most one plan entry, which changes every instance of that
        // type, targets or not.
        foreach (var bag in typeValues.Values)
        {
            string why;
            // Example: one type hosted in a 120 wall and a 60 wall wants both 90 and 30, and is
            // skipped as "type implies different values (90/30)"; at most three values are listed.
            if (bag.Values.Count > 1) { why = "type implies different values (" + string.Join("/", bag.Values.Take(3)) + ")"; }
            else
            {
                var p = bag.Type.LookupParameter(paramName);
                var should = bag.Values.First();
                if (p is null || p.IsReadOnly) { why = "no writable type parameter \"" + paramName + "\""; }
                else if (Cur(p) == should) { why = "type already right"; }
                else { plan.Add((bag.Type, p, Cur(p), should)); continue; }
            }
            Count(sk, why);
        }
        return plan;
    }

    /// <summary>
    /// Builds the preview text; an empty old value shows as "(empty)" so the arrow still reads
    /// clearly.
    /// </summary>
    private static string PlanText(HubRunContext ctx, List<(Element El, Parameter Param, string Was, string Should)> plan, Dictionary<string, int> sk, string verb, string noun)
        => plan.Count == 0 ? "No " + noun + "s to write" + SkText(sk) + "." : verb + " " + N(plan.Count, noun) + SkText(sk) + "\n" + HubCompat.Lines(plan.Select(x => L(x.El) + " · " + (x.Was.Length == 0 ? "(empty)" : x.Was) + " → " + x.Should));

    /// <summary>
    /// Writes each planned value; a refused write or an exception becomes a failure line and the
    /// loop continues.
    /// </summary>
    private static string ApplyValues(HubRunContext ctx, List<(Element El, Parameter Param, string Was, string Should)> plan, Dictionary<string, int> sk, string verb, string noun)
    {
        int done = 0;
        var failures = new List<string>();
        foreach (var x in plan)
        {
            try
            {
                // The log uses the parameter's own name, which can differ in case from what the
                // user typed because LookupParameter found it.
                if (SetValue(x.Param, x.Should)) { done++; ctx.Log(L(x.El), x.Param.Definition.Name + ": " + (x.Was.Length == 0 ? "(empty)" : x.Was) + " → " + x.Should); }
                else { HubCompat.Fail(failures, x.El, "value refused"); }
            }
            catch (Exception ex) { HubCompat.Fail(failures, x.El, ex); }
        }
        return verb + " " + N(done, noun) + SkText(sk) + HubCompat.Failures(failures);
    }

    /// <summary>
    /// Lists doors whose matching room is on exactly one side and which currently swing into the
    /// other side.
    /// </summary>
    private static List<(FamilyInstance Fi, Room Room)> SwingPlan(HubRunContext ctx, out Dictionary<string, int> sk)
    {
        sk = new();
        var on = ctx.ChoiceText("on");
        var pattern = ctx.RequireText("pattern");
        var plan = new List<(FamilyInstance Fi, Room Room)>();
        foreach (var fi in ctx.Targets.OfType<FamilyInstance>())
        {
            string why;
            try
            {
                var to = RoomOf(ctx.Doc, fi, toSide: true, strict: true);
                var from = RoomOf(ctx.Doc, fi, toSide: false, strict: true);
                // A side matches only when it has a room and that room's chosen field fits the
                // pattern.
                var toMatch = to is not null && Like(pattern, RoomField(to, on));
                var fromMatch = from is not null && Like(pattern, RoomField(from, on));
                if (toMatch && fromMatch) { why = "matching room on both sides"; }
                else if (!toMatch && !fromMatch) { why = "no matching room"; }
                else
                {
                    // Exactly one side matched here, so that side's room is the one the door
                    // should open into.
                    var want = toMatch ? to! : from!;
                    var actual = SwingRoom(ctx.Doc, fi);
                    var canFlip = true;
                    // If CanFlipFacing cannot be read, the door is treated as not flippable.
                    try { canFlip = fi.CanFlipFacing; } catch { canFlip = false; }
                    // Checks run in this order, so a pinned door already swinging the right way is
                    // reported as "already swings into it", not "pinned".
                    if (actual is null) { why = "no room on the swing side"; }
                    else if (actual.Id == want.Id) { why = "already swings into it"; }
                    else if (fi.Pinned) { why = "pinned"; }
                    else if (!canFlip) { why = "facing cannot flip"; }
                    else { plan.Add((fi, want)); continue; }
                }
            }
            catch (Exception ex) { why = HubCompat.Friendly(ex); }
            Count(sk, why);
        }
        return plan;
    }

    /// <summary>
    /// Matches each target's width and height against the table and resolves the named type among
    /// door and window symbols in the model.
    /// </summary>
    private static List<(Element El, FamilySymbol Symbol)> SizePlan(HubRunContext ctx, out Dictionary<string, int> sk)
    {
        sk = new();
        // Each rule's left side is split into width and height specs; the right side is the type
        // name pattern.
        var rules = Rules(ctx.RequireText("table")).Select(r =>
        {
            // The separator is x, × or X with optional spaces, so "900x2100" and "800-1000 x
            // 2000-2200" both split into two parts.
            var dims = Regex.Split(r.Pattern, @"\s*[x×X]\s*");
            // A left side without a separator constrains width only; height becomes "*". Parts
            // after a second separator are ignored.
            return (Width: dims[0].Trim(), Height: dims.Length > 1 ? dims[1].Trim() : "*", Type: r.Should);
        }).ToList();
        if (rules.Count == 0) { throw new HubActionException("Add at least one rule: width x height -> type"); }
        // Collected once per plan so each target only filters this list instead of querying the
        // model again.
        var symbols = new FilteredElementCollector(ctx.Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(s => RevitCompat.IsCategory(s, BuiltInCategory.OST_Doors) || RevitCompat.IsCategory(s, BuiltInCategory.OST_Windows)).ToList();
        var plan = new List<(Element, FamilySymbol)>();
        foreach (var e in ctx.Targets)
        {
            string why;
            try
            {
                // Internal lengths are converted to display units so they compare with the numbers
                // typed in the table.
                var width = RevitCompat.LengthToDisplay(ctx.Doc, Dim(ctx.Doc, e, BuiltInParameter.FAMILY_WIDTH_PARAM, BuiltInParameter.DOOR_WIDTH, "Width"));
                var height = RevitCompat.LengthToDisplay(ctx.Doc, Dim(ctx.Doc, e, BuiltInParameter.FAMILY_HEIGHT_PARAM, BuiltInParameter.DOOR_HEIGHT, "Height"));
                // Only one missing dimension is tolerated; the missing one reads 0 and can still
                // pass a "*" or a range spec that includes 0.
                if (width <= 0 && height <= 0) { why = "no width or height"; }
                else
                {
                    // First rule in table order where both specs accept the measured size.
                    // Example: 905 x 2100 matches "900x2100" because a single number allows a
                    // difference of up to one unit.
                    var rule = rules.FirstOrDefault(r => InRange(r.Width, width) && InRange(r.Height, height));
                    if (rule.Type is null) { why = "no matching rule"; }
                    else
                    {
                        var cur = ctx.Doc.GetElement(e.GetTypeId()) as FamilySymbol;
                        var catId = e.Category?.Id.RcValue() ?? 0;
                        var inCategory = symbols.Where(s => s.Category is not null && s.Category.Id.RcValue() == catId).ToList();
                        // Lookup order: same family as the current type by type name, then any
                        // family in the category by type name, then by "Family : Type". Names go
                        // through Like, so wildcards work.
                        var symbol = inCategory.FirstOrDefault(s => cur is not null && s.FamilyName == cur.FamilyName && Like(rule.Type, s.Name))
                            ?? inCategory.FirstOrDefault(s => Like(rule.Type, s.Name))
                            ?? inCategory.FirstOrDefault(s => Like(rule.Type, s.FamilyName + " : " + s.Name));
                        // A symbol equal to the current type is skipped, and IsValidType guards
                        // against a symbol the element cannot take.
                        if (symbol is null) { why = "type not in the model"; }
                        else if (symbol.Id == e.GetTypeId()) { why = "already that type"; }
                        else if (!e.IsValidType(symbol.Id)) { why = "type not valid for the element"; }
                        else { plan.Add((e, symbol)); continue; }
                    }
                }
            }
            catch (Exception ex) { why = HubCompat.Friendly(ex); }
            Count(sk, why);
        }
        return plan;
    }

    /// <summary>
    /// Groups targets by level name and chooses the target sill per level; same returns how many
    /// already sit within tolerance.
    /// </summary>
    private static List<(Element El, double Was, double Will, string Level)> SillPlan(HubRunContext ctx, out int same)
    {
        same = 0;
        // The "Set to a value" choice ends with "value"; check mode and majority mode both use the
        // per-level majority.
        var toValue = ctx.ChoiceText("mode").EndsWith("value");
        var target = ctx.Length("value");
        var perLevel = new Dictionary<string, List<(Element El, double Sill)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in ctx.Targets)
        {
            var p = e.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);
            // Targets without a sill height value are dropped silently and appear in no count.
            if (p is null || !p.HasValue) { continue; }
            // Grouping is by level name, case-insensitively, with level-less windows pooled under
            // "(no level)".
            var level = LevelOf(ctx.Doc, e)?.Name ?? "(no level)";
            if (!perLevel.TryGetValue(level, out var list)) { perLevel[level] = list = new(); }
            list.Add((e, p.AsDouble()));
        }
        var plan = new List<(Element, double, double, string)>();
        foreach (var kv in perLevel)
        {
            // Example: sills on one level of 900, 900 and 1000 mm give a majority of 900, so only
            // the 1000 mm window is planned.
            var will = toValue ? target : Majority(kv.Value.Select(x => x.Sill));
            foreach (var x in kv.Value)
            {
                // 0.003 internal units is just under a millimetre with Revit's foot-based lengths,
                // so rounding noise doesn't trigger a change.
                if (Math.Abs(x.Sill - will) < 0.003) { same++; continue; }
                plan.Add((x.El, x.Sill, will, kv.Key));
            }
        }
        return plan;
    }

    /// <summary>
    /// Plans head heights for target windows from door heads gathered per level across the whole
    /// model.
    /// </summary>
    private static List<(Element El, double Was, double Will, string Level)> HeadPlan(HubRunContext ctx, out Dictionary<string, int> sk)
    {
        sk = new();
        var useHighest = ctx.ChoiceText("pick").StartsWith("Highest");
        // Door heads per level come from the whole model, not just targets.
        var perLevel = new Dictionary<long, List<double>>();
        // Every door instance in the model feeds the per-level heads, keyed by level id rather
        // than name.
        foreach (var e in new FilteredElementCollector(ctx.Doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType())
        {
            var p = e.get_Parameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM);
            var level = LevelOf(ctx.Doc, e);
            if (p is null || !p.HasValue || level is null) { continue; }
            if (!perLevel.TryGetValue(level.Id.RcValue(), out var list)) { perLevel[level.Id.RcValue()] = list = new(); }
            list.Add(p.AsDouble());
        }
        var plan = new List<(Element, double, double, string)>();
        foreach (var e in ctx.Targets)
        {
            string why;
            // Each window is checked in order: editable parameter, a level, doors on that level,
            // then already within tolerance.
            var p = e.get_Parameter(BuiltInParameter.INSTANCE_HEAD_HEIGHT_PARAM);
            var level = LevelOf(ctx.Doc, e);
            if (p is null || p.IsReadOnly) { why = "head height not editable"; }
            else if (level is null) { why = "no level"; }
            else if (!perLevel.TryGetValue(level.Id.RcValue(), out var heads)) { why = "no doors on " + level.Name; }
            else
            {
                // Highest mode takes the tallest door head on the level; otherwise the most common
                // head, tie-broken towards the higher value.
                var will = useHighest ? heads.Max() : Majority(heads);
                // Same sub-millimetre tolerance as the sill check.
                if (Math.Abs(p.AsDouble() - will) < 0.003) { why = "already right"; }
                else { plan.Add((e, p.AsDouble(), will, level.Name)); continue; }
            }
            Count(sk, why);
        }
        return plan;
    }

    /// <summary>
    /// Shared writer for sill and head plans; the parameter is fetched again per element rather
    /// than kept from planning.
    /// </summary>
    private static string SetHeights(HubRunContext ctx, List<(Element El, double Was, double Will, string Level)> plan, BuiltInParameter bip, string label, int same)
    {
        int done = 0;
        var failures = new List<string>();
        foreach (var x in plan)
        {
            try
            {
                var p = x.El.get_Parameter(bip);
                // A missing, read-only or refused parameter becomes a failure line named after the
                // label, e.g. "sill height refused".
                if (p is null || p.IsReadOnly || !p.Set(x.Will)) { HubCompat.Fail(failures, x.El, label.ToLowerInvariant() + " refused"); continue; }
                done++;
                ctx.Log(L(x.El), label + ": " + ctx.Len(x.Was) + " → " + ctx.Len(x.Will));
            }
            catch (Exception ex) { HubCompat.Fail(failures, x.El, ex); }
        }
        // same feeds the "already right" tail; the head action passes 0 since it reports that
        // count elsewhere.
        return "Set " + label.ToLowerInvariant() + " on " + N(done, "window") + Sk(same, "already right") + HubCompat.Failures(failures);
    }

    /// <summary>
    /// Values are bucketed by rounding feet × 304.8 to whole millimetres; the largest bucket wins,
    /// ties go to the higher bucket, and the first raw value in it is returned. An empty input
    /// gives 0.
    /// </summary>
    private static double Majority(IEnumerable<double> values)
        => values.GroupBy(v => Math.Round(v * 304.8)).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).Select(g => g.First()).FirstOrDefault();

    /// <summary>The room whose disc the door swings into, nudged just past the facing side so a door hosted on a wall edge lands inside the room beyond it.</summary>
    private static Room? SwingRoom(global::Autodesk.Revit.DB.Document doc, FamilyInstance fi)
    {
        // Without a point location there is nothing to probe from, so no swing room is known.
        if (fi.Location is not LocationPoint lp || lp.Point is null) { return null; }
        var facing = fi.FacingOrientation;
        var offset = 1.0; // feet, inside any real door width
        // Half the host wall's width is added so the probe clears the wall. Example: a wall 0.5 ft
        // thick gives an offset of 1.25 ft.
        try { if (fi.Host is Wall wall) { offset += wall.Width / 2; } } catch { }
        var phase = PhaseOf(doc, fi);
        // The probe is also raised one unit above the insertion point, off the floor level.
        var probe = new XYZ(lp.Point.X + facing.X * offset, lp.Point.Y + facing.Y * offset, lp.Point.Z + 1);
        // The phase-aware lookup is tried first; if it throws, a lookup without phase is tried,
        // and null comes back if that fails too.
        try { return phase is null ? doc.GetRoomAtPoint(probe) : doc.GetRoomAtPoint(probe, phase); }
        catch { try { return doc.GetRoomAtPoint(probe); } catch { return null; } }
    }

    /// <summary>
    /// Returns the requested side's room for the element's phase; strict mode never substitutes the
    /// other side.
    /// </summary>
    private static Room? RoomOf(global::Autodesk.Revit.DB.Document doc, FamilyInstance? fi, bool toSide, bool strict)
    {
        if (fi is null) { return null; }
        var phase = PhaseOf(doc, fi);
        Room? to = null, from = null;
        try { to = phase is null ? fi.ToRoom : fi.get_ToRoom(phase); } catch { }
        try { from = phase is null ? fi.FromRoom : fi.get_FromRoom(phase); } catch { }
        // Failed reads leave a side null, which callers count as no room on that side.
        var wanted = toSide ? to : from;
        var other = toSide ? from : to;
        // Every caller in this class passes strict: true, so the other-side fallback does not come
        // into play here.
        return wanted ?? (strict ? null : other);
    }

    /// <summary>The phase an element belongs to: its created phase, else the active view's phase, else the latest phase.</summary>
    private static Phase? PhaseOf(global::Autodesk.Revit.DB.Document doc, Element e)
    {
        // Each source is tried in turn and a failure simply falls through to the next one.
        try { if (doc.GetElement(e.CreatedPhaseId) is Phase p) { return p; } } catch { }
        try
        {
            // The active view's phase parameter holds an element id that must resolve to a Phase
            // to be used.
            var par = doc.ActiveView?.get_Parameter(BuiltInParameter.VIEW_PHASE);
            if (par is not null && par.HasValue && doc.GetElement(par.AsElementId()) is Phase p) { return p; }
        }
        catch { }
        // The last entry of the phase list is taken as the latest phase; with no phases the result
        // is null.
        try { return doc.Phases.Size > 0 ? doc.Phases[doc.Phases.Size - 1] : null; } catch { return null; }
    }

    /// <summary>
    /// Returns the first positive double found, in internal units, or 0 when nothing qualifies.
    /// </summary>
    private static double Dim(global::Autodesk.Revit.DB.Document doc, Element e, BuiltInParameter a, BuiltInParameter b, string name)
    {
        // The instance is searched before its type, so an instance override wins over the type
        // value.
        foreach (var host in new[] { e, doc.GetElement(e.GetTypeId()) })
        {
            if (host is null) { continue; }
            foreach (var bip in new[] { a, b })
            {
                var p = host.get_Parameter(bip);
                // Each built-in parameter is tried in order; non-double, unset or non-positive
                // values are passed over.
                if (p is not null && p.HasValue && p.StorageType == StorageType.Double && p.AsDouble() > 0) { return p.AsDouble(); }
            }
            // Falls back to a parameter found by name on the same element before moving on to the
            // type.
            var byName = host.LookupParameter(name);
            if (byName is not null && byName.HasValue && byName.StorageType == StorageType.Double && byName.AsDouble() > 0) { return byName.AsDouble(); }
        }
        // 0 tells callers no usable dimension exists: the swing check skips the width test and
        // SizePlan reports missing size.
        return 0;
    }

    /// <summary>
    /// Choice labels "Number" and "Department" select those fields; any other text falls back to
    /// the room name.
    /// </summary>
    private static string RoomField(Room r, string on) => on switch
    {
        "Number" => r.Number ?? "",
        "Department" => r.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)?.AsString() ?? "",
        _ => r.Name ?? "",
    };

    /// <summary>
    /// Number and name joined and trimmed, so a room without a number shows only its name.
    /// </summary>
    private static string RoomText(Room? r) => r is null ? "(no room)" : (r.Number + " " + r.Name).Trim();

    /// <summary>
    /// Trimmed ALL_MODEL_MARK; a missing value or a failed read gives "", which the mark check
    /// treats as empty.
    /// </summary>
    private static string Mark(Element e)
    {
        try { return (e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? "").Trim(); } catch { return ""; }
    }

    /// <summary>
    /// "?" stands in for both an unreadable type and a type without a name in the messages.
    /// </summary>
    private static string TypeName(global::Autodesk.Revit.DB.Document doc, Element e)
    {
        try { return (doc.GetElement(e.GetTypeId()) as ElementType)?.Name ?? "?"; } catch { return "?"; }
    }

    /// <summary>
    /// Gives the text the host check matches against and prints.
    /// </summary>
    private static string FunctionName(Wall w)
    {
        try
        {
            var function = w.WallType.Function;
            // Coreshaft is written as "Core-shaft"; other functions use their enum names such as
            // "Exterior".
            return function == WallFunction.Coreshaft ? "Core-shaft" : function.ToString();
        }
        catch { return "(unknown)"; }
    }

    /// <summary>
    /// Picks the noun for messages from the target mix: only doors, only windows, or "opening" for
    /// mixed or neither.
    /// </summary>
    private static string Noun(HubRunContext ctx)
    {
        var doors = ctx.Targets.Any(e => RevitCompat.IsCategory(e, BuiltInCategory.OST_Doors));
        var windows = ctx.Targets.Any(e => RevitCompat.IsCategory(e, BuiltInCategory.OST_Windows));
        return doors && !windows ? "door" : windows && !doors ? "window" : "opening";
    }

    /// <summary>"key -> value" lines, separated by the first of -> → = or TAB, else by the last comma; empty lines, # comments and lines without a separator are skipped.</summary>
    private static List<(string Pattern, string Should)> Rules(string text)
    {
        // Null text is read as empty and gives an empty list, which each caller turns into an "add
        // a rule" error.
        var list = new List<(string, string)>();
        // Splitting on '\n' alone is enough because each line is trimmed, which also strips a
        // trailing '\r'.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) { continue; }
            var cut = -1;
            var width = 0;
            // All separators are tried and the earliest one in the line wins, so "a=b->c" splits
            // at "=".
            foreach (var sep in new[] { "->", "→", "=", "\t" })
            {
                var at = line.IndexOf(sep, StringComparison.Ordinal);
                // A separator at position 0 is ignored, so a line cannot have an empty key.
                if (at > 0 && (cut < 0 || at < cut)) { cut = at; width = sep.Length; }
            }
            // Only without any arrow, "=" or tab does the last comma split the line. Example:
            // "D-01, HW-03" becomes "D-01" -> "HW-03".
            if (cut < 0) { cut = line.LastIndexOf(','); width = 1; }
            // No separator at all, or a comma at the start, drops the line.
            if (cut <= 0) { continue; }
            // Both halves are trimmed; an empty right-hand side is kept as an empty value.
            list.Add((line[..cut].Trim(), line[(cut + width)..].Trim()));
        }
        return list;
    }

    /// <summary>Letters, digits and * only, lower-cased: "Wd_Ext" and "Wd-Ext" compare equal.</summary>
    private static string Norm(string? s) => Regex.Replace(s ?? "", "[^a-z0-9*]", "", RegexOptions.IgnoreCase).ToLowerInvariant();

    /// <summary>
    /// Matches a rule pattern against one key: an empty pattern or "*" matches anything, including
    /// an empty value.
    /// </summary>
    private static bool Like(string? pattern, string? value)
    {
        pattern = (pattern ?? "").Trim();
        value ??= "";
        // This also lets an empty size or type spec act as a catch-all.
        if (pattern.Length == 0 || pattern == "*") { return true; }
        // Without a wildcard: case-insensitive equality, then equality after Norm, so "Core-shaft"
        // equals "Coreshaft".
        if (pattern.IndexOf('*') < 0) { return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase) || Norm(pattern) == Norm(value); }
        // With wildcards: the pattern is escaped, each * becomes .*, and the whole value must
        // match case-insensitively. Example: "D-EXT-*" matches "d-ext-900".
        return Regex.IsMatch(value, "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Invariant culture is tried first so "900.5" always parses; the current culture is the
    /// fallback for input such as "900,5".
    /// </summary>
    private static bool Num(string s, out double v)
    {
        if (double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) { return true; }
        // Float style allows no thousands separators, so a comma only parses where the current
        // culture uses it as the decimal mark.
        return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out v);
    }

    /// <summary>A size spec: "*" or empty for any, a range such as "820-920" or "860 to 900" with half a unit of slack, or a single number within one unit.</summary>
    private static bool InRange(string? spec, double v)
    {
        // Matches a spec against a size already in display units.
        spec = (spec ?? "").Trim();
        if (spec.Length == 0 || spec == "*") { return true; }
        // A range is two numbers joined by "-", "–" or "to", each allowed a leading minus, e.g.
        // "800-1000" or "860 to 900".
        var range = Regex.Match(spec, @"^(-?[\d.,]+)\s*(?:-|–|to)\s*(-?[\d.,]+)$");
        if (range.Success && Num(range.Groups[1].Value, out var a) && Num(range.Groups[2].Value, out var b))
        {
            // Bounds are ordered, so "1000-800" works too, and each side is widened by 0.5:
            // "800-1000" accepts 799.5 to 1000.5.
            return v >= Math.Min(a, b) - 0.5 && v <= Math.Max(a, b) + 0.5;
        }
        // A single number accepts values up to one unit away; an unparsable spec matches nothing.
        return Num(spec, out var single) && Math.Abs(v - single) <= 1;
    }

    /// <summary>
    /// String parameters give their raw text; others give the formatted value string, so "already
    /// right" checks compare display text.
    /// </summary>
    private static string Cur(Parameter p)
        => p.StorageType == StorageType.String ? p.AsString() ?? "" : p.AsValueString() ?? "";

    /// <summary>
    /// Converts the rule's text to the parameter's storage type; returns false when it can't parse
    /// or the type is unsupported.
    /// </summary>
    private static bool SetValue(Parameter p, string value)
    {
        switch (p.StorageType)
        {
            case StorageType.String: return p.Set(value);
            // Integer parameters take the parsed number rounded: "2.6" writes 3.
            case StorageType.Integer: return Num(value, out var i) && p.Set((int)Math.Round(i));
            // Double parameters get the parsed number passed to Set as is.
            case StorageType.Double: return Num(value, out var d) && p.Set(d);
            default: return false;
        }
    }

    /// <summary>
    /// Adds one to the tally for this reason, creating it at 1 when it is new.
    /// </summary>
    private static void Count(Dictionary<string, int> sk, string why)
    {
        sk.TryGetValue(why, out var n);
        sk[why] = n + 1;
    }

    /// <summary>
    /// Most frequent reasons come first, each rendered through Sk and joined into one suffix.
    /// </summary>
    private static string SkText(Dictionary<string, int> sk)
        => string.Concat(sk.OrderByDescending(kv => kv.Value).Select(kv => Sk(kv.Value, kv.Key)));
}
