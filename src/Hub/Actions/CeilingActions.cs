/*
 * Registers the ceiling commands in a hub action catalog: edits to ceiling type and height, copies
 * of ceiling data into rooms, and read-only checks and reports. Each action has a Preview text, a
 * Run delegate, or both, and works on the context's target ceilings. The table-driven and
 * room-writing actions build their work list in a private plan method. Preview and Run both call
 * that method, so Run rebuilds the list from the current model instead of reusing what the preview
 * showed. Room lookups, table parsing, type names and level fixes go through SlabShared; labels,
 * counts and failure text go through HubCompat and HubRunContext.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitElementHub.Hub.Actions;

/// <summary>Ceiling actions. Ceiling height is Height Offset From Level;
/// the by-room lookups match the room name, department or number.</summary>
internal static class CeilingActions
{
    /// <summary>
    /// Group name shared by every action registered here, so they list together in the catalog.
    /// </summary>
    private const string G = "Ceilings";
    /// <summary>
    /// Category filter given to every action, so targets are ceiling instances only.
    /// </summary>
    private static readonly BuiltInCategory[] Ceilings = { BuiltInCategory.OST_Ceilings };
    /// <summary>
    /// The one height parameter that all height reads and writes in this class use. It is also
    /// handed to the level fix as the offset parameter.
    /// </summary>
    private const BuiltInParameter HeightBip = BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM;

    private static string L(Element e) => HubCompat.Label(e);
    private static string Sk(int n, string why) => HubCompat.Skipped(n, why);
    /// <summary>
    /// Returns null when the element lacks the parameter. Callers test for null before reading it.
    /// </summary>
    private static Parameter? HeightParam(Element e) => e.get_Parameter(HeightBip);

    public static void Register(HubActionCatalog c, Document doc)
    {
        // The unit label is read once, when the catalog is built, and is baked into several
        // descriptions and input captions.
        string u = RevitCompat.LengthUnitLabel(doc);

        // ---- Properties --------------------------------------------------
        c.Add(new HubAction
        {
            Key = "ceil.type", Group = G, Icon = "▦", Title = "Change ceiling type",
            Categories = Ceilings, Description = "Swap the target ceilings to another ceiling type.",
            Inputs = { new HubChoiceInput("type", "New type", HubChoice.Types(doc, BuiltInCategory.OST_Ceilings), 0, true) },
            Preview = ctx => { var t = ctx.RequireId("type", "type"); int same = ctx.Targets.Count(e => e.GetTypeId() == t); return "Changes " + HubRunContext.N(ctx.Targets.Count - same, "ceiling") + " to " + ctx.Choice("type").Label + Sk(same, "already that type"); },
            Run = ctx =>
            {
                // RequireId and Choice read the same "type" input; the label is captured once for
                // the log and summary text.
                var t = ctx.RequireId("type", "type"); var label = ctx.Choice("type").Label;
                int done = 0, same = 0, bad = 0; var fails = new List<string>();
                foreach (var e in ctx.Targets)
                {
                    try
                    {
                        // A ceiling that already has the chosen type is counted as a skip and not
                        // changed, which keeps the log to real edits.
                        if (e.GetTypeId() == t) { same++; continue; }
                        // IsValidType is checked before ChangeTypeId, so an incompatible type
                        // becomes a counted skip and does not throw into the failure list.
                        if (!e.IsValidType(t)) { bad++; continue; }
                        // The old type name is read before the change, because after ChangeTypeId
                        // the element reports the new type.
                        string before = SlabShared.TypeName(ctx.Doc, e);
                        e.ChangeTypeId(t); done++;
                        ctx.Log(L(e), "type " + before + " → " + label);
                    }
                    catch (Exception ex) { HubCompat.Fail(fails, e, ex); }
                }
                // The summary lists done, skipped and failed counts separately. Their sum equals
                // the target count unless an exception was thrown before done++.
                return "Changed " + HubRunContext.N(done, "ceiling") + " to " + label + Sk(same, "already that type") + Sk(bad, "type not valid for element") + HubCompat.Failures(fails);
            }
        });

        c.Add(new HubAction
        {
            Key = "ceil.typebyroom", Group = G, Icon = "▦", Title = "Ceiling type by room",
            Categories = Ceilings, Description = "Swap each ceiling to the type the table gives for the room below it. Lines: room name, department or number = ceiling type name; * wildcards (Office* = ACT 600x600). Ceilings without a room or a matching line are skipped.",
            Inputs = { new HubTextInput("table", "Room = ceiling type (one per line)", "Office* = \nCorridor = \nWC* = ", required: true) },
            Preview = ctx => { var rows = TypeByRoomPlan(ctx, out int noRoom, out int noRule, out int noType, out int same); return "Changes " + HubRunContext.N(rows.Count, "ceiling") + Sk(same, "already right") + Sk(noRoom, "no room below") + Sk(noRule, "room not in table") + Sk(noType, "type not found") + "\n" + HubCompat.Lines(rows.Select(x => L(x.e) + " · " + x.key + " · " + SlabShared.TypeName(ctx.Doc, x.e) + " → " + x.ft.Name)); },
            Run = ctx =>
            {
                // Rows already exclude ceilings with no room, no rule, an unknown type or the same
                // type. Run only applies the survivors.
                var rows = TypeByRoomPlan(ctx, out int noRoom, out int noRule, out int noType, out int same);
                int done = 0; var fails = new List<string>();
                foreach (var x in rows)
                {
                    try
                    {
                        // Validity is tested here, at run time, not in the plan. An invalid type
                        // is reported as a failure and not as a skip count.
                        if (!x.e.IsValidType(x.ft.Id)) { HubCompat.Fail(fails, x.e, "type not valid"); continue; }
                        string before = SlabShared.TypeName(ctx.Doc, x.e);
                        x.e.ChangeTypeId(x.ft.Id); done++;
                        // The log line ends with the room label the rule matched on, so each
                        // change can be traced back to the table row.
                        ctx.Log(L(x.e), "type " + before + " → " + x.ft.Name + " (" + x.key + ")");
                    }
                    catch (Exception ex) { HubCompat.Fail(fails, x.e, ex); }
                }
                return "Changed " + HubRunContext.N(done, "ceiling") + Sk(same, "already right") + Sk(noRoom, "no room below") + Sk(noRule, "room not in table") + Sk(noType, "type not found") + HubCompat.Failures(fails);
            }
        });
        c.Add(new HubAction
        {
            Key = "ceil.heightbyroom", Group = G, Icon = "↕", Title = "Ceiling height by room",
            Categories = Ceilings, Description = "Set Height Offset From Level of each ceiling from a table keyed on the room below it: room name, department or number = height (" + u + "); * wildcards (Office* = 2700, Corridor = 2400).",
            Inputs = { new HubTextInput("table", "Room = height (" + u + ")", "Office* = \nCorridor = \n* = ", required: true) },
            Preview = ctx => { var rows = HeightByRoomPlan(ctx, out int noRoom, out int noRule, out int same, out int ro); return "Sets height on " + HubRunContext.N(rows.Count, "ceiling") + Sk(same, "already right") + Sk(noRoom, "no room below") + Sk(noRule, "room not in table") + Sk(ro, "height not editable") + "\n" + HubCompat.Lines(rows.Select(x => L(x.e) + " · " + x.key + " · " + ctx.Len(x.old) + " → " + ctx.Len(x.val))); },
            Run = ctx =>
            {
                // Plan rows carry the parameter, the old value and the new value, all in internal
                // units, so Run only has to call Set.
                var rows = HeightByRoomPlan(ctx, out int noRoom, out int noRule, out int same, out int ro);
                int done = 0; var fails = new List<string>();
                foreach (var x in rows)
                {
                    try
                    {
                        // Set returning false is reported as "refused" rather than throwing, and
                        // the ceiling is left unchanged.
                        if (x.p.Set(x.val)) { done++; ctx.Log(L(x.e), "height " + ctx.Len(x.old) + " → " + ctx.Len(x.val) + " (" + x.key + ")"); }
                        else HubCompat.Fail(fails, x.e, "refused");
                    }
                    catch (Exception ex) { HubCompat.Fail(fails, x.e, ex); }
                }
                // Skip reasons are counted during planning, so the summary reports the same
                // categories the preview showed.
                return "Set height on " + HubRunContext.N(done, "ceiling") + Sk(same, "already right") + Sk(noRoom, "no room below") + Sk(noRule, "room not in table") + Sk(ro, "height not editable") + HubCompat.Failures(fails);
            }
        });
        c.Add(new HubAction
        {
            Key = "ceil.heighttoroom", Group = G, Icon = "⇥", Title = "Ceiling height into rooms",
            Categories = Ceilings, Description = "Write each ceiling's Height Offset From Level into a parameter of the rooms under it (length or text parameter, e.g. Ceiling Height). A room under several ceilings gets the lowest height.",
            Inputs = { new HubParamInput("param", "Room parameter", "Ceiling Height", required: true) },
            Preview = ctx => { var rows = HeightToRoomPlan(ctx, out int noRooms, out int same, out int missing); return "Writes " + HubRunContext.N(rows.Count, "room") + Sk(same, "already right") + Sk(missing, "rooms without the parameter") + Sk(noRooms, "ceilings with no room") + "\n" + HubCompat.Lines(rows.Select(x => SlabShared.RoomLabel(x.r) + " · " + (x.old.Length == 0 ? "(empty)" : x.old) + " → " + ctx.Len(x.val))); },
            Run = ctx =>
            {
                // The parameter name is read again here because the plan returns rooms and values
                // but not the name to write to.
                string param = ctx.RequireText("param");
                // Rows hold one entry per room, already reduced to the lowest ceiling height over
                // that room.
                var rows = HeightToRoomPlan(ctx, out int noRooms, out int same, out int missing);
                int done = 0; var fails = new List<string>();
                foreach (var x in rows)
                {
                    try
                    {
                        // WriteValue gets both the raw internal length and its formatted text, so
                        // one call can serve length and text parameters.
                        bool wrote = SlabShared.WriteValue(ctx.Doc, x.r.LookupParameter(param), x.val, ctx.Len(x.val));
                        if (wrote) { done++; ctx.Log(L(x.r), param + ": " + x.old + " → " + ctx.Len(x.val)); }
                        else HubCompat.Fail(fails, x.r, "parameter not editable");
                    }
                    catch (Exception ex) { HubCompat.Fail(fails, x.r, ex); }
                }
                return "Wrote " + param + " on " + HubRunContext.N(done, "room") + Sk(same, "already right") + Sk(missing, "rooms without the parameter") + Sk(noRooms, "ceilings with no room") + HubCompat.Failures(fails);
            }
        });
        c.Add(new HubAction
        {
            Key = "ceil.finishtoroom", Group = G, Icon = "⇥", Title = "Ceiling type into room Ceiling Finish",
            Categories = Ceilings, Description = "For every placed room under a target ceiling, write the ceiling's type name (or a type parameter you name) into the room's Ceiling Finish.",
            Inputs =
            {
                new HubParamInput("src", "Type parameter to copy (blank = type name)", "", required: false),
                new HubCheckInput("skipfilled", "Keep rooms that already have a Ceiling Finish", false)
            },
            Preview = ctx => { var rows = FinishPlan(ctx, out int noRooms, out int same, out int kept); return "Writes Ceiling Finish on " + HubRunContext.N(rows.Count, "room") + Sk(same, "already right") + Sk(kept, "already filled") + Sk(noRooms, "ceilings with no room") + "\n" + HubCompat.Lines(rows.Select(x => SlabShared.RoomLabel(x.r) + " · " + (x.old.Length == 0 ? "(empty)" : x.old) + " → " + x.val)); },
            Run = ctx =>
            {
                // Each room appears once in the rows. When several ceilings cover it, the last
                // ceiling processed supplies the value.
                var rows = FinishPlan(ctx, out int noRooms, out int same, out int kept);
                int done = 0; var fails = new List<string>();
                foreach (var x in rows)
                {
                    try
                    {
                        // Ceiling Finish is looked up again at run time, and null, read-only and
                        // refused writes all fall into the same failure message.
                        var p = x.r.get_Parameter(BuiltInParameter.ROOM_FINISH_CEILING);
                        if (p != null && !p.IsReadOnly && p.Set(x.val)) { done++; ctx.Log(L(x.r), "Ceiling Finish: " + x.old + " → " + x.val); }
                        else HubCompat.Fail(fails, x.r, "Ceiling Finish not editable");
                    }
                    catch (Exception ex) { HubCompat.Fail(fails, x.r, ex); }
                }
                return "Wrote Ceiling Finish on " + HubRunContext.N(done, "room") + Sk(same, "already right") + Sk(kept, "already filled") + Sk(noRooms, "ceilings with no room") + HubCompat.Failures(fails);
            }
        });

        // ---- QC / Report -------------------------------------------------
        c.Add(new HubAction
        {
            Key = "ceil.noroom", Group = G, Icon = "⚠", Title = "Ceilings without a room", ReadOnly = true,
            Categories = Ceilings, Description = "Ceilings with no placed room under them (no room found below the ceiling face nor at its level). Checked in the grid.",
            Run = ctx =>
            {
                // ids drive the grid check marks and lines drive the report text; they are filled
                // together, so they stay aligned.
                var ids = new List<ElementId>(); var lines = new List<string>();
                foreach (var e in ctx.Targets)
                {
                    // Only the null result of RoomAt matters here; the room itself is not used.
                    if (SlabShared.RoomAt(ctx.Doc, e, false) == null)
                    {
                        ids.Add(e.Id); lines.Add(L(e) + " · " + SlabShared.LevelName(ctx.Doc, e) + " · " + SlabShared.TypeName(ctx.Doc, e));
                    }
                }
                // CheckRows is optional on the context. It is invoked only when something was
                // found, so an empty result leaves the grid as it was.
                if (ids.Count > 0) ctx.CheckRows?.Invoke(ids);
                // The "have a room" count is worked out by subtraction, because every target lands
                // either in ids or in that count.
                return HubRunContext.N(ids.Count, "ceiling") + " without a room" + (ids.Count > 0 ? ", checked in the grid" : "") + Sk(ctx.Targets.Count - ids.Count, "have a room") + "\n" + HubCompat.Lines(lines);
            }
        });
        c.Add(new HubAction
        {
            Key = "ceil.roomsnoceiling", Group = G, Icon = "⚠", Title = "Rooms without a ceiling", ReadOnly = true,
            Categories = Ceilings, Description = "Scans every placed room on the levels of the target ceilings and lists those with no ceiling (any ceiling in the model) over their location point. The rooms are selected in Revit.",
            Inputs = { new HubTextInput("ignore", "Ignore rooms named (comma-separated, * wildcards)", "Shaft*, Void*, Riser*", required: false) },
            Run = ctx =>
            {
                // An empty field yields an empty list after trimming and dropping blanks, so no
                // room is ignored.
                var ignore = ctx.Text("ignore").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                // Levels come from the targets, but the rooms and ceilings scanned below are all
                // those on these levels, not only the targets.
                var levelIds = new HashSet<long>(ctx.Targets.Select(e => RevitCompat.IdValue(e.LevelId)));
                // Candidate rooms are limited to placed rooms on the target levels.
                var rooms = SlabShared.PlacedRooms(ctx.Doc, levelIds);
                // Any ceiling on those levels counts as cover. Ceilings without a horizontal face
                // are dropped, so they can never cover a room.
                var faces = new FilteredElementCollector(ctx.Doc).OfCategory(BuiltInCategory.OST_Ceilings).WhereElementIsNotElementType()
                                .Where(e => levelIds.Contains(RevitCompat.IdValue(e.LevelId))).ToList()
                                .Select(e => (e, face: SlabShared.HorizontalFace(e, false)))
                                .Where(x => x.face != null).ToList();
                // bare collects uncovered rooms; ignored counts rooms removed by name before any
                // geometry test.
                var bare = new List<Room>(); int ignored = 0;
                foreach (var r in rooms)
                {
                    string[] keys = SlabShared.RoomKeys(r);
                    // Only the room name is tested against the ignore patterns, unlike the table
                    // lookups, which try all keys.
                    if (ignore.Any(p => SlabShared.Matches(p, keys[2]))) { ignored++; continue; }
                    // A room without a LocationPoint gives a null point, and the test below then
                    // adds nothing. Such a room is neither listed nor counted as ignored.
                    var pt = (r.Location as LocationPoint)?.Point;
                    // A face covers a room only if its ceiling is on the room's own level and the
                    // face contains the room's point in plan.
                    if (pt != null && !faces.Any(x => x.e.LevelId == r.LevelId && SlabShared.ContainsXY(x.face, pt))) bare.Add(r);
                }
                if (bare.Count > 0)
                {
                    // Any error from setting the Revit selection is swallowed, so the text report
                    // is still returned.
                    try { ctx.UiDoc.Selection.SetElementIds(bare.Select(r => r.Id).ToList()); }
                    catch { }
                }
                // The summary gives the uncovered count against all rooms scanned, including the
                // ones ignored by name.
                return HubRunContext.N(bare.Count, "room") + " without a ceiling of " + rooms.Count + " on " + HubRunContext.N(levelIds.Count, "level") + (bare.Count > 0 ? " (selected in Revit)" : "") + Sk(ignored, "ignored by name") + "\n" + HubCompat.Lines(bare.Select(r => SlabShared.RoomLabel(r) + " · " + ctx.Doc.GetElement(r.LevelId)?.Name));
            }
        });
        c.Add(new HubAction
        {
            Key = "ceil.heightcheck", Group = G, Icon = "⚠", Title = "Odd ceiling heights", ReadOnly = true,
            Categories = Ceilings, Description = "Per level, the most common Height Offset From Level among the targets is the norm; ceilings that differ by more than the tolerance (" + u + ") are listed and checked in the grid.",
            Inputs = { new HubNumberInput("tol", "Tolerance (" + u + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 0.01), 3), 0, 1e9) },
            Run = ctx =>
            {
                // The floor of 1e-6 keeps the division below away from zero when the tolerance is
                // entered as 0.
                double tol = Math.Max(ctx.Length("tol"), 1e-6);
                var ids = new List<ElementId>(); var lines = new List<string>(); var norms = new List<string>();
                // Ceilings without the height parameter are left out entirely. Levels are then
                // processed in case-insensitive name order.
                foreach (var g in ctx.Targets.Where(e => HeightParam(e) != null)
                                      .GroupBy(e => SlabShared.LevelName(ctx.Doc, e))
                                      .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // Heights are read once into pairs, so the element and its value stay together
                    // for the comparison below.
                    var vals = g.Select(e => (e, v: HeightParam(e)!.AsDouble())).ToList();
                    // Heights are bucketed by rounding value/tol. The largest bucket wins, with
                    // ties going to the lower bucket key, and the norm is the first height in that
                    // bucket. Example: tol 0.01 and heights 8.0, 8.004, 9.0 give keys 800, 800,
                    // 900, so the norm is 8.0 and only 9.0 differs by more than 0.01.
                    double norm = vals.GroupBy(x => Math.Round(x.v / tol)).OrderByDescending(x => x.Count()).ThenBy(x => x.Key).First().Select(x => x.v).First();
                    norms.Add(g.Key + " " + ctx.Len(norm));
                    // Ceilings are flagged only when they are more than tol from the chosen norm
                    // value. A height in a neighbouring bucket but within tol is not flagged.
                    foreach (var x in vals.Where(x => Math.Abs(x.v - norm) > tol))
                    {
                        ids.Add(x.e.Id); lines.Add(L(x.e) + " · " + g.Key + " · " + ctx.Len(x.v) + " (norm " + ctx.Len(norm) + ")");
                    }
                }
                if (ids.Count > 0) ctx.CheckRows?.Invoke(ids);
                // Only the first eight level norms are printed; the flagged lines cover every
                // level.
                return HubRunContext.N(ids.Count, "ceiling") + " off the level norm" + (ids.Count > 0 ? ", checked in the grid" : "") + " · norms: " + string.Join(", ", norms.Take(8)) + "\n" + HubCompat.Lines(lines);
            }
        });
        // All the logic lives in SlabShared. This action supplies only the noun, the level
        // parameter and the ceiling offset parameter.
        c.Add(new HubAction
        {
            Key = "ceil.levelfix", Group = G, Icon = "≡", Title = "Fix level to match elevation",
            Categories = Ceilings, Description = "Ceilings whose Level is not the level nearest to the elevation they sit at (level + height offset) are re-assigned to that nearest level; the offset is recomputed so nothing moves.",
            Preview = ctx => SlabShared.LevelFixPreview(ctx, "ceiling", BuiltInParameter.LEVEL_PARAM, HeightBip),
            Run = ctx => SlabShared.LevelFixRun(ctx, "ceiling", BuiltInParameter.LEVEL_PARAM, HeightBip)
        });
        // Read-only report: nothing is written, and every target contributes to all three
        // groupings.
        c.Add(new HubAction
        {
            Key = "ceil.report", Group = G, Icon = "Σ", Title = "Ceiling report",
            ReadOnly = true, Categories = Ceilings, Description = "Count and area per type, per level and per height offset of the target ceilings.",
            Run = ctx =>
            {
                // Type and level keys are compared without case, so names that differ only in case
                // merge.
                var byType = new Dictionary<string, (int n, double a)>(StringComparer.OrdinalIgnoreCase);
                var byLevel = new Dictionary<string, (int n, double a)>(StringComparer.OrdinalIgnoreCase);
                // Height keys are formatted length strings compared exactly, so ceilings group by
                // their displayed height.
                var byHeight = new Dictionary<string, (int n, double a)>();
                foreach (var e in ctx.Targets)
                {
                    double a = SlabShared.Area(e);
                    var p = HeightParam(e);
                    // Ceilings with no height value are grouped under "?" and are not dropped.
                    string height = p?.HasValue == true ? ctx.Len(p.AsDouble()) : "?";
                    Bump(byType, SlabShared.TypeName(ctx.Doc, e), a);
                    Bump(byLevel, SlabShared.LevelName(ctx.Doc, e), a);
                    Bump(byHeight, height, a);
                }
                // Each grouping shows at most eight entries, largest area first, with count and
                // formatted area.
                string Fmt(Dictionary<string, (int n, double a)> d) => string.Join("; ", d.OrderByDescending(k => k.Value.a).Take(8).Select(k => k.Key + " ×" + k.Value.n + " " + RevitCompat.FormatArea(ctx.Doc, k.Value.a)));
                // The total area is summed from the type grouping. Every target was added to it
                // once, so this equals the sum over all targets.
                return HubRunContext.N(ctx.Targets.Count, "ceiling") + " · " + RevitCompat.FormatArea(ctx.Doc, byType.Values.Sum(v => v.a)) + "\nTypes: " + Fmt(byType) + "\nLevels: " + Fmt(byLevel) + "\nHeights: " + Fmt(byHeight);
            }
        });
    }

    /// <summary>
    /// Adds one to the count and the area to the total for key k, and starts the entry at (1, a)
    /// the first time a key is seen.
    /// </summary>
    private static void Bump(Dictionary<string, (int n, double a)> d, string k, double a) =>
        d[k] = d.TryGetValue(k, out var v) ? (v.n + 1, v.a + a) : (1, a);

    // ------------------------------------------------------------- plans

    private static List<(Element e, ElementType ft, string key)> TypeByRoomPlan(HubRunContext ctx,
        out int noRoom, out int noRule, out int noType, out int same)
    {
        // Both Preview and Run call this, so an empty table stops either one with a
        // HubActionException before any target is examined.
        var rules = SlabShared.ParseTable(ctx.RequireText("table"));
        if (rules.Count == 0) throw new HubActionException("Table is empty - one 'room = ceiling type' line per row");
        var rows = new List<(Element e, ElementType ft, string key)>();
        // The out counters are reset here because every exit from the loop goes through one of
        // them or through rows.
        noRoom = noRule = noType = same = 0;
        // Cache of type lookups by rule value, ignoring case, including misses stored as null.
        // Each distinct type name is searched once, however many ceilings use it.
        var typeCache = new Dictionary<string, ElementType?>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in ctx.Targets)
        {
            // A ceiling with no room found counts as noRoom before any table matching.
            var room = SlabShared.RoomAt(ctx.Doc, e, false);
            if (room == null) { noRoom++; continue; }
            // The room's keys are matched against the rules by SlabShared.Find. A null or empty
            // result counts as noRule, so the default lines such as "Office* = " do nothing until
            // they are filled in.
            var rule = SlabShared.Find(rules, SlabShared.RoomKeys(room));
            if (rule == null || rule.Value.Length == 0) { noRule++; continue; }
            if (!typeCache.TryGetValue(rule.Value, out var ft)) typeCache[rule.Value] = ft = SlabShared.FindType(ctx.Doc, BuiltInCategory.OST_Ceilings, rule.Value);
            // A name with no matching ceiling type counts as noType, because the cached null is
            // read back here.
            if (ft == null) { noType++; continue; }
            if (e.GetTypeId() == ft.Id) { same++; continue; }
            // The row keeps the room label rather than the rule text, for the preview and the log.
            rows.Add((e, ft, SlabShared.RoomLabel(room)));
        }
        return rows;
    }

    private static List<(Element e, Parameter p, string key, double old, double val)> HeightByRoomPlan(HubRunContext ctx,
        out int noRoom, out int noRule, out int same, out int ro)
    {
        // Same empty-table check as the type plan, with the message for height tables.
        var rules = SlabShared.ParseTable(ctx.RequireText("table"));
        if (rules.Count == 0) throw new HubActionException("Table is empty - one 'room = height' line per row");
        var rows = new List<(Element, Parameter, string, double, double)>();
        noRoom = noRule = same = ro = 0;
        foreach (var e in ctx.Targets)
        {
            var room = SlabShared.RoomAt(ctx.Doc, e, false);
            if (room == null) { noRoom++; continue; }
            var rule = SlabShared.Find(rules, SlabShared.RoomKeys(room));
            // Commas are turned into points and the value is parsed with the invariant culture, so
            // "2,4" and "2.4" both read as 2.4. A missing rule or a value that will not parse both
            // count as noRule.
            if (rule == null || !double.TryParse(rule.Value.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double disp)) { noRule++; continue; }
            // Table values are in display units and are converted to internal units before any
            // comparison with the parameter.
            double val = RevitCompat.LengthToInternal(ctx.Doc, disp);
            var p = HeightParam(e);
            // The rule is checked before editability, so a read-only ceiling with no rule is
            // counted as noRule and not as ro.
            if (p == null || p.IsReadOnly) { ro++; continue; }
            double old = p.AsDouble();
            // Values within 1e-9 internal units count as already right, which absorbs round-off
            // from the unit conversion.
            if (Math.Abs(old - val) < 1e-9) { same++; continue; }
            rows.Add((e, p, SlabShared.RoomLabel(room), old, val));
        }
        return rows;
    }

    private static List<(Room r, string old, double val)> HeightToRoomPlan(HubRunContext ctx,
        out int noRooms, out int same, out int missing)
    {
        // The parameter name is required here as well, so Preview fails early when it is blank.
        string param = ctx.RequireText("param");
        // Keyed by room id; each entry holds the lowest ceiling height seen so far over that room.
        var best = new Dictionary<ElementId, (Room r, double v)>();
        noRooms = same = missing = 0;
        // Rooms are gathered once for all target levels and then filtered per ceiling to its own
        // level below.
        var rooms = SlabShared.PlacedRooms(ctx.Doc, new HashSet<long>(ctx.Targets.Select(e => RevitCompat.IdValue(e.LevelId))));
        foreach (var e in ctx.Targets)
        {
            var p = HeightParam(e);
            // Ceilings without the height parameter are passed over without adding to any counter.
            if (p == null) continue;
            // Only rooms on the ceiling's own level are offered to RoomsOver.
            var hit = SlabShared.RoomsOver(ctx.Doc, e, false, rooms.Where(r => r.LevelId == e.LevelId).ToList());
            if (hit.Count == 0) { noRooms++; continue; }
            foreach (var r in hit)
                if (!best.TryGetValue(r.Id, out var cur) || p.AsDouble() < cur.v) best[r.Id] = (r, p.AsDouble());
        }
        var rows = new List<(Room, string, double)>();
        foreach (var (r, v) in best.Values)
        {
            // The room parameter is looked up by name. Rooms without it count as missing and are
            // not written.
            var par = r.LookupParameter(param);
            if (par == null) { missing++; continue; }
            string old = SlabShared.ReadText(par);
            // Length parameters are compared numerically within 1e-6. Any other storage is
            // compared as text against the formatted length that would be written.
            bool eq = par.StorageType == StorageType.Double ? par.HasValue && Math.Abs(par.AsDouble() - v) < 1e-6
                                                            : old == ctx.Len(v);
            if (eq) { same++; continue; }
            rows.Add((r, old, v));
        }
        return rows;
    }

    private static List<(Room r, string old, string val)> FinishPlan(HubRunContext ctx, out int noRooms, out int same, out int kept)
    {
        // A blank source means the type name itself is copied; otherwise the named type parameter
        // is read as text.
        string src = ctx.Text("src");
        bool skip = ctx.Flag("skipfilled");
        var rows = new List<(Room, string, string)>();
        noRooms = same = kept = 0;
        // seen makes sure a room covered by several ceilings adds to same or kept at most once.
        var seen = new HashSet<ElementId>();
        // Rooms are gathered once for all target levels, as in the height plan, and then filtered
        // per ceiling by level.
        var rooms = SlabShared.PlacedRooms(ctx.Doc, new HashSet<long>(ctx.Targets.Select(e => RevitCompat.IdValue(e.LevelId))));
        foreach (var e in ctx.Targets)
        {
            var hit = SlabShared.RoomsOver(ctx.Doc, e, false, rooms.Where(r => r.LevelId == e.LevelId).ToList());
            if (hit.Count == 0) { noRooms++; continue; }
            var typ = ctx.Doc.GetElement(e.GetTypeId()) as ElementType;
            // When there is no type, the blank-source case gives "". ReadText is trusted to turn a
            // missing parameter into text, since .Length is used on its result next.
            string val = src.Length == 0 ? typ?.Name ?? "" : SlabShared.ReadText(typ?.LookupParameter(src));
            // An empty value is skipped without counting, so a ceiling whose source is blank
            // writes nothing.
            if (val.Length == 0) continue;
            foreach (var r in hit)
            {
                string old = SlabShared.ReadText(r.get_Parameter(BuiltInParameter.ROOM_FINISH_CEILING));
                if (old == val) { if (seen.Add(r.Id)) same++; continue; }
                // With the keep option on, a room with any existing finish is left alone and
                // counted once as kept.
                if (skip && old.Length > 0) { if (seen.Add(r.Id)) kept++; continue; }
                // A room already in rows has its entry replaced rather than added again, so each
                // room appears once and takes the value of the last ceiling over it.
                int i = rows.FindIndex(x => x.Item1.Id == r.Id);
                if (i >= 0) rows[i] = (r, old, val); else rows.Add((r, old, val));
            }
        }
        return rows;
    }
}
