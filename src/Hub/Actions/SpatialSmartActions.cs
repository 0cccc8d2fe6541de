/*
 * Registers the space and area actions of this group in the action catalog, each with an optional
 * preview and a run delegate. Editing actions share planning helpers (SyncPlan, LimitPlan,
 * AreaNamePlan, BadSpatial) that walk the run context's targets, return only the elements needing
 * work and report skipped counts through out parameters. The preview formats that plan without
 * touching the model, and the run builds it again and applies each item inside its own try, so one
 * failing element is recorded and the loop goes on. Room lookups use the element's location point
 * against rooms of the same document only. Report actions build tab-separated text, try to put it
 * on the clipboard and return a summary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace RevitElementHub.Hub.Actions
{
    /// <summary>Smart Actions for spaces and areas: rooms sync, cleanup, level heights, deep checks and load reports.</summary>
    internal static class SpatialSmartActions
    {
        /// <summary>
        /// One-category arrays assigned to each action's Categories; the space arrays go to the
        /// space actions and the area arrays to the area actions.
        /// </summary>
        static readonly BuiltInCategory[] SpaceCats = { BuiltInCategory.OST_MEPSpaces };
        static readonly BuiltInCategory[] AreaCats = { BuiltInCategory.OST_Areas };
        /// <summary>
        /// Shared Group value, so every action registered here lands in the same group.
        /// </summary>
        const string AreasSpaces = "Areas & spaces";

        /// <summary>
        /// Short forwarders that keep the long message-building lines readable: L gives the element
        /// label used in logs and listings, Sk the skipped suffix built from a count and a reason.
        /// </summary>
        static string L(Element e) { return HubCompat.Label(e); }
        static string Sk(int n, string why) { return HubCompat.Skipped(n, why); }

        static XYZ Point(SpatialElement s)
        {
            // Gives null when Location is null (unplaced) or is not a point location; every caller
            // treats null as "no position", which RoomAt turns into "no room".
            return (s.Location as LocationPoint)?.Point;
        }

        /// <summary>Room from this model only: a room link cannot be used as a transaction target.</summary>
        static Room RoomAt(Document doc, XYZ pt)
        {
            // A null point returns at once, and any exception from GetRoomAtPoint is swallowed to
            // null, so a failed lookup is counted the same as an empty spot.
            if (pt == null) return null;
            try { return doc.GetRoomAtPoint(pt); } catch { return null; }
        }

        static string Val(Parameter p)
        {
            // Missing or unset parameters read as "", so SyncPlan's comparison treats "no value"
            // and "empty text" as equal.
            if (p == null || !p.HasValue) return "";
            switch (p.StorageType)
            {
                case StorageType.String: return p.AsString() ?? "";
                case StorageType.Integer: return p.AsInteger().ToString();
                // Doubles prefer the formatted display text with units; the raw internal value
                // with up to three decimals is used only when no display string exists.
                case StorageType.Double: return p.AsValueString() ?? p.AsDouble().ToString("0.###");
                case StorageType.ElementId: return p.AsValueString() ?? "";
                default: return "";
            }
        }

        /// <summary>
        /// Returns true only when a write actually happened; mismatched storage types, a read-only
        /// target or an equal value all give false without writing.
        /// </summary>
        static bool Copy(Parameter from, Parameter to)
        {
            if (from == null || to == null || to.IsReadOnly || from.StorageType != to.StorageType) return false;
            switch (from.StorageType)
            {
                case StorageType.String:
                    // Null strings count as "", so null versus empty is not treated as a change.
                    string s1 = from.AsString() ?? "", s2 = to.AsString() ?? "";
                    return s1 != s2 && to.Set(s1);
                case StorageType.Integer: return from.AsInteger() != to.AsInteger() && to.Set(from.AsInteger());
                // Doubles are compared in internal units with a 1e-9 tolerance, so rounding noise
                // does not trigger a write.
                case StorageType.Double: return Math.Abs(from.AsDouble() - to.AsDouble()) > 1e-9 && to.Set(from.AsDouble());
                case StorageType.ElementId: return from.AsElementId() != to.AsElementId() && to.Set(from.AsElementId());
                default: return false;
            }
        }

        /// <summary>
        /// Actions are added in a fixed order. The length unit label is read once here, so
        /// descriptions and input captions show the document's unit as it was at registration.
        /// </summary>
        public static void Register(HubActionCatalog c, Document doc)
        {
            string unit = RevitCompat.LengthUnitLabel(doc);

            // ------------------------------------------------------------------ spaces

            c.Add(new HubAction
            {
                Key = "space.fromrooms",
                Group = AreasSpaces,
                Icon = "⇥",
                Title = "Sync spaces from rooms",
                Categories = SpaceCats,
                Description = "Copy name, number, occupancy, department and any further parameters (comma list, same name on both, e.g. Comments, Finish) from the room at each space's location into the space. Same model only; linked rooms are not searched.",
                Inputs =
                {
                    new HubCheckInput("name", "Name", true),
                    new HubCheckInput("number", "Number", true),
                    new HubCheckInput("occ", "Occupancy", true),
                    new HubCheckInput("dept", "Department", true),
                    new HubTextInput("extra", "More parameters (comma list)", null, false),
                },
                Preview = ctx =>
                {
                    // The preview only builds the plan; nothing is applied until Run.
                    var plan = SyncPlan(ctx, out int noRoom, out int same);
                    return "Updates " + HubRunContext.N(plan.Count, "space") + Sk(same, "already right") + Sk(noRoom, "no room at the space") + "\n"
                        + HubCompat.Lines(plan.Select(x => L(x.s) + " ← " + x.r.Number + " " + x.r.Name + ": " + string.Join(", ", x.changes)));
                },
                Run = ctx =>
                {
                    // The plan is built again at run time, so it reflects the model as it is when
                    // the action runs, not as it was at preview.
                    var plan = SyncPlan(ctx, out int noRoom, out int same);
                    int done = 0;
                    var fail = new List<string>();
                    foreach (var x in plan)
                    {
                        try
                        {
                            // Each closure writes one field. If one throws, writes made earlier
                            // for the same space are not undone here, and the space is reported as
                            // failed instead of done.
                            foreach (var apply in x.apply) apply();
                            done++;
                            ctx.Log(L(x.s), string.Join(", ", x.changes));
                        }
                        catch (Exception ex) { HubCompat.Fail(fail, x.s, ex); }
                    }
                    return "Updated " + HubRunContext.N(done, "space") + Sk(same, "already right") + Sk(noRoom, "no room at the space") + HubCompat.Failures(fail);
                },
            });

            c.Add(new HubAction
            {
                Key = "space.unplaced",
                Group = AreasSpaces,
                Icon = "⌫",
                Title = "Delete unplaced & redundant spaces",
                Categories = SpaceCats,
                Destructive = true,
                Description = "Delete target spaces that are not placed, not enclosed (zero area) or redundant (share an enclosure with another space). Placed spaces with area are kept.",
                Confirm = "Delete the unplaced, unenclosed and redundant spaces?",
                Inputs =
                {
                    new HubCheckInput("unplaced", "Unplaced", true),
                    new HubCheckInput("zero", "Not enclosed / redundant (zero area)", true),
                },
                Preview = ctx => "Deletes " + HubRunContext.N((BadSpatial(ctx.Targets.OfType<Space>(), ctx.Flag("unplaced"), ctx.Flag("zero"), out int ok)).Count, "space") + Sk(ok, "placed with area") + "\n"
                    + HubCompat.Lines(BadSpatial(ctx.Targets.OfType<Space>(), ctx.Flag("unplaced"), ctx.Flag("zero"), out int _).Select(x => L(x.s) + " · " + x.why)),
                Run = ctx =>
                {
                    // With both flags off nothing is flagged: every space is counted as ok and
                    // nothing is deleted.
                    var bad = BadSpatial(ctx.Targets.OfType<Space>(), ctx.Flag("unplaced"), ctx.Flag("zero"), out int ok);
                    int done = 0;
                    var fail = new List<string>();
                    foreach (var x in bad)
                    {
                        // The label is taken before Delete because the element can no longer be
                        // read once it is deleted.
                        try { string name = L(x.s); ctx.Doc.Delete(x.s.Id); done++; ctx.Log(name, "deleted (" + x.why + ")"); }
                        catch (Exception ex) { HubCompat.Fail(fail, x.s, ex); }
                    }
                    return "Deleted " + HubRunContext.N(done, "space") + Sk(ok, "placed with area") + HubCompat.Failures(fail);
                },
            });

            c.Add(new HubAction
            {
                Key = "space.heightfromlevel",
                Group = AreasSpaces,
                Icon = "↕",
                Title = "Upper limit = level above",
                Categories = SpaceCats,
                Description = "Set each target space's upper limit to the next level above its own level plus an offset (" + unit + ", negative = below). Spaces on the top level get a fixed height from their own level instead.",
                Inputs =
                {
                    new HubNumberInput("off", "Offset from the level above (" + unit + ")", 0, double.MinValue, double.MaxValue),
                    new HubNumberInput("top", "Height on the top level (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 10), 0), 0, 1e9),
                },
                Preview = ctx =>
                {
                    // LimitPlan decides the target level and offset per space; spaces whose own
                    // level cannot be resolved are only counted.
                    var plan = LimitPlan(ctx, out int same, out int noLevel);
                    return "Updates " + HubRunContext.N(plan.Count, "space") + Sk(same, "already right") + Sk(noLevel, "no level") + "\n"
                        + HubCompat.Lines(plan.Select(x => L(x.s) + " → " + x.label));
                },
                Run = ctx =>
                {
                    var plan = LimitPlan(ctx, out int same, out int noLevel);
                    int done = 0;
                    var fail = new List<string>();
                    foreach (var x in plan)
                    {
                        try
                        {
                            // The parameters are fetched again here because the plan keeps only
                            // the target id and offset.
                            Parameter upperLevel = x.s.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL), upperOffset = x.s.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET);
                            // A missing or read-only limit counts as a failure, not a skip, so it
                            // shows up in the failure list.
                            if (upperLevel == null || upperOffset == null || upperLevel.IsReadOnly || upperOffset.IsReadOnly) { HubCompat.Fail(fail, x.s, "upper limit is read-only"); continue; }
                            // Each value is written only when it differs, so a space whose level
                            // is already right gets only the offset written.
                            if (upperLevel.AsElementId() != x.id) upperLevel.Set(x.id);
                            if (Math.Abs(upperOffset.AsDouble() - x.offset) > 1e-9) upperOffset.Set(x.offset);
                            done++;
                            ctx.Log(L(x.s), "upper limit → " + x.label);
                        }
                        catch (Exception ex) { HubCompat.Fail(fail, x.s, ex); }
                    }
                    return "Updated " + HubRunContext.N(done, "space") + Sk(same, "already right") + Sk(noLevel, "no level") + HubCompat.Failures(fail);
                },
            });

            c.Add(new HubAction
            {
                Key = "space.noroom",
                Group = AreasSpaces,
                Icon = "✓",
                Title = "Spaces without a room",
                Categories = SpaceCats,
                ReadOnly = true,
                Description = "Target spaces with no room at their location in this model (unplaced spaces listed separately). Offending spaces are checked in the grid.",
                Run = ctx =>
                {
                    var bad = new List<Space>();
                    int unplaced = 0, ok = 0;
                    foreach (Space s in ctx.Targets.OfType<Space>())
                    {
                        XYZ pt = Point(s);
                        // Unplaced spaces are both counted apart and added to bad, so they are
                        // still checked in the grid.
                        if (pt == null) { unplaced++; bad.Add(s); continue; }
                        if (RoomAt(ctx.Doc, pt) == null) bad.Add(s); else ok++;
                    }
                    ctx.CheckRows(bad.Select(s => s.Id));
                    // An empty bad list means every target had a room, so ok equals the number of
                    // target spaces.
                    if (bad.Count == 0) return "All " + HubRunContext.N(ok, "space") + " have a room";
                    // The no-room count excludes the unplaced ones. For example, 5 bad spaces of
                    // which 2 are unplaced reads as 3 without a room plus 2 unplaced.
                    return HubRunContext.N(bad.Count - unplaced, "space") + " without a room" + (unplaced > 0 ? " + " + HubRunContext.N(unplaced, "unplaced space") : "") + " - checked in the grid"
                        + Sk(ok, "room found") + "\n" + HubCompat.Lines(bad.Select(s => L(s) + (Point(s) == null ? " (unplaced)" : "")));
                },
            });

            // -------------------------------------------------------------------- areas

            c.Add(new HubAction
            {
                Key = "area.byscheme",
                Group = AreasSpaces,
                Icon = "☰",
                Title = "Area totals by scheme / level / type",
                Categories = AreaCats,
                ReadOnly = true,
                Description = "Sum of the target areas grouped by area scheme, then level, then Area Type, with counts and the unplaced / zero ones counted. Copied to the clipboard.",
                Run = ctx =>
                {
                    // The key joins scheme, level name and area type with tabs, so it is also the
                    // first three tab-separated columns of the clipboard row.
                    var groups = new Dictionary<string, (double area, int count)>();
                    int zero = 0;
                    double total = 0;
                    foreach (Area a in ctx.Targets.OfType<Area>())
                    {
                        // Zero or negative areas are left out of both the groups and the total and
                        // are only counted.
                        if (a.Area <= 0) { zero++; continue; }
                        string type = Val(a.get_Parameter(BuiltInParameter.AREA_TYPE));
                        // A missing scheme or level becomes "?", so such areas still group
                        // together instead of failing.
                        string key = (a.AreaScheme?.Name ?? "?") + "\t" + (ctx.Doc.GetElement(a.LevelId)?.Name ?? "?")
                            + "\t" + (type.Length > 0 ? type : "-");
                        // Accumulates per key. For example, two areas of 10 and 15 under the same
                        // key end as (25, 2).
                        groups[key] = groups.TryGetValue(key, out var v) ? (v.area + a.Area, v.count + 1) : (a.Area, 1);
                        total += a.Area;
                    }
                    // Thrown only when no target area has a positive area; the message still
                    // carries the zero count.
                    if (groups.Count == 0) throw new HubActionException("No placed areas among the targets" + Sk(zero, "unplaced or zero"));
                    var sb = new StringBuilder("Scheme\tLevel\tArea type\tCount\tArea\r\n");
                    // Rows are sorted case-insensitively on the whole key, which orders them by
                    // scheme, then level, then type.
                    foreach (var k in groups.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                        sb.Append(k.Key).Append('\t').Append(k.Value.count).Append('\t').Append(RevitCompat.FormatArea(ctx.Doc, k.Value.area)).Append("\r\n");
                    // A clipboard failure is swallowed so the summary is still returned.
                    try { System.Windows.Clipboard.SetText(sb.ToString()); } catch { }
                    // The summary lists the groups by descending area, while the clipboard text
                    // keeps the key order.
                    return "Total " + RevitCompat.FormatArea(ctx.Doc, total) + " in " + HubRunContext.N(groups.Values.Sum(v => v.count), "area") + ", " + HubRunContext.N(groups.Count, "group") + Sk(zero, "unplaced or zero") + " (copied)\n"
                        + HubCompat.Lines(groups.OrderByDescending(k => k.Value.area).Select(k => k.Key.Replace("\t", " · ") + " ×" + k.Value.count + " = " + RevitCompat.FormatArea(ctx.Doc, k.Value.area)), 12);
                },
            });

            c.Add(new HubAction
            {
                Key = "area.namebyrule",
                Group = AreasSpaces,
                Icon = "⇥",
                Title = "Areas ← rooms name / number",
                Categories = AreaCats,
                Description = "Copy the name and / or number of the room at each target area's location into the area, with an optional prefix for the number. Same model only.",
                Inputs =
                {
                    new HubCheckInput("name", "Copy name", true),
                    new HubCheckInput("number", "Copy number", true),
                    new HubTextInput("prefix", "Number prefix", null, false),
                },
                Preview = ctx => { var p = AreaNamePlan(ctx, out int noRoom, out int same); return "Updates " + HubRunContext.N(p.Count, "area") + Sk(same, "already right") + Sk(noRoom, "no room at the area") + "\n" + HubCompat.Lines(p.Select(x => L(x.a) + " ← " + string.Join(", ", x.changes))); },
                Run = ctx =>
                {
                    // AreaNamePlan throws when neither box is ticked, so Run stops before touching
                    // anything.
                    var plan = AreaNamePlan(ctx, out int noRoom, out int same);
                    int done = 0;
                    var fail = new List<string>();
                    foreach (var x in plan)
                    {
                        try
                        {
                            // A null field in the plan means that field is unchanged, so only
                            // differing values are assigned.
                            if (x.name != null) x.a.Name = x.name;
                            if (x.number != null) x.a.Number = x.number;
                            done++;
                            ctx.Log(L(x.a), string.Join(", ", x.changes));
                        }
                        catch (Exception ex) { HubCompat.Fail(fail, x.a, ex); }
                    }
                    return "Updated " + HubRunContext.N(done, "area") + Sk(same, "already right") + Sk(noRoom, "no room at the area") + HubCompat.Failures(fail);
                },
            });

            c.Add(new HubAction
            {
                Key = "area.check",
                Group = AreasSpaces,
                Icon = "✓",
                Title = "Unenclosed / redundant / unplaced areas",
                Categories = AreaCats,
                Destructive = true,
                Description = "Target areas that are unplaced, not enclosed or redundant (zero area), checked in the grid; optionally delete them.",
                Confirm = "Delete the unplaced, unenclosed and redundant areas?",
                Inputs = { new HubCheckInput("delete", "Delete them", false) },
                Preview = ctx => { var bad = BadSpatial(ctx.Targets.OfType<Area>(), true, true, out int ok); return (ctx.Flag("delete") ? "Deletes " : "Checks ") + HubRunContext.N(bad.Count, "area") + Sk(ok, "placed with area") + "\n" + HubCompat.Lines(bad.Select(x => L(x.s) + " · " + x.why)); },
                Run = ctx =>
                {
                    // Unlike the space cleanup, both the unplaced and the zero-area checks are
                    // always on for areas.
                    var bad = BadSpatial(ctx.Targets.OfType<Area>(), true, true, out int ok);
                    // Rows are checked in the grid before the delete branch, so they are marked
                    // even when deleting.
                    ctx.CheckRows(bad.Select(x => x.s.Id));
                    // Without the delete flag the action returns here and the model is left
                    // unchanged.
                    if (!ctx.Flag("delete")) return HubRunContext.N(bad.Count, "area") + " with issues - checked in the grid" + Sk(ok, "placed with area") + "\n" + HubCompat.Lines(bad.Select(x => L(x.s) + " · " + x.why));
                    int done = 0;
                    var fail = new List<string>();
                    foreach (var x in bad)
                    {
                        // The label is read before Delete, since the deleted element cannot be
                        // labelled afterwards.
                        try { string name = L(x.s); ctx.Doc.Delete(x.s.Id); done++; ctx.Log(name, "deleted (" + x.why + ")"); }
                        catch (Exception ex) { HubCompat.Fail(fail, x.s, ex); }
                    }
                    return "Deleted " + HubRunContext.N(done, "area") + Sk(ok, "placed with area") + HubCompat.Failures(fail);
                },
            });

            // reports

            c.Add(new HubAction
            {
                Key = "space.loadsreport",
                Group = AreasSpaces,
                Icon = "☰",
                Title = "Space loads report",
                Categories = SpaceCats,
                ReadOnly = true,
                Description = "Per target space: occupancy, number of people, specified and actual supply airflow, grouped totals per zone. Spaces with no airflow or no people are counted. Copied to the clipboard.",
                Run = ctx =>
                {
                    // Each column is looked up by parameter name with LookupParameter; a name not
                    // found on a space gives an empty cell.
                    string[] cols = { "Occupancy", "Number of People", "Specified Supply Airflow", "Actual Supply Airflow", "Specified Exhaust Airflow" };
                    var sb = new StringBuilder("Number\tName\tZone\t" + string.Join("\t", cols) + "\r\n");
                    // Per-zone count, people and specified supply, the totals shown in the
                    // summary.
                    var zones = new Dictionary<string, (int n, double people, double supply)>();
                    int noAir = 0, noPeople = 0, n = 0;
                    // The airflow unit suffix starts empty and is filled by Disp from the first
                    // value that carries a unit; it is appended to every zone line.
                    string air = "";
                    foreach (Space s in ctx.Targets.OfType<Space>())
                    {
                        string zone = "-";
                        // Reading Zone can throw; the zone name then stays "-", the same as no
                        // zone.
                        try { zone = s.Zone?.Name ?? "-"; } catch { }
                        var cells = cols.Select(k => Val(s.LookupParameter(k))).ToList();
                        n++;
                        // A missing parameter gives 0 people, which is counted under "no people".
                        double people = s.LookupParameter("Number of People")?.AsDouble() ?? 0;
                        // Supply is parsed from the display string, so totals are in the display
                        // unit rather than internal units.
                        double supply = Disp(s.LookupParameter("Specified Supply Airflow"), ref air);
                        if (supply <= 0) noAir++;
                        if (people <= 0) noPeople++;
                        // Same accumulate-or-start pattern as the area report, with the three
                        // totals summed per zone.
                        zones[zone] = zones.TryGetValue(zone, out var z) ? (z.n + 1, z.people + people, z.supply + supply) : (1, people, supply);
                        sb.Append(s.Number).Append('\t').Append(s.Name).Append('\t').Append(zone).Append('\t').Append(string.Join("\t", cells)).Append("\r\n");
                    }
                    // n counts spaces among the targets, so this throws only when there are none.
                    if (n == 0) throw new HubActionException("No spaces among the targets");
                    try { System.Windows.Clipboard.SetText(sb.ToString()); } catch { }
                    return HubRunContext.N(n, "space") + " in " + HubRunContext.N(zones.Count, "zone") + Sk(noAir, "no specified supply airflow") + Sk(noPeople, "no people") + " (copied)\n"
                        + HubCompat.Lines(zones.OrderByDescending(k => k.Value.n).Select(k => k.Key + " ×" + k.Value.n + " · people " + k.Value.people.ToString("0.#") + " · supply " + k.Value.supply.ToString("0.#") + air), 10);
                },
            });

            c.Add(new HubAction
            {
                Key = "space.zonesreport",
                Group = AreasSpaces,
                Icon = "☰",
                Title = "Spaces per HVAC zone",
                Categories = SpaceCats,
                ReadOnly = true,
                Description = "Target spaces grouped by HVAC zone with count and area per zone; spaces in no zone are checked in the grid. Copied to the clipboard.",
                Run = ctx =>
                {
                    // The names list lives in the tuple by reference. An update builds a new tuple
                    // around the same list, so the Add after it still reaches the stored list.
                    var zones = new Dictionary<string, (int n, double area, List<string> names)>();
                    var none = new List<Space>();
                    foreach (Space s in ctx.Targets.OfType<Space>())
                    {
                        string z = null; try { z = s.Zone?.Name; } catch { }
                        // Empty or "Default" zone names are grouped as "(no zone)" and the space
                        // is kept for the grid check.
                        if (string.IsNullOrEmpty(z) || z == "Default") { none.Add(s); z = "(no zone)"; }
                        zones[z] = zones.TryGetValue(z, out var v) ? (v.n + 1, v.area + s.Area, v.names) : (1, s.Area, new List<string>());
                        zones[z].names.Add(s.Number + " " + s.Name);
                    }
                    // Every space adds a key, so this is empty only when there are no target
                    // spaces.
                    if (zones.Count == 0) throw new HubActionException("No spaces among the targets");
                    var sb = new StringBuilder("Zone\tSpaces\tArea\tNames\r\n");
                    foreach (var k in zones.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                        sb.Append(k.Key).Append('\t').Append(k.Value.n).Append('\t').Append(RevitCompat.FormatArea(ctx.Doc, k.Value.area)).Append('\t').Append(string.Join(", ", k.Value.names)).Append("\r\n");
                    try { System.Windows.Clipboard.SetText(sb.ToString()); } catch { }
                    ctx.CheckRows(none.Select(s => s.Id));
                    // The zone count leaves out the "(no zone)" bucket, while the space count
                    // includes every target space.
                    return HubRunContext.N(ctx.Targets.OfType<Space>().Count(), "space") + " in " + HubRunContext.N(zones.Count(k => k.Key != "(no zone)"), "zone") + (none.Count > 0 ? ", " + none.Count + " in no zone - checked in the grid" : "") + " (copied)\n"
                        + HubCompat.Lines(zones.OrderByDescending(k => k.Value.n).Select(k => k.Key + " ×" + k.Value.n + " · " + RevitCompat.FormatArea(ctx.Doc, k.Value.area)), 10);
                },
            });
        }

        // ----------------------------------------------------------------- helpers

        static double Disp(Parameter p, ref string unit)
        {
            // Parses a parameter's display text into a number and takes the unit suffix. Any
            // exception, or text without digits, gives 0.
            try
            {
                string s = p?.AsValueString();
                if (string.IsNullOrEmpty(s)) return 0;
                // Takes the first run of digits, dots and commas with an optional minus. For
                // example, "120.5 L/s" matches "120.5", leaving " L/s" as the unit.
                var m = Regex.Match(s, @"-?[\d\.,]+");
                if (!m.Success) return 0;
                // The unit is taken only while it is still empty, so the first parsed value with a
                // suffix sets it for the whole report.
                if (unit.Length == 0) { string u = s.Replace(m.Value, "").Trim(); if (u.Length > 0) unit = " " + u; }
                // Parses with the current culture first, then the invariant culture with commas
                // removed. "1,200.5" fails the first try, since Float allows no thousands
                // separator, then parses as 1200.5; under a comma-decimal culture "12,5" parses as
                // 12.5 on the first try.
                return double.TryParse(m.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double d)
                    || double.TryParse(m.Value.Replace(",", ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// For each space with a room, builds readable change lines and deferred writes that
        /// capture the space, room and parameter objects. Preview shows the lines, and Run invokes
        /// the writes.
        /// </summary>
        static List<(Space s, Room r, List<string> changes, List<Action> apply)> SyncPlan(HubRunContext ctx, out int noRoom, out int same)
        {
            bool bName = ctx.Flag("name"), bNum = ctx.Flag("number"), bOcc = ctx.Flag("occ"), bDept = ctx.Flag("dept");
            // Splits on comma, semicolon or newline, trims, and drops empty entries.
            var extra = ctx.Text("extra").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            // Occupancy and department go through the same by-name copy as the extra parameters.
            // Each is inserted at the front, so Department comes before Occupancy.
            if (bOcc) extra.Insert(0, "Occupancy");
            if (bDept) extra.Insert(0, "Department");
            var plan = new List<(Space s, Room r, List<string> changes, List<Action> apply)>();
            noRoom = 0; same = 0;
            foreach (Space s in ctx.Targets.OfType<Space>())
            {
                // A space without a point or without a room is counted as noRoom and gets no
                // entry.
                Room r = RoomAt(ctx.Doc, Point(s));
                if (r == null) { noRoom++; continue; }
                var changes = new List<string>();
                var apply = new List<Action>();
                // Name and number are compared and assigned directly as strings, not through Copy.
                if (bName && s.Name != r.Name) { changes.Add("name → " + r.Name); apply.Add(() => s.Name = r.Name); }
                if (bNum && s.Number != r.Number) { changes.Add("number → " + r.Number); apply.Add(() => s.Number = r.Number); }
                // Distinct is case-insensitive, so a name the user also typed, such as
                // "occupancy", is applied once.
                foreach (string pName in extra.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    Parameter from = r.LookupParameter(pName), to = s.LookupParameter(pName);
                    // A parameter missing on either side, read-only, or of a different storage
                    // type is skipped silently without being counted.
                    if (from == null || to == null || to.IsReadOnly || from.StorageType != to.StorageType) continue;
                    // The comparison is on display text, so doubles that format alike count as
                    // already right.
                    if (Val(from) == Val(to)) continue;
                    changes.Add(pName + " → " + Val(from));
                    // Copy makes its own raw-value check and returns whether it wrote; that result
                    // is not used here.
                    apply.Add(() => Copy(from, to));
                }
                // A space needing no change counts as same and does not appear in the plan.
                if (changes.Count == 0) { same++; continue; }
                plan.Add((s, r, changes, apply));
            }
            return plan;
        }

        /// <summary>
        /// Sorts spatial elements into flagged ones with a reason and an ok count; every element
        /// not flagged adds to ok.
        /// </summary>
        static List<(SpatialElement s, string why)> BadSpatial(IEnumerable<SpatialElement> items, bool unplaced, bool zero, out int ok)
        {
            var bad = new List<(SpatialElement, string)>();
            ok = 0;
            foreach (var s in items)
            {
                // A null Location means unplaced. With the unplaced flag off, such an element
                // counts as ok.
                if (s.Location == null) { if (unplaced) bad.Add((s, "unplaced")); else ok++; continue; }
                // Any positive area is kept; only zero or negative area reaches the enclosure
                // check.
                if (s.Area > 0) { ok++; continue; }
                if (!zero) { ok++; continue; }
                bool redundant = false;
                // A zero-area element that still has boundary loops is labelled redundant. No
                // loops, or an exception while reading them, gives "not enclosed".
                try { var loops = s.GetBoundarySegments(new SpatialElementBoundaryOptions()); redundant = loops != null && loops.Count > 0; } catch { }
                bad.Add((s, redundant ? "redundant" : "not enclosed"));
            }
            return bad;
        }

        /// <summary>
        /// The next level is the lowest one strictly above the space's own level. For example, with
        /// levels at 0, 3.5 and 7, a space on 3.5 targets 7 plus the offset, while a space on 7
        /// targets its own level plus the top-level height.
        /// </summary>
        static List<(Space s, ElementId id, double offset, string label)> LimitPlan(HubRunContext ctx, out int same, out int noLevel)
        {
            double offset = ctx.Length("off"), topHeight = ctx.Length("top");
            var levels = new FilteredElementCollector(ctx.Doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            var plan = new List<(Space, ElementId, double, string)>();
            same = 0; noLevel = 0;
            foreach (Space s in ctx.Targets.OfType<Space>())
            {
                var own = ctx.Doc.GetElement(s.LevelId) as Level;
                if (own == null) { noLevel++; continue; }
                // The 1e-6 margin keeps a level at the same elevation from being taken as the one
                // above.
                var next = levels.FirstOrDefault(l => l.Elevation > own.Elevation + 1e-6);
                ElementId id = next?.Id ?? own.Id;
                double off = next != null ? offset : topHeight;
                Parameter upperLevel = s.get_Parameter(BuiltInParameter.ROOM_UPPER_LEVEL), upperOffset = s.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET);
                // Counts as already right only when both parameters exist and match. A missing
                // parameter puts the space in the plan, and Run then reports it as read-only.
                if (upperLevel != null && upperOffset != null && upperLevel.AsElementId() == id && Math.Abs(upperOffset.AsDouble() - off) < 1e-9) { same++; continue; }
                // The label is the target level name plus a signed offset, and the offset is left
                // out when it is zero.
                plan.Add((s, id, off, (next != null ? next.Name : own.Name) + (Math.Abs(off) > 1e-9 ? (" " + (off > 0 ? "+" : "") + ctx.Len(off)) : "")));
            }
            return plan;
        }

        /// <summary>
        /// Plans area renames from the room at each area's point, using null for a field that needs
        /// no change.
        /// </summary>
        static List<(Area a, string name, string number, List<string> changes)> AreaNamePlan(HubRunContext ctx, out int noRoom, out int same)
        {
            bool bName = ctx.Flag("name"), bNum = ctx.Flag("number");
            string prefix = ctx.Text("prefix");
            // Thrown before any lookup, so an empty choice never produces a plan.
            if (!bName && !bNum) throw new HubActionException("Tick name or number");
            var plan = new List<(Area, string, string, List<string>)>();
            noRoom = 0; same = 0;
            foreach (Area a in ctx.Targets.OfType<Area>())
            {
                Room r = RoomAt(ctx.Doc, Point(a));
                if (r == null) { noRoom++; continue; }
                string nm = bName && a.Name != r.Name ? r.Name : null;
                // The prefix is applied before comparing. For example, prefix "A-" and room "101"
                // give "A-101", and an area already numbered "A-101" counts as same.
                string num = bNum && a.Number != prefix + r.Number ? prefix + r.Number : null;
                var changes = new List<string>();
                if (nm != null) changes.Add("name → " + nm);
                if (num != null) changes.Add("number → " + num);
                if (changes.Count == 0) { same++; continue; }
                plan.Add((a, nm, num, changes));
            }
            return plan;
        }
    }
}
