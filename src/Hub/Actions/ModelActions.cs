/*
 * Registers three read-only actions in the "Model" group, each a lambda that takes a run context
 * and returns a one-line result string. The parameter check walks the context's targets and
 * selects those whose parameter is blank or absent. The summary scans the whole document for model
 * element counts, warnings, links, CAD imports and file size. The warnings action selects every
 * element a warning names. The first and third actions replace the current Revit selection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Actions;

internal static class ModelActions
{
    public static void Register(HubActionCatalog c, Document doc)
    {
        // How many of the targets carry a value in a parameter.
        c.Add(new HubAction
        {
            Key = "model.paramfilled", Group = "Model", Icon = "☐",
            Title = "Check parameter filled", ReadOnly = true,
            Description = "Count targets with and without a value in a parameter " +
                          "(instance, then type). The empty ones are selected in Revit.",
            Inputs = { new HubParamInput("param", "Parameter", null, true) },
            Run = ctx =>
            {
                var pname = ctx.RequireText("param", "Parameter name");
                int filled = 0, missing = 0;
                var emptyIds = new List<ElementId>();
                foreach (var el in ctx.Targets)
                {
                    // Looks up the instance parameter first. If there is none, it tries the same
                    // name on the element's type, which yields null when the type id does not
                    // resolve to an ElementType.
                    var p = el.LookupParameter(pname)
                            ?? (ctx.Doc.GetElement(el.GetTypeId()) as ElementType)?.LookupParameter(pname);
                    // Elements without the parameter are counted as missing but are still selected
                    // along with the blank ones.
                    if (p == null) { missing++; emptyIds.Add(el.Id); continue; }
                    // Values made only of whitespace count as empty.
                    if (SelectionActions.ParamText(p).Trim().Length > 0) filled++;
                    else emptyIds.Add(el.Id);
                }
                ctx.UiDoc.Selection.SetElementIds(emptyIds);
                // emptyIds holds both missing and blank elements, so subtracting missing leaves
                // only the blank ones. For example, 10 targets with 6 filled and 1 missing give 4
                // ids and 3 empty.
                var notFilled = emptyIds.Count - missing;
                return pname + ": " + HubRunContext.N(filled, "element") + " filled, " + notFilled + " empty"
                     + (missing > 0 ? ", " + missing + " without the parameter" : "")
                     + (emptyIds.Count > 0 ? " (" + emptyIds.Count + " selected)" : "");
            }
        });

        // Project at a glance.
        c.Add(new HubAction
        {
            Key = "model.summary", Group = "Model", Icon = "Σ",
            Title = "Model summary", ReadOnly = true, NeedsTargets = false,
            Description = "Element counts for the five largest categories, warnings, links and file size.",
            Run = ctx =>
            {
                var cats = new Dictionary<string, int>();
                int total = 0;
                foreach (var el in new FilteredElementCollector(ctx.Doc).WhereElementIsNotElementType())
                {
                    var cat = el.Category;
                    // Only Model-type categories are tallied, so annotation and uncategorized
                    // instances are left out of total.
                    if (cat == null || cat.CategoryType != CategoryType.Model) continue;
                    total++;
                    var n = cat.Name;
                    // Counts are keyed by category name, so categories that share a name share one
                    // count.
                    cats[n] = cats.TryGetValue(n, out var k) ? k + 1 : 1;
                }
                // When there are fewer than five categories, fewer are listed; when there are
                // none, the parentheses are empty.
                var top = string.Join(", ", cats.OrderByDescending(k => k.Value).Take(5)
                                               .Select(k => k.Key + " " + k.Value.ToString("N0")));
                int warnings = 0;
                // Each probe is wrapped so that a failure leaves its figure at zero instead of
                // aborting the summary.
                try { warnings = ctx.Doc.GetWarnings().Count; } catch { }
                int links = 0;
                try { links = new FilteredElementCollector(ctx.Doc).OfClass(typeof(RevitLinkInstance)).GetElementCount(); } catch { }
                int cad = 0;
                try { cad = new FilteredElementCollector(ctx.Doc).OfClass(typeof(ImportInstance)).GetElementCount(); } catch { }
                string sizeTxt = "";
                try
                {
                    var path = ctx.Doc.PathName;
                    // The size is omitted for unsaved documents or files not found on disk. As an
                    // example, 52,428,800 bytes / 1,048,576 formats as "50 MB".
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                        sizeTxt = ", " + (new FileInfo(path).Length / 1048576.0).ToString("0.#") + " MB";
                }
                catch { }
                return total.ToString("N0") + " model elements (" + top + "), "
                     + HubRunContext.N(warnings, "warning") + ", " + HubRunContext.N(links, "Revit link")
                     + (cad > 0 ? ", " + HubRunContext.N(cad, "CAD import") : "") + sizeTxt;
            }
        });

        // Highlight everything a warning refers to.
        c.Add(new HubAction
        {
            Key = "model.warnings", Group = "Model", Icon = "⚠",
            Title = "Select all warnings elements", ReadOnly = true, NeedsTargets = false,
            Description = "Select every element referenced by a warning in the model.",
            Run = ctx =>
            {
                IList<FailureMessage> fms;
                // Unlike the summary, a failure here aborts the action with a HubActionException
                // carrying the original message.
                try { fms = ctx.Doc.GetWarnings(); }
                catch (Exception ex) { throw new HubActionException("Warnings unavailable: " + ex.Message); }
                var ids = new HashSet<ElementId>();
                foreach (var f in fms)
                {
                    // The HashSet collapses elements named by several warnings. Invalid or
                    // unresolvable ids are dropped, and a warning whose elements cannot be read is
                    // skipped.
                    try { foreach (var id in f.GetFailingElements())
                              if (id != null && id != ElementId.InvalidElementId && ctx.Doc.GetElement(id) != null) ids.Add(id); }
                    catch { }
                }
                var list = ids.ToList();
                ctx.UiDoc.Selection.SetElementIds(list);
                // The warning count includes warnings that contributed no elements.
                return "Selected " + HubRunContext.N(list.Count, "element") + " from " + HubRunContext.N(fms.Count, "warning");
            }
        });
    }
}
