/*
 * Registers five kinds of coordination actions on a HubActionCatalog: move to workset, set phase
 * created or demolished, set level, check pinned, and find duplicates. The editing actions share
 * one pattern: read the chosen value, walk ctx.Targets, count changed, same and skipped elements,
 * log each change with its old and new value, and return a summary string. The two read-only
 * actions instead replace the Revit selection with what they found. Choice lists and the tolerance
 * default are built from the registration document, while Run works on ctx.Doc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions;

/// <summary>Coordination actions (worksets, phases, levels, pinned, duplicates). Group "Coordination", any category.</summary>
internal static class CoordinationActions
{
    public static void Register(HubActionCatalog c, Document doc)
    {
        // Used only in the tolerance input's label, so the user types the tolerance in display
        // units.
        string lenUnit = RevitCompat.LengthUnitLabel(doc);

        HubAction moveWs = new()
        {
            Key = "coord.workset", Group = "Coordination", Icon = "⊞", Title = "Move to workset",
            Description = "Set the workset of the targets.",
            Inputs = { new HubChoiceInput("ws", "Workset", HubChoice.Worksets(doc), 0, true) },
            Run = ctx =>
            {
                // Checked again inside Run, so a run on a non-workshared model stops with a
                // message before any parameter is touched.
                if (!ctx.Doc.IsWorkshared)
                    throw new HubActionException("Model is not workshared");
                object wsId = ctx.ChoiceValue("ws");
                if (wsId == null) throw new HubActionException("Choose a workset");
                // The workset parameter holds an integer id, so the choice value is converted once
                // and compared with AsInteger below.
                int wsInt = System.Convert.ToInt32(wsId);
                string wsLabel = ctx.Choice("ws")?.Label ?? wsInt.ToString();
                int changed = 0, same = 0, skipped = 0;
                foreach (Element e in ctx.Targets)
                {
                    Parameter p = e.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM); // 'Element is in workset'
                    // The skipped count also includes elements whose Set call returns false, so
                    // the summary reason covers both cases.
                    if (p == null || p.IsReadOnly) { skipped++; continue; }
                    if (p.AsInteger() == wsInt) { same++; continue; }
                    // The old text is read before Set so the log line can show the value it
                    // replaced.
                    string old = p.AsValueString();
                    if (p.Set(wsInt))
                    {
                        changed++;
                        ctx.Log($"{e.Id.RcValue()} {e.Name}", $"Workset: {old} → {wsLabel}");
                    }
                    else skipped++;
                }
                // Each suffix appears only when its count is above zero.
                return $"Moved {HubRunContext.N(changed, "element")} to {wsLabel}"
                    + (same > 0 ? $", {same} already there" : "")
                    + (skipped > 0 ? $", {skipped} skipped (workset read-only)" : "");
            }
        };
        // Registration still adds the action, but greys it out with a hint when the model has no
        // worksets.
        if (!doc.IsWorkshared)
        {
            moveWs.IsEnabled = false;
            moveWs.Hint = "Model is not workshared";
        }
        c.Add(moveWs);

        // The two phase actions differ only in the built-in parameter; PhaseAction gives the
        // demolished one a "None" choice.
        c.Add(PhaseAction(doc, "coord.phasecreated", "Set phase created", BuiltInParameter.PHASE_CREATED, "Phase Created"));
        c.Add(PhaseAction(doc, "coord.phasedemolished", "Set phase demolished", BuiltInParameter.PHASE_DEMOLISHED, "Phase Demolished"));

        c.Add(new HubAction
        {
            Key = "coord.level", Group = "Coordination", Icon = "≡", Title = "Set level",
            Description = "Move family instances to another level (Level / Reference Level parameter). Other elements are skipped.",
            Inputs = { new HubChoiceInput("level", "Level", HubChoice.Levels(doc), 0, true) },
            Run = ctx =>
            {
                ElementId lvlId = ctx.RequireId("level", "Level");
                string lvlLabel = ctx.Choice("level")?.Label ?? "";
                int changed = 0, same = 0, skipped = 0;
                foreach (Element e in ctx.Targets)
                {
                    // Only FamilyInstance elements carry these level parameters here; everything
                    // else counts as skipped.
                    if (e is not FamilyInstance) { skipped++; continue; }
                    // Level first, Reference Level as the fallback (some families only expose the latter).
                    Parameter p = e.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM);
                    if (p == null || p.IsReadOnly) p = e.get_Parameter(BuiltInParameter.FAMILY_HOST_REFERENCE_LEVEL_PARAM);
                    if (p == null || p.IsReadOnly) { skipped++; continue; }
                    // An element already on the chosen level counts as same, so a second run
                    // reports no changes.
                    if (p.AsElementId() == lvlId) { same++; continue; }
                    string old = Hub.Actions.SelectionActions.ParamText(p);
                    if (p.Set(lvlId)) { changed++; ctx.Log($"{e.Id.RcValue()} {e.Name}", $"Level: {old} → {lvlLabel}"); }
                    else skipped++;
                }
                return $"Set level {lvlLabel} on {HubRunContext.N(changed, "element")}"
                    + (same > 0 ? $", {same} already there" : "")
                    + (skipped > 0 ? $", {skipped} skipped (not a family instance or level read-only)" : "");
            }
        });

        c.Add(new HubAction
        {
            Key = "coord.checkpinned", Group = "Coordination", Icon = "●", Title = "Check pinned", ReadOnly = true,
            Description = "Report how many targets are pinned and select them in Revit.",
            Run = ctx =>
            {
                // The selection is replaced even when the list is empty, which clears the current
                // selection if nothing is pinned.
                List<ElementId> pinned = ctx.Targets.Where(e => e.Pinned).Select(e => e.Id).ToList();
                ctx.UiDoc.Selection.SetElementIds(pinned);
                return $"{HubRunContext.N(pinned.Count, "element")} pinned of {ctx.Targets.Count}" + (pinned.Count > 0 ? " (selected)" : "");
            }
        });

        c.Add(new HubAction
        {
            Key = "coord.duplicates", Group = "Coordination", Icon = "⧉", Title = "Find duplicates at same location", ReadOnly = true,
            Description = "Targets of the same category and type whose location point (or curve midpoint) coincides within the tolerance. The extra copies are selected; the first occurrence is kept.",
            Inputs = { new HubNumberInput("tol", $"Tolerance ({lenUnit})", Math.Max(0.001, Math.Round(RevitCompat.LengthToDisplay(doc, 0.01), 3)), 0, 1e9) },
            Run = ctx =>
            {
                // The typed tolerance is converted from display units to internal length; a zero
                // or negative result becomes 1e-6 so points that differ only by tiny rounding
                // still match.
                double tol = RevitCompat.LengthToInternal(ctx.Doc, ctx.Number("tol"));
                if (tol <= 0) tol = 1e-6;
                var groups = new Dictionary<string, List<KeyValuePair<Element, XYZ>>>();
                int noLoc = 0;
                foreach (Element e in ctx.Targets)
                {
                    XYZ pt = LocationOf(e);
                    if (pt == null) { noLoc++; continue; }
                    // Elements are compared only within the same category and type; an element
                    // without a category uses -1 in the key.
                    string key = (e.Category?.Id.RcValue() ?? -1) + "|" + e.GetTypeId().RcValue();
                    if (!groups.TryGetValue(key, out var list)) { list = new(); groups[key] = list; }
                    list.Add(new KeyValuePair<Element, XYZ>(e, pt));
                }
                var dupIds = new List<ElementId>();
                var done = new HashSet<ElementId>();
                foreach (var list in groups.Values)
                {
                    if (list.Count < 2) continue;
                    // Sorting by id makes the lowest id in each cluster the kept occurrence.
                    var ordered = list.OrderBy(k => k.Key.Id.RcValue()).ToList();
                    for (int i = 0; i < ordered.Count; i++)
                    {
                        // Marked elements are never anchors and never added twice. Example: A (id
                        // 1) at 0, B (id 2) at 0.6×tol, C (id 3) at 1.2×tol gives A–B within tol,
                        // so B is marked; A–C is over tol, and B is skipped as an anchor, so C is
                        // kept.
                        if (done.Contains(ordered[i].Key.Id)) continue;
                        for (int j = i + 1; j < ordered.Count; j++)
                        {
                            if (done.Contains(ordered[j].Key.Id)) continue;
                            // Every pair in a group is compared, so the work grows with the square
                            // of the group size.
                            if (ordered[i].Value.DistanceTo(ordered[j].Value) <= tol)
                            {
                                dupIds.Add(ordered[j].Key.Id);
                                done.Add(ordered[j].Key.Id);
                            }
                        }
                    }
                }
                ctx.UiDoc.Selection.SetElementIds(dupIds);
                if (dupIds.Count > 0)
                {
                    // Any failure to zoom to the duplicates is ignored so the summary is still
                    // returned.
                    try { ctx.UiDoc.ShowElements(dupIds); } catch { }
                }
                // The element count covers only targets that had a usable location.
                return $"Found {HubRunContext.N(dupIds.Count, "duplicate")} in {HubRunContext.N(ctx.Targets.Count - noLoc, "element")}"
                    + (dupIds.Count > 0 ? " (selected - use Delete to remove)" : "")
                    + (noLoc > 0 ? $", {noLoc} skipped (no location)" : "");
            }
        });
    }

    /// <summary>Phase created / Phase demolished. The demolished choice list offers "None" first (an invalid
    /// element id).</summary>
    private static HubAction PhaseAction(Document doc, string key, string title, BuiltInParameter bip, string label) => new()
    {
        Key = key, Group = "Coordination", Icon = "◔", Title = title,
        Description = $"Set the {label} parameter of the targets.",
        Inputs = { new HubChoiceInput("phase", "Phase", PhaseChoices(doc, bip == BuiltInParameter.PHASE_DEMOLISHED), 0, true) },
        Run = ctx =>
        {
            // The "None" choice yields InvalidElementId, not null, so it passes this check and
            // clears the demolished phase.
            ElementId phId = ctx.ChoiceId("phase");
            if (phId == null) throw new HubActionException("Choose a phase");
            string phLabel = ctx.Choice("phase")?.Label ?? "";
            int changed = 0, same = 0, skipped = 0;
            foreach (Element e in ctx.Targets)
            {
                Parameter p = e.get_Parameter(bip);
                if (p == null || p.IsReadOnly) { skipped++; continue; }
                if (p.AsElementId() == phId) { same++; continue; }
                string old = Hub.Actions.SelectionActions.ParamText(p);
                bool ok;
                // An exception from Set is counted like a refused Set, so one bad element does not
                // stop the loop.
                try { ok = p.Set(phId); } catch { ok = false; }
                if (ok)
                {
                    changed++;
                    // An empty old value is logged as "None".
                    ctx.Log($"{e.Id.RcValue()} {e.Name}", $"{label}: {(old.Length == 0 ? "None" : old)} → {phLabel}");
                }
                else skipped++;
            }
            return $"Set {label} = {phLabel} on {HubRunContext.N(changed, "element")}"
                + (same > 0 ? $", {same} unchanged" : "")
                + (skipped > 0 ? $", {skipped} skipped (no phase or refused)" : "");
        }
    };

    private static List<HubChoice> PhaseChoices(Document doc, bool allowNone)
    {
        List<HubChoice> list = HubChoice.Phases(doc);
        // Inserted at index 0, so "None" is the default choice (index 0) of the demolished list.
        if (allowNone) list.Insert(0, new HubChoice("None", ElementId.InvalidElementId));
        return list;
    }

    /// <summary>
    /// Gives the point for point-based elements and the midpoint of a bound curve for curve-based
    /// ones; any other location, or an exception while reading it, gives null, which the duplicate
    /// finder counts as no location.
    /// </summary>
    private static XYZ LocationOf(Element e)
    {
        try
        {
            if (e.Location is LocationPoint lp) return lp.Point;
            // With normalized parameters, 0.5 is the curve's midpoint parameter; unbound curves
            // have no ends, so they fall through to null.
            if (e.Location is LocationCurve lc && lc.Curve != null && lc.Curve.IsBound) return lc.Curve.Evaluate(0.5, true);
        }
        catch { }
        return null;
    }
}
