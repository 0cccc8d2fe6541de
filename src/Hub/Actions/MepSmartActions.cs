/*
 * Registers duct, pipe, cable tray and conduit actions in a HubActionCatalog. Each editing action
 * pairs a Preview and a Run that call the same plan helper, so both work from the same computed
 * list of writes. A plan helper reads its inputs from HubRunContext, walks ctx.Targets, and
 * returns the intended writes, with out counters for each kind of skipped element; Run then
 * applies each entry inside its own try/catch, logging successes and collecting failures. Shared
 * helpers parse "key -> value" rule tables and read sizes, connectors and systems through Revit's
 * MEP API; FlowOrder orders a system's members by walking physical connector links outward from
 * the system's equipment. The report actions compute everything in Run and mark offending elements
 * with CheckRows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace RevitElementHub.Hub.Actions
{
    // Productivity for duct/pipe (and tray/conduit) work. These are logic rules — size by flow
    // table, slope by system, insulation by size, fitting/size consistency, open-end report —
    // and Revit's ConnectorManager and MEPSystem APIs earn their keep here.
    internal static partial class MepSmartActions
    {
        /// <summary>
        /// Group label shared by every action registered below.
        /// </summary>
        private const string G = "Ducts & pipes";

        /// <summary>
        /// Straight and flex duct and pipe runs; the target set for the reference-level and length
        /// actions.
        /// </summary>
        private static readonly BuiltInCategory[] Curves = { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves };
        /// <summary>
        /// Duct and pipe fittings, the target set for the fitting size check.
        /// </summary>
        private static readonly BuiltInCategory[] Fittings = { BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_PipeFitting };
        /// <summary>
        /// Runs plus fittings and accessories; the target set for renaming, marking, the open-end
        /// and system reports, and writing system info.
        /// </summary>
        private static readonly BuiltInCategory[] All = { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_PipeAccessory };
        /// <summary>
        /// Runs only, used by size-by-flow, which needs the flow parameters that runs carry.
        /// </summary>
        private static readonly BuiltInCategory[] PipesDucts = { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves };
        /// <summary>
        /// Same as All plus fabrication hangers, used by the insulation action; IsPipeSide sends
        /// hangers to the duct insulation types.
        /// </summary>
        private static readonly BuiltInCategory[] PipesDuctsAll = { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_DuctFitting, BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_FabricationHangers };
        /// <summary>
        /// Cable tray and conduit runs and fittings, the only categories the tray and conduit size
        /// rule targets.
        /// </summary>
        private static readonly BuiltInCategory[] TrayConduit = { BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting };

        /// <summary>
        /// Short forwards to the HubCompat and HubRunContext text helpers, so the many summary
        /// strings below stay readable.
        /// </summary>
        private static string L(Element e) => HubCompat.Label(e);
        private static string Sk(int n, string why) => HubCompat.Skipped(n, why);

        private static string N(int n, string s) => HubRunContext.N(n, s);

        // ---------------- rules table ----------------

        /// <summary>One rule line: a value (range "lo-hi" or a wildcard key) mapped to text.</summary>
        private sealed class Rule
        {
            public string Key;       // wildcard text, or "lo-hi"
            public string Value;     // the result: size text, "type, thickness", or a slope
            /// <summary>
            /// NaN marks a wildcard rule. ParseTable replaces both bounds only when the key parses
            /// as a numeric range, and it always sets them together.
            /// </summary>
            public double Min = double.NaN, Max = double.NaN;

            /// <summary>
            /// Checking Min alone is enough because ParseTable never sets one bound without the
            /// other.
            /// </summary>
            public bool IsRange => !double.IsNaN(Min);
            public bool InRange(double v) => IsRange && v >= Min - 1e-9 && v <= Max + 1e-9;
            /// <summary>
            /// A range rule is matched against its literal key text, so "0-50" only matches the
            /// string "0-50". Only the slope and tray plans call this.
            /// </summary>
            public bool Matches(string s) => Wild(Key, s);
        }

        /// <summary>Parse "key -> value" lines. A key that reads as "number-number" is a range;
        /// anything else is a wildcard matched against the relevant name.</summary>
        private static List<Rule> ParseTable(string text)
        {
            // Rules keep table order, which decides which rule wins when several match.
            var rules = new List<Rule>();
            // Splitting on ';' as well as newlines lets the one-line examples in the descriptions
            // work. A null table yields no rules, and the callers then throw a HubActionException.
            foreach (var raw in (text ?? "").Split('\n', ';'))
            {
                var line = raw.Trim();
                // Blank lines and lines starting with '#' are skipped.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] p = null;
                // Separators are tried in this order, and the first one found at an index above
                // zero splits the line at its first occurrence. In "0-50 -> 100" the arrow wins
                // over the range hyphen, because "-" is not a separator; "a -> b = c" gives the
                // value "b = c".
                foreach (var sep in new[] { "->", "→", "=", "\t" })
                {
                    int i = line.IndexOf(sep, StringComparison.Ordinal);
                    // An index of zero is not a split, so a line that starts with a separator has
                    // no key and falls through to the next separator.
                    if (i > 0) { p = new[] { line.Substring(0, i), line.Substring(i + sep.Length) }; break; }
                }
                // The comma is a fallback only, so "0-50 -> Foam, 20" keeps "Foam, 20" whole as
                // the value for InsulationPlan to split later.
                if (p == null) { int i = line.IndexOf(','); if (i > 0) p = new[] { line.Substring(0, i), line.Substring(i + 1) }; }
                // A line with no separator at all is dropped without any count.
                if (p == null) continue;
                var rule = new Rule { Key = p[0].Trim(), Value = p[1].Trim() };
                // Two optionally signed numbers around a hyphen. "300 - 100" becomes Min 100 and
                // Max 300 through the Min/Max swap. Text such as "1.2.3-4" matches the pattern but
                // fails TryParse, so it stays a wildcard key.
                var m = Regex.Match(rule.Key, @"^\s*(-?[\d.]+)\s*-\s*(-?[\d.]+)\s*$");
                if (m.Success && double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                    && double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
                { rule.Min = Math.Min(a, b); rule.Max = Math.Max(a, b); }
                // Wildcard and range rules are added alike; each caller decides which kind it
                // uses.
                rules.Add(rule);
            }
            return rules;
        }

        private static bool Wild(string pattern, string s)
        {
            // A null pattern or null subject never matches, so callers can pass missing parameter
            // text without checks.
            if (pattern == null || s == null) return false;
            // A lone "*" matches everything, including the empty string.
            if (pattern == "*") return true;
            // Escaping makes every character literal except '*', which becomes ".*". The match is
            // anchored and case-insensitive, so "Sanitary*" matches "SANITARY 2" but not "Domestic
            // Sanitary".
            return Regex.IsMatch(s, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Runs the predicate and turns any exception into false. In the open-end count, a
        /// connector whose properties throw is counted as not open.
        /// </summary>
        private static bool Safe(Func<bool> f) { try { return f(); } catch { return false; } }

        // ---------------- units ----------------

        /// <summary>Factor from Revit's internal flow (cubic feet per second) to the chosen
        /// unit, so the numbers in the table match the listed flow.</summary>
        private static double FlowFactor(string unit)
        {
            // Revit reports flow in cubic feet per second, and the factor multiplies it into the
            // chosen unit. For example, 2 ft³/s with "CFM" gives 2 × 60 = 120. Any unit string not
            // listed, "L/s" included, takes the default branch.
            switch (unit)
            {
                case "CFM":  return 60.0;                       // per second → per minute
                case "GPM":  return 448.8311688;
                case "m³/h": return 101.9406477;
                default:     return 28.316846592;               // L/s per Revit's cubic foot
            }
        }

        // ---------------- element plumbing ----------------

        private static Parameter First(Element e, params BuiltInParameter[] bips)
        {
            // Returns the first listed parameter that exists and is writable. Read-only ones are
            // passed over, so null means either missing or read-only; SizeSets tells these apart
            // afterwards.
            foreach (var p in bips) { var q = e.get_Parameter(p); if (q != null && !q.IsReadOnly) return q; }
            return null;
        }

        /// <summary>The nominal size of a run: diameter for round, the larger side for rectangular,
        /// falling back to the connectors.</summary>
        private static double SizeOf(Element e)
        {
            // The result is in internal feet. InsulationPlan converts it to display units before
            // matching its table.
            try
            {
                // Round runs come first: the pipe diameter, then the curve diameter, and only a
                // positive value is taken.
                foreach (var bip in new[] { BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM })
                { var p = e.get_Parameter(bip); if (p != null && p.HasValue && p.AsDouble() > 0) return p.AsDouble(); }
                var h = e.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                var w = e.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                // For rectangular runs the larger of width and height is the nominal size; a
                // 400×250 duct gives 400 (in internal units).
                if (h != null && w != null && w.HasValue) return Math.Max(w.AsDouble(), h.AsDouble());
            }
            catch { }
            // Falls back to the largest connector size. An element with no usable connector gives
            // 0, which InsulationPlan counts as "no size".
            return ConnectorsOf(e).Select(ConnSize).DefaultIfEmpty(0).Max();
        }

        /// <summary>The run's size as the table writes it, in the document's units: a diameter
        /// "200" or width×height "400x250"; empty when it has neither.</summary>
        private static string SizeText(Element e)
        {
            // Converts to display units, rounds to two decimals and formats with invariant
            // culture, so an internal diameter shown as 200.0 prints "200" and 150.5 stays
            // "150.5". The format matches the numbers SizeSets parses from tables.
            Func<double, string> shown = v => Math.Round(RevitCompat.LengthToDisplay(e.Document, v), 2).ToString("0.##", CultureInfo.InvariantCulture);
            // A positive diameter wins over width×height, so a round run never reports a
            // rectangular size.
            foreach (var bip in new[] { BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM })
            { var p = e.get_Parameter(bip); if (p != null && p.HasValue && p.AsDouble() > 0) return shown(p.AsDouble()); }
            var w = e.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
            var h = e.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
            // Width and height must both have values; otherwise the text is empty, which the
            // length report groups as "(none)".
            return w != null && h != null && w.HasValue && h.HasValue ? shown(w.AsDouble()) + "x" + shown(h.AsDouble()) : "";
        }

        /// <summary>The parameter writes that give the run a size from the table ("200" or
        /// "400x250" in the document's units): null when the run can't take it (readOnly when
        /// its size parameters are read-only), empty when it already has that size.</summary>
        private static List<(Parameter, double)> SizeSets(HubRunContext ctx, Element e, string size, out string from, out string to, out bool readOnly)
        {
            // The current size is captured first, so callers can still show "from" when the table
            // value is rejected; "to" stays empty until parsing succeeds.
            from = SizeText(e); to = ""; readOnly = false;
            // Accepts "200" or "400x250", with x, ×, X or * between the numbers and spaces
            // allowed. Signs and units are not accepted, so such values return null.
            var m = Regex.Match(size ?? "", @"^\s*([\d.]+)\s*(?:[x×X*]\s*([\d.]+))?\s*$");
            // For "150", a = 150 and the run is treated as round. A value that fails parsing gives
            // null with readOnly false, which callers count as "no rule".
            if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)) return null;
            double b = 0;
            bool round = !m.Groups[2].Success;
            if (!round && !double.TryParse(m.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out b)) return null;
            // Round sizes have one slot with two candidate diameter parameters. Rectangular sizes
            // have two slots, width then height, in the same order as the values array built next.
            var bips = round ? new[] { new[] { BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM } }
                             : new[] { new[] { BuiltInParameter.RBS_CURVE_WIDTH_PARAM }, new[] { BuiltInParameter.RBS_CURVE_HEIGHT_PARAM } };
            var values = round ? new[] { a } : new[] { a, b };
            var sets = new List<(Parameter, double)>();
            for (int i = 0; i < bips.Length; i++)
            {
                var p = First(e, bips[i]);
                // A size parameter that exists but is read-only makes the run read-only; a run
                // without one (a round run given width×height) can't take this size.
                if (p == null) { readOnly = bips[i].Any(x => e.get_Parameter(x) != null); return null; }
                // The table value is in display units and is converted to internal feet before the
                // comparison and the write.
                double v = RevitCompat.LengthToInternal(ctx.Doc, values[i]);
                // Only slots that differ by more than 1e-6 get a write. A 400×250 duct given
                // "400x300" gets a single height write; if nothing differs, the empty list tells
                // the caller the run is already that size.
                if (Math.Abs(p.AsDouble() - v) > 1e-6) sets.Add((p, v));
            }
            // "to" is rebuilt from the parsed numbers, so "400 × 250" from the table shows as
            // "400x250".
            to = string.Join("x", values.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)));
            return sets;
        }

        private static double ConnSize(Connector k)
        {
            try
            {
                // Round connectors report their diameter; rectangular and oval ones report their
                // larger side, in internal feet.
                if (k.Shape == ConnectorProfileType.Round) return k.Radius * 2;
                if (k.Shape == ConnectorProfileType.Rectangular || k.Shape == ConnectorProfileType.Oval)
                    return Math.Max(k.Width, k.Height);
            }
            catch { }
            return 0;
        }

        private static List<Connector> ConnectorsOf(Element e)
        {
            var connectors = new List<Connector>();
            try
            {
                // Runs expose their ConnectorManager directly, and fittings and accessories expose
                // it through MEPModel. Anything else has no manager and yields an empty list.
                var mgr = (e as MEPCurve)?.ConnectorManager ?? (e as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (mgr != null) foreach (Connector k in mgr.Connectors) connectors.Add(k);
            }
            catch { }
            return connectors;
        }

        /// <summary>End connectors physically connected to this one.</summary>
        private static List<Connector> Refs(Connector k)
        {
            var done = new List<Connector>();
            try
            {
                // AllRefs can include connectors other than physical ends. Keeping only End and
                // Curve types means the neighbours found here are real connected elements, which
                // FlowOrder and the fitting check rely on.
                foreach (Connector o in k.AllRefs)
                    if (o.ConnectorType == ConnectorType.End || o.ConnectorType == ConnectorType.Curve)
                        done.Add(o);
            }
            catch { }
            return done;
        }

        private static List<MEPSystem> SystemsOf(Element e)
        {
            var systems = new List<MEPSystem>();
            try
            {
                // A run has at most one system and returns it directly, without looking at its
                // connectors.
                if (e is MEPCurve c) { if (c.MEPSystem != null) systems.Add(c.MEPSystem); return systems; }
                // For fittings and equipment, systems are gathered connector by connector and
                // de-duplicated by Id in connector order. A tee between two systems yields both,
                // which drives the "mixed" check and lets the rename cover both systems.
                foreach (var k in ConnectorsOf(e))
                {
                    MEPSystem s = null;
                    // Each connector is read in its own try, so one failing connector does not
                    // drop the systems found on the others.
                    try { s = k.MEPSystem; } catch { }
                    if (s != null && !systems.Any(x => x.Id == s.Id)) systems.Add(s);
                }
            }
            catch { }
            return systems;
        }

        private static string SysName(Element e)
        {
            // The element's own system-name parameter is preferred. Otherwise the names of all its
            // systems are joined with ", "; the result is empty when neither source has a value.
            var p = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
            var n = SelectionActions.ParamText(p);
            if (n.Length == 0) n = string.Join(", ", SystemsOf(e).Select(s => s.Name));
            return n;
        }

        private static string ClassificationText(Element e)
        {
            var p = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
            var t = SelectionActions.ParamText(p);
            // The fallback uses only the first system, so a fitting between two systems reports
            // the classification of whichever system its connectors list first.
            if (t.Length == 0) { var s = SystemsOf(e).FirstOrDefault(); if (s != null) t = Classification(s); }
            return t;
        }

        private static string Classification(MEPSystem s)
        {
            try
            {
                // Piping and mechanical systems report the name of their SystemType enum value;
                // any other system reports its category name, or empty.
                if (s is PipingSystem ps) return ps.SystemType.ToString();
                if (s is MechanicalSystem ms) return ms.SystemType.ToString();
                return s.Category?.Name ?? "";
            }
            catch { return ""; }
        }

        private static string TypeNameOf(Document doc, MEPSystem s)
        {
            // The name of the system's type element. An invalid id or any error gives an empty
            // string, which the pattern tokens then expand to nothing.
            try { return doc.GetElement(s.GetTypeId())?.Name ?? ""; } catch { return ""; }
        }

        /// <summary>The name of the run's system type, from its own system type parameter,
        /// else from the type of its system; the rename tokens call it {SystemType}.</summary>
        private static string SysTypeName(Element e)
        {
            // The duct system type parameter is tried before the piping one, and the first
            // non-empty text wins. A parameter that throws is skipped.
            foreach (var bip in new[] { BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM })
            {
                try { var v = SelectionActions.ParamText(e.get_Parameter(bip)); if (v.Length > 0) return v; }
                catch { }
            }
            var s = SystemsOf(e).FirstOrDefault();
            return s == null ? "" : TypeNameOf(e.Document, s);
        }

        private static string Abbreviation(Document doc, MEPSystem s)
        {
            try
            {
                // "Abbreviation" is looked up by name on the system's type first.
                var t = doc.GetElement(s.GetTypeId());
                var p = SelectionActions.ParamText(t?.LookupParameter("Abbreviation"));
                if (p.Length > 0) return p;
            }
            catch { }
            // If the type has no value, the same name is looked up on the system itself; if that
            // also fails, the result is empty.
            try { return SelectionActions.ParamText(s.LookupParameter("Abbreviation")); } catch { return ""; }
        }

        /// <summary>Pipes, flex pipes, pipe fittings and pipe accessories are on the pipe side; ducts otherwise.</summary>
        private static bool IsPipeSide(Element e)
        {
            // Runs are classified by class, and fittings and accessories by category.
            if (e is Pipe || e is FlexPipe) return true;
            if (e is Duct || e is FlexDuct) return false;
            // Everything else returns false and takes duct insulation types in InsulationPlan,
            // including duct fittings, duct accessories and fabrication hangers.
            return RevitCompat.IsCategory(e, BuiltInCategory.OST_PipeFitting) || RevitCompat.IsCategory(e, BuiltInCategory.OST_PipeAccessory);
        }

        /// <summary>Members of a system in flow order: walk the network from the system's own
        /// equipment (BaseEquipment) outward, nearest branches first.</summary>
        private static List<Element> FlowOrder(Document doc, MEPSystem sys, List<Element> members)
        {
            // Keyed by element id, so connector neighbours outside this system's member list are
            // ignored during the walk. MarkBySystemPlan only calls this with at least one member.
            var byId = members.ToDictionary(m => m.Id.RcValue());
            XYZ origin = null;
            Element root = null;
            // Distance from an element's centre to the equipment's centre. Elements without a
            // centre, or every element when there is no equipment, score MaxValue; since OrderBy
            // is stable, those ties keep the input order.
            Func<Element, double> along = m =>
            {
                var p = Centre(m);
                return (p != null && origin != null) ? p.DistanceTo(origin) : double.MaxValue;
            };
            try
            {
                var be = sys.BaseEquipment;
                // The equipment supplies the distance origin even when it is not a target; it
                // becomes the root only when it is among the members.
                if (be != null) { origin = Centre(be); if (byId.ContainsKey(be.Id.RcValue())) root = be; }
            }
            catch { }
            // With no equipment root, the walk starts at the member nearest the equipment. Without
            // an origin, that is simply the first member in the list.
            if (root == null) root = members.OrderBy(along).First();

            // A breadth-first walk. Ids enter "seen" when an element is queued, not when it is
            // processed, so each member is queued at most once even in looped networks.
            var done = new List<Element>();
            var seen = new HashSet<long>();
            var queue = new Queue<Element>();
            queue.Enqueue(root);
            seen.Add(root.Id.RcValue());
            while (queue.Count > 0)
            {
                var e = queue.Dequeue();
                done.Add(e);
                var near = new List<Element>();
                // Neighbours are the owners of physically linked connectors that belong to this
                // system and have not been queued yet.
                foreach (var k in ConnectorsOf(e))
                    foreach (var o in Refs(k))
                    {
                        var own = o.Owner;
                        if (own == null || !byId.ContainsKey(own.Id.RcValue()) || !seen.Add(own.Id.RcValue())) continue;
                        near.Add(own);
                    }
                // Among an element's new neighbours, the ones nearer the equipment are queued
                // first, so nearby branches are numbered before farther ones.
                foreach (var o in near.OrderBy(along)) queue.Enqueue(o);
                // Anything left over (branches off fittings) joins once a neighbour is done.
                if (queue.Count == 0)
                {
                    // When the queue runs dry while some members are still unvisited, the one
                    // nearest the equipment restarts the walk. For example, if A-B-C are connected
                    // and D stands apart, the order is A, B, C, D, and every member appears
                    // exactly once.
                    var lost = members.Where(m => !seen.Contains(m.Id.RcValue())).OrderBy(along).FirstOrDefault();
                    if (lost != null) { seen.Add(lost.Id.RcValue()); queue.Enqueue(lost); }
                }
            }
            return done;
        }

        private static XYZ Centre(Element e)
        {
            try
            {
                // A point location is used as is; a curve location gives its midpoint through the
                // normalized parameter 0.5.
                var p = (e.Location as LocationPoint)?.Point
                        ?? (e.Location as LocationCurve)?.Curve?.Evaluate(0.5, true);
                if (p != null) return p;
                // Elements with neither kind of location fall back to the centre of their model
                // bounding box; with no box at all the result is null.
                var bb = e.get_BoundingBox(null);
                return bb == null ? null : (bb.Min + bb.Max) * 0.5;
            }
            catch { return null; }
        }

        // ====================================================================
        //  Registration
        // ====================================================================

        public static void Register(HubActionCatalog c, Document doc)
        {
            // The document's length unit label, used only in descriptions and input labels so the
            // tables state which unit they expect.
            var unit = RevitCompat.LengthUnitLabel(doc);

            // ---------------------------------------------------------------
            // Rename systems
            // ---------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "mep.renamebysystem", Group = G, Icon = "⌬", Title = "Rename systems by pattern",
                Categories = All,
                Description = "Rename the systems the targets belong to from a pattern. Tokens: "
                    + "{SystemType} {Classification} {Abbr} {Level} {n} (counter per pattern result, use {n:00} for padding). Example: {Abbr} {Level} {n:00}.",
                Inputs = { new HubTextInput("pattern", "Pattern", "{SystemType} {Level} {n}", required: true),
                           new HubNumberInput("start", "Start at", 1, 0, 1e6) },
                Preview = ctx => { int none, same; var plan = SystemRenamePlan(ctx, out none, out same);
                    // An empty plan still reports how many systems already had the target name and
                    // how many targets had no system.
                    if (plan.Count == 0) return "No systems to rename" + Sk(same, "already named so") + Sk(none, "no system") + ".";
                    return "Renames " + N(plan.Count, "system") + Sk(same, "already named so") + Sk(none, "no system") + "\n"
                         + HubCompat.Lines(plan.Select(p => p.Old + " → " + p.New)); },
                Run = ctx => { int none, same; var plan = SystemRenamePlan(ctx, out none, out same);
                    // changedIds records only the systems whose scratch rename succeeded.
                    var failures = new List<string>(); var changedIds = new HashSet<long>();
                    // Two-step through a scratch name so swaps do not collide.
                    foreach (var p in plan)
                        try { p.S.Name = p.New + "_" + p.S.Id.RcValue(); changedIds.Add(p.S.Id.RcValue()); } catch (Exception ex) { failures.Add(p.Old + ": " + HubCompat.Friendly(ex)); }
                    // n counts only systems that end with their final name.
                    int n = 0;
                    // Only systems that took a scratch name get a second pass. If the final name
                    // is refused, the old name is put back so no system is left with a "_id" name.
                    foreach (var p in plan) if (changedIds.Contains(p.S.Id.RcValue()))
                        try { p.S.Name = p.New; n++; ctx.Log("system " + p.Old, "name → " + p.New); }
                        catch (Exception ex) { failures.Add(p.Old + ": " + HubCompat.Friendly(ex)); try { p.S.Name = p.Old; } catch { } }
                    // Failures from either pass are reported together.
                    return "Renamed " + N(n, "system") + Sk(same, "already named so") + Sk(none, "no system") + HubCompat.Failures(failures); }
            });

            // ---------------------------------------------------------------
            // Size by flow rule
            // ---------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "mep.sizebyflow", Group = G, Icon = "⟷", Title = "Size by flow table",
                Categories = PipesDucts,
                Description = "Set the size of ducts and pipes from their flow with a table of lines "
                    + "`min-max -> size` (flow in the chosen unit, size in " + unit + " as a diameter `200` or width×height `400x250`). Example: 0-100 -> 150; 100-300 -> 300x200.",
                Inputs = { new HubChoiceInput("unit", "Flow unit", HubChoice.Of("L/s", "m³/h", "CFM", "GPM"), 0),
                           new HubTextInput("table", "Flow table", "0-50 -> 100\n50-150 -> 150\n150-400 -> 250", required: true) },
                Preview = ctx => { int none, bad, same, ro; var plan = SizeByFlowPlan(ctx, out none, out bad, out same, out ro);
                    // The four skip counts match the four ways SizeByFlowPlan passes over a run.
                    if (plan.Count == 0) return "No sizes to change" + Sk(same, "already that size") + Sk(bad, "flow outside the table") + Sk(none, "no flow") + Sk(ro, "size not editable") + ".";
                    return "Resizes " + N(plan.Count, "run") + Sk(same, "already that size") + Sk(bad, "flow outside the table") + Sk(none, "no flow") + Sk(ro, "size not editable") + "\n"
                         + HubCompat.Lines(plan.Select(p => L(p.E) + " · " + p.ShownFlow + " · " + p.From + " → " + p.To)); },
                Run = ctx => { int none, bad, same, ro; var plan = SizeByFlowPlan(ctx, out none, out bad, out same, out ro);
                    // A run may need one write (diameter) or two (width and height).
                    int n = 0; var failures = new List<string>();
                    foreach (var p in plan)
                        try { bool all = true; foreach (var (par, v) in p.Sets) all &= par.Set(v); if (all) { n++; ctx.Log(L(p.E), "size: " + p.From + " → " + p.To); } else HubCompat.Fail(failures, p.E, "refused"); }
                        catch (Exception ex) { HubCompat.Fail(failures, p.E, ex); }
                    return "Resized " + N(n, "run") + Sk(same, "already that size") + Sk(bad, "flow outside the table") + Sk(none, "no flow") + Sk(ro, "size not editable") + HubCompat.Failures(failures); }
            });

            // ---------------------------------------------------------------
            // Slope rule
            // ---------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "mep.slopefix", Group = G, Icon = "∠", Title = "Slope by system rule",
                Categories = new[] { BuiltInCategory.OST_PipeCurves },
                Description = "Give pipes the slope their system asks for: table lines `system -> slope %` matched against "
                    + "system name, system type and classification (wildcards *). The higher end stays, the lower end moves down. "
                    + "Example: Sanitary* -> 2; Vent* -> 1.",
                Inputs = { new HubTextInput("table", "Slope table", "Sanitary* -> 2\nStorm* -> 1", required: true),
                           new HubNumberInput("tol", "Tolerance (%)", 0.05, 0, 100) },
                Preview = ctx => { int none, ok, vert, nocurve; var plan = SlopePlan(ctx, out none, out ok, out vert, out nocurve);
                    // Vertical pipes and pipes without a straight line location are counted
                    // separately, because neither can be sloped by moving an endpoint.
                    if (plan.Count == 0) return "No slopes to fix" + Sk(ok, "within tolerance") + Sk(none, "no rule for the system") + Sk(vert, "vertical") + Sk(nocurve, "no straight curve") + ".";
                    return "Slopes " + N(plan.Count, "pipe") + Sk(ok, "within tolerance") + Sk(none, "no rule for the system") + Sk(vert, "vertical") + Sk(nocurve, "no straight curve") + "\n"
                         + HubCompat.Lines(plan.Select(p => L(p.E) + " · " + p.Now.ToString("0.##") + "% → " + p.To.ToString("0.##") + "%" + " (" + p.SysName + ")")); },
                Run = ctx => { int none, ok, vert, nocurve; var plan = SlopePlan(ctx, out none, out ok, out vert, out nocurve);
                    int n = 0; var failures = new List<string>();
                    // The new line keeps the original start and end order. SlopePlan has already
                    // placed the fixed higher end and the lowered end.
                    foreach (var p in plan)
                        try { ((LocationCurve)p.E.Location).Curve = Line.CreateBound(p.NewStart, p.NewEnd); n++; ctx.Log(L(p.E), "slope: " + p.Now.ToString("0.##") + "% → " + p.To.ToString("0.##") + "%"); }
                        catch (Exception ex) { HubCompat.Fail(failures, p.E, ex); }
                    return "Sloped " + N(n, "pipe") + Sk(ok, "within tolerance") + Sk(none, "no rule for the system") + Sk(vert, "vertical") + Sk(nocurve, "no straight curve") + HubCompat.Failures(failures); }
            });

            // ---------------------------------------------------------------
            // Insulation by size
            // ---------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "mep.insulationbysize", Group = G, Icon = "◌", Title = "Insulation by size table",
                Categories = PipesDuctsAll,
                Description = "Insulate the targets by a table of lines `min-max -> type, thickness` (size = diameter or the larger side, "
                    + "all in " + unit + "; type = insulation type name, wildcards *). Existing insulation is replaced. Example: 0-50 -> Foam, 20; 50-200 -> Mineral wool, 40.",
                Inputs = { new HubTextInput("table", "Insulation table", "0-100 -> *, 25\n100-10000 -> *, 50", required: true),
                           new HubCheckInput("replace", "Replace existing insulation", true) },
                Preview = ctx => { int none, noType, has, nosize; var plan = InsulationPlan(ctx, out none, out noType, out has, out nosize);
                    // "already insulated" is only non-zero when the replace option is off.
                    if (plan.Count == 0) return "Nothing to insulate" + Sk(has, "already insulated") + Sk(none, "size outside the table") + Sk(noType, "no insulation type of that name") + Sk(nosize, "no size") + ".";
                    // "replaced" counts the entries that carry existing insulation ids, which Run
                    // deletes before inserting the new insulation.
                    return "Insulates " + N(plan.Count, "element") + " (" + plan.Count(p => p.RemovedIds.Count > 0) + " replaced)" + Sk(has, "already insulated") + Sk(none, "size outside the table") + Sk(noType, "no insulation type of that name") + Sk(nosize, "no size") + "\n"
                         + HubCompat.Lines(plan.Select(p => L(p.E) + " · " + ctx.Len(p.SizeNow) + " → " + p.Type.Name + " " + ctx.Len(p.Thickness))); },
                Run = ctx => { int none, noType, has, nosize; var plan = InsulationPlan(ctx, out none, out noType, out has, out nosize);
                    int n = 0; var failures = new List<string>();
                    foreach (var p in plan)
                        try
                        {
                            // Existing insulation is deleted first, and its ids come from the
                            // plan.
                            foreach (var id in p.RemovedIds) ctx.Doc.Delete(id);
                            // The class of the chosen type decides between pipe and duct
                            // insulation, matching the type list IsPipeSide picked in the plan.
                            // The thickness is already in internal units.
                            if (p.Type is PipeInsulationType) PipeInsulation.Create(ctx.Doc, p.E.Id, p.Type.Id, p.Thickness);
                            else DuctInsulation.Create(ctx.Doc, p.E.Id, p.Type.Id, p.Thickness);
                            n++; ctx.Log(L(p.E), "insulation " + p.Type.Name + " " + ctx.Len(p.Thickness));
                        }
                        catch (Exception ex) { HubCompat.Fail(failures, p.E, ex); }
                    return "Insulated " + N(n, "element") + Sk(has, "already insulated") + Sk(none, "size outside the table") + Sk(noType, "no insulation type of that name") + Sk(nosize, "no size") + HubCompat.Failures(failures); }
            });

            // ---------------------------------------------------------------
            // Mark by system in flow order
            // ---------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "mep.markbysystem", Group = G, Icon = "⌗", Title = "Mark by system in flow order",
                Categories = All,
                Description = "Number the targets per system, walking the network from the system's equipment outward, and write a pattern into a parameter. "
                    + "Tokens: {System} {Abbr} {SystemType} {n} plus the usual {Level} {Type} … Example: {Abbr}-{n:03}.",
                Inputs = { new HubParamInput("param", "Parameter", "Mark", required: true),
                           new HubTextInput("pattern", "Pattern", "{System}-{n}", required: true),
                           new HubNumberInput("start", "Start at", 1, 0, 1e6) },
                Preview = ctx => { int none, same, missing; var plan = MarkBySystemPlan(ctx, out none, out same, out missing);
                    // "no such text parameter" counts elements whose parameter is missing,
                    // read-only or not text.
                    if (plan.Count == 0) return "No marks to write" + Sk(same, "already right") + Sk(none, "no system") + Sk(missing, "no such text parameter") + ".";
                    // Systems are counted by distinct name, so two systems that share a name count
                    // once.
                    return "Writes " + N(plan.Count, "mark") + " in " + N(plan.Select(p => p.Sys).Distinct().Count(), "system") + Sk(same, "already right") + Sk(none, "no system") + Sk(missing, "no such text parameter") + "\n"
                         + HubCompat.Lines(plan.Select(p => L(p.E) + " · " + (p.Old.Length == 0 ? "(empty)" : p.Old) + " → " + p.New)); },
                Run = ctx => { string param = ctx.RequireText("param"); int none, same, missing; var plan = MarkBySystemPlan(ctx, out none, out same, out missing);
                    int n = 0; var failures = new List<string>();
                    foreach (var p in plan)
                        try { if (p.Par.Set(p.New)) { n++; ctx.Log(L(p.E), param + ": " + p.Old + " → " + p.New); } else HubCompat.Fail(failures, p.E, "refused"); }
                        catch (Exception ex) { HubCompat.Fail(failures, p.E, ex); }
                    return "Wrote " + N(n, "mark") + Sk(same, "already right") + Sk(none, "no system") + Sk(missing, "no such text parameter") + HubCompat.Failures(failures); }
            });

            // ---------------------------------------------------------------
            // Reference level fix
            // ---------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "mep.levelfix", Group = G, Icon = "≡", Title = "Fix reference level",
                Categories = Curves,
                Description = "Set each run's reference level to the level just below its lowest point (or the closest level) so offsets read sensibly. Position does not move.",
                Inputs = { new HubChoiceInput("mode", "Pick", HubChoice.Of("Highest level below the run", "Closest level"), 0) },
                Preview = ctx => { int same, ro, nocurve; var plan = LevelPlan(ctx, out same, out ro, out nocurve);
                    // An empty plan is reported as every level being right, together with the skip
                    // counts.
                    if (plan.Count == 0) return "All reference levels right" + Sk(same, "already right") + Sk(ro, "level not editable") + Sk(nocurve, "no curve") + ".";
                    return "Changes " + N(plan.Count, "reference level") + Sk(same, "already right") + Sk(ro, "level not editable") + Sk(nocurve, "no curve") + "\n"
                         + HubCompat.Lines(plan.Select(p => L(p.E) + " · " + p.From + " → " + p.To.Name)); },
                Run = ctx => { int same, ro, nocurve; var plan = LevelPlan(ctx, out same, out ro, out nocurve);
                    int n = 0; var failures = new List<string>();
                    foreach (var p in plan)
                        try { if (p.Ref.Set(p.To.Id)) { n++; ctx.Log(L(p.E), "reference level: " + p.From + " → " + p.To.Name); } else HubCompat.Fail(failures, p.E, "refused"); }
                        catch (Exception ex) { HubCompat.Fail(failures, p.E, ex); }
                    return "Changed " + N(n, "reference level") + Sk(same, "already right") + Sk(ro, "level not editable") + Sk(nocurve, "no curve") + HubCompat.Failures(failures); }
            });

            // ---------------------------------------------------------------
            // Open ends
            // ---------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "mep.disconnected", Group = G, Icon = "⊘", Title = "Open ends report", ReadOnly = true,
                Categories = All,
                Description = "Find targets with unconnected end connectors, count them per category and system, and check the rows in the grid. Connect open ends closes the ones that lie close together.",
                Inputs = { new HubCheckInput("ends", "Only end connectors (ignore curve taps)", true) },
                Run = ctx => { bool endsOnly = ctx.Flag("ends");
                    // Report only: collects the elements that have open connectors and counts them
                    // per category.
                    var open = new List<Element>(); var perCat = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    int opens = 0, noConn = 0;
                    foreach (var e in ctx.Targets)
                    {
                        var cs = ConnectorsOf(e);
                        // Elements without connectors are counted but not checked, since they
                        // cannot have open ends.
                        if (cs.Count == 0) { noConn++; continue; }
                        // A connector is open when it is not connected and has a defined domain.
                        // With "ends" on, only End connectors count, so curve-type connectors are
                        // ignored.
                        int open1 = cs.Count(k => Safe(()=> !k.IsConnected && k.Domain != Domain.DomainUndefined && (!endsOnly || k.ConnectorType == ConnectorType.End)));
                        if (open1 == 0) continue;
                        open.Add(e); opens += open1;
                        var cat = e.Category?.Name ?? "?";
                        // Category counts use case-insensitive keys; elements without a category
                        // go under "?".
                        perCat[cat] = perCat.TryGetValue(cat, out var v) ? v + 1 : 1;
                    }
                    // When nothing is open, no rows are checked and the total target count is
                    // reported.
                    if (open.Count == 0) return "No open ends in " + N(ctx.Targets.Count, "element") + Sk(noConn, "no connectors");
                    // Only elements with at least one open connector are checked in the grid.
                    ctx.CheckRows(open.Select(e => e.Id));
                    // Categories are listed by count, highest first, followed by up to six
                    // elements with their system names.
                    return N(open.Count, "element") + " with " + N(opens, "open end") + ", checked in the grid" + Sk(noConn, "no connectors")
                        + "\n" + HubCompat.Lines(perCat.OrderByDescending(k => k.Value).Select(k => k.Key + ": " + k.Value))
                        + "\n" + HubCompat.Lines(open.Take(6).Select(e => L(e) + " · " + SysName(e)), 6, "→ "); }
            });

            // ---------------------------------------------------------------
            // System report
            // ---------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "mep.systemcheck", Group = G, Icon = "✓", Title = "Check systems", ReadOnly = true,
                Categories = All,
                Description = "Find targets with no system, an unnamed system, or connectors that belong to systems of different classifications, and check the rows in the grid.",
                Run = ctx => { var bad = new List<Element>(); var lines = new List<string>();
                    // Each problem element lands in exactly one bucket.
                    int none = 0, unnamed = 0, mixed = 0;
                    foreach (var e in ctx.Targets)
                    {
                        var ss = SystemsOf(e);
                        string problem = null;
                        // The checks run in order: no system, then mixed classifications (compared
                        // case-insensitively through Classification), then an unnamed system. An
                        // element that is both mixed and unnamed is counted as mixed.
                        if (ss.Count == 0) { none++; problem = "no system"; }
                        else if (ss.Select(Classification).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1) { mixed++; problem = "mixed: " + string.Join(" / ", ss.Select(s => s.Name).Distinct()); }
                        else if (ss.Any(s => string.IsNullOrWhiteSpace(s.Name))) { unnamed++; problem = "unnamed system"; }
                        if (problem == null) continue;
                        // Every problem element is checked in the grid, but only the first eight
                        // are listed in the text.
                        bad.Add(e); if (lines.Count < 8) lines.Add(L(e) + " · " + problem);
                    }
                    // A clean report says every target belongs to one named system.
                    if (bad.Count == 0) return "All " + N(ctx.Targets.Count, "element") + " belong to one named system";
                    ctx.CheckRows(bad.Select(e => e.Id));
                    return N(bad.Count, "element") + " with system problems, checked in the grid - "
                        + none + " without system, " + mixed + " mixed classifications, " + unnamed + " unnamed\n" + HubCompat.Lines(lines, 8, "→ "); }
            });

            // ---------------------------------------------------------------
            // Length by system / size
            // ---------------------------------------------------------------
            c.Add(new HubAction
            {
                Key = "mep.lengthbysystem", Group = G, Icon = "⟷", Title = "Length per system and size",
                ReadOnly = true, Categories = Curves,
                Description = "Total run length grouped by system and by size (for take-offs), longest first.",
                Inputs = { new HubChoiceInput("by", "Group by", HubChoice.Of("System and size", "System", "Size", "System type"), 0) },
                Run = ctx => { string by = ctx.ChoiceText("by");
                    // Group keys compare case-insensitively, and each group keeps its total length
                    // and run count.
                    var groups = new Dictionary<string, (double Len, int N)>(StringComparer.OrdinalIgnoreCase);
                    int none = 0; double total = 0;
                    foreach (var e in ctx.Targets)
                    {
                        // Length comes from the curve length parameter in internal feet; targets
                        // without it are counted and skipped.
                        var p = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                        if (p == null || !p.HasValue) { none++; continue; }
                        // "System and size" is the default branch, joining the system name and the
                        // size text with " · ".
                        string key = by == "System" ? SysName(e)
                                   : by == "Size" ? SizeText(e)
                                   : by == "System type" ? SysTypeName(e)
                                   : SysName(e) + " · " + SizeText(e);
                        // A key made only of spaces and middle dots becomes "(none)". For example,
                        // an empty name with an empty size gives " · ", which trims to nothing.
                        if (key.Trim(' ', '·').Length == 0) key = "(none)";
                        var v = p.AsDouble(); total += v;
                        // Adds this run to its group, or starts the group at one run.
                        groups[key] = groups.TryGetValue(key, out var g) ? (g.Len + v, g.N + 1) : (v, 1);
                    }
                    // The action throws when no target had a length, instead of reporting an empty
                    // total.
                    if (groups.Count == 0) throw new HubActionException("None of the targets has a length");
                    // The run count excludes targets without a length, and at most twelve groups
                    // are listed, longest first.
                    return "Total " + ctx.Len(total) + " over " + N(ctx.Targets.Count - none, "run") + " in " + N(groups.Count, "group") + Sk(none, "no length") + "\n"
                         + HubCompat.Lines(groups.OrderByDescending(k => k.Value.Len).Select(k => k.Key + ": " + ctx.Len(k.Value.Len) + " (" + k.Value.N + ")"), 12, "→ "); }
            });

            // ======================================================
            // Tray and conduit size by rule
            // ======================================================
            c.Add(new HubAction
            {
                Key = "tray.sizerule", Group = G, Icon = "⟷", Title = "Tray and conduit size by rule",
                Categories = TrayConduit,
                Description = "Size cable trays and conduits from a table of lines `key -> size` where key matches the type name, "
                    + "family, service type or comments (wildcards *) and size is a diameter `25` or width×height `300x100` in " + unit + ". "
                    + "Example: *Power* -> 300x100; *Data* -> 150x50; *EMT* -> 25.",
                Inputs = { new HubTextInput("table", "Size table", "*Power* -> 300x100\n*Data* -> 150x50", required: true) },
                Preview = ctx => { int none, same, ro; var plan = TrayPlan(ctx, out none, out same, out ro);
                    // "no matching rule" also counts rules whose size text could not be applied to
                    // the element.
                    if (plan.Count == 0) return "No sizes to change" + Sk(same, "already that size") + Sk(none, "no matching rule") + Sk(ro, "size not editable") + ".";
                    return "Resizes " + N(plan.Count, "run") + Sk(same, "already that size") + Sk(none, "no matching rule") + Sk(ro, "size not editable") + "\n"
                         + HubCompat.Lines(plan.Select(p => L(p.E) + " · " + p.From + " → " + p.To)); },
                Run = ctx => { int none, same, ro; var plan = TrayPlan(ctx, out none, out same, out ro);
                    int n = 0; var failures = new List<string>();
                    foreach (var p in plan)
                        try { bool all = true; foreach (var (par, v) in p.Sets) all &= par.Set(v); if (all) { n++; ctx.Log(L(p.E), "size: " + p.From + " → " + p.To); } else HubCompat.Fail(failures, p.E, "refused"); }
                        catch (Exception ex) { HubCompat.Fail(failures, p.E, ex); }
                    return "Resized " + N(n, "run") + Sk(same, "already that size") + Sk(none, "no matching rule") + Sk(ro, "size not editable") + HubCompat.Failures(failures); }
            });

            // ======================================================
            // Size mismatch at fittings
            // ======================================================
            c.Add(new HubAction
            {
                Key = "mep.fittingsbysize", Group = G, Icon = "✓", Title = "Check fitting sizes",
                ReadOnly = true, Categories = Fittings,
                Description = "Find fittings and accessories whose connector size differs from the run connected to it (beyond a tolerance) and check the rows in the grid.",
                Inputs = { new HubNumberInput("tol", "Tolerance (" + unit + ")", Math.Max(0.01, Math.Round(RevitCompat.LengthToDisplay(doc, 0.003), 2)), 0, 1e9) },
                Run = ctx => { double tol = Math.Max(1e-6, ctx.Length("tol"));
                    // none counts fittings without connectors, and noRun counts fittings not
                    // linked to any run.
                    var bad = new List<Element>(); var lines = new List<string>(); int none = 0, noRun = 0;
                    foreach (var e in ctx.Targets)
                    {
                        var cs = ConnectorsOf(e);
                        if (cs.Count == 0) { none++; continue; }
                        // worst holds the first mismatch found; linked records whether any run
                        // touched the fitting at all.
                        string worst = null; bool linked = false;
                        foreach (var k in cs)
                        {
                            foreach (var r in Refs(k))
                            {
                                var own = r.Owner;
                                // Only links to other elements that are runs count; links to other
                                // fittings, to equipment or back to the fitting itself are
                                // skipped.
                                if (own == null || own.Id == e.Id || !(own is MEPCurve)) continue;
                                linked = true;
                                double a = ConnSize(k), b = ConnSize(r);
                                // The fitting counts as linked even when a size is unknown (zero)
                                // or within tolerance; only differences larger than the tolerance
                                // are reported.
                                if (a <= 0 || b <= 0 || Math.Abs(a - b) <= tol) continue;
                                // The first mismatch ends the search, so each fitting reports a
                                // single line.
                                worst = ctx.Len(a) + " vs " + ctx.Len(b) + " on " + L(own); break;
                            }
                            // Leaves the outer loop once a mismatch is found.
                            if (worst != null) break;
                        }
                        // A fitting joined only to non-run elements is counted as not connected
                        // rather than as matching.
                        if (!linked) { noRun++; continue; }
                        if (worst == null) continue;
                        bad.Add(e); if (lines.Count < 8) lines.Add(L(e) + " · " + worst);
                    }
                    // The "match their runs" count leaves out fittings that were skipped.
                    if (bad.Count == 0) return "All " + N(ctx.Targets.Count - noRun - none, "fitting") + " match their runs" + Sk(noRun, "not connected to a run") + Sk(none, "no connectors");
                    ctx.CheckRows(bad.Select(e => e.Id));
                    // Lists at most eight mismatches, while every mismatched fitting is checked in
                    // the grid.
                    return N(bad.Count, "fitting") + " with a size mismatch, checked in the grid" + Sk(noRun, "not connected to a run") + Sk(none, "no connectors") + "\n" + HubCompat.Lines(lines, 8, "→ "); }
            });

            // ======================================================
            // Write system info into parameter
            // ======================================================
            c.Add(new HubAction
            {
                Key = "mep.servicetype", Group = G, Icon = "✎", Title = "Write system info to parameter",
                Categories = All,
                Description = "Copy the system classification, system type, system name or abbreviation of each target into a text parameter so schedules and filters can use it.",
                Inputs = { new HubChoiceInput("what", "Write", HubChoice.Of("Classification", "System type", "System name", "Abbreviation", "System type · System name"), 0),
                           new HubParamInput("param", "Parameter", "Comments", required: true) },
                Preview = ctx => { int same, missing, empty; var plan = ServicePlan(ctx, out same, out missing, out empty);
                    // "no system info" counts targets for which the chosen value came out empty.
                    if (plan.Count == 0) return "Nothing to write" + Sk(same, "already right") + Sk(empty, "no system info") + Sk(missing, "no such text parameter") + ".";
                    return "Writes " + N(plan.Count, "value") + Sk(same, "already right") + Sk(empty, "no system info") + Sk(missing, "no such text parameter") + "\n"
                         + HubCompat.Lines(plan.Select(p => L(p.E) + " · " + (p.Old.Length == 0 ? "(empty)" : p.Old) + " → " + p.New)); },
                Run = ctx => { string param = ctx.RequireText("param"); int same, missing, empty; var plan = ServicePlan(ctx, out same, out missing, out empty);
                    int n = 0; var failures = new List<string>();
                    foreach (var p in plan)
                        try { if (p.Par.Set(p.New)) { n++; ctx.Log(L(p.E), param + ": " + p.Old + " → " + p.New); } else HubCompat.Fail(failures, p.E, "refused"); }
                        catch (Exception ex) { HubCompat.Fail(failures, p.E, ex); }
                    return "Wrote " + N(n, "value") + Sk(same, "already right") + Sk(empty, "no system info") + Sk(missing, "no such text parameter") + HubCompat.Failures(failures); }
            });
        }

        // ---------------- plan helpers ----------------

        private static List<(MEPSystem S, string Old, string New)> SystemRenamePlan(HubRunContext ctx, out int none, out int same)
        {
            // Inputs are read here, so Preview and Run build the same plan from the same values.
            string pattern = ctx.RequireText("pattern"); int start = ctx.Int("start");
            none = 0; same = 0;
            // Each system appears once and remembers the first target seen with it; that element
            // supplies the non-system tokens such as {Level}.
            var systems = new Dictionary<long, (MEPSystem S, Element First)>();
            foreach (var e in ctx.Targets)
            {
                var ss = SystemsOf(e);
                // A target with no system counts as "none". A fitting spanning two systems
                // contributes both.
                if (ss.Count == 0) { none++; continue; }
                foreach (var s in ss) if (!systems.ContainsKey(s.Id.RcValue())) systems[s.Id.RcValue()] = (s, e);
            }
            var counters = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var plan = new List<(MEPSystem S, string Old, string New)>();
            // Systems are processed by current name, case-insensitively, so counter numbers follow
            // alphabetical order.
            foreach (var kv in systems.Values.OrderBy(v => v.S.Name, StringComparer.OrdinalIgnoreCase))
            {
                // System tokens are filled first: the type name, the classification, the
                // abbreviation, and {System} for the current name.
                string text = Regex.Replace(pattern, @"\{(SystemType|Classification|Abbr|System)\}", m => m.Groups[1].Value.ToLowerInvariant() switch
                {
                    "systemtype" => TypeNameOf(ctx.Doc, kv.S),
                    "classification" => Classification(kv.S),
                    "abbr" => Abbreviation(ctx.Doc, kv.S),
                    _ => kv.S.Name
                }, RegexOptions.IgnoreCase);
                // Tokens that do not involve the counter first, so counter-per-level works.
                text = DataActions.Expand(ctx.Doc, kv.First, Regex.Replace(text, @"\{n(?::([^}]*))?\}", "«$1»", RegexOptions.IgnoreCase));
                // The counter key is the name with its counter markers removed, so names that
                // differ only by number share one sequence.
                var shape = Regex.Replace(text, @"«[^»]*»", "");
                // For example, with the pattern "{Abbr} {Level} {n:00}" and a start of 1, two
                // systems on one level get "... 01" and "... 02", while a system on another level
                // starts again at "01".
                int at = counters.TryGetValue(shape, out var cur) ? cur + 1 : start;
                counters[shape] = at;
                // A format in the marker is passed to int.ToString, so "00" turns 1 into "01"; an
                // empty format prints the plain number.
                var final = Regex.Replace(text, @"«([^»]*)»", m => m.Groups[1].Value.Length > 0 ? at.ToString(m.Groups[1].Value) : at.ToString()).Trim();
                // A name that comes out empty is skipped without being counted.
                if (final.Length == 0) continue;
                // The counter has already advanced, so a system that keeps its name still holds
                // its number and later systems are not shifted. The comparison is ordinal, so a
                // change of case alone is a rename.
                if (string.Equals(final, kv.S.Name, StringComparison.Ordinal)) { same++; continue; }
                plan.Add((kv.S, kv.S.Name, final));
            }
            return plan;
        }

        private static List<(Element E, Parameter Par, string Sys, string Old, string New)> MarkBySystemPlan(HubRunContext ctx, out int none, out int same, out int missing)
        {
            string paramName = ctx.RequireText("param"), pattern = ctx.RequireText("pattern"); int start = ctx.Int("start");
            none = 0; same = 0; missing = 0;
            // Targets are grouped under their first system only, so a fitting between two systems
            // is numbered in just one of them.
            var bySys = new Dictionary<long, (MEPSystem S, List<Element> Es)>();
            foreach (var e in ctx.Targets)
            {
                var s = SystemsOf(e).FirstOrDefault();
                if (s == null) { none++; continue; }
                if (!bySys.TryGetValue(s.Id.RcValue(), out var v)) bySys[s.Id.RcValue()] = v = (s, new List<Element>());
                v.Es.Add(e);
            }
            var plan = new List<(Element E, Parameter Par, string Sys, string Old, string New)>();
            // Systems are processed in name order, and each system's numbering restarts at the
            // start value.
            foreach (var kv in bySys.Values.OrderBy(v => v.S.Name, StringComparer.OrdinalIgnoreCase))
            {
                int at = start;
                foreach (var e in FlowOrder(ctx.Doc, kv.S, kv.Es))
                {
                    var par = e.LookupParameter(paramName);
                    // Elements without a writable text parameter are counted as missing and do not
                    // use up a number, because the counter advances only further down.
                    if (par == null || par.IsReadOnly || par.StorageType != StorageType.String) { missing++; continue; }
                    // {SystemType} still matches, since the regex backtracks from "System" when no
                    // brace follows.
                    string text = Regex.Replace(pattern, @"\{(System|Abbr|SystemType)\}", m => m.Groups[1].Value.ToLowerInvariant() == "abbr" ? Abbreviation(ctx.Doc, kv.S)
                        : m.Groups[1].Value.ToLowerInvariant() == "systemtype" ? TypeNameOf(ctx.Doc, kv.S) : kv.S.Name, RegexOptions.IgnoreCase);
                    // For example, {n:000} with n = 7 gives "007". The number is used even when
                    // the final text already matches, so numbering stays the same from run to run.
                    int n = at++; text = Regex.Replace(text, @"\{n(:([^}]*))?\}", m => m.Groups[2].Success ? n.ToString(m.Groups[2].Value) : n.ToString(), RegexOptions.IgnoreCase);
                    // Remaining tokens such as {Level} and {Type} are expanded against this
                    // element.
                    var final = DataActions.Expand(ctx.Doc, e, text);
                    var cur = par.AsString() ?? "";
                    // Exact ordinal comparison; a null current value counts as empty.
                    if (cur == final) { same++; continue; }
                    plan.Add((e, par, kv.S.Name, cur, final));
                }
            }
            return plan;
        }

        private static List<(Element E, Parameter Ref, string From, Level To)> LevelPlan(HubRunContext ctx, out int same, out int ro, out int noCurve)
        {
            // The mode is chosen by the start of the choice text: "Highest…" means the level
            // below, anything else means the closest level.
            bool below = ctx.ChoiceText("mode").StartsWith("Highest");
            same = 0; ro = 0; noCurve = 0;
            // Levels are sorted by elevation ascending, so the last level at or below the run is
            // the highest one beneath it.
            var levels = new FilteredElementCollector(ctx.Doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (levels.Count == 0) throw new HubActionException("The model has no levels");
            var plan = new List<(Element E, Parameter Ref, string From, Level To)>();
            foreach (var e in ctx.Targets)
            {
                var curve = (e.Location as LocationCurve)?.Curve;
                // Runs without a curve, or with an unbound curve, are counted and skipped.
                if (curve == null || !curve.IsBound) { noCurve++; continue; }
                // The lower endpoint decides, so a sloped run is placed by its lowest point.
                double z = Math.Min(curve.GetEndPoint(0).Z, curve.GetEndPoint(1).Z);
                // For example, with levels at 0, 12 and 24 and a lowest point at 15, "below" picks
                // 12 and "closest" picks 12; at 20, "closest" picks 24. A run below every level
                // takes the lowest level.
                Level target = below
                    ? (levels.Where(l => l.ProjectElevation <= z + 1e-6).LastOrDefault() ?? levels[0])
                    : levels.OrderBy(l => Math.Abs(l.ProjectElevation - z)).First();
                var par = e.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
                // A missing or read-only reference level parameter is counted as "not editable".
                if (par == null || par.IsReadOnly) { ro++; continue; }
                if (par.AsElementId() == target.Id) { same++; continue; }
                // The current level name is kept for the preview, with "(none)" when the id
                // resolves to no element.
                plan.Add((e, par, ctx.Doc.GetElement(par.AsElementId())?.Name ?? "(none)", target));
            }
            return plan;
        }

        private static List<(Element E, string ShownFlow, string From, string To, List<(Parameter, double)> Sets)> SizeByFlowPlan(HubRunContext ctx, out int noFlow, out int noRule, out int same, out int ro)
        {
            // Only range lines can match here; wildcard lines are parsed but never selected by
            // InRange.
            var rules = ParseTable(ctx.RequireText("table"));
            if (rules.Count == 0) throw new HubActionException("The table has no `min-max -> size` lines");
            string unit = ctx.ChoiceText("unit"); double factor = FlowFactor(unit);
            noFlow = 0; noRule = 0; same = 0; ro = 0;
            var plan = new List<(Element, string, string, string, List<(Parameter, double)>)>();
            foreach (var e in ctx.Targets)
            {
                // Flow in internal feet³/s, from whichever flow parameter the host has.
                double flow = -1;
                // Duct flow is tried before pipe flow. The absolute value is used, so flow
                // direction does not matter, and a zero flow is still a flow.
                foreach (var bip in new[] { BuiltInParameter.RBS_DUCT_FLOW_PARAM, BuiltInParameter.RBS_PIPE_FLOW_PARAM })
                    try { var p = e.get_Parameter(bip); if (p != null && p.HasValue) { flow = Math.Abs(p.AsDouble()); break; } } catch { }
                // The -1 sentinel means neither flow parameter had a value.
                if (flow < 0) { noFlow++; continue; }
                // For example, 0.5 ft³/s in L/s is about 14.2, which falls in the default "0-50 ->
                // 100" line.
                double shown = flow * factor;
                // The first range containing the flow wins, in table order.
                var rule = rules.FirstOrDefault(r => r.InRange(shown));
                if (rule == null) { noRule++; continue; }
                var sets = SizeSets(ctx, e, rule.Value, out var from, out var to, out var readOnly);
                // A null result means the run cannot be sized: read-only when readOnly is set,
                // otherwise the rule value did not apply. An empty list means the run is already
                // at that size.
                if (sets == null) { if (readOnly) ro++; else noRule++; continue; }
                if (sets.Count == 0) { same++; continue; }
                // The flow is shown to one decimal with its unit, next to the old and new sizes.
                plan.Add((e, shown.ToString("0.#") + " " + unit, from, to, sets));
            }
            return plan;
        }

        private static List<(Element E, string SysName, double Now, double To, XYZ NewStart, XYZ NewEnd)> SlopePlan(HubRunContext ctx, out int noRule, out int ok, out int vertical, out int noCurve)
        {
            var rules = ParseTable(ctx.RequireText("table"));
            if (rules.Count == 0) throw new HubActionException("The table has no `system -> slope %` lines");
            double tol = ctx.Number("tol");
            noRule = 0; ok = 0; vertical = 0; noCurve = 0;
            var plan = new List<(Element, string, double, double, XYZ, XYZ)>();
            foreach (var e in ctx.Targets)
            {
                // Only straight pipes can be sloped; arcs, splines and non-curve locations count
                // as "no curve".
                var l = (e.Location as LocationCurve)?.Curve as Line;
                if (l == null) { noCurve++; continue; }
                // Rules are matched against the system name, the system type name and the
                // classification, in that order.
                var keys = new[] { SysName(e), SysTypeName(e), ClassificationText(e) };
                // The first table line that matches any of the three keys wins, so a more specific
                // line has to come before a broad one.
                var rule = rules.FirstOrDefault(r => keys.Any(k => r.Matches(k)));
                // The value may carry a trailing '%' ("2%" or "2"). A missing match or an
                // unparseable value counts as "no rule".
                if (rule == null || !double.TryParse(rule.Value.TrimEnd('%').Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var want)) { noRule++; continue; }
                var a = l.GetEndPoint(0); var b = l.GetEndPoint(1);
                // The horizontal run length; the slope is measured against the plan distance, not
                // the 3D length.
                double run = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                if (run < 1e-6) { vertical++; continue; }
                // The slope is rise over run in percent: a rise of 0.2 over a run of 10 gives 2.
                double now = Math.Abs(b.Z - a.Z) / run * 100;
                // The tolerance is in percentage points, so 1.97% passes a 2% rule at a tolerance
                // of 0.05.
                if (Math.Abs(now - want) <= tol) { ok++; continue; }
                // The higher end stays fixed; for a level pipe, the start counts as the higher end
                // and the end is lowered.
                bool aTop = a.Z >= b.Z;
                var high = aTop ? a : b; var low = aTop ? b : a;
                // The lower end keeps its X and Y and drops from the high Z by run × slope. For
                // example, a high Z of 10, a run of 10 and a slope of 2% give a Z of 9.8.
                var target = new XYZ(low.X, low.Y, high.Z - run * want / 100);
                // The fixed and moved points are put back in the line's original start and end
                // order.
                plan.Add((e, SysName(e), now, want, aTop ? high : target, aTop ? target : high));
            }
            return plan;
        }

        /// <summary>sizes turned into insulation-type + thickness. The type is found by name
        /// match across the two insulation types of the host (pipe vs duct), thickness in feet.</summary>
        private static List<(Element E, double SizeNow, ElementType Type, double Thickness, ICollection<ElementId> RemovedIds)>
            InsulationPlan(HubRunContext ctx, out int noRule, out int noType, out int has, out int noSize)
        {
            // Only range lines are used; the range is in display units of size.
            var rules = ParseTable(ctx.RequireText("table"));
            if (rules.Count == 0) throw new HubActionException("The table has no `min-max -> type, thickness` lines");
            // With replace off, already-insulated elements are left alone and counted.
            bool replace = ctx.Flag("replace");
            noRule = 0; noType = 0; has = 0; noSize = 0;
            // Both type lists are sorted by name, so a wildcard such as "*" picks the
            // alphabetically first insulation type.
            var pipeTypes = new FilteredElementCollector(ctx.Doc).OfClass(typeof(PipeInsulationType)).Cast<ElementType>().OrderBy(t => t.Name).ToList();
            var ductTypes = new FilteredElementCollector(ctx.Doc).OfClass(typeof(DuctInsulationType)).Cast<ElementType>().OrderBy(t => t.Name).ToList();
            var plan = new List<(Element, double, ElementType, double, ICollection<ElementId>)>();
            foreach (var e in ctx.Targets)
            {
                // Size is the diameter or larger side in internal feet; elements without one are
                // counted and skipped.
                double size = SizeOf(e);
                if (size <= 0) { noSize++; continue; }
                // The size is converted to display units before matching. For example, a 150 mm
                // pipe with the default table falls in "100-10000 -> *, 50".
                var rule = rules.FirstOrDefault(r => r.InRange(RevitCompat.LengthToDisplay(ctx.Doc, size)));
                if (rule == null) { noRule++; continue; }
                // The rule value splits on commas into the type name and the thickness, e.g.
                // "Foam, 20".
                var parts = rule.Value.Split(',');
                if (parts.Length < 2) { noRule++; continue; }
                string tname = parts[0].Trim();
                // The thickness must be a positive number in display units; anything else counts
                // as "no rule".
                if (!double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double th) || th <= 0) { noRule++; continue; }
                var bank = IsPipeSide(e) ? pipeTypes : ductTypes;
                // The type pattern is matched only against the insulation types for this element's
                // side, pipe or duct.
                var type = bank.FirstOrDefault(t => Wild(tname, t.Name));
                if (type == null) { noType++; continue; }
                ICollection<ElementId> existing;
                // If the insulation lookup throws, the element is treated as uninsulated.
                try { existing = InsulationLiningBase.GetInsulationIds(ctx.Doc, e.Id); } catch { existing = new List<ElementId>(); }
                if (existing.Count > 0 && !replace) { has++; continue; }
                // The thickness is converted to internal units, and any existing insulation ids
                // travel with the entry so Run can delete them.
                plan.Add((e, size, type, RevitCompat.LengthToInternal(ctx.Doc, th), existing));
            }
            return plan;
        }

        private static List<(Element E, string From, string To, List<(Parameter, double)> Sets)> TrayPlan(HubRunContext ctx, out int noRule, out int same, out int ro)
        {
            var rules = ParseTable(ctx.RequireText("table"));
            // Only wildcard keys are useful here; a range key is matched as literal text.
            if (rules.Count == 0) throw new HubActionException("The table has no `key -> size` lines");
            noRule = 0; same = 0; ro = 0;
            var plan = new List<(Element, string, string, List<(Parameter, double)>)>();
            foreach (var e in ctx.Targets)
            {
                ElementType type = null;
                // A type that cannot be read leaves the type and family keys empty.
                try { type = ctx.Doc.GetElement(e.GetTypeId()) as ElementType; } catch { }
                // Keys, in order: the type name, the family name, the instance comments, and a
                // parameter named "Service Type".
                var keys = new List<string> { type?.Name ?? "", type?.FamilyName ?? "",
                    SelectionActions.ParamText(e.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)),
                    SelectionActions.ParamText(e.LookupParameter("Service Type")) };
                // Empty keys are skipped, so an element with no comments is matched only on its
                // other keys. The first table line matching any key wins.
                var rule = rules.FirstOrDefault(r => keys.Any(k => k.Length > 0 && r.Matches(k)));
                if (rule == null) { noRule++; continue; }
                var sets = SizeSets(ctx, e, rule.Value, out var from, out var to, out var readOnly);
                // As with size-by-flow, null from SizeSets means read-only when readOnly is set
                // and an unusable size otherwise.
                if (sets == null) { if (readOnly) ro++; else noRule++; continue; }
                if (sets.Count == 0) { same++; continue; }
                plan.Add((e, from, to, sets));
            }
            return plan;
        }

        private static List<(Element E, Parameter Par, string Old, string New)> ServicePlan(HubRunContext ctx, out int same, out int missing, out int empty)
        {
            string param = ctx.RequireText("param"); string what = ctx.ChoiceText("what");
            same = 0; missing = 0; empty = 0;
            var plan = new List<(Element, Parameter, string, string)>();
            foreach (var e in ctx.Targets)
            {
                // The parameter is looked up by name and must be writable text; anything else
                // counts as missing.
                var par = e.LookupParameter(param);
                if (par == null || par.IsReadOnly || par.StorageType != StorageType.String) { missing++; continue; }
                // Each choice reads one system value; the last, default branch joins the type and
                // the name.
                string value = what switch
                {
                    "Classification" => ClassificationText(e),
                    "System type" => SysTypeName(e),
                    "System name" => SysName(e),
                    "Abbreviation" => SystemsOf(e).FirstOrDefault() is MEPSystem s ? Abbreviation(ctx.Doc, s) : "",
                    _ => (SysTypeName(e) + " · " + SysName(e)).Trim(' ', '·')
                };
                // An empty value is counted rather than written, so existing text is never
                // cleared.
                if (value.Length == 0) { empty++; continue; }
                var cur = par.AsString() ?? "";
                // Exact ordinal comparison; a null current value counts as empty.
                if (cur == value) { same++; continue; }
                plan.Add((e, par, cur, value));
            }
            return plan;
        }
    }
}
