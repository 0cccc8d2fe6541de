/*
 * Gives a modeless window control over data links (files and Google Sheets tied to model
 * elements): it builds a ribbon of actions, lists the stored links, and shows validation rows and
 * insights for the selected link. Every read or write of the model goes through Run, which queues
 * the work on the shared RevitTaskRunner; the done callback runs right after the work, inside the
 * same external event call. Selecting a link sets Validation, which refreshes the filtered rows
 * and the insights. The runner's busy flag, copied into IsBusy, disables every action until the
 * queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RevitElementHub.Models;
using RevitElementHub.Services;
using RevitElementHub.Views.Shell;

namespace RevitElementHub.ViewModels
{
    /// <summary>Parapet Link - workbooks, CSV files and Google Sheets linked to the model. Every
    /// job runs LinkEngine through the window's RevitTaskRunner (single-threaded Revit API).</summary>
    public partial class LinkViewModel : ObservableObject
    {
        /// <summary>
        /// Used to select and show elements from validation rows; _doc is its document and is what
        /// LinkEngine and each job work on.
        /// </summary>
        private readonly Autodesk.Revit.UI.UIDocument _uidoc;
        private readonly Autodesk.Revit.DB.Document _doc;
        private readonly RevitTaskRunner _runner;
        private readonly LinkEngine _engine;

        /// <summary>Shows a short message: text, and whether it went well.</summary>
        public Action<string, bool> Toast { get; set; }

        /// <summary>
        /// Filled once by BuildActions; its order sets the order of the ribbon groups and of the
        /// tools inside them.
        /// </summary>
        public ObservableCollection<LinkAction> Actions { get; } = new ObservableCollection<LinkAction>();
        public ObservableCollection<RibbonGroup> RibbonGroups { get; } = new ObservableCollection<RibbonGroup>();
        public ObservableCollection<LinkItem> Links { get; } = new ObservableCollection<LinkItem>();
        public ObservableCollection<LinkInsight> Insights { get; } = new ObservableCollection<LinkInsight>();
        /// <summary>The validation table's rows under the current filter.</summary>
        public ObservableCollection<LinkRow> ValidationRows { get; } = new ObservableCollection<LinkRow>();
        /// <summary>
        /// These three are computed, so LoadLinks, BuildInsights and OnSelectedLinkChanged raise
        /// their change notices by hand.
        /// </summary>
        public bool HasInsights => Insights.Count > 0;
        public bool HasLinks => Links.Count > 0;
        public bool HasSelection => SelectedLink != null;

        /// <summary>
        /// Setting it to a different item runs OnSelectedLinkChanged, which marks the row, swaps in
        /// its validation table and recomputes insights and action states.
        /// </summary>
        [ObservableProperty] private LinkItem _selectedLink;
        /// <summary>
        /// Compared against the keys handled in ApplyValidationFilter; any other value shows every
        /// row.
        /// </summary>
        [ObservableProperty] private string _validationFilter = "all";
        /// <summary>
        /// The action whose input form is open; OnIsFormOpenChanged clears it when the form closes.
        /// </summary>
        [ObservableProperty] private LinkAction _formAction;
        [ObservableProperty] private bool _isFormOpen;
        [ObservableProperty] private LinkSetup _setup;
        [ObservableProperty] private bool _isSetupOpen;
        /// <summary>
        /// Filled by the preview action and cleared whenever the selection changes, so a preview
        /// never shows beside another link.
        /// </summary>
        [ObservableProperty] private DataView _previewRows;
        /// <summary>
        /// Setting it refilters ValidationRows and rebuilds the insights through
        /// OnValidationChanged.
        /// </summary>
        [ObservableProperty] private LinkTable _validation;
        [ObservableProperty] private string _status = "Ready";
        [ObservableProperty] private bool _isBusy;

        public LinkViewModel(Autodesk.Revit.UI.UIDocument uidoc, RevitTaskRunner runner)
        {
            _uidoc = uidoc; _doc = uidoc.Document; _runner = runner;
            _engine = new LinkEngine(_doc);
            // BusyChanged fires on whatever thread calls Run or finishes a job, so the new value
            // is copied onto the UI dispatcher; the current dispatcher is the fallback when no WPF
            // Application exists.
            _runner.BusyChanged += (s, e) => (Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher).Invoke(() => IsBusy = _runner.IsBusy);
            BuildActions();
            // GroupBy keeps groups in the order their first action appears, so the ribbon reads
            // Link, Check, Sync, Map, Export.
            foreach (var g in Actions.GroupBy(a => a.Group))
            {
                var rg = new RibbonGroup { Name = g.Key };
                foreach (var a in g) rg.Tools.Add(a);
                RibbonGroups.Add(rg);
            }
            UpdateActionStates();
            // Loading the links is itself a queued job, so the list fills only once Revit runs it.
            Rescan();
        }

        partial void OnIsFormOpenChanged(bool value)
        {
            // Clearing the action here is why RunForm reads FormAction before it closes the form.
            if (!value) FormAction = null;
        }

        partial void OnSelectedLinkChanged(LinkItem value)
        {
            foreach (var l in Links) l.IsSelected = ReferenceEquals(l, value);
            // Goes through the Validation property so OnValidationChanged refilters the table;
            // with no selection both become null.
            Validation = value?.Validation;
            PreviewRows = null;
            // Called here too because OnValidationChanged does not run when the new link's table
            // equals the old one, for example both null.
            BuildInsights();
            OnPropertyChanged(nameof(HasSelection));
            UpdateActionStates();
        }

        partial void OnValidationChanged(LinkTable value)
        {
            ApplyValidationFilter();
            BuildInsights();
        }

        partial void OnValidationFilterChanged(string value) => ApplyValidationFilter();

        partial void OnIsBusyChanged(bool value) => UpdateActionStates();

        // ----------------------------- links -----------------------------

        /// <summary>Reloads the stored links; the selection and ticks stay where they were.</summary>
        [RelayCommand]
        private void Rescan()
        {
            Status = "Loading links…";
            // The done callback runs after Run has set the status, so the link count or failure
            // text here replaces it.
            Run("Load links", () => { LoadLinks(); return null; }, (ok, text) =>
                Status = !ok ? "Loading failed: " + text
                    : Links.Count == 0 ? "No links yet - link a workbook, CSV file or Google Sheet."
                    : LinkCompat.Plural(Links.Count, "link"));
        }

        /// <summary>
        /// Rebuilds every LinkItem from the stored instances, matched by instance id, so ticks and
        /// the selection survive the reload.
        /// </summary>
        private void LoadLinks()
        {
            var checkedIds = new HashSet<Guid>(Links.Where(l => l.IsChecked).Select(l => l.Instance.Id));
            Guid? selected = SelectedLink?.Instance.Id;
            // Columns, validation and row count come only from preview and validate runs, so they
            // are carried over from the old item with the same id.
            var old = Links.ToDictionary(l => l.Instance.Id);
            Links.Clear();
            foreach (var (inst, def) in _engine.Links())
            {
                var item = new LinkItem
                {
                    Instance = inst,
                    Source = new LinkSource { Definition = def, Accessible = _engine.Accessible(def), Modified = _engine.Modified(def) },
                    SyncState = def == null ? "broken" : _engine.SyncState(inst, def),
                    LastSyncText = inst.LastSync == null ? "Never synced" : "Synced " + inst.LastSync.Value.ToString("g"),
                    IsChecked = checkedIds.Contains(inst.Id),
                };
                // A failure reading parameter names leaves that property unset but still lists the
                // link.
                try { item.ParameterNames = _engine.Parameters(inst); } catch { }
                if (old.TryGetValue(inst.Id, out var prev)) { item.Columns = prev.Columns; item.Validation = prev.Validation; item.RowCount = prev.RowCount; }
                foreach (var m in inst.Mappings) item.Mappings.Add(m);
                Links.Add(item);
            }
            OnPropertyChanged(nameof(HasLinks));
            // New items are new objects, so this assignment always fires the selection logic; it
            // keeps the previous link by id, else the first, else null when the list is empty.
            SelectedLink = Links.FirstOrDefault(l => l.Instance.Id == selected) ?? Links.FirstOrDefault();
        }

        /// <summary>Opens the link form for a file handed over by another app (the Hub).</summary>
        public void OfferSource(string path)
        {
            // A null or empty path is ignored and opens nothing.
            if (!string.IsNullOrEmpty(path)) OpenSetup(DataSourceType.File, path);
        }

        /// <summary>Reads the source's tabs and the model's categories, then opens the link form.</summary>
        private void OpenSetup(DataSourceType type, string pathOrId)
        {
            List<string> tables = null;
            List<KeyValuePair<string, int>> categories = null;
            Run("Read source", () => { tables = LinkEngine.Tables(type, pathOrId); categories = _engine.Categories(); return null; }, (ok, text) =>
            {
                // On failure the friendly error goes to the toast and no form opens.
                if (!ok) { Toast?.Invoke(text, false); return; }
                var setup = new LinkSetup { Path = pathOrId, Type = type, Sheets = tables, Categories = categories };
                // Choosing a sheet or category later queues a job that reads its columns or
                // parameters; the first column becomes the key, and the "Mark" parameter is
                // preferred when the category has it.
                setup.SheetChanged += sheet => Run("Read columns", () => { var cols = LinkEngine.Columns(type, pathOrId, sheet); setup.Columns = cols; setup.KeyColumn = cols.FirstOrDefault(); return null; });
                setup.CategoryChanged += cat => Run("Read parameters", () => { var ps = _engine.Parameters(cat); setup.Parameters = ps; setup.KeyParameter = ps.Contains("Mark") ? "Mark" : ps.FirstOrDefault(); return null; });
                // Both handlers are attached before Direction and Sheet are set, so any change
                // event these setters raise already reaches them; with no tabs, Sheet is null.
                setup.Direction = setup.Directions[2];
                setup.Sheet = tables.FirstOrDefault();
                Setup = setup;
                IsSetupOpen = true;
            });
        }

        /// <summary>The link form's Link button: stores the link and selects it.</summary>
        [RelayCommand]
        private void CreateLink()
        {
            var s = Setup;
            // A missing or incomplete form does nothing and stays open.
            if (s == null || !s.IsValid) return;
            IsSetupOpen = false;
            // An unparsable direction key falls back to Bidirectional.
            var direction = Enum.TryParse(s.Direction.Key, out SyncDirection d) ? d : SyncDirection.Bidirectional;
            DataLinkInstance made = null;
            Run("Link " + s.SourceName, () =>
            {
                made = _engine.Link(s.Type, s.Path, s.Sheet, s.Category.Key, s.KeyColumn, s.KeyParameter, direction);
                LoadLinks();
                // If the new link is not in the reloaded list, the selection LoadLinks chose
                // stays.
                SelectedLink = Links.FirstOrDefault(l => l.Instance.Id == made.Id) ?? SelectedLink;
                // No done callback is passed, so this text reaches both the status line and the
                // toast.
                return "Linked " + s.SourceName + " to " + s.Category.Key + " · " + LinkCompat.Plural(made.Mappings.Count(m => m.IsEnabled), "column") + " matched";
            });
        }

        [RelayCommand]
        private void CloseSetup() => IsSetupOpen = false;

        [RelayCommand]
        private void CheckAll() { foreach (var l in Links) l.IsChecked = true; }

        [RelayCommand]
        private void UncheckAll() { foreach (var l in Links) l.IsChecked = false; }

        /// <summary>Selects and shows in Revit the element of a validation row.</summary>
        [RelayCommand]
        private void SelectRow(LinkRow row)
        {
            // Rows without an element id, such as rows whose key matched nothing, have nothing to
            // select.
            if (row?.Id == null) return;
            Run("Select", () =>
            {
                _uidoc.Selection.SetElementIds(new List<Autodesk.Revit.DB.ElementId> { row.Id });
                _uidoc.ShowElements(row.Id);
                return null;
            });
        }

        // ----------------------------- actions -----------------------------

        [RelayCommand]
        private void InvokeAction(LinkAction a)
        {
            // All clicks, from the ribbon or an insight, pass through here, so disabled actions
            // are ignored in one place.
            if (a == null || !a.IsEnabled) return;
            // Re-link's form starts from the selected link's current path.
            if (a.Key == "relink") a.Text = SelectedLink?.Source?.Path;
            if (a.Key == "keyschedule")
            {
                // The model is read on Revit's thread; the form opens once the choices are there.
                List<string> names = null;
                Run("Read key schedules", () => { names = _engine.KeySchedules(); return null; }, (ok, text) =>
                {
                    // The ok check comes first because names stays null when the read failed; the
                    // failure or the empty result shows on the action, not in a form.
                    if (!ok || names.Count == 0) { a.Result = "✗ " + (ok ? "This model has no key schedule" : text); return; }
                    a.Choices = names.Select(n => new KeyValuePair<string, string>(n, n)).ToList();
                    a.Choice = a.Choices[0];
                    FormAction = a; IsFormOpen = true;
                });
                return;
            }
            // Actions with a text box or choice open the form; RunForm calls Invoke once it is
            // submitted.
            if (a.HasInputs) { FormAction = a; IsFormOpen = true; return; }
            a.Invoke?.Invoke(a);
        }

        [RelayCommand]
        private void RunForm()
        {
            // Read before closing, since closing the form clears FormAction.
            var a = FormAction;
            IsFormOpen = false;
            // Checked again because the selection or busy state may have changed while the form
            // was open.
            if (a != null && a.IsEnabled) a.Invoke?.Invoke(a);
        }

        private void BuildActions()
        {
            // Actions without NeedsLink = false need a selected link; that flag and IsEnabled are
            // set from UpdateActionStates.
            Add(new LinkAction { Key = "link.file", Group = "Link", Icon = "⊞", Title = "Link a workbook or CSV file", NeedsLink = false,
                Description = "Pick an .xlsx or .csv file, then its sheet, the category and the key that ties rows to elements.",
                Invoke = a =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Workbooks and CSV files (*.xlsx;*.xlsm;*.csv)|*.xlsx;*.xlsm;*.csv", Title = "Link a source" };
                    if (dlg.ShowDialog() == true) OpenSetup(DataSourceType.File, dlg.FileName);
                } });
            Add(new LinkAction { Key = "link.sheet", Group = "Link", Icon = "☁", Title = "Link a Google Sheet", NeedsLink = false,
                Description = "Paste the sheet's URL or id; you sign in to Google the first time.", HasText = true, TextLabel = "Sheet URL or id",
                Invoke = a => { if (!string.IsNullOrWhiteSpace(a.Text)) OpenSetup(DataSourceType.GoogleSheet, a.Text.Trim()); } });
            Add(new LinkAction { Key = "relink", Group = "Link", Icon = "⇄", Title = "Re-link", HasText = true, TextLabel = "New file path or sheet URL",
                Description = "Point the link at another file or sheet; key, mappings and last sync stay.",
                Invoke = a => Job(a, "Re-link", l => { _engine.Relink(l.Instance, (a.Text ?? "").Trim().Trim('"')); return "Now reads " + LinkEngine.SourcePath(_engine.Definition(l.Instance)); }, reload: true) });
            Add(new LinkAction { Key = "unlink", Group = "Link", Icon = "✕", Title = "Unlink", Destructive = true,
                Description = "Remove the ticked links (or the selected one). The model's values stay.",
                Invoke = a =>
                {
                    // The count in the question is the ticked links, or the selected one; Job
                    // works out the same list again with all: true.
                    var targets = Targets();
                    if (MessageBox.Show("Remove " + LinkCompat.Plural(targets.Count, "link") + " from this model? The values already written stay.",
                            "Parapet Link", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                    Job(a, "Unlink", l => { _engine.Unlink(l.Instance); return "Unlinked " + l.Name; }, reload: true, all: true);
                } });

            Add(new LinkAction { Key = "preview", Group = "Check", Icon = "⟳", Title = "Preview source",
                Description = "Read the source's first rows and show which element each row's key finds.",
                Invoke = a => Job(a, "Preview", l =>
                {
                    DataTable t = _engine.Preview(l.Instance);
                    l.RowCount = t.Rows.Count;
                    // The first table column is left out of the link's column list.
                    l.Columns = t.Columns.Cast<DataColumn>().Skip(1).Select(c => c.ColumnName).ToList();
                    PreviewRows = t.DefaultView;
                    return LinkCompat.Plural(t.Rows.Count, "row") + " read";
                }) });
            Add(new LinkAction { Key = "validate", Group = "Check", Icon = "✓", Title = "Validate",
                Description = "Compare every row with its element, cell by cell: what would be pushed, pulled, or can't be written.",
                Invoke = a => Job(a, "Validate", l => { Validate(l); return l.Validation.Summary; }) });

            Add(new LinkAction { Key = "push", Group = "Sync", Icon = "⇧", Title = "Push source → model",
                Description = "Write the source's values into the model's parameters.",
                Invoke = a => Job(a, "Push", l => { var r = _engine.Push(l.Instance); Validate(l); return r; }, reload: true) });
            Add(new LinkAction { Key = "pull", Group = "Sync", Icon = "⇩", Title = "Pull model → source",
                Description = "Write the model's values into the source's rows. Rows are never added.",
                Invoke = a => Job(a, "Pull", l => { var r = _engine.Pull(l.Instance).Sentence(); Validate(l); return r; }, reload: true) });
            Add(new LinkAction { Key = "resync", Group = "Sync", Icon = "⇅", Title = "Re-sync",
                Description = "Sync the ticked links (or the selected one) each by its direction; both-way links move only what changed since the last sync.",
                Invoke = a => Job(a, "Re-sync", l => l.Name + ": " + _engine.Resync(l.Instance), reload: true, all: true) });

            Add(new LinkAction { Key = "automatch", Group = "Map", Icon = "✎", Title = "Auto-match columns",
                Description = "Map each source column to the parameter of the same name.",
                Invoke = a => Job(a, "Auto-match", l =>
                {
                    var maps = _engine.AutoMatch(l.Instance);
                    l.Mappings.Clear();
                    foreach (var m in maps) l.Mappings.Add(m);
                    l.Notify();
                    return maps.Count(m => m.IsEnabled) + " of " + LinkCompat.Plural(maps.Count, "column") + " matched - Save to keep";
                }) });
            Add(new LinkAction { Key = "savemap", Group = "Map", Icon = "💾", Title = "Save mapping",
                Description = "Store the column mapping with the link.",
                Invoke = a => Job(a, "Save mapping", l => { _engine.SaveMappings(l.Instance, l.Mappings); l.Notify(); return "Saved " + LinkCompat.Plural(l.MappedCount, "mapped column"); }) });

            Add(new LinkAction { Key = "export", Group = "Export", Icon = "⇲", Title = "Export workbook",
                Description = "Write the link's elements (id, key and mapped parameters) to a new workbook that links back.",
                Invoke = a =>
                {
                    // The file dialog runs on the UI thread before the job is queued, and the
                    // chosen path is captured in the job's closure.
                    var l = SelectedLink;
                    if (l == null) return;
                    var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Workbook (*.xlsx)|*.xlsx", FileName = l.Name + ".xlsx" };
                    if (dlg.ShowDialog() != true) return;
                    Job(a, "Export", x => "Exported " + LinkCompat.Plural(_engine.Export(x.Instance, dlg.FileName), "element") + " to " + System.IO.Path.GetFileName(dlg.FileName));
                } });
            Add(new LinkAction { Key = "keyschedule", Group = "Export", Icon = "⚿", Title = "Target a key schedule",
                Description = "Write to a key schedule's rows instead of the category's elements.", HasChoice = true, ChoiceLabel = "Key schedule",
                Invoke = a => Job(a, "Key schedule", l => { _engine.TargetKeySchedule(l.Instance, a.Choice.Key); return "Now targets " + a.Choice.Key; }, reload: true) });
        }

        private void Add(LinkAction a)
        {
            // Routing through InvokeAction makes the ribbon button honour the enabled check and
            // open the form when needed.
            a.RunCommand = new RelayCommand(() => InvokeAction(a));
            Actions.Add(a);
        }

        private void Validate(LinkItem l)
        {
            // The table is kept on the link; the Validation property changes only when this link
            // is the one shown.
            l.Validation = _engine.Validate(l.Instance);
            if (ReferenceEquals(l, SelectedLink)) Validation = l.Validation;
        }

        /// <summary>Ticked links win; with none ticked, the selected one.</summary>
        private List<LinkItem> Targets()
        {
            // Ticked links win; the selected link is used only when nothing is ticked, and the
            // list is empty when neither exists.
            var list = Links.Where(l => l.IsChecked).ToList();
            if (list.Count == 0 && SelectedLink != null) list.Add(SelectedLink);
            return list;
        }

        /// <summary>Runs an action on the selected link (or on every target link), then shows its result.</summary>
        private void Job(LinkAction a, string name, Func<LinkItem, string> work, bool reload = false, bool all = false)
        {
            // Only actions passed all: true (unlink and re-sync) work on ticked links; the rest
            // use the selected link alone.
            var links = all ? Targets() : (SelectedLink == null ? new List<LinkItem>() : new List<LinkItem> { SelectedLink });
            // Nothing is queued with no target; the message shows on the action.
            if (links.Count == 0) { a.Result = "✗ Select a link first"; return; }
            a.IsRunning = true; a.Result = null;
            Run(name, () =>
            {
                var lines = new List<string>();
                // An exception from any link stops the loop, skips the reload and ends as a ✗
                // result with the friendly text.
                foreach (var l in links) lines.Add(work(l));
                if (reload) LoadLinks();
                // Empty results are dropped; re-syncing two links gives, for example, "A: done ·
                // B: done".
                return string.Join(" · ", lines.Where(s => !string.IsNullOrEmpty(s)));
            }, (ok, text) => { a.IsRunning = false; a.Result = (ok ? "✓ " : "✗ ") + text; });
        }

        /// <summary>One job on Revit's thread for this window's model; the text (or the failure) goes to
        /// the status line, and to the toast when no action shows it.</summary>
        private void Run(string name, Func<string> work, Action<bool, string> done = null)
        {
            // The running label shows until the job ends; `result` carries the work's return value
            // from the work lambda to the callback.
            Status = name + "…";
            string result = null;
            _runner.Run(name, app =>
            {
                // Runs before each job's work, with this window's document and its title.
                LinkCompat.EnsureDocument(_doc, app, _doc.Title);
                result = work();
            }, ex =>
            {
                if (ex != null) LinkCompat.LogError(name, ex);
                // A failure shows its friendly text; otherwise the work's return value, and a null
                // or empty value resets the status to "Ready".
                string text = ex != null ? LinkCompat.Friendly(ex) : result;
                if (!string.IsNullOrEmpty(text)) Status = text;
                else if (ex == null) Status = "Ready";
                // When the caller passes done, it decides where the text goes; only calls without
                // one raise a toast.
                if (done != null) done(ex == null, text);
                else if (!string.IsNullOrEmpty(text)) Toast?.Invoke(text, ex == null);
            });
        }

        /// <summary>
        /// Recomputed on selection and busy changes; while busy, every action is disabled but keeps
        /// its hint.
        /// </summary>
        private void UpdateActionStates()
        {
            foreach (var a in Actions)
            {
                string hint = null;
                if (a.NeedsLink && SelectedLink == null) hint = "Select a link first";
                else if (a.NeedsLink && a.Key != "relink" && a.Key != "unlink" && SelectedLink?.Source?.Accessible == false) hint = "The source is missing - use Re-link";
                a.IsEnabled = hint == null && !IsBusy;
                a.Hint = hint;
            }
        }

        // ----------------------------- validation -----------------------------

        private void ApplyValidationFilter()
        {
            // Rebuilt from the whole table each time, so switching filters never stacks rows.
            ValidationRows.Clear();
            if (Validation == null) return;
            foreach (var r in Validation.Rows)
            {
                bool show;
                switch (ValidationFilter)
                {
                    case "differs": show = r.Differs; break;
                    case "conflict": show = r.Conflict > 0; break;
                    case "invalid": show = r.Invalid > 0; break;
                    // Rows with no key are shown under "noelement" together with rows whose key
                    // matched nothing.
                    case "noelement": show = r.State == "noelement" || r.State == "nokey"; break;
                    case "norow": show = r.State == "norow"; break;
                    case "duplicate": show = r.State == "duplicate"; break;
                    default: show = true; break;
                }
                if (show) ValidationRows.Add(r);
            }
        }

        /// <summary>
        /// Built from the selected link and the current table; each insight's button runs an action
        /// or switches the validation filter.
        /// </summary>
        private void BuildInsights()
        {
            Insights.Clear();
            var l = SelectedLink;
            if (l != null && l.Source?.Accessible == false)
                Insight("error", "The source is missing", LinkEngine.SourcePath(l.Source.Definition) + " can't be read.", "Re-link", () => InvokeAction(Actions.First(a => a.Key == "relink")));
            var t = Validation;
            if (t != null)
            {
                // Reported only when both the key column and the id column are missing, since
                // either lets rows find their elements.
                if (t.KeyColumnMissing && t.IdColumnMissing)
                    Insight("error", "The key column is not in the source", "No column '" + l?.KeyColumn + "' - rows can't find their elements.", "Re-link", () => InvokeAction(Actions.First(a => a.Key == "relink")));
                if (t.MissingParameters.Count > 0)
                    Insight("warning", LinkCompat.Plural(t.MissingParameters.Count, "mapped parameter") + " on no element", LinkCompat.Names(t.MissingParameters), "Auto-match", () => InvokeAction(Actions.First(a => a.Key == "automatch")));
                if (t.Conflicts > 0)
                    Insight("warning", LinkCompat.Plural(t.Conflicts, "cell") + " changed on both sides", "Push or pull decides which side wins.", "Show", () => ValidationFilter = "conflict");
                if (t.Invalid > 0)
                    Insight("warning", LinkCompat.Plural(t.Invalid, "cell") + " can't be written", "The value doesn't fit the parameter.", "Show", () => ValidationFilter = "invalid");
                if (t.NoElement > 0)
                    Insight("info", LinkCompat.Plural(t.NoElement, "row") + " without element", "Their key matches no element.", "Show", () => ValidationFilter = "noelement");
                if (t.NoRow > 0)
                    Insight("info", LinkCompat.Plural(t.NoRow, "element") + " without row", "The source has no row for them.", "Show", () => ValidationFilter = "norow");
                if (t.UnmappedColumns.Count > 0)
                    Insight("info", LinkCompat.Plural(t.UnmappedColumns.Count, "column") + " not mapped", LinkCompat.Names(t.UnmappedColumns), "Auto-match", () => InvokeAction(Actions.First(a => a.Key == "automatch")));
            }
            OnPropertyChanged(nameof(HasInsights));
        }

        /// <summary>
        /// Each insight gets its own RelayCommand wrapping the fix, so the view can bind the button
        /// directly.
        /// </summary>
        private void Insight(string severity, string title, string detail, string fix, Action run)
            => Insights.Add(new LinkInsight { Severity = severity, Title = title, Detail = detail, FixLabel = fix, FixCommand = new RelayCommand(run) });
    }
}
