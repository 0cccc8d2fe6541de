/*
 * Registers catalog actions that work on the element types behind the current targets. These cover
 * rule tables for assembly code and keynote, a material report and a material swap, a
 * type-parameter table, pattern-based renaming, an unused-type check with optional deletion, and
 * an instance count. Every action starts from Types, which folds instance targets onto their types
 * and removes duplicates. The editing actions share one shape: a planning helper builds a list of
 * (element, parameter or slot, current value, new value), Preview formats that list, and Run
 * rebuilds it from the model and writes each entry, collecting per-element failures instead of
 * stopping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions;

/// <summary>
/// Family and type hygiene: rule-by-name writers for assembly codes, keynotes
/// and type parameters, plus material reports and swaps, type naming, and
/// instance counts and unused types.
/// </summary>
internal static partial class TypeSmartActions
{
    /// <summary>
    /// Every action registered here, including the two rule cards, is filed under this group name.
    /// </summary>
    private const string Group = "Families";
    /// <summary>
    /// Target parameter of the assembly-code rule card, cast from a raw enum value rather than a
    /// named member.
    /// </summary>
    private const BuiltInParameter AssemblyCodeBip = (BuiltInParameter)(-1002502);

    /// <summary>
    /// Shorthands forwarding to HubCompat: an element label for logs, and the skipped-count suffix
    /// appended to every summary line.
    /// </summary>
    private static string L(Element e) => HubCompat.Label(e);
    private static string Sk(int n, string why) => HubCompat.Skipped(n, why);

    /// <summary>The targets' types (instance targets give their type), by family then type name.</summary>
    private static List<ElementType> Types(HubRunContext ctx)
    {
        // A list plus a seen-set, so a type reached through several picked instances is added
        // once.
        var list = new List<ElementType>();
        var seen = new HashSet<ElementId>();
        foreach (var e in ctx.Targets)
        {
            var t = e as ElementType;
            if (t == null)
            {
                // Instance targets are mapped to their type; an element whose GetTypeId throws, or
                // whose id does not resolve to an ElementType, is dropped without a message.
                try { t = ctx.Doc.GetElement(e.GetTypeId()) as ElementType; } catch { }
            }
            if (t != null && seen.Add(t.Id)) list.Add(t);
        }
        // Sorted case-insensitively by family, then by type name, so plans and reports come out in
        // a stable order.
        return list.OrderBy(t => t.FamilyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>'Family : Type' — what every rule pattern is written against.</summary>
    private static string TypeLabel(ElementType t)
    {
        // Example: family "Basic Wall" and type "Generic - 200mm" give "Basic Wall : Generic -
        // 200mm". An empty family name, or one equal to the type name, gives just the type name.
        var f = t.FamilyName;
        return !string.IsNullOrEmpty(f) && f != t.Name ? f + " : " + t.Name : t.Name;
    }

    /// <summary>
    /// Returns the category name, or an empty string when there is no category or reading it
    /// throws, so rule matching and naming never fail here.
    /// </summary>
    private static string CatName(Element e) { try { return e.Category?.Name ?? ""; } catch { return ""; } }

    /// <summary>
    /// Adds every action to the catalog. The document is used only to build the material choice
    /// list, which is therefore fixed when registration runs.
    /// </summary>
    public static void Register(HubActionCatalog c, Document doc)
    {
        // Materials sorted by name, each choice carrying the material's id; the same list feeds
        // both the "from" and the "to" input of the swap.
        var matChoices = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
            .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase).Select(m => new HubChoice(m.Name, m.Id)).ToList();

        // ── Rule-by-name writers: the assembly code and the keynote ──────────
        c.Add(RuleCard("type.assemblycode", "⌘", "Assembly code by rule",
            "Assembly Code", AssemblyCodeBip,
            "Write the assembly code of each type from rules matched against the type name, family name or category: '*Exterior* = B2010', 'Basic Wall : Interior* = C1010', 'Doors = C1020'. The assembly description follows from Revit's classification table.",
            "*Exterior* = B2010\n*Interior* = C1010\nDoors = C1020\nWindows = B2020"));

        // Same rule card as the assembly code, pointed at the keynote parameter; only the key,
        // labels, description and sample differ.
        c.Add(RuleCard("type.keynote", "⌘", "Keynote by rule", "Keynote",
            BuiltInParameter.KEYNOTE_PARAM,
            "Write the keynote of each type from rules matched against the type name, family name or category: 'Concrete* = 03 30 00', 'Doors = 08 11 00'. Keys must exist in the keynote file to show in legends.",
            "Concrete* = 03 30 00\n*Gypsum* = 09 29 00\nDoors = 08 11 00"));

        // ── Material usage report ─────────────────────────────────────────────
        c.Add(new HubAction
        {
            Key = "type.materialreport", Group = Group, Icon = "☰", Title = "Materials per type",
            ReadOnly = true, ModelOnly = true,
            Description = "Structural material, compound layers (function, thickness, material) and every material parameter of the targets' types, plus a count per material across them. Types with a layer or parameter set to no material are checked in the grid.",
            Run = ctx =>
            {
                var types = Types(ctx);
                // Stops with a message when no target resolves to a type, before any counting.
                if (types.Count == 0) throw new HubActionException("No types among the targets");
                // Tallies are keyed by material name, case-insensitively, so every slot that uses
                // a material adds one: a material in three layers of one type adds 3.
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var lines = new List<string>();
                var badTypes = new HashSet<ElementId>();
                foreach (var t in types)
                {
                    var slots = new List<string>();
                    bool emptySlot = false;
                    // Each slot is a layer or a material parameter from MaterialSlots; an unset
                    // slot is tallied under "(none)" and marks the type as bad.
                    foreach (var (slot, mid) in MaterialSlots(ctx.Doc, t))
                    {
                        // Only a null or invalid id counts as empty; an id whose element cannot be
                        // found shows as "?" and does not flag the type.
                        var name = mid != null && mid != ElementId.InvalidElementId ? ctx.Doc.GetElement(mid)?.Name ?? "?" : "(none)";
                        if (name == "(none)") emptySlot = true;
                        counts[name] = counts.TryGetValue(name, out var k) ? k + 1 : 1;
                        slots.Add(slot + " " + name);
                    }
                    if (emptySlot) badTypes.Add(t.Id);
                    lines.Add(TypeLabel(t) + (slots.Count > 0 ? " · " + string.Join(" · ", slots) : " · no materials"));
                }
                // Grid rows are checked for type targets in badTypes and for instances whose type
                // is in badTypes, so picked instances are marked rather than their types.
                var rows = ctx.Targets.Where(e => badTypes.Contains(e is ElementType ? e.Id : e.GetTypeId())).Select(e => e.Id).ToList();
                ctx.CheckRows(rows);
                // Summary: number of distinct materials and types, the six highest tallies, the
                // count of types with an empty slot, then the per-type lines.
                return HubRunContext.N(counts.Count, "material") + " across " + HubRunContext.N(types.Count, "type")
                    + " - " + string.Join("; ", counts.OrderByDescending(k => k.Value).Take(6).Select(k => k.Key + " ×" + k.Value))
                    + (badTypes.Count > 0 ? " · " + badTypes.Count + " with an empty material slot (checked in the grid)" : "")
                    + "\n" + HubCompat.Lines(lines, 15, "→ ");
            }
        });

        // ── Swap material A → B: layers, structural, parameters ──────────────
        c.Add(new HubAction
        {
            Key = "type.materialswap", Group = Group, Icon = "⇄", Title = "Swap material A → B",
            ModelOnly = true,
            Description = "Replace one material by another wherever the targets' types use it: compound layers, structural material and every material parameter (instance parameters too when ticked).",
            Inputs =
            {
                new HubChoiceInput("from", "Replace", matChoices, 0, true),
                new HubChoiceInput("to", "With", matChoices, 0, true),
                new HubCheckInput("inst", "Also instance material parameters of the targets", true)
            },
            Preview = ctx =>
            {
                var plan = SwapPlan(ctx, out var skipped);
                // The element count uses distinct ids because one element can contribute several
                // slots, for example two layers of the replaced material.
                return "Replaces " + HubRunContext.N(plan.Count, "material slot") + " on " + HubRunContext.N(plan.Select(x => x.Item1.Id).Distinct().Count(), "element") + Sk(skipped, "do not use that material") + "\n"
                    + HubCompat.Lines(plan.Select(x => L(x.Item1) + " · " + x.Item2), 8, "→ ");
            },
            Run = ctx =>
            {
                // The plan is rebuilt here instead of reused from Preview, so it reflects the
                // model at run time.
                var plan = SwapPlan(ctx, out var skipped);
                var to = ctx.RequireId("to", "material");
                int done = 0;
                var failed = new List<string>();
                // Grouped by element, so a compound structure is fetched once, edited for all its
                // matching layers, and written back in a single call.
                foreach (var grp in plan.GroupBy(x => x.Item1.Id))
                {
                    var e = grp.First().Item1;
                    try
                    {
                        // Fetched lazily on the first layer entry, so elements with only parameter
                        // slots never read or write a structure.
                        CompoundStructure cs = null;
                        var host = e as HostObjAttributes;
                        foreach (var (_, slot, li, p) in grp)
                        {
                            // A layer index of 0 or more is a compound layer; -1 marks a material
                            // parameter (see SwapPlan).
                            if (li >= 0)
                            {
                                cs ??= host?.GetCompoundStructure();
                                if (cs != null) { cs.SetMaterialId(li, to); done++; }
                            }
                            else if (p != null && p.Set(to)) done++;
                            // Logs each planned slot with the label of the target material.
                            ctx.Log(L(e), slot + " → " + ctx.Choice("to").Label);
                        }
                        // The edited structure is written back once, after all of this element's
                        // layers; an exception anywhere in the group sends the element to the
                        // failures list.
                        if (cs != null) host.SetCompoundStructure(cs);
                    }
                    catch (Exception ex) { HubCompat.Fail(failed, e, ex); }
                }
                // Summary with the slot count, the target material, the count of elements without
                // the source material, and any failures.
                return "Replaced " + HubRunContext.N(done, "material slot") + " with " + ctx.Choice("to").Label + Sk(skipped, "do not use that material") + HubCompat.Failures(failed);
            }
        });

        // ── Type parameters from a table — only the targets' types ───────────
        c.Add(new HubAction
        {
            Key = "type.paramtable", Group = Group, Icon = "☷", Title = "Type parameters from table",
            ModelOnly = true,
            Description = "One line per type: 'Type name -> Param=value; Param2=value' (type name, 'Family : Type', or a * pattern). Values in display units; Yes/No as yes/no. Only the targets' types are touched.",
            Inputs = { new HubTextInput("table", "Table (type -> param=value; …)", "Generic - 200mm -> Type Comments=Load bearing; Fire Rating=60", multiline: true) },
            Preview = ctx =>
            {
                var plan = TablePlan(ctx, out var noRule, out var same, out var missing);
                // Type count is distinct ids, since one table line can plan several parameters on
                // the same type.
                return "Writes " + HubRunContext.N(plan.Count, "value") + " on " + HubRunContext.N(plan.Select(x => x.Item1.Id).Distinct().Count(), "type")
                    + Sk(same, "already right") + Sk(noRule, "type not in the table") + Sk(missing, "no such parameter or read-only") + "\n"
                    + HubCompat.Lines(plan.Select(x => TypeLabel(x.Item1) + " · " + x.Item2.Definition.Name + ": " + (x.Item3.Length == 0 ? "(empty)" : x.Item3) + " → " + x.Item4), 8, "→ ");
            },
            Run = ctx =>
            {
                var plan = TablePlan(ctx, out var noRule, out var same, out var missing);
                int done = 0;
                var failed = new List<string>();
                // Each entry holds the type, the parameter, its current text and the wanted text
                // from the table.
                foreach (var (t, p, from, to) in plan)
                {
                    try
                    {
                        // SheetSmartActions.SetParam writes the display-unit text; a false return
                        // is reported as a refusal that quotes the value.
                        if (SheetSmartActions.SetParam(ctx.Doc, p, to)) { done++; ctx.Log(L(t), p.Definition.Name + ": " + from + " → " + to); }
                        else HubCompat.Fail(failed, t, p.Definition.Name + " refused '" + to + "'");
                    }
                    catch (Exception ex) { HubCompat.Fail(failed, t, ex); }
                }
                // Summary also carries the skip counts for unchanged values, types with no table
                // line, and missing or read-only parameters.
                return "Wrote " + HubRunContext.N(done, "value") + Sk(same, "already right") + Sk(noRule, "type not in the table") + Sk(missing, "no such parameter or read-only") + HubCompat.Failures(failed);
            }
        });

        // ── Name types by pattern ─────────────────────────────────────────────
        c.Add(new HubAction
        {
            Key = "type.namepattern", Group = Group, Icon = "✎", Title = "Name types by pattern",
            ModelOnly = true,
            Description = "Rename the targets' types from a pattern: {Family} {Category} {Name} {Material} {Thickness} plus any type parameter in braces ({Width} {Height} {Fire Rating}). Lengths print in display units. Names are kept unique with a counter.",
            Inputs = { new HubTextInput("pattern", "Pattern", "{Family} {Width}x{Height}", true) },
            Preview = ctx =>
            {
                var plan = NamePlan(ctx, out var same, out var empty);
                // Shows old name → final name, with any uniqueness counter already applied by
                // NamePlan.
                return "Renames " + HubRunContext.N(plan.Count, "type") + Sk(same, "already right") + Sk(empty, "pattern gives an empty name") + "\n"
                    + HubCompat.Lines(plan.Select(x => x.Item2 + " → " + x.Item3), 8, "→ ");
            },
            Run = ctx =>
            {
                var plan = NamePlan(ctx, out var same, out var empty);
                var failed = new List<string>();
                // Two passes: rename away colliding names first, then to the target.
                var moved = new HashSet<ElementId>();
                foreach (var (t, _, to) in plan)
                {
                    // The temporary name appends the element id, for example "Door 900_123456",
                    // which is unique per type. When two targets exchange names, both old names
                    // are therefore free by the second pass.
                    try { t.Name = to + "_" + t.Id.RcValue(); moved.Add(t.Id); }
                    catch (Exception ex) { HubCompat.Fail(failed, t, ex); }
                }
                int done = 0;
                foreach (var (t, from, to) in plan)
                {
                    // Types whose temporary rename failed are skipped here, since they still hold
                    // their old name.
                    if (!moved.Contains(t.Id)) continue;
                    // If the final rename throws, the original name is restored when possible, so
                    // the type is not left with its temporary name.
                    try { t.Name = to; done++; ctx.Log(t.Id.RcValue() + " " + from, "name → " + to); }
                    catch (Exception ex) { HubCompat.Fail(failed, t, ex); try { t.Name = from; } catch { } }
                }
                // Summary: renamed count, then skips for names already right and patterns that
                // expand to nothing, then failures.
                return "Renamed " + HubRunContext.N(done, "type") + Sk(same, "already right") + Sk(empty, "pattern gives an empty name") + HubCompat.Failures(failed);
            }
        });

        // ── Unused types of these families ────────────────────────────────────
        c.Add(new HubAction
        {
            Key = "type.unusedcheck", Group = Group, Icon = "◌", Title = "Unused types of these families",
            ModelOnly = true, Destructive = true, Confirm = "Delete the unused types listed in the dry run? Only types with zero instances and no other use are removed; nothing else changes.",
            Description = "Sibling types of the targets (same family, or same kind for system families) that have no instance in the model. Report only, or delete them when ticked - Revit refuses types that are still in use somewhere.",
            Inputs = { new HubCheckInput("delete", "Delete the unused types", false) },
            Preview = ctx =>
            {
                // "used" counts sibling types that have at least one instance; the verb follows
                // the delete switch.
                var unused = Unused(ctx, out var fams, out var used);
                return (ctx.Flag("delete") ? "Deletes " : "Reports ") + HubRunContext.N(unused.Count, "unused type") + " in " + HubRunContext.N(fams, "family", "families") + " (" + used + " in use)\n"
                    + HubCompat.Lines(unused.Select(TypeLabel), 12, "→ ");
            },
            Run = ctx =>
            {
                var unused = Unused(ctx, out var fams, out var used);
                // With delete off, Run returns the same report as the preview and changes nothing.
                if (!ctx.Flag("delete"))
                    return HubRunContext.N(unused.Count, "unused type") + " in " + HubRunContext.N(fams, "family", "families") + " (" + used + " in use)\n" + HubCompat.Lines(unused.Select(TypeLabel), 12, "→ ");
                int done = 0;
                var failed = new List<string>();
                foreach (var t in unused)
                {
                    // The label is read before the delete, so a failure message can still name the
                    // type.
                    var label = TypeLabel(t);
                    try
                    {
                        // Delete returns the ids it removed; an empty result is reported as
                        // refused.
                        if (ctx.Doc.Delete(t.Id).Count > 0) { done++; ctx.Log(label, "deleted (unused)"); }
                        else HubCompat.Fail(failed, t, "refused");
                    }
                    catch (Exception ex) { failed.Add(label + ": " + HubCompat.Friendly(ex)); }
                }
                // Summary keeps the in-use count so the kept types are visible next to the deleted
                // ones.
                return "Deleted " + HubRunContext.N(done, "unused type") + " (" + used + " in use kept)" + HubCompat.Failures(failed);
            }
        });

        // ── Instances per type ────────────────────────────────────────────────
        c.Add(new HubAction
        {
            Key = "type.instancecount", Group = Group, Icon = "Σ", Title = "Instances per type",
            ReadOnly = true, ModelOnly = true,
            Description = "How many instances each of the targets' types has in the whole model and how they spread over levels - the number behind 'can we drop this type'.",
            Run = ctx =>
            {
                var types = Types(ctx);
                if (types.Count == 0) throw new HubActionException("No types among the targets");
                // One collector scan per distinct category gives the instance list of each
                // targeted type.
                var counts = CountInstances(ctx.Doc, types);
                var lines = types.Select(t =>
                {
                    // A type with no entry in the map has no instances.
                    if (!counts.TryGetValue(t.Id, out var list) || list.Count == 0) return TypeLabel(t) + " · 0 instances";
                    // Instances grouped by level name, with a null level grouped under an empty
                    // key shown as "no level", largest group first; only the top five groups are
                    // printed.
                    var byLevel = list.GroupBy(e => SlabShared.LevelOf(ctx.Doc, e)?.Name ?? "").OrderByDescending(g => g.Count())
                        .Select(g => (g.Key.Length == 0 ? "no level" : g.Key) + " ×" + g.Count());
                    return TypeLabel(t) + " · " + HubRunContext.N(list.Count, "instance") + " · " + string.Join(", ", byLevel.Take(5));
                }).ToList();
                // Total sums only the types found in the map, which are exactly the targeted types
                // with instances.
                int total = counts.Values.Sum(v => v.Count);
                int unusedCount = types.Count(t => !counts.TryGetValue(t.Id, out var l) || l.Count == 0);
                return HubRunContext.N(total, "instance") + " of " + HubRunContext.N(types.Count, "type") + (unusedCount > 0 ? " · " + unusedCount + " unused" : "")
                    + "\n" + HubCompat.Lines(lines, 15, "→ ");
            }
        });
    }

    // ── Rule-by-name card: table of 'pattern = value', optional overwrite ─────
    private static HubAction RuleCard(string key, string icon, string title, string what, BuiltInParameter bip, string description, string sample) => new()
    {
        Key = key, Group = Group, Icon = icon, Title = title, ModelOnly = true,
        Description = description,
        Inputs = { new HubTextInput("table", ("Rules (name pattern = " + what.ToLowerInvariant() + ")"), sample, multiline: true),
            new HubCheckInput("overwrite", "Overwrite values already set", false) },
        Preview = ctx =>
        {
            // RulePlan yields the writes plus four skip counts: unchanged, kept because overwrite
            // is off, no matching rule, and no writable parameter.
            var plan = RulePlan(ctx, bip, out var noRule, out var same, out var keep, out var missing);
            return "Writes " + HubRunContext.N(plan.Count, what.ToLowerInvariant()) + Sk(same, "already right") + Sk(keep, "already set, overwrite off") + Sk(noRule, "no rule matches") + Sk(missing, "no " + what.ToLowerInvariant() + " on the type") + "\n"
                + HubCompat.Lines(plan.Select(x => TypeLabel(x.Item1) + " · " + (x.Item3.Length == 0 ? "(empty)" : x.Item3) + " → " + x.Item4), 8, "→ ");
        },
        Run = ctx =>
        {
            var plan = RulePlan(ctx, bip, out var noRule, out var same, out var keep, out var missing);
            int done = 0;
            var failed = new List<string>();
            foreach (var (t, p, from, to) in plan)
            {
                try
                {
                    // The parameter is set to the raw rule text; a false return from Set is
                    // reported as a refusal quoting the value.
                    if (p.Set(to)) { done++; ctx.Log(L(t), what + ": " + from + " → " + to); }
                    else HubCompat.Fail(failed, t, "refused '" + to + "'");
                }
                catch (Exception ex) { HubCompat.Fail(failed, t, ex); }
            }
            // Same skip suffixes as the preview, followed by failures.
            return "Wrote " + HubRunContext.N(done, what.ToLowerInvariant()) + Sk(same, "already right") + Sk(keep, "already set, overwrite off") + Sk(noRule, "no rule matches") + Sk(missing, "no " + what.ToLowerInvariant() + " on the type") + HubCompat.Failures(failed);
        }
    };

    /// <summary>Types that would change given the rule table and the overwrite switch.</summary>
    private static List<(ElementType, Parameter, string, string)> RulePlan(HubRunContext ctx, BuiltInParameter bip,
        out int noRule, out int same, out int keep, out int missing)
    {
        // SheetSmartActions.ParseRules turns the table into (pattern, value) pairs; an empty
        // result aborts with a format hint.
        var rules = SheetSmartActions.ParseRules(ctx.RequireText("table"), true);
        if (rules.Count == 0) throw new HubActionException("Rules need lines like '*Exterior* = B2010'");
        bool over = ctx.Flag("overwrite");
        noRule = same = keep = missing = 0;
        var plan = new List<(ElementType, Parameter, string, string)>();
        foreach (var t in Types(ctx))
        {
            // A type without the parameter, or with it read-only, counts as missing and gets no
            // rule check.
            var p = t.get_Parameter(bip);
            if (p == null || p.IsReadOnly) { missing++; continue; }
            var full = TypeLabel(t);
            var cat = CatName(t);
            // The first matching rule in table order wins. A pattern is tried against the type
            // name, family name, "Family : Type" and category, so one category line can cover
            // every type in that category.
            var rule = rules.FirstOrDefault(r => SheetSmartActions.Wild(r.Item1, t.Name) || SheetSmartActions.Wild(r.Item1, t.FamilyName)
                || SheetSmartActions.Wild(r.Item1, full) || SheetSmartActions.Wild(r.Item1, cat));
            // FirstOrDefault on a tuple list yields a default tuple, and its null value marks that
            // no rule matched.
            if (rule.Item2 == null) { noRule++; continue; }
            // Only text before the first "|" is written, trimmed: "B2010 | Exterior walls" writes
            // "B2010".
            var want = rule.Item2.Split('|')[0].Trim();
            // A null string reads as empty. An equal value is counted as same before the overwrite
            // check, so "already right" never depends on the switch.
            var cur = p.AsString() ?? "";
            if (cur == want) { same++; continue; }
            // A non-empty different value is kept unless overwrite is on; an empty one is always
            // planned.
            if (cur.Length > 0 && !over) { keep++; continue; }
            plan.Add((t, p, cur, want));
        }
        return plan;
    }

    // ── Material use: every layer, structural and parameter material slot ─────
    /// <summary>(slot label, material id) of one type: compound layers, structural material, parameters.</summary>
    private static IEnumerable<(string, ElementId)> MaterialSlots(Document doc, Element t)
    {
        var list = new List<(string, ElementId)>();
        try
        {
            // Only host types with a compound structure give layers, labelled with a 1-based
            // number, the layer function and the width formatted by HubCompat.Len.
            var cs = (t as HostObjAttributes)?.GetCompoundStructure();
            if (cs != null)
            {
                var layers = cs.GetLayers();
                for (int i = 0; i < layers.Count; i++)
                    list.Add(("layer " + (i + 1) + " " + layers[i].Function + " " + HubCompat.Len(doc, layers[i].Width), layers[i].MaterialId));
            }
        }
        catch { }
        // A failure reading the structure drops only the layers; material parameters are still
        // listed after them, so layers always come first.
        foreach (var (name, p) in MaterialParams(doc, t))
            list.Add((name, p.AsElementId()));
        return list;
    }

    /// <summary>The element's writable material-valued parameters, by name.</summary>
    private static List<(string, Parameter)> MaterialParams(Document doc, Element e)
    {
        var list = new List<(string, Parameter)>();
        try
        {
            // Any exception while walking the parameters drops the rest and returns what was
            // gathered so far.
            foreach (Parameter p in e.Parameters)
            {
                // Only writable parameters that store an element id can hold a material.
                if (p.StorageType != StorageType.ElementId || p.IsReadOnly) continue;
                var mid = p.AsElementId();
                // A parameter with a value is judged by the element it points to. An empty
                // parameter is judged by its definition's data type, so an unset material
                // parameter still counts as a slot.
                bool isMat = mid != null && mid != ElementId.InvalidElementId
                    ? doc.GetElement(mid) is Material
                    : IsMaterialDef(p.Definition);
                if (isMat) list.Add((p.Definition.Name, p));
            }
        }
        catch { }
        // Sorted by parameter name for stable report and swap order.
        return list.OrderBy(x => x.Item1, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool IsMaterialDef(Definition def)
    {
        // A definition whose data type cannot be read counts as non-material.
        try { return def.GetDataType() == SpecTypeId.Reference.Material; } catch { return false; }
    }

    /// <summary>(element, slot, compound layer index | -1 for a parameter, parameter) per swap.</summary>
    private static List<(Element, string, int, Parameter)> SwapPlan(HubRunContext ctx, out int untouched)
    {
        var from = ctx.RequireId("from", "material");
        var to = ctx.RequireId("to", "material");
        // Both ids are required and must differ; choosing the same material aborts before
        // planning.
        if (from == to) throw new HubActionException("Choose two different materials");
        var fromName = ctx.Choice("from").Label;
        untouched = 0;
        var plan = new List<(Element, string, int, Parameter)>();
        // Types first, then, when "inst" is ticked, the non-type targets themselves, so instance
        // material parameters are only swapped on request.
        var all = Types(ctx).Cast<Element>().ToList();
        if (ctx.Flag("inst")) all.AddRange(ctx.Targets.Where(e => e is not ElementType));
        foreach (var e in all)
        {
            int before = plan.Count;
            try
            {
                // Layer indices are stored in the plan and later passed to SetMaterialId on a
                // freshly fetched structure of the same type.
                var cs = (e as HostObjAttributes)?.GetCompoundStructure();
                if (cs != null)
                    for (int i = 0; i < cs.LayerCount; i++)
                        if (cs.GetMaterialId(i) == from)
                            plan.Add((e, "layer " + (i + 1) + " " + fromName, i, null));
            }
            catch { }
            // Each material parameter currently set to the source material becomes one entry with
            // index -1.
            foreach (var (name, p) in MaterialParams(ctx.Doc, e))
                if (p.AsElementId() == from) plan.Add((e, name + " " + fromName, -1, p));
            // An element that added no entry is counted as untouched and reported as skipped.
            if (plan.Count == before) untouched++;
        }
        return plan;
    }

    // ── Type parameters from a table ──────────────────────────────────────────
    private static List<(ElementType, Parameter, string, string)> TablePlan(HubRunContext ctx, out int noRule, out int same, out int missing)
    {
        // Rules are parsed with the same parser as the rule cards, here with the flag off; an
        // empty table aborts with a format hint.
        var rules = SheetSmartActions.ParseRules(ctx.RequireText("table"), false);
        if (rules.Count == 0) throw new HubActionException("Table needs lines like 'Type name -> Param=value; Param2=value'");
        noRule = missing = same = 0;
        var plan = new List<(ElementType, Parameter, string, string)>();
        foreach (var t in Types(ctx))
        {
            var full = TypeLabel(t);
            // Only the type name or "Family : Type" is matched here, not the family alone or the
            // category; the first matching line wins.
            var rule = rules.FirstOrDefault(r => SheetSmartActions.Wild(r.Item1, t.Name) || SheetSmartActions.Wild(r.Item1, full));
            if (rule.Item2 == null) { noRule++; continue; }
            // "Type Comments=Load bearing; Fire Rating=60" gives two entries; text after the first
            // "=" is the value, so the value may itself contain "=".
            foreach (var pair in rule.Item2.Split(';'))
            {
                int eq = pair.IndexOf('=');
                // A piece with no "=" or starting with "=" is ignored without counting.
                if (eq <= 0) continue;
                var param = pair[..eq].Trim();
                var value = pair[(eq + 1)..].Trim();
                // Looked up by parameter name on the type; an absent or read-only parameter is
                // counted as missing per pair.
                var p = t.LookupParameter(param);
                if (p == null || p.IsReadOnly) { missing++; continue; }
                var cur = SelectionActions.ParamText(p);
                // Compared ordinally with the text SelectionActions.ParamText gives, so any
                // difference, including case, is planned as a write.
                if (string.Equals(cur, value, StringComparison.Ordinal)) { same++; continue; }
                plan.Add((t, p, cur, value));
            }
        }
        return plan;
    }

    // ── Name pattern ──────────────────────────────────────────────────────────
    private static readonly Regex OwnToken = new(@"\{(Family|Category|Name|Type|Material|Thickness)\}", RegexOptions.IgnoreCase);

    /// <summary>
    /// OwnToken first replaces Family, Category, Name, Type, Material and Thickness
    /// case-insensitively, with Name and Type both giving the type name. Other braces go to
    /// DataActions.Expand. Returns (type, old name, final name) plus counts of unchanged and empty
    /// results.
    /// </summary>
    private static List<(ElementType, string, string)> NamePlan(HubRunContext ctx, out int same, out int empty)
    {
        var pattern = ctx.RequireText("pattern");
        same = empty = 0;
        var plan = new List<(ElementType, string, string)>();
        var bases = new List<string>(); // each planned name before its counter
        var types = Types(ctx);
        // Names taken by types outside the targets count as taken too.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Siblings outside the targets reserve their names under a key of class name, family name
        // and type name, so names only collide within the same class and family.
        foreach (var grp in types.GroupBy(t => t.GetType().Name + "|" + t.FamilyName, StringComparer.OrdinalIgnoreCase))
            foreach (var sib in Siblings(ctx.Doc, grp.First()))
                if (!types.Any(t => t.Id == sib.Id)) taken.Add(grp.Key + "|" + sib.Name);
        // Types are processed in Types order, so earlier types claim a base name first and later
        // ones receive counters.
        foreach (var t in types)
        {
            string name;
            try
            {
                var expanded = OwnToken.Replace(pattern, m =>
                {
                    switch (m.Groups[1].Value.ToLowerInvariant())
                    {
                        case "family": return t.FamilyName ?? "";
                        case "category": return CatName(t);
                        case "material":
                        {
                            // {Material} uses the first slot with a set id in MaterialSlots order,
                            // layers before parameters; no such slot gives an empty string.
                            var slot = MaterialSlots(ctx.Doc, t).FirstOrDefault(s => s.Item2 != null && s.Item2 != ElementId.InvalidElementId);
                            return slot.Item2 != null ? ctx.Doc.GetElement(slot.Item2)?.Name ?? "" : "";
                        }
                        case "thickness":
                            // {Thickness} is the total compound width in display units for host
                            // types, otherwise the text of a parameter named "Thickness"; any
                            // exception gives an empty string.
                            try { var cs = (t as HostObjAttributes)?.GetCompoundStructure(); return cs != null ? ctx.Len(cs.GetWidth()) : SelectionActions.ParamText(t.LookupParameter("Thickness")); }
                            catch { return ""; }
                        default: return t.Name;
                    }
                });
                // Remaining braces, such as {Width}, are filled in from the type by
                // DataActions.Expand.
                var s = DataActions.Expand(ctx.Doc, t, expanded);
                // Characters stripped or turned into spaces before naming. ":" becomes a space so
                // a name cannot look like "Family : Type".
                s = s.Replace(":", " ").Replace("{", "").Replace("}", "").Replace("[", "").Replace("]", "").Replace("|", " ").Replace(";", " ").Replace("?", "").Replace("`", "").Replace("~", "");
                // Whitespace runs collapse to one space after the removals: "Door : 900" becomes
                // "Door 900".
                name = Regex.Replace(s, @"\s{2,}", " ").Trim();
            }
            catch { name = ""; }
            // An empty result, including one produced by an exception while building it, skips the
            // type and is counted.
            if (name.Length == 0) { empty++; continue; }
            // Reservation key prefix: class name and family name, matching the sibling keys built
            // above.
            var key = t.GetType().Name + "|" + t.FamilyName + "|";
            // An unchanged name is still reserved, so a later type in the loop cannot take it, and
            // an earlier type planned to it moves on to its next free counter.
            if (string.Equals(name, t.Name, StringComparison.Ordinal))
            {
                // Example: targets A then B in one family. A is planned to "X", then B is already
                // named "X". A's entry moves to "X (2)", or the next free counter, and "X" stays
                // reserved for B.
                int k = plan.FindIndex(p => string.Equals(p.Item1.GetType().Name + "|" + p.Item1.FamilyName + "|" + p.Item3, key + name, StringComparison.OrdinalIgnoreCase));
                if (k >= 0) { var re = bases[k]; for (int i = 2; taken.Contains(key + re); i++) re = bases[k] + " (" + i + ")"; taken.Add(key + re); plan[k] = (plan[k].Item1, plan[k].Item2, re); }
                taken.Add(key + name); same++; continue;
            }
            var fin = name; // uniqueness: append " (2)", " (3)"… until free
            // If "Door 900" and "Door 900 (2)" are taken, fin becomes "Door 900 (3)".
            for (int i = 2; taken.Contains(key + fin); i++) fin = name + " (" + i + ")";
            taken.Add(key + fin);
            // bases keeps the name without its counter, in step with plan, so an entry displaced
            // later can recount from its base.
            plan.Add((t, t.Name, fin)); bases.Add(name);
        }
        return plan;
    }

    // ── Family membership helpers ─────────────────────────────────────────────

    /// <summary>The other types of the same family — or of the same kind for the built-in families.</summary>
    private static List<ElementType> Siblings(Document doc, ElementType t)
    {
        try
        {
            // Loadable family types come from the family's symbol ids. Other types come from all
            // types of the same class, narrowed to the same category when there is one.
            if (t is FamilySymbol fs && fs.Family != null)
                return fs.Family.GetFamilySymbolIds().Select(id => doc.GetElement(id) as ElementType).Where(x => x != null).ToList();
            var col = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(t.GetType());
            if (t.Category != null) col = col.OfCategoryId(t.Category.Id);
            return col.Cast<ElementType>().ToList();
        }
        catch { return new List<ElementType> { t }; }
    }

    /// <summary>Model instances per type id, scanning each targeted category once.</summary>
    private static Dictionary<ElementId, List<Element>> CountInstances(Document doc, List<ElementType> types)
    {
        // An id set of the types to count, so each instance costs one lookup.
        var ids = new HashSet<ElementId>(types.Select(t => t.Id));
        var map = new Dictionary<ElementId, List<Element>>();
        // One collector per distinct category; types without a category add no category to scan.
        foreach (var catId in types.Where(t => t.Category != null).Select(t => t.Category.Id).Distinct())
        {
            try
            {
                foreach (var e in new Autodesk.Revit.DB.FilteredElementCollector(doc).OfCategoryId(catId).WhereElementIsNotElementType())
                {
                    ElementId tid;
                    // Elements whose type id cannot be read are skipped.
                    try { tid = e.GetTypeId(); } catch { continue; }
                    // Instances of types outside the list are ignored, even when they share a
                    // category.
                    if (tid == null || !ids.Contains(tid)) continue;
                    if (!map.TryGetValue(tid, out var l)) map[tid] = l = new List<Element>();
                    l.Add(e);
                }
            }
            catch { }
        }
        // Types with no instance have no key; every caller treats a missing key as zero.
        return map;
    }

    /// <summary>Types of the targets' families that have no model instance — the deletion worklist.</summary>
    private static List<ElementType> Unused(HubRunContext ctx, out int families, out int used)
    {
        var all = new List<ElementType>();
        var inFamily = new HashSet<ElementId>();
        var fams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in Types(ctx))
        {
            // Family count key: class name, family name and category, so equally named families of
            // different kinds count separately.
            fams.Add(t.GetType().Name + "|" + t.FamilyName + "|" + CatName(t));
            foreach (var sib in Siblings(ctx.Doc, t))
                if (inFamily.Add(sib.Id)) all.Add(sib);
        }
        families = fams.Count;
        var counts = CountInstances(ctx.Doc, all);
        var unused = all.Where(t => !counts.TryGetValue(t.Id, out var l) || l.Count == 0)
            .OrderBy(t => t.FamilyName, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Types in use are all gathered siblings minus the unused ones.
        used = all.Count - unused.Count;
        return unused;
    }
}
