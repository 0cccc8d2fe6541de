/*
 * Registers the site and mass actions in a catalogue, each with inputs, an optional Preview and a
 * Run. Actions that edit the model first build a plan with a shared planning method (ParkingPlan,
 * ElevationPlan or TypePlan), so Preview and Run compute the same list from the same inputs and
 * targets; Run then applies the plan element by element and reports. The read-only actions only
 * count, measure or compare, and some of them tick grid rows through CheckRows. The helpers
 * Centre, Base and Footprint turn elements into plan points and bounding-box areas for the
 * numbering, spacing, level and overlap checks.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions;

/// <summary>Site planning actions: parking spaces, masses, tree tables, spacing and a per-type count.</summary>
static partial class SiteActions
{
    /// <summary>
    /// Group caption shared by every action registered here.
    /// </summary>
    const string G = "Site & mass";

    /// <summary>
    /// Eight-category set used by the count report and the required-data check.
    /// </summary>
    static readonly BuiltInCategory[] Cats = AllCats();
    static readonly BuiltInCategory[] Parking = [BuiltInCategory.OST_Parking];
    static readonly BuiltInCategory[] Planting = [BuiltInCategory.OST_Planting];
    static readonly BuiltInCategory[] Masses = [BuiltInCategory.OST_Mass];
    /// <summary>
    /// Categories of placed site objects used by the elevation table, type table, level check and
    /// overlap check.
    /// </summary>
    static readonly BuiltInCategory[] Placed =
    [BuiltInCategory.OST_Planting, BuiltInCategory.OST_Parking, BuiltInCategory.OST_Entourage,
        BuiltInCategory.OST_SpecialityEquipment, BuiltInCategory.OST_GenericModel, BuiltInCategory.OST_Site,
        BuiltInCategory.OST_Mass];

    /// <summary>
    /// Builds the array from a list literal; the order of categories has no effect on the actions
    /// that use it.
    /// </summary>
    static BuiltInCategory[] AllCats() => new List<BuiltInCategory>
        { BuiltInCategory.OST_Parking, BuiltInCategory.OST_Planting, BuiltInCategory.OST_Topography,
          BuiltInCategory.OST_Site, BuiltInCategory.OST_Roads, BuiltInCategory.OST_BuildingPad,
          BuiltInCategory.OST_Mass, BuiltInCategory.OST_Hardscape }.ToArray();

    /// <summary>
    /// Short label used in preview lines, log entries and failure lists.
    /// </summary>
    static string L(Element e) => HubCompat.Label(e);

    /// <summary>The "skipped" tail of a result line; empty when nothing was skipped.</summary>
    static string Sk(int n, string why) => HubCompat.Skipped(n, why);

    /// <summary>
    /// Count-with-noun formatter; the mass report calls the three-argument overload instead, to
    /// pass an explicit plural.
    /// </summary>
    static string N(int n, string s) => HubRunContext.N(n, s);

    /// <summary>Register the actions.</summary>
    /// <param name="c">The catalogue.</param>
    /// <param name="doc">The target document.</param>
    public static void Register(HubActionCatalog c, Document doc)
    {
        // Worked out once per registration, so input captions and default values follow the
        // document's length units; each default is a length in internal feet passed through
        // LengthToDisplay and rounded.
        string unit = RevitCompat.LengthUnitLabel(doc);
        // Only picks the default minimum spacing: 9.84 internal feet in a metric document and 10.0
        // otherwise, each converted to display units.
        bool metric = IsMetric(doc);

        c.Add(new HubAction
        {
            Key = "site.parkingmark",
            Group = G,
            Icon = "⌗",
            Title = "Number parking bay by bay",
            Categories = Parking,
            Description = "Number the target parking spaces row by row and write a pattern into a parameter. A row is "
                + "every space whose centre falls inside the same band. Tokens: {n} (counter, {n:00} pads) plus {Level} {Type} {Family} …",
            Inputs =
            {
                new HubParamInput("param", "Parameter", "Number", required: true),
                new HubTextInput("pattern", "Pattern", "P{n:000}", required: true),
                new HubNumberInput("start", "Start at", 1, 0, 1000000),
                new HubChoiceInput("dir", "Order", HubChoice.Of("Row by row (left to right)", "Column by column (bottom to top)"), 0, required: true),
                new HubNumberInput("band", "Row band (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 16.4), 0), 0.01, 1e9)
            },
            Preview = ctx =>
            {
                // Preview and Run both call ParkingPlan, so the numbers previewed are the ones Run
                // writes for the same inputs and targets.
                var plan = ParkingPlan(ctx, out var same, out var missing, out var noLoc, out var rows);
                // With an empty plan it explains why through the skip tails; otherwise it lists at
                // most 8 changes and shows a blank old value as "(empty)".
                return plan.Count == 0 ? "No numbers to write" + Sk(same, "already right") + Sk(missing, "no such text parameter") + Sk(noLoc, "no location") + "."
                    : "Writes " + N(plan.Count, "number") + " in " + N(rows, "row") + Sk(same, "already right") + Sk(missing, "no such text parameter") + Sk(noLoc, "no location") + "\n"
                    + HubCompat.Lines(plan.Select(p => L(p.Element) + " · " + (p.Before.Length == 0 ? "(empty)" : p.Before) + " → " + p.After), 8);
            },
            Run = ctx =>
            {
                var plan = ParkingPlan(ctx, out var same, out var missing, out var noLoc, out var rows);
                // The skip tail is built here and handed to WritePlan, so the run result reports
                // the same skips as the preview.
                return WritePlan(ctx, plan, ctx.RequireText("param"), "number", Sk(same, "already right") + Sk(missing, "no such text parameter") + Sk(noLoc, "no location"));
            }
        });

        c.Add(new HubAction
        {
            Key = "site.parkingreport",
            Group = G,
            Icon = "Σ",
            Title = "Parking report",
            ReadOnly = true,
            Categories = Parking,
            Description = "Count the target parking spaces per type and per level, and say how many of them are accessible - the share a planning submission asks for. "
                + "Accessible spaces are the ones whose family or type name matches the pattern.",
            Inputs =
            {
                new HubTextInput("acc", "Accessible types match", "*Accessible*", required: true),
                new HubCheckInput("checkacc", "Check the accessible rows in the grid", false)
            },
            Run = ctx =>
            {
                // Pattern for accessible types; when it is empty, no space is treated as
                // accessible.
                var acc = ctx.Text("acc");
                var check = ctx.Flag("checkacc");
                // Both tallies ignore case, so keys that differ only in letter case fall into one
                // bucket.
                var type = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var lvl = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var accessible = new List<Element>();
                // Each target adds one to its "{Family} : {Type}" bucket and one to its level
                // bucket, so both tallies always sum to the target count.
                foreach (Element e in ctx.Targets)
                {
                    string k = DataActions.Expand(ctx.Doc, e, "{Family} : {Type}");
                    string l = SlabShared.LevelName(ctx.Doc, e);
                    type[k] = type.TryGetValue(k, out int a) ? a + 1 : 1;
                    lvl[l] = lvl.TryGetValue(l, out int b) ? b + 1 : 1;
                    // A space counts as accessible when the pattern matches either its type name
                    // or its family name; it is added to the list once, even if both match.
                    if (acc.Length > 0 && (SlabShared.Matches(acc, SlabShared.TypeName(ctx.Doc, e)) || SlabShared.Matches(acc, DataActions.Expand(ctx.Doc, e, "{Family}"))))
                        accessible.Add(e);
                }
                // The check comes after the loop (which does nothing with no targets) and before
                // the share is computed, so the division below never sees a zero count.
                if (ctx.Targets.Count == 0) throw new HubActionException("No parking spaces among the targets");
                if (check && accessible.Count > 0) ctx.CheckRows(accessible.Select(e => e.Id));
                // Example: 3 accessible out of 40 spaces gives 7.5, shown as "7.5%"; the "0.#"
                // format with the invariant culture keeps one decimal place at most and a dot as
                // separator.
                double pct = accessible.Count * 100.0 / ctx.Targets.Count;
                // Lists the 10 largest type buckets and then the 6 largest level buckets, each
                // ordered by descending count.
                return N(ctx.Targets.Count, "space") + " · " + accessible.Count + " accessible (" + pct.ToString("0.#", CultureInfo.InvariantCulture) + "%) · "
                    + N(type.Count, "type") + " on " + N(lvl.Count, "level") + (check && accessible.Count > 0 ? ", accessible rows checked in the grid" : "") + "\n"
                    + HubCompat.Lines(type.OrderByDescending(k => k.Value).Select(k => k.Key + ": " + k.Value), 10) + "\n"
                    + HubCompat.Lines(lvl.OrderByDescending(k => k.Value).Select(k => k.Key + ": " + k.Value), 6);
            }
        });

        c.Add(new HubAction
        {
            Key = "site.elevationtable",
            Group = G,
            Icon = "↕",
            Title = "Elevation by type table",
            Categories = Placed,
            Description = "Set the elevation from level of the targets from a table of lines `key = height` (" + unit + "), where the key matches the type, family or category name "
                + "(* wildcards). Example: Tree* = 0; Bollard* = 150.",
            Inputs =
            {
                new HubTextInput("table", "Key = height (" + unit + ")", "Tree* = 0\nShrub* = 0", required: true),
                new HubNumberInput("tol", "Tolerance (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 0.003), 2), 0, 1e9)
            },
            Preview = ctx =>
            {
                // Same plan as Run, so the elevations previewed are the ones Run sets.
                var plan = ElevationPlan(ctx, out var noMatch, out var same, out var noEdit);
                return plan.Count == 0 ? "No elevations to change" + Sk(same, "already right") + Sk(noMatch, "no matching line") + Sk(noEdit, "elevation not editable") + "."
                    : "Moves " + N(plan.Count, "element") + Sk(same, "already right") + Sk(noMatch, "no matching line") + Sk(noEdit, "elevation not editable") + "\n"
                    + HubCompat.Lines(plan.Select(p => L(p.Element) + " · " + ctx.Len(p.Before) + " → " + ctx.Len(p.After)), 8);
            },
            Run = ctx =>
            {
                var plan = ElevationPlan(ctx, out var noMatch, out var same, out var noEdit);
                int changed = 0;
                var fails = new List<string>();
                foreach (var item in plan)
                {
                    try
                    {
                        // Set returning false counts as a refusal. Both refusals and exceptions
                        // are recorded per element, and the loop goes on with the rest.
                        if (item.Param.Set(item.After)) { changed++; ctx.Log(L(item.Element), "elevation: " + ctx.Len(item.Before) + " → " + ctx.Len(item.After)); }
                        else HubCompat.Fail(fails, item.Element, "refused");
                    }
                    catch (Exception ex) { HubCompat.Fail(fails, item.Element, ex); }
                }
                // Only successful Sets count as moved; plan items that failed appear in the
                // failure tail instead.
                return "Moved " + N(changed, "element") + Sk(same, "already right") + Sk(noMatch, "no matching line") + Sk(noEdit, "elevation not editable") + HubCompat.Failures(fails);
            }
        });

        c.Add(new HubAction
        {
            Key = "site.typebytable",
            Group = G,
            Icon = "⇄",
            Title = "Type by a value table",
            Categories = Placed,
            Description = "Swap the type of each target by a table of lines `value = type`, where the key matches a parameter of the element (a species code in Comments, a use in Mark) "
                + "and the value is a type name of the same family (or `Family : Type`). Example: OAK = Quercus 6m; ACER = Acer 4m.",
            Inputs =
            {
                new HubParamInput("param", "Parameter to read", "Comments", required: true),
                new HubTextInput("table", "Value = type (one per line)", "OAK = \nACER = ", required: true)
            },
            Preview = ctx =>
            {
                // TypePlan resolves the target type for every element before anything changes, so
                // the preview shows old and new type names side by side.
                var plan = TypePlan(ctx, out var noValue, out var noRule, out var noType, out var same);
                return plan.Count == 0 ? "No types to change" + Sk(same, "already that type") + Sk(noValue, "parameter empty") + Sk(noRule, "value not in the table") + Sk(noType, "type not found in the family") + "."
                    : "Changes " + N(plan.Count, "type") + Sk(same, "already that type") + Sk(noValue, "parameter empty") + Sk(noRule, "value not in the table") + Sk(noType, "type not found in the family") + "\n"
                    + HubCompat.Lines(plan.Select(p => L(p.Element) + " · " + p.Value + " · " + p.From + " → " + p.To.Name), 8);
            },
            Run = ctx =>
            {
                // Recomputed at run time from the current inputs, not carried over from the
                // preview.
                var plan = TypePlan(ctx, out var noValue, out var noRule, out var noType, out var same);
                int changed = 0;
                var fails = new List<string>();
                foreach (var item in plan)
                {
                    try
                    {
                        // Asks the element whether the new type is allowed before changing it; a
                        // disallowed type is recorded as a failure and the loop continues.
                        if (!item.Element.IsValidType(item.To.Id)) { HubCompat.Fail(fails, item.Element, "type not valid for the element"); continue; }
                        // Changes only the element's type id; the element keeps its own instance
                        // parameters.
                        item.Element.ChangeTypeId(item.To.Id);
                        changed++;
                        ctx.Log(L(item.Element), "type: " + item.From + " → " + item.To.Name + " (" + item.Value + ")");
                    }
                    catch (Exception ex) { HubCompat.Fail(fails, item.Element, ex); }
                }
                return "Changed " + N(changed, "type") + Sk(same, "already that type") + Sk(noValue, "parameter empty") + Sk(noRule, "value not in the table") + Sk(noType, "type not found in the family") + HubCompat.Failures(fails);
            }
        });

        c.Add(new HubAction
        {
            Key = "site.countreport",
            Group = G,
            Icon = "Σ",
            Title = "Counts per type",
            ReadOnly = true,
            Categories = Cats,
            Description = "Count the targets per type, grouped by level, category or nothing, largest groups first - the planting and site schedule in one sentence.",
            Inputs = { new HubChoiceInput("by", "Group by", HubChoice.Of("Category", "Level", "Type only"), 0, required: true) },
            Run = ctx =>
            {
                // Compares against the choice's display text, so the captions "Level" and
                // "Category" in the input must match these literals; any other choice groups by
                // type only.
                string by = ctx.ChoiceText("by");
                var groups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (Element e in ctx.Targets)
                {
                    string typ = DataActions.Expand(ctx.Doc, e, "{Family} : {Type}");
                    // A null category falls into a "?" group, and "Type only" yields an empty
                    // group name.
                    string g = by == "Level" ? SlabShared.LevelName(ctx.Doc, e) : by == "Category" ? (e.Category?.Name ?? "?") : "";
                    // Example: level "Ground" and type "Oak : 6m" give the key "Ground · Oak :
                    // 6m"; with an empty group name the key is just the type.
                    string key = g.Length == 0 ? typ : g + " · " + typ;
                    groups[key] = groups.TryGetValue(key, out int a) ? a + 1 : 1;
                }
                // Every target adds to some key, so an empty dictionary means there were no
                // targets.
                if (groups.Count == 0) throw new HubActionException("No targets");
                // Largest groups come first, ties are sorted by name ignoring case, and only the
                // first 15 are listed.
                return N(ctx.Targets.Count, "element") + " in " + N(groups.Count, "group") + "\n"
                    + HubCompat.Lines(groups.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.OrdinalIgnoreCase).Select(k => k.Key + ": " + k.Value), 15);
            }
        });

        c.Add(new HubAction
        {
            Key = "site.massreport",
            Group = G,
            Icon = "Σ",
            Title = "Mass volume and footprint",
            ReadOnly = true,
            Categories = Masses,
            Description = "Measure every target mass from its own geometry - volume, plan footprint and height - and total them. "
                + "Nothing is written; use it to check a massing study against a brief.",
            Run = ctx =>
            {
                // Running totals over all masses; only the first 10 get a detail line.
                var lines = new List<string>();
                double total = 0, foot = 0;
                int skipped = 0, did = 0;
                // No references and no hidden objects are requested, because only solid volumes
                // are read.
                var opts = new Options { ComputeReferences = false, IncludeNonVisibleObjects = false, DetailLevel = ViewDetailLevel.Medium };
                foreach (Element e in ctx.Targets)
                {
                    double vol = 0;
                    BoundingBoxXYZ? box = null;
                    try
                    {
                        // Adds the volume of every solid that SlabShared.Solids yields from the
                        // geometry; with no geometry the volume stays 0.
                        GeometryElement? g = e.get_Geometry(opts);
                        if (g != null) foreach (Solid s in SlabShared.Solids(g)) vol += s.Volume;
                        // A null view asks for the model bounding box, which gives the footprint
                        // and height below.
                        box = e.get_BoundingBox(null);
                    }
                    catch { /* no geometry */ }
                    // A mass is skipped only when it has neither volume nor a box; one with a box
                    // but no solid volume still counts, with zero volume.
                    if (vol <= 1e-9 && box == null) { skipped++; continue; }
                    // The footprint is the plan area of the bounding box, not of the real outline.
                    // Example: a box 10 × 20 ft gives 200 ft²; Math.Max clamps any inverted extent
                    // to 0.
                    double fp = box == null ? 0 : Math.Max(0, box.Max.X - box.Min.X) * Math.Max(0, box.Max.Y - box.Min.Y);
                    double h = box == null ? 0 : Math.Max(0, box.Max.Z - box.Min.Z);
                    total += vol;
                    foot += fp;
                    did++;
                    // Listing stops at 10 lines, but the totals below still include every measured
                    // mass.
                    if (lines.Count < 10) lines.Add(L(e) + " · " + Vol(ctx.Doc, vol) + " · " + RevitCompat.FormatArea(ctx.Doc, fp) + " footprint · " + ctx.Len(h) + " high");
                }
                // Reached when every target was skipped or there were no targets.
                if (did == 0) return "No target mass has geometry" + Sk(skipped, "no geometry");
                return HubRunContext.N(did, "mass", "masses") + " · " + Vol(ctx.Doc, total) + " · " + RevitCompat.FormatArea(ctx.Doc, foot) + " of footprint" + Sk(skipped, "no geometry") + "\n" + HubCompat.Lines(lines, 10);
            }
        });

        c.Add(new HubAction
        {
            Key = "site.checkdata",
            Group = G,
            Icon = "✓",
            Title = "Check required data",
            ReadOnly = true,
            Categories = Cats,
            Description = "Name the parameters the site schedule needs (comma separated). Targets missing one of them, or leaving it empty, are checked in the grid and counted per parameter.",
            Inputs =
            {
                new HubTextInput("params", "Parameters (comma separated)", "Mark, Comments", required: true),
                new HubCheckInput("type", "Look at the type when the instance has no such parameter", true)
            },
            Run = ctx =>
            {
                // Splits on commas or semicolons, trims each name and drops empty entries.
                // Example: "Mark, ; Comments" gives ["Mark", "Comments"].
                var names = ctx.RequireText("params").Split(',', ';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                // Guards inputs such as ", ;" that contain only separators.
                if (names.Count == 0) throw new HubActionException("Name at least one parameter");
                bool wantType = ctx.Flag("type");
                var missing = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var bad = new List<Element>();
                int fine = 0;
                foreach (Element e in ctx.Targets)
                {
                    ElementType? type = null;
                    // The type is looked up only when the fallback is wanted; any exception leaves
                    // it null, so the check then uses the instance alone.
                    if (wantType) { try { type = ctx.Doc.GetElement(e.GetTypeId()) as ElementType; } catch { } }
                    bool empty = false;
                    foreach (string p in names)
                    {
                        // The instance parameter wins; the type's parameter is read only when the
                        // instance has none with that name.
                        Parameter? q = e.LookupParameter(p) ?? type?.LookupParameter(p);
                        // A missing parameter and blank text both count as empty. An element
                        // lacking two names adds one to each counter but is added to the bad list
                        // once.
                        if (q == null || SelectionActions.ParamText(q).Trim().Length == 0)
                        {
                            empty = true;
                            missing[p] = missing.TryGetValue(p, out int a) ? a + 1 : 1;
                        }
                    }
                    if (empty) bad.Add(e);
                    else fine++;
                }
                // With no targets this reports "All" with a count of zero.
                if (bad.Count == 0) return "All " + N(fine, "element") + " carry " + string.Join(", ", names);
                ctx.CheckRows(bad.Select(e => e.Id));
                return N(bad.Count, "element") + " with data missing, checked in the grid, " + fine + " complete\n"
                    + HubCompat.Lines(missing.OrderByDescending(k => k.Value).Select(k => k.Key + " empty on " + k.Value), 8);
            }
        });

        c.Add(new HubAction
        {
            Key = "site.spacing",
            Group = G,
            Icon = "✓",
            Title = "Check spacing",
            ReadOnly = true,
            Categories = Planting,
            Description = "Find pairs of target plants closer than a minimum distance in plan - crowns that will grow into each other - and check both rows in the grid.",
            Inputs =
            {
                new HubNumberInput("min", "Minimum distance (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, metric ? 9.84 : 10.0), 0), 0.01, 1e9),
                new HubCheckInput("sametype", "Only between plants of the same type", false)
            },
            Run = ctx =>
            {
                // Minimum plan distance; a pair exactly this far apart is not reported.
                double min = ctx.Length("min");
                bool sameType = ctx.Flag("sametype");
                // Pairs each plant with its centre; plants without one are dropped here and
                // counted as no location on the next line.
                var plants = ctx.Targets.Select(e => (Element: e, At: Centre(e))).Where(x => x.At != null).ToList();
                int noLoc = ctx.Targets.Count - plants.Count;
                var bad = new HashSet<long>();
                var lines = new List<string>();
                int pairs = 0;
                // Compares every unordered pair exactly once (j > i), so the work grows with the
                // square of the plant count.
                for (int i = 0; i < plants.Count; i++)
                    for (int j = i + 1; j < plants.Count; j++)
                    {
                        var (a, pa) = plants[i];
                        var (b, pb) = plants[j];
                        // With the same-type option, pairs of different type ids are skipped
                        // before any distance is computed.
                        if (sameType && a.GetTypeId() != b.GetTypeId()) continue;
                        // Distance in plan only, with Z ignored. Example: centres (0,0) and (3,4)
                        // are 5 apart. The null-forgiving marks hold because null centres were
                        // filtered out above.
                        double d = Math.Sqrt((pa!.X - pb!.X) * (pa.X - pb.X) + (pa.Y - pb.Y) * (pa.Y - pb.Y));
                        if (d >= min) continue;
                        pairs++;
                        // A set of id values, so a plant that appears in several close pairs is
                        // checked and counted once.
                        bad.Add(a.Id.RcValue());
                        bad.Add(b.Id.RcValue());
                        if (lines.Count < 8) lines.Add(L(a) + " ↔ " + L(b) + " · " + ctx.Len(d));
                    }
                if (pairs == 0) return "No pair of " + N(plants.Count, "plant") + " is closer than " + ctx.Len(min) + Sk(noLoc, "no location");
                // Maps the id values back onto the targets so the grid receives real element ids.
                ctx.CheckRows(ctx.Targets.Where(e => bad.Contains(e.Id.RcValue())).Select(e => e.Id));
                return N(pairs, "pair") + " closer than " + ctx.Len(min) + " (" + N(bad.Count, "plant") + " checked in the grid)" + Sk(noLoc, "no location") + "\n" + HubCompat.Lines(lines, 8);
            }
        });

        c.Add(new HubAction
        {
            Key = "site.checklevel",
            Group = G,
            Icon = "✓",
            Title = "Check level",
            ReadOnly = true,
            Categories = Placed,
            Description = "Compare each target's level with the level its own height sits on (the nearest level at or below it) and check the rows that disagree by more than the tolerance - site elements left on Level 2 after a copy.",
            Inputs = { new HubNumberInput("tol", "Tolerance (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 0.5), 0), 0, 1e9) },
            Run = ctx =>
            {
                double tol = ctx.Length("tol");
                // All levels in the model, ascending by Elevation, so the last one that qualifies
                // below is the highest.
                var levels = new FilteredElementCollector(ctx.Doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
                // Without levels there is nothing to compare against, so the action stops.
                if (levels.Count == 0) throw new HubActionException("The model has no levels");
                var bad = new List<Element>();
                var lines = new List<string>();
                int noLoc = 0, noLevel = 0, fine = 0;
                foreach (Element e in ctx.Targets)
                {
                    // Base is the bottom centre of the bounding box, so the test uses the lowest
                    // point of the element.
                    XYZ? at = Base(e);
                    if (at == null) { noLoc++; continue; }
                    Level? own = null;
                    // An element whose LevelId does not resolve to a Level is counted as having no
                    // level and is not judged.
                    try { own = ctx.Doc.GetElement(e.LevelId) as Level; } catch { }
                    if (own == null) { noLevel++; continue; }
                    // Takes the highest level whose ProjectElevation is at or below the base plus
                    // the tolerance, and falls back to the lowest level when the base lies under
                    // all of them. Example: levels at 0 and 12, base at 11.8, tolerance 0.5: 12 ≤
                    // 12.3, so the level at 12 fits.
                    Level? fits = levels.LastOrDefault(l => l.ProjectElevation <= at.Z + tol) ?? levels[0];
                    // Levels are compared by id, so two levels with the same name still count as
                    // different.
                    if (fits!.Id == own!.Id) { fine++; continue; }
                    bad.Add(e);
                    // The message names the assigned level and the level the height points to;
                    // only 8 are listed.
                    if (lines.Count < 8) lines.Add(L(e) + " · on " + own.Name + ", sits at " + fits.Name);
                }
                if (bad.Count == 0) return "All " + N(fine, "element") + " are on the level their height belongs to" + Sk(noLoc, "no location") + Sk(noLevel, "no level");
                ctx.CheckRows(bad.Select(e => e.Id));
                return N(bad.Count, "element") + " on the wrong level, checked in the grid, " + fine + " fine" + Sk(noLoc, "no location") + Sk(noLevel, "no level") + "\n" + HubCompat.Lines(lines, 8);
            }
        });

        c.Add(new HubAction
        {
            Key = "site.checkoverlap",
            Group = G,
            Icon = "✓",
            Title = "Check footprints on top of each other",
            ReadOnly = true,
            Categories = Placed,
            Description = "Find pairs of targets whose footprints overlap in plan by more than a share of the smaller one - parking bays pasted twice, a pad inside a pad - and check both rows in the grid.",
            Inputs =
            {
                new HubNumberInput("share", "Minimum overlap (% of the smaller element)", 40, 1, 100),
                new HubCheckInput("samecat", "Only between elements of the same category", true)
            },
            Run = ctx =>
            {
                // The percentage becomes a fraction, so 40 becomes 0.4.
                double share = ctx.Number("share") / 100.0;
                bool sameCat = ctx.Flag("samecat");
                var boxes = new List<(Element Element, BoundingBoxXYZ Box)>();
                int noGeo = 0;
                foreach (Element e in ctx.Targets)
                {
                    BoundingBoxXYZ? b = null;
                    // Elements whose bounding box is null or throws are counted as having no
                    // geometry and left out of every pair.
                    try { b = e.get_BoundingBox(null); } catch { }
                    if (b == null) noGeo++; else boxes.Add((e, b));
                }
                var bad = new HashSet<long>();
                var lines = new List<string>();
                int pairs = 0;
                for (int i = 0; i < boxes.Count; i++)
                    for (int j = i + 1; j < boxes.Count; j++)
                    {
                        var (a, ba) = boxes[i];
                        var (b, bb) = boxes[j];
                        // With the same-category option, pairs whose category ids differ are not
                        // compared.
                        if (sameCat && RevitCompat.IdValue(a.Category?.Id) != RevitCompat.IdValue(b.Category?.Id)) continue;
                        // The overlap widths on X and Y are the smaller max minus the larger min;
                        // a zero or negative width means the boxes only touch or do not meet.
                        double ox = Math.Min(ba.Max.X, bb.Max.X) - Math.Max(ba.Min.X, bb.Min.X);
                        double oy = Math.Min(ba.Max.Y, bb.Max.Y) - Math.Max(ba.Min.Y, bb.Min.Y);
                        if (ox <= 0 || oy <= 0) continue;
                        double area = ox * oy;
                        // The overlap is measured against the smaller footprint. Example: boxes of
                        // 10×5 (50) and 8×5 (40) with an overlap of 8×5 = 40 give 40/40, so 100%,
                        // which passes a 40% threshold.
                        double smaller = Math.Min(Footprint(ba), Footprint(bb));
                        // A degenerate footprint of zero area is skipped so the ratio is never
                        // divided by zero.
                        if (smaller <= 1e-9 || area / smaller < share) continue;
                        pairs++;
                        bad.Add(a.Id.RcValue());
                        bad.Add(b.Id.RcValue());
                        // Shows the overlap as a whole percent of the smaller footprint.
                        if (lines.Count < 8) lines.Add(L(a) + " ↔ " + L(b) + " · " + Math.Round(area / smaller * 100) + "%");
                    }
                if (pairs == 0) return "No pair of " + N(boxes.Count, "element") + " overlaps by " + Math.Round(share * 100) + "% or more" + Sk(noGeo, "no geometry");
                ctx.CheckRows(ctx.Targets.Where(e => bad.Contains(e.Id.RcValue())).Select(e => e.Id));
                return N(pairs, "overlapping pair") + " (" + N(bad.Count, "element") + " checked in the grid)" + Sk(noGeo, "no geometry") + "\n" + HubCompat.Lines(lines, 8);
            }
        });
    }

    /// <summary>Numbers the parking spaces band by band along the chosen direction.</summary>
    static List<(Element Element, Parameter Param, string Before, string After)> ParkingPlan(HubRunContext ctx, out int same, out int missing, out int noLoc, out int rows)
    {
        // Numbers are written only into this named text parameter; the pattern supplies {n} and
        // any other tokens.
        string param = ctx.RequireText("param");
        string pattern = ctx.RequireText("pattern");
        int start = ctx.Int("start");
        // Any choice text starting with "Row" selects row order; everything else is column order.
        bool byRow = ctx.ChoiceText("dir").StartsWith("Row");
        // A floor of 1e-6 keeps the band division below from dividing by zero when the band is 0.
        double band = Math.Max(1e-6, ctx.Length("band"));
        same = missing = noLoc = 0;
        var at = new List<(Element Element, XYZ Centre)>();
        foreach (Element e in ctx.Targets)
        {
            XYZ? c = Centre(e);
            // Spaces without any centre are counted and given no number, so they do not use up
            // counter values.
            if (c == null) { noLoc++; continue; }
            at.Add((e, c));
        }
        // Row order puts the top band first (floor of Y over band, descending), then left to right
        // by X. Column order goes left band first, then bottom to top by Y. Example: band 5, Y 12
        // and Y 9.9 fall in bands 2 and 1, so the space at 12 comes first.
        List<(Element Element, XYZ Centre)> ordered = byRow
            ? at.OrderByDescending(x => Math.Floor(x.Centre.Y / band)).ThenBy(x => x.Centre.X).ToList()
            : at.OrderBy(x => Math.Floor(x.Centre.X / band)).ThenBy(x => x.Centre.Y).ToList();
        // Counts distinct bands along the chosen axis, using the same floor as the ordering.
        rows = ordered.Select(x => Math.Floor((byRow ? x.Centre.Y : x.Centre.X) / band)).Distinct().Count();
        var plan = new List<(Element, Parameter, string, string)>();
        int k = start;
        foreach ((Element e, _) in ordered)
        {
            Parameter? p = e.LookupParameter(param);
            // A missing, read-only or non-text parameter skips the space without consuming a
            // counter value.
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) { missing++; continue; }
            // Counter fills {n} first, and Expand then resolves the remaining tokens for this
            // element.
            string value = DataActions.Expand(ctx.Doc, e, Counter(pattern, k));
            string before = p.AsString() ?? "";
            // The counter moves on even when the value is already right, so each space's number
            // depends only on its position in the order, not on what earlier spaces held.
            k++;
            if (before == value) { same++; continue; }
            plan.Add((e, p, before, value));
        }
        return plan;
    }

    /// <summary>Target → the elevation from level its table line asks for: the key matches the type, family or category name, the value is a height in the document's units.</summary>
    static List<(Element Element, Parameter Param, double Before, double After)> ElevationPlan(HubRunContext ctx, out int noMatch, out int same, out int noEdit)
    {
        // Each line becomes a rule; having no valid line is an input error.
        var rules = SlabShared.ParseTable(ctx.RequireText("table"));
        if (rules.Count == 0) throw new HubActionException("The table has no `key = height` lines");
        // Values within this tolerance of the target count as already right and are not rewritten.
        double tol = ctx.Length("tol");
        noMatch = same = noEdit = 0;
        var plan = new List<(Element, Parameter, double, double)>();
        foreach (Element e in ctx.Targets)
        {
            var type = ctx.Doc.GetElement(e.GetTypeId()) as ElementType;
            // The key is tried against the type name, the family name and the category name; a
            // missing type passes empty names.
            SlabShared.Rule? rule = SlabShared.Find(rules, type?.Name ?? "", type?.FamilyName ?? "", e.Category?.Name ?? "");
            // The height must parse with the invariant culture (dot decimal); a line that does not
            // parse counts as no match, the same as having no rule.
            if (rule == null || !double.TryParse(rule.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double h)) { noMatch++; continue; }
            // Only the built-in elevation-from-level parameter is used; it must exist, be writable
            // and hold a double.
            Parameter? p = e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM);
            if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double) { noEdit++; continue; }
            // The table height is in display units and is converted to internal units before
            // comparing.
            double want = RevitCompat.LengthToInternal(ctx.Doc, h);
            // Example: with tolerance 0.003 ft, a current value 0.002 ft away from the wanted one
            // is left alone.
            if (Math.Abs(p.AsDouble() - want) <= tol) { same++; continue; }
            plan.Add((e, p, p.AsDouble(), want));
        }
        return plan;
    }

    /// <summary>Target → the type the table names for the value of its parameter (read from the element or its type).</summary>
    static List<(Element Element, string Value, string From, ElementType To)> TypePlan(HubRunContext ctx, out int noValue, out int noRule, out int noType, out int same)
    {
        string param = ctx.RequireText("param");
        // Lines with an empty value are dropped, so the default "OAK = " lines do nothing until a
        // type is filled in.
        var rules = SlabShared.ParseTable(ctx.RequireText("table")).Where(r => r.Value.Length > 0).ToList();
        if (rules.Count == 0) throw new HubActionException("The table has no `value = type` lines");
        noValue = noRule = noType = same = 0;
        // Collects every family symbol once; each element then searches this list by category and
        // family.
        var types = new FilteredElementCollector(ctx.Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
        var plan = new List<(Element, string, string, ElementType)>();
        foreach (Element e in ctx.Targets)
        {
            // Only elements whose type is a FamilySymbol can be swapped; the others are counted as
            // type not found.
            if (ctx.Doc.GetElement(e.GetTypeId()) is not FamilySymbol type) { noType++; continue; }
            // Reads the instance parameter first, then the type's, and trims the text before
            // matching the table.
            string v = SelectionActions.ParamText(e.LookupParameter(param) ?? type.LookupParameter(param)).Trim();
            if (v.Length == 0) { noValue++; continue; }
            // The parameter text is matched against the table keys to pick the rule.
            SlabShared.Rule? rule = SlabShared.Find(rules, v);
            if (rule == null) { noRule++; continue; }
            string want = rule.Value;
            string fam = type.FamilyName;
            // A value like "Trees : Oak 6m" selects family "Trees" and type "Oak 6m"; the colon >
            // 0 test keeps a value that starts with " : " as a plain type name in the element's
            // own family.
            int colon = want.IndexOf(" : ", StringComparison.Ordinal);
            if (colon > 0) { fam = want[..colon].Trim(); want = want[(colon + 3)..].Trim(); }
            long cat = RevitCompat.IdValue(e.Category?.Id);
            // First looks for an exact family and type name in the element's category. Failing
            // that, it takes the first type of that same family in that category whose name
            // matches the key as a pattern.
            FamilySymbol? to = types.FirstOrDefault(s => RevitCompat.IdValue(s.Category?.Id) == cat && string.Equals(s.FamilyName, fam, StringComparison.OrdinalIgnoreCase) && string.Equals(s.Name, want, StringComparison.OrdinalIgnoreCase))
                ?? types.FirstOrDefault(s => RevitCompat.IdValue(s.Category?.Id) == cat && string.Equals(s.FamilyName, fam, StringComparison.OrdinalIgnoreCase) && SlabShared.Matches(want, s.Name));
            // A named type missing from the family (or the category) is counted, not reported as a
            // failure.
            if (to == null) { noType++; continue; }
            // Already on the wanted type: counted as same, with no change planned.
            if (to.Id == type.Id) { same++; continue; }
            plan.Add((e, v, type.Name, to));
        }
        return plan;
    }

    /// <summary>
    /// Applies a text plan with Set, logs old → new for each success, and collects refusals and
    /// exceptions per element without stopping.
    /// </summary>
    static string WritePlan(HubRunContext ctx, List<(Element Element, Parameter Param, string Before, string After)> plan, string name, string noun, string skips)
    {
        int n = 0;
        var fails = new List<string>();
        foreach (var p in plan)
        {
            try
            {
                if (p.Param.Set(p.After)) { n++; ctx.Log(L(p.Element), name + ": " + (p.Before.Length == 0 ? "(empty)" : p.Before) + " → " + p.After); }
                else HubCompat.Fail(fails, p.Element, "refused");
            }
            catch (Exception e) { HubCompat.Fail(fails, p.Element, e); }
        }
        // The skip tail arrives ready-made from the caller, so this method needs no skip counts of
        // its own.
        return "Wrote " + N(n, noun) + skips + HubCompat.Failures(fails);
    }

    /// <summary>
    /// Replaces each {n} or {n:format} token (any letter case) with the counter, passing the format
    /// to int.ToString. Example: "P{n:000}" with 7 gives "P007"; "P{n}" gives "P7".
    /// </summary>
    static string Counter(string pattern, int k) => Regex.Replace(pattern, "\\{n(?::([^}]*))?\\}",
        m => m.Groups[1].Value.Length > 0 ? k.ToString(m.Groups[1].Value) : k.ToString(), RegexOptions.IgnoreCase);

    /// <summary>
    /// Lower-cases the unit label and treats mm, m, cm and dm as metric; any other label counts as
    /// imperial.
    /// </summary>
    static bool IsMetric(Document doc)
    {
        string u = RevitCompat.LengthUnitLabel(doc).ToLowerInvariant();
        return u is "mm" or "m" or "cm" or "dm";
    }

    /// <summary>
    /// Volumes come in cubic feet; metric documents get cubic metres using 1 ft³ = 0.028316846592
    /// m³. Both are shown with at most two decimals in the invariant culture.
    /// </summary>
    static string Vol(Document doc, double feet3)
        => IsMetric(doc) ? (feet3 * 0.028316846592).ToString("0.##", CultureInfo.InvariantCulture) + " m³" : feet3.ToString("0.##", CultureInfo.InvariantCulture) + " ft³";

    /// <summary>
    /// Plan area of a bounding box, with an inverted extent clamped to zero so the area is never
    /// negative.
    /// </summary>
    static double Footprint(BoundingBoxXYZ b) => Math.Max(0, b.Max.X - b.Min.X) * Math.Max(0, b.Max.Y - b.Min.Y);

    /// <summary>
    /// A point location comes first, then the midpoint of a location curve at normalised parameter
    /// 0.5, then the bounding-box centre; any exception yields null.
    /// </summary>
    static XYZ? Centre(Element e)
    {
        try
        {
            XYZ? p = (e.Location as LocationPoint)?.Point ?? (e.Location as LocationCurve)?.Curve?.Evaluate(0.5, true);
            if (p != null) return p;
            BoundingBoxXYZ? b = e.get_BoundingBox(null);
            return b == null ? null : (b.Min + b.Max) * 0.5;
        }
        catch { return null; }
    }

    /// <summary>
    /// The bottom centre of the bounding box gives the height used in the level check; without a
    /// box it falls back to Centre, and any exception yields null.
    /// </summary>
    static XYZ? Base(Element e)
    {
        try
        {
            BoundingBoxXYZ? b = e.get_BoundingBox(null);
            if (b != null) return new XYZ((b.Min.X + b.Max.X) * 0.5, (b.Min.Y + b.Max.Y) * 0.5, b.Min.Z);
            return Centre(e);
        }
        catch { return null; }
    }
}
