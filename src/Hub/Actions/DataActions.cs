/*
 * Registers ten data-editing actions on a HubActionCatalog, each a HubAction whose Run lambda
 * reads its inputs by key, walks ctx.Targets, changes one or more parameters per element and
 * returns a one-line summary. Every action follows the same loop: look the parameter up, capture
 * its display text with SelectionActions.ParamText, write, then log a "before → after" line
 * through ctx.Log only when the text really changed. Writes go through TrySetParameter, which
 * converts editor text to the parameter's storage type, or CopyValue, which copies typed values
 * and falls back to text. Failures never stop the loop; Count tallies them by reason and Reasons
 * appends the tallies to the summary. Expand, a separate pattern filler for other callers,
 * resolves {tokens} against an element, its type and its room.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions
{
    // Edit actions on the parameters of the selected elements.
    internal static class DataActions
    {
        /// <summary>
        /// Adds the actions in a fixed order; each Run closure reads inputs by the same keys
        /// declared in its Inputs list, so renaming a key on one side without the other breaks the
        /// lookup.
        /// </summary>
        public static void Register(HubActionCatalog c, Document doc)
        {
            c.Add(new HubAction
            {
                Key = "data.replace",
                Group = "Data",
                Icon = "◎",
                Title = "Find and replace",
                Description = "Replace text in a string parameter. Leave the parameter empty to search every column shown in the grid.",
                Inputs = { new HubParamInput("param", "Parameter", null, false) { Tooltip = "Empty = all visible columns" },
                    new HubTextInput("find", "Find", null, true), new HubTextInput("replace", "Replace with", null, false),
                    new HubCheckInput("case", "Match case", false) },
                Run = ctx =>
                {
                    var find = ctx.RequireText("find");
                    var replacement = ctx.Text("replace");
                    var cs = ctx.Flag("case");
                    // An empty parameter input means every distinct non-empty column visible in
                    // the grid; ParamNames throws if there are none, so the action fails before
                    // any write.
                    var names = ParamNames(ctx, ctx.Text("param"));
                    // changed counts individual values written, touched counts elements with at
                    // least one change, and notText counts lookups that hit a non-string
                    // parameter.
                    int changed = 0, skipped = 0, notText = 0; var touched = 0;
                    foreach (var e in ctx.Targets)
                    {
                        var notes = new List<string>();
                        foreach (var name in names)
                        {
                            var p = e.LookupParameter(name);
                            if (p == null) continue;
                            // Counted once per element and parameter name; reported only when a
                            // single parameter was named, because with all grid columns numeric
                            // columns are expected and would only add noise.
                            if (p.StorageType != StorageType.String) { notText++; continue; }
                            var s = p.AsString();
                            if (string.IsNullOrEmpty(s)) continue;
                            // Case-sensitive mode uses an ordinal string.Replace. Otherwise the
                            // find text is regex-escaped so characters like "." or "(" match
                            // literally, and "$" in the replacement is doubled so "$1" is written
                            // as text instead of being read as a group reference.
                            var n = cs
                                ? s.Replace(find, replacement)
                                : Regex.Replace(s, Regex.Escape(find), replacement.Replace("$", "$$"), RegexOptions.IgnoreCase);
                            // Values that contain no match are passed over silently, so a
                            // read-only parameter is only reported as skipped when it actually
                            // needed a change.
                            if (n == s) continue;
                            if (p.IsReadOnly) { skipped++; continue; }
                            // Set catches exceptions and returns false, so a refused value lands
                            // in the same skipped count as a read-only one.
                            if (!Set(p, n)) { skipped++; continue; }
                            changed++;
                            notes.Add(name + ": " + s + " → " + n);
                        }
                        // One log line per element, joining every changed parameter, e.g. "Mark:
                        // A1 → B1; Comments: A → B".
                        if (notes.Count > 0) { touched++; ctx.Log(Label(e), string.Join("; ", notes)); }
                    }
                    var r = "Replaced in " + HubRunContext.N(changed, "value") + " on " + HubRunContext.N(touched, "element");
                    if (skipped > 0) r += ", " + skipped + " skipped (read-only)";
                    // Matches the per-parameter counting at the check above: notText is only
                    // meaningful when exactly one name was searched.
                    if (notText > 0 && names.Count == 1) r += ", " + notText + " skipped (not a text parameter)";
                    return r;
                }
            });

            c.Add(new HubAction
            {
                Key = "data.set",
                Group = "Data",
                Icon = "⊞",
                Title = "Set parameter value",
                Description = "Write one value to a parameter on every target. Text, numbers (display units), yes/no, and names of levels, materials, phases or types are accepted.",
                Inputs = { new HubParamInput("param", "Parameter", null, true),
                    new HubTextInput("value", "Value", null, false) { Tooltip = "Empty clears the parameter" },
                    new HubCheckInput("type", "Also type parameters", false)
                        { Tooltip = "Write to the element type when the instance has no such parameter (affects every instance of that type)" } },
                Run = ctx =>
                {
                    var name = ctx.RequireText("param");
                    var text = ctx.Text("value");
                    var type = ctx.Flag("type");
                    // done counts instance writes, typeDone type writes and missing elements where
                    // neither instance nor (if allowed) type has the parameter.
                    int done = 0, missing = 0, typeDone = 0;
                    var reasons = new Dictionary<string, int>();
                    // Type ids already written in this run; used so a type shared by many targets
                    // is set and logged once.
                    var typeIds = new HashSet<ElementId>();
                    foreach (var e in ctx.Targets)
                    {
                        var p = e.LookupParameter(name);
                        bool isType = false;
                        // Falls back to the element's type only when the instance lacks the
                        // parameter and the "type" flag is on; an instance parameter always wins.
                        if (p == null && type && ctx.Doc.GetElement(e.GetTypeId()) is Autodesk.Revit.DB.ElementType et)
                        {
                            p = et.LookupParameter(name);
                            isType = p != null;
                            // A second target of the same type skips here without touching any
                            // counter, so typeDone equals the number of distinct types written.
                            if (isType && !typeIds.Add(et.Id)) continue; // de-dup: each type only once
                        }
                        if (p == null) { missing++; continue; }
                        // Display text before and after is compared so the log shows only real
                        // changes; writing the value a parameter already has still counts as done.
                        var before = SelectionActions.ParamText(p);
                        // Failures are grouped by TrySetParameter's reason text, e.g. three "not a
                        // number" failures become ", 3 skipped (not a number)".
                        if (!TrySetParameter(ctx.Doc, p, text, out var err)) { Count(reasons, err); continue; }
                        if (isType) typeDone++; else done++;
                        var after = SelectionActions.ParamText(p);
                        // When the write went to the type, p.Element is that type, so the log
                        // names the type rather than the instance.
                        if (before != after) ctx.Log(isType ? "type " + Label(p.Element) : Label(e), name + ": " + before + " → " + after);
                    }
                    var r = "Set " + name + " on " + HubRunContext.N(done, "element");
                    if (typeDone > 0) r += " and " + HubRunContext.N(typeDone, "type");
                    if (missing > 0) r += ", " + missing + " skipped (no such parameter)";
                    return r + Reasons(reasons);
                }
            });

            c.Add(new HubAction
            {
                Key = "data.copy",
                Group = "Data",
                Icon = "⇉",
                Title = "Copy parameter → parameter",
                Description = "Copy the value of one parameter into another on the same element.",
                Inputs = { new HubParamInput("source", "Source parameter", null, true), new HubParamInput("target", "Target parameter", null, true) },
                Run = ctx =>
                {
                    var src = ctx.RequireText("source");
                    var dst = ctx.RequireText("target");
                    // Equal names are rejected before any element is touched; copying a parameter
                    // onto itself could only rewrite the same value.
                    if (src == dst) throw new HubActionException("Source and target are the same parameter");
                    int done = 0, missing = 0; var reasons = new Dictionary<string, int>();
                    foreach (var e in ctx.Targets)
                    {
                        var s = e.LookupParameter(src); var t = e.LookupParameter(dst);
                        // An element missing either parameter is counted once in missing,
                        // whichever side is absent.
                        if (s == null || t == null) { missing++; continue; }
                        var before = SelectionActions.ParamText(t);
                        // CopyValue copies typed values when storage types match and otherwise
                        // converts through display text, so a number can be copied into a text
                        // parameter.
                        if (!CopyValue(ctx.Doc, s, t, out var err)) { Count(reasons, err); continue; }
                        done++;
                        var after = SelectionActions.ParamText(t);
                        if (before != after) ctx.Log(Label(e), dst + ": " + before + " → " + after);
                    }
                    var r = "Copied " + src + " → " + dst + " on " + HubRunContext.N(done, "element");
                    if (missing > 0) r += ", " + missing + " skipped (parameter missing)";
                    return r + Reasons(reasons);
                }
            });

            c.Add(new HubAction
            {
                Key = "data.combine",
                Group = "Data",
                Icon = "⟁",
                Title = "Combine parameters",
                Description = "Join two parameter values with a separator and write the result to a text parameter.",
                Inputs = { new HubParamInput("s1", "First parameter", null, true), new HubParamInput("s2", "Second parameter", null, true),
                    new HubTextInput("sep", "Separator", " - ", false), new HubParamInput("target", "Target parameter", null, true) },
                Run = ctx =>
                {
                    var s1 = ctx.RequireText("s1");
                    var s2 = ctx.RequireText("s2");
                    var tg = ctx.RequireText("target");
                    // Reads the separator input's Text straight from the action definition instead
                    // of through ctx.Text, with null turned into an empty separator.
                    var sep = (ctx.Action.Inputs.First(i => i.Key == "sep") as HubTextInput)?.Text ?? "";
                    int done = 0, missing = 0; var reasons = new Dictionary<string, int>();
                    foreach (var e in ctx.Targets)
                    {
                        var p1 = e.LookupParameter(s1); var p2 = e.LookupParameter(s2); var pt = e.LookupParameter(tg);
                        if (p1 == null || p2 == null || pt == null) { missing++; continue; }
                        // The target must store text; checking here keeps the joined string from
                        // being fed into a number or id conversion that would fail or misread it.
                        if (pt.StorageType != StorageType.String) { Count(reasons, "target is not a text parameter"); continue; }
                        var before = SelectionActions.ParamText(pt);
                        // Joins the display text of both sources, e.g. "A" + " - " + "101" gives
                        // "A - 101".
                        var combined = SelectionActions.ParamText(p1) + sep + SelectionActions.ParamText(p2);
                        // TrySetParameter trims its input, so a result that starts or ends with
                        // whitespace is stored trimmed, while the log below reports the untrimmed
                        // string.
                        if (!TrySetParameter(ctx.Doc, pt, combined, out var err)) { Count(reasons, err); continue; }
                        done++;
                        if (before != combined) ctx.Log(Label(e), tg + ": " + before + " → " + combined);
                    }
                    var r = "Combined into " + tg + " on " + HubRunContext.N(done, "element");
                    if (missing > 0) r += ", " + missing + " skipped (parameter missing)";
                    return r + Reasons(reasons);
                }
            });

            c.Add(new HubAction
            {
                Key = "data.math",
                Group = "Data",
                Icon = "⊕",
                Title = "Parameter math",
                Description = "Add, subtract, multiply, divide or round a numeric parameter. Add/Subtract/Round values are in the project's display units.",
                Inputs = { new HubParamInput("param", "Parameter", null, true),
                    new HubChoiceInput("op", "Operation", HubChoice.Of("Add", "Subtract", "Multiply", "Divide", "Round"), 0, true),
                    new HubTextInput("value", "Value", "1", true) { Tooltip = "Number in display units (Add/Subtract), factor (Multiply/Divide) or rounding step (Round)" } },
                Run = ctx =>
                {
                    var name = ctx.RequireText("param");
                    var op = ctx.ChoiceText("op");
                    var raw = ctx.RequireText("value");
                    // Tries the current culture first, then the invariant one: in a culture with a
                    // decimal comma "1,5" parses as 1.5 and "1.5" falls through to the invariant
                    // parse, also giving 1.5.
                    if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out double operand)
                        && !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out operand))
                        throw new HubActionException("Value is not a number");
                    // Operand checks run before the loop so an invalid operand changes no element
                    // at all.
                    if (op == "Divide" && operand == 0) throw new HubActionException("Cannot divide by 0");
                    if (op == "Round" && operand <= 0) throw new HubActionException("Rounding step must be greater than 0");
                    int done = 0, missing = 0; var reasons = new Dictionary<string, int>();
                    foreach (var e in ctx.Targets)
                    {
                        var p = e.LookupParameter(name);
                        if (p == null) { missing++; continue; }
                        // Read-only parameters are tallied as a reason rather than as missing,
                        // keeping "no such parameter" for absent ones.
                        if (p.IsReadOnly) { Count(reasons, "read-only"); continue; }
                        var before = SelectionActions.ParamText(p);
                        try
                        {
                            // Double parameters hold values in Revit's internal units, which is
                            // why the operand may need converting below.
                            if (p.StorageType == StorageType.Double)
                            {
                                double v;
                                // Add, Subtract and Round work in the parameter's units, so the
                                // raw text is re-parsed per parameter into internal units;
                                // Multiply and Divide use the unitless factor parsed above.
                                if (op == "Add" || op == "Subtract" || op == "Round")
                                {
                                    if (!RevitCompat.TryParseDouble(ctx.Doc, p, raw, out v))
                                    { Count(reasons, "value not valid for this unit"); continue; }
                                }
                                else v = operand;
                                var cur = p.AsDouble();
                                // Round snaps to the nearest multiple of the step: cur 7.3 with
                                // step 0.5 gives Math.Round(14.6) = 15, then 7.5. Math.Round
                                // defaults to banker's rounding, so cur 1.25 with step 0.5 gives
                                // Math.Round(2.5) = 2, then 1.0.
                                var next = op == "Add" ? cur + v
                                         : op == "Subtract" ? cur - v
                                         : op == "Multiply" ? cur * operand
                                         : op == "Divide" ? cur / operand
                                         : Math.Round(cur / v) * v; // Round: nearest step
                                if (!p.Set(next)) { Count(reasons, "Revit refused the value"); continue; }
                            }
                            else if (p.StorageType == StorageType.Integer)
                            {
                                // Yes/no parameters are stored as integers but are excluded so
                                // arithmetic cannot leave a value other than 0 or 1.
                                if (RevitCompat.IsYesNo(p.Definition)) { Count(reasons, "yes/no parameter"); continue; }
                                // Integers are already whole, so rounding them is reported rather
                                // than applied.
                                if (op == "Round") { Count(reasons, "already an integer"); continue; }
                                var cur = p.AsInteger();
                                // Integer arithmetic rounds the result: Add with operand 2.6 adds
                                // 3; Multiply 5 by 1.5 gives 7.5 then 8; Divide 7 by 2 is a double
                                // division giving 3.5, then 4.
                                var next = op == "Add" ? cur + (int)Math.Round(operand)
                                         : op == "Subtract" ? cur - (int)Math.Round(operand)
                                         : op == "Multiply" ? (int)Math.Round(cur * operand)
                                         : (int)Math.Round(cur / operand);
                                if (!p.Set(next)) { Count(reasons, "Revit refused the value"); continue; }
                            }
                            else { Count(reasons, "not numeric"); continue; }
                        }
                        catch (Exception ex) { Count(reasons, Short(ex)); continue; }
                        done++;
                        var after = SelectionActions.ParamText(p);
                        if (before != after) ctx.Log(Label(e), name + ": " + before + " → " + after);
                    }
                    // The summary echoes the value exactly as typed, e.g. "Add 10 on Offset for 4
                    // elements".
                    var r = op + " " + raw + " on " + name + " for " + HubRunContext.N(done, "element");
                    if (missing > 0) r += ", " + missing + " skipped (no such parameter)";
                    return r + Reasons(reasons);
                }
            });

            c.Add(new HubAction
            {
                Key = "data.clear",
                Group = "Data",
                Icon = "⌫",
                Title = "Clear parameter",
                Description = "Empty a parameter on every target (text → empty, numbers → 0, references → none).",
                Inputs = { new HubParamInput("param", "Parameter", null, true) },
                Run = ctx =>
                {
                    var name = ctx.RequireText("param");
                    int done = 0, missing = 0, already = 0;
                    var reasons = new Dictionary<string, int>();
                    foreach (var e in ctx.Targets)
                    {
                        var p = e.LookupParameter(name);
                        if (p == null) { missing++; continue; }
                        var before = SelectionActions.ParamText(p);
                        // Treated as already empty when the display text is empty, or when a
                        // non-text parameter has no value at all; text parameters are judged only
                        // by their text.
                        if (before.Length == 0 || (p.StorageType != StorageType.String && !p.HasValue)) { already++; continue; }
                        // Empty text through TrySetParameter writes "" to text, 0 to integers and
                        // doubles (yes/no becomes No) and an invalid id to references.
                        if (!TrySetParameter(ctx.Doc, p, "", out var err)) { Count(reasons, err); continue; }
                        done++;
                        ctx.Log(Label(e), name + ": " + before + " → (empty)");
                    }
                    var r = "Cleared " + name + " on " + HubRunContext.N(done, "element");
                    if (already > 0) r += ", " + already + " already empty";
                    if (missing > 0) r += ", " + missing + " skipped (no such parameter)";
                    return r + Reasons(reasons);
                }
            });

            c.Add(new HubAction
            {
                Key = "data.trim",
                Group = "Data",
                Icon = "⌶",
                Title = "Trim whitespace",
                Description = "Remove leading and trailing spaces from every text parameter shown in the grid.",
                Run = ctx =>
                {
                    // Always works on every visible grid column and throws when none are shown;
                    // this action declares no inputs.
                    var names = ParamNames(ctx, "");
                    int changed = 0, touched = 0, skipped = 0;
                    foreach (var e in ctx.Targets)
                    {
                        var notes = new List<string>();
                        foreach (var name in names)
                        {
                            var p = e.LookupParameter(name);
                            if (p == null || p.StorageType != StorageType.String) continue;
                            var s = p.AsString();
                            if (string.IsNullOrEmpty(s)) continue;
                            // string.Trim removes all leading and trailing whitespace characters,
                            // tabs and line breaks included, not just spaces.
                            var t = s.Trim();
                            if (t == s) continue;
                            // Read-only parameters and refused writes share one skipped count.
                            if (p.IsReadOnly || !Set(p, t)) { skipped++; continue; }
                            changed++;
                            // Quotes around both values make the removed whitespace visible in the
                            // log.
                            notes.Add(name + ": \"" + s + "\" → \"" + t + "\"");
                        }
                        if (notes.Count > 0) { touched++; ctx.Log(Label(e), string.Join("; ", notes)); }
                    }
                    var r = "Trimmed " + HubRunContext.N(changed, "value") + " on " + HubRunContext.N(touched, "element");
                    if (skipped > 0) r += ", " + skipped + " skipped (read-only)";
                    return r;
                }
            });

            c.Add(new HubAction
            {
                Key = "data.sequence",
                Group = "Data",
                Icon = "№",
                Title = "Sequence numbers",
                Description = "Write a running number to a parameter, ordered by position or id. Prefix/suffix/padding apply to text parameters; integer parameters get the plain number.",
                Inputs = { new HubParamInput("param", "Parameter", "Mark", true),
                    new HubNumberInput("start", "Start", 1, double.MinValue, double.MaxValue), new HubNumberInput("step", "Step", 1, double.MinValue, double.MaxValue),
                    new HubNumberInput("pad", "Padding (digits)", 0, 0, 12),
                    new HubTextInput("prefix", "Prefix", null, false), new HubTextInput("suffix", "Suffix", null, false),
                    new HubChoiceInput("order", "Order by", HubChoice.Of("Location X, then Y", "Location Y, then X", "Element id"), 0, true) },
                Run = ctx =>
                {
                    var name = ctx.RequireText("param");
                    // All three numbers are read as integers, so start and step are whole numbers
                    // even though the inputs allow any double.
                    int start = ctx.Int("start"), step = ctx.Int("step"), pad = ctx.Int("pad");
                    // A zero step would give every element the same number; a negative step counts
                    // down, e.g. start 10 step -2 gives 10, 8, 6.
                    if (step == 0) throw new HubActionException("Step cannot be 0");
                    var prefix = ctx.Text("prefix");
                    var suffix = ctx.Text("suffix");
                    var order = ctx.ChoiceText("order");
                    // "Element id" sorts by id alone. The location orders compute each position
                    // once into a list, put elements without a position last, sort by the primary
                    // axis rounded to 2 decimals so nearly aligned elements (10.001 and 10.004
                    // both give 10.00) fall back to the secondary axis, and finally break ties by
                    // id so equal positions keep a repeatable order.
                    var ordered = order == "Element id"
                        ? (IEnumerable<Element>)ctx.Targets.OrderBy(e => e.Id.RcValue())
                        : ctx.Targets
                            .Select(e => new { E = e, P = Position(e) })
                            .ToList()
                            .OrderBy(x => x.P == null ? 1 : 0)                                       // positionless last
                            .ThenBy(x => x.P == null ? 0 : Math.Round(order.StartsWith("Location X") ? x.P.X : x.P.Y, 2))
                            .ThenBy(x => x.P == null ? 0 : Math.Round(order.StartsWith("Location X") ? x.P.Y : x.P.X, 2))
                            .ThenBy(x => x.E.Id.RcValue())
                            .Select(x => x.E);
                    // n holds the next number to write and only advances after a successful write.
                    int done = 0, missing = 0, n = start;
                    var reasons = new Dictionary<string, int>();
                    foreach (var e in ordered)
                    {
                        var p = e.LookupParameter(name);
                        if (p == null) { missing++; continue; }
                        string text;
                        // Integer parameters get the bare number in invariant form; prefix, suffix
                        // and padding are dropped.
                        if (p.StorageType == StorageType.Integer) text = n.ToString(CultureInfo.InvariantCulture);
                        else if (p.StorageType == StorageType.String) text = prefix + (pad > 0 ? n.ToString("D" + pad) : n.ToString()) + suffix;
                        else { Count(reasons, "not a text or integer parameter"); continue; }
                        var before = SelectionActions.ParamText(p);
                        if (!TrySetParameter(ctx.Doc, p, text, out var err)) { Count(reasons, err); continue; }
                        done++;
                        // Because n moves only after a write, skipped elements leave no gaps:
                        // start 1 step 1 over A (written), B (missing), C (written) gives A = 1
                        // and C = 2.
                        n += step;
                        if (before != text) ctx.Log(Label(e), name + ": " + before + " → " + text);
                    }
                    // n has already moved one step past the last number written, so n - step is
                    // that number: start 1 step 2 with three writes leaves n = 7 and reports "(1
                    // to 5)".
                    var r = "Numbered " + HubRunContext.N(done, "element") + (done > 0 ? " (" + start + " to " + (n - step) + ")" : "");
                    if (missing > 0) r += ", " + missing + " skipped (no such parameter)";
                    return r + Reasons(reasons);
                }
            });

            c.Add(new HubAction
            {
                Key = "data.type2inst",
                Group = "Data",
                Icon = "⇩",
                Title = "Copy from type to instance",
                Description = "Read a parameter from the element's type and write it to the instance parameter with the same name.",
                Inputs = { new HubParamInput("param", "Parameter", null, true) },
                Run = ctx =>
                {
                    var name = ctx.RequireText("param");
                    int done = 0, missingType = 0, missingInstance = 0;
                    var reasons = new Dictionary<string, int>();
                    foreach (var e in ctx.Targets)
                    {
                        // Elements with no type, or whose type lacks the parameter, both land in
                        // missingType.
                        var tp = (ctx.Doc.GetElement(e.GetTypeId()) as Autodesk.Revit.DB.ElementType)?.LookupParameter(name);
                        if (tp == null) { missingType++; continue; }
                        var p = e.LookupParameter(name);
                        if (p == null) { missingInstance++; continue; }
                        var before = SelectionActions.ParamText(p);
                        // Type and instance parameters share the name, so storage types usually
                        // match and CopyValue takes its typed path; otherwise the type's display
                        // text is converted.
                        if (!CopyValue(ctx.Doc, tp, p, out var err)) { Count(reasons, err); continue; }
                        done++;
                        var after = SelectionActions.ParamText(p);
                        if (before != after) ctx.Log(Label(e), name + ": " + before + " → " + after);
                    }
                    var r = "Copied " + name + " from type on " + HubRunContext.N(done, "element");
                    if (missingType > 0) r += ", " + missingType + " skipped (type has no such parameter)";
                    if (missingInstance > 0) r += ", " + missingInstance + " skipped (instance has no such parameter)";
                    return r + Reasons(reasons);
                }
            });

            c.Add(new HubAction
            {
                Key = "data.case",
                Group = "Data",
                Icon = "Aa",
                Title = "Change case",
                Description = "Convert a text parameter to UPPER, lower or Title Case.",
                Inputs = { new HubParamInput("param", "Parameter", null, true),
                    new HubChoiceInput("mode", "Case", HubChoice.Of("UPPER", "lower", "Title"), 0, true) },
                Run = ctx =>
                {
                    var name = ctx.RequireText("param");
                    var mode = ctx.ChoiceText("mode");
                    // Case conversion follows the current culture's rules, which differ for some
                    // languages, e.g. Turkish dotted and dotless i.
                    var ti = CultureInfo.CurrentCulture.TextInfo;
                    int done = 0, missing = 0, already = 0; var reasons = new Dictionary<string, int>();
                    foreach (var e in ctx.Targets)
                    {
                        var p = e.LookupParameter(name);
                        if (p == null) { missing++; continue; }
                        if (p.StorageType != StorageType.String) { Count(reasons, "not a text parameter"); continue; }
                        var s = p.AsString();
                        // Empty values are counted as unchanged rather than failed.
                        if (string.IsNullOrEmpty(s)) { already++; continue; }
                        var t = mode == "UPPER" ? ti.ToUpper(s)
                              : mode == "lower" ? ti.ToLower(s)
                              : ti.ToTitleCase(ti.ToLower(s));
                        // A value already in the requested case is not rewritten.
                        if (t == s) { already++; continue; }
                        if (!TrySetParameter(ctx.Doc, p, t, out var err)) { Count(reasons, err); continue; }
                        done++;
                        ctx.Log(Label(e), name + ": " + s + " → " + t);
                    }
                    var r = mode + " case on " + name + " for " + HubRunContext.N(done, "element");
                    if (already > 0) r += ", " + already + " unchanged";
                    if (missing > 0) r += ", " + missing + " skipped (no such parameter)";
                    return r + Reasons(reasons);
                }
            });
        }

        /// <summary>
        /// Fills a pattern for one element: {Type} {Family} {Level} {Mark} {Id}, {Room:Number}
        /// {Room:Name} {Room:AnyParameter} of the room it stands in, and {AnyParameter}
        /// read on the instance first, then on its type. A token that names no parameter is left as
        /// it is, so a caller can fill {n} afterwards.
        /// </summary>
        internal static string Expand(Document doc, Element e, string pattern)
        {
            // Looked up once for the whole pattern; null when the element has no type, in which
            // case type-based tokens yield empty text.
            var type = doc.GetElement(e.GetTypeId()) as Autodesk.Revit.DB.ElementType;
            // Matches brace pairs with no braces inside, so "{{a}}" only replaces the inner "{a}";
            // a null pattern is treated as empty.
            return Regex.Replace(pattern ?? "", @"\{([^{}]+)\}", m =>
            {
                string name = m.Groups[1].Value;
                // {Room:Number}, {Room:Name} or {Room:AnyParameter} of the room the element stands in.
                if (name.StartsWith("Room:", StringComparison.OrdinalIgnoreCase))
                {
                    // Uses FamilyInstance.Room when it gives a room; otherwise, for point-located
                    // elements, asks the document for the room at that point. Line- or area-based
                    // elements that are not family instances find no room.
                    var room = (e as FamilyInstance)?.Room ?? ((e.Location as LocationPoint)?.Point is XYZ at ? doc.GetRoomAtPoint(at) : null);
                    // Strips the five-character "Room:" prefix, e.g. "Room:Department" becomes
                    // "Department".
                    string part = name.Substring(5);
                    // With no room every Room token becomes empty text, unlike an unknown plain
                    // token, which is kept.
                    return room == null ? "" : part.Equals("Number", StringComparison.OrdinalIgnoreCase) ? room.Number
                        : part.Equals("Name", StringComparison.OrdinalIgnoreCase) ? room.Name : SelectionActions.ParamText(room.LookupParameter(part));
                }
                // These names are checked case-insensitively and win over any parameter with the
                // same name, e.g. "{level}" always gives the level's name.
                switch (name.ToLowerInvariant())
                {
                    case "type": return type?.Name ?? "";
                    case "family": return type?.FamilyName ?? "";
                    case "level": return SlabShared.LevelOf(doc, e)?.Name ?? "";
                    case "mark": return SelectionActions.ParamText(e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK));
                    case "id": return e.Id.RcValue().ToString();
                }
                // Instance parameters take precedence over type parameters of the same name.
                var p = e.LookupParameter(name) ?? type?.LookupParameter(name);
                // An unresolved token returns the whole match, braces included, so "{n}" in
                // "{Level}-{n}" survives as "L1-{n}" for a later pass.
                return p == null ? m.Value : SelectionActions.ParamText(p);
            });
        }


        /// <summary>Set one parameter from editor text, converting to its storage type:
        /// text→String, integer/yes–no→Integer, numbers (display units)→Double, and
        /// level/material/phase/type names→ElementId. Empty text clears a text parameter.
        /// Returns a short reason on failure.</summary>
        internal static bool TrySetParameter(Document doc, Autodesk.Revit.DB.Parameter p, string text, out string error)
        {
            // error stays null on every successful path.
            error = null;
            if (p == null) { error = "no such parameter"; return false; }
            if (p.IsReadOnly) { error = "read-only"; return false; }
            // All input is trimmed once here, so every storage branch and the empty checks below
            // see the trimmed text.
            text = (text ?? "").Trim();
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        // Empty text is written as "" rather than null, which is what clears a
                        // text parameter.
                        if (!p.Set(text)) { error = "Revit refused the value"; return false; }
                        return true;
                    case StorageType.Integer:
                    {
                        int v;
                        // Empty text clears an integer to 0, which for a yes/no parameter means
                        // No.
                        if (text.Length == 0) v = 0;
                        else if (RevitCompat.IsYesNo(p.Definition))
                        {
                            var w = text.ToLowerInvariant();
                            // Accepted yes/no words are compared in lower case, so "YES", "True"
                            // and "Y" all give 1; anything else is rejected rather than guessed.
                            if (w == "yes" || w == "true" || w == "1" || w == "y") v = 1;
                            else if (w == "no" || w == "false" || w == "0" || w == "n") v = 0;
                            else { error = "not yes/no"; return false; }
                        }
                        else if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out v)
                            && !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                        { error = "not a whole number"; return false; }
                        if (!p.Set(v)) { error = "Revit refused the value"; return false; }
                        return true;
                    }
                    case StorageType.Double:
                    {
                        // Empty text writes 0; otherwise the text is read in display units through
                        // RevitCompat and converted for this parameter.
                        double v = 0;
                        if (text.Length > 0 && !RevitCompat.TryParseDouble(doc, p, text, out v))
                        { error = "not a number"; return false; }
                        if (!p.Set(v)) { error = "Revit refused the value"; return false; }
                        return true;
                    }
                    case StorageType.ElementId:
                    {
                        // Empty text writes an invalid id, clearing the reference.
                        var id = ElementId.InvalidElementId;
                        if (text.Length > 0 && !TryFindById(doc, p, text, out id, out error)) return false;
                        if (!p.Set(id)) { error = "Revit refused the value"; return false; }
                        return true;
                    }
                    default:
                        error = "unsupported parameter type";
                        return false;
                }
            }
            catch (Exception ex) { error = Short(ex); return false; }
        }

        /// <summary>Copy one parameter's value to another. A typed value copy (no string
        /// round-trip) where the storage types match; otherwise the text path, so the
        /// target's own conversion applies.</summary>
        internal static bool CopyValue(Document doc, Autodesk.Revit.DB.Parameter s, Autodesk.Revit.DB.Parameter t, out string error)
        {
            error = null;
            // Read-only is checked before any conversion so it is reported with the same reason as
            // in TrySetParameter.
            if (t.IsReadOnly) { error = "read-only"; return false; }
            // Text-to-text copies go through the text path below, which trims the value, instead
            // of a direct string copy.
            if (s.StorageType == t.StorageType && s.StorageType != StorageType.String)
            {
                try
                {
                    bool ok = false;
                    if (s.StorageType == StorageType.Integer) ok = t.Set(s.AsInteger());
                    else if (s.StorageType == StorageType.Double) ok = t.Set(s.AsDouble());
                    else if (s.StorageType == StorageType.ElementId) ok = t.Set(s.AsElementId() ?? ElementId.InvalidElementId);
                    // If Set returns false or throws, control falls through to a second attempt
                    // through display text.
                    if (ok) return true;
                }
                catch { /* fall through to the text path */ }
            }
            // With differing storage types the source's display text is parsed by the target's
            // rules, e.g. a number copied into a text parameter becomes that number's display
            // text.
            return TrySetParameter(doc, t, SelectionActions.ParamText(s), out error);
        }

        /// <summary>Resolve typed text to an element id for an ElementId parameter: a
        /// numeric id first, then a level, material or phase by name, then a type of a
        /// matching category by its name or family-and-type name.</summary>
        private static bool TryFindById(Document doc, Autodesk.Revit.DB.Parameter p, string text, out ElementId id, out string error)
        {
            id = ElementId.InvalidElementId;
            error = null;
            // Any text that parses as a whole number is treated only as an element id, so a level
            // named "2" cannot be found by its name.
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
            {
                var eid = RevitCompat.ToElementId(n);
                if (doc.GetElement(eid) != null) { id = eid; return true; }
                error = "no element with id " + n;
                return false;
            }
            // Searches in a fixed order and stops at the first hit: levels, then materials, then
            // phases, so a level and a material with the same name resolve to the level.
            Element e = new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstOrDefault(l => NameEq(l.Name, text));
            if (e == null) e = new FilteredElementCollector(doc).OfClass(typeof(Material)).FirstOrDefault(m => NameEq(m.Name, text));
            if (e == null) e = doc.Phases.Cast<Phase>().FirstOrDefault(ph => NameEq(ph.Name, text));
            // Types are searched only within the category of the element owning the parameter;
            // parameters without an owning element or category skip this step.
            if (e == null && p.Element?.Category is Category cat)
                e = new FilteredElementCollector(doc).OfCategoryId(cat.Id).WhereElementIsElementType()
                    .Cast<Autodesk.Revit.DB.ElementType>().FirstOrDefault(t =>
                        NameEq(t.Name, text) || NameEq(t.FamilyName + " : " + t.Name, text) || NameEq(t.FamilyName + ":" + t.Name, text));
            if (e == null) { error = "no level, material, phase or type named \"" + text + "\""; return false; }
            id = e.Id;
            return true;
        }

        /// <summary>
        /// Only the element-side name is trimmed; the typed text arrives already trimmed from
        /// TrySetParameter. The comparison is ordinal and ignores case.
        /// </summary>
        private static bool NameEq(string a, string b) => string.Equals(a?.Trim(), b, StringComparison.OrdinalIgnoreCase);

        /// <summary>Parameter name list: the one given, else every non-empty column name
        /// shown in the grid.</summary>
        private static List<string> ParamNames(HubRunContext ctx, string single)
        {
            if (!string.IsNullOrEmpty(single)) return new List<string> { single };
            // Blank column names are dropped and duplicates removed, so a column shown twice is
            // processed once per element.
            var list = ctx.VisibleParameters.Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            if (list.Count == 0) throw new HubActionException("No parameter given and no columns shown in the grid");
            return list;
        }

        /// <summary>Representative location of an element — location point, curve midpoint
        /// or bounding box centre; null when the element has none of these.</summary>
        private static XYZ Position(Element e)
        {
            try
            {
                if (e.Location is LocationPoint lp) return lp.Point;
                // Evaluate with normalized = true takes the parameter midpoint of a bound curve;
                // unbound curves fall through to the bounding box.
                if (e.Location is LocationCurve lc && lc.Curve != null && lc.Curve.IsBound) return lc.Curve.Evaluate(0.5, true);
                var bb = e.get_BoundingBox(null);
                // A null view gives the model bounding box, and its centre is the average of the
                // two corners.
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Swallows exceptions so find/replace and trim treat a throwing write like a refused one.
        /// </summary>
        private static bool Set(Autodesk.Revit.DB.Parameter p, string value) { try { return p.Set(value); } catch { return false; } }
        /// <summary>
        /// Log label is the numeric id followed by the element name, e.g. "12345 Wall 1".
        /// </summary>
        private static string Label(Element e) => e == null ? "" : e.Id.RcValue() + " " + e.Name;
        private static void Count(Dictionary<string, int> reasons, string reason)
        {
            // An empty reason is tallied as "failed" so every skip is counted under some key.
            reason = string.IsNullOrEmpty(reason) ? "failed" : reason;
            reasons[reason] = reasons.TryGetValue(reason, out var n) ? n + 1 : 1;
        }
        /// <summary>
        /// Tallies are listed largest first: {"read-only": 2, "not a number": 5} yields ", 5
        /// skipped (not a number), 2 skipped (read-only)".
        /// </summary>
        private static string Reasons(Dictionary<string, int> reasons)
            => string.Concat(reasons.OrderByDescending(kv => kv.Value).Select(kv => ", " + kv.Value + " skipped (" + kv.Key + ")"));
        private static string Short(Exception ex)
        {
            // Keeps the first line of the message; a message that starts with a line break is kept
            // whole, since i is then 0.
            var m = ex.Message ?? ex.GetType().Name;
            int i = m.IndexOfAny(new[] { '\r', '\n' });
            if (i > 0) m = m.Substring(0, i);
            // Messages over 60 characters are cut to 57 plus an ellipsis, 58 characters in all.
            return m.Length <= 60 ? m : m.Substring(0, 57) + "…";
        }
    }
}
