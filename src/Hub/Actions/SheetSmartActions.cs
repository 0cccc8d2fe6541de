/*
 * Registers the sheet and view actions of the "Views & sheets" group in a HubActionCatalog. Each
 * HubAction pairs an optional Preview, which only reads and describes, with a Run that acts on the
 * targets of a HubRunContext. The write actions share one shape: a plan method (SeriesPlan,
 * FieldPlan, GridPlan, NamePlan) reads the inputs and the model and returns only the changes still
 * needed, counting skipped items through out parameters, so Preview and Run report the same
 * figures. Renumber and RenameViews then apply a plan in two passes through temporary values, so
 * numbers and names can move between targets. Shared helpers parse rule tables, match wildcards,
 * fill name tokens and save print sets.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RevitElementHub.Hub.Actions
{
    /// <summary>
    /// Sheet packages: numbering by series, grid layout of viewports, revisions applied as
    /// a set, print sets, and QA of a drawing index. Plus the small view checks that live on
    /// the sheet side - views not on any sheet, names from a pattern, what a schedule holds.
    /// </summary>
    internal static class SheetSmartActions
    {
        private const string Group = "Views & sheets";
        /// <summary>
        /// Category arrays handed to each action's Categories; ScheduleCats is used only by the
        /// schedule report.
        /// </summary>
        private static readonly BuiltInCategory[] SheetCats = { BuiltInCategory.OST_Sheets };
        private static readonly BuiltInCategory[] ViewCats = { BuiltInCategory.OST_Views };
        private static readonly BuiltInCategory[] ScheduleCats = { BuiltInCategory.OST_Schedules };
        /// <summary>
        /// Tokens that OwnValue fills from the view itself. They are matched case-insensitively, so
        /// {level} works like {Level}. Any other braced text is left in place for
        /// DataActions.Expand in NamePlan.
        /// </summary>
        private static readonly Regex OwnToken = new Regex(@"\{(Level|ViewType|Scale|Discipline|Sheet|Detail|Name)\}", RegexOptions.IgnoreCase);

        /// <summary>
        /// Short forwarders to HubCompat for element labels in the log and for the skipped-count
        /// notes in summaries.
        /// </summary>
        private static string L(Element e) => HubCompat.Label(e);
        private static string Sk(int n, string why) => HubCompat.Skipped(n, why);

        /// <summary>
        /// Sheet targets ordered by sheet number with GridLevelSmartActions.NaturalComparer. This
        /// order fixes which sheet gets which counter in SeriesPlan and the order of every preview
        /// list.
        /// </summary>
        private static System.Collections.Generic.List<ViewSheet> Sheets(HubRunContext ctx)
            => ctx.Targets.OfType<ViewSheet>().OrderBy(s => s.SheetNumber, GridLevelSmartActions.NaturalComparer.Instance).ToList();

        /// <summary>
        /// View targets that the view actions may rename or report on: sheets, templates and the
        /// types IsRealView rejects are dropped.
        /// </summary>
        private static System.Collections.Generic.List<View> Views(HubRunContext ctx)
            => ctx.Targets.OfType<View>().Where(v => !(v is ViewSheet) && !v.IsTemplate && IsRealView(v)).ToList();

        private static bool IsRealView(View v)
        {
            // The five listed types are rejected and every other ViewType counts as a real view.
            switch (v.ViewType)
            {
                case ViewType.Undefined:
                case ViewType.DrawingSheet:
                case ViewType.Internal:
                case ViewType.ProjectBrowser:
                case ViewType.SystemBrowser:
                    return false;
                default: return true;
            }
        }

        /// <summary>
        /// The length unit label and the revision list are read once here, at registration, so
        /// input captions and revision choices reflect the document as it is at that moment.
        /// </summary>
        public static void Register(HubActionCatalog c, Document doc)
        {
            string unit = RevitCompat.LengthUnitLabel(doc);

            // --- issue set -----------------------------------------------------------

            var revChoices = HubChoice.Revisions(doc);
            // The entry at index 0 carries a null id, and the choice input defaults to index 0.
            // Unless an existing revision is picked, Preview and Run therefore take the "create a
            // new revision" path.
            revChoices.Insert(0, new HubChoice("New revision (description + date below)", null));

            c.Add(new HubAction
            {
                Key = "sheet.issueset", Group = Group, Icon = "⊕", Title = "Issue set in one go",
                Categories = SheetCats,
                Description = "Pick a revision (or create one), add it to the target sheets, write the issue date into a sheet field and save a print set of the same sheets. Set name tokens: {Date} {Rev} {Desc} {Model}.",
                Inputs =
                {
                    new HubChoiceInput("rev", "Revision", revChoices, 0, true),
                    new HubTextInput("desc", "New revision description", "Issued for coordination", false),
                    new HubTextInput("date", "Revision / issue date", DateTime.Now.ToString("yyyy-MM-dd"), false),
                    new HubParamInput("field", "Sheet field for the date", "Sheet Issue Date", false),
                    new HubTextInput("set", "Print set name", "{Date} Rev {Rev}", false),
                    new HubCheckInput("replace", "Replace an existing print set of that name", true),
                },
                Preview = ctx =>
                {
                    var sheets = Sheets(ctx);
                    if (!sheets.Any()) return "No sheets among the targets";
                    // Preview creates nothing: with no revision picked it describes the would-be
                    // revision from the desc and date inputs.
                    Revision rev = ctx.ChoiceId("rev") == null ? null : ctx.Doc.GetElement(ctx.ChoiceId("rev")) as Revision;
                    string revLabel = rev == null ? "new revision '" + ctx.Text("desc") + "' dated " + ctx.Text("date") : RevLabel(rev);
                    string setName = SetName(ctx, rev);
                    // Counted through GetAllRevisionIds, so a revision that reaches a sheet
                    // through clouds or through the added list both count. Run leaves those
                    // sheets' revisions untouched.
                    int already = rev == null ? 0 : sheets.Count(s => s.GetAllRevisionIds().Contains(rev.Id));
                    // "(replaced)" is shown whenever a set of that name exists, whatever the
                    // Replace box says. In Run, SavePrintSet then throws, and the catch there
                    // reports the failure in the summary.
                    return "Issues " + HubRunContext.N(sheets.Count, "sheet") + " · " + revLabel + Sk(already, "already carry it")
                        + (setName.Length > 0 ? " · print set '" + setName + "'" + (FindSet(ctx.Doc, setName) != null ? " (replaced)" : " (new)") : " · no print set")
                        + (ctx.Text("field").Length > 0 && ctx.Text("date").Length > 0 ? " · " + ctx.Text("field") + " = " + ctx.Text("date") : "")
                        + "\n" + HubCompat.Lines(sheets.Select(s => s.SheetNumber + " " + s.Name), 8, "→ ");
                },
                Run = ctx =>
                {
                    var sheets = Sheets(ctx);
                    if (!sheets.Any()) throw new HubActionException("No sheets among the targets");
                    // A revision is created only when none was picked. Description and date are
                    // each set in their own try, so a refused date does not lose the description.
                    Revision rev = ctx.ChoiceId("rev") == null ? null : ctx.Doc.GetElement(ctx.ChoiceId("rev")) as Revision;
                    if (rev == null)
                    {
                        rev = Revision.Create(ctx.Doc);
                        try { rev.Description = ctx.Text("desc"); } catch { }
                        try { if (ctx.Text("date").Length > 0) rev.RevisionDate = ctx.Text("date"); } catch { }
                        ctx.Log("Revision " + rev.SequenceNumber, "created: " + ctx.Text("desc"));
                    }
                    int added = 0, already = 0, dated = 0;
                    var failed = new System.Collections.Generic.List<string>();
                    string field = ctx.Text("field"), date = ctx.Text("date");
                    foreach (var s in sheets)
                        try
                        {
                            // A sheet that already carries the revision is counted and not
                            // changed, but it still has the date field written below.
                            if (s.GetAllRevisionIds().Contains(rev.Id)) { already++; }
                            else
                            {
                                // Copies the sheet's current additional revisions and appends the
                                // new one. SetAdditionalRevisionIds takes the whole list, so
                                // passing only rev.Id would drop the earlier ones.
                                var extra = new System.Collections.Generic.List<ElementId>(s.GetAdditionalRevisionIds());
                                extra.Add(rev.Id);
                                s.SetAdditionalRevisionIds(extra);
                                added++;
                                ctx.Log(L(s), "revision " + RevLabel(rev) + " added");
                            }
                            if (field.Length > 0 && date.Length > 0)
                            {
                                // Lookup goes by parameter name first. Only when that finds
                                // nothing and the field name is "Sheet Issue Date" (any case) does
                                // it fall back to the built-in SHEET_ISSUE_DATE parameter.
                                Parameter p = s.LookupParameter(field) ?? (field.Equals("Sheet Issue Date", StringComparison.OrdinalIgnoreCase) ? s.get_Parameter(BuiltInParameter.SHEET_ISSUE_DATE) : null);
                                // Writes only to a writable text parameter that holds a different
                                // value, and counts it only when Set reports success. A missing,
                                // read-only or non-text field is passed over without a log line.
                                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.String && (p.AsString() ?? "") != date && p.Set(date))
                                {
                                    dated++; ctx.Log(L(s), field + " → " + date);
                                }
                            }
                        }
                        catch (Exception ex) { HubCompat.Fail(failed, s, ex); }
                    // The print set receives every target sheet, including those whose revision
                    // step failed. SetName now sees the real revision, so {Rev} becomes its
                    // sequence number instead of "new".
                    string setName = SetName(ctx, rev), setOut = "";
                    if (setName.Length > 0)
                        try
                        {
                            // SavePrintSet returns true when an existing set was overwritten,
                            // which selects "replaced" over "saved".
                            setOut = " · print set '" + setName + "' " + (SavePrintSet(ctx.Doc, setName, sheets, ctx.Flag("replace")) ? "replaced" : "saved");
                            ctx.Log("Print set " + setName, HubRunContext.N(sheets.Count, "sheet"));
                        }
                        catch (Exception ex) { setOut = " · print set failed (" + HubCompat.Friendly(ex) + ")"; }
                    return "Added " + RevLabel(rev) + " to " + HubRunContext.N(added, "sheet") + Sk(already, "already on sheet") + (dated > 0 ? " · dated " + dated : "") + setOut + HubCompat.Failures(failed);
                }
            });

            // --- print set alone -----------------------------------------------------

            c.Add(new HubAction
            {
                Key = "sheet.printset", Group = Group, Icon = "⎙", Title = "Save print set",
                Categories = SheetCats,
                Description = "Create (or replace) a print / export set that contains exactly the target sheets. Name tokens: {Date} {Model}.",
                Inputs =
                {
                    new HubTextInput("set", "Print set name", "{Date} Issue", true),
                    new HubCheckInput("replace", "Replace an existing set of that name", true),
                },
                Preview = ctx =>
                {
                    var sheets = Sheets(ctx);
                    if (!sheets.Any()) return "No sheets among the targets";
                    // A null revision makes {Rev} read "new" and {Desc} read the desc input,
                    // although this action has no such inputs.
                    string name = SetName(ctx, null);
                    bool exists = FindSet(ctx.Doc, name) != null;
                    // This warning mirrors the exception SavePrintSet throws when the name exists
                    // and Replace is off.
                    return (exists ? (ctx.Flag("replace") ? "Replaces" : "Cannot save - a set named '" + name + "' exists; tick Replace") : "Saves") + " print set '" + name + "' with " + HubRunContext.N(sheets.Count, "sheet")
                        + "\n" + HubCompat.Lines(sheets.Select(s => s.SheetNumber + " " + s.Name), 8, "→ ");
                },
                Run = ctx =>
                {
                    var sheets = Sheets(ctx);
                    if (!sheets.Any()) throw new HubActionException("No sheets among the targets");
                    string name = SetName(ctx, null);
                    // Stops on an empty name before any print setting is touched; this covers a
                    // blank input and a pattern that trims down to nothing.
                    if (name.Length == 0) throw new HubActionException("Print set name is required");
                    bool replaced = SavePrintSet(ctx.Doc, name, sheets, ctx.Flag("replace"));
                    ctx.Log("Print set " + name, HubRunContext.N(sheets.Count, "sheet"));
                    return (replaced ? "Replaced" : "Saved") + " print set '" + name + "' with " + HubRunContext.N(sheets.Count, "sheet");
                }
            });

            // --- index QA ------------------------------------------------------------

            c.Add(new HubAction
            {
                Key = "sheet.indexqa", Group = Group, Icon = "✓", Title = "Sheet index QA",
                Categories = SheetCats, ReadOnly = true,
                Description = "Duplicate numbers, gaps in a number series, empty names, sheets without views, views without a title on sheet, empty Drawn By / Checked By. Offending sheets are checked in the grid.",
                Inputs =
                {
                    new HubCheckInput("fields", "Check Drawn By / Checked By", true),
                    new HubCheckInput("titles", "Check views without Title on Sheet", false),
                    new HubCheckInput("gaps", "Check gaps per series", true),
                },
                Run = ctx =>
                {
                    var sheets = Sheets(ctx);
                    if (sheets.Count == 0) throw new HubActionException("No sheets among the targets");
                    // Every sheet in the document, not only the targets, so a target that shares
                    // its number with any other sheet is flagged.
                    var all = new FilteredElementCollector(ctx.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().ToList();
                    var bad = new HashSet<ElementId>();
                    var lines = new System.Collections.Generic.List<string>();
                    var counts = new System.Collections.Generic.Dictionary<string, int>();
                    // Records one finding. The id goes into bad for the grid check marks, counts
                    // tallies findings per kind, and lines keeps the text. A sheet with three
                    // findings counts once in bad but three times across counts and lines.
                    void Issue(ViewSheet s, string issue, string detail)
                    {
                        bad.Add(s.Id);
                        counts[issue] = counts.TryGetValue(issue, out int n) ? n + 1 : 1;
                        lines.Add(s.SheetNumber + " · " + issue + (detail.Length > 0 ? " (" + detail + ")" : ""));
                    }
                    // Numbers are grouped case-insensitively with null read as "", so "a-101" and
                    // "A-101" are reported as duplicates.
                    var dupNumbers = new HashSet<string>(all.GroupBy(s => s.SheetNumber ?? "", StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).Select(g => g.Key), StringComparer.OrdinalIgnoreCase);
                    foreach (var s in sheets)
                        try
                        {
                            if (dupNumbers.Contains(s.SheetNumber ?? "")) Issue(s, "duplicate number", "");
                            if (string.IsNullOrWhiteSpace(s.Name)) Issue(s, "empty name", "");
                            var placed = s.GetAllPlacedViews();
                            // A sheet counts as empty only when it has no placed views and no
                            // schedule instance apart from title-block revision schedules. A sheet
                            // holding just a schedule is not flagged.
                            if (placed.Count == 0 && !new FilteredElementCollector(ctx.Doc, s.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Any(i => !i.IsTitleblockRevisionSchedule))
                                Issue(s, "no views", "");
                            if (ctx.Flag("titles"))
                            {
                                // Title on Sheet is read through VIEW_DESCRIPTION; legends are
                                // exempt, and a missing parameter counts as empty.
                                var untitled = placed.Select(id => ctx.Doc.GetElement(id) as View).Where(v => v != null && v.ViewType != ViewType.Legend && string.IsNullOrEmpty(v.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.AsString())).ToList();
                                if (untitled.Count > 0) Issue(s, "views without title on sheet", HubCompat.Names(untitled.Select(v => v.Name), 3));
                            }
                            if (ctx.Flag("fields"))
                            {
                                var blanks = new System.Collections.Generic.List<string>();
                                // Blank or whitespace-only values both count as empty, and both
                                // fields are reported in one "empty field" finding.
                                if (string.IsNullOrWhiteSpace(s.get_Parameter(BuiltInParameter.SHEET_DRAWN_BY)?.AsString())) blanks.Add("Drawn By");
                                if (string.IsNullOrWhiteSpace(s.get_Parameter(BuiltInParameter.SHEET_CHECKED_BY)?.AsString())) blanks.Add("Checked By");
                                if (blanks.Count > 0) Issue(s, "empty field", string.Join(", ", blanks));
                            }
                        }
                        catch { }
                    // Only target sheets whose number ends in digits take part, grouped by the
                    // text before those digits. Example: A-101, A-102 and A-105 give one finding
                    // on A-105, "A-102 → A-105"; A-101 and B-102 are in separate series.
                    if (ctx.Flag("gaps"))
                        foreach (var series in sheets.Select(s => new { s, n = Split(s.SheetNumber) }).Where(x => x.n.num >= 0)
                                     .GroupBy(x => x.n.prefix, StringComparer.OrdinalIgnoreCase))
                        {
                            // Sorted by the parsed number, so duplicates give a step of 0 and no
                            // gap; only a step greater than 1 is reported.
                            var list = series.OrderBy(x => x.n.num).ToList();
                            for (int i = 1; i < list.Count; i++)
                                if (list[i].n.num - list[i - 1].n.num > 1)
                                    Issue(list[i].s, "gap in series", list[i - 1].s.SheetNumber + " → " + list[i].s.SheetNumber);
                        }
                    ctx.CheckRows(bad);
                    if (bad.Count == 0) return "No issues in " + HubRunContext.N(sheets.Count, "sheet");
                    // Lists kinds of finding from most to least frequent, then at most 12 detail
                    // lines.
                    return HubRunContext.N(bad.Count, "sheet") + " with issues of " + sheets.Count + " - "
                        + string.Join(", ", counts.OrderByDescending(k => k.Value).Select(k => k.Key + " ×" + k.Value)) + " · checked in the grid\n"
                        + HubCompat.Lines(lines, 12, "→ ");
                }
            });

            // --- renumber by series --------------------------------------------------

            c.Add(new HubAction
            {
                Key = "sheet.numberbyseries", Group = Group, Icon = "#", Title = "Renumber by series",
                Categories = SheetCats,
                Description = "Number each sheet from the view type of its first view: one line per series 'Floor Plan = A-1', 'Elevation = A-2', 'Section = A-3', '* = A-9'. Counter appended with the given digits (A-101, A-102 …) in the sheets' current order.",
                Inputs =
                {
                    new HubTextInput("table", "Series (view type = prefix)", "Floor Plan = A-1\nCeiling Plan = A-1\nElevation = A-2\nSection = A-3\nDetail = A-5\nSchedule = A-6\n3D = A-0", true),
                    new HubNumberInput("start", "First counter", 1, 0, 9999),
                    new HubNumberInput("digits", "Counter digits", 2, 1, 4),
                },
                Preview = ctx =>
                {
                    // SeriesPlan throws when a new number is already taken, so the preview fails
                    // with the same message Run would give.
                    var plan = SeriesPlan(ctx, out int noView, out int noRule, out int same);
                    return "Renumbers " + HubRunContext.N(plan.Count, "sheet") + Sk(same, "already right") + Sk(noView, "no views") + Sk(noRule, "view type not in the table") + "\n"
                        + HubCompat.Lines(plan.Select(x => x.old + " → " + x.@new + " · " + x.sheet.Name), 8, "→ ");
                },
                Run = ctx =>
                {
                    // Run builds the plan again from the current model instead of reusing the
                    // preview, then hands it to the two-pass Renumber.
                    var plan = SeriesPlan(ctx, out int noView, out int noRule, out int same);
                    int n = Renumber(ctx, plan, out var failed);
                    return "Renumbered " + HubRunContext.N(n, "sheet") + Sk(same, "already right") + Sk(noView, "no views") + Sk(noRule, "view type not in the table") + HubCompat.Failures(failed);
                }
            });

            // FieldPlan parses this table without '=' as a separator, because '=' belongs to the
            // field part. Only "->", "→" or a tab separates the sheet number from its fields.
            c.Add(new HubAction
            {
                Key = "sheet.fieldsfromtable", Group = Group, Icon = "☷", Title = "Sheet fields from table",
                Categories = SheetCats,
                Description = "One line per sheet: 'A-101 -> Drawn By=AH; Checked By=MK; Sheet Issue Date=2026-08-23'. Sheet numbers may use * (A-1* matches the whole series). Paste straight from a spreadsheet (tab between number and fields).",
                Inputs = { new HubTextInput("table", "Table (number -> field=value; field=value)", "A-101 -> Drawn By=AH; Checked By=MK", true) },
                Preview = ctx =>
                {
                    var plan = FieldPlan(ctx, out int noRule, out int same, out int missing);
                    // Counts distinct sheets, since one sheet can carry several planned values.
                    return "Writes " + HubRunContext.N(plan.Count, "value") + " on " + HubRunContext.N(plan.Select(x => x.sheet.Id).Distinct().Count(), "sheet")
                        + Sk(same, "already right") + Sk(noRule, "sheet not in the table") + Sk(missing, "no such field") + "\n"
                        + HubCompat.Lines(plan.Select(x => x.sheet.SheetNumber + " · " + x.param.Definition.Name + ": " + (x.old.Length == 0 ? "(empty)" : x.old) + " → " + x.@new), 8, "→ ");
                },
                Run = ctx =>
                {
                    var plan = FieldPlan(ctx, out int noRule, out int same, out int missing);
                    int n = 0;
                    var failed = new System.Collections.Generic.List<string>();
                    foreach (var x in plan)
                        try
                        {
                            // A false return from SetParam means the value could not be parsed or
                            // was refused. It is recorded as a failure with the value quoted, not
                            // thrown.
                            if (SetParam(ctx.Doc, x.param, x.@new))
                            {
                                n++;
                                ctx.Log(L(x.sheet), x.param.Definition.Name + ": " + x.old + " → " + x.@new);
                            }
                            else HubCompat.Fail(failed, x.sheet, x.param.Definition.Name + " refused '" + x.@new + "'");
                        }
                        catch (Exception ex) { HubCompat.Fail(failed, x.sheet, ex); }
                    return "Wrote " + HubRunContext.N(n, "value") + Sk(same, "already right") + Sk(noRule, "sheet not in the table") + Sk(missing, "no such field") + HubCompat.Failures(failed);
                }
            });

            // --- sheet-level further: grid layout and revision report ---------------

            c.Add(new HubAction
            {
                Key = "sheet.viewportsgrid", Group = Group, Icon = "▦", Title = "Arrange viewports in a grid",
                Categories = SheetCats,
                Description = "Lay the viewports of each sheet out in a grid inside the title block: n columns, equal cells, a margin from the sheet edge. Viewports keep their reading order (top-left first). Sheets without a title block are skipped.",
                Inputs =
                {
                    new HubNumberInput("cols", "Columns", 2, 1, 12),
                    new HubNumberInput("margin", "Margin (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 0.0656), 1), 0, 1e9),
                    new HubNumberInput("top", "Extra right-hand strip to keep clear, for the title strip (" + unit + ")", Math.Round(RevitCompat.LengthToDisplay(doc, 0.2), 1), 0, 1e9),
                },
                Preview = ctx =>
                {
                    var plan = GridPlan(ctx, out int noVp, out int noTb, out int tooBig);
                    return "Moves " + HubRunContext.N(plan.Count, "viewport") + " on " + HubRunContext.N(plan.Select(x => x.sheet.Id).Distinct().Count(), "sheet") + Sk(noVp, "no viewports") + Sk(noTb, "no title block") + (tooBig > 0 ? " · " + tooBig + " larger than their cell" : "") + "\n"
                        + HubCompat.Lines(plan.GroupBy(x => x.sheet.Id).Select(g => g.First().sheet.SheetNumber + " · " + HubRunContext.N(g.Count(), "viewport") + " in " + g.First().rows + " × " + ctx.Int("cols")), 8, "→ ");
                },
                Run = ctx =>
                {
                    var plan = GridPlan(ctx, out int noVp, out int noTb, out int tooBig);
                    int n = 0;
                    var failed = new System.Collections.Generic.List<string>();
                    // Viewports are moved one by one, so one failure does not stop the rest.
                    // Viewports larger than their cell are still moved and only counted in the
                    // summary.
                    foreach (var x in plan)
                        try { x.viewport.SetBoxCenter(x.center); n++; ctx.Log(x.sheet.SheetNumber + " " + L(x.viewport), "moved to cell " + x.cell); }
                        catch (Exception ex) { HubCompat.Fail(failed, x.viewport, ex); }
                    return "Moved " + HubRunContext.N(n, "viewport") + Sk(noVp, "no viewports") + Sk(noTb, "no title block") + (tooBig > 0 ? " · " + tooBig + " larger than their cell" : "") + HubCompat.Failures(failed);
                }
            });

            c.Add(new HubAction
            {
                Key = "sheet.revisionreport", Group = Group, Icon = "☰", Title = "Revision report",
                Categories = SheetCats, ReadOnly = true,
                Description = "Revisions per sheet, or sheets per revision, for the target sheets (clouds and added revisions). Sheets without any revision are checked in the grid.",
                Inputs = { new HubChoiceInput("mode", "Report", HubChoice.Of("Revisions per sheet", "Sheets per revision"), 0, true) },
                Run = ctx =>
                {
                    var sheets = Sheets(ctx);
                    if (sheets.Count == 0) throw new HubActionException("No sheets among the targets");
                    // A sheet whose revisions cannot be read gets an empty list, so it is
                    // reported, and checked in the grid, as a sheet without any revision.
                    var perSheet = sheets.ToDictionary(s => s, s => { try { return s.GetAllRevisionIds().Select(id => ctx.Doc.GetElement(id) as Revision).Where(r => r != null).OrderBy(r => r.SequenceNumber).ToList(); } catch { return new System.Collections.Generic.List<Revision>(); } });
                    var empty = perSheet.Where(k => k.Value.Count == 0).Select(k => k.Key.Id).ToList();
                    ctx.CheckRows(empty);
                    var lines = new System.Collections.Generic.List<string>();
                    // The mode is chosen from the start of the choice text, "Revisions per sheet"
                    // against "Sheets per revision".
                    if (ctx.ChoiceText("mode").StartsWith("Revisions"))
                        lines = perSheet.Where(k => k.Value.Count > 0).Select(k => k.Key.SheetNumber + " · " + string.Join(", ", k.Value.Select(r => r.SequenceNumber + (string.IsNullOrEmpty(r.RevisionDate) ? "" : " " + r.RevisionDate)))).ToList();
                    else
                        lines = perSheet.SelectMany(k => k.Value.Select(r => new { r, k.Key })).GroupBy(x => x.r.Id).OrderBy(g => g.First().r.SequenceNumber)
                            .Select(g => RevLabel(g.First().r) + " · " + HubRunContext.N(g.Count(), "sheet") + ": " + HubCompat.Names(g.Select(x => x.Key.SheetNumber), 6)).ToList();
                    // Distinct revisions over all target sheets, so a revision on five sheets
                    // counts once.
                    int revisions = perSheet.Values.SelectMany(v => v).Select(r => r.Id).Distinct().Count();
                    return HubRunContext.N(revisions, "revision") + " on " + HubRunContext.N(sheets.Count - empty.Count, "sheet")
                        + (empty.Count > 0 ? ", " + empty.Count + " without any revision (checked in the grid)" : "") + "\n" + HubCompat.Lines(lines, 15, "→ ");
                }
            });

            c.Add(new HubAction
            {
                Key = "sheet.packageinfo", Group = Group, Icon = "▭", Title = "Package info",
                Categories = SheetCats, ReadOnly = true,
                Description = "Sheet size and orientation from the title block, plus the scales of the views on each sheet - what you need before printing or exporting a set. Sheets whose views mix scales are listed first.",
                Run = ctx =>
                {
                    var sheets = Sheets(ctx);
                    if (sheets.Count == 0) throw new HubActionException("No sheets among the targets");
                    var sizes = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    var lines = new System.Collections.Generic.List<string>();
                    int noTb = 0, mixed = 0;
                    foreach (var s in sheets)
                        try
                        {
                            // Only the first title block instance owned by the sheet is read; any
                            // further ones are ignored.
                            var tb = new FilteredElementCollector(ctx.Doc, s.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstOrDefault();
                            string size = "no title block";
                            if (tb == null) noTb++;
                            else
                            {
                                // A missing width or height reads as 0. With w >= h a square sheet
                                // is called landscape.
                                double w = tb.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0, h = tb.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
                                string ts = (ctx.Doc.GetElement(tb.GetTypeId()) as ElementType)?.Name ?? "?";
                                size = ts + " " + (w >= h ? "landscape" : "portrait") + " " + ctx.Len(w) + " × " + ctx.Len(h);
                            }
                            // Tallied by the whole size string, so the same title block type at
                            // different dimensions is counted apart.
                            sizes[size] = sizes.TryGetValue(size, out int n) ? n + 1 : 1;
                            // Legends and schedules are left out, as are views without a positive
                            // scale, so a sheet of only such views reports "no scaled views".
                            var scales = s.GetAllPlacedViews().Select(id => ctx.Doc.GetElement(id) as View)
                                .Where(v => v != null && v.ViewType != ViewType.Legend && v.ViewType != ViewType.Schedule && v.Scale > 0)
                                .Select(v => v.Scale).Distinct().OrderBy(x => x).ToList();
                            if (scales.Count > 1) mixed++;
                            // The leading "0" or "1" is a sort key: an ordinal sort puts
                            // mixed-scale sheets first, then orders by the text that follows.
                            // Substring(1) strips the key before output, and error lines get "1".
                            lines.Add((scales.Count > 1 ? "0" : "1") + s.SheetNumber + " · " + size + (scales.Count > 0 ? " · " + string.Join(", ", scales.Select(x => "1:" + x)) : " · no scaled views"));
                        }
                        catch (Exception ex) { lines.Add("1" + s.SheetNumber + " · " + HubCompat.Friendly(ex)); }
                    return HubRunContext.N(sheets.Count, "sheet") + " - " + string.Join("; ", sizes.OrderByDescending(k => k.Value).Select(k => k.Key + " ×" + k.Value)) + (mixed > 0 ? " · " + mixed + " with mixed scales" : "") + Sk(noTb, "no title block") + "\n"
                        + HubCompat.Lines(lines.OrderBy(x => x, StringComparer.Ordinal).Select(x => x.Substring(1)), 15, "→ ");
                }
            });

            // --- view-side checks ----------------------------------------------------

            c.Add(new HubAction
            {
                Key = "view.namebyrule", Group = Group, Icon = "✎", Title = "Name views by rule",
                Categories = ViewCats,
                Description = "Rename the target views from a pattern: {Level} {ViewType} {Scale} {Discipline} {Sheet} {Detail} {Name} plus any view parameter in braces ({View Template}, {Phase}). Names are made unique with a counter when two views collide.",
                Inputs = { new HubTextInput("pattern", "Pattern", "{Discipline} - {Level} - {ViewType} {Scale}", true) },
                Preview = ctx =>
                {
                    var plan = NamePlan(ctx, out int same, out int empty);
                    return "Renames " + HubRunContext.N(plan.Count, "view") + Sk(same, "already right") + Sk(empty, "pattern gives an empty name") + "\n"
                        + HubCompat.Lines(plan.Select(x => x.old + " → " + x.@new), 8, "→ ");
                },
                Run = ctx =>
                {
                    // NamePlan already resolves collisions with a counter, so RenameViews only
                    // needs its parking pass to let targets swap names.
                    var plan = NamePlan(ctx, out int same, out int empty);
                    int n = RenameViews(ctx, plan, out var failed);
                    return "Renamed " + HubRunContext.N(n, "view") + Sk(same, "already right") + Sk(empty, "pattern gives an empty name") + HubCompat.Failures(failed);
                }
            });

            c.Add(new HubAction
            {
                Key = "view.orphans", Group = Group, Icon = "◌", Title = "Views not on sheets",
                Categories = ViewCats, ReadOnly = true,
                Description = "Target views that sit on no sheet, grouped by view type, with how many carry a view template or are dependents. Checked in the grid so you can rename, template or delete them next (Delete unplaced views).",
                Inputs = { new HubCheckInput("legends", "Include legends and schedules", false) },
                Run = ctx =>
                {
                    // Legends, schedules and panel schedules are dropped unless the box is ticked.
                    var views = Views(ctx).Where(v => ctx.Flag("legends") || (v.ViewType != ViewType.Legend && v.ViewType != ViewType.Schedule && v.ViewType != ViewType.PanelSchedule)).ToList();
                    if (views.Count == 0) throw new HubActionException("No views among the targets");
                    // Views placed on any sheet in the document, not only on target sheets. A
                    // sheet whose placed views cannot be read contributes none.
                    var placed = new HashSet<ElementId>(new FilteredElementCollector(ctx.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().SelectMany(s => { try { return s.GetAllPlacedViews(); } catch { return new HashSet<ElementId>(); } }));
                    // Schedules placed through schedule instances are added by their ScheduleId.
                    placed.UnionWith(new FilteredElementCollector(ctx.Doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Select(i => i.ScheduleId));
                    var orphans = views.Where(v => !placed.Contains(v.Id)).ToList();
                    ctx.CheckRows(orphans.Select(v => v.Id));
                    if (orphans.Count == 0) return "All " + HubRunContext.N(views.Count, "view") + " sit on a sheet";
                    // Counts views with a template id that is neither null nor InvalidElementId.
                    int withTemplate = orphans.Count(v => v.ViewTemplateId != null && v.ViewTemplateId != ElementId.InvalidElementId);
                    // A view counts as dependent when it has a primary view; a view that throws
                    // here counts as independent.
                    int dependents = orphans.Count(v => { try { return v.GetPrimaryViewId() != ElementId.InvalidElementId; } catch { return false; } });
                    var byType = orphans.GroupBy(v => Friendly(v.ViewType)).OrderByDescending(g => g.Count())
                        .Select(g => g.Key + " ×" + g.Count() + ": " + HubCompat.Names(g.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).Select(v => v.Name), 4));
                    return HubRunContext.N(orphans.Count, "view") + " not on any sheet of " + views.Count
                        + (withTemplate > 0 ? " · " + withTemplate + " with a template" : "") + (dependents > 0 ? " · " + dependents + " dependent" : "") + " · checked in the grid\n"
                        + HubCompat.Lines(byType, 12, "→ ");
                }
            });

            c.Add(new HubAction
            {
                Key = "schedule.fieldsreport", Group = Group, Icon = "☷", Title = "Schedule fields report",
                Categories = ScheduleCats, ReadOnly = true,
                Description = "Fields (hidden ones marked), filters and sorting / grouping of each target schedule - spot the one that sorts differently or filters a phase nobody expects.",
                Run = ctx =>
                {
                    // Schedule templates are excluded, and the rest are listed by name, ignoring
                    // case.
                    var schedules = ctx.Targets.OfType<ViewSchedule>().Where(s => !s.IsTemplate).OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
                    if (schedules.Count == 0) throw new HubActionException("No schedules among the targets");
                    var lines = new System.Collections.Generic.List<string>();
                    int filtered = 0, itemized = 0;
                    foreach (var s in schedules)
                        try
                        {
                            var d = s.Definition;
                            var fields = new System.Collections.Generic.List<string>();
                            int hidden = 0;
                            // Hidden fields stay in the list but are wrapped in parentheses and
                            // counted separately.
                            for (int i = 0; i < d.GetFieldCount(); i++)
                            {
                                var f = d.GetField(i);
                                if (f.IsHidden) { hidden++; fields.Add("(" + f.GetName() + ")"); } else fields.Add(f.GetName());
                            }
                            // Each filter reads as field, filter type and value, and multiple
                            // filters are joined with "and".
                            var filters = d.GetFilters().Select(f => FieldName(d, f.FieldId) + " " + f.FilterType + " " + FilterValue(ctx.Doc, f)).ToList();
                            // Descending sorts get an arrow and header-showing groups get
                            // "(header)"; ascending is left unmarked.
                            var sorts = d.GetSortGroupFields().Select(g => FieldName(d, g.FieldId) + (g.SortOrder == ScheduleSortOrder.Descending ? " ↓" : "") + (g.ShowHeader ? " (header)" : "")).ToList();
                            if (filters.Count > 0) filtered++;
                            if (d.IsItemized) itemized++;
                            lines.Add(s.Name + " · " + HubRunContext.N(fields.Count, "field") + (hidden > 0 ? " (" + hidden + " hidden)" : "") + ": " + string.Join(", ", fields)
                                + (filters.Count > 0 ? " · filter: " + string.Join(" and ", filters) : " · no filter")
                                + (sorts.Count > 0 ? " · sort: " + string.Join(", ", sorts) : " · unsorted")
                                + (d.IsItemized ? "" : " · not itemized"));
                        }
                        catch (Exception ex) { lines.Add(s.Name + " · " + HubCompat.Friendly(ex)); }
                    return HubRunContext.N(schedules.Count, "schedule") + " · " + filtered + " filtered · " + itemized + " itemized\n" + HubCompat.Lines(lines, 15, "→ ");
                }
            });
        }

        // --- plans -----------------------------------------------------------------------

        private static System.Collections.Generic.List<(ViewSheet sheet, string old, string @new)> SeriesPlan(HubRunContext ctx, out int noView, out int noRule, out int same)
        {
            // Parsed with '=' and ',' allowed as separators. "Floor Plan = A-1" becomes key "Floor
            // Plan" and value "A-1".
            var rules = ParseRules(ctx.RequireText("table"), true);
            if (rules.Count == 0) throw new HubActionException("Table needs lines like 'Floor Plan = A-1'");
            int start = ctx.Int("start");
            // The digit count is held at 1 or more, so the format string always has at least one
            // '0'.
            int digits = Math.Max(1, ctx.Int("digits"));
            noView = noRule = same = 0;
            var series = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ViewSheet>>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in Sheets(ctx))
            {
                View first = null;
                try
                {
                    // The sheet's first view comes from the viewport highest on the sheet (largest
                    // box-centre Y), with ties broken by the smallest X. Y is compared exactly,
                    // unlike the rounded comparison in GridPlan.
                    first = s.GetAllViewports().Select(id => ctx.Doc.GetElement(id) as Viewport).Where(vp => vp != null)
                        .OrderByDescending(vp => vp.GetBoxCenter().Y).ThenBy(vp => vp.GetBoxCenter().X)
                        .Select(vp => ctx.Doc.GetElement(vp.ViewId) as View).FirstOrDefault(v => v != null);
                }
                catch { }
                if (first == null) { noView++; continue; }
                string viewType = Friendly(first.ViewType);
                // A line matches either the spaced name from Friendly or the enum name, so "Floor
                // Plan" and "FloorPlan" both work. The first matching line wins, so a "*" line
                // above the others would catch every type.
                var rule = rules.FirstOrDefault(r => Wild(r.key, viewType) || Wild(r.key, first.ViewType.ToString()));
                // With no matching line, FirstOrDefault returns the default tuple, whose value is
                // null.
                if (rule.value == null) { noRule++; continue; }
                // Series are keyed by prefix, not by view type. Floor Plan and Ceiling Plan both
                // mapped to "A-1" share one counter and interleave in sheet order.
                if (!series.TryGetValue(rule.value, out var list)) series[rule.value] = list = new System.Collections.Generic.List<ViewSheet>();
                list.Add(s);
            }
            var plan = new System.Collections.Generic.List<(ViewSheet sheet, string old, string @new)>();
            foreach (var kv in series)
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    // Prefix, then counter padded to the digit count. With prefix "A-1", start 1
                    // and 2 digits: "A-101", "A-102", and so on. Padding never truncates, so a
                    // counter of 100 gives "A-1100".
                    string number = kv.Key + (start + i).ToString(new string('0', digits));
                    // Compared ordinally, so a sheet numbered "a-101" is still planned to become
                    // "A-101".
                    if (string.Equals(kv.Value[i].SheetNumber, number, StringComparison.Ordinal)) same++;
                    else plan.Add((kv.Value[i], kv.Value[i].SheetNumber, number));
                }
            // Covers every sheet in a series, including those already right, so their current
            // numbers are not treated as taken.
            var planIds = new HashSet<ElementId>(plan.Select(p => p.sheet.Id).Concat(series.Values.SelectMany(v => v).Select(s => s.Id)));
            // Numbers held by every other sheet, including target sheets skipped for lacking a
            // view or a rule, compared ignoring case.
            var taken = new HashSet<string>(new FilteredElementCollector(ctx.Doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .Where(s => !planIds.Contains(s.Id)).Select(s => s.SheetNumber), StringComparer.OrdinalIgnoreCase);
            var clash = plan.FirstOrDefault(p => taken.Contains(p.@new));
            // Throws before anything is written, so a clash leaves every sheet as it was.
            if (clash.sheet != null) throw new HubActionException(clash.@new + " is already used by a sheet outside the targets");
            return plan;
        }

        private static int Renumber(HubRunContext ctx, System.Collections.Generic.List<(ViewSheet sheet, string old, string @new)> plan, out System.Collections.Generic.List<string> failed)
        {
            // Pass one parks each sheet on its new number plus "~" and its id, which is unique per
            // sheet. This frees all old numbers, so A-101 and A-102 can trade numbers without a
            // duplicate error in between.
            failed = new System.Collections.Generic.List<string>();
            var parked = new HashSet<ElementId>();
            foreach (var x in plan)
                try
                {
                    x.sheet.SheetNumber = x.@new + "~" + ElementIdExtensions.RcValue(x.sheet.Id);
                    parked.Add(x.sheet.Id);
                }
                catch (Exception ex) { HubCompat.Fail(failed, x.sheet, ex); }
            int n = 0;
            foreach (var x in plan)
            {
                // Only sheets parked in pass one get their final number; a sheet that failed to
                // park keeps its old number.
                if (!parked.Contains(x.sheet.Id)) continue;
                try
                {
                    x.sheet.SheetNumber = x.@new;
                    n++;
                    ctx.Log(ElementIdExtensions.RcValue(x.sheet.Id) + " " + x.old, "number → " + x.@new);
                }
                catch (Exception ex)
                {
                    HubCompat.Fail(failed, x.sheet, ex);
                    // On failure the old number is tried again. If that fails too, the sheet keeps
                    // its parked number with the "~" suffix.
                    try { x.sheet.SheetNumber = x.old; } catch { }
                }
            }
            return n;
        }

        private static System.Collections.Generic.List<(ViewSheet sheet, Parameter param, string old, string @new)> FieldPlan(HubRunContext ctx, out int noRule, out int same, out int missing)
        {
            var rules = ParseRules(ctx.RequireText("table"), false);
            if (rules.Count == 0) throw new HubActionException("Table needs lines like 'A-101 -> Drawn By=AH; Checked By=MK'");
            noRule = same = missing = 0;
            var plan = new System.Collections.Generic.List<(ViewSheet sheet, Parameter param, string old, string @new)>();
            foreach (var s in Sheets(ctx))
            {
                // The first line whose key matches the sheet number wins; keys may use '*', so
                // "A-1*" matches A-101 and A-150.
                var rule = rules.FirstOrDefault(r => Wild(r.key, s.SheetNumber));
                if (rule.value == null) { noRule++; continue; }
                // Each part must read "name=value" with a non-empty name. Parts with no '=' or a
                // leading '=' are skipped without a count, and only the first '=' splits, so the
                // value may contain '='.
                foreach (string part in rule.value.Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) continue;
                    string name = part.Substring(0, eq).Trim();
                    string value = part.Substring(eq + 1).Trim();
                    // Found by parameter name only. A missing or read-only parameter counts as "no
                    // such field".
                    Parameter p = s.LookupParameter(name);
                    if (p == null || p.IsReadOnly) { missing++; continue; }
                    // Compared through SelectionActions.ParamText, so the plan holds only values
                    // whose text would change.
                    string old = SelectionActions.ParamText(p);
                    if (string.Equals(old, value, StringComparison.Ordinal)) same++;
                    else plan.Add((s, p, old, value));
                }
            }
            return plan;
        }

        private static System.Collections.Generic.List<(ViewSheet sheet, Viewport viewport, XYZ center, string cell, int rows)> GridPlan(HubRunContext ctx, out int noVp, out int noTb, out int tooBig)
        {
            // At least one column.
            int cols = Math.Max(1, ctx.Int("cols"));
            double margin = ctx.Length("margin");
            // The "top" input is taken off the right edge of the title block, not the top.
            double strip = ctx.Length("top");
            noVp = noTb = tooBig = 0;
            var plan = new System.Collections.Generic.List<(ViewSheet sheet, Viewport viewport, XYZ center, string cell, int rows)>();
            foreach (var sheet in Sheets(ctx))
            {
                System.Collections.Generic.List<Viewport> viewports;
                try
                {
                    // Reading order comes from Y rounded to one decimal, then X. Centres at Y 1.23
                    // and 1.19 both round to 1.2, so they are treated as one row and ordered left
                    // to right.
                    viewports = sheet.GetAllViewports().Select(id => ctx.Doc.GetElement(id) as Viewport).Where(v => v != null)
                        .OrderByDescending(v => Math.Round(v.GetBoxCenter().Y, 1)).ThenBy(v => v.GetBoxCenter().X).ToList();
                }
                catch { viewports = new System.Collections.Generic.List<Viewport>(); }
                if (viewports.Count == 0) { noVp++; continue; }
                // The cell area comes from the first title block's bounding box in the sheet view;
                // a sheet without one is skipped.
                BoundingBoxXYZ box = new FilteredElementCollector(ctx.Doc, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstOrDefault()?.get_BoundingBox(sheet);
                if (box == null) { noTb++; continue; }
                // Example: a 0..2.76 by 0..1.95 box, margin 0.0656, strip 0.2, 2 columns and 3
                // viewports give rows 2, perRow 2, left 0.0656, top 1.8844, width 2.4288, height
                // 1.8188, cellW 1.1816 and cellH 0.8766.
                int rows = (int)Math.Ceiling((double)viewports.Count / cols);
                // With fewer viewports than columns, the row holds only as many cells as
                // viewports, and the cells widen to fill the width.
                int perRow = Math.Min(cols, viewports.Count);
                double left = box.Min.X + margin;
                double top = box.Max.Y - margin;
                double width = box.Max.X - strip - margin - left;
                double height = top - (box.Min.Y + margin);
                double cellW = (width - margin * (perRow - 1)) / perRow;
                double cellH = (height - margin * (rows - 1)) / rows;
                // Margins or a strip that leave no room produce cells of zero or negative size.
                // These sheets are counted under "no title block".
                if (cellW <= 0 || cellH <= 0) { noTb++; continue; }
                for (int i = 0; i < viewports.Count; i++)
                {
                    // Cells fill row by row. In the example above, viewport 3 (i = 2) lands at row
                    // 1, column 0, centred at (0.6564, 0.5039).
                    int row = i / perRow, col = i % perRow;
                    var center = new XYZ(left + col * (cellW + margin) + cellW / 2, top - row * (cellH + margin) - cellH / 2, 0);
                    try
                    {
                        var outline = viewports[i].GetBoxOutline();
                        // A viewport wider or taller than its cell (beyond 1e-6) is only counted;
                        // it is still planned for the cell centre.
                        if (outline.MaximumPoint.X - outline.MinimumPoint.X > cellW + 1e-6 || outline.MaximumPoint.Y - outline.MinimumPoint.Y > cellH + 1e-6) tooBig++;
                    }
                    catch { }
                    // Viewports already within 0.0001 of their cell centre are left out of the
                    // plan.
                    if (viewports[i].GetBoxCenter().DistanceTo(center) < 0.0001) continue;
                    plan.Add((sheet, viewports[i], center, "r" + (row + 1) + "c" + (col + 1), rows));
                }
            }
            return plan;
        }

        private static System.Collections.Generic.List<(View view, string old, string @new)> NamePlan(HubRunContext ctx, out int same, out int empty)
        {
            string pattern = ctx.RequireText("pattern");
            same = empty = 0;
            var plan = new System.Collections.Generic.List<(View view, string old, string @new)>();
            // Every view name in the document, compared ignoring case, which is how the new names
            // are kept unique.
            var taken = new HashSet<string>(new FilteredElementCollector(ctx.Doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            var views = Views(ctx);
            // Target names are released first, so one target may take another's current name;
            // RenameViews' parking pass makes that swap possible.
            foreach (var v in views) taken.Remove(v.Name);
            foreach (var v in views)
            {
                string name;
                try
                {
                    // Tokens are filled in two stages: OwnToken values first, then
                    // DataActions.Expand on the rest, and Clean last.
                    string own = OwnToken.Replace(pattern, m => OwnValue(v, m));
                    name = Clean(DataActions.Expand(ctx.Doc, v, own));
                }
                catch { name = ""; }
                if (name.Length == 0) { empty++; continue; }
                // An unchanged name is reserved again, so later targets cannot take it.
                if (string.Equals(name, v.Name, StringComparison.Ordinal)) { taken.Add(name); same++; continue; }
                string unique = name;
                int counter = 2;
                // On a collision, " (2)", " (3)" and so on are appended until the name is free: if
                // "Level 1" is taken, the next view gets "Level 1 (2)".
                while (taken.Contains(unique)) { unique = name + " (" + counter + ")"; counter++; }
                taken.Add(unique);
                plan.Add((v, v.Name, unique));
            }
            return plan;
        }

        private static string OwnValue(View v, Match m)
        {
            switch (m.Groups[1].Value.ToLowerInvariant())
            {
                case "level":
                    // Views without a level, or whose level cannot be read, give an empty value.
                    try { return v.GenLevel?.Name ?? ""; } catch { return ""; }
                case "viewtype": return Friendly(v.ViewType);
                // Written as "1-100" because Clean would turn a colon into a space. A scale of 0
                // or less gives an empty value.
                case "scale": return v.Scale <= 0 ? "" : "1-" + v.Scale;
                case "discipline": return v.get_Parameter(BuiltInParameter.VIEW_DISCIPLINE)?.AsValueString() ?? "";
                case "sheet": return v.get_Parameter(BuiltInParameter.VIEWPORT_SHEET_NUMBER)?.AsString() ?? "";
                // The DetailLevel enum name as it stands.
                case "detail": return v.DetailLevel.ToString();
                // Reached only by the remaining group, {Name}, which gives the view's current
                // name.
                default: return v.Name;
            }
        }

        private static int RenameViews(HubRunContext ctx, System.Collections.Generic.List<(View view, string old, string @new)> plan, out System.Collections.Generic.List<string> failed)
        {
            failed = new System.Collections.Generic.List<string>();
            var parked = new HashSet<ElementId>();
            foreach (var x in plan)
                try
                {
                    // Same two-pass scheme as Renumber. View names must be unique, so each view is
                    // first given a temporary name with a double underscore and its id. Names can
                    // then be swapped between target views.
                    x.view.Name = x.@new + "__" + ElementIdExtensions.RcValue(x.view.Id);
                    parked.Add(x.view.Id);
                }
                catch (Exception ex) { HubCompat.Fail(failed, x.view, ex); }
            int n = 0;
            foreach (var x in plan)
            {
                // Views whose parking failed are left out of pass two and keep their old names.
                if (!parked.Contains(x.view.Id)) continue;
                try
                {
                    x.view.Name = x.@new;
                    n++;
                    ctx.Log(ElementIdExtensions.RcValue(x.view.Id) + " " + x.old, "name → " + x.@new);
                }
                catch (Exception ex)
                {
                    HubCompat.Fail(failed, x.view, ex);
                    // Restores the old name on failure. If that also fails, the view keeps its
                    // temporary name.
                    try { x.view.Name = x.old; } catch { }
                }
            }
            return n;
        }

        // --- helpers -------------------------------------------------------------------

        private static Autodesk.Revit.DB.ViewSheetSet FindSet(Document doc, string name)
            => new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Writes sheets into a print set through the document's PrintManager and returns true when
        /// an existing set was overwritten. The name is matched ignoring case.
        /// </summary>
        private static bool SavePrintSet(Document doc, string name, System.Collections.Generic.List<ViewSheet> sheets, bool replace)
        {
            var existing = FindSet(doc, name);
            // An existing set with Replace off stops here, before any print setting changes.
            if (existing != null && !replace) throw new HubActionException("A print set named '" + name + "' exists - tick Replace or choose another name");
            var set = new ViewSet();
            foreach (var s in sheets) set.Insert(s);
            var pm = doc.PrintManager;
            // The print range is set to Select before the view-sheet setting is used.
            pm.PrintRange = PrintRange.Select;
            var setting = pm.ViewSheetSetting;
            if (existing != null)
            {
                // The existing set is made current, given exactly the target sheets and saved
                // under its own name.
                setting.CurrentViewSheetSet = existing;
                setting.CurrentViewSheetSet.Views = set;
                setting.Save();
                return true;
            }
            // For a new name, the current set is given the sheets and then saved as a new set with
            // SaveAs.
            setting.CurrentViewSheetSet.Views = set;
            setting.SaveAs(name);
            return false;
        }

        /// <summary>
        /// Builds a print-set name from the "set" input. An empty input means no print set and
        /// returns "". Unknown braced words stay as typed, and the result is trimmed.
        /// </summary>
        private static string SetName(HubRunContext ctx, Revision rev)
        {
            string pattern = ctx.Text("set");
            if (pattern.Length == 0) return "";
            string model = "";
            try { model = Path.GetFileNameWithoutExtension(ctx.Doc.Title); } catch { }
            // Date priority: the revision's date, then the date input, then today as yyyy-MM-dd.
            string date = rev != null && !string.IsNullOrEmpty(rev.RevisionDate) ? rev.RevisionDate
                : (ctx.Text("date").Length > 0 ? ctx.Text("date") : DateTime.Now.ToString("yyyy-MM-dd"));
            // With no revision yet, as in the issue-set preview, {Rev} reads "new".
            string revNo = rev != null ? rev.SequenceNumber.ToString() : "new";
            string desc = rev != null ? (rev.Description ?? "") : ctx.Text("desc");
            // Tokens are matched ignoring case; anything not date, rev or desc can only be Model,
            // the document title without its extension.
            return Regex.Replace(pattern, @"\{(Date|Rev|Desc|Model)\}", m =>
            {
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    case "date": return date;
                    case "rev": return revNo;
                    case "desc": return desc;
                    default: return model;
                }
            }, RegexOptions.IgnoreCase).Trim();
        }

        /// <summary>
        /// Example: "Rev 3 Issued for coordination", or just "Rev 3" when there is no description.
        /// </summary>
        private static string RevLabel(Revision r) => r != null ? "Rev " + r.SequenceNumber + (string.IsNullOrEmpty(r.Description) ? "" : " " + r.Description) : "?";

        /// <summary>
        /// Splits off trailing digits as the series number. "A-101" gives ("A-", 101), "A" gives
        /// ("A", -1), and "101" gives ("", 101). Digits too long for an int also give -1, and -1
        /// keeps the number out of the gap check.
        /// </summary>
        private static (string prefix, int num) Split(string number)
        {
            number = number ?? "";
            int i = number.Length;
            while (i > 0 && char.IsDigit(number[i - 1])) i--;
            if (i == number.Length) return (number, -1);
            return (number.Substring(0, i), int.TryParse(number.Substring(i), out int n) ? n : -1);
        }

        /// <summary>
        /// Inserts a space where a lowercase letter meets an uppercase letter or digit, then writes
        /// "Three D" as "3D": FloorPlan becomes "Floor Plan", ThreeD becomes "3D".
        /// </summary>
        internal static string Friendly(ViewType t) => Regex.Replace(t.ToString(), @"(?<=[a-z])(?=[A-Z0-9])", " ").Replace("Three D", "3D");

        /// <summary>
        /// The listed characters become spaces, runs of whitespace collapse to one space, and
        /// spaces, hyphens and underscores are trimmed from both ends. A pattern ending in " -
        /// {Level}" with no level therefore loses the dangling " -".
        /// </summary>
        private static string Clean(string name)
        {
            foreach (char c in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
                name = name.Replace(c, ' ');
            return Regex.Replace(name, @"\s{2,}", " ").Trim(' ', '-', '_');
        }

        /// <summary>
        /// One rule per line; blank lines and lines starting with '#' are skipped. Separators are
        /// tried in list order, not by position, and the first one found past index 0 splits the
        /// line. With allowEquals, "a -&gt; b = c" still splits at "-&gt;". A line with no
        /// separator is dropped.
        /// </summary>
        internal static System.Collections.Generic.List<(string key, string value)> ParseRules(string text, bool allowEquals)
        {
            var rules = new System.Collections.Generic.List<(string key, string value)>();
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int at = -1, len = 0;
                foreach (string sep in allowEquals ? new[] { "->", "→", "\t", "=", "," } : new[] { "->", "→", "\t" })
                {
                    int k = line.IndexOf(sep, StringComparison.Ordinal);
                    if (k > 0) { at = k; len = sep.Length; break; }
                }
                if (at >= 0) rules.Add((line.Substring(0, at).Trim(), line.Substring(at + len).Trim()));
            }
            return rules;
        }

        /// <summary>
        /// "*" alone matches everything, text without '*' must match whole ignoring case, and
        /// otherwise each '*' stands for any run of characters over the whole text. A null pattern
        /// or text is read as "".
        /// </summary>
        internal static bool Wild(string pattern, string text)
        {
            pattern = (pattern ?? "").Trim();
            text = text ?? "";
            if (pattern == "*") return true;
            if (pattern.IndexOf('*') < 0) return string.Equals(pattern, text, StringComparison.OrdinalIgnoreCase);
            return Regex.IsMatch(text, "^" + Regex.Escape(pattern).Replace(@"\*", ".*") + "$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Converts the text by the parameter's storage type and returns false when it cannot. For
        /// Yes/No, "yes", "1" and "true" give 1, and anything else gives 0. Element ids are looked
        /// up by name among materials first, then levels.
        /// </summary>
        internal static bool SetParam(Document doc, Parameter p, string value)
        {
            switch (p.StorageType)
            {
                case StorageType.String:
                    return p.Set(value);
                case StorageType.Integer:
                    if (RevitCompat.IsYesNo(p.Definition))
                        return p.Set(value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                    return int.TryParse(value, out int i) && p.Set(i);
                case StorageType.Double:
                    return RevitCompat.TryParseDouble(doc, p, value, out double d) && p.Set(d);
                case StorageType.ElementId:
                    Element e = new FilteredElementCollector(doc).OfClass(typeof(Material)).FirstOrDefault(x => string.Equals(x.Name, value, StringComparison.OrdinalIgnoreCase))
                        ?? new FilteredElementCollector(doc).OfClass(typeof(Level)).FirstOrDefault(x => string.Equals(x.Name, value, StringComparison.OrdinalIgnoreCase));
                    return e != null && p.Set(e.Id);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Gives "?" when the field id no longer resolves, so a report line is still written.
        /// </summary>
        private static string FieldName(ScheduleDefinition d, ScheduleFieldId id)
        {
            try { return d.GetField(id).GetName(); }
            catch { return "?"; }
        }

        /// <summary>
        /// Renders the filter's value by its kind: strings quoted, doubles with at most three
        /// decimals, element ids by element name. A filter without a value, or one that throws,
        /// gives "".
        /// </summary>
        private static string FilterValue(Document doc, ScheduleFilter f)
        {
            try
            {
                if (f.IsStringValue) return "'" + f.GetStringValue() + "'";
                if (f.IsDoubleValue) return f.GetDoubleValue().ToString("0.###");
                if (f.IsIntegerValue) return f.GetIntegerValue().ToString();
                if (f.IsElementIdValue) return doc.GetElement(f.GetElementIdValue())?.Name ?? "?";
            }
            catch { }
            return "";
        }
    }
}
