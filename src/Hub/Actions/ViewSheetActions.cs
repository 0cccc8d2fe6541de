/*
 * Registers a set of view and sheet actions in a HubActionCatalog; each action's Run reads its
 * inputs from the run context, walks the selected targets filtered by the Views or Sheets helpers,
 * changes the document, logs each change and returns a one-line summary. When nothing could be
 * changed, most actions throw HubActionException with the reason instead of returning a summary.
 * The helpers below are shared across actions: PlacedViewIds feeds both sheet creation and the
 * unplaced-view cleanup, SetUniqueName backs creation, duplication and view renaming, and Rename
 * serves both rename actions. The two cleanup actions ignore the selection and collect their
 * candidates from the whole document.
 */
using System.Text.RegularExpressions;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB;
using RevitElementHub.Services;

namespace RevitElementHub.Hub.Actions;

/// <summary>
/// View &amp; sheet actions. Most work on the selected targets: rename actions rename
/// whatever is selected; the others filter the selection to the element type they apply
/// to and tell the user how many targets were skipped and why. The cleanup actions need no selection.
/// </summary>
internal static class ViewSheetActions
{
    /// <summary>
    /// Group label given to every action registered here, so they appear together in the catalog.
    /// </summary>
    private const string Group = "Views & sheets";
    /// <summary>Registers all view and sheet actions owned by the ViewSheetActions class.</summary>
    public static void Register(HubActionCatalog c, Document doc)
    {
        // ---- Create sheets from views -------------------------------------------------
        c.Add(new HubAction
        {
            Key = "view.sheets", Group = Group, Icon = "▤",
            Title = "Create sheets from views",
            Categories = new[] { BuiltInCategory.OST_Views },
            Description = "One new sheet per view, named after the view, numbered from the pattern "
                        + "(A101, A102 …) skipping numbers already in use. The view is placed at the centre of the sheet.",
            Inputs =
            {
                new HubChoiceInput("titleblock", "Title block", HubChoice.Types(doc, BuiltInCategory.OST_TitleBlocks), required: true),
                new HubTextInput  (key: "pattern", label: "First sheet number", initial: "A101", required: true),
            },
            Run = ctx =>
            {
                // Inputs are read and the sheet numbering is set up before any sheet is created,
                // so a missing title block or pattern fails with nothing changed.
                ElementId titleblock = ctx.RequireId("titleblock", "Title block");
                // The taken set is built once from every sheet in the document; SheetNumbering
                // adds each number it hands out, so later calls in this loop skip it too.
                var numbering = new SheetNumbering(ctx.RequireText("pattern", "First sheet number"), ExistingSheetNumbers(ctx.Doc));
                var views = Views(ctx).ToList();
                if (views.Count == 0) throw new HubActionException("No views among the targets (templates and sheets are skipped)");

                // Views already shown in a viewport or as a placed schedule are skipped; the set
                // is not updated inside the loop.
                HashSet<ElementId> onSheets = PlacedViewIds(ctx.Doc);
                int made = 0, skipped = 0;
                string? first = null, lastNumber = null;
                foreach (var v in views)
                {
                    // Counted as skipped and reported together with unplaceable views in the
                    // summary.
                    if (onSheets.Contains(v.Id)) { skipped++; continue; }
                    ViewSheet sheet = ViewSheet.Create(ctx.Doc, titleblock);
                    // A view that cannot be placed on the new sheet gets no sheet: the sheet is deleted again.
                    bool placeable = false;
                    // An exception from the placement check is treated the same as a false answer.
                    try { placeable = Viewport.CanAddViewToSheet(ctx.Doc, sheet.Id, v.Id); } catch { }
                    // Deleting the fresh sheet here means Next has not been called yet, so no
                    // number is used up for a view that gets no sheet.
                    if (!placeable) { ctx.Doc.Delete(sheet.Id); skipped++; continue; }
                    string number = numbering.Next();
                    sheet.SheetNumber = number;
                    // The sheet takes the view's name; when that name is taken, SetUniqueName
                    // appends " (2)", " (3)" and so on.
                    SetUniqueName(sheet, v.Name);
                    // A placement failure is swallowed; the sheet keeps its number and name and is
                    // still counted as made.
                    try { Viewport.Create(ctx.Doc, sheet.Id, v.Id, SheetCentre(sheet)); } catch { }
                    first ??= number;
                    lastNumber = number;
                    made++;
                    ctx.Log(Label(v), "sheet " + number + " created");
                }
                if (made == 0) throw new HubActionException("None of the views can be placed on a sheet (already on a sheet, or not a placeable view type)");
                // Shows the first and last numbers handed out, e.g. "A101–A104"; numbers skipped
                // because they were taken may lie inside that span, and a single sheet shows just
                // "A101".
                string range = first == lastNumber ? first! : first + "–" + lastNumber;
                return "Created " + HubRunContext.N(made, "sheet") + " (" + range + ")" + Skipped(skipped, "already on a sheet or not placeable");
            },
        });

        // ---- Views: duplicate ---------------------------------------------------------
        c.Add(new HubAction
        {
            Key = "view.duplicate", Group = Group, Icon = "⧉",
            Title = "Duplicate views",
            Categories = new[] { BuiltInCategory.OST_Views },
            Description = "Duplicate each view (plain, with detailing or as dependent). The copy is named prefix + name + suffix; a counter is added when that name is taken.",
            Inputs =
            {
                new HubChoiceInput("mode", "Mode", new List<HubChoice>
                {
                    new("Duplicate",       ViewDuplicateOption.Duplicate),
                    new("With detailing",  ViewDuplicateOption.WithDetailing),
                    new("As dependent",    ViewDuplicateOption.AsDependent),
                }, required: true),
                new HubTextInput("prefix", "Prefix", required: false),
                new HubTextInput("suffix", "Suffix", initial: " Copy", required: false),
            },
            Run = ctx =>
            {
                // Falls back to a plain duplicate if the chosen value is not a
                // ViewDuplicateOption.
                ViewDuplicateOption mode = ctx.ChoiceValue("mode") is ViewDuplicateOption o ? o : ViewDuplicateOption.Duplicate;
                // Prefix and suffix are read as typed: ctx.Text trims, which would drop the space of " Copy".
                string Typed(string key) => ctx.Action.Inputs.OfType<HubTextInput>().FirstOrDefault(i => i.Key == key)?.Text ?? "";
                string prefix = Typed("prefix"), suffix = Typed("suffix");
                int done = 0, skipped = 0;
                foreach (View v in Views(ctx))
                {
                    // Asks Revit first so unsupported combinations (for example dependents of a
                    // view type that has none) are skipped rather than thrown.
                    if (!v.CanViewBeDuplicated(mode)) { skipped++; continue; }
                    ElementId copyId = v.Duplicate(mode);
                    // A returned id that does not resolve to a View is counted as skipped.
                    if (ctx.Doc.GetElement(copyId) is not View copy) { skipped++; continue; }
                    // Dependent copies are not renamed here, so they keep the name Revit gave
                    // them.
                    if (mode != ViewDuplicateOption.AsDependent)
                        SetUniqueName(copy, prefix + v.Name + suffix);
                    done++;
                    ctx.Log(Label(v), "duplicated → " + copy.Name);
                }
                if (done == 0) throw new HubActionException("None of the views can be duplicated this way");
                return "Duplicated " + HubRunContext.N(done, "view") + Skipped(skipped, "cannot be duplicated this way");
            },
        });

        // ---- Views: apply template ----------------------------------------------------
        c.Add(new HubAction
        {
            Key = "view.template", Group = Group, Icon = "◈",
            Title = "Apply view template",
            Categories = new[] { BuiltInCategory.OST_Views },
            Description = "Assign the chosen view template to each view that accepts it.",
            Inputs =
            {
                new HubChoiceInput("template", "View template", HubChoice.ViewTemplates(doc), required: true),
            },
            Run = ctx =>
            {
                // The list of templates was built when the action was registered; the chosen id is
                // resolved again against the running document.
                ElementId id = ctx.RequireId("template", "View template");
                string name = ctx.Doc.GetElement(id)?.Name ?? "template";
                int done = 0, sameAlready = 0, invalid = 0;
                foreach (View v in Views(ctx))
                {
                    // Checked before validity, so a view already using the template counts as
                    // "already applied" rather than invalid.
                    if (v.ViewTemplateId == id) { sameAlready++; continue; }
                    if (!v.IsValidViewTemplate(id)) { invalid++; continue; }
                    v.ViewTemplateId = id;
                    done++;
                    ctx.Log(Label(v), "template → " + name);
                }
                // Distinguishes the two reasons for doing nothing: at least one view rejected the
                // template, or every view already had it.
                if (done == 0) throw new HubActionException(invalid > 0
                    ? "The template does not fit any of the views"
                    : "All views already use " + name);
                return "Applied " + name + " to " + HubRunContext.N(done, "view") + Skipped(sameAlready, "already applied") + Skipped(invalid, "template not valid for view type");
            },
        });

        // ---- Views: remove template ---------------------------------------------------
        c.Add(new HubAction
        {
            Key = "view.untemplate", Group = Group, Icon = "◇",
            Title = "Remove view template",
            Categories = new[] { BuiltInCategory.OST_Views },
            Description = "Detach the view template from each view. Current settings stay as they are.",
            Run = ctx =>
            {
                int done = 0, none = 0;
                foreach (View v in Views(ctx))
                {
                    // Views without a template are counted separately so the summary can say why
                    // they were untouched.
                    if (v.ViewTemplateId == ElementId.InvalidElementId) { none++; continue; }
                    // The name is read before the id is cleared so the log can still show which
                    // template was removed.
                    string? name = ctx.Doc.GetElement(v.ViewTemplateId)?.Name;
                    v.ViewTemplateId = ElementId.InvalidElementId;
                    done++;
                    ctx.Log(Label(v), "template removed (" + name + ")");
                }
                if (done == 0) throw new HubActionException("None of the views has a template");
                return "Removed the template from " + HubRunContext.N(done, "view") + Skipped(none, "no template");
            },
        });

        // ---- Views: rename ------------------------------------------------------------
        c.Add(new HubAction
        {
            Key = "view.rename", Group = Group, Icon = "✎",
            Title = "Rename views",
            Categories = new[] { BuiltInCategory.OST_Views },
            Description = "Find & replace in the view name, or add a prefix/suffix. Names that would collide get a counter.",
            Inputs =
            {
                new HubChoiceInput("mode", "Mode", HubChoice.Of("Find & replace", "Prefix / suffix"), required: true),
                new HubTextInput("find", "Find", required: false),
                new HubTextInput("replace", "Replace with", required: false),
                new HubTextInput("prefix", "Prefix", required: false),
                new HubTextInput("suffix", "Suffix", required: false),
            },
            Run = ctx => Rename(ctx, Views(ctx).Cast<Element>(), "view", v => v.Name, (v, n) => SetUniqueName((View)v, n)),
        });

        // ---- Views: scale -------------------------------------------------------------
        c.Add(new HubAction
        {
            Key = "view.scale", Group = Group, Icon = "⤢",
            Title = "Set view scale",
            Categories = new[] { BuiltInCategory.OST_Views },
            Description = "Set the scale denominator (100 = 1:100). Views whose scale is controlled by a template are skipped.",
            Inputs =
            {
                new HubNumberInput("scale", "Scale 1 :", 100, 1, 24000),
            },
            Run = ctx =>
            {
                int scale = ctx.Int("scale");
                // Repeats the input's own bounds so a value outside 1–24000 fails before any view
                // is touched.
                if (scale < 1 || scale > 24000) throw new HubActionException("Scale must be between 1 and 24000");
                int done = 0, already = 0, refused = 0;
                foreach (View v in Views(ctx))
                {
                    // Views already at the requested scale are skipped without calling the setter.
                    if (v.Scale == scale) { already++; continue; }
                    int before = v.Scale;
                    // Any exception from the setter, such as a template controlling the scale, is
                    // counted as refused and the loop goes on.
                    try { v.Scale = scale; }
                    catch { refused++; continue; }
                    done++;
                    ctx.Log(Label(v), "scale 1:" + before + " → 1:" + scale);
                }
                if (done == 0) throw new HubActionException(refused > 0
                    ? "Scale is controlled by a template or not supported on these views"
                    : "All views are already 1:" + scale);
                return "Set 1:" + scale + " on " + HubRunContext.N(done, "view") + Skipped(already, "already 1:" + scale) + Skipped(refused, "template-controlled or not supported");
            },
        });

        // ---- Views: detail level ------------------------------------------------------
        c.Add(new HubAction
        {
            Key = "view.detail", Group = Group, Icon = "▦",
            Title = "Set detail level",
            Categories = new[] { BuiltInCategory.OST_Views },
            Description = "Coarse, medium or fine. Views whose detail level is controlled by a template are skipped.",
            Inputs =
            {
                new HubChoiceInput("level", "Detail level", new List<HubChoice>
                {
                    new("Coarse", ViewDetailLevel.Coarse),
                    new("Medium", ViewDetailLevel.Medium),
                    new("Fine",   ViewDetailLevel.Fine),
                }, selectedIndex: 1, required: true),
            },
            Run = ctx =>
            {
                ViewDetailLevel level = ctx.ChoiceValue("level") is ViewDetailLevel l ? l : ViewDetailLevel.Medium;
                int done = 0, already = 0, refused = 0;
                foreach (View v in Views(ctx))
                {
                    ViewDetailLevel before;
                    // Reading the detail level can itself throw on some view types; those views
                    // are counted as refused.
                    try { before = v.DetailLevel; } catch { refused++; continue; }
                    if (before == level) { already++; continue; }
                    try { v.DetailLevel = level; }
                    catch { refused++; continue; }
                    done++;
                    ctx.Log(Label(v), "detail " + before + " → " + level);
                }
                if (done == 0) throw new HubActionException(refused > 0
                    ? "Detail level is controlled by a template or not supported on these views"
                    : "All views are already " + level);
                return "Set " + level + " on " + HubRunContext.N(done, "view") + Skipped(already, "already " + level) + Skipped(refused, "template-controlled or not supported");
            },
        });

        // ---- Views: discipline --------------------------------------------------------
        c.Add(new HubAction
        {
            Key = "view.discipline", Group = Group, Icon = "⚙",
            Title = "Set discipline",
            Categories = new[] { BuiltInCategory.OST_Views },
            Description = "Set the view discipline. Drafting views, legends and template-controlled views are skipped.",
            Inputs =
            {
                new HubChoiceInput("discipline", "Discipline", new List<HubChoice>
                {
                    new("Architectural", ViewDiscipline.Architectural),
                    new("Structural",    ViewDiscipline.Structural),
                    new("Mechanical",    ViewDiscipline.Mechanical),
                    new("Electrical",    ViewDiscipline.Electrical),
                    new("Plumbing",      ViewDiscipline.Plumbing),
                    new("Coordination",  ViewDiscipline.Coordination),
                }, required: true),
            },
            Run = ctx =>
            {
                ViewDiscipline discipline = ctx.ChoiceValue("discipline") is ViewDiscipline d ? d : ViewDiscipline.Architectural;
                int done = 0, already = 0, refused = 0;
                foreach (View v in Views(ctx))
                {
                    ViewDiscipline before;
                    // Same pattern as detail level: a failing read or write counts the view as
                    // refused rather than stopping the run.
                    try { before = v.Discipline; } catch { refused++; continue; }
                    if (before == discipline) { already++; continue; }
                    try { v.Discipline = discipline; }
                    catch { refused++; continue; }
                    done++;
                    ctx.Log(Label(v), "discipline " + before + " → " + discipline);
                }
                if (done == 0) throw new HubActionException(refused > 0
                    ? "Discipline is template-controlled or not supported on these views"
                    : "All views are already " + discipline);
                return "Set " + discipline + " on " + HubRunContext.N(done, "view") + Skipped(already, "already " + discipline) + Skipped(refused, "template-controlled or not supported");
            },
        });

        // ---- Sheets: align viewports --------------------------------------------------
        c.Add(new HubAction
        {
            Key = "sheet.align", Group = Group, Icon = "⊕",
            Title = "Align viewports",
            Categories = new[] { BuiltInCategory.OST_Sheets },
            Description = "Move the first viewport of every target sheet to the position of the first viewport on the first target sheet. Needs two or more sheets.",
            Run = ctx =>
            {
                // Order follows the targets as given; the first sheet in that order is the
                // reference that the others are aligned to.
                var sheets = Sheets(ctx).ToList();
                if (sheets.Count < 2) throw new HubActionException("Pick at least two sheets");
                // FirstViewport picks the viewport with the lowest element id, so the same rule
                // chooses the viewport on every sheet.
                Viewport? source = FirstViewport(ctx.Doc, sheets[0]);
                if (source is null) throw new HubActionException(sheets[0].SheetNumber + " has no viewport to align to");
                // Only the box centre is copied; viewport size and the view itself are not
                // changed.
                XYZ target = source.GetBoxCenter();

                int moved = 0, skipped = 0;
                foreach (ViewSheet sheet in sheets.Skip(1))
                {
                    Viewport? vp = FirstViewport(ctx.Doc, sheet);
                    if (vp is null) { skipped++; continue; }
                    // Viewports already at the target are neither moved nor counted as skipped, so
                    // they do not appear in the summary.
                    if (vp.GetBoxCenter().IsAlmostEqualTo(target)) continue;
                    vp.SetBoxCenter(target);
                    moved++;
                    ctx.Log(Label(sheet), "viewport aligned to " + sheets[0].SheetNumber);
                }
                return "Aligned " + HubRunContext.N(moved, "viewport") + " to " + sheets[0].SheetNumber + Skipped(skipped, "no viewport");
            },
        });

        // ---- Sheets: renumber ---------------------------------------------------------
        c.Add(new HubAction
        {
            Key = "sheet.renumber", Group = Group, Icon = "⊞",
            Title = "Renumber sheets",
            Categories = new[] { BuiltInCategory.OST_Sheets },
            Description = "Renumber the target sheets in their current order: prefix + start, start+1 … Fails before changing anything if a new number is used by a sheet outside the targets.",
            Inputs =
            {
                new HubTextInput  ("prefix", "Prefix", initial: "A"),
                new HubNumberInput("start", "Start number", 101, 0, 999999),
            },
            Run = ctx =>
            {
                // The prefix may be empty, giving plain numbers such as 101, 102.
                string prefix = ctx.Text("prefix");
                int start = ctx.Int("start");
                if (start < 0) throw new HubActionException("Start number must be 0 or more");
                // Sorting is by the current number as text, so under ordinal comparison "A10"
                // comes before "A9".
                var sheets = Sheets(ctx).OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase).ToList();
                if (sheets.Count == 0) throw new HubActionException("No sheets among the targets");

                // Sheets outside the targets keep their numbers, so only their numbers can block
                // the plan.
                var targetIds = new HashSet<ElementId>(sheets.Select(s => s.Id));
                var taken = new FilteredElementCollector(ctx.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Where(s => !targetIds.Contains(s.Id)).Select(s => s.SheetNumber).ToList();
                // The i-th sheet in sorted order gets prefix + (start + i); with prefix "A" and
                // start 101, three sheets become A101, A102, A103.
                var plan = sheets.Select((s, i) => new { Sheet = s, Number = prefix + (start + i) }).ToList();
                // The clash check ignores case, matching how ExistingSheetNumbers compares numbers
                // elsewhere in this file.
                var clash = plan.FirstOrDefault(p => taken.Contains(p.Number, StringComparer.OrdinalIgnoreCase));
                if (clash is not null) throw new HubActionException(clash.Number + " is already used by a sheet outside the targets");

                // Two passes so the sheets can swap numbers without tripping duplicate checks.
                var before = plan.ToDictionary(p => p.Sheet.Id, p => p.Sheet.SheetNumber);
                // First pass: every target gets a temporary number made unique by its element id,
                // e.g. "A101_tmp12345", so that in the second pass no target still holds a number
                // another target needs (A101 and A102 can swap).
                foreach (var p in plan) p.Sheet.SheetNumber = p.Number + "_tmp" + p.Sheet.Id.RcValue();
                int changed = 0;
                foreach (var p in plan)
                {
                    // Second pass sets the final numbers; a sheet whose final number equals its
                    // old one is set again but not counted.
                    p.Sheet.SheetNumber = p.Number;
                    if (before[p.Sheet.Id] != p.Number)
                    {
                        changed++;
                        ctx.Log(before[p.Sheet.Id] + " " + p.Sheet.Name, "number " + before[p.Sheet.Id] + " → " + p.Number);
                    }
                }
                // The range is taken from the plan, so it covers unchanged sheets too; sheets
                // whose number did not change are reported as "unchanged".
                return "Renumbered " + HubRunContext.N(changed, "sheet") + " (" + plan.First().Number + "–" + plan.Last().Number + ")" + Skipped(plan.Count - changed, "unchanged");
            },
        });

        // ---- Sheets: rename -----------------------------------------------------------
        c.Add(new HubAction
        {
            Key = "sheet.rename", Group = Group, Icon = "✎",
            Title = "Rename sheets",
            Categories = new[] { BuiltInCategory.OST_Sheets },
            Description = "Find & replace in the sheet name, or add a prefix/suffix. The sheet number is not touched.",
            Inputs =
            {
                new HubChoiceInput("mode", "Mode", HubChoice.Of("Find & replace", "Prefix / suffix"), required: true),
                new HubTextInput("find", "Find", required: false),
                new HubTextInput("replace", "Replace with", required: false),
                new HubTextInput("prefix", "Prefix", required: false),
                new HubTextInput("suffix", "Suffix", required: false),
            },
            Run = ctx => Rename(ctx, Sheets(ctx).Cast<Element>(), "sheet", s => s.Name, (e, n) => e.Name = n),
        });

        // ---- One-click cleanup (no selection needed) ----------------------------------
        c.Add(new HubAction
        {
            Key = "view.cleanup", Group = Group, Icon = "⊘",
            Title = "Delete unplaced views",
            Destructive = true, NeedsTargets = false,
            Description = "Delete every printable view that is not on a sheet. Never deletes templates, schedules, "
                        + "the active view, parents of placed dependent views, or the last remaining view.",
            Confirm = "Delete all views that are not placed on a sheet? Templates, schedules and the active view are kept. You can undo in Revit.",
            Run = ctx =>
            {
                // No targets are used: the candidate set is every view in the document that passes
                // IsDeletableView.
                Document doc = ctx.Doc;
                var onSheets = PlacedViewIds(doc);
                // Null when there is no active view, in which case no view is protected by this
                // rule.
                ElementId? active = ctx.ActiveView?.Id;
                var candidates = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(IsDeletableView).ToList();
                // A view is kept if it is the active view, is placed itself, or has a dependent
                // view that is placed.
                var unused = candidates.Where(v => v.Id != active && !onSheets.Contains(v.Id) && !HasPlacedDependent(v, onSheets)).ToList();
                // Everything filtered out in the previous step counts as kept in the final
                // summary.
                int protectedCount = candidates.Count - unused.Count;

                // Never delete every view: keep the last one.
                if (unused.Count == candidates.Count && unused.Count > 0)
                {
                    // When every candidate would go, the last one in collector order is kept and
                    // counted as protected.
                    unused.RemoveAt(unused.Count - 1);
                    protectedCount++;
                }
                // Returns a message instead of throwing, so an already tidy document is not
                // reported as a failure.
                if (unused.Count == 0) return "Nothing to delete: every view is on a sheet or protected";

                int deleted = 0, failed = 0;
                foreach (View v in unused)
                {
                    // A view that is no longer valid was already removed, for example together
                    // with an element deleted earlier in this loop, and is counted as deleted.
                    if (!v.IsValidObject) { deleted++; continue; }
                    // Label and type are captured before deletion, since the view cannot be read
                    // afterwards.
                    string label = Label(v);
                    string type = v.ViewType.ToString();
                    try
                    {
                        // A failed delete is only counted; the loop continues with the remaining
                        // views.
                        doc.Delete(v.Id);
                        deleted++;
                        ctx.Log(label, "deleted (unplaced " + type + ")");
                    }
                    catch { failed++; }
                }
                return "Deleted " + HubRunContext.N(deleted, "unplaced view") + Skipped(failed, "could not be deleted") + ", " + HubRunContext.N(protectedCount, "view") + " kept (on sheets, active or protected)";
            },
        });

        c.Add(new HubAction
        {
            Key = "sheet.cleanup", Group = Group, Icon = "⊘",
            Title = "Delete empty sheets",
            Destructive = true, NeedsTargets = false,
            Description = "Delete every sheet with no viewports and no schedules. Placeholder sheets, the active sheet and the last remaining sheet are kept.",
            Confirm = "Delete all sheets that hold no views or schedules? You can undo in Revit.",
            Run = ctx =>
            {
                Document doc = ctx.Doc;
                // Collects the sheets that own a placed schedule, leaving out revision schedules
                // that belong to the title block, so a sheet holding only those still counts as
                // empty.
                var withSchedule = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                    .Where(e => !e.IsTitleblockRevisionSchedule).Select(e => e.OwnerViewId));
                ElementId? active = ctx.ActiveView?.Id;
                // Templates and placeholder sheets are never candidates and are not counted in the
                // total either.
                var all = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Where(s => !s.IsTemplate && !s.IsPlaceholder).ToList();
                // A sheet is empty when it is not the active view, has no viewports and owns no
                // schedule from the set above.
                var empty = all.Where(s => s.Id != active && s.GetAllViewports().Count == 0 && !withSchedule.Contains(s.Id)).ToList();

                // If every counted sheet is empty, the last one in collector order is kept so the
                // document is not left without sheets.
                if (empty.Count == all.Count && empty.Count > 0) empty.RemoveAt(empty.Count - 1);
                // Like the view cleanup, nothing to do is a normal result, not an exception.
                if (empty.Count == 0) return "Nothing to delete: no empty sheets";

                int deleted = 0, failed = 0;
                foreach (ViewSheet s in empty)
                {
                    // Captured before deletion so the log still has the sheet number and name.
                    string label = Label(s);
                    try
                    {
                        doc.Delete(s.Id);
                        deleted++;
                        ctx.Log(label, "deleted (empty sheet)");
                    }
                    catch { failed++; }
                }
                // "Kept" is every counted sheet that was not deleted, so failed deletions are
                // included in it.
                return "Deleted " + HubRunContext.N(deleted, "empty sheet") + Skipped(failed, "could not be deleted") + ", " + HubRunContext.N(all.Count - deleted, "sheet") + " kept";
            },
        });
    }

    // ---- helpers ----------------------------------------------------------------------

    /// <summary>Selected targets usable by view actions: every view except templates and sheets.</summary>
    private static IEnumerable<View> Views(HubRunContext ctx) =>
        ctx.Targets.OfType<View>().Where(v => !v.IsTemplate && v is not ViewSheet);

    /// <summary>Selected targets that are sheets.</summary>
    private static IEnumerable<ViewSheet> Sheets(HubRunContext ctx) => ctx.Targets.OfType<ViewSheet>();

    /// <summary>
    /// Sheets are labelled by number and name; other views by element id and name, since views have
    /// no number.
    /// </summary>
    private static string Label(View v) => v is ViewSheet s
        ? s.SheetNumber + " " + s.Name
        : v.Id.RcValue() + " " + v.Name;

    /// <summary>
    /// For example Skipped(2, "no match") gives ", 2 skipped (no match)", and a count of 0 adds
    /// nothing to the summary.
    /// </summary>
    private static string Skipped(int n, string why) => n > 0 ? ", " + n + " skipped (" + why + ")" : "";

    /// <summary>First viewport of a sheet (lowest element id, so stable between sheets).</summary>
    private static Viewport? FirstViewport(Document doc, ViewSheet sheet) =>
        sheet.GetAllViewports().Select(id => doc.GetElement(id)).OfType<Viewport>()
            .OrderBy(vp => vp.Id.RcValue()).FirstOrDefault();

    /// <summary>Centre of the sheet outline, or a fixed fallback point when there is none.</summary>
    private static XYZ SheetCentre(ViewSheet sheet)
    {
        // Reading the outline can throw; both the exception and a null outline fall through to the
        // fixed point below.
        try
        {
            // Centre is the midpoint of the outline's U and V extents, placed at Z = 0.
            BoundingBoxUV? outline = sheet.Outline;
            if (outline is not null)
                return new XYZ((outline.Min.U + outline.Max.U) / 2, (outline.Min.V + outline.Max.V) / 2, 0);
        }
        catch { }
        // Fixed placement point used when no outline is available.
        return new XYZ(1.5, 1.0, 0);
    }

    /// <summary>
    /// Case-insensitive, so "a101" and "A101" count as the same number; the set is handed to
    /// SheetNumbering, which adds to it.
    /// </summary>
    private static HashSet<string> ExistingSheetNumbers(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .Select(s => s.SheetNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Sets a view name, adding a counter in brackets when it is taken.</summary>
    internal static void SetUniqueName(View v, string name)
    {
        // Blank or whitespace names are ignored and the view keeps its current name.
        if (string.IsNullOrWhiteSpace(name)) return;
        // Tries the name as given, then "name (2)" up to "name (99)"; if all are taken the view
        // keeps its old name and no error is raised.
        for (int i = 1; i < 100; i++)
        {
            // Only the Revit ArgumentException is treated as "taken"; any other exception leaves
            // this method.
            try { v.Name = i == 1 ? name : name + " (" + i + ")"; }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { continue; }   // taken
            // Reached after the first assignment that succeeds.
            break;
        }
    }

    /// <summary>Applies a find &amp; replace or a prefix/suffix to the selected elements' names.</summary>
    private static string Rename(HubRunContext ctx, IEnumerable<Element> items, string noun,
        Func<Element, string> getName, Action<Element, string> setName)
    {
        // The mode is chosen by the choice's text: anything starting with "Find" is find &
        // replace, everything else is prefix/suffix.
        bool findMode = ctx.ChoiceText("mode").StartsWith("Find", StringComparison.OrdinalIgnoreCase);
        // All four texts are read in both modes; only the ones for the chosen mode are used.
        string find = ctx.Text("find"), replace = ctx.Text("replace");
        string prefix = ctx.Text("prefix"), suffix = ctx.Text("suffix");
        // Checked before the loop so an empty search fails before any element is touched.
        if (findMode && find.Length == 0) throw new HubActionException("Find is required");
        if (!findMode && prefix.Length == 0 && suffix.Length == 0) throw new HubActionException("Enter a prefix or a suffix");

        int done = 0, unchanged = 0, rejected = 0;
        foreach (Element item in items)
        {
            string current = getName(item);
            // Regex.Escape makes the search literal and "$" is doubled so the replacement is
            // literal too; matching ignores case, so find "level", replace "L" turns "Level 1"
            // into "L 1".
            string name = findMode
                ? Regex.Replace(current, Regex.Escape(find), replace.Replace("$", "$$"), RegexOptions.IgnoreCase)
                : prefix + current + suffix;
            // Names that come out the same or blank are counted as unchanged, which the summary
            // reports as "no match".
            if (name == current || name.Trim().Length == 0) { unchanged++; continue; }
            // An exception from the setter counts the element as rejected; view renames go through
            // SetUniqueName, which handles taken names itself.
            try { setName(item, name); }
            catch { rejected++; continue; }
            done++;
            // The new name is read back after setting, so the log shows any counter that
            // SetUniqueName added.
            ctx.Log(item.Id.RcValue() + " " + current, "name → " + getName(item));
        }
        // The message depends on the mode: a search that matched nothing, or a prefix/suffix that
        // changed nothing.
        if (done == 0) throw new HubActionException(findMode
            ? "\"" + find + "\" not found in any " + noun + " name"
            : "Nothing to rename");
        return "Renamed " + HubRunContext.N(done, noun) + Skipped(unchanged, "no match") + Skipped(rejected, "name rejected");
    }

    /// <summary>Printable model/drawing views the user may delete outright.</summary>
    private static bool IsDeletableView(View v)
    {
        // Null, templates and sheets are rejected before the view type is checked.
        if (v is null || v.IsTemplate || v is ViewSheet) return false;
        switch (v.ViewType)
        {
            // Schedules, sheets, browsers and internal views are never deleted.
            case ViewType.Undefined:
            case ViewType.Schedule:
            case ViewType.DrawingSheet:
            case ViewType.ProjectBrowser:
            case ViewType.SystemBrowser:
            case ViewType.ColumnSchedule:
            case ViewType.PanelSchedule:
            case ViewType.Internal:
                return false;
        }
        // Of the remaining types, only views that Revit reports as printable count as deletable.
        return v.CanBePrinted;
    }

    /// <summary>Ids of every view that is shown on a sheet (viewport) or on a sheet schedule.</summary>
    private static HashSet<ElementId> PlacedViewIds(Document doc)
    {
        // One set holds both kinds of placement, so callers cannot tell a viewport from a placed
        // schedule.
        var ids = new HashSet<ElementId>();
        // Every viewport in the document contributes the id of the view it shows.
        foreach (Viewport vp in new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>())
            ids.Add(vp.ViewId);
        // Placed schedule instances contribute the schedule they show.
        foreach (ScheduleSheetInstance ssi in new FilteredElementCollector(doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>())
            ids.Add(ssi.ScheduleId);
        return ids;
    }

    /// <summary>True when any dependent view of v is placed.</summary>
    private static bool HasPlacedDependent(View v, HashSet<ElementId> placed)
    {
        // Any exception while reading dependents is treated as "no placed dependent".
        try { return v.GetDependentViewIds().Any(placed.Contains); }
        catch { return false; }
    }

    /// <summary>Generates sheet numbers from a pattern like "A101", "S1" or "1".</summary>
    private sealed class SheetNumbering
    {
        /// <summary>
        /// Text before the trailing digits, kept as typed.
        /// </summary>
        private readonly string _prefix;
        /// <summary>
        /// Digit count of the pattern, used as minimum width so leading zeros survive: "A009" gives
        /// 3.
        /// </summary>
        private readonly int _width;
        /// <summary>
        /// Next numeric value to try; it advances on every attempt, including attempts that hit a
        /// taken number.
        /// </summary>
        private int _next;
        /// <summary>
        /// Shared with the caller and extended by Next, so numbers handed out here are never handed
        /// out again.
        /// </summary>
        private readonly HashSet<string> _taken;

        public SheetNumbering(string pattern, HashSet<string> taken)
        {
            _taken = taken;
            // The lazy prefix leaves every trailing digit to the second group: "A1-05" gives
            // prefix "A1-", digits "05".
            Match m = Regex.Match(pattern, @"^(.*?)(\d+)$");
            if (m.Success)
            {
                _prefix = m.Groups[1].Value;
                _width = m.Groups[2].Value.Length;
                _next = int.Parse(m.Groups[2].Value);
            }
            else
            {
                // A pattern without trailing digits is used whole as the prefix and counting
                // starts at 1: "X" gives X1, X2 and so on.
                _prefix = pattern;
                _width = 1;
                _next = 1;
            }
        }

        /// <summary>
        /// Loops until it finds a number not in the taken set, then records it; with A101 and A102
        /// taken and pattern "A101", the first call returns A103.
        /// </summary>
        public string Next()
        {
            string number;
            do
            {
                // PadLeft only adds zeros: width 3 and value 7 give "007", while 1000 stays
                // "1000".
                number = _prefix + (_next.ToString().PadLeft(_width, '0'));
                _next++;
            }
            while (_taken.Contains(number));
            // Recorded so a second call in the same run skips this number.
            _taken.Add(number);
            return number;
        }
    }
}
