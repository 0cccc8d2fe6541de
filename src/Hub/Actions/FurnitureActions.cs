/*
 * Defines the furniture, fixtures and equipment actions and adds them to a HubActionCatalog, each
 * with its inputs, an optional Preview and a Run. Every writing action builds its change list with
 * a planner method that both Preview and Run call afresh, so the lines shown and the skip counts
 * match what Run then does. The read-only actions walk the targets directly, build grouped
 * summaries and check failing rows in the grid. All of them find an item's room through RoomOf,
 * which asks the instance first and then looks up the room at the item's centre point. Positions
 * come from Centre for room lookup and numbering order, and from Base for the level check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitElementHub.Hub.Actions
{
    /// <summary>
    /// FF&E actions: furniture, fixtures, equipment and casework. They number, write and count
    /// through the rooms the items stand in, swap types by room, and the checks name the items
    /// and check their rows rather than printing codes.
    /// </summary>
    internal static class FurnitureActions
    {
        /// <summary>
        /// Group label given to every action registered below.
        /// </summary>
        private const string G = "Furniture & equipment";
        /// <summary>
        /// Categories for most actions, planting included; the actions that swap types, rotate or
        /// check level and overlap use Placed instead.
        /// </summary>
        private static readonly BuiltInCategory[] Cats =
        {
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_FurnitureSystems,
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_SpecialityEquipment,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Planting
        };
        /// <summary>
        /// The same list as Cats without planting, used by the type swap, level check, overlap
        /// check and rotation.
        /// </summary>
        private static readonly BuiltInCategory[] Placed =
        {
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_FurnitureSystems,
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_SpecialityEquipment,
            BuiltInCategory.OST_GenericModel
        };

        /// <summary>
        /// Short forwarders used in every result string: L labels an element, Sk appends a skip
        /// count with its reason, N formats a count with its noun and passes null as the last
        /// argument.
        /// </summary>
        private static string L(Element e) => HubCompat.Label(e);
        private static string Sk(int n, string why) => HubCompat.Skipped(n, why);
        private static string N(int n, string s) => HubRunContext.N(n, s, null);

        /// <summary>
        /// Builds each action and adds it to the catalog; the document is read here only for the
        /// length unit label and the unit-converted default values.
        /// </summary>
        public static void Register(HubActionCatalog c, Document doc)
        {
            // Read once at registration, so the tolerance and distance captions show the unit the
            // document had when the actions were built.
            string unit = RevitCompat.LengthUnitLabel(doc);

            // Numbering action: MarkPlan decides the numbers, and WritePlan writes them inside
            // Run.
            c.Add(new HubAction
            {
                Key = "furn.markbyroom",
                Group = G,
                Icon = "⌗",
                Title = "Number by room",
                Categories = Cats,
                Description = "Number the targets room by room (left to right, top to bottom in "
                    + "plan) and write a pattern into a parameter. Tokens: {n} (counter, {n:00} pads) "
                    + "plus {Room:Number} {Room:Name} {Type} {Family} {Level} …",
                Inputs =
                {
                    new HubParamInput("param", "Parameter", "Mark", true),
                    new HubTextInput("pattern", "Pattern", "{Room:Number}-{n:00}", true),
                    new HubNumberInput("start", "Start at", 1, 0, 1000000),
                    new HubCheckInput("pertype", "Count per type within the room", false)
                },
                Preview = ctx =>
                {
                    // Rooms are counted by their label string, so two rooms with identical labels
                    // would count as one here.
                    var plan = MarkPlan(ctx, out int no, out int same, out int miss);
                    return plan.Count == 0
                        ? "No numbers to write" + Sk(same, "already right") + Sk(no, "not in a room") + Sk(miss, "no such text parameter") + "."
                        : "Writes " + N(plan.Count, "number") + " in " + N(plan.Select(p => p.room).Distinct().Count(), "room") + Sk(same, "already right") + Sk(no, "not in a room") + Sk(miss, "no such text parameter") + "\n"
                            + HubCompat.Lines(plan.Select(p => L(p.el) + " · " + (p.oldValue.Length == 0 ? "(empty)" : p.oldValue) + " → " + p.value), 8, "→ ");
                },
                Run = ctx =>
                {
                    // The room label is dropped so the tuple fits the element, parameter, old
                    // value and new value shape that WritePlan takes.
                    var plan = MarkPlan(ctx, out int no, out int same, out int miss)
                        .Select(p => (p.el, p.param, p.oldValue, p.value)).ToList();
                    // The parameter name is read again only for the log lines; the skip counts
                    // from planning are carried into the final message.
                    return WritePlan(ctx, plan, ctx.RequireText("param"), "number",
                        Sk(same, "already right") + Sk(no, "not in a room") + Sk(miss, "no such text parameter"));
                }
            });

            c.Add(new HubAction
            {
                Key = "furn.roomtoparam",
                Group = G,
                Icon = "⇥",
                Title = "Room into a parameter",
                Categories = Cats,
                Description = "Write the room each target stands in into one of its parameters, with a pattern. Tokens: "
                    + "{Room:Number} {Room:Name} {Department} {Level} {Type} … Items outside every room are skipped, never emptied.",
                Inputs =
                {
                    new HubParamInput("param", "Parameter", "Comments", true),
                    new HubTextInput("pattern", "Pattern", "{Room:Number} {Room:Name}", true)
                },
                Preview = ctx =>
                {
                    // Same plan as Run uses, so the preview lists exactly the values Run would
                    // write, at most eight of them.
                    var plan = RoomTextPlan(ctx, out int no, out int same, out int miss);
                    return plan.Count == 0
                        ? "Nothing to write" + Sk(same, "already right") + Sk(no, "not in a room") + Sk(miss, "no such text parameter") + "."
                        : "Writes " + N(plan.Count, "value") + Sk(same, "already right") + Sk(no, "not in a room") + Sk(miss, "no such text parameter") + "\n"
                            + HubCompat.Lines(plan.Select(p => L(p.el) + " · " + (p.oldValue.Length == 0 ? "(empty)" : p.oldValue) + " → " + p.value), 8, "→ ");
                },
                Run = ctx =>
                {
                    // Recomputed rather than reused from the preview, so model changes made in
                    // between are picked up.
                    var plan = RoomTextPlan(ctx, out int no, out int same, out int miss)
                        .Select(p => (p.el, p.param, p.oldValue, p.value)).ToList();
                    return WritePlan(ctx, plan, ctx.RequireText("param"), "value",
                        Sk(same, "already right") + Sk(no, "not in a room") + Sk(miss, "no such text parameter"));
                }
            });

            // Room count action: CountPlan tallies targets per room, and Run writes each tally
            // with SetCount so integer, double and text room parameters all work.
            c.Add(new HubAction
            {
                Key = "furn.counttoroom",
                Group = G,
                Icon = "Σ",
                Title = "Count into the rooms",
                Categories = Cats,
                Description = "Count the targets standing in each room and write the count into "
                    + "a parameter of the room (a number or a text parameter). Rooms on the "
                    + "targets' levels with no target get 0 when the box is ticked.",
                Inputs =
                {
                    new HubParamInput("param", "Room parameter", "Furniture Count", true),
                    new HubTextInput("only", "Only types matching (blank = all, * wildcards)", "", false),
                    new HubCheckInput("zero", "Write 0 into the rooms without a target", true)
                },
                Preview = ctx =>
                {
                    // Lines show the room label, its current text or "(empty)", and the new count.
                    var plan = CountPlan(ctx, out int no, out int same, out int miss);
                    return plan.Count == 0
                        ? "No counts to write" + Sk(same, "already right") + Sk(miss, "rooms without the parameter") + Sk(no, "items not in a room") + "."
                        : "Writes " + N(plan.Count, "count") + Sk(same, "already right") + Sk(miss, "rooms without the parameter") + Sk(no, "items not in a room") + "\n"
                            + HubCompat.Lines(plan.Select(p => SlabShared.RoomLabel(p.room) + " · " + (p.oldValue.Length == 0 ? "(empty)" : p.oldValue) + " → " + p.count), 8, "→ ");
                },
                Run = ctx =>
                {
                    // Read before planning so the summary and log name the parameter even when
                    // nothing is written.
                    string pname = ctx.RequireText("param");
                    var plan = CountPlan(ctx, out int no, out int same, out int miss);
                    int done = 0; var fails = new List<string>();
                    foreach (var p in plan)
                    {
                        try
                        {
                            // A false result from SetCount is reported as not editable rather than
                            // thrown; any exception is caught per room so one bad room does not
                            // stop the rest.
                            if (SetCount(p.prm, p.count))
                            {
                                done++;
                                ctx.Log(L(p.room), pname + ": " + (p.oldValue.Length == 0 ? "(empty)" : p.oldValue) + " → " + p.count);
                            }
                            else HubCompat.Fail(fails, p.room, "parameter not editable");
                        }
                        catch (Exception ex)
                        {
                            HubCompat.Fail(fails, p.room, ex);
                        }
                    }
                    // The summary counts only rooms actually written; skips and failures are
                    // appended after it.
                    return "Wrote " + pname + " on " + N(done, "room") + Sk(same, "already right") + Sk(miss, "rooms without the parameter") + Sk(no, "items not in a room") + HubCompat.Failures(fails);
                }
            });

            // Type swap action restricted to Placed categories, since TypePlan needs each target's
            // current type to be a FamilySymbol.
            c.Add(new HubAction
            {
                Key = "furn.typebyroom",
                Group = G,
                Icon = "⇄",
                Title = "Type by room table",
                Categories = Placed,
                Description = "Swap the type of each target by a table of lines `room = type`, "
                    + "where the key matches the room's department, name or number (* wildcards) "
                    + "and the value is a type name of the same family (or `Family : Type`). "
                    + "Example: Office* = Desk 1600; Meeting* = Chair Stacking.",
                Inputs = { new HubTextInput("table", "Room = type (one per line)", "Office* = \nMeeting* = ", true) },
                Preview = ctx =>
                {
                    // Lines show old and new type names with the room label from TypePlan.
                    var plan = TypePlan(ctx, out int noRoom, out int noRule, out int noType, out int same);
                    return plan.Count == 0
                        ? "No types to change" + Sk(same, "already that type") + Sk(noRoom, "not in a room") + Sk(noRule, "room not in the table") + Sk(noType, "type not found in the family") + "."
                        : "Changes " + N(plan.Count, "type") + Sk(same, "already that type") + Sk(noRoom, "not in a room") + Sk(noRule, "room not in the table") + Sk(noType, "type not found in the family") + "\n"
                            + HubCompat.Lines(plan.Select(p => L(p.el) + " · " + p.room + " · " + p.oldType + " → " + p.newType.Name), 8, "→ ");
                },
                Run = ctx =>
                {
                    var plan = TypePlan(ctx, out int noRoom, out int noRule, out int noType, out int same);
                    int done = 0; var fails = new List<string>();
                    foreach (var p in plan)
                    {
                        try
                        {
                            // Checked before ChangeTypeId so a type the element cannot take is
                            // reported as a failure instead of throwing.
                            if (!p.el.IsValidType(p.newType.Id)) { HubCompat.Fail(fails, p.el, "type not valid for the element"); continue; }
                            p.el.ChangeTypeId(p.newType.Id);
                            done++;
                            ctx.Log(L(p.el), "type: " + p.oldType + " → " + p.newType.Name + " (" + p.room + ")");
                        }
                        catch (Exception ex)
                        {
                            HubCompat.Fail(fails, p.el, ex);
                        }
                    }
                    return "Changed " + N(done, "type") + Sk(same, "already that type") + Sk(noRoom, "not in a room") + Sk(noRule, "room not in the table") + Sk(noType, "type not found in the family") + HubCompat.Failures(fails);
                }
            });

            // Read-only tally of targets per family and type, keyed by the chosen grouping.
            c.Add(new HubAction
            {
                Key = "furn.countreport",
                Group = G,
                Icon = "Σ",
                Title = "Counts per type",
                ReadOnly = true,
                Categories = Cats,
                Description = "Count the targets per type, grouped by room, level, department or nothing, largest groups first.",
                Inputs = { new HubChoiceInput("by", "Group by", HubChoice.Of("Room", "Level", "Room department", "Type only"), 0, true) },
                Run = ctx =>
                {
                    // The chosen text is passed unchanged to Group, which recognises "Level" and
                    // "Type only" and treats the other choices as room based.
                    string by = ctx.ChoiceText("by");
                    var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    foreach (Element e in ctx.Targets)
                    {
                        string type = DataActions.Expand(ctx.Doc, e, "{Family} : {Type}");
                        // For "Type only" Group returns an empty string, so the key becomes the
                        // type alone; otherwise it is group and type joined by a dot.
                        string key = Group(ctx.Doc, e, by);
                        key = key.Length == 0 ? type : key + " · " + type;
                        // The dictionary ignores case, so keys differing only in letter case share
                        // one count.
                        counts[key] = counts.TryGetValue(key, out int k) ? k + 1 : 1;
                    }
                    // An empty target set is an error rather than an empty report.
                    if (counts.Count == 0) throw new HubActionException("No targets");
                    // Largest groups come first and ties sort alphabetically; only fifteen lines
                    // are listed, while the header still counts every item and group.
                    return N(ctx.Targets.Count, "item") + " in " + N(counts.Count, "group") + "\n"
                        + HubCompat.Lines(counts.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase)
                            .Select(k => k.Key + ": " + k.Value), 15, "→ ");
                }
            });

            c.Add(new HubAction
            {
                Key = "furn.total",
                Group = G,
                Icon = "Σ",
                Title = "Total a parameter",
                ReadOnly = true,
                Categories = Cats,
                Description = "Add up a number parameter of the targets (Cost, Count, a custom "
                    + "FF&E field) per room, level, department or type. Items without the "
                    + "parameter or with no value are reported separately.",
                Inputs =
                {
                    new HubParamInput("param", "Number parameter", "Cost", true),
                    new HubChoiceInput("by", "Group by", HubChoice.Of("Room", "Level", "Type", "Room department", "Everything together"), 0, true)
                },
                Run = ctx =>
                {
                    // The parameter name is required, and the grouping text is compared against
                    // the choice labels below.
                    string pname = ctx.RequireText("param"), by = ctx.ChoiceText("by");
                    // Each value is the running sum and the number of items that added to it.
                    var sums = new Dictionary<string, (double, int)>(StringComparer.OrdinalIgnoreCase);
                    int noPar = 0, bad = 0; double total = 0;
                    foreach (Element e in ctx.Targets)
                    {
                        Parameter p = e.LookupParameter(pname);
                        ElementType ty = null;
                        // Falls back to the type when the instance lacks the parameter; a failure
                        // to fetch the type is swallowed and the item then counts as having no
                        // parameter.
                        if (p == null) { try { ty = ctx.Doc.GetElement(e.GetTypeId()) as ElementType; } catch { } p = ty?.LookupParameter(pname); }
                        if (p == null) { noPar++; continue; }
                        double v;
                        // Doubles are taken in Revit's internal units and integers as they are;
                        // any other storage is parsed as text with the invariant culture, so
                        // "12.5" parses and "12,5" is counted as having no value.
                        if (p.StorageType == StorageType.Double) v = p.AsDouble();
                        else if (p.StorageType == StorageType.Integer) v = p.AsInteger();
                        else if (!double.TryParse((p.AsString() ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) { bad++; continue; }
                        // "Type" and "Everything together" are handled here because Group does not
                        // know them; the other choices go through Group.
                        string key = by == "Type" ? DataActions.Expand(ctx.Doc, e, "{Family} : {Type}")
                            : by == "Everything together" ? "Total" : Group(ctx.Doc, e, by);
                        // An empty group key falls into "Total" so no value is left without a
                        // group.
                        if (key.Length == 0) key = "Total";
                        // A new key starts from zero sum and zero items.
                        var (cur, n) = sums.TryGetValue(key, out var x) ? x : (0, 0);
                        sums[key] = (cur + v, n + 1);
                        total += v;
                    }
                    // Reached when every target either lacked the parameter or held unparseable
                    // text.
                    if (sums.Count == 0) return "No target carries a number in " + pname + Sk(noPar, "no such parameter") + Sk(bad, "no value");
                    // Groups are ordered by their sum, largest first; Num prints whole sums
                    // without decimals.
                    return pname + " totals " + Num(total) + " over " + N(sums.Values.Sum(x => x.Item2), "item") + " in " + N(sums.Count, "group") + Sk(noPar, "no such parameter") + Sk(bad, "no value") + "\n"
                        + HubCompat.Lines(sums.OrderByDescending(k => k.Value.Item1).Select(k => k.Key + ": " + Num(k.Value.Item1) + " (" + k.Value.Item2 + ")"), 15, "→ ");
                }
            });

            c.Add(new HubAction
            {
                Key = "furn.checkroom",
                Group = G,
                Icon = "✓",
                Title = "Check items outside rooms",
                ReadOnly = true,
                Categories = Cats,
                Description = "Find targets that stand in no placed room - the items an "
                    + "FF&E schedule cannot group - and check their rows in the grid.",
                Run = ctx =>
                {
                    // Targets RoomOf cannot place in any room; everything else counts as fine.
                    var bad = new List<Element>();
                    int ok = 0;
                    foreach (Element e in ctx.Targets)
                        if (RoomOf(ctx.Doc, e) == null) bad.Add(e); else ok++;
                    if (bad.Count == 0) return "All " + N(ok, "item") + " stand in a room";
                    // Only the failing rows are checked in the grid.
                    ctx.CheckRows(bad.Select(e => e.Id));
                    // Failures are summarised per level name, most populated level first.
                    var byLevel = bad.GroupBy(e => SlabShared.LevelName(ctx.Doc, e)).OrderByDescending(g => g.Count());
                    return N(bad.Count, "item") + " outside every room, checked in the grid, " + ok + " fine\n"
                        + HubCompat.Lines(byLevel.Select(g => g.Key + ": " + g.Count()), 8, "→ ");
                }
            });

            c.Add(new HubAction
            {
                Key = "furn.checkdata",
                Group = G,
                Icon = "✓",
                Title = "Check required data",
                ReadOnly = true,
                Categories = Cats,
                Description = "Name the parameters an FF&E schedule needs (comma separated). "
                    + "Targets missing one of them, or leaving it empty, are checked in the grid "
                    + "and counted per parameter.",
                Inputs =
                {
                    new HubTextInput("params", "Parameters (comma separated)", "Mark, Manufacturer, Model, Cost", true),
                    new HubCheckInput("type", "Look at the type when the instance has no such parameter", true)
                },
                Run = ctx =>
                {
                    // Commas and semicolons both separate names, and blank entries between
                    // separators are dropped.
                    var wanted = ctx.RequireText("params").Split(new[] { ',', ';' }).Select(s => s.Trim())
                        .Where(s => s.Length > 0).ToList();
                    // Input such as ", ;" leaves no names, which is rejected.
                    if (wanted.Count == 0) throw new HubActionException("Name at least one parameter");
                    bool typed = ctx.Flag("type");
                    var missing = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    var bad = new List<Element>();
                    int ok = 0;
                    foreach (Element e in ctx.Targets)
                    {
                        ElementType ty = null;
                        // The type is fetched only when the flag is on; without it a type-only
                        // parameter counts as missing.
                        if (typed) { try { ty = ctx.Doc.GetElement(e.GetTypeId()) as ElementType; } catch { } }
                        bool fail = false;
                        foreach (string p in wanted)
                        {
                            // The instance parameter wins over a type parameter with the same
                            // name.
                            Parameter q = e.LookupParameter(p) ?? ty?.LookupParameter(p);
                            // A parameter that exists but whose text is blank or only spaces
                            // counts as missing, the same as an absent one.
                            if (q != null && SelectionActions.ParamText(q).Trim().Length > 0) continue;
                            fail = true;
                            // Tallied per requested name, so one item missing two names adds to
                            // both counts but appears once in the failing list.
                            missing[p] = missing.TryGetValue(p, out int k) ? k + 1 : 1;
                        }
                        // An item fails if any requested name is missing or empty.
                        if (fail) bad.Add(e); else ok++;
                    }
                    if (bad.Count == 0) return "All " + N(ok, "item") + " carry " + string.Join(", ", wanted);
                    ctx.CheckRows(bad.Select(e => e.Id));
                    return N(bad.Count, "item") + " with data missing, checked in the grid, " + ok + " complete\n"
                        + HubCompat.Lines(missing.OrderByDescending(k => k.Value).Select(k => k.Key + " empty on " + k.Value), 8, "→ ");
                }
            });

            c.Add(new HubAction
            {
                Key = "furn.checklevel",
                Group = G,
                Icon = "✓",
                Title = "Check level",
                ReadOnly = true,
                Categories = Placed,
                Description = "Compare each target's level with the level its own height sits on "
                    + "(the nearest level at or below it) and check the rows that disagree by more "
                    + "than the tolerance - the usual reason furniture disappears from a plan.",
                Inputs = { new HubNumberInput("tol", "Tolerance (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 0.5), 0), 0, 1000000000) },
                Run = ctx =>
                {
                    // Tolerance is read through ctx.Length, and the comparison below uses it
                    // against level elevations and item heights directly.
                    double tol = ctx.Length("tol");
                    // Levels sorted from lowest to highest so the last one at or below a height is
                    // the nearest one beneath it.
                    var levels = new FilteredElementCollector(ctx.Doc)
                        .OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.ProjectElevation).ToList();
                    // Without levels there is nothing to compare against, so the action stops.
                    if (levels.Count == 0) throw new HubActionException("The model has no levels");
                    var bad = new List<Element>();
                    var shown = new List<string>();
                    int noLoc = 0, noLevel = 0, ok = 0;
                    foreach (Element e in ctx.Targets)
                    {
                        // Base gives the bottom centre of the bounding box, so an item's lowest
                        // point decides its level.
                        XYZ p = Base(e);
                        if (p == null) { noLoc++; continue; }
                        // An invalid or missing LevelId leaves own null and the item is counted as
                        // having no level.
                        Level own = null; try { own = ctx.Doc.GetElement(e.LevelId) as Level; } catch { }
                        if (own == null) { noLevel++; continue; }
                        // Example with levels at 0 and 10 and a tolerance of 0.5: an item whose
                        // bottom is at 9.8 gives 10 <= 10.3, so the level at 10 is chosen; an item
                        // at -2 matches none and falls back to the lowest level.
                        Level right = levels.LastOrDefault(l => l.ProjectElevation <= p.Z + tol) ?? levels[0];
                        // Matching levels are compared by id, so two levels with the same name are
                        // still told apart.
                        if (right.Id == own.Id) { ok++; continue; }
                        bad.Add(e);
                        // Only the first eight disagreements are kept for the message; the grid
                        // still gets every one.
                        if (shown.Count < 8) shown.Add(L(e) + " · on " + own.Name + ", sits at " + right.Name);
                    }
                    if (bad.Count == 0) return "All " + N(ok, "item") + " are on the level their height belongs to" + Sk(noLoc, "no location") + Sk(noLevel, "no level");
                    ctx.CheckRows(bad.Select(e => e.Id));
                    return N(bad.Count, "item") + " on the wrong level, checked in the grid, " + ok + " fine" + Sk(noLoc, "no location") + Sk(noLevel, "no level") + "\n"
                        + HubCompat.Lines(shown, 8, "→ ");
                }
            });

            c.Add(new HubAction
            {
                Key = "furn.checkoverlap",
                Group = G,
                Icon = "✓",
                Title = "Check items on top of each other",
                ReadOnly = true,
                Categories = Placed,
                Description = "Find pairs of targets whose footprints overlap in plan by more than "
                    + "a share of the smaller one - duplicates pasted twice, chairs inside desks - and "
                    + "check both rows in the grid.",
                Inputs =
                {
                    new HubNumberInput("share", "Minimum overlap (% of the smaller item)", 40, 1, 100),
                    new HubCheckInput("level", "Same level only", true),
                    new HubCheckInput("height", "Only when they also overlap in height", true)
                },
                Run = ctx => 
            {
                // The percentage becomes a fraction, so 40 becomes 0.4.
                double share = ctx.Number("share") / 100.0;
                bool sameLevel = ctx.Flag("level"), inHeight = ctx.Flag("height");
                // Items are paired by their model bounding boxes, which are axis-aligned, so a
                // rotated item's footprint is its enclosing rectangle.
                var boxes = new List<(Element el, BoundingBoxXYZ b)>();
                int noGeo = 0;
                foreach (Element e in ctx.Targets)
                {
                    BoundingBoxXYZ b = null;
                    // Items whose box is unavailable or throws are counted as having no geometry
                    // and left out of all pairs.
                    try { b = e.get_BoundingBox(null); } catch { }
                    if (b == null) { noGeo++; continue; }
                    boxes.Add((e, b));
                }
                // Ids are stored by their RcValue so an item in several pairs is checked once.
                var bad = new HashSet<long>();
                var shown = new List<string>();
                int pairs = 0;
                // Every unordered pair is compared once, so the work grows with the square of the
                // number of items.
                for (int i = 0; i < boxes.Count; i++)
                    for (int j = i + 1; j < boxes.Count; j++)
                    {
                        var (a, ba) = boxes[i]; var (b, bb) = boxes[j];
                        // With the flag on, items on different levels are never paired.
                        if (sameLevel && a.LevelId != b.LevelId) continue;
                        // Vertical ranges must touch, with a tiny slack so boxes that just meet
                        // count as overlapping.
                        if (inHeight && (ba.Max.Z < bb.Min.Z - 1e-6 || bb.Max.Z < ba.Min.Z - 1e-6)) continue;
                        // Overlap width along X; the next line gives depth along Y, and either is
                        // zero or negative when the boxes do not overlap.
                        double ox = Math.Min(ba.Max.X, bb.Max.X) - Math.Max(ba.Min.X, bb.Min.X);
                        double oy = Math.Min(ba.Max.Y, bb.Max.Y) - Math.Max(ba.Min.Y, bb.Min.Y);
                        // Boxes that only touch along an edge are skipped as well.
                        if (ox <= 0 || oy <= 0) continue;
                        // Example: a desk from 0 to 2 by 0 to 1 and a chair from 0.5 to 1 by 0.25
                        // to 0.75 overlap 0.5 × 0.5 = 0.25; the smaller footprint is 0.25, so the
                        // share is 100%.
                        double over = ox * oy, area = Math.Min(Footprint(ba), Footprint(bb));
                        // A zero-area footprint would divide by nearly nothing, so such pairs are
                        // skipped.
                        if (area <= 1e-9 || over / area < share) continue;
                        pairs++;
                        // Both members of a qualifying pair are marked.
                        bad.Add(a.Id.RcValue()); bad.Add(b.Id.RcValue());
                        if (shown.Count < 8) shown.Add(L(a) + " ↔ " + L(b) + " · " + Math.Round(over / area * 100) + "%");
                    }
                if (pairs == 0) return "No pair of " + N(boxes.Count, "item") + " overlaps by " + Math.Round(share * 100) + "% or more" + Sk(noGeo, "no geometry");
                // Rows are checked by filtering the targets against the marked ids.
                ctx.CheckRows(ctx.Targets.Where(e => bad.Contains(e.Id.RcValue())).Select(e => e.Id));
                return N(pairs, "overlapping pair") + " (" + N(bad.Count, "item") + " checked in the grid)" + Sk(noGeo, "no geometry") + "\n" + HubCompat.Lines(shown, 8, "→ ");
            } });

            c.Add(new HubAction
            {
                Key = "furn.rotatetowall",
                Group = G,
                Icon = "↻",
                Title = "Face the nearest wall",
                Categories = Placed,
                Description = "Rotate free-standing targets about their own axis so they face away "
                    + "from (or towards) the nearest wall within a distance. Hosted items are left alone.",
                Inputs =
                {
                    new HubNumberInput("max", "Maximum distance to a wall (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 3), 0), 0, 1000000000),
                    new HubChoiceInput("dir", "Face", HubChoice.Of("Away from the wall", "Towards the wall"), 0, true),
                    new HubNumberInput("tol", "Tolerance (°)", 1, 0, 90)
                },
                Preview = ctx =>
                {
                    // Preview shows each turn in degrees and the wall chosen for it.
                    var plan = RotatePlan(ctx, out int hosted, out int far, out int same, out int noLoc);
                    return plan.Count == 0
                        ? "Nothing to rotate" + Sk(same, "already facing") + Sk(far, "no wall within the distance") + Sk(hosted, "hosted") + Sk(noLoc, "no location") + "."
                        : "Rotates " + N(plan.Count, "item") + Sk(same, "already facing") + Sk(far, "no wall within the distance") + Sk(hosted, "hosted") + Sk(noLoc, "no location") + "\n"
                            + HubCompat.Lines(plan.Select(p => L(p.el) + " · " + (p.angle * 180 / Math.PI).ToString("0.#") + "° to " + L(p.wall)), 8, "→ ");
                },
                Run = ctx =>
                {
                    // The plan holds each item's location point and the signed angle in radians.
                    var plan = RotatePlan(ctx, out int hosted, out int far, out int same, out int noLoc);
                    int done = 0; var fails = new List<string>();
                    foreach (var p in plan)
                    {
                        try
                        {
                            // Rotation is about a vertical line through the location point, so the
                            // item turns in place without moving.
                            ElementTransformUtils.RotateElement(ctx.Doc, p.el.Id,
                                Line.CreateBound(p.at, p.at + XYZ.BasisZ), p.angle);
                            done++;
                            ctx.Log(L(p.el), "rotated " + (p.angle * 180 / Math.PI).ToString("0.#") + "° to face " + L(p.wall));
                        }
                        catch (Exception ex)
                        {
                            HubCompat.Fail(fails, p.el, ex);
                        }
                    }
                    return "Rotated " + N(done, "item") + Sk(same, "already facing") + Sk(far, "no wall within the distance") + Sk(hosted, "hosted") + Sk(noLoc, "no location") + HubCompat.Failures(fails);
                }
            });
        }

        /// <summary>
        /// Plans the numbering: targets grouped by room, rooms in label order, items in plan order
        /// within each room, and a counter per room or per type within the room.
        /// </summary>
        private static List<(Element el, Parameter param, string room, string oldValue, string value)>
            MarkPlan(HubRunContext ctx, out int noRoom, out int same, out int missing)
        {
            string pname = ctx.RequireText("param"), pattern = ctx.RequireText("pattern");
            int start = ctx.Int("start");
            bool perType = ctx.Flag("pertype");
            noRoom = same = missing = 0;
            // Group per room, sort in the plane, number as it lays out.
            var rooms = new Dictionary<long, (Room room, List<(Element el, XYZ at)> items)>();
            // Items with no room are counted and skipped; the rest join their room's list keyed by
            // room id.
            foreach (Element e in ctx.Targets)
            {
                Room r = RoomOf(ctx.Doc, e);
                if (r == null) { noRoom++; continue; }
                if (!rooms.TryGetValue(r.Id.RcValue(), out var v))
                    rooms[r.Id.RcValue()] = v = (r, new List<(Element, XYZ)>());
                // An item without any position sorts as if it stood at the origin.
                v.items.Add((e, Centre(e) ?? XYZ.Zero));
            }
            var plan = new List<(Element el, Parameter param, string room, string oldValue, string value)>();
            // Rooms are visited alphabetically by label, ignoring case, so the result does not
            // depend on target order.
            foreach (var (room, items) in rooms.Values.OrderBy(v => SlabShared.RoomLabel(v.room), StringComparer.OrdinalIgnoreCase))
            {
                // Counters restart in every room; the key is the type id when counting per type,
                // or one shared empty key.
                var next = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Rows run from high Y to low Y and left to right within a row; Y is rounded to
                // one decimal so items at 10.04 and 9.96 share the row 10.0 and are then ordered
                // by X.
                foreach (var (el, at) in items.OrderByDescending(x => Math.Round(x.at.Y, 1)).ThenBy(x => x.at.X))
                {
                    Parameter prm = el.LookupParameter(pname);
                    // Only writable text parameters are accepted; other items are counted as
                    // missing and take no number.
                    if (prm == null || prm.IsReadOnly || prm.StorageType != StorageType.String) { missing++; continue; }
                    string bucket = perType ? el.GetTypeId().RcValue().ToString() : "";
                    // The first item in a bucket gets the start value and each later one the
                    // previous value plus one.
                    int n = next.TryGetValue(bucket, out int x) ? x + 1 : start;
                    next[bucket] = n;
                    // The counter token is replaced first, so DataActions.Expand receives a
                    // pattern that already holds the number; with "{Room:Number}-{n:00}" the third
                    // item expands "{Room:Number}-03".
                    string value = DataActions.Expand(ctx.Doc, el, Counter(pattern, n));
                    string old = prm.AsString() ?? "";
                    // An item already holding its value still uses its number, so the items after
                    // it keep their numbers.
                    if (old == value) { same++; continue; }
                    plan.Add((el, prm, SlabShared.RoomLabel(room), old, value));
                }
            }
            return plan;
        }

        /// <summary>
        /// Plans one text value per target from the pattern and the room it stands in.
        /// </summary>
        private static List<(Element el, Parameter param, string oldValue, string value)>
            RoomTextPlan(HubRunContext ctx, out int noRoom, out int same, out int missing)
        {
            string pname = ctx.RequireText("param"), pattern = ctx.RequireText("pattern");
            noRoom = same = missing = 0;
            var plan = new List<(Element el, Parameter param, string oldValue, string value)>();
            foreach (Element e in ctx.Targets)
            {
                Room r = RoomOf(ctx.Doc, e);
                if (r == null) { noRoom++; continue; }
                Parameter prm = e.LookupParameter(pname);
                if (prm == null || prm.IsReadOnly || prm.StorageType != StorageType.String) { missing++; continue; }
                // The department token is filled here from the room's second key, matching letter
                // case loosely, before the remaining tokens go to DataActions.Expand.
                string expanded = Regex.Replace(pattern, @"\{Department\}", SlabShared.RoomKeys(r)[1], RegexOptions.IgnoreCase);
                string value = DataActions.Expand(ctx.Doc, e, expanded);
                string old = prm.AsString() ?? "";
                // Unchanged values are counted and left out of the plan.
                if (old == value) { same++; continue; }
                plan.Add((e, prm, old, value));
            }
            return plan;
        }

        /// <summary>
        /// Plans one count per room: targets are tallied by room id, and empty rooms may be added
        /// with zero.
        /// </summary>
        private static List<(Room room, Parameter prm, string oldValue, int count)>
            CountPlan(HubRunContext ctx, out int noRoom, out int same, out int missing)
        {
            // The type filter is optional; empty text disables it.
            string pname = ctx.RequireText("param"), only = ctx.Text("only");
            bool zero = ctx.Flag("zero");
            noRoom = same = missing = 0;
            var per = new Dictionary<long, (Room room, int count)>();
            foreach (Element e in ctx.Targets)
            {
                // An item passes when the filter matches either its type name or its family name.
                if (only.Length > 0 && !SlabShared.Matches(only, SlabShared.TypeName(ctx.Doc, e))
                    && !SlabShared.Matches(only, DataActions.Expand(ctx.Doc, e, "{Family}"))) continue;
                Room r = RoomOf(ctx.Doc, e);
                if (r == null) { noRoom++; continue; }
                // A room seen for the first time starts from zero and the room object is kept for
                // its label and parameter.
                var v = per.TryGetValue(r.Id.RcValue(), out var x) ? x : (room: r, count: 0);
                per[r.Id.RcValue()] = (v.room, v.count + 1);
            }
            if (zero)
            {
                // Rooms on a level one of the items is on, with nothing of their own.
                var levels = new HashSet<long>(ctx.Targets.Select(e => e.LevelId.RcValue()));
                // The level set comes from every target, including those the type filter removed,
                // so their levels still contribute zero rooms.
                foreach (Room r in SlabShared.PlacedRooms(ctx.Doc, levels))
                    if (!per.ContainsKey(r.Id.RcValue())) per[r.Id.RcValue()] = (r, 0);
            }
            var plan = new List<(Room room, Parameter prm, string oldValue, int count)>();
            // Rooms are written in label order, which is also the order of the preview lines.
            foreach (var v in per.Values.OrderBy(v => SlabShared.RoomLabel(v.room), StringComparer.OrdinalIgnoreCase))
            {
                Parameter prm = v.room.LookupParameter(pname);
                // Integer, double and text parameters can take a count; any other storage or a
                // read-only parameter counts as missing.
                if (prm == null || prm.IsReadOnly
                    || (prm.StorageType != StorageType.Integer && prm.StorageType != StorageType.Double
                        && prm.StorageType != StorageType.String)) { missing++; continue; }
                // The current value is compared as text, so a text value " 3 " equals a count of 3
                // after trimming.
                string old = SlabShared.ReadText(prm);
                // The count is formatted with the invariant culture for the comparison.
                if (old.Trim() == v.count.ToString(System.Globalization.CultureInfo.InvariantCulture)) { same++; continue; }
                plan.Add((v.room, prm, old, v.count));
            }
            return plan;
        }

        /// <summary>
        /// Plans type swaps from room to type rules, keeping the element, room label, current type
        /// name and new type.
        /// </summary>
        private static List<(Element el, string room, string oldType, ElementType newType)>
            TypePlan(HubRunContext ctx, out int noRoom, out int noRule, out int noType, out int same)
        {
            // Lines whose value is empty are dropped, so the default table with empty values is
            // rejected below.
            var rules = SlabShared.ParseTable(ctx.RequireText("table")).Where(r => r.Value.Length > 0).ToList();
            if (rules.Count == 0) throw new HubActionException("The table has no `room = type` lines");
            noRoom = noRule = noType = same = 0;
            // All family symbols in the document are gathered once and searched for every target.
            var familySymbols = new FilteredElementCollector(ctx.Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            var plan = new List<(Element el, string room, string oldType, ElementType newType)>();
            foreach (Element e in ctx.Targets)
            {
                Room r = RoomOf(ctx.Doc, e);
                if (r == null) { noRoom++; continue; }
                SlabShared.Rule rule = SlabShared.Find(rules, SlabShared.RoomKeys(r));
                if (rule == null) { noRule++; continue; }
                // Items whose current type is not a FamilySymbol cannot be matched by family and
                // are counted as no type.
                if (!(ctx.Doc.GetElement(e.GetTypeId()) is FamilySymbol cur)) { noType++; continue; }
                string want = rule.Value, fam = cur.FamilyName;
                // A value with " : " names a family and type; without it the target's own family
                // is kept.
                int split = want.IndexOf(" : ", StringComparison.Ordinal);
                // Example: "Desk : 1600*" gives the family "Desk" and the type pattern "1600*"; a
                // split at position zero is ignored.
                if (split > 0) { fam = want.Substring(0, split).Trim(); want = want.Substring(split + 3).Trim(); }
                // The element's category; family and exact type name first, then the pattern.
                long cat = RevitCompat.IdValue(e.Category?.Id);
                // An exact family and type name wins. Failing that, the first symbol of the same
                // category and family whose name matches the value as a pattern is used.
                var newType = familySymbols.FirstOrDefault(s => RevitCompat.IdValue(s.Category?.Id) == cat
                        && string.Equals(s.FamilyName, fam, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(s.Name, want, StringComparison.OrdinalIgnoreCase))
                    ?? familySymbols.FirstOrDefault(s => RevitCompat.IdValue(s.Category?.Id) == cat
                        && string.Equals(s.FamilyName, fam, StringComparison.OrdinalIgnoreCase) && SlabShared.Matches(want, s.Name));
                // No symbol of that category and family fits the value.
                if (newType == null) { noType++; continue; }
                // A target already of the chosen type is counted as unchanged.
                if (newType.Id == cur.Id) { same++; continue; }
                plan.Add((e, SlabShared.RoomLabel(r), cur.Name, newType));
            }
            return plan;
        }

        /// <summary>
        /// Plans turns that make free-standing family instances face away from or towards their
        /// nearest wall.
        /// </summary>
        private static List<(Element el, Wall wall, XYZ at, double angle)>
            RotatePlan(HubRunContext ctx, out int hosted, out int far, out int same, out int noLoc)
        {
            double max = ctx.Length("max");
            // The tolerance is converted from degrees to radians to compare with the computed
            // angle.
            double tol = ctx.Number("tol") * Math.PI / 180.0;
            // Any choice text other than one starting with "Away" means facing towards the wall.
            bool away = ctx.ChoiceText("dir").StartsWith("Away");
            hosted = far = same = noLoc = 0;
            // Only walls with a location curve can be measured against.
            var walls = new FilteredElementCollector(ctx.Doc).OfClass(typeof(Wall)).Cast<Wall>()
                .Select(w => (w, curve: (w.Location as LocationCurve)?.Curve)).Where(x => x.curve != null).ToList();
            var plan = new List<(Element el, Wall wall, XYZ at, double angle)>();
            foreach (Element e in ctx.Targets)
            {
                // Rotation about the element's own location point: free-standing only.
                if (!(e is FamilyInstance fi) || !(e.Location is LocationPoint lp) || lp.Point == null)
                { noLoc++; continue; }
                // Reading the host can throw; that is treated as having no host.
                Element host = null;
                try { host = fi.Host; } catch { }
                // Items hosted by anything but a level are left alone, since rotating them about a
                // point would not make sense for their host.
                if (host != null && !(host is Level)) { hosted++; continue; }
                XYZ p = lp.Point;
                Wall best = null; XYZ onWall = null; double bestDist = double.MaxValue;
                // Nearest wall search over every wall for each item.
                foreach (var (w, curve) in walls)
                {
                    try
                    {
                        BoundingBoxXYZ box = w.get_BoundingBox(null);
                        // Walls whose bounding box, extended by one internal unit up and down,
                        // does not span the item's height are ignored, so walls on other storeys
                        // are skipped.
                        if (box != null && (p.Z < box.Min.Z - 1 || p.Z > box.Max.Z + 1)) continue;
                        // Projection gives the closest point on the wall's location curve, which
                        // can be an end point for a bounded line.
                        IntersectionResult on = curve.Project(p);
                        if (on == null) continue;
                        XYZ q = on.XYZPoint;
                        // Distance is measured in plan only; height is ignored.
                        double dist = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
                        if (dist < bestDist) { bestDist = dist; best = w; onWall = q; }
                    }
                    catch { }
                }
                // An item with no wall within the maximum distance is counted as far.
                if (best == null || bestDist > max) { far++; continue; }
                // Direction from the wall to the item in plan, which is the "away" direction.
                var want = new XYZ(p.X - onWall.X, p.Y - onWall.Y, 0);
                // An item standing on the wall line has no direction from it, so the wall's
                // orientation is used instead.
                if (want.GetLength() < 1e-6)
                {
                    try { want = new XYZ(best.Orientation.X, best.Orientation.Y, 0); }
                    catch { far++; continue; }
                }
                want = want.Normalize();
                // Reversing the vector turns "away" into "towards".
                if (!away) want = want.Negate();
                XYZ facing;
                // The current facing is flattened to plan so only the turn about the vertical axis
                // is measured.
                try { facing = new XYZ(fi.FacingOrientation.X, fi.FacingOrientation.Y, 0).Normalize(); }
                catch { noLoc++; continue; }
                // Signed angle from facing to wanted direction, positive counterclockwise: facing
                // (1,0) and wanted (0,1) give atan2(1, 0), a quarter turn of 90°.
                double angle = Math.Atan2(facing.X * want.Y - facing.Y * want.X, facing.X * want.X + facing.Y * want.Y);
                // Turns within the tolerance are counted as already facing.
                if (Math.Abs(angle) <= tol) { same++; continue; }
                // The location point is stored as the rotation centre.
                plan.Add((e, best, p, angle));
            }
            return plan;
        }

        /// <summary>
        /// Writes a text plan parameter by parameter, logging each change and collecting refusals
        /// and exceptions, then returns one summary with the skip text appended.
        /// </summary>
        private static string WritePlan(HubRunContext ctx,
            List<(Element el, Parameter prm, string oldValue, string value)> plan,
            string param, string noun, string skips)
        {
            int done = 0; var fails = new List<string>();
            foreach (var p in plan)
            {
                try
                {
                    // Parameter.Set returning false is recorded as refused; only successful writes
                    // are counted and logged.
                    if (p.prm.Set(p.value)) { done++; ctx.Log(L(p.el), param + ": " + (p.oldValue.Length == 0 ? "(empty)" : p.oldValue) + " → " + p.value); }
                    else HubCompat.Fail(fails, p.el, "refused");
                }
                catch (Exception ex)
                {
                    HubCompat.Fail(fails, p.el, ex);
                }
            }
            return "Wrote " + N(done, noun) + skips + HubCompat.Failures(fails);
        }

        /// <summary>
        /// Writes a count to an integer parameter as is, to a double as a number, and to text with
        /// the invariant culture; any other storage returns false.
        /// </summary>
        private static bool SetCount(Parameter p, int n)
        {
            if (p == null || p.IsReadOnly) return false;
            if (p.StorageType == StorageType.Integer) return p.Set(n);
            if (p.StorageType == StorageType.Double) return p.Set((double)n);
            if (p.StorageType == StorageType.String) return p.Set(n.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return false;
        }

        /// <summary>
        /// Replaces each {n} or {n:format} token, in any letter case, with the counter; the format
        /// goes to int.ToString, so {n:00} turns 7 into "07" and leaves 123 as "123".
        /// </summary>
        private static string Counter(string pattern, int k) =>
            Regex.Replace(pattern, @"\{n(?::([^}]*))?\}", m => m.Groups[1].Value.Length > 0 ? k.ToString(m.Groups[1].Value) : k.ToString(), RegexOptions.IgnoreCase);

        /// <summary>
        /// Turns a grouping choice into a key: the level name, an empty key for type-only, or a
        /// room-based key with fixed text for items outside rooms or rooms without a department.
        /// </summary>
        private static string Group(Document doc, Element e, string by)
        {
            if (by == "Level") return DataActions.Expand(doc, e, "{Level}");
            if (by == "Type only") return "";
            Room r = RoomOf(doc, e);
            if (r == null) return "(no room)";
            // The department is the room's second key; any other choice, "Room" included, uses the
            // room label.
            return by == "Room department" ? (SlabShared.RoomKeys(r)[1].Length > 0 ? SlabShared.RoomKeys(r)[1] : "(no department)")
                : SlabShared.RoomLabel(r);
        }

        /// <summary>
        /// Values within 1e-9 of a whole number print without decimals; others keep up to two, so
        /// 12.0 gives "12" and 3.14159 gives "3.14".
        /// </summary>
        private static string Num(double v) => Math.Abs(v - Math.Round(v)) < 1e-9
            ? Math.Round(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
            : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Plan area of a box; negative extents are clamped to zero.
        /// </summary>
        private static double Footprint(BoundingBoxXYZ b) =>
            Math.Max(0, b.Max.X - b.Min.X) * Math.Max(0, b.Max.Y - b.Min.Y);

        /// <summary>
        /// Finds the room an element stands in, returning null when none is found or any step
        /// throws.
        /// </summary>
        private static Room RoomOf(Document doc, Element e)
        {
            try
            {
                // An element's own room, when Revit reports one, otherwise the room under it.
                if (e is FamilyInstance fi)
                {
                    // Each property read is wrapped on its own so a failure on Room still lets
                    // FromRoom be tried.
                    Room r = null;
                    try { r = fi.Room; } catch { }
                    // FromRoom is tried only when Room gives nothing.
                    if (r == null) { try { r = fi.FromRoom; } catch { } }
                    if (r != null) return r;
                }
                // Elements without a room of their own are looked up by their centre point.
                XYZ at = Centre(e);
                return at == null ? null : doc.GetRoomAtPoint(at);
            }
            catch { return null; }
        }

        /// <summary>
        /// A position for an element: its location point, the midpoint of its location curve, or
        /// the centre of its bounding box, in that order.
        /// </summary>
        private static XYZ Centre(Element e)
        {
            try
            {
                // Evaluate with normalized parameter 0.5 gives the curve's midpoint.
                XYZ at = (e.Location as LocationPoint)?.Point
                         ?? (e.Location as LocationCurve)?.Curve?.Evaluate(0.5, true);
                if (at != null) return at;
                // Used for elements without a point or curve location.
                BoundingBoxXYZ b = e.get_BoundingBox(null);
                return b == null ? null : (b.Min + b.Max) * 0.5;
            }
            catch { return null; }
        }

        /// <summary>
        /// Bottom centre of the bounding box, used by the level check; elements without a box fall
        /// back to Centre, whose height may be higher.
        /// </summary>
        private static XYZ Base(Element e)
        {
            try
            {
                BoundingBoxXYZ b = e.get_BoundingBox(null);
                return b != null ? new XYZ((b.Min.X + b.Max.X) * 0.5, (b.Min.Y + b.Max.Y) * 0.5, b.Min.Z)
                    : Centre(e);
            }
            catch { return null; }
        }
    }
}
