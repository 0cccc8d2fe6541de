/*
 * Drives a grid hub over a Revit model: a category tree picks which elements load as rows, chosen
 * parameters fill the columns, and catalogue actions run against a target set of rows. Tree
 * checkbox bursts and cell edits are coalesced through dispatcher Background callbacks, so one
 * burst leads to one reload or one write transaction. Model reads and writes go through
 * RevitTaskRunner.Run as a work delegate plus a completion callback that receives the exception,
 * or null. The target rows (checked, else selected, else all) decide which actions are enabled and
 * which dock and ribbon tools show, and what bulk edits touch. Column sets are remembered per
 * category name in a JSON file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RevitElementHub.Hub;
using RevitElementHub.Hub.Actions;
using RevitElementHub.Services;
using RevitElementHub.Views.Shell;

namespace RevitElementHub.ViewModels
{
    /// <summary>
    /// The Parapet Hub: every element of the checked categories, families or
    /// types in one grid, the catalogue's actions one click away, and one value
    /// that can be set for all target rows at once.
    /// </summary>
    public partial class HubViewModel : ObservableObject
    {
        readonly UIDocument _uidoc;
        readonly Document _doc;
        /// <summary>
        /// Every model read or write here is passed to this runner as a work delegate and a
        /// completion callback that receives the exception, or null on success.
        /// </summary>
        readonly RevitTaskRunner _runner;
        readonly HubActionCatalog _catalog;
        /// <summary>
        /// Dispatcher of the running WPF application, or of the constructing thread when there is
        /// none; it marshals tree and row updates and schedules the coalesced reload and flush.
        /// </summary>
        readonly System.Windows.Threading.Dispatcher _ui;

        // ------------------------------------------------------------------ tree

        public System.ComponentModel.ICollectionView RowsView { get; }

        /// <summary>
        /// Top-level nodes, one per non-internal category that has at least one instance element,
        /// sorted by name; family and type nodes hang below them once loaded.
        /// </summary>
        public ObservableCollection<HubNode> Categories { get; } = new();

        /// <summary>Raised when the column set changes so the view rebuilds the
        /// grid's columns.</summary>
        public event EventHandler? ColumnsChanged;

        /// <summary>Number of columns; notified whenever the column set is rebuilt.</summary>
        public int ColumnCount => Columns.Count;

        /// <summary>
        /// Changing NodeSearch reruns ApplyNodeFilter, which sets IsVisible on category nodes only.
        /// </summary>
        [ObservableProperty] string? _nodeSearch;
        [ObservableProperty] HubNode? _selectedNode;

        // ------------------------------------------------------------------ rows

        [ObservableProperty] string? _rowSearch;
        /// <summary>
        /// ApplyColumn and ApplyValue feed ApplyValueToTargets; RebuildEditableColumns keeps
        /// ApplyColumn pointing at a member of EditableColumns, or null when there is none.
        /// </summary>
        [ObservableProperty] HubColumn? _applyColumn;
        [ObservableProperty] string? _applyValue;

        /// <summary>
        /// Actions the catalogue built as disabled; UpdateTargets leaves these off whatever the
        /// targets are, instead of recomputing IsEnabled for them.
        /// </summary>
        readonly HashSet<HubAction> _unavailable = new();
        /// <summary>
        /// Guard so ScheduleReload posts only one dispatcher callback until that callback has run.
        /// </summary>
        bool _reloadScheduled;

        /// <summary>
        /// Raw rows; the grid binds RowsView, which filters them by RowSearch through RowFilter.
        /// </summary>
        public ObservableCollection<HubElement> Rows { get; } = new();
        public ObservableCollection<HubColumn> Columns { get; } = new();
        /// <summary>
        /// The subset of Columns that are writable instance parameters with a known storage type,
        /// offered as targets for the bulk Apply value.
        /// </summary>
        public ObservableCollection<HubColumn> EditableColumns { get; } = new();

        /// <summary>Element ids picked in Revit but not in the model tree.</summary>
        List<ElementId>? _revitSelectionPick = null;
        /// <summary>
        /// Ids of the rows selected in the grid, replaced by SetGridSelection; TargetRows falls
        /// back to these when no row is checked.
        /// </summary>
        readonly HashSet<long> _selectedRowIds = new();

        /// <summary>Cell edits waiting for the one flush transaction.</summary>
        readonly List<(long Id, string Param, string Text)> _pendingEdits = new();
        /// <summary>
        /// Guard so only one FlushEdits callback is queued however many edits arrive before it
        /// runs.
        /// </summary>
        bool _flushScheduled;

        // ----------------------------------------------------- actions + ribbon

        [ObservableProperty] string? _actionSearch;
        [ObservableProperty] RibbonGroup? _activeGroup;
        [ObservableProperty] HubAction? _formAction;
        [ObservableProperty] bool _isFormOpen;
        [ObservableProperty] bool _isMenuOpen;
        [ObservableProperty] bool _hasTargets;
        [ObservableProperty] bool _showReport;
        /// <summary>Action card: show every command, not just ones that apply.</summary>
        [ObservableProperty] bool _showAllActions = true;
        [ObservableProperty] bool _showScope = true;
        /// <summary>
        /// Mirrors the runner's busy state; its change handler reruns UpdateTargets so every
        /// enabled action is switched off while a run is in progress.
        /// </summary>
        [ObservableProperty] bool _isBusy;

        /// <summary>
        /// Every action with its RunCommand wired; the collections below are views of it recomputed
        /// by UpdateTargets and ApplyActionFilter.
        /// </summary>
        public ObservableCollection<HubAction> Actions { get; } = new();
        public ObservableCollection<HubAction> FilteredActions { get; } = new();
        /// <summary>
        /// Grouped view over FilteredActions, one group per HubAction.Group value.
        /// </summary>
        public ICollectionView ActionsView { get; }
        /// <summary>
        /// At most seven applicable target-needing actions whose keys are in DockKeys, in DockKeys
        /// order.
        /// </summary>
        public ObservableCollection<HubAction> DockActions { get; } = new();
        public ObservableCollection<RibbonGroup> RibbonGroups { get; } = new();

        /// <summary>
        /// Change records, newest first because every writer inserts at index 0; CopyLog reverses
        /// them back to time order.
        /// </summary>
        public ObservableCollection<HubChange> SessionLog { get; } = new();

        /// <summary>The actions run in this session, oldest first, for Save recipe.</summary>
        readonly List<HubRecipeStep> _history = new();

        [ObservableProperty] string _status = "Ready";
        [ObservableProperty] string _lastAction = "—";
        [ObservableProperty] int _categoryCount;
        [ObservableProperty] int _loadedCount;
        [ObservableProperty] int _targetCount;
        [ObservableProperty] int _checkedRowCount;
        [ObservableProperty] string _targetsText = "nothing picked";

        /// <summary>Display label for model lengths, from the project's own
        /// length unit format.</summary>
        public string LengthUnit { get; private set; } = "ft";

        /// <summary>
        /// Sorted distinct category names the current Columns were built for; it also lists the
        /// store keys SetColumns saves under.
        /// </summary>
        List<string> _lastPickKey = new();

        public HubViewModel(UIDocument uidoc, RevitTaskRunner runner, List<ElementId>? pendingIds = null)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _runner = runner;
            // Falls back to the current thread's dispatcher when no Application object exists, so
            // BeginInvoke and Invoke still have a target.
            _ui = System.Windows.Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // Setting IsBusy through the dispatcher triggers OnIsBusyChanged, which re-evaluates
            // action enablement on every busy change.
            _runner.BusyChanged += (s, e) => _ui.Invoke(() => IsBusy = _runner.IsBusy);

            RowsView = CollectionViewSource.GetDefaultView(Rows);
            // The filter reads RowSearch at evaluation time; OnRowSearchChanged only has to call
            // Refresh.
            RowsView.Filter = o => RowFilter(o);
            ActionsView = CollectionViewSource.GetDefaultView(FilteredActions);
            ActionsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(HubAction.Group)));

            // Any failure to read the project's length format leaves the default label.
            try { LengthUnit = RevitCompat.LengthUnitLabel(_doc); } catch { }

            _catalog = HubActionCatalog.Build(_doc);
            foreach (var a in _catalog.Actions)
            {
                // Each RelayCommand closure captures this local, so every command runs its own
                // action.
                var act = a;
                // Recorded before UpdateTargets first runs, because UpdateTargets rewrites
                // IsEnabled for every action not in this set.
                if (!act.IsEnabled) _unavailable.Add(act);
                act.RunCommand = new RelayCommand(() => RunAction(act));
                Actions.Add(act);
            }

            // Order matters: the inventory must exist before the node filter runs, and with no
            // rows yet UpdateTargets marks each target-needing action with the hint "Load elements
            // first".
            LoadInventory();
            ApplyNodeFilter();
            UpdateTargets();
            Status = $"{CategoryCount} categories with elements · check one to load its elements";

            // Elements handed over by HubBridge.OpenHubWith are the grid's scope, as a Revit pick.
            _revitSelectionPick = pendingIds;
            // With a handed-over id list the tree has no picks, so ReloadRows collects exactly
            // these ids.
            if (_revitSelectionPick != null) ReloadRows();
        }

        partial void OnNodeSearchChanged(string? value) => ApplyNodeFilter();

        partial void OnRowSearchChanged(string? value) => RowsView.Refresh();

        partial void OnActionSearchChanged(string? value) => ApplyActionFilter();

        partial void OnShowAllActionsChanged(bool value) => ApplyActionFilter();

        /// <summary>
        /// Closing the form drops the action, so RunForm must read FormAction before it sets
        /// IsFormOpen to false.
        /// </summary>
        partial void OnIsFormOpenChanged(bool value)
        {
            if (!value) FormAction = null;
        }

        /// <summary>
        /// Busy changes alter IsEnabled, so targets and action states are recomputed.
        /// </summary>
        partial void OnIsBusyChanged(bool value) => UpdateTargets();

        // ------------------------------------------------------------------
        // Tree: categories with elements; families and types are loaded when
        // a category is first expanded.

        void LoadInventory()
        {
            // counts and names are both keyed by the category id value; a category is entered only
            // on its first element, and only when it is neither Internal nor Invalid.
            var counts = new Dictionary<long, int>();
            var names = new Dictionary<long, (string Name, ElementId Id)>();
            foreach (var e in new FilteredElementCollector(_doc).WhereElementIsNotElementType())
            {
                Category c;
                // Reading Category can throw for some elements; those are skipped rather than
                // failing the scan.
                try { c = e.Category; } catch { continue; }
                if (c == null) continue;
                long id = RevitCompat.IdValue(c.Id);
                // Once a category is counted later elements just increment it, so an internal
                // category never gets a first entry and never appears; three walls give
                // counts[walls] = 3.
                if (counts.TryGetValue(id, out int n))
                    counts[id] = n + 1;
                else if (c.CategoryType != CategoryType.Internal && c.CategoryType != CategoryType.Invalid)
                {
                    counts[id] = 1;
                    names[id] = (c.Name, c.Id);
                }
            }

            // Keep each existing node (and its event wiring) across rescans.
            _ui.Invoke(() =>
            {
                // Existing nodes are kept by category id so their Hook subscriptions, children and
                // check state survive; only Count is refreshed on them.
                var before = Categories.ToDictionary(n => RevitCompat.IdValue(n.CategoryId), n => n);
                Categories.Clear();
                // Sorted by display name with the current culture, ignoring case.
                foreach (var kv in names.OrderBy(kv => kv.Value.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (before.TryGetValue(kv.Key, out HubNode? kept))
                    {
                        kept!.Count = counts[kv.Key];
                        Categories.Add(kept);
                        continue;
                    }
                    var node = new HubNode
                    {
                        Kind = HubNodeKind.Category,
                        Name = kv.Value.Name,
                        CategoryId = kv.Value.Id,
                        CategoryName = kv.Value.Name,
                        Count = counts[kv.Key],
                    };
                    // Only new nodes are hooked, so a kept node is never subscribed twice.
                    Hook(node);
                    Categories.Add(node);
                }
                // Marshalled through Invoke because Rescan calls LoadInventory from inside the
                // runner's work delegate.
                CategoryCount = Categories.Count;
            });
        }

        /// <summary>
        /// Wires a node into the grid: any check change drops an explicit Revit pick and schedules
        /// one reload, and the first expansion of a category loads its families and types.
        /// </summary>
        void Hook(HubNode n)
        {
            n.CheckChanged += (s, e) =>
            {
                // The Revit pick is superseded once the tree drives the grid.
                _revitSelectionPick = null;
                ScheduleReload();
            };
            n.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(HubNode.IsExpanded) && n.IsExpanded)
                    EnsureChildren(n);
            };
        }

        /// <summary>Families and types are real nodes so a type can be checked
        /// on its own; they are loaded when a category is first expanded.</summary>
        public void EnsureChildren(HubNode cat)
        {
            // Returns early for non-category nodes, for categories already loaded, and while a
            // load is in flight, so repeated expansion starts at most one load.
            if (cat == null || cat.Kind != HubNodeKind.Category || cat.ChildrenLoaded || cat.IsLoadingChildren)
                return;
            cat.IsLoadingChildren = true;
            var families = new List<HubNode>();
            _runner.Run("Load " + cat.Name, app =>
            {
                // Instance counts per type id value; elements whose type id is null or invalid
                // share the InvalidElementId key.
                var typeCount = new Dictionary<long, (ElementId Id, int N)>();
                foreach (var e in new FilteredElementCollector(_doc).OfCategoryId(cat.CategoryId).WhereElementIsNotElementType())
                {
                    var t = e.GetTypeId() ?? ElementId.InvalidElementId;
                    long key = RevitCompat.IdValue(t);
                    // Two elements of type 101 and one of type 102 give {101: (101, 2), 102: (102,
                    // 1)}.
                    typeCount[key] = typeCount.TryGetValue(key, out var x) ? (t, x.N + 1) : (t, 1);
                }
                var byFamily = new Dictionary<string, HubNode>();
                foreach (var kv in typeCount)
                {
                    // An invalid id or an element that is not an ElementType gives no type; those
                    // rows go under a "(no type)" family with a "(none)" type, and an empty family
                    // name falls back to the category name.
                    var et = kv.Value.Id == ElementId.InvalidElementId ? null : _doc.GetElement(kv.Value.Id) as ElementType;
                    string fam = et == null ? "(no type)" : (string.IsNullOrEmpty(et.FamilyName) ? cat.Name : et.FamilyName);
                    string typeName = et == null ? "(none)" : et.Name;
                    // Family nodes are keyed by family name text, so every type that reports the
                    // same family name lands under one family node.
                    if (!byFamily.TryGetValue(fam, out HubNode? fn))
                    {
                        fn = new HubNode
                        {
                            Kind = HubNodeKind.Family,
                            Name = fam,
                            CategoryId = cat.CategoryId,
                            CategoryName = cat.Name,
                            Parent = cat,
                        };
                        byFamily[fam] = fn;
                        families.Add(fn);
                    }
                    // Each type node holds exactly one type id, which Picks relies on when it
                    // reads TypeIds[0].
                    var tn = new HubNode
                    {
                        Kind = HubNodeKind.Type,
                        Name = typeName,
                        CategoryId = cat.CategoryId,
                        CategoryName = cat.Name,
                        Parent = fn,
                        TypeIds = { kv.Value.Id },
                        Count = kv.Value.N,
                    };
                    // The family node accumulates its types' ids and counts: types with 2 and 1
                    // instances give a family Count of 3.
                    fn.TypeIds.Add(kv.Value.Id);
                    fn.Count += kv.Value.N;
                    fn.Children.Add(tn);
                }
            }, ex =>
            {
                // The loading flag is cleared on success and failure alike; after a failure
                // ChildrenLoaded stays false, so the next expansion tries again.
                cat.IsLoadingChildren = false;
                if (ex != null)
                {
                    Status = $"Could not load {cat.Name}: {Friendly(ex)}";
                    return;
                }
                // Nodes are only attached here, in the completion callback; an indeterminate
                // category state (null) gives its new children false.
                bool? catState = cat.IsChecked;
                foreach (var fn in families.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    // Types are re-added sorted by name, case-insensitively in the current
                    // culture.
                    var sorted = fn.Children.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
                    fn.Children.Clear();
                    foreach (var tn in sorted)
                    {
                        // the type takes its category's state silently —
                        // children never drag or cancel their parent
                        tn.Silent = true;
                        tn.IsChecked = catState ?? false;
                        tn.Silent = false;
                        // Hook comes after the initial state is assigned, so seeding a child's
                        // state schedules no reload from this view model.
                        Hook(tn);
                        fn.Children.Add(tn);
                    }
                    fn.Silent = true;
                    fn.IsChecked = catState ?? false;
                    fn.Silent = false;
                    Hook(fn);
                    // Families are appended in name order; the flag below makes later expansions
                    // skip the load.
                    cat.Children.Add(fn);
                }
                cat.ChildrenLoaded = true;
            });
        }

        void ApplyNodeFilter()
        {
            // Substring match, ordinal and case-insensitive: "wa" shows "Walls" plus any category
            // that is checked or partly checked.
            string q = (NodeSearch ?? "").Trim();
            foreach (var c in Categories)
                c.IsVisible = q.Length == 0
                              || c.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                              || c.IsChecked != false; // checked categories are always visible
        }

        /// <summary>(category, null=all of it | type-id set) picks from the tree.</summary>
        List<(HubNode Cat, HashSet<long>? Only)> Picks()
        {
            // Only categories whose children were loaded can contribute type picks; an unexpanded
            // category counts only when it is checked itself.
            var picks = new List<(HubNode, HashSet<long>?)>();
            foreach (var c in Categories)
            {
                // A checked category loads all of its elements. An unchecked or partly ticked one
                // contributes only its checked type nodes, each holding exactly one type id. Family
                // nodes count only through their types.
                if (c.IsChecked == true)
                {
                    picks.Add((c, null));
                    continue;
                }
                if (c.IsChecked != true)
                {
                    var only = new HashSet<long>();
                    foreach (var fam in c.Children)
                        foreach (var typ in fam.Children)
                            if (typ.IsChecked == true)
                                only.Add(RevitCompat.IdValue(typ.TypeIds[0]));
                    if (only.Count > 0)
                        picks.Add((c, only));
                }
            }
            return picks;
        }

        // ------------------------------------------------------------------

        /// <summary>Reload the rows once, after the current burst of checkbox
        /// changes has settled.</summary>
        void ScheduleReload()
        {
            // Background priority runs the callback after pending higher-priority dispatcher work,
            // so several CheckChanged events raised together lead to a single ReloadRows.
            if (_reloadScheduled) return;
            _reloadScheduled = true;
            _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before reloading, so a check change during the load
                // schedules a fresh reload instead of being lost.
                _reloadScheduled = false;
                ReloadRows();
            }));
        }

        [RelayCommand]
        void ReloadRows()
        {
            // Picks and the Revit pick are captured now; the work delegate uses these copies, not
            // later tree state.
            var picks = Picks();
            var sel = _revitSelectionPick;
            // With nothing picked the grid is emptied synchronously without using the runner, and
            // the columns fall back to the generic set.
            if (picks.Count == 0 && sel == null)
            {
                Rows.Clear();
                LoadedCount = 0;
                CheckedRowCount = 0;
                UpdateColumnsForPicks(picks);
                UpdateTargets();
                Status = "Check a category, family or type to load elements";
                return;
            }

            // Columns are settled before collecting because CollectRows snapshots Columns to
            // decide which values to fill.
            UpdateColumnsForPicks(picks);
            Status = "Loading elements…";
            // Assigned in the work delegate and read in the completion callback, which only
            // touches it when no exception was reported.
            List<HubElement>? rows = null;
            _runner.Run("Load elements", app =>
            {
                rows = CollectRows(picks, sel);
            }, ex =>
            {
                if (ex != null)
                {
                    Status = $"Load failed: {Friendly(ex)}";
                    return;
                }
                ReplaceRows(rows!);
                Status = $"Loaded {LoadedCount:N0} element{(LoadedCount == 1 ? "" : "s")} · {Columns.Count} columns";
            });
        }

        /// <summary>
        /// Builds one HubElement per element in scope, resolving its type once per type id and
        /// filling every current column's value.
        /// </summary>
        List<HubElement> CollectRows(List<(HubNode Cat, HashSet<long>? Only)> picks, List<ElementId>? explicitIds)
        {
            // An explicit Revit selection is authoritative outside the model tree.
            // Treat it as a selected element scope, not as all elements of its
            // category.
            IEnumerable<Element> StreamElements()
            {
                // An explicit id list replaces the picks entirely; ids that no longer resolve, are
                // invalid, or have no category are dropped.
                if (explicitIds != null)
                {
                    foreach (var id in explicitIds)
                    {
                        var e = _doc.GetElement(id);
                        if (e != null && e.IsValidObject && e.Category != null) yield return e;
                    }
                    yield break;
                }
                // The iterator is lazy, so elements are fetched one by one as rows are built
                // inside the runner's delegate.
                foreach (var p in picks)
                    foreach (var e in new FilteredElementCollector(_doc).OfCategoryId(p.Cat.CategoryId).WhereElementIsNotElementType())
                    {
                        // A null Only means the whole category; otherwise only elements whose type
                        // id value is in the set pass.
                        if (p.Only != null && !p.Only.Contains(RevitCompat.IdValue(e.GetTypeId() ?? ElementId.InvalidElementId))) continue;
                        yield return e;
                    }
            }

            var rows = new List<HubElement>();
            // Shared across the pass so each distinct type element is fetched once however many
            // rows use it.
            var typeCache = new Dictionary<long, ElementType?>();
            // Snapshot the columns once for the whole pass.
            var cols = Columns.ToList();
            foreach (var e in StreamElements())
            {
                var type = TypeOf(e, typeCache);
                var row = new HubElement
                {
                    Id = e.Id,
                    Category = e.Category?.Name ?? "",
                    CategoryId = e.Category?.Id,
                    Family = type == null ? "" : (string.IsNullOrEmpty(type.FamilyName) ? "" : type.FamilyName),
                    Type = type?.Name ?? "",
                    Name = SafeName(e),
                };
                FillValues(row, e, type, cols);
                rows.Add(row);
            }
            return rows;
        }

        ElementType? TypeOf(Element e, Dictionary<long, ElementType?> cache)
        {
            // A null or invalid type id gives null without touching the cache.
            var tid = e.GetTypeId();
            if (tid == null || tid == ElementId.InvalidElementId) return null;
            long key = RevitCompat.IdValue(tid);
            if (!cache.TryGetValue(key, out var t))
            {
                // The cache also stores null for ids that are not ElementType, so those lookups
                // are not repeated.
                t = _doc.GetElement(tid) as ElementType;
                cache[key] = t;
            }
            return t;
        }

        static string SafeName(Element e)
        {
            // Reading Name can throw for some elements; an empty name is used instead.
            try { return e.Name ?? ""; } catch { return ""; }
        }

        void FillValues(HubElement row, Element e, ElementType? et, List<HubColumn> cols)
        {
            foreach (var c in cols)
            {
                // Type columns read only the type's parameter; instance columns fall back to the
                // type's parameter of the same name when the instance has none.
                Parameter? p = c.IsType ? et?.LookupParameter(c.Name) : e.LookupParameter(c.Name);
                if (p == null && !c.IsType) p = et?.LookupParameter(c.Name);
                // RemoveValue clears any value left from an earlier fill when the parameter is
                // absent now.
                if (p == null) { row.RemoveValue(c.Name); continue; }
                // Keep stored columns typed from the first real parameter that answers.
                if (c.Storage == StorageType.None && p.Definition != null)
                {
                    c.Storage = p.StorageType;
                    c.IsReadOnly = p.IsReadOnly;
                    c.Group = RevitCompat.GroupName(p.Definition);
                    c.DataType = RevitCompat.DataTypeName(p.Definition);
                }
                row.SetValue(c.Name, SelectionActions.ParamText(p), false);
            }
        }

        void ReplaceRows(List<HubElement> rows)
        {
            // Checks are carried across the reload by element id: with rows 10 and 12 checked, new
            // rows 10 and 11 come back with only 10 checked.
            var checkedIds = new HashSet<long>(Rows.Where(r => r.IsChecked).Select(r => r.IdValue));
            // Edited is unhooked from the outgoing rows before the incoming rows subscribe.
            foreach (var r in Rows) r.Edited -= OnRowEdited;
            Rows.Clear();
            foreach (var r in rows)
            {
                r.IsChecked = checkedIds.Contains(r.IdValue);
                r.Edited += OnRowEdited;
                r.PropertyChanged += Row_PropertyChanged;
                Rows.Add(r);
            }
            LoadedCount = Rows.Count;
            CheckedRowCount = Rows.Count(r => r.IsChecked);
            RowsView.Refresh();
            // FillValues may have just typed columns, so the editable list, the view's columns and
            // the targets are rebuilt after the rows.
            RebuildEditableColumns();
            ColumnsChanged?.Invoke(this, EventArgs.Empty);
            UpdateTargets();
        }

        void Row_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only check changes matter here; each one recounts the checked rows and recomputes
            // targets.
            if (e.PropertyName == nameof(HubElement.IsChecked))
            {
                CheckedRowCount = Rows.Count(r => r.IsChecked);
                UpdateTargets();
            }
        }

        bool RowFilter(object o)
        {
            // An empty query passes everything, including non-row objects; otherwise id text,
            // family, type, name and then every cell value are searched, ordinal and
            // case-insensitive.
            string q = (RowSearch ?? "").Trim();
            if (q.Length == 0) return true;
            var r = o as HubElement;
            if (r == null) return false;
            if (r.IdText.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || (r.Family ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || (r.Type ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                || (r.Name ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            foreach (var v in r.Values.Values)
                if (v != null && v.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        // ------------------------------------------------------------------

        /// <summary>Row selection is pushed here by the view's SelectionChanged
        /// instead of being bound.</summary>
        public void SetGridSelection(System.Collections.IList items)
        {
            // The whole selection is replaced each time; a null list just clears it.
            _selectedRowIds.Clear();
            if (items != null)
                foreach (object o in items)
                    if (o is HubElement r)
                        _selectedRowIds.Add(r.IdValue);
            UpdateTargets();
        }

        [RelayCommand]
        void UseRevitSelection()
        {
            List<ElementId>? ids = null;
            _runner.Run("Read selection", app =>
            {
                // Reads the active UI document's current selection inside the runner.
                ids = app.ActiveUIDocument.Selection.GetElementIds().ToList();
            }, ex =>
            {
                // A failure or an empty selection only sets the status and leaves the grid as it
                // was.
                if (ex != null || ids == null || ids.Count == 0)
                {
                    Status = ex != null ? Friendly(ex) : "Nothing is selected in Revit";
                    return;
                }
                // Clearing the tree first leaves Picks empty, so the reload collects only the
                // picked ids.
                UncheckAllNodes();
                _revitSelectionPick = ids;
                ReloadRows();
            });
        }

        [RelayCommand]
        void UncheckAll()
        {
            UncheckAllNodes();
            _revitSelectionPick = null;
            // Row checks are cleared too, so ReplaceRows carries none over; the scheduled reload,
            // with no picks left, empties the grid.
            foreach (var r in Rows) r.IsChecked = false;
            ScheduleReload();
        }

        void UncheckAllNodes()
        {
            foreach (var c in Categories)
            {
                c.Silent = true;
                c.IsChecked = false;
                c.Silent = false;
                foreach (var f in c.Children)
                {
                    f.Silent = true;
                    f.IsChecked = false;
                    f.Silent = false;
                    foreach (var t in f.Children)
                    {
                        t.Silent = true;
                        t.IsChecked = false;
                        t.Silent = false;
                    }
                }
            }
        }

        [RelayCommand]
        void CheckAllRows()
        {
            // Goes through RowsView, so only rows passing the current row search get checked.
            foreach (var obj in RowsView) ((HubElement)obj).IsChecked = true;
        }

        [RelayCommand]
        void UncheckAllRows()
        {
            // Unlike CheckAllRows, this clears rows hidden by the row search as well.
            foreach (var r in Rows) r.IsChecked = false;
        }

        [RelayCommand]
        void Rescan()
        {
            Status = "Rescanning…";
            // LoadInventory runs in the work delegate and pushes its tree update through the
            // dispatcher; rows are reloaded whether or not the rescan failed.
            _runner.Run("Rescan", app => { LoadInventory(); }, ex =>
            {
                ApplyNodeFilter();
                Status = ex == null ? $"Rescanned · {CategoryCount} categories" : $"Rescan failed: {Friendly(ex)}";
                ReloadRows();
            });
        }

        [RelayCommand]
        void SelectRow(HubElement? r)
        {
            if (r == null) return;
            _runner.Run("Select", app =>
            {
                // Replaces Revit's selection with this single element, then asks Revit to show it;
                // a failure to show it is ignored and the selection stands.
                app.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { r.Id });
                try { app.ActiveUIDocument.ShowElements(r.Id); } catch { }
            }, ex => Status = ex == null ? $"Selected {r.IdText}" : Friendly(ex));
        }

        /// <summary>Rows an action or a bulk edit applies to: the checked ones,
        /// else the selected ones, else every row in the grid.</summary>
        public List<HubElement> TargetRows()
        {
            // With 50 rows loaded: checked rows win; with none checked, 3 selected rows give those
            // 3; with none selected, all 50.
            var checkedRows = Rows.Where(r => r.IsChecked).ToList();
            if (checkedRows.Count > 0) return checkedRows;
            // Selected ids that no longer match a loaded row simply yield fewer targets.
            if (_selectedRowIds.Count > 0 && Rows.Count > 0)
                return Rows.Where(r => _selectedRowIds.Contains(r.IdValue)).ToList();
            // nothing checked — the whole grid is the working set
            return Rows.ToList();
        }

        void UpdateTargets()
        {
            var targets = TargetRows();
            TargetCount = targets.Count;
            int checkedCount = Rows.Count(r => r.IsChecked);
            // The text follows the same order as TargetRows: nothing loaded, checked count,
            // selected count, or all loaded.
            TargetsText = Rows.Count == 0
                ? "nothing loaded"
                : checkedCount > 0 ? $"{checkedCount:N0} checked row{(checkedCount == 1 ? "" : "s")}"
                : _selectedRowIds.Count > 0 ? $"{targets.Count:N0} selected row{(targets.Count == 1 ? "" : "s")}"
                : $"all {targets.Count:N0} loaded";

            // Distinct category id values of the targets, used for both action applicability and
            // the contextual ribbon.
            var cats = new HashSet<long>(targets.Where(r => r.CategoryId != null).Select(r => RevitCompat.IdValue(r.CategoryId!)));
            foreach (var a in Actions)
            {
                // Actions needing no targets always apply; others need at least one target and
                // either no category list or a category shared with the targets. Categories
                // {Doors} with only wall targets gives "Needs Doors".
                bool applicable = !a.NeedsTargets || (cats.Count > 0 && (a.Categories == null || a.Categories.Length == 0
                                                                          || a.Categories.Any(c => cats.Contains(RevitCompat.IdValue(c)))));
                a.IsApplicable = applicable;
                // Catalogue-disabled actions keep IsEnabled false and keep their existing hint.
                if (_unavailable.Contains(a)) { a.IsEnabled = false; continue; }
                a.Hint = applicable ? null : (Rows.Count == 0 ? "Load elements first" : "Needs " + CategoryLabel(a));
                a.IsEnabled = applicable && !IsBusy;
            }
            HasTargets = targets.Count > 0;
            // Applicable target-needing actions whose keys are in DockKeys, sorted by position in
            // that list and cut to seven.
            var dockList = Actions.Where(a => a.IsApplicable && a.NeedsTargets && Array.IndexOf(DockKeys, a.Key) >= 0)
                                  .OrderBy(a => Array.IndexOf(DockKeys, a.Key)).Take(7).ToList();
            // The bound collection is only rewritten when the sequence changed, so an unchanged
            // dock is left alone.
            if (!dockList.SequenceEqual(DockActions))
            {
                DockActions.Clear();
                foreach (var a in dockList) DockActions.Add(a);
            }

            // Any target category makes the ribbon contextual, showing only applicable actions.
            RebuildRibbon(cats.Count > 0);
            ApplyActionFilter();
        }

        /// <summary>The ribbon: one group per action group, in the catalogue's
        /// group order. The groups are only rebuilt when their shape has
        /// changed; otherwise their tools are refreshed in place.</summary>
        void RebuildRibbon(bool contextual)
        {
            // Groups follow HubActionCatalog.GroupOrder; groups not listed sort at 99, after every
            // listed one, keeping their order of first appearance.
            var groups = Actions
                .Where(a => !contextual || a.IsApplicable)
                .GroupBy(a => a.Group)
                .OrderBy(g => { int i = Array.IndexOf(HubActionCatalog.GroupOrder, g.Key); return i < 0 ? 99 : i; })
                .ToList();

            // Shape means the sequence of group names; when it matches, groups are kept and only
            // their tool lists are compared.
            bool sameShape = groups.Select(g => g.Key).ToList().SequenceEqual(RibbonGroups.Select(g => g.Name).ToList());
            if (sameShape)
            {
                foreach (var g in groups)
                {
                    var ribbonGroup = RibbonGroups.First(x => x.Name == g.Key);
                    // A group's tools are replaced only when its action sequence differs.
                    if (!g.SequenceEqual(ribbonGroup.Tools.Cast<HubAction>()))
                    {
                        ribbonGroup.Tools.Clear();
                        foreach (var a in g) ribbonGroup.Tools.Add(a);
                    }
                }
            }
            else
            {
                // The active group's name is saved before the groups are recreated, so it can be
                // restored by name.
                string? keep = ActiveGroup?.Name;
                RibbonGroups.Clear();
                foreach (var g in groups)
                {
                    var rg = new RibbonGroup { Name = g.Key };
                    foreach (var a in g) rg.Tools.Add(a);
                    RibbonGroups.Add(rg);
                }
                // A contextual ribbon opens on the first group not in GenericGroups; otherwise the
                // previously active name is restored, else the first group.
                ActiveGroup = (contextual ? RibbonGroups.FirstOrDefault(g => !GenericGroups.Contains(g.Name)) : null)
                              ?? RibbonGroups.FirstOrDefault(g => g.Name == keep)
                              ?? RibbonGroups.FirstOrDefault();
            }
            // fall back to the first group when the active one is gone
            if (ActiveGroup == null || !RibbonGroups.Contains(ActiveGroup))
                ActiveGroup = RibbonGroups.FirstOrDefault();
        }

        [RelayCommand]
        void InvokeAction(HubAction? a)
        {
            // Disabled or null actions are ignored; an action with inputs opens its form and runs
            // later through RunForm.
            if (a == null || !a.IsEnabled) return;
            if (a.HasInputs)
            {
                FormAction = a;
                IsFormOpen = true;
                return;
            }
            RunAction(a);
        }

        [RelayCommand]
        void RunForm()
        {
            var a = FormAction;
            IsFormOpen = false;
            if (a != null) RunAction(a);
        }

        void ApplyActionFilter()
        {
            string q = (ActionSearch ?? "").Trim();
            var fl = Actions.Where(a =>
            {
                // Inapplicable actions are hidden only when ShowAllActions is off and there is no
                // query; a query searches every action.
                if (!ShowAllActions && !a.IsApplicable && q.Length == 0) return false;
                return q.Length == 0
                       || a.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                       || (a.Description ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
                       || (a.Group ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
            }).ToList();
            // An unchanged result leaves FilteredActions and its grouped view untouched.
            if (fl.SequenceEqual(FilteredActions)) return;
            FilteredActions.Clear();
            foreach (var a in fl) FilteredActions.Add(a);
        }

        /// <summary>The action dock: the commands a designer reaches for first, in
        /// this order, as far as the current targets allow.</summary>
        static readonly string[] DockKeys =
        {
            "sel.select", "sel.isolate", "data.set", "data.replace",
            "rooms.renumber", "rooms.tag", "wall.join", "wall.type", "dw.renumber.room",
            "view.sheets", "view.template", "sheet.renumber", "floor.type", "viz.colorby", "coord.workset", "sel.delete",
        };

        /// <summary>Groups that apply to any category; a contextual ribbon opens on
        /// the first group that is not one of these.</summary>
        static readonly string[] GenericGroups =
        {
            "Selection", "Data", "Visualization", "Coordination", "Documentation", "Geometry", "Model",
        };

        // ------------------------------------------------------------------
        // Columns: what each category shows is remembered per category, and
        // the starting column sets are the ones a human would pick.

        static readonly Dictionary<string, string[]> DefaultColumns = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Rooms"] = new[] { "Number", "Name", "Level", "Area", "Department", "Comments" },
            ["Areas"] = new[] { "Number", "Name", "Area", "Comments" },
            ["Spaces"] = new[] { "Number", "Name", "Level", "Area", "Comments" },
            ["Walls"] = new[] { "Mark", "Base Constraint", "Top Constraint", "Unconnected Height", "Length", "Area", "Comments" },
            ["Doors"] = new[] { "Mark", "Level", "Width", "Height", "Comments" },
            ["Windows"] = new[] { "Mark", "Level", "Sill Height", "Width", "Height", "Comments" },
            ["Floors"] = new[] { "Mark", "Level", "Height Offset From Level", "Area", "Comments" },
            ["Views"] = new[] { "View Name", "Title on Sheet", "Sheet Number", "View Scale", "View Template" },
            ["Sheets"] = new[] { "Sheet Number", "Sheet Name", "Current Revision", "Drawn By", "Checked By" },
        };

        /// <summary>
        /// Used for categories with neither a saved nor a default set, and when nothing at all is
        /// picked.
        /// </summary>
        static readonly string[] GenericColumns = { "Mark", "Level", "Comments" };

        /// <summary>
        /// Per-user file under the roaming application-data folder, holding category name to column
        /// tokens, with a "type:" prefix marking type parameters.
        /// </summary>
        string StorePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                         "Parapet", "Hub", "columns.json");

        /// <summary>
        /// Loaded lazily by Store; _storeLoadFailed records that reading threw, so SaveStore backs
        /// up the unreadable file first.
        /// </summary>
        Dictionary<string, List<string>>? _store;
        bool _storeLoadFailed;

        Dictionary<string, List<string>> Store()
        {
            // The file is read once per view model. A missing, unreadable or malformed file, or
            // one holding JSON null, yields an empty store; the next save of an unreadable one
            // first keeps a copy of it beside it.
            if (_store != null) return _store;
            try
            {
                if (File.Exists(StorePath))
                    _store = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(StorePath));
            }
            catch { _storeLoadFailed = true; }
            return _store ?? (_store = new Dictionary<string, List<string>>());
        }

        void SaveStore()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                // The backup overwrites any earlier ".bak"; clearing the flag means only the first
                // save after a failed read copies the file.
                if (_storeLoadFailed && File.Exists(StorePath)) File.Copy(StorePath, StorePath + ".bak", true);
                _storeLoadFailed = false;
                // SaveStore is only called after Store(), so _store is set; write errors are
                // ignored and the columns stay in memory only.
                File.WriteAllText(StorePath, JsonSerializer.Serialize(_store));
            }
            catch { }
        }

        void UpdateColumnsForPicks(List<(HubNode Cat, HashSet<long>? Only)> picks)
        {
            // Distinct category names of the picks, sorted; this list is the key for both the
            // column cache check and the store.
            var names = picks.Select(p => p.Cat.Name).Distinct().OrderBy(n => n).ToList();
            // An explicit Revit pick has no category node yet — key it from the
            // picked elements themselves rather than reusing the last category.
            if (_revitSelectionPick != null && names.Count == 0)
                names = _revitSelectionPick.Select(id => _doc.GetElement(id))
                                           .Where(e => e != null && e.IsValidObject && e.Category != null)
                                           .Select(e => e!.Category!.Name).Distinct().OrderBy(n => n).ToList();
            // Same key with columns present keeps the current columns: ticking one more type in an
            // already shown category does not rebuild them.
            if (names.SequenceEqual(_lastPickKey) && Columns.Count > 0) return;
            _lastPickKey = names;

            var cols = new List<string>();
            var store = Store();
            foreach (var nm in names)
            {
                // Per name, a saved set wins over the defaults, and the defaults over the generic
                // set; the union keeps first-seen order. Doors then Walls gives Mark, Level,
                // Width, Height, Comments, Base Constraint, Top Constraint, Unconnected Height,
                // Length, Area.
                foreach (var c in store.TryGetValue(nm, out var saved) ? saved
                                  : DefaultColumns.TryGetValue(nm, out var def) ? def.ToList()
                                  : GenericColumns.ToList())
                    if (!cols.Contains(c)) cols.Add(c);
            }
            // Nothing picked still shows the generic columns.
            if (names.Count == 0) cols.AddRange(GenericColumns);
            // Tokens starting with "type:" become type columns with the five-character prefix
            // stripped; these derived columns are not written back to the store.
            SetColumns(cols.Select(n => new HubColumn { Name = n.StartsWith("type:") ? n[5..] : n, IsType = n.StartsWith("type:") }).ToList(), persist: false);
        }

        /// <summary>
        /// Replaces the column set; with persist, the list is saved under every category in the
        /// current key.
        /// </summary>
        public void SetColumns(List<HubColumn> cols, bool persist = true)
        {
            Columns.Clear();
            foreach (var c in cols) Columns.Add(c);
            EditableColumns.Clear();
            OnPropertyChanged(nameof(ColumnCount));
            if (persist)
            {
                var store = Store();
                // With Doors and Walls picked, both categories get the same combined list saved.
                foreach (var nm in _lastPickKey)
                    store[nm] = cols.Select(c => (c.IsType ? "type:" : "") + c.Name).ToList();
                SaveStore();
            }
            ColumnsChanged?.Invoke(this, EventArgs.Empty);
            // A persisted change with rows loaded re-reads values, since new columns hold none
            // yet; RefreshValues rebuilds the editable list when it finishes, otherwise it is
            // rebuilt now.
            if (Rows.Count > 0 && persist) RefreshValues(Rows.ToList(), "Columns updated");
            else RebuildEditableColumns();
        }

        void RebuildEditableColumns()
        {
            EditableColumns.Clear();
            foreach (var c in Columns)
                if (!c.IsReadOnly && !c.IsType && c.Storage != StorageType.None)
                    EditableColumns.Add(c);
            // ApplyColumn is kept when it is still editable, otherwise moved to the first editable
            // column or null.
            if (ApplyColumn == null || !EditableColumns.Contains(ApplyColumn))
                ApplyColumn = EditableColumns.FirstOrDefault();
        }

        void RefreshValues(List<HubElement> rows, string? doneStatus)
        {
            // Columns are snapshotted before the run so the work delegate fills a fixed set.
            var cols = Columns.ToList();
            var dead = new List<HubElement>();
            _runner.Run("Refresh values", app =>
            {
                var typeCache = new Dictionary<long, ElementType?>();
                foreach (var r in rows)
                {
                    var e = _doc.GetElement(r.Id);
                    // Rows whose element has been deleted or is no longer valid are collected and
                    // removed from the grid in the completion callback.
                    if (e == null || !e.IsValidObject) { dead.Add(r); continue; }
                    FillValues(r, e, TypeOf(e, typeCache), cols);
                }
            }, ex =>
            {
                foreach (var r in dead) { r.Edited -= OnRowEdited; Rows.Remove(r); }
                // NotifyValues lets bindings re-read the values FillValues changed in the work
                // delegate.
                foreach (var r in rows) r.NotifyValues();
                LoadedCount = Rows.Count;
                RebuildEditableColumns();
                ColumnsChanged?.Invoke(this, EventArgs.Empty);
                if (ex != null) Status = $"Refresh failed: {Friendly(ex)}";
                else if (doneStatus != null) Status = doneStatus;
                UpdateTargets();
            });
        }

        /// <summary>Parameter names found on what is currently shown (instance +
        /// type), and flagged read/write against the first element that has them.</summary>
        public List<HubColumn> ScanAvailableColumns()
        {
            var found = new Dictionary<string, HubColumn>();
            var typeCache = new Dictionary<long, ElementType?>();
            var seenTypes = new HashSet<long>();
            int sameType = 0;
            long lastType = long.MinValue;
            int scanned = 0;
            foreach (var r in Rows)
            {
                // Stops after 601 scanned rows; skipped rows do not count toward that limit.
                if (scanned > 600) break;
                var e = _doc.GetElement(r.Id);
                if (e == null) continue;
                long tkey = RevitCompat.IdValue(e.GetTypeId() ?? ElementId.InvalidElementId);
                // Rows come grouped by type; sample only a few consecutive rows
                // of the same type so other types are reached too.
                if (tkey == lastType) { if (++sameType > 3) continue; }
                else { lastType = tkey; sameType = 0; }
                scanned++;
                foreach (Parameter p in e.Parameters)
                    AddCol(found, p, false);
                // Type parameters are read once per type id value, however many of its rows were
                // scanned.
                if (seenTypes.Add(tkey))
                {
                    var et = TypeOf(e, typeCache);
                    if (et != null)
                        foreach (Parameter p in et.Parameters)
                            AddCol(found, p, true);
                }
            }
            // Instance columns come before type columns (false sorts first), then by group, then
            // by name.
            return found.Values.OrderBy(c => c.IsType).ThenBy(c => c.Group).ThenBy(c => c.Name).ToList();
        }

        static void AddCol(Dictionary<string, HubColumn> found, Parameter? p, bool isType)
        {
            if (p?.Definition == null) return;
            // The "type:" prefix in the key lets one name appear as both an instance and a type
            // column; the first parameter seen for a key decides its read-only flag and storage.
            string key = (isType ? "type:" : "") + p.Definition.Name;
            if (found.ContainsKey(key)) return;
            found[key] = new HubColumn
            {
                Name = p.Definition.Name,
                IsType = isType,
                Storage = p.StorageType,
                IsReadOnly = p.IsReadOnly,
                Group = RevitCompat.GroupName(p.Definition),
                DataType = RevitCompat.DataTypeName(p.Definition),
            };
        }

        /// <summary>Up to three names of the categories an action needs, for
        /// hints and messages.</summary>
        string CategoryLabel(HubAction a)
        {
            // With four categories only the first three names are joined with " / "; a category
            // that cannot be resolved shows its id text.
            if (a.Categories == null || a.Categories.Length == 0) return "elements";
            var names = a.Categories.Select(c =>
            {
                try { return Category.GetCategory(_doc, c)?.Name ?? c.ToString(); }
                catch { return c.ToString(); }
            }).Take(3);
            return string.Join(" / ", names);
        }

        // ------------------------------------------------------------------

        void OnRowEdited(HubElement row, string param, string text)
        {
            QueueEdit(row, param, text);
        }

        public void QueueEdit(HubElement row, string param, string text)
        {
            // Edits without a row or parameter name are dropped silently.
            if (row == null || string.IsNullOrEmpty(param)) return;
            var col = Columns.FirstOrDefault(c => c.Name == param);
            // Columns are matched by name; a read-only or type column rejects the edit and
            // NotifyValues puts the shown value back.
            if (col != null && (col.IsReadOnly || col.IsType))
            {
                Status = $"{param} is read-only";
                row.NotifyValues();
                return;
            }
            // Edits for names with no matching column are still queued; a null text is written as
            // empty.
            _pendingEdits.Add((row.IdValue, param, text ?? ""));
            if (_flushScheduled) return;
            _flushScheduled = true;
            _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(FlushEdits));
        }

        [RelayCommand]
        void ApplyValueToTargets()
        {
            var c = ApplyColumn;
            if (c == null) { Status = "Choose a column"; return; }
            var targets = TargetRows();
            if (targets.Count == 0) { Status = "No target rows"; return; }
            // One edit per target row for the chosen column: 12 targets queue 12 edits that the
            // next flush writes in one transaction.
            foreach (var r in targets) _pendingEdits.Add((r.IdValue, c.Name, ApplyValue ?? ""));
            if (!_flushScheduled)
            {
                _flushScheduled = true;
                _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(FlushEdits));
            }
        }

        void FlushEdits()
        {
            // Cleared first, so edits queued while this write runs schedule another flush.
            _flushScheduled = false;
            if (_pendingEdits.Count == 0) return;
            // All queued cell edits go into one transaction.
            var edits = _pendingEdits.ToList();
            _pendingEdits.Clear();
            // Maps loaded rows by id so touched rows can be refreshed; an edit for an id not in
            // the grid is still written but not refreshed.
            var byId = Rows.ToDictionary(r => r.IdValue, r => r);
            var touched = new List<HubElement>();
            var log = new List<HubChange>();
            int ok = 0, failed = 0;
            string? firstError = null;
            Status = $"Writing {edits.Count} value{(edits.Count == 1 ? "" : "s")}…";
            _runner.Run("Edit parameters", app =>
            {
                using var t = new Transaction(_doc, "Parapet Hub: edit " + (edits.Count == 1 ? edits[0].Param : edits.Count + " values"));
                t.Start();
                // Warnings raised by these writes are deleted so they do not interrupt the batch.
                SetWarningsSwallowed(t);
                foreach (var edit in edits)
                {
                    var e = _doc.GetElement(RevitCompat.ToElementId(edit.Id));
                    Parameter? p = e?.LookupParameter(edit.Param);
                    // An element or parameter that cannot be found counts as a failure; firstError
                    // keeps only the first message for the summary.
                    if (e == null || p == null) { failed++; firstError ??= "parameter not found"; continue; }
                    // The old text is read before writing so the report shows before → after.
                    string before = SelectionActions.ParamText(p);
                    if (DataActions.TrySetParameter(_doc, p, edit.Text, out string err))
                    {
                        ok++;
                        log.Add(new HubChange { What = "Edit", Element = $"{edit.Id} {SafeName(e)}", Detail = $"{edit.Param}: {Short(before)} → {Short(edit.Text)}" });
                    }
                    else { failed++; firstError ??= err; }
                    // Each row is added once however many of its parameters were edited.
                    if (byId.TryGetValue(edit.Id, out var row) && !touched.Contains(row)) touched.Add(row);
                }
                // A commit that does not end Committed is turned into an exception, so the
                // completion callback reports it as a failure.
                if (t.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit rejected the change");
            }, ex =>
            {
                foreach (var c in log) SessionLog.Insert(0, c);
                // Three successes and one missing parameter give "Set 3 values, 1 failed
                // (parameter not found)".
                string summary = ex == null
                    ? (failed == 0 ? $"Set {ok} value{(ok == 1 ? "" : "s")}" : $"Set {ok} value{(ok == 1 ? "" : "s")}, {failed} failed ({firstError})")
                    : "✗ " + Friendly(ex);
                LastAction = summary;
                // Touched rows are re-read from the model and the summary becomes the status once
                // that refresh completes.
                if (touched.Count > 0) RefreshValues(touched, summary);
                else Status = summary;
            });
        }

        static string Short(string s)
        {
            // Line breaks become spaces; a 50-character value becomes its first 37 characters plus
            // "…", and an empty value reads "(empty)".
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ");
            return s.Length > 40 ? s[..37] + "…" : s.Length == 0 ? "(empty)" : s;
        }

        // ------------------------------------------------------------------
        // Actions

        void RunAction(HubAction? a)
        {
            // Nothing starts while the runner is busy, so actions never overlap.
            if (a == null || IsBusy) return;
            var targets = a.NeedsTargets ? TargetRows() : new List<HubElement>();
            // Targets outside the action's categories are dropped here and reported afterwards as
            // ignored, e.g. 10 targets with 7 matching ignore 3.
            var elementTargets = a.NeedsTargets ? targets.Where(r => a.AppliesToCategory(r.CategoryId)).ToList() : targets;
            if (a.NeedsTargets && elementTargets.Count == 0)
            {
                a.ResultIsError = true;
                a.Result = "No matching targets (" + CategoryLabel(a) + ")";
                return;
            }
            // Inputs are checked in order and the first failing one sets the result; number inputs
            // must lie within Min and Max inclusive.
            foreach (var inp in a.Inputs)
            {
                if (inp is HubTextInput t && t.Required && string.IsNullOrWhiteSpace(t.Text))
                {
                    a.ResultIsError = true;
                    a.Result = $"{t.Label} is required";
                    return;
                }
                if (inp is HubChoiceInput ch && ch.Required && ch.Selected == null)
                {
                    a.ResultIsError = true;
                    a.Result = $"Choose {ch.Label.ToLowerInvariant()}";
                    return;
                }
                if (inp is HubNumberInput n && (n.Number < n.Min || n.Number > n.Max))
                {
                    a.ResultIsError = true;
                    a.Result = $"{n.Label} out of range";
                    return;
                }
            }

            if (a.Confirm != null)
            {
                // The confirmation adds the count of matching targets for target-needing actions;
                // any answer but Yes cancels.
                string msg = a.Confirm + (a.NeedsTargets ? $"\n\nTargets: {elementTargets.Count:N0} element{(elementTargets.Count == 1 ? "" : "s")}." : "");
                if (System.Windows.MessageBox.Show(msg, "Parapet Hub", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning)
                    != System.Windows.MessageBoxResult.Yes) return;
            }

            a.IsRunning = true;
            a.Result = null;
            a.ResultIsError = false;
            Status = a.Title + "…";
            string? result = null;
            var log = new List<HubChange>();
            // Counts, ids, visible columns, loaded ids and the action list are captured here, so
            // the work delegate reads these lists rather than the live collections.
            int skippedByCat = targets.Count - elementTargets.Count;
            var ids = elementTargets.Select(r => r.Id).ToList();
            List<string> visible = Columns.Select(c => c.Name).ToList();
            var loaded = Rows.Select(r => r.Id).ToList();
            var allActions = Actions.ToList();
            // The step is captured before the run but added to the history only when the run
            // succeeds.
            var step = HubRecipeStep.From(a);
            _runner.Run(a.Title, app =>
            {
                var ctx = new HubRunContext
                {
                    App = app,
                    UiDoc = app.ActiveUIDocument,
                    Doc = _doc,
                    Action = a,
                    Targets = ids.Select(id => _doc.GetElement(id)).Where(e => e != null && e.IsValidObject).ToList()!,
                    SkippedByCategory = skippedByCat,
                    VisibleParameters = visible,
                    Log = (el, detail) => log.Add(new HubChange { What = a.Title, Element = el, Detail = detail }),
                    LoadedIds = loaded,
                    AllActions = allActions,
                    History = _history,
                    CheckRows = checkIds =>
                    {
                        var set = new HashSet<long>(checkIds.Select(RevitCompat.IdValue));
                        _ui.Invoke(() => { foreach (var r in Rows) r.IsChecked = set.Contains(r.IdValue); });
                    },
                };
                // Read-only actions run without a transaction and skip the post-change refresh.
                if (a.ReadOnly)
                {
                    result = a.Run(ctx);
                    return;
                }
                using var t = new Transaction(_doc, "Parapet Hub: " + a.Title);
                t.Start();
                SetWarningsSwallowed(t);
                try
                {
                    result = a.Run(ctx);
                }
                catch
                {
                    // Any exception rolls the transaction back before being rethrown, so the
                    // completion callback sees the failure and nothing is kept.
                    t.RollBack();
                    throw;
                }
                if (t.Commit() != TransactionStatus.Committed)
                    throw new InvalidOperationException("Revit rejected the change (see warnings)");
            }, ex =>
            {
                a.IsRunning = false;
                // At most 2000 entries are added, each inserted at the top, so the batch appears
                // newest first.
                foreach (var c in log.Take(2000)) SessionLog.Insert(0, c);
                if (ex == null)
                {
                    a.Result = $"✓ {result}" + (skippedByCat > 0 ? $" · {skippedByCat} target{(skippedByCat == 1 ? "" : "s")} ignored (other category)" : "");
                    a.ResultIsError = false;
                    LastAction = result!;
                    Status = a.Result;
                    _history.Add(step);
                    // Saving or managing recipes changes the recipe list, so the recipe actions
                    // are rebuilt.
                    if (a.Key == RecipeActions.SaveKey || a.Key == RecipeActions.ManageKey) RefreshRecipes();
                    if (!a.ReadOnly) AfterMutation();
                }
                else
                {
                    a.Result = "✗ " + Friendly(ex);
                    a.ResultIsError = true;
                    Status = a.Result;
                    LastAction = "✗ " + a.Title;
                }
            });
        }

        /// <summary>Swaps the recipe actions for the store's current recipes.</summary>
        void RefreshRecipes()
        {
            // Actions whose key starts with "recipe." are replaced by the refreshed ones, except
            // the Save and Manage actions, which stay.
            var fresh = RecipeActions.Refresh(_catalog, Actions);
            foreach (var old in Actions.Where(x => x.Key.StartsWith("recipe.") && x.Key != RecipeActions.SaveKey && x.Key != RecipeActions.ManageKey).ToList())
                Actions.Remove(old);
            foreach (var act in fresh)
            {
                // New actions get their RunCommand here, as the constructor does for catalogue
                // actions; UpdateTargets then sets their applicability.
                act.RunCommand = new RelayCommand(() => RunAction(act));
                Actions.Add(act);
            }
            UpdateTargets();
        }

        /// <summary>Re-read the rows and the per-category counts after a change.</summary>
        void AfterMutation()
        {
            // Uses the current picks or Revit pick; with neither there is nothing to refresh.
            var picks = Picks();
            var sel = _revitSelectionPick;
            if (picks.Count == 0 && sel == null) return;
            List<HubElement>? rows = null;
            _runner.Run("Refresh", app =>
            {
                rows = CollectRows(picks, sel);
                foreach (var p in picks)
                {
                    // Category counts are refreshed only for picked categories; a failure to count
                    // one leaves its old count.
                    try { p.Cat.Count = new FilteredElementCollector(_doc).OfCategoryId(p.Cat.CategoryId).WhereElementIsNotElementType().GetElementCount(); }
                    catch { }
                }
            }, ex => { if (ex == null) ReplaceRows(rows!); });
        }

        /// <summary>Changes are deliberate actions; their own warnings are not
        /// errors to stop design work over.</summary>
        static void SetWarningsSwallowed(Transaction t)
        {
            // If the failure options cannot be set, the transaction runs with Revit's default
            // failure handling.
            try
            {
                var o = t.GetFailureHandlingOptions();
                o.SetFailuresPreprocessor(new WarningSwallower());
                // Failures are cleared after a rollback.
                o.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(o);
            }
            catch { }
        }

        /// <summary>
        /// Deletes every warning-severity failure and returns Continue; errors are left for Revit's
        /// own failure processing.
        /// </summary>
        sealed class WarningSwallower : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                foreach (var f in fa.GetFailureMessages())
                    if (f.GetSeverity() == FailureSeverity.Warning)
                        fa.DeleteWarning(f);
                return FailureProcessingResult.Continue;
            }
        }

        [RelayCommand]
        void CopyLog()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Time\tAction\tElement\tDetail");
            // SessionLog is newest first, so reversing it writes the report oldest first under a
            // tab-separated header.
            foreach (var c in SessionLog.Reverse())
                sb.Append(c.TimeText).Append('\t').Append(c.What).Append('\t').Append(c.Element).Append('\t').Append(c.Detail).AppendLine();
            try
            {
                // A clipboard failure is ignored and the status stays as it was.
                System.Windows.Clipboard.SetText(sb.ToString());
                Status = $"Copied {SessionLog.Count} report line{(SessionLog.Count == 1 ? "" : "s")}";
            }
            catch { }
        }

        [RelayCommand]
        void ClearLog()
        {
            SessionLog.Clear();
            Status = "Report cleared";
        }

        /// <summary>Revit exceptions are long and their first line is the sentence a
        /// person wants to read.</summary>
        static string Friendly(Exception ex)
        {
            // Only the text before the first newline is kept; a message starting with a newline,
            // or with none, is returned whole. "Cannot join.\nDetails…" gives "Cannot join.".
            string s = ex.Message ?? ex.GetType().Name;
            int nl = s.IndexOf('\n');
            if (nl > 0) s = s[..nl];
            return s;
        }
    }
}
