/*
 * Registers fixture and equipment actions on the hub catalog. Some actions edit targets (marks,
 * elevations, circuit text, airflow, rotation, types); others only report and check problem rows
 * in the grid. Each editing action has a private plan builder that reads its inputs from the run
 * context, walks the targets, tallies skipped cases through out parameters and returns the
 * intended changes. Preview lists that plan, and Run rebuilds it and applies each item in its own
 * try. Shared helpers parse `key -> value` tables, match wildcards, find an element's room and
 * centre point, and read its electrical circuits.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;

namespace RevitElementHub.Hub.Actions;

/// <summary>Construction checks and rule edits for fixtures, equipment and detectors (prefix fix.).</summary>
internal static partial class FixtureActions
{
    /// <summary>
    /// Group name given to every action registered below.
    /// </summary>
    private const string G = "Fixtures & equipment";

    /// <summary>
    /// Target categories for most actions here; besides devices and fixtures it takes furniture,
    /// generic models and duct and pipe fittings.
    /// </summary>
    private static readonly BuiltInCategory[] Cats = new[]
    {
        BuiltInCategory.OST_LightingFixtures,
        BuiltInCategory.OST_ElectricalFixtures,
        BuiltInCategory.OST_ElectricalEquipment,
        BuiltInCategory.OST_FireAlarmDevices,
        BuiltInCategory.OST_SecurityDevices,
        BuiltInCategory.OST_Sprinklers,
        BuiltInCategory.OST_MechanicalEquipment,
        BuiltInCategory.OST_PlumbingFixtures,
        BuiltInCategory.OST_DataDevices,
        BuiltInCategory.OST_CommunicationDevices,
        BuiltInCategory.OST_NurseCallDevices,
        BuiltInCategory.OST_MedicalEquipment,
        BuiltInCategory.OST_Furniture,
        BuiltInCategory.OST_GenericModel,
        BuiltInCategory.OST_MechanicalFixtures,
        BuiltInCategory.OST_DuctFitting,
        BuiltInCategory.OST_PipeFitting
    };

    /// <summary>
    /// Targets for the two circuit actions; both read circuits only through CircuitsOf, which needs
    /// a family instance to find any.
    /// </summary>
    private static readonly BuiltInCategory[] Electrical = new[]
    {
        BuiltInCategory.OST_ElectricalFixtures,
        BuiltInCategory.OST_ElectricalEquipment,
        BuiltInCategory.OST_ElectricalCircuit
    };

    /// <summary>
    /// Targets for the airflow action, whose flow is read from the built-in duct flow parameter or
    /// a parameter named Flow.
    /// </summary>
    private static readonly BuiltInCategory[] Terminals = new[]
    {
        BuiltInCategory.OST_DuctTerminal,
        BuiltInCategory.OST_MechanicalEquipment
    };

    private static readonly BuiltInCategory[] Sprinklers = new[] { BuiltInCategory.OST_Sprinklers };

    /// <summary>
    /// Categories for the spacing check; pairs are compared only within one category, so listing
    /// lights and sprinklers together never makes a light clash with a sprinkler.
    /// </summary>
    private static readonly BuiltInCategory[] Spaced = new[]
    {
        BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_Sprinklers,
        BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_FireAlarmDevices,
        BuiltInCategory.OST_SecurityDevices, BuiltInCategory.OST_DataDevices,
        BuiltInCategory.OST_CommunicationDevices, BuiltInCategory.OST_NurseCallDevices,
        BuiltInCategory.OST_MechanicalFixtures
    };

    /// <summary>
    /// Short forwarders to the hub helpers that label an element, word a skip count and word a
    /// count with its noun; every summary below is assembled from them.
    /// </summary>
    private static string L(Element e) => HubCompat.Label(e);
    private static string Sk(int n, string why) => HubCompat.Skipped(n, why);
    private static string N(int n, string s) => HubRunContext.N(n, s);

    /// <summary>
    /// Adds every fixture action to the catalog. Labels, default inputs and description units are
    /// fixed here from the document passed in, while the plan builders reread units from the run
    /// context's document when they convert values.
    /// </summary>
    public static void Register(HubActionCatalog c, Document doc)
    {
        string unit = RevitCompat.LengthUnitLabel(doc);
        // Chooses the rate units in the airflow text and the area units and defaults of the
        // coverage check; a document whose length label is not mm, cm, dm or m counts as imperial.
        bool metric = IsMetric(doc);
        string areaUnit = metric ? "m²" : "ft²";

        // --- Mark by room in order --------------------------------------
        c.Add(new HubAction
        {
            Key = "fix.markbyroom",
            Group = G,
            Icon = "⌗",
            Title = "Mark by room in order",
            Categories = Cats,
            Description = "Number the targets room by room (left to right, top to bottom in plan) and write a pattern into a parameter. Tokens: {n} " +
                "(counter per room, {n:00} pads) plus {Room:Number} {Room:Name} {Type} {Level} …",
            Inputs =
            {
                new HubParamInput("param", "Parameter", "Mark", true),
                new HubTextInput("pattern", "Pattern", "{Room:Number}-{Type}-{n}"),
                new HubNumberInput("start", "Start at", 1, 0, 1000000),
                new HubCheckInput("pertype", "Count per type within the room", false)
            },
            Preview = ctx =>
            {
                // Preview builds the plan but writes nothing; the room count is over room number
                // text, so two rooms sharing a number count as one.
                var plan = RoomMarkPlan(ctx, out int noRoom, out int same, out int missing);
                if (plan.Count == 0) return "No marks to write" + Sk(same, "already right") + Sk(noRoom, "not in a room") + Sk(missing, "no such text parameter") + ".";
                return $"Writes {N(plan.Count, "mark")} in {N(plan.Select(p => p.Room).Distinct().Count(), "room")}{Sk(same, "already right")}{Sk(noRoom, "not in a room")}{Sk(missing, "no such text parameter")}\n" +
                    HubCompat.Lines(plan.Select(p => L(p.E) + " · " + (p.Old.Length == 0 ? "(empty)" : p.Old) + " → " + p.New), 8, "→ ");
            },
            Run = ctx =>
            {
                // Run builds the plan afresh instead of reusing the preview, so it writes against
                // the model as it is now; the room field is dropped to fit WritePlan's tuple.
                var plan = RoomMarkPlan(ctx, out int noRoom, out int same, out int missing);
                return WritePlan(ctx, plan.Select(p => (p.E, p.P, p.Old, p.New)).ToList(), ctx.RequireText("param"), "mark", Sk(same, "already right") + Sk(noRoom, "not in a room") + Sk(missing, "no such text parameter"));
            }
        });

        // --- Elevation of a mounted type by a type table ----------------
        c.Add(new HubAction
        {
            Key = "fix.elevationrule",
            Group = G,
            Icon = "↕",
            Title = "Elevation by type table",
            Categories = Cats,
            Description = $"Set the elevation from level of the targets by a table of lines `key -> height` ({unit}) where key " +
                "matches the type, family or category name (wildcards *). Example: Receptacle* -> 300; Switch* -> 1200; *Thermostat* -> 1500.",
            Inputs =
            {
                new HubTextInput("table", "Elevation table", "Receptacle* -> 300\nSwitch* -> 1200"),
                new HubNumberInput("tol", "Tolerance (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 0.003), 2), 0, 1000000000)
            },
            Preview = ctx =>
            {
                // Old and New are internal lengths; ctx.Len turns them into display text only for
                // the listing.
                var plan = ElevationPlan(ctx, out int noRule, out int same, out int ro);
                if (plan.Count == 0) return "No elevations to change" + Sk(same, "already right") + Sk(noRule, "no matching rule") + Sk(ro, "elevation not editable") + ".";
                return $"Moves {N(plan.Count, "element")}{Sk(same, "already right")}{Sk(noRule, "no matching rule")}{Sk(ro, "elevation not editable")}\n" +
                    HubCompat.Lines(plan.Select(p => L(p.E) + " · " + ctx.Len(p.Old) + " → " + ctx.Len(p.New)), 8, "→ ");
            },
            Run = ctx =>
            {
                var plan = ElevationPlan(ctx, out int noRule, out int same, out int ro);
                int done = 0; var fails = new List<string>();
                // Each element is set in its own try, so one refusal or exception is recorded and
                // the rest still move; a false return from Set counts as refused.
                foreach (var p in plan)
                {
                    try { if (p.P.Set(p.New)) { done++; ctx.Log(L(p.E), "elevation: " + ctx.Len(p.Old) + " → " + ctx.Len(p.New)); } else HubCompat.Fail(fails, p.E, "refused"); }
                    catch (Exception x) { HubCompat.Fail(fails, p.E, x); }
                }
                return $"Moved {N(done, "element")}{Sk(same, "already right")}{Sk(noRule, "no matching rule")}{Sk(ro, "elevation not editable")}{HubCompat.Failures(fails)}";
            }
        });

        // --- Circuit report ----------------------------------------------
        c.Add(new HubAction
        {
            Key = "fix.circuitreport",
            Group = G,
            Icon = "⚡",
            Title = "Circuit report",
            ReadOnly = true,
            Categories = Electrical,
            Description = "Count the targets per panel and circuit, and check the uncircuited ones in the grid.",
            Run = ctx =>
            {
                // Keys are 'panel / circuit', compared without case, so one circuit feeding
                // several targets adds one to its key per target.
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var unc = new List<Element>();
                int panels = 0;
                foreach (var e in ctx.Targets)
                {
                    // A panel yields the circuits assigned to it instead of those feeding it;
                    // those are counted like any other circuit, and the panel itself is also
                    // tallied for the skip note.
                    var circuits = CircuitsOf(e as FamilyInstance, out bool isPanel);
                    if (isPanel) panels++;
                    // Targets with no circuit at all, including panels without assigned circuits,
                    // are collected for checking in the grid.
                    if (circuits.Count == 0) { if (!isPanel) unc.Add(e); continue; }
                    foreach (var s in circuits)
                    {
                        string key = Panel(s) + " / " + Circuit(s);
                        counts[key] = counts.TryGetValue(key, out int v) ? v + 1 : 1;
                    }
                }
                // Every target either adds a key or joins the uncircuited list, so this branch is
                // reached only when there are no targets.
                if (counts.Count == 0 && unc.Count == 0) return "No circuits among " + N(ctx.Targets.Count, "element");
                if (unc.Count > 0) ctx.CheckRows(unc.Select(e => e.Id));
                var lines = counts.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase).Select(k => k.Key + ": " + k.Value);
                // The panel count takes each key's text before its first slash, trimmed and
                // distinct without case. Example: keys 'LP-1 / 1', 'LP-1 / 3', 'LP-2 / 2' with
                // counts 2, 1, 1 give 3 circuits on 2 panels feeding 4 elements.
                return N(counts.Count, "circuit") + " on " + N(counts.Select(k => k.Key.Split('/')[0].Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count(), "panel") +
                    " feeding " + N(counts.Values.Sum(), "element") + (unc.Count > 0 ? ", " + N(unc.Count, "element") + " without circuit checked in the grid" : "") +
                    Sk(panels, "panels themselves") + "\n" + HubCompat.Lines(lines, 12, "→ ");
            }
        });

        // --- Write panel / circuit by pattern ------------------------------
        c.Add(new HubAction
        {
            Key = "fix.panelbyrule",
            Group = G,
            Icon = "✎",
            Title = "Write panel and circuit",
            Categories = Electrical,
            Description = "Write the panel and circuit of each target into a text parameter with a pattern. Tokens: {Panel} {Circuit} {CircuitName} {Load} " +
                "plus the usual {Room:Number} {Type} … Example: {Panel}-{Circuit}.",
            Inputs =
            {
                new HubParamInput("param", "Parameter", "Comments", true),
                new HubTextInput("pattern", "Pattern", "{Panel}-{Circuit}")
            },
            Preview = ctx =>
            {
                // Elements lacking a writable text parameter of that name are counted as missing
                // before their circuits are read, so they never add to the no-circuit count.
                var plan = PanelPlan(ctx, out int none, out int same, out int missing);
                if (plan.Count == 0) return "Nothing to write" + Sk(same, "already right") + Sk(none, "no circuit") + Sk(missing, "no such text parameter") + ".";
                return $"Writes {N(plan.Count, "value")}{Sk(same, "already right")}{Sk(none, "no circuit")}{Sk(missing, "no such text parameter")}\n" +
                    HubCompat.Lines(plan.Select(p => L(p.E) + " · " + (p.Old.Length == 0 ? "(empty)" : p.Old) + " → " + p.New), 8, "→ ");
            },
            Run = ctx =>
            {
                var plan = PanelPlan(ctx, out int none, out int same, out int missing);
                return WritePlan(ctx, plan, ctx.RequireText("param"), "value", Sk(same, "already right") + Sk(none, "no circuit") + Sk(missing, "no such text parameter"));
            }
        });

        // --- Airflow by room -------------------------------------------------
        c.Add(new HubAction
        {
            Key = "fix.flowbyroom",
            Group = G,
            Icon = "≋",
            Title = "Airflow by room rate",
            Categories = Terminals,
            Description = "Set the flow of air terminals from a table of lines `room -> rate` (" + (metric ? "L/s per m²" : "CFM per ft²") +
                ", key matches room name or department, wildcards *): room area × rate, shared equally between the target terminals in that room.",
            Inputs =
            {
                new HubTextInput("table", "Rate table", "Office* -> " + (metric ? "10" : "1") + "\nMeeting* -> " + (metric ? "15" : "1.5")),
                new HubNumberInput("round", "Round to (" + (metric ? "L/s" : "CFM") + ", 0 = none)", metric ? 5 : 10, 0, 1000000)
            },
            Preview = ctx =>
            {
                // Old and New are already display text with units, while Value is the internal
                // flow that Run writes.
                var plan = FlowPlan(ctx, out int noRoom, out int noRule, out int same, out int ro);
                if (plan.Count == 0) return "No flows to set" + Sk(same, "already right") + Sk(noRoom, "not in a room") + Sk(noRule, "no rule for the room") + Sk(ro, "flow not editable") + ".";
                return $"Sets flow on {N(plan.Count, "terminal")} in {N(plan.Select(p => p.Room).Distinct().Count(), "room")}{Sk(same, "already right")}{Sk(noRoom, "not in a room")}{Sk(noRule, "no rule for the room")}{Sk(ro, "flow not editable")}\n" +
                    HubCompat.Lines(plan.Select(p => L(p.E) + " · " + p.Room + " · " + p.Old + " → " + p.New), 8, "→ ");
            },
            Run = ctx =>
            {
                var plan = FlowPlan(ctx, out int noRoom, out int noRule, out int same, out int ro);
                int done = 0; var fails = new List<string>();
                foreach (var p in plan)
                {
                    // Set receives the internal value; the log line uses the rounded display text
                    // and the room label.
                    try { if (p.P.Set(p.Value)) { done++; ctx.Log(L(p.E), "flow: " + p.Old + " → " + p.New + " (" + p.Room + ")"); } else HubCompat.Fail(fails, p.E, "refused"); }
                    catch (Exception x) { HubCompat.Fail(fails, p.E, x); }
                }
                return $"Set flow on {N(done, "terminal")}{Sk(same, "already right")}{Sk(noRoom, "not in a room")}{Sk(noRule, "no rule for the room")}{Sk(ro, "flow not editable")}{HubCompat.Failures(fails)}";
            }
        });

        // --- Sprinkler coverage ------------------------------------------------
        c.Add(new HubAction
        {
            Key = "fix.sprinklercoverage",
            Group = G,
            Icon = "✓",
            Title = "Check sprinkler coverage",
            ReadOnly = true,
            Categories = Sprinklers,
            Description = "Compare the target sprinklers per room with the room area divided by the coverage per head, and check the heads of rooms " +
                "that have too few. Rooms on the targets' levels without any target sprinkler are listed too.",
            Inputs =
            {
                new HubNumberInput("cov", "Coverage per head (" + areaUnit + ")", metric ? 12 : 130, 0.01, 1000000000),
                new HubNumberInput("minarea", "Ignore rooms under (" + areaUnit + ")", metric ? 2 : 20, 0, 1000000000)
            },
            Run = ctx =>
            {
                // Both inputs are in the document's area units and are turned into internal square
                // feet to compare with Room.Area.
                double cov = ToInternalArea(ctx.Doc, ctx.Number("cov"));
                double minArea = ToInternalArea(ctx.Doc, ctx.Number("minarea"));
                // Heads grouped by room id; a target whose room cannot be found is only counted as
                // not in a room.
                var byRoom = new Dictionary<long, (Room R, List<Element> Heads)>();
                int notIn = 0;
                foreach (var e in ctx.Targets)
                {
                    var r = RoomOf(ctx.Doc, e);
                    if (r == null) { notIn++; continue; }
                    if (!byRoom.TryGetValue(r.Id.RcValue(), out var v)) byRoom[r.Id.RcValue()] = v = (r, new List<Element>());
                    v.Heads.Add(e);
                }
                // Levels of all targets, including those not in a room, bound the search for rooms
                // without a head.
                var levels = new HashSet<long>(ctx.Targets.Select(e => e.LevelId.RcValue()));
                // Placed rooms of at least the minimum area on those levels that hold none of the
                // targets; they may still have other sprinklers, they only lack a target head.
                var empty = new FilteredElementCollector(ctx.Doc).OfClass(typeof(SpatialElement)).OfType<Room>().Where(r => RevitCompat.IsRoomPlaced(r) && r.Area >= minArea &&
                    levels.Contains(r.LevelId.RcValue()) && !byRoom.ContainsKey(r.Id.RcValue())).ToList();
                var under = new List<Element>(); var problems = new List<string>(); int fine = 0;
                foreach (var v in byRoom.Values.OrderBy(v => v.R.Number, StringComparer.OrdinalIgnoreCase))
                {
                    // Small rooms that hold heads are skipped and counted neither as fine nor as
                    // under-covered.
                    if (v.R.Area < minArea) continue;
                    // Heads needed is area over coverage rounded up; the tiny subtraction keeps an
                    // exact multiple from rounding up through float error. Example: 24 m² at 12 m²
                    // per head gives 2, 25 m² gives 3.
                    int need = (int)Math.Ceiling(v.R.Area / cov - 1e-9);
                    if (v.Heads.Count >= need) { fine++; continue; }
                    // Every head of an under-covered room is checked, not just a shortfall count.
                    under.AddRange(v.Heads);
                    problems.Add(v.R.Number + " " + v.R.Name + ": " + v.Heads.Count + " of " + need + " (" + RevitCompat.FormatArea(ctx.Doc, v.R.Area) + ")");
                }
                // The all-fine message needs both no short room and no empty room; empty rooms
                // alone still give the longer report with 0 under-covered.
                if (problems.Count == 0 && empty.Count == 0) return "All " + N(fine, "room") + " have enough heads" + Sk(notIn, "not in a room");
                if (under.Count > 0) ctx.CheckRows(under.Select(e => e.Id));
                return N(problems.Count, "room") + " under-covered (heads checked in the grid), " + N(empty.Count, "room") + " without any target head, " + fine + " fine" + Sk(notIn, "not in a room") + "\n" +
                    HubCompat.Lines(problems, 8, "→ ") + (empty.Count > 0 ? "\nNo heads: " + HubCompat.Names(empty.Select(r => r.Number + " " + r.Name), 6) : "");
            }
        });

        // --- Hosts -------------------------------------------------------------
        c.Add(new HubAction
        {
            Key = "fix.hostcheck",
            Group = G,
            Icon = "✓",
            Title = "Check hosts",
            ReadOnly = true,
            Categories = Cats,
            Description = "Find hosted targets whose host is gone, whose host sits on another level, or whose face host is a linked model that is unloaded, and check the rows in the grid.",
            Run = ctx =>
            {
                // missing and otherLevel count problems; notHosted counts targets that are not
                // family instances and instances whose family is not host-placed.
                var bad = new List<Element>(); var problems = new List<string>(); int missing = 0, otherLevel = 0, notHosted = 0;
                foreach (var e in ctx.Targets)
                {
                    if (e is not FamilyInstance fi) { notHosted++; continue; }
                    string problem = null;
                    // Any API exception skips the element without counting it, so it appears
                    // neither among the problems nor in the not-hosted skip.
                    try
                    {
                        // Only level-based hosted and work-plane-based families are expected to
                        // have a host.
                        var placement = fi.Symbol.Family.FamilyPlacementType;
                        bool hosted = placement == FamilyPlacementType.OneLevelBasedHosted || placement == FamilyPlacementType.WorkPlaneBased;
                        var host = fi.Host;
                        // A host that is null or no longer a valid object is reported as missing.
                        // The level test then applies to any host except a level, a link instance,
                        // a floor, a ceiling or a roof, and only when both level ids are set, so
                        // elements hosted on floors, ceilings and roofs are never reported as
                        // mismatched.
                        if (hosted && (host == null || !host.IsValidObject)) { missing++; problem = "host missing"; }
                        else if (host != null && host is not Level && host is not RevitLinkInstance && host.LevelId != null && host.LevelId != ElementId.InvalidElementId &&
                            e.LevelId != null && e.LevelId != ElementId.InvalidElementId && host.LevelId != e.LevelId && host is not Floor && host is not Ceiling && host is not RoofBase)
                        { otherLevel++; problem = "host on " + (ctx.Doc.GetElement(host.LevelId)?.Name ?? "?") + ", element on " + (ctx.Doc.GetElement(e.LevelId)?.Name ?? "?"); }
                        else if (!hosted) { notHosted++; continue; }
                    }
                    catch { continue; }
                    // Every problem element is checked in the grid, but only the first eight get a
                    // text line.
                    if (problem != null) { bad.Add(e); if (problems.Count < 8) problems.Add(L(e) + " · " + problem); }
                }
                // The hosted count is targets minus not-hosted, so elements skipped by an
                // exception are included in it.
                if (bad.Count == 0) return "All " + N(ctx.Targets.Count - notHosted, "hosted element") + " have a host on their level" + Sk(notHosted, "not hosted");
                ctx.CheckRows(bad.Select(e => e.Id));
                return N(bad.Count, "element") + " with host problems, checked in the grid - " + missing + " host missing, " + otherLevel + " level mismatch" + Sk(notHosted, "not hosted") + "\n" + HubCompat.Lines(problems, 8, "→ ");
            }
        });

        // --- Rotate to the nearest wall ------------------------------------------
        c.Add(new HubAction
        {
            Key = "fix.rotatetowall",
            Group = G,
            Icon = "↻",
            Title = "Face the nearest wall",
            Categories = Cats,
            Description = "Rotate free-standing targets about their own axis so they face away from the nearest wall within a distance (back to the wall). Hosted elements are left alone.",
            Inputs =
            {
                new HubNumberInput("max", "Maximum distance to a wall (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 1.0), 0), 0, 1000000000),
                new HubChoiceInput("dir", "Face", HubChoice.Of("Away from the wall", "Towards the wall")),
                new HubNumberInput("tol", "Tolerance (°)", 1, 0, 90)
            },
            Preview = ctx =>
            {
                // Rad is a signed angle in radians; the listing shows it in degrees with at most
                // one decimal.
                var plan = RotatePlan(ctx, out int hosted, out int far, out int same, out int noLoc);
                if (plan.Count == 0) return "Nothing to rotate" + Sk(same, "already facing") + Sk(far, "no wall within the distance") + Sk(hosted, "hosted") + Sk(noLoc, "no location") + ".";
                return $"Rotates {N(plan.Count, "element")}{Sk(same, "already facing")}{Sk(far, "no wall within the distance")}{Sk(hosted, "hosted")}{Sk(noLoc, "no location")}\n" +
                    HubCompat.Lines(plan.Select(p => L(p.E) + " · " + (p.Rad * 180.0 / Math.PI).ToString("0.#") + "° to " + L(p.Wall)), 8, "→ ");
            },
            Run = ctx =>
            {
                var plan = RotatePlan(ctx, out int hosted, out int far, out int same, out int noLoc);
                int done = 0; var fails = new List<string>();
                foreach (var p in plan)
                {
                    // Rotation is about a vertical line through the insertion point, so the
                    // element turns in place; a positive angle turns counterclockwise seen from
                    // above.
                    try { ElementTransformUtils.RotateElement(ctx.Doc, p.E.Id, Line.CreateBound(p.Pt, p.Pt + XYZ.BasisZ), p.Rad); done++; ctx.Log(L(p.E), "rotated " + (p.Rad * 180.0 / Math.PI).ToString("0.#") + "° to face " + L(p.Wall)); }
                    catch (Exception x) { HubCompat.Fail(fails, p.E, x); }
                }
                return $"Rotated {N(done, "element")}{Sk(same, "already facing")}{Sk(far, "no wall within the distance")}{Sk(hosted, "hosted")}{Sk(noLoc, "no location")}{HubCompat.Failures(fails)}";
            }
        });

        // --- Type by room --------------------------------------------------------
        c.Add(new HubAction
        {
            Key = "fix.typebyroom",
            Group = G,
            Icon = "⇄",
            Title = "Type by room table",
            Categories = Cats,
            Description = "Swap the type of the targets by a table of lines `room -> type` where key matches the room's department, name or number (wildcards *) " +
                "and type is a type name of the same family (or `Family : Type`). Example: Office* -> 600x600 LED; Corridor* -> Downlight 150.",
            Inputs = { new HubTextInput("table", "Type table", "Office* -> \nCorridor* -> ") },
            Preview = ctx =>
            {
                var plan = TypePlan(ctx, out int noRoom, out int noRule, out int noType, out int same);
                if (plan.Count == 0) return "No types to change" + Sk(same, "already that type") + Sk(noRoom, "not in a room") + Sk(noRule, "no rule for the room") + Sk(noType, "no such type in the family") + ".";
                return $"Changes {N(plan.Count, "type")}{Sk(same, "already that type")}{Sk(noRoom, "not in a room")}{Sk(noRule, "no rule for the room")}{Sk(noType, "no such type in the family")}\n" +
                    HubCompat.Lines(plan.Select(p => L(p.E) + " · " + p.Old + " → " + p.Type.Name + " (" + p.Room + ")"), 8, "→ ");
            },
            Run = ctx =>
            {
                var plan = TypePlan(ctx, out int noRoom, out int noRule, out int noType, out int same);
                int done = 0; var fails = new List<string>();
                foreach (var p in plan)
                {
                    // ChangeTypeId swaps the type in place; an exception is recorded for that
                    // element and the loop goes on.
                    try { p.E.ChangeTypeId(p.Type.Id); done++; ctx.Log(L(p.E), "type: " + p.Old + " → " + p.Type.Name); }
                    catch (Exception x) { HubCompat.Fail(fails, p.E, x); }
                }
                return $"Changed {N(done, "type")}{Sk(same, "already that type")}{Sk(noRoom, "not in a room")}{Sk(noRule, "no rule for the room")}{Sk(noType, "no such type in the family")}{HubCompat.Failures(fails)}";
            }
        });

        // --- Counts report --------------------------------------------------
        c.Add(new HubAction
        {
            Key = "fix.countreport",
            Group = G,
            Icon = "Σ",
            Title = "Counts per type",
            ReadOnly = true,
            Categories = Cats,
            Description = "Count the targets per type, grouped by room or level, largest groups first.",
            Inputs = { new HubChoiceInput("by", "Group by", HubChoice.Of("Room", "Level", "Type only", "Room department")) },
            Run = ctx =>
            {
                // The choice text picks the grouping; any text other than Level, Type only or Room
                // department groups by room number and name.
                string by = ctx.ChoiceText("by");
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in ctx.Targets)
                {
                    // The type part is the family and type names joined by ' : ', filled in by the
                    // shared token expander.
                    string type = DataActions.Expand(ctx.Doc, e, "{Family} : {Type}");
                    // Department grouping reads the room's department and uses '(no department)'
                    // when it is blank; a target without a room gets '(no room)' in both room
                    // modes.
                    string where = by == "Level" ? DataActions.Expand(ctx.Doc, e, "{Level}") : by == "Type only" ? "" :
                        (RoomOf(ctx.Doc, e) is { } r) ? (by == "Room department" ? (SelectionActions.ParamText(r.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)).Length == 0 ? "(no department)" : SelectionActions.ParamText(r.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT))) : r.Number + " " + r.Name) : "(no room)";
                    // Type only leaves the place empty, so the key is the type alone; otherwise it
                    // reads like 'Level 1 · Downlight : 150'.
                    string key = where.Length == 0 ? type : where + " · " + type;
                    counts[key] = counts.TryGetValue(key, out int v) ? v + 1 : 1;
                }
                // Each target adds one key, so an empty dictionary means there were no targets.
                if (counts.Count == 0) throw new HubActionException("No targets");
                // Largest groups first; equal counts fall back to key order without case.
                var lines = counts.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase).Select(k => k.Key + ": " + k.Value);
                return $"{N(ctx.Targets.Count, "element")} in {N(counts.Count, "group")}\n{HubCompat.Lines(lines, 15, "→ ")}";
            }
        });

        // --- System connections missing -------------------------------------
        c.Add(new HubAction
        {
            Key = "fix.systemcheck",
            Group = G,
            Icon = "✓",
            Title = "Check system connections",
            ReadOnly = true,
            Categories = Cats,
            Description = "Find targets that have connectors but none of them connected or in a system (duct, pipe or electrical), and check the rows in the grid.",
            Run = ctx =>
            {
                // byCat counts the unconnected elements per category name for the summary lines.
                var bad = new List<Element>(); var byCat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int noConn = 0, connected = 0;
                foreach (var e in ctx.Targets)
                {
                    ConnectorManager cm = null;
                    // Anything without an MEP model or connector manager, or whose lookup throws,
                    // counts as having no connectors.
                    try { cm = (e as FamilyInstance)?.MEPModel?.ConnectorManager; } catch { }
                    if (cm == null) { noConn++; continue; }
                    bool any = false, hasSystem = false;
                    foreach (Connector c in cm.Connectors)
                    {
                        any = true;
                        // One connector that is connected or belongs to a system is enough; a
                        // connector whose properties throw is passed over.
                        try { if (c.IsConnected || c.MEPSystem != null) { hasSystem = true; break; } } catch { }
                    }
                    // An element whose connectors are all unconnected but that has an electrical
                    // circuit still counts as in a system.
                    if (!hasSystem && CircuitsOf(e as FamilyInstance, out _).Count > 0) hasSystem = true;
                    // A manager with no connectors counts as no connectors even when the circuit
                    // check found a circuit, because this test comes after it.
                    if (!any) { noConn++; continue; }
                    if (hasSystem) connected++;
                    else { bad.Add(e); string k = e.Category?.Name ?? "?"; byCat[k] = byCat.TryGetValue(k, out int v) ? v + 1 : 1; }
                }
                if (bad.Count == 0) return "All " + N(connected, "element") + " are connected to a system" + Sk(noConn, "no connectors");
                ctx.CheckRows(bad.Select(e => e.Id));
                return N(bad.Count, "element") + " not connected to any system, checked in the grid, " + connected + " fine" + Sk(noConn, "no connectors") + "\n" +
                    HubCompat.Lines(byCat.OrderByDescending(k => k.Value).Select(k => k.Key + ": " + k.Value), 8, "→ ");
            }
        });

        // --- Spacing between same type ------------------------------------
        c.Add(new HubAction
        {
            Key = "fix.spacingcheck",
            Group = G,
            Icon = "✓",
            Title = "Check spacing",
            ReadOnly = true,
            Categories = Spaced,
            Description = "Find pairs of targets of the same category closer than a minimum distance in plan (lighting, sprinklers, terminals, detectors) and check both rows in the grid.",
            Inputs =
            {
                new HubNumberInput("min", "Minimum distance (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 3.0), 0), 0, 1000000000),
                new HubCheckInput("level", "Same level only", true)
            },
            Run = ctx =>
            {
                // The distance is an internal length; zero or less is rejected because no pair
                // could be closer.
                double dmin = ctx.Length("min");
                bool sameLevel = ctx.Flag("level");
                if (dmin <= 0) throw new HubActionException("Minimum distance must be greater than 0");
                // Targets without a point location are excluded and reported as skipped
                var pts = ctx.Targets.Select(e => (e, p: (e.Location as LocationPoint)?.Point)).Where(x => x.p != null).ToList();
                // noPt counts targets whose location is not a point, such as line-based elements.
                int noPt = ctx.Targets.Count - pts.Count;
                var bad = new HashSet<long>(); var lines = new List<string>(); int pairs = 0;
                // Every unordered pair is tested once, so the cost grows with the square of the
                // target count.
                for (int a = 0; a < pts.Count; a++)
                    for (int b = a + 1; b < pts.Count; b++)
                    {
                        var (ea, pa) = pts[a]; var (eb, pb) = pts[b];
                        // A pair is skipped only when both the id comparison and the id value
                        // comparison differ; two elements without a category both give null and
                        // are compared.
                        if (ea.Category?.Id != eb.Category?.Id && RevitCompat.IdValue(ea.Category?.Id) != RevitCompat.IdValue(eb.Category?.Id)) continue;
                        // With the flag on, only elements sharing a level id are compared.
                        if (sameLevel && ea.LevelId != eb.LevelId) continue;
                        // Distance is measured in plan only; heights are ignored.
                        double d = Math.Sqrt((pa.X - pb.X) * (pa.X - pb.X) + (pa.Y - pb.Y) * (pa.Y - pb.Y));
                        // bad holds id values, so an element in several close pairs is checked
                        // once; only the first eight pairs get a text line.
                        if (d < dmin) { pairs++; bad.Add(ea.Id.RcValue()); bad.Add(eb.Id.RcValue()); if (lines.Count < 8) lines.Add(L(ea) + " ↔ " + L(eb) + " · " + ctx.Len(d)); }
                    }
                if (pairs == 0) return "No pair of " + N(pts.Count, "element") + " closer than " + ctx.Len(dmin) + Sk(noPt, "no point location");
                // Rows are checked by filtering the targets back through the set of close ids.
                ctx.CheckRows(ctx.Targets.Where(e => bad.Contains(e.Id.RcValue())).Select(e => e.Id));
                return N(pairs, "pair") + " closer than " + ctx.Len(dmin) + " (" + N(bad.Count, "element") + " checked in the grid)" + Sk(noPt, "no point location") + "\n" + HubCompat.Lines(lines, 8, "→ ");
            }
        });
    }

    /// <summary>
    /// One parsed table line: Key is the wildcard pattern and Value the raw text after the
    /// separator, which each caller parses in its own way.
    /// </summary>
    private sealed class Rule
    {
        public string Key;
        public string Value;

        /// <summary>
        /// The key must match the whole string, ignoring case.
        /// </summary>
        public bool Matches(string s) => Wild(Key, s);
    }

    /// <summary>
    /// Builds the writes for room-by-room numbering; the Room field carries the room number for the
    /// preview.
    /// </summary>
    private static List<(Element E, Parameter P, string Room, string Old, string New)> RoomMarkPlan(
        HubRunContext ctx, out int noRoom, out int same, out int missing)
    {
        string param = ctx.RequireText("param");
        string pattern = ctx.RequireText("pattern");
        int start = ctx.Int("start");
        bool perType = ctx.Flag("pertype");
        noRoom = 0; same = 0; missing = 0;
        // Targets grouped by room id, each with the point used to order it inside the room.
        var byRoom = new Dictionary<long, (Room Room, List<(Element E, XYZ P)> Items)>();
        foreach (var e in ctx.Targets)
        {
            var r = RoomOf(ctx.Doc, e);
            if (r == null) { noRoom++; continue; }
            if (!byRoom.TryGetValue(r.Id.RcValue(), out var v)) byRoom[r.Id.RcValue()] = v = (r, new List<(Element, XYZ)>());
            // An element with no location and no bounding box sorts as if it stood at the origin.
            v.Items.Add((e, Centre(e) ?? XYZ.Zero));
        }
        var plan = new List<(Element E, Parameter P, string Room, string Old, string New)>();
        // Rooms are taken in room number order, ignoring case, and the counters restart in each
        // room.
        foreach (var v in byRoom.Values.OrderBy(v => v.Room.Number, StringComparer.OrdinalIgnoreCase))
        {
            var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Plan reading order: Y descending after rounding to a tenth of an internal foot, so
            // near-equal rows tie, then X ascending. Example: points (5, 10.02) and (2, 9.98) both
            // round to 10.0 and are ordered by X, 2 before 5.
            foreach (var (e, _) in v.Items.OrderByDescending(x => Math.Round(x.P.Y, 1)).ThenBy(x => x.P.X))
            {
                var p = e.LookupParameter(param);
                // An element without a writable text parameter of that name is skipped before
                // taking a number, so it uses no counter value.
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) { missing++; continue; }
                // With per-type counting the counter key is the type id; otherwise one shared key
                // serves the whole room.
                string type = perType ? e.GetTypeId().RcValue().ToString() : "";
                // The first element under a key gets the start value and each later one the
                // previous value plus one; elements already holding the right mark still consume
                // their number.
                int n = counters.TryGetValue(type, out int k) ? k + 1 : start;
                counters[type] = n;
                // Replaces {n} and {n:format}, case-insensitive, before the other tokens are
                // expanded; the text after the colon is a .NET numeric format. Example: with n =
                // 3, '{Room:Number}-{n:00}' becomes '{Room:Number}-03', and Expand then fills the
                // room token.
                string expanded = Regex.Replace(pattern, @"\{n(?::([^}]*))?\}", m =>
                    m.Groups[1].Value.Length > 0 ? n.ToString(m.Groups[1].Value) : n.ToString(), RegexOptions.IgnoreCase);
                string val = DataActions.Expand(ctx.Doc, e, expanded);
                string old = p.AsString() ?? "";
                // Ordinal comparison with a null value read as empty; unchanged marks are counted
                // as same and left out of the plan.
                if (old == val) { same++; continue; }
                plan.Add((e, p, v.Room.Number, old, val));
            }
        }
        return plan;
    }

    /// <summary>
    /// Builds one panel and circuit text per target from its sorted circuits, to be written by
    /// WritePlan.
    /// </summary>
    private static List<(Element E, Parameter P, string Old, string New)> PanelPlan(HubRunContext ctx, out int none, out int same, out int missing)
    {
        string param = ctx.RequireText("param");
        string pattern = ctx.RequireText("pattern");
        none = 0; same = 0; missing = 0;
        var plan = new List<(Element E, Parameter P, string Old, string New)>();
        foreach (var e in ctx.Targets)
        {
            var p = e.LookupParameter(param);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) { missing++; continue; }
            var circuits = CircuitsOf(e as FamilyInstance, out bool isPanel);
            if (circuits.Count == 0) { none++; continue; }
            // After sorting, the first circuit by panel then circuit number supplies the
            // single-value tokens.
            var s = circuits[0];
            // Only these four circuit tokens are replaced here, case-insensitive; all other tokens
            // are left for DataActions.Expand.
            string expanded = Regex.Replace(pattern, @"\{(Panel|Circuit|CircuitName|Load)\}", m =>
            {
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    // A panel lists the distinct panel names of its assigned circuits joined by ',
                    // ', while a fed element gets the first circuit's panel; {Circuit} joins every
                    // non-empty circuit number with a bare comma, e.g. '1,3'.
                    case "panel": return isPanel ? string.Join(", ", circuits.Select(Panel).Distinct()) : Panel(s);
                    case "circuit": return string.Join(",", circuits.Select(Circuit).Where(x => x.Length > 0));
                    case "load": return Safe(() => s.LoadName);
                    // The default branch serves {CircuitName} with the system's name.
                    default: return Safe(() => s.Name);
                }
            }, RegexOptions.IgnoreCase);
            string val = DataActions.Expand(ctx.Doc, e, expanded);
            string old = p.AsString() ?? "";
            if (old == val) { same++; continue; }
            plan.Add((e, p, old, val));
        }
        return plan;
    }

    /// <summary>
    /// Builds per-terminal flow writes from room rates: the room's area times its rate is split
    /// equally over all target terminals in the room, with values held in internal cubic feet per
    /// second.
    /// </summary>
    private static List<(Element E, Parameter P, string Room, double Value, string Old, string New)> FlowPlan(
        HubRunContext ctx, out int noRoom, out int noRule, out int same, out int ro)
    {
        var rules = ParseTable(ctx.RequireText("table"));
        if (rules.Count == 0) throw new HubActionException("The table has no `room -> rate` lines");
        bool metric = IsMetric(ctx.Doc);
        double round = ctx.Number("round");
        noRoom = 0; noRule = 0; same = 0; ro = 0;
        // rate per square metre/ft … → cfs
        double cf = metric ? 1.0 / 304.8 : 1.0 / 60.0;
        // Multiplier from cfs back to the display unit, L/s or CFM, used for rounding, the
        // sameness test and the text.
        double toDisplay = metric ? 28.316846592 : 60.0;
        string unitLabel = metric ? " L/s" : " CFM";
        var byRoom = new Dictionary<long, (Room Room, List<Element> Terminals)>();
        foreach (var e in ctx.Targets)
        {
            var r = RoomOf(ctx.Doc, e);
            if (r == null) { noRoom++; continue; }
            if (!byRoom.TryGetValue(r.Id.RcValue(), out var v)) byRoom[r.Id.RcValue()] = v = (r, new List<Element>());
            v.Terminals.Add(e);
        }
        var plan = new List<(Element E, Parameter P, string Room, double Value, string Old, string New)>();
        foreach (var v in byRoom.Values)
        {
            string[] keys = { v.Room.Name ?? "", SelectionActions.ParamText(v.Room.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)), v.Room.Number ?? "" };
            // The first table line, in table order, that matches the room name, department or
            // number wins.
            var rule = rules.FirstOrDefault(r => keys.Any(k => k.Length > 0 && r.Matches(k)));
            // An unmatched room, or a value that is not an invariant-culture number, counts every
            // terminal of that room as having no rule.
            if (rule == null || !double.TryParse(rule.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double rate)) { noRule += v.Terminals.Count; continue; }
            // Worked example, metric: a 20 m² office (215.28 ft²) at rate 10 with two terminals
            // gives 215.28 × 10 ÷ 304.8 ÷ 2 = 3.53 cfs, which is 100 L/s each.
            double flow = v.Room.Area * rate * cf / v.Terminals.Count;
            // Rounding happens in display units and is converted back. Example: 137 L/s with round
            // 5 becomes 135 L/s.
            if (round > 0) flow = Math.Round(flow * toDisplay / round) * round / toDisplay;
            // The share was divided by all target terminals in the room, including those later
            // found without an editable flow, so their part is not handed to the rest.
            foreach (var e in v.Terminals)
            {
                // The built-in duct flow parameter is tried first, and a parameter named Flow only
                // when that is absent or read-only.
                var p = e.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM);
                if (p == null || p.IsReadOnly) p = e.LookupParameter("Flow");
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) { ro++; continue; }
                double val = p.AsDouble();
                // A difference under 0.05 display units counts as already right.
                if (Math.Abs(val - flow) * toDisplay < 0.05) { same++; continue; }
                plan.Add((e, p, v.Room.Number + " " + v.Room.Name, flow, (val * toDisplay).ToString("0.#") + unitLabel, (flow * toDisplay).ToString("0.#") + unitLabel));
            }
        }
        return plan;
    }

    /// <summary>
    /// Targets → the elevation from level their table line asks for. The key matches the type,
    /// family or category name; the value is a height in the document's units.
    /// </summary>
    private static List<(Element E, Parameter P, double Old, double New)> ElevationPlan(HubRunContext ctx, out int noRule, out int same, out int ro)
    {
        var rules = ParseTable(ctx.RequireText("table"));
        if (rules.Count == 0) throw new HubActionException("The table has no `key -> height` lines");
        // Tolerance is read as an internal length, the same unit as the offset parameter.
        double tol = ctx.Length("tol");
        noRule = 0; same = 0; ro = 0;
        var plan = new List<(Element E, Parameter P, double Old, double New)>();
        foreach (var e in ctx.Targets)
        {
            var type = ctx.Doc.GetElement(e.GetTypeId()) as ElementType;
            // Keys in order type name, family name, category name; the first table line matching
            // any of them wins.
            string[] keys = { type?.Name ?? "", type?.FamilyName ?? "", e.Category?.Name ?? "" };
            var rule = rules.FirstOrDefault(r => keys.Any(k => k.Length > 0 && r.Matches(k)));
            // A value that is not an invariant-culture number counts as no rule; '1,200' fails
            // because thousands separators are not allowed.
            if (rule == null || !double.TryParse(rule.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double h)) { noRule++; continue; }
            var p = e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) { ro++; continue; }
            // The table height is in display units and is converted to internal before comparing.
            // Example: in a millimetre document 300 becomes about 0.984 ft.
            double want = RevitCompat.LengthToInternal(ctx.Doc, h);
            // A difference within the tolerance counts as already right.
            if (Math.Abs(p.AsDouble() - want) <= tol) { same++; continue; }
            plan.Add((e, p, p.AsDouble(), want));
        }
        return plan;
    }

    private static List<(Element E, Wall Wall, XYZ Pt, double Rad)> RotatePlan(HubRunContext ctx, out int hosted, out int far, out int same, out int noLoc)
    {
        // Maximum distance in internal units; the tolerance is converted from degrees to radians.
        double max = ctx.Length("max");
        double tol = ctx.Number("tol") * Math.PI / 180.0;
        // The direction is read from the choice text; anything not starting with 'Away' means
        // towards the wall.
        bool away = ctx.ChoiceText("dir").StartsWith("Away");
        hosted = 0; far = 0; same = 0; noLoc = 0;
        // Every wall in the document with a location curve is gathered once and then tested
        // against each target.
        var walls = new Autodesk.Revit.DB.FilteredElementCollector(ctx.Doc).OfClass(typeof(Wall)).Cast<Wall>().Select(w => (w, c: (w.Location as LocationCurve)?.Curve)).Where(x => x.c != null).ToList();
        var plan = new List<(Element E, Wall Wall, XYZ Pt, double Rad)>();
        foreach (var e in ctx.Targets)
        {
            // Needs a family instance with a point location; anything else counts as no location.
            if (e is not FamilyInstance fi || !(e.Location is LocationPoint lp)) { noLoc++; continue; }
            Element host = null;
            try { host = fi.Host; } catch { }
            // An element with any host other than a level is left alone as hosted; a host read
            // that throws leaves it treated as unhosted.
            if (host != null && host is not Level) { hosted++; continue; }
            Wall best = null; XYZ bestPt = null; double bestD = double.MaxValue;
            foreach (var (w, c) in walls)
            {
                try
                {
                    // Only walls around the element height
                    var bb = w.get_BoundingBox(null);
                    // Walls whose bounding box, widened by one internal foot each way, does not
                    // span the element's height are skipped; a wall without a box is still tested.
                    if (bb != null && (lp.Point.Z < bb.Min.Z - 1.0 || lp.Point.Z > bb.Max.Z + 1.0)) continue;
                    // Project gives the closest point on the wall's bound location curve; the
                    // distance is then measured in plan only.
                    var proj = c.Project(lp.Point);
                    if (proj == null) continue;
                    var q = proj.XYZPoint;
                    double d = Math.Sqrt((q.X - lp.Point.X) * (q.X - lp.Point.X) + (q.Y - lp.Point.Y) * (q.Y - lp.Point.Y));
                    if (d < bestD) { bestD = d; best = w; bestPt = q; }
                }
                catch { }
            }
            // No wall found, or the nearest one beyond the maximum, counts as far.
            if (best == null || bestD > max) { far++; continue; }
            // The wanted facing points horizontally from the nearest wall point to the element,
            // that is away from the wall.
            var dir = new XYZ(lp.Point.X - bestPt.X, lp.Point.Y - bestPt.Y, 0);
            // An element lying on the wall line has no direction, so the wall's orientation is
            // used instead; if that throws, the element counts as far.
            if (dir.GetLength() < 1e-6) { try { dir = new XYZ(best.Orientation.X, best.Orientation.Y, 0); } catch { far++; continue; } }
            dir = dir.Normalize(); if (!away) dir = dir.Negate();
            // The current facing is flattened to plan; if it cannot be read the element counts as
            // no location.
            XYZ cur; try { cur = new XYZ(fi.FacingOrientation.X, fi.FacingOrientation.Y, 0).Normalize(); } catch { noLoc++; continue; }
            // Signed angle from current to wanted facing through atan2 of the plan cross and dot
            // products, in the range −π to π. Example: facing (1,0) and wanted (0,1) give atan2(1,
            // 0) = π/2, a 90° counterclockwise turn.
            double delta = Math.Atan2(cur.X * dir.Y - cur.Y * dir.X, cur.X * dir.X + cur.Y * dir.Y);
            // An angle within the tolerance on either side counts as already facing.
            if (Math.Abs(delta) <= tol) { same++; continue; }
            plan.Add((e, best, lp.Point, delta));
        }
        return plan;
    }

    private static List<(Element E, string Room, string Old, ElementType Type)> TypePlan(
        HubRunContext ctx, out int noRoom, out int noRule, out int noType, out int same)
    {
        // Lines with an empty type are dropped, so the default table with blank values yields no
        // rules and throws.
        var rules = ParseTable(ctx.RequireText("table")).Where(r => r.Value.Length > 0).ToList();
        if (rules.Count == 0) throw new HubActionException("The table has no `room -> type` lines");
        noRoom = 0; noRule = 0; noType = 0; same = 0;
        // All family types in the document, searched again for each target.
        var types = new Autodesk.Revit.DB.FilteredElementCollector(ctx.Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
        var plan = new List<(Element E, string Room, string Old, ElementType Type)>();
        foreach (var e in ctx.Targets)
        {
            var r = RoomOf(ctx.Doc, e);
            if (r == null) { noRoom++; continue; }
            // Keys in order department, name, number; the first matching table line wins.
            string[] keys = { SelectionActions.ParamText(r.get_Parameter(BuiltInParameter.ROOM_DEPARTMENT)), r.Name ?? "", r.Number ?? "" };
            var rule = rules.FirstOrDefault(x => keys.Any(k => k.Length > 0 && x.Matches(k)));
            if (rule == null) { noRule++; continue; }
            var cur = ctx.Doc.GetElement(e.GetTypeId()) as FamilySymbol;
            // Targets whose type is not a FamilySymbol count as no such type.
            if (cur == null) { noType++; continue; }
            // "Family : Type" or just a type name (same category as the current type)
            string want = rule.Value, fam = cur.FamilyName;
            // The separator must be ' : ' with spaces and must not open the text; otherwise the
            // whole value is a type name in the target's current family. Example: 'Downlight :
            // 150' gives family 'Downlight' and type '150'.
            int colon = want.IndexOf(" : ", StringComparison.Ordinal);
            if (colon > 0) { fam = want[..colon].Trim(); want = want[(colon + 3)..].Trim(); }
            // First looks for an exact family and type name within the target's category. Failing
            // that, it takes the first type of that same family in that category whose name matches the
            // wanted text as a wildcard.
            var t = types.FirstOrDefault(s => RevitCompat.IdValue(s.Category?.Id) == RevitCompat.IdValue(e.Category?.Id) && string.Equals(s.FamilyName, fam, StringComparison.OrdinalIgnoreCase) && string.Equals(s.Name, want, StringComparison.OrdinalIgnoreCase))
                ?? types.FirstOrDefault(s => RevitCompat.IdValue(s.Category?.Id) == RevitCompat.IdValue(e.Category?.Id) && string.Equals(s.FamilyName, fam, StringComparison.OrdinalIgnoreCase) && Wild(want, s.Name));
            if (t == null) { noType++; continue; }
            // A target already on the found type counts as same.
            if (t.Id == cur.Id) { same++; continue; }
            plan.Add((e, r.Number, cur.Name, t));
        }
        return plan;
    }

    /// <summary>
    /// Writes planned text values one by one; a false return from Set counts as refused, an
    /// exception is recorded, and neither stops the rest. name labels each log line, and noun words
    /// the count in the summary.
    /// </summary>
    private static string WritePlan(HubRunContext ctx, List<(Element E, Parameter P, string Old, string New)> plan, string name, string noun, string skips)
    {
        int done = 0; var fails = new List<string>();
        foreach (var p in plan)
        {
            try { if (p.P.Set(p.New)) { done++; ctx.Log(L(p.E), name + ": " + p.Old + " → " + p.New); } else HubCompat.Fail(fails, p.E, "refused"); }
            catch (Exception x) { HubCompat.Fail(fails, p.E, x); }
        }
        return "Wrote " + N(done, noun) + skips + HubCompat.Failures(fails);
    }

    /// <summary>
    /// Parses 'key -&gt; value' lines into rules, kept in input order because callers take the
    /// first match.
    /// </summary>
    private static List<Rule> ParseTable(string text)
    {
        var rules = new List<Rule>();
        // Lines are split on newlines and semicolons, so 'A -> 1; B -> 2' gives two rules;
        // trimming also removes a trailing carriage return.
        foreach (string line in (text ?? "").Split('\n', ';'))
        {
            string l = line.Trim();
            // Blank lines and lines starting with # are ignored.
            if (l.Length == 0 || l.StartsWith("#")) continue;
            string[] parts = null;
            // Separators are tried in this order, and the first one found at a position above zero
            // splits at its first occurrence. Example: 'a=b -> c' splits at '->' into key 'a=b'
            // and value 'c'.
            foreach (string sep in new[] { "->", "→", "=", "\t" })
            {
                int i = l.IndexOf(sep, StringComparison.Ordinal);
                if (i > 0) { parts = new[] { l[..i], l[(i + sep.Length)..] }; break; }
            }
            // A comma is the last resort; a line with no separator at all is dropped.
            if (parts == null)
            {
                int i = l.IndexOf(',');
                if (i > 0) parts = new[] { l[..i], l[(i + 1)..] };
            }
            if (parts != null) rules.Add(new Rule { Key = parts[0].Trim(), Value = parts[1].Trim() });
        }
        return rules;
    }

    /// <summary>
    /// Whole-string, case-insensitive wildcard match where * is any run of characters and every
    /// other character is literal. Example: 'Switch*' matches 'Switch - Single' but not 'Dimmer
    /// Switch'.
    /// </summary>
    private static bool Wild(string pattern, string s)
    {
        // Null on either side never matches.
        if (pattern == null || s == null) return false;
        // A bare * matches everything, even an empty string, without building a regex.
        if (pattern == "*") return true;
        return Regex.IsMatch(s, "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Returns empty text when the getter gives null or throws, so missing circuit data reads as
    /// blank.
    /// </summary>
    private static string Safe(Func<string> f)
    {
        try { return f() ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Metric only when the document's length label, lowercased, is mm, m, cm or dm.
    /// </summary>
    private static bool IsMetric(Document doc)
    {
        string u = RevitCompat.LengthUnitLabel(doc).ToLowerInvariant();
        return u == "mm" || u == "m" || u == "cm" || u == "dm";
    }

    /// <summary>
    /// Metric input in m² is scaled to internal ft²; any other input is taken as ft² already.
    /// Example: 12 m² becomes about 129.17 ft².
    /// </summary>
    private static double ToInternalArea(Document doc, double shown) => IsMetric(doc) ? shown * 10.7639104 : shown;

    /// <summary>
    /// For family instances tries the Room, then ToRoom, then FromRoom properties, each failing
    /// quietly; if all are null, or the element is not a family instance, it takes the room at the
    /// element's centre point. Any other error gives null.
    /// </summary>
    private static Room RoomOf(Document doc, Element e)
    {
        try
        {
            if (e is FamilyInstance fi)
            {
                Room r = null;
                try { r = fi.Room; } catch { }
                if (r == null) try { r = fi.ToRoom; } catch { }
                if (r == null) try { r = fi.FromRoom; } catch { }
                if (r != null) return r;
            }
            var p = Centre(e);
            return p == null ? null : doc.GetRoomAtPoint(p);
        }
        catch { return null; }
    }

    /// <summary>
    /// Representative point: a point location, else the middle of a location curve at normalized
    /// parameter 0.5, else the bounding box centre, else null.
    /// </summary>
    private static XYZ Centre(Element e)
    {
        try
        {
            XYZ p = (e.Location as LocationPoint)?.Point ?? (e.Location as LocationCurve)?.Curve?.Evaluate(0.5, true);
            if (p != null) return p;
            var bb = e.get_BoundingBox(null);
            return bb == null ? null : (bb.Min + bb.Max) * 0.5;
        }
        catch { return null; }
    }

    /// <summary>
    /// Panel name and circuit number as text, blank when absent or when reading them throws.
    /// </summary>
    private static string Panel(ElectricalSystem s) => Safe(() => s.PanelName);
    private static string Circuit(ElectricalSystem s) => Safe(() => s.CircuitNumber);

    // An element is either fed by circuits or is a panel with circuits assigned to it: check both
    private static List<ElectricalSystem> CircuitsOf(FamilyInstance fi, out bool isPanel)
    {
        var list = new List<ElectricalSystem>();
        isPanel = false;
        // A target that is not a family instance has no circuits and is not a panel.
        if (fi == null) return list;
        try
        {
            var mep = fi.MEPModel;
            if (mep == null) return list;
            // Feeding systems are read first, so an element that is both fed and feeding is
            // treated as fed and never marked as a panel.
            var all = mep.GetElectricalSystems();
            if (all != null) list.AddRange(all.Where(s => s != null));
            if (list.Count == 0)
            {
                var assigned = mep.GetAssignedElectricalSystems();
                if (assigned != null && assigned.Count > 0) { isPanel = true; list.AddRange(assigned.Where(s => s != null)); }
            }
        }
        catch { }
        // An exception keeps what was gathered so far; the result is sorted by panel name then
        // circuit number, ignoring case, which fixes the circuit PanelPlan uses first.
        return list.OrderBy(s => Panel(s), StringComparer.OrdinalIgnoreCase).ThenBy(s => Circuit(s), StringComparer.OrdinalIgnoreCase).ToList();
    }
}
