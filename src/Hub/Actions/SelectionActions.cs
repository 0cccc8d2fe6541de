/*
 * Registers the selection-group actions into the catalog. Each action's Run delegate gets a run
 * context with the targets, active view, document and UI document, and returns a one-line summary.
 * When an action cannot proceed it throws HubActionException; otherwise it reports what changed
 * and what was skipped. The export action builds CSV rows through ReadParam, ParamText and Csv.
 */
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions;

/// <summary>Actions that operate on whatever is visible: selection, view, elements' state.</summary>
internal static class SelectionActions
{
    public static void Register(HubActionCatalog c, Document doc)
    {
        c.Add(new HubAction
        {
            Key = "sel.select", Group = "Selection", Icon = "◎", Title = "Select in model", ReadOnly = true,
            Description = "Select the target elements in Revit and zoom to them.",
            Run = ctx =>
            {
                var ids = ctx.TargetIds;
                ctx.UiDoc.Selection.SetElementIds(ids);
                // ShowElements can throw. The catch keeps the selection already made and still
                // returns the success message.
                try { ctx.UiDoc.ShowElements(ids); } catch { /* e.g. no open view */ }
                return $"Selected {HubRunContext.N(ids.Count, "element")}";
            }
        });

        c.Add(new HubAction
        {
            Key = "sel.isolate", Group = "Selection", Icon = "◈", Title = "Isolate in active view",
            Description = "Temporary isolate the targets in the current view (Revit reveal mode, reversible).",
            Run = ctx =>
            {
                var view = ctx.ActiveView;
                // View-specific elements owned by another view are dropped because they cannot
                // appear here. Model elements are always kept.
                var ids = ctx.Targets.Where(e => !e.ViewSpecific || e.OwnerViewId == view.Id).Select(e => e.Id).ToList();
                // An empty list is reported as a failure instead of being passed to
                // IsolateElementsTemporary.
                if (ids.Count == 0) throw new HubActionException($"None of the targets can be shown in {view.Name}");
                view.IsolateElementsTemporary(ids);
                return $"Isolated {HubRunContext.N(ids.Count, "element")} in {view.Name}";
            }
        });

        c.Add(new HubAction
        {
            Key = "sel.hide", Group = "Selection", Icon = "◇", Title = "Hide in active view",
            Description = "Hide the targets in the current view (element hide, undo-able).",
            Run = ctx =>
            {
                var view = ctx.ActiveView;
                // Only hideable, currently visible targets are kept. For example, with 10 targets
                // of which 7 qualify, it hides 7 and reports 3 skipped, without telling apart
                // already-hidden from unhideable ones.
                var ids = ctx.Targets.Where(e => e.CanBeHidden(view) && !e.IsHidden(view)).Select(e => e.Id).ToList();
                if (ids.Count > 0) view.HideElements(ids);
                int skipped = ctx.Targets.Count - ids.Count;
                return $"Hidden {HubRunContext.N(ids.Count, "element")}" + (skipped > 0 ? $", {skipped} skipped (already hidden or not hideable)" : "");
            }
        });

        c.Add(new HubAction
        {
            Key = "sel.unhide", Group = "Selection", Icon = "◆", Title = "Unhide in active view",
            Description = "Unhide the targets in the current view.",
            Run = ctx =>
            {
                var view = ctx.ActiveView;
                // Only targets currently hidden in this view are unhidden, and no skipped count is
                // reported.
                var ids = ctx.Targets.Where(e => e.IsHidden(view)).Select(e => e.Id).ToList();
                if (ids.Count > 0) view.UnhideElements(ids);
                return $"Unhidden {HubRunContext.N(ids.Count, "element")}";
            }
        });

        // The count includes only elements whose pin state actually changed, so already-pinned
        // targets are not counted.
        c.Add(new HubAction
        {
            Key = "sel.pin", Group = "Selection", Icon = "●", Title = "Pin",
            Description = "Pin the targets so they cannot be moved by accident.",
            Run = ctx => { int n = 0; foreach (var e in ctx.Targets) if (!e.Pinned) { e.Pinned = true; n++; } return $"Pinned {HubRunContext.N(n, "element")}"; }
        });

        c.Add(new HubAction
        {
            Key = "sel.unpin", Group = "Selection", Icon = "○", Title = "Unpin",
            Description = "Unpin the targets.",
            Run = ctx => { int n = 0; foreach (var e in ctx.Targets) if (e.Pinned) { e.Pinned = false; n++; } return $"Unpinned {HubRunContext.N(n, "element")}"; }
        });

        c.Add(new HubAction
        {
            Key = "sel.delete", Group = "Selection", Icon = "⊘", Title = "Delete", Destructive = true,
            Description = "Delete the target elements from the model. Pinned elements are skipped unless you tick the box.",
            Confirm = "Delete the target elements? You can undo in Revit.",
            Inputs = { new HubCheckInput("unpin", "Also delete pinned elements", false) },
            Run = ctx =>
            {
                // Reads the "unpin" check input, which defaults to false.
                bool unpin = ctx.Flag("unpin");
                var ids = new List<ElementId>();
                int pinned = 0;
                foreach (var e in ctx.Targets)
                {
                    if (e.Pinned)
                    {
                        // Without the flag, pinned targets are counted and left out. With it, they
                        // are unpinned first so they can be deleted.
                        if (!unpin) { pinned++; continue; }
                        e.Pinned = false;
                    }
                    ids.Add(e.Id);
                }
                if (ids.Count == 0)
                    throw new HubActionException(pinned > 0 ? "All targets are pinned" : "Nothing to delete");
                // Log lines are built before Delete because deleted elements can no longer be
                // read.
                var logLines = ctx.Targets.Where(e => ids.Contains(e.Id)).Select(e => $"{e.Id.RcValue()} {e.Name}").ToList();
                var deleted = ctx.Doc.Delete(ids);
                foreach (var line in logLines)
                    ctx.Log(line, "deleted");
                // Delete returns every removed id, including dependents. If 3 ids are passed and 5
                // come back, the summary adds "(+2 dependent)".
                return $"Deleted {HubRunContext.N(ids.Count, "element")}" + (pinned > 0 ? $", {pinned} skipped (pinned)" : "")
                       + (deleted.Count > ids.Count ? $" (+{deleted.Count - ids.Count} dependent)" : "");
            }
        });

        c.Add(new HubAction
        {
            Key = "sel.export", Group = "Selection", Icon = "⇲", Title = "Export grid to CSV", ReadOnly = true,
            Description = "Write the targets with the columns currently shown to a CSV file on the Desktop and open it.",
            Run = ctx =>
            {
                var cols = ctx.VisibleParameters.ToList();
                var sb = new System.Text.StringBuilder();
                // The header has four fixed columns followed by each visible parameter name, all
                // quoted.
                sb.AppendLine(string.Join(",", new[] { "Id", "Category", "Family", "Type" }.Concat(cols).Select(Csv)));
                foreach (var e in ctx.Targets)
                {
                    var type = ctx.Doc.GetElement(e.GetTypeId()) as ElementType;
                    // A missing category or type gives null cells, which Csv writes as empty
                    // quoted fields.
                    var row = new List<string> { e.Id.RcValue().ToString(), e.Category?.Name, type?.FamilyName, type?.Name };
                    foreach (var p in cols) row.Add(ReadParam(e, type, p));
                    sb.AppendLine(string.Join(",", row.Select(Csv)));
                }
                // The file name is stamped to the second. WriteAllText overwrites an existing
                // file, so two exports in the same second share one file.
                var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "Parapet-Hub-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");
                System.IO.File.WriteAllText(path, sb.ToString(), System.Text.Encoding.UTF8);
                // The file is opened with its shell-associated program. A failure here is ignored
                // because the file is already written.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch { /* ignore */ }
                return $"Exported {HubRunContext.N(ctx.Targets.Count, "row")} to {System.IO.Path.GetFileName(path)}";
            }
        });

        // Ids are joined with semicolons into one clipboard string.
        c.Add(new HubAction
        {
            Key = "sel.copyids", Group = "Selection", Icon = "⧉", Title = "Copy element ids", ReadOnly = true,
            Description = "Copy the target ids to the clipboard (paste into Revit's Select by ID).",
            Run = ctx => { System.Windows.Clipboard.SetText(string.Join(";", ctx.Targets.Select(e => e.Id.RcValue().ToString()))); return $"Copied {HubRunContext.N(ctx.Targets.Count, "id")}"; }
        });
    }

    /// <summary>Read one parameter as display text (instance first, then type; Yes/No shown as Yes/No).</summary>
    internal static string ReadParam(Element e, ElementType? t, string name)
    {
        // The instance parameter wins, and the type is consulted only when the instance lookup
        // returns null.
        var p = e.LookupParameter(name) ?? t?.LookupParameter(name);
        return ParamText(p);
    }

    internal static string ParamText(Parameter? p)
    {
        // A missing parameter or one without a value gives an empty string.
        if (p == null || !p.HasValue) return "";
        try
        {
            // Yes/No integers become "Yes" or "No", and other types prefer the unit-formatted
            // value string. Doubles fall back to "0.###", so 1.23456 gives "1.235". An ElementId
            // gives the referenced element's name, or its id number if that element is not found.
            // Any exception yields "".
            return p.StorageType switch
            {
                StorageType.String => p.AsString() ?? "",
                StorageType.Integer => RevitCompat.IsYesNo(p.Definition) ? (p.AsInteger() == 1 ? "Yes" : "No") : (p.AsValueString() ?? p.AsInteger().ToString()),
                StorageType.Double => p.AsValueString() ?? p.AsDouble().ToString("0.###"),
                StorageType.ElementId => p.AsElementId() is var id && id != null && id != ElementId.InvalidElementId ? p.Element?.Document.GetElement(id)?.Name ?? id.RcValue().ToString() : "",
                _ => p.AsValueString() ?? "",
            };
        }
        catch { return ""; }
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so a"b becomes "a""b" and null becomes
    /// "".
    /// </summary>
    internal static string Csv(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
}
