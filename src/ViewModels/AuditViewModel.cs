/*
 * Audits imported and linked CAD, Revit and IFC links, point clouds and images in a Revit model,
 * and runs bulk actions on them. A scan executed through the task runner walks every instance,
 * merges instances that share a type element into one CadFile, flags far and duplicate placements,
 * and rebuilds counts, insights and the filtered lists. Actions are built once in the constructor
 * and shared by the flat list, the dock subset and the ribbon groups. Each action runs as either a
 * plain API call (RunApi) or one transaction (RunTx) on the checked files, or on the selected file
 * when none is checked, and then rescans. Enabled states are recomputed whenever selection,
 * checks, scanning or busy state change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace RevitElementHub.ViewModels
{
    /// <summary>Parapet Audit — tool for managing imported CAD, Revit links, point clouds and images.
    /// Inventory comes from Revit; every transform runs through the hub's RevitTaskRunner (single-threaded Revit API).</summary>
    public partial class AuditViewModel : ObservableObject
    {
        /// <summary>
        /// Kept so action lambdas and the scan can reach the active UI document; most work goes
        /// through _doc directly.
        /// </summary>
        private readonly Autodesk.Revit.UI.UIDocument _uidoc;
        /// <summary>
        /// The document every collector, transaction and element lookup in this class uses; it is
        /// fixed at construction.
        /// </summary>
        private readonly Autodesk.Revit.DB.Document _doc;
        /// <summary>
        /// Every Revit call is queued through this runner: Run(name, work, completion), where
        /// completion receives the exception, or null on success.
        /// </summary>
        private readonly RevitElementHub.Services.RevitTaskRunner _runner;
        /// <summary>
        /// Instances farther than this from the internal origin are flagged; MakeInst converts it
        /// to feet, 20 × 5280 = 105,600 ft, because DistanceTo returns Revit internal units.
        /// </summary>
        private const double FarLimitMiles = 20.0;

        /// <summary>
        /// The master inventory, cleared and refilled by every LoadInventory; CadFile objects are
        /// new on each scan, so state is carried over by type id value.
        /// </summary>
        public ObservableCollection<CadFile> Files { get; } = new ObservableCollection<CadFile>();
        /// <summary>
        /// Subset of Files after the kind and text filters; rebuilt from scratch by
        /// ApplyFileFilter.
        /// </summary>
        public ObservableCollection<CadFile> FilteredFiles { get; } = new ObservableCollection<CadFile>();
        /// <summary>
        /// Default view over FilteredActions grouped by each action's Group; the grouping survives
        /// the Clear/Add cycles in ApplyActionFilter.
        /// </summary>
        public ICollectionView ActionsView { get; private set; }
        /// <summary>
        /// Filled once by BuildActions; insights find their action here by Key.
        /// </summary>
        public ObservableCollection<AuditAction> Actions { get; } = new ObservableCollection<AuditAction>();
        /// <summary>
        /// Subset of Actions whose title or description matches ActionSearch.
        /// </summary>
        public ObservableCollection<AuditAction> FilteredActions { get; } = new ObservableCollection<AuditAction>();
        /// <summary>
        /// Actions with Dock set, collected once in the constructor.
        /// </summary>
        public ObservableCollection<AuditAction> DockActions { get; } = new ObservableCollection<AuditAction>();
        /// <summary>
        /// One group per distinct Group value, holding the same AuditAction objects as Actions, so
        /// enabled state and results show in every list.
        /// </summary>
        public ObservableCollection<RevitElementHub.Views.Shell.RibbonGroup> RibbonGroups { get; } = new ObservableCollection<RevitElementHub.Views.Shell.RibbonGroup>();
        public ObservableCollection<AuditInsight> Insights { get; } = new ObservableCollection<AuditInsight>();
        /// <summary>
        /// Computed from the collection, so BuildInsights raises its change notification by hand
        /// after refilling Insights.
        /// </summary>
        public bool HasInsights => Insights.Count > 0;

        /// <summary>
        /// The action whose inputs are being edited in the form; it is cleared when the form
        /// closes.
        /// </summary>
        [ObservableProperty] private AuditAction _formAction;
        [ObservableProperty] private bool _isFormOpen;
        [ObservableProperty] private bool _isMenuOpen;
        /// <summary>
        /// A file name or "N files", set by UpdateActionStates.
        /// </summary>
        [ObservableProperty] private string _targetLabel = "";
        [ObservableProperty] private bool _hasTargets;
        [ObservableProperty] private string _status = "Ready";
        public bool HasFiles => Files.Count > 0;
        public bool HasSelection => SelectedFile != null;
        [ObservableProperty] private CadFile _selectedFile;
        /// <summary>
        /// Starts true so every action is disabled until the first scan completes.
        /// </summary>
        [ObservableProperty] private bool _isScanning = true;
        [ObservableProperty] private string _fileSearch;
        /// <summary>
        /// Either "all" or a value compared against CadFile.Family in ApplyFileFilter.
        /// </summary>
        [ObservableProperty] private string _kindFilter = "all";
        [ObservableProperty] private string _actionSearch;
        [ObservableProperty] private bool _isBusy;
        [ObservableProperty] private int _cadCount;
        [ObservableProperty] private int _revitCount;
        [ObservableProperty] private int _cloudCount;
        [ObservableProperty] private int _imageCount;
        /// <summary>
        /// Kept current by the PropertyChanged handler that LoadInventory attaches to each file.
        /// </summary>
        [ObservableProperty] private int _checkedCount;
        [ObservableProperty] private int _totalFiles;
        [ObservableProperty] private int _importedFiles;
        [ObservableProperty] private int _linkedFiles;
        [ObservableProperty] private int _totalInstances;
        [ObservableProperty] private int _issueCount;
        /// <summary>
        /// Stays empty when the model has no saved path or the file cannot be read.
        /// </summary>
        [ObservableProperty] private string _modelSizeText = "";

        /// <summary>
        /// Order matters: actions must exist before the dock list, ribbon groups and filter are
        /// built, and UpdateActionStates then disables everything because IsScanning starts true.
        /// The constructor does not scan; StartScan must be called separately.
        /// </summary>
        public AuditViewModel(Autodesk.Revit.UI.UIDocument uidoc, RevitElementHub.Services.RevitTaskRunner runner)
        {
            _uidoc = uidoc; _doc = uidoc.Document; _runner = runner;
            // BusyChanged is marshalled to the UI thread. Inside Revit there is no WPF application,
            // so the current dispatcher is used.
            _runner.BusyChanged += (s, e) => (Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher).Invoke(() => IsBusy = _runner.IsBusy);
            // grouped action list
            ActionsView = CollectionViewSource.GetDefaultView(FilteredActions);
            // Group headers come from the AuditAction.Group property, the same key used for the
            // ribbon groups below.
            ActionsView.GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            BuildActions();
            // docked actions also go into the compact dock list
            foreach (var a in Actions) if (a.Dock) DockActions.Add(a);
            // one ribbon group per action group
            foreach (var g in Actions.GroupBy(a => a.Group))
            {
                // LINQ GroupBy keeps first-appearance order, so ribbon groups follow the order the
                // actions are added in BuildActions.
                var rg = new RevitElementHub.Views.Shell.RibbonGroup { Name = g.Key };
                foreach (var a in g) rg.Tools.Add(a);
                RibbonGroups.Add(rg);
            }
            // Fills FilteredActions with all actions, since ActionSearch is still empty.
            ApplyActionFilter();
            UpdateActionStates();
            Status = "Scanning model…";
        }

        partial void OnIsFormOpenChanged(bool value)
        {
            // Dropping FormAction on close means RunForm cannot later run a stale action.
            if (!value) FormAction = null;
        }

        partial void OnSelectedFileChanged(CadFile value)
        {
            // Mirrors the selection onto each file's flag by reference; after a rescan only the
            // newly built object that was reselected matches.
            foreach (var f in Files) f.IsSelected = ReferenceEquals(f, value);
            // HasSelection is computed, so its notification is raised here by hand.
            OnPropertyChanged(nameof(HasSelection));
            // Targets fall back to SelectedFile when nothing is checked, so a selection change can
            // enable or disable actions.
            UpdateActionStates();
        }

        partial void OnFileSearchChanged(string value) => ApplyFileFilter();

        partial void OnActionSearchChanged(string value) => ApplyActionFilter();

        /// <summary>
        /// The busy state feeds into every action's IsEnabled.
        /// </summary>
        partial void OnIsBusyChanged(bool value) => UpdateActionStates();

        /// <summary>
        /// Ending a scan re-enables actions, which were all blocked with the "Scanning…" hint.
        /// </summary>
        partial void OnIsScanningChanged(bool value)
        {
            UpdateActionStates();
            OnPropertyChanged(nameof(HasSelection));
        }

        partial void OnKindFilterChanged(string value) => ApplyFileFilter();

        /// <summary>
        /// The stopwatch starts before the job is queued, so the reported time includes any wait in
        /// the runner.
        /// </summary>
        public void StartScan()
        {
            IsScanning = true; Status = "Scanning model…";
            var sw = Stopwatch.StartNew();
            // LoadInventory does all the Revit reads inside the runner job; the completion
            // callback only updates flags and status text.
            _runner.Run("Scan model", app => LoadInventory(), ex =>
            {
                // Clearing IsScanning here, after the inventory is loaded, triggers
                // UpdateActionStates through OnIsScanningChanged.
                IsScanning = false;
                ApplyFileFilter();
                // Example: TotalFiles 1 and TotalInstances 1200 give "Found 1 file with 1,200
                // instances in 0.4 s"; with no files the "nice and clean" message is used instead.
                Status = ex != null
                    ? "Scan failed: " + Friendly(ex)
                    : (!HasFiles ? "No imported or linked files in this model - nice and clean."
                                 : $"Found {TotalFiles} file{(TotalFiles == 1 ? "" : "s")} with {TotalInstances:N0} instance{(TotalInstances == 1 ? "" : "s")} in {sw.Elapsed.TotalSeconds:0.0} s");
            });
        }

        /// <summary>
        /// Rebuilds the whole inventory. It is called from StartScan and again at the end of each
        /// model-changing action, always inside a runner job. Checked state, cached view scans and
        /// the selection are keyed by type id value, because every CadFile is recreated.
        /// </summary>
        private void LoadInventory()
        {
            // preserve user toggles across rescans
            var selected = new HashSet<long>(Files.Where(f => f.IsChecked).Select(f => RevitCompat.IdValue(f.TypeId)));
            // Only files whose views were already scanned are cached, together with their
            // ScanState text.
            var prev = Files.Where(f => f.Views.Count > 0).ToDictionary(f => RevitCompat.IdValue(f.TypeId), f => (f.Views.ToList(), f.ScanState));
            // -1 stands for no selection; if no file matches it, the first file is selected
            // instead.
            long selId = SelectedFile != null ? RevitCompat.IdValue(SelectedFile.TypeId) : -1;

            Files.Clear();
            var byType = new Dictionary<long, CadFile>();
            // The workset table is read only for workshared models; otherwise MakeInst leaves
            // Workset unset.
            var wt = _doc.IsWorkshared ? _doc.GetWorksetTable() : null;

            // One CadFile per type element: the first instance of a type builds the entry through
            // make, and later instances of the same type reuse it.
            CadFile Get(Autodesk.Revit.DB.ElementId typeId, Func<CadFile> make)
            {
                long k = RevitCompat.IdValue(typeId);
                if (!byType.TryGetValue(k, out var f)) { f = make(); f.TypeId = typeId; byType[k] = f; }
                return f;
            }

            // Fills Path and LinkStatus only when the type has an external file reference; on null
            // or any exception both fields keep their previous value.
            void ResolvePath(CadFile f)
            {
                try
                {
                    var r = Autodesk.Revit.DB.ExternalFileUtils.GetExternalFileReference(_doc, f.TypeId);
                    if (r == null) return;
                    f.Path = Autodesk.Revit.DB.ModelPathUtils.ConvertModelPathToUserVisiblePath(r.GetAbsolutePath());
                    var st = r.GetLinkedFileStatus();
                    // Both unload states map to "Unloaded", which BuildInsights and IssueCount
                    // test for; other states show their enum name.
                    f.LinkStatus = st == Autodesk.Revit.DB.LinkedFileStatus.NotFound ? "Not found"
                                 : st == Autodesk.Revit.DB.LinkedFileStatus.Unloaded || st == Autodesk.Revit.DB.LinkedFileStatus.LocallyUnloaded ? "Unloaded"
                                 : st == Autodesk.Revit.DB.LinkedFileStatus.Loaded ? "Loaded" : st.ToString();
                }
                catch { }
            }

            // Builds the per-instance record used for the far, duplicate, pin and draw-order
            // checks.
            CadInstance MakeInst(Autodesk.Revit.DB.Element e, Autodesk.Revit.DB.XYZ origin)
            {
                // DrawOrder starts as a dash, and only imported CAD instances overwrite it.
                var inst = new CadInstance { Id = e.Id, Pinned = e.Pinned, Origin = origin, DrawOrder = "—" };
                inst.IsViewSpecific = e.ViewSpecific;
                // View-specific elements show the name of their owner view, or "view" when it
                // cannot be resolved; all others show "Model".
                inst.HostView = e.ViewSpecific ? ((_doc.GetElement(e.OwnerViewId) as Autodesk.Revit.DB.View)?.Name ?? "view") : "Model";
                // A null origin, as passed for images, gives distance 0, so such instances are
                // never flagged as far.
                inst.DistanceFt = origin?.DistanceTo(Autodesk.Revit.DB.XYZ.Zero) ?? 0.0;
                inst.IsFar = inst.DistanceFt > FarLimitMiles * 5280.0;
                // Workset lookup errors are swallowed, leaving Workset empty for that instance.
                try { if (wt != null) inst.Workset = wt.GetWorkset(e.WorksetId)?.Name; } catch { }
                return inst;
            }

            // ---- Imported CAD (DWG / DXF / DGN) ----
            foreach (var e in new Autodesk.Revit.DB.FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.ImportInstance)).WhereElementIsNotElementType())
            {
                // A failure on one element skips only that element, so one bad instance cannot
                // abort the whole scan.
                try
                {
                    var imp = (Autodesk.Revit.DB.ImportInstance)e;
                    var ct = e.GetTypeId();
                    var typeEl = _doc.GetElement(ct);
                    var f = Get(ct, () =>
                    {
                        // The name falls back from the type name to the instance name, then to
                        // "CAD"; the link flag decides between the cad-link and cad-import kinds.
                        var nf = new CadFile { TypeId = ct, IsLinked = imp.IsLinked, Name = typeEl?.Name ?? (e.Name ?? "CAD"), KindKey = imp.IsLinked ? "cad-link" : "cad-import" };
                        if (imp.IsLinked) ResolvePath(nf);
                        // Uses the path's extension when one is known, else the name's: "site.dwg"
                        // gives "DWG", and a name with no extension gives "CAD".
                        nf.Format = KindOf(nf.Path ?? nf.Name, "CAD");
                        // The layer count is taken as the number of subcategories of the
                        // instance's category.
                        try { nf.LayerCount = e.Category?.SubCategories?.Size ?? 0; } catch { }
                        return nf;
                    });
                    // If the transform cannot be read, the origin stays null and the instance is
                    // left out of duplicate detection.
                    Autodesk.Revit.DB.XYZ origin = null; try { origin = imp.GetTransform().Origin; } catch { }
                    var inst = MakeInst(e, origin);
                    // The IMPORT_BACKGROUND value 1 means Background and any other value means
                    // Foreground; without the parameter the dash stays.
                    try { var p = e.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.IMPORT_BACKGROUND); if (p != null) inst.DrawOrder = p.AsInteger() == 1 ? "Background" : "Foreground"; } catch { }
                    f.Instances.Add(inst);
                }
                catch { }
            }
            // ---- Revit links (RVT / IFC) ----
            foreach (Autodesk.Revit.DB.RevitLinkInstance lnk in new Autodesk.Revit.DB.FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance)))
            {
                try
                {
                    // Instances whose type is not a RevitLinkType are skipped.
                    var ct = lnk.GetTypeId(); var lt = _doc.GetElement(ct) as Autodesk.Revit.DB.RevitLinkType; if (lt == null) continue;
                    bool nested = false; try { nested = lt.IsNestedLink; } catch { }
                    // Instances of nested link types are skipped, so each listed link is one the
                    // host model places itself.
                    if (nested) continue;
                    var f = Get(ct, () =>
                    {
                        var nf = new CadFile { TypeId = ct, IsLinked = true, Name = lt.Name, KindKey = "rvt" }; ResolvePath(nf);
                        string fmt = KindOf(nf.Path ?? nf.Name, "RVT");
                        // Treated as IFC if the extension is IFC, the name ends in .ifc, or ".ifc"
                        // appears anywhere in the path; "site.ifc.rvt" gives "RVT" from KindOf but
                        // becomes IFC through the path test.
                        if (fmt == "IFC" || (nf.Name ?? "").EndsWith(".ifc", StringComparison.OrdinalIgnoreCase) || (nf.Path ?? "").IndexOf(".ifc", StringComparison.OrdinalIgnoreCase) >= 0) { nf.KindKey = "ifc"; fmt = "IFC"; }
                        nf.Format = fmt; return nf;
                    });
                    // The total transform is used for the origin of each link instance.
                    Autodesk.Revit.DB.XYZ origin = null; try { origin = lnk.GetTotalTransform().Origin; } catch { }
                    f.Instances.Add(MakeInst(lnk, origin));
                }
                catch { }
            }
            // ---- Point clouds (RCS / RCP) ----
            foreach (var e in new Autodesk.Revit.DB.FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.PointCloudInstance)))
            {
                try
                {
                    var pc = (Autodesk.Revit.DB.PointCloudInstance)e; var ct = e.GetTypeId();
                    // When ResolvePath leaves no status, a point cloud is recorded as "Loaded".
                    var f = Get(ct, () => { var nf = new CadFile { TypeId = ct, IsLinked = true, Name = _doc.GetElement(ct)?.Name ?? e.Name, KindKey = "cloud" }; ResolvePath(nf); nf.Format = KindOf(nf.Path ?? nf.Name, "RCP"); if (string.IsNullOrEmpty(nf.LinkStatus)) nf.LinkStatus = "Loaded"; return nf; });
                    Autodesk.Revit.DB.XYZ origin = null; try { origin = pc.GetTransform().Origin; } catch { }
                    f.Instances.Add(MakeInst(pc, origin));
                }
                catch { }
            }
            // ---- Images ----
            foreach (var e in new Autodesk.Revit.DB.FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.ImageInstance)))
            {
                try
                {
                    var im = (Autodesk.Revit.DB.ImageInstance)e; var ct = e.GetTypeId(); var it = _doc.GetElement(ct) as Autodesk.Revit.DB.ImageType;
                    var f = Get(ct, () =>
                    {
                        // Reading the image path may throw; it then stays null and the format
                        // falls back to the type name or "IMG".
                        string p = null; try { p = it?.Path; } catch { }
                        bool linked = RevitCompat.ImageIsLinked(it);
                        string fmt = KindOf(p ?? it?.Name, "IMG");
                        // PDF-backed images get their own "pdf" kind; all other formats share
                        // "image".
                        var nf = new CadFile { TypeId = ct, IsLinked = linked, Name = it?.Name ?? im.Name, KindKey = fmt == "PDF" ? "pdf" : "image", Path = p, Format = fmt };
                        // The status fallback for a linked image is "Not found" only when a
                        // non-empty path does not exist on disk; an empty path counts as "Loaded".
                        if (linked) { ResolvePath(nf); if (string.IsNullOrEmpty(nf.LinkStatus)) nf.LinkStatus = (!string.IsNullOrEmpty(p) && !File.Exists(p)) ? "Not found" : "Loaded"; }
                        return nf;
                    });
                    // Images get no origin, so they are never far and never duplicates.
                    f.Instances.Add(MakeInst(e, null));
                }
                catch { }
            }

            // ---- duplicate detection: same file, same position (de-dupe a double-placed copy) ----
            foreach (var f in byType.Values)
                foreach (var g in f.Instances.Where(i => i.Origin != null).GroupBy(i => i.HostView + "|" + PositionKey(i.Origin, 0.01)))
                    foreach (var dup in g.Skip(1)) dup.IsDuplicate = true;

            // ---- finalise ----
            foreach (var f in byType.Values.OrderBy(f => f.Family == "cad" ? 0 : f.Family == "rvt" ? 1 : f.Family == "cloud" ? 2 : 3).ThenBy(f => f.IsLinked).ThenBy(f => f.Name))
            {
                // Files are added ordered by Family ("cad", "rvt", "cloud", then the rest), then
                // imported before linked (false sorts first), then by name. Earlier checks are
                // restored by type id.
                f.IsChecked = selected.Contains(RevitCompat.IdValue(f.TypeId));
                // Restores the cached view list so a rescan does not throw away a previous Scan
                // views result.
                if (prev.TryGetValue(RevitCompat.IdValue(f.TypeId), out var cached)) { foreach (var v in cached.Item1) f.Views.Add(v); f.ScanState = cached.Item2; }
                // The handler is attached to each newly built file, so every check toggle,
                // including those made by CheckAll or FixInsight, recounts checks and re-evaluates
                // actions.
                f.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(CadFile.IsChecked)) { CheckedCount = Files.Count(x => x.IsChecked); UpdateActionStates(); } };
                f.NotifyCounts();
                Files.Add(f);
            }
            TotalFiles = Files.Count;
            ImportedFiles = Files.Count(f => !f.IsLinked);
            LinkedFiles = Files.Count(f => f.IsLinked);
            // These four counts are read from the CadFile IsCad, IsRevit, IsCloud and IsImage
            // flags.
            CadCount = Files.Count(f => f.IsCad); RevitCount = Files.Count(f => f.IsRevit); CloudCount = Files.Count(f => f.IsCloud); ImageCount = Files.Count(f => f.IsImage);
            TotalInstances = Files.Sum(f => f.InstanceCount);
            // Each file adds its far and duplicate instances plus one for a missing or unloaded
            // link. Example: 2 far, 1 duplicate and "Not found" add 4.
            IssueCount = Files.Sum(f => f.FarCount + f.DuplicateCount + (f.LinkStatus == "Not found" || f.LinkStatus == "Unloaded" ? 1 : 0));
            // Bytes are divided by 1,048,576 and shown with no decimals: 157,286,400 bytes gives
            // "150 MB model".
            try { var mp = _doc.PathName; if (!string.IsNullOrEmpty(mp) && File.Exists(mp)) ModelSizeText = (new FileInfo(mp).Length / 1048576.0).ToString("N0") + " MB model"; } catch { }
            CheckedCount = Files.Count(x => x.IsChecked);
            // Assigning SelectedFile runs OnSelectedFileChanged, which syncs IsSelected on the new
            // objects.
            SelectedFile = Files.FirstOrDefault(f => RevitCompat.IdValue(f.TypeId) == selId) ?? Files.FirstOrDefault();
            OnPropertyChanged(nameof(HasFiles));
            ApplyFileFilter();
            BuildInsights();
            UpdateActionStates();
        }

        /// <summary>
        /// Rebuilds insights from the current Files in a fixed order; AddInsight drops any category
        /// with no files, so only the problems found are shown.
        /// </summary>
        private void BuildInsights()
        {
            Insights.Clear();
            // Link that can't be found on disk: reload from the new location or delete.
            var missing = Files.Where(f => f.LinkStatus == "Not found").ToList();
            // The action key must match an AuditAction.Key, here the reload action, or the
            // insight's button does nothing.
            AddInsight("error", "Linked file missing", $"{FileLabel(missing)} cannot be found on disk. Reload from the new path or delete the link.", "Reload", "reload", missing);
            // Unloaded links: just placeholders in the model.
            var unloaded = Files.Where(f => f.LinkStatus == "Unloaded").ToList();
            AddInsight("warning", "Unloaded link", $"{FileLabel(unloaded)}{(unloaded.Count == 1 ? " is" : " are")} unloaded - placeholders only.", "Reload", "reload", unloaded);
            // Far from origin (> 20 miles): Revit precision and export problems.
            var far = Files.Where(f => f.FarCount > 0).ToList();
            // The title counts instances, while the attached files are the ones that have at least
            // one far instance.
            AddInsight("warning", $"{far.Sum(f => f.FarCount)} far from origin", "Instances more than 20 miles from the internal origin cause precision and export problems.", "Move to origin", "align", far);
            // Same file placed twice at the same spot.
            var dupes = Files.Where(f => f.DuplicateCount > 0).ToList();
            AddInsight("warning", $"{dupes.Sum(f => f.DuplicateCount)} duplicate{(dupes.Sum(f => f.DuplicateCount) == 1 ? "" : "s")}", $"Same file placed twice at the same position in {FileLabel(dupes)}.", "Delete duplicates", "dedupe", dupes);
            // Unpinned — easy to nudge by accident.
            var unpinned = Files.Where(f => !f.IsImage && f.PinnedCount < f.InstanceCount).ToList();
            AddInsight("info", "Unpinned files", $"{FileLabel(unpinned)} can be nudged by accident.", "Pin", "pin", unpinned);
            // CAD drawn in front: hides model geometry while editing.
            var fore = Files.Where(f => f.KindKey == "cad-import" && f.Instances.Any(i => i.DrawOrder == "Foreground")).ToList();
            AddInsight("info", "CAD drawn in front", $"{FileLabel(fore)} draw over model elements.", "Send to background", "back", fore);
            OnPropertyChanged(nameof(HasInsights));
        }

        /// <summary>
        /// The button's command captures the insight itself, so FixInsight receives its own file
        /// list and action key.
        /// </summary>
        private void AddInsight(string sev, string title, string detail, string fix, string key, List<CadFile> files)
        {
            if (files.Count == 0) return;
            var insight = new AuditInsight { Severity = sev, Title = title, Detail = detail, FixLabel = fix, ActionKey = key, Files = files };
            insight.FixCommand = new RelayCommand(() => FixInsight(insight));
            Insights.Add(insight);
        }

        /// <summary>
        /// Example: one file gives its name and three files give "3 files".
        /// </summary>
        internal static string FileLabel(List<CadFile> f) => f.Count == 1 ? f[0].Name : $"{f.Count} files";

        /// <summary>
        /// Checks exactly the insight's files, so each file's handler updates CheckedCount and
        /// action states before the action is looked up and its IsEnabled is tested.
        /// </summary>
        private void FixInsight(AuditInsight i)
        {
            // Select exactly the files this insight is about, then run its fix action.
            foreach (var f in Files) f.IsChecked = i.Files.Contains(f);
            // The first affected file becomes the selection; with no files the current selection
            // is kept.
            SelectedFile = i.Files.FirstOrDefault() ?? SelectedFile;
            var act = Actions.FirstOrDefault(x => x.Key == i.ActionKey);
            // Invoking goes through the normal gate, so a disabled action is ignored, and an
            // action with inputs opens the form instead of running.
            if (act != null) InvokeAction(act);
        }

        /// <summary>
        /// Three outcomes: ignored when null or disabled, opens the form when the action has
        /// inputs, otherwise runs at once.
        /// </summary>
        [RelayCommand]
        private void InvokeAction(AuditAction a)
        {
            if (a == null || !a.IsEnabled) return;
            // pre-fill the rename prompt with the current name
            if (a.Key == "rename") a.Text = Targets().FirstOrDefault()?.Name;
            if (a.HasInputs) { FormAction = a; IsFormOpen = true; return; }
            a.Invoke?.Invoke(a);
        }

        /// <summary>
        /// Reads FormAction before closing, because setting IsFormOpen to false clears it through
        /// OnIsFormOpenChanged.
        /// </summary>
        [RelayCommand]
        private void RunForm()
        {
            var a = FormAction;
            IsFormOpen = false;
            // The action's enabled state is checked again, since a scan or job may have started
            // while the form was open.
            if (a != null && a.IsEnabled) a.Invoke?.Invoke(a);
        }

        /// <summary>
        /// Buckets a point by dividing each coordinate by the tolerance and rounding. With 0.01 ft,
        /// (12.344, 5.0, 0) gives "1234_500_0". Instances in the same host view and bucket are
        /// treated as duplicates, and the first in each group is kept. A null origin gets a fresh
        /// Guid, so it never groups with anything.
        /// </summary>
        private static string PositionKey(Autodesk.Revit.DB.XYZ o, double tol) => o != null
            ? $"{Math.Round(o.X / tol)}_{Math.Round(o.Y / tol)}_{Math.Round(o.Z / tol)}"
            : Guid.NewGuid().ToString();

        // ----------------------------- filtering -----------------------------
        private void ApplyFileFilter()
        {
            // Rebuilt from Files on every change of kind filter or search text, and after each
            // scan.
            FilteredFiles.Clear();
            // An empty or whitespace query lets every file of the chosen kind through.
            string q = (FileSearch ?? "").Trim();
            foreach (var f in Files)
            {
                if (KindFilter != "all" && f.Family != KindFilter) continue;
                // A file matches when the query appears, case-insensitively, in its name, path,
                // format or kind text.
                if (q.Length > 0 && f.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                    && (f.Path ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                    && f.Format.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0
                    && f.Kind.IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                FilteredFiles.Add(f);
            }
        }

        private void ApplyActionFilter()
        {
            // Rebuilding the source list keeps ActionsView grouping by Group intact.
            FilteredActions.Clear();
            string q = (ActionSearch ?? "").Trim();
            foreach (var a in Actions) if (q.Length == 0 || a.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || a.Description.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) FilteredActions.Add(a);
        }

        /// <summary>
        /// Checked files take priority; with none checked, the selected file is the only target,
        /// and with neither the list is empty.
        /// </summary>
        private List<CadFile> Targets()
        {
            var list = Files.Where(f => f.IsChecked).ToList();
            if (list.Count == 0 && SelectedFile != null) list.Add(SelectedFile);
            return list;
        }

        /// <summary>
        /// Each action is tested against a fixed order of rules, and the first one that fails sets
        /// the hint.
        /// </summary>
        private void UpdateActionStates()
        {
            var targets = Targets();
            HasTargets = targets.Count > 0;
            int cnt = Files.Count(f => f.IsChecked);
            // With files checked, one gives its name and several give "N files"; with nothing
            // checked, the label falls back to the selected file's name.
            TargetLabel = HasTargets ? (cnt == 1 ? targets[0].Name : (cnt == 0 ? targets[0].Name : $"{cnt} files")) : "";
            foreach (var a in Actions)
            {
                bool ok = true; string hint = null;
                // The order is scanning, then needs selection, then Applies, then single target.
                // Applies needs only one matching target; TargetIds(a) later keeps just the
                // matching ones.
                if (IsScanning) { ok = false; hint = "Scanning…"; }
                else if (a.NeedsSelection && !HasTargets) { ok = false; hint = "Select a file first"; }
                else if (a.Applies != null && !targets.Any(a.Applies)) { ok = false; hint = a.AppliesHint ?? "Does not apply to the selected files"; }
                else if (a.SingleTarget && targets.Count > 1) { ok = false; hint = "Pick one file"; }
                // Busy disables without a hint, so the reason shown stays the rule-based one.
                a.IsEnabled = ok && !IsBusy;
                a.Hint = hint;
            }
        }

        // ----------------------------- commands -----------------------------
        [RelayCommand]
        private void Rescan() => StartScan();

        [RelayCommand]
        private void CheckAll()
        {
            // Only visible files are checked, so a search narrows what gets checked.
            foreach (var f in FilteredFiles) f.IsChecked = true;
        }

        [RelayCommand]
        private void UncheckAll()
        {
            // Unchecks every file, including those hidden by the filter.
            foreach (var f in Files) f.IsChecked = false;
        }

        [RelayCommand]
        private void OpenView(ViewUsage v)
        {
            // The view is looked up inside the job; a view that no longer exists leaves the active
            // view unchanged.
            if (v == null) return;
            _runner.Run("Open view", app =>
            {
                var view = _doc.GetElement(v.ViewId) as Autodesk.Revit.DB.View;
                if (view != null) app.ActiveUIDocument.ActiveView = view;
            }, ex => Status = ex == null ? "Opened " + v.ViewName : "Could not open view: " + ex.Message);
        }

        [RelayCommand]
        private void SelectInstance(CadInstance i)
        {
            if (i == null) return;
            _runner.Run("Select", app =>
            {
                // The selection is set first; a failure to zoom is ignored so the selection still
                // holds.
                app.ActiveUIDocument.Selection.SetElementIds(new List<Autodesk.Revit.DB.ElementId> { i.Id });
                try { app.ActiveUIDocument.ShowElements(i.Id); } catch { }
            }, ex => Status = ex == null ? "Selected instance " + i.IdText : ex.Message);
        }

        [RelayCommand]
        private void ScanViews()
        {
            // Works on the same target rule as the actions; nothing happens with no targets.
            var targets = Targets();
            if (targets.Count == 0) return;
            // Marked and cleared before queueing so the list shows progress at once; ScanViewsCore
            // fills the views and the completion callback refreshes counts.
            foreach (var t in targets) { t.ScanState = "scanning"; t.Views.Clear(); }
            Status = "Scanning views…";
            _runner.Run("Scan views", app => ScanViewsCore(targets), ex => { foreach (var t in targets) t.NotifyCounts(); Status = ex != null ? "Scan failed: " + ex.Message : $"Scanned {targets.Count} file{(targets.Count == 1 ? "" : "s")}"; });
        }

        /// <summary>
        /// Maps each target instance id to its file and each placed view to "sheet number and name"
        /// from the viewports. It then collects, per view, the instances of only the needed classes
        /// with a view-scoped collector, records one usage per view and file, and publishes the
        /// results on the dispatcher.
        /// </summary>
        private void ScanViewsCore(List<CadFile> targets)
        {
            var idToFile = new Dictionary<long, CadFile>();
            foreach (var f in targets) foreach (var i in f.Instances) idToFile[RevitCompat.IdValue(i.Id)] = f;
            var found = new Dictionary<CadFile, Dictionary<long, ViewUsage>> { };
            foreach (var f in targets) found[f] = new Dictionary<long, ViewUsage>();
            var vpSheet = new Dictionary<long, string>();
            foreach (var vp in new Autodesk.Revit.DB.FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.Viewport)))
            {
                try
                {
                    var vp2 = (Autodesk.Revit.DB.Viewport)vp;
                    var sheet = _doc.GetElement(vp2.SheetId) as Autodesk.Revit.DB.ViewSheet;
                    // A view placed on a sheet is later marked OnSheet and carries this text.
                    if (sheet != null) vpSheet[RevitCompat.IdValue(vp2.ViewId)] = sheet.SheetNumber + " " + sheet.Name;
                }
                catch { }
            }
            var views = new Autodesk.Revit.DB.FilteredElementCollector(_doc).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>();
            foreach (var v in views)
            {
                // Templates and browser or internal views are skipped, as they hold no placed
                // instances.
                if (v.IsTemplate) continue;
                var vt = v.ViewType;
                if (vt == Autodesk.Revit.DB.ViewType.ProjectBrowser || vt == Autodesk.Revit.DB.ViewType.SystemBrowser || vt == Autodesk.Revit.DB.ViewType.Internal) continue;
                // schedules and undefined views hold no placed files
                if (vt == Autodesk.Revit.DB.ViewType.Undefined || vt == Autodesk.Revit.DB.ViewType.Schedule || vt == Autodesk.Revit.DB.ViewType.ColumnSchedule || vt == Autodesk.Revit.DB.ViewType.PanelSchedule) continue;
                List<Autodesk.Revit.DB.ElementId> elems;
                try
                {
                    var collected = new List<Autodesk.Revit.DB.ElementId>();
                    var types = new List<Type>();
                    // Collectors run only for the classes the targets need, so scanning only
                    // images does not query CAD or links.
                    if (targets.Any(f => f.IsCad)) types.Add(typeof(Autodesk.Revit.DB.ImportInstance));
                    if (targets.Any(f => f.IsRevit)) types.Add(typeof(Autodesk.Revit.DB.RevitLinkInstance));
                    if (targets.Any(f => f.IsCloud)) types.Add(typeof(Autodesk.Revit.DB.PointCloudInstance));
                    if (targets.Any(f => f.IsImage)) types.Add(typeof(Autodesk.Revit.DB.ImageInstance));
                    foreach (var t in types) collected.AddRange(new Autodesk.Revit.DB.FilteredElementCollector(_doc, v.Id).OfClass(t).ToElementIds());
                    elems = collected;
                }
                catch { continue; }
                foreach (var id in elems)
                {
                    if (!idToFile.TryGetValue(RevitCompat.IdValue(id), out var f)) continue;
                    long vk = RevitCompat.IdValue(v.Id);
                    // One usage per view per file, however many instances of that file the view
                    // shows.
                    if (found[f].ContainsKey(vk)) continue;
                    vpSheet.TryGetValue(vk, out string sheet);
                    found[f][vk] = new ViewUsage { ViewId = v.Id, ViewName = v.Name, ViewType = vt.ToString(), OnSheet = sheet != null, SheetInfo = sheet };
                }
            }
            (Application.Current?.Dispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher).Invoke(() =>
            {
                foreach (var f in targets)
                {
                    f.Views.Clear();
                    // Views on sheets come first, then views are sorted by type name and view
                    // name.
                    foreach (var v in found[f].Values.OrderByDescending(v => v.OnSheet).ThenBy(v => v.ViewType).ThenBy(v => v.ViewName)) f.Views.Add(v);
                    // ScanState ends as text such as "7 views", which LoadInventory caches across
                    // rescans.
                    f.ScanState = f.Views.Count + " views";
                }
            });
        }

        // ------------------------------ actions ------------------------------
        private void BuildActions()
        {
            // Each Invoke calls RunApi for work without a transaction or RunTx for one transaction
            // followed by a rescan. The keys reload, align, dedupe, pin and back are the ones
            // insights invoke.
            Actions.Clear();
            // select
            Add(new AuditAction { Key = "select", Dock = true, Group = "Find", Icon = "◎", Title = "Select in model", Description = "Select every instance of the chosen file(s) in Revit and zoom to them.", Invoke = a => RunApi(a, "Select", app => {
                // Called without an action, so every instance of every target is selected with no
                // Applies filter.
                var ids = TargetIds();
                app.ActiveUIDocument.Selection.SetElementIds(ids);
                try { app.ActiveUIDocument.ShowElements(ids); } catch { }
                return $"Selected {ids.Count} instance{(ids.Count == 1 ? "" : "s")}";
            }) });
            Add(new AuditAction { Key = "scan", Group = "Find", Icon = "▣", Title = "Scan views", Description = "List every view (and sheet) where the file is visible. Safe, read-only.", Invoke = a => ScanViews() });
            // Isolation is applied to whatever view is active when the job runs.
            Add(new AuditAction { Key = "isolate", Dock = true, Group = "Find", Icon = "◈", Title = "Isolate in active view", Description = "Temporary isolate (Revit's reveal mode) in the current view.", Invoke = a => RunTx(a, "Isolate CAD", (doc, ids) => {
                doc.ActiveView.IsolateElementsTemporary(ids);
                return $"Isolated {ids.Count} in {doc.ActiveView.Name}";
            }, needsIds:true) });
            // visibility
            Add(new AuditAction { Key = "hide", Dock = true, Group = "Visibility", Icon = "◇", Title = "Hide in active view", Description = "Hide the instances in the current view (element hide, reversible).", Invoke = a => RunTx(a, "Hide CAD", (doc, ids) => {
                // Only elements that CanBeHidden in the active view are passed, and the count
                // reports those.
                var view = doc.ActiveView;
                var visible = ids.Where(i => { var el = doc.GetElement(i); return el != null && el.CanBeHidden(view); }).ToList();
                if (visible.Count > 0) view.HideElements(visible);
                return $"Hidden {visible.Count} in {view.Name}";
            }, needsIds:true) });
            Add(new AuditAction { Key = "unhide", Group = "Visibility", Icon = "◆", Title = "Unhide in active view", Description = "Unhide the instances in the current view.", Invoke = a => RunTx(a, "Unhide CAD", (doc, ids) => {
                var view = doc.ActiveView;
                // Only elements hidden in this view are unhidden, so the count shows what actually
                // changed.
                var hid = ids.Where(i => { var el = doc.GetElement(i); return el != null && el.IsHidden(view); }).ToList();
                if (hid.Count > 0) view.UnhideElements(hid);
                return $"Unhidden {hid.Count}";
            }, needsIds:true) });
            Add(new AuditAction { Key = "halftone", Dock = true, Group = "Visibility", Icon = "◐", Title = "Halftone in active view", Description = "Grey the CAD out so your model reads first.", Invoke = a => RunTx(a, "Halftone CAD", (doc, ids) => {
                // Halftone is added to each element's existing overrides, so the other overrides
                // are kept.
                foreach (var id in ids) { var ogs = doc.ActiveView.GetElementOverrides(id); ogs.SetHalftone(true); doc.ActiveView.SetElementOverrides(id, ogs); }
                return $"Halftoned {ids.Count}";
            }, needsIds:true) });
            // Applies limits both enablement and TargetIds(a), so linked CAD among the targets is
            // left out of the ids.
            Add(new AuditAction { Key = "back", Group = "Visibility", Icon = "⇩", Title = "Send to background", Description = "Draw imported CAD behind model elements.", Applies = f => f.KindKey == "cad-import", AppliesHint = "Imported CAD only", Invoke = a => RunTx(a, "CAD to background", (doc, ids) => SetDrawOrder(doc, ids, true), needsIds:true) });
            Add(new AuditAction { Key = "front", Group = "Visibility", Icon = "⇧", Title = "Bring to foreground", Description = "Draw imported CAD in front of model elements.", Applies = f => f.KindKey == "cad-import", AppliesHint = "Imported CAD only", Invoke = a => RunTx(a, "CAD to foreground", (doc, ids) => SetDrawOrder(doc, ids, false), needsIds:true) });
            // protection
            Add(new AuditAction { Key = "pin", Dock = true, Group = "Protect", Icon = "●", Title = "Pin", Description = "Pin all instances so nobody nudges the survey by accident.", Invoke = a => RunTx(a, "Pin CAD", (doc, ids) => { foreach (var id in ids) doc.GetElement(id).Pinned = true; return $"Pinned {ids.Count}"; }, needsIds:true) });
            // Unpinning makes instances eligible for "Move to origin", which skips pinned ones.
            Add(new AuditAction { Key = "unpin", Group = "Protect", Icon = "○", Title = "Unpin", Description = "Unpin all instances.", Invoke = a => RunTx(a, "Unpin CAD", (doc, ids) => { foreach (var id in ids) doc.GetElement(id).Pinned = false; return $"Unpinned {ids.Count}"; }, needsIds:true) });
            // Applies and IsEnabled both depend on worksharing, so in a non-workshared model the
            // action can never run.
            var ws = new AuditAction { Key = "workset", Dock = true, Group = "Protect", Icon = "⬡", Title = "Move to workset", Description = _doc.IsWorkshared ? "Put the CAD on its own workset so it can be closed when not needed." : "Model is not workshared.", HasChoice = _doc.IsWorkshared, ChoiceLabel = "Workset", Applies = f => _doc.IsWorkshared, AppliesHint = "Model is not workshared" };
            if (_doc.IsWorkshared)
            {
                // Each choice holds the workset id as text for the key and the workset name as the
                // label; the first workset is preselected.
                ws.Choices = new Autodesk.Revit.DB.FilteredWorksetCollector(_doc).OfKind(Autodesk.Revit.DB.WorksetKind.UserWorkset).Select(w => new KeyValuePair<string, string>(w.Id.IntegerValue.ToString(), w.Name)).ToList();
                ws.Choice = ws.Choices.FirstOrDefault();
            }
            ws.IsEnabled = _doc.IsWorkshared;
            ws.Invoke = a => RunTx(a, "CAD to workset", (doc, ids) => {
                // The key is parsed back into the workset id; only elements with a writable
                // workset parameter move, and c counts those.
                int wid = int.Parse(a.Choice.Key); int c = 0;
                foreach (var id in ids) { var p = doc.GetElement(id).get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ELEM_PARTITION_PARAM); if (p != null && !p.IsReadOnly) { p.Set(wid); c++; } }
                return $"Moved {c} to {a.Choice.Value}";
            }, needsIds:true);
            Add(ws);
            // fixes (all commit in one RunTx transaction via work(doc, ids))
            Add(new AuditAction { Key = "align", Group = "Fix", Icon = "⊕", Title = "Move to origin", Description = "Translate the instance(s) so their insertion point sits on the chosen origin. Unpinned instances only.", Applies = f => !f.IsImage, AppliesHint = "Not for images", HasChoice = true, ChoiceLabel = "Target", Choices = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("origin", "Internal origin"), new KeyValuePair<string, string>("pbp", "Project base point"), new KeyValuePair<string, string>("sp", "Survey point") }, Choice = new KeyValuePair<string, string>("origin", "Internal origin"), Invoke = a => RunTx(a, "Move CAD to origin", (doc, ids) => {
                // The internal origin is the default; "pbp" looks for the non-shared base point
                // and "sp" for the shared one, using its location point or else its Position.
                var pt = Autodesk.Revit.DB.XYZ.Zero;
                if (a.Choice.Key != "origin")
                {
                    bool shared = a.Choice.Key == "sp";
                    var bp = new Autodesk.Revit.DB.FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.BasePoint)).Cast<Autodesk.Revit.DB.BasePoint>().FirstOrDefault(b => b.IsShared == shared);
                    if (bp != null) pt = (bp.Location as Autodesk.Revit.DB.LocationPoint)?.Point ?? bp.Position;
                }
                int moved = 0;
                // Moves use the origins recorded at the last scan, not fresh transforms. Pinned
                // instances and moves under 0.001 ft are skipped. Example: origin (100, 50, 0)
                // moved to the internal origin gives delta (-100, -50, 0).
                var origins = Targets().SelectMany(f => f.Instances).Where(i => i.Origin != null).ToDictionary(i => RevitCompat.IdValue(i.Id), i => i.Origin);
                foreach (var id in ids)
                {
                    var e = doc.GetElement(id);
                    if (e == null || e.Pinned) continue;
                    if (!origins.TryGetValue(RevitCompat.IdValue(id), out var cur)) continue;
                    var delta = pt - cur;
                    if (delta.GetLength() > 0.001) { Autodesk.Revit.DB.ElementTransformUtils.MoveElement(doc, id, delta); moved++; }
                }
                return $"Moved {moved} instance{(moved == 1 ? "" : "s")} (pinned ones skipped)";
            }, needsIds:true) });
            Add(new AuditAction { Key = "dedupe", Group = "Fix", Icon = "⊜", Title = "Delete duplicates", Description = "Delete instances of the same file sitting at the same position, keeping one.", Destructive = true, HasNumber = true, NumberLabel = "Tolerance (ft)", Number = 0.01, Invoke = a => RunTx(a, "Delete duplicate CAD", (doc, ids) => {
                // The tolerance is at least 0.0001 ft and groups as in the scan, but with the
                // user's value. Only the ids found here are deleted, so all of RunTx's ids are
                // ignored.
                double tol = Math.Max(0.0001, a.Number); var del = new List<Autodesk.Revit.DB.ElementId>();
                foreach (var f in Targets())
                    foreach (var g in f.Instances.Where(i => i.Origin != null).GroupBy(i => i.HostView + "|" + PositionKey(i.Origin, tol)))
                        del.AddRange(g.Skip(1).Select(i => i.Id));
                if (del.Count == 0) return "No duplicates found";
                // Pinned duplicates are unpinned inside the same transaction before the delete.
                foreach (var id in del) { var e = doc.GetElement(id); if (e != null && e.Pinned) e.Pinned = false; }
                doc.Delete(del);
                return $"Deleted {del.Count} duplicate{(del.Count == 1 ? "" : "s")}";
            }, "Delete duplicate instances? One instance per position is kept.", true) });
            // links
            Add(new AuditAction { Key = "reload", Group = "Links", Icon = "⟲", Title = "Reload link", Description = "Reload linked CAD, Revit, IFC, point-cloud or image files from disk.", Applies = f => f.CanReload, AppliesHint = "Linked files only", Invoke = a => RunApi(a, "Reload links", app => {
                // Each file is tried on its own, so one failure is reported and the rest still
                // reload; at most three failures are listed.
                int ok = 0; var failed = new List<string>();
                foreach (var f in Targets().Where(f => f.CanReload))
                {
                    try
                    {
                        var el = _doc.GetElement(f.TypeId);
                        // Only CAD link, Revit link and image types are reloaded; any other type
                        // is counted neither as reloaded nor as failed.
                        if (el is Autodesk.Revit.DB.CADLinkType cad) { cad.Reload(); ok++; }
                        else if (el is Autodesk.Revit.DB.RevitLinkType lt) { lt.Reload(); ok++; }
                        else if (el is Autodesk.Revit.DB.ImageType im) { RevitCompat.ReloadImage(im); ok++; }
                    }
                    catch (Exception ex) { failed.Add(f.Name + ": " + Friendly(ex)); }
                }
                // Rescans inside the same job, since reload runs without RunTx and its automatic
                // rescan.
                LoadInventory();
                return $"Reloaded {ok} link{(ok == 1 ? "" : "s")}" + (failed.Count > 0 ? " · failed: " + string.Join("; ", failed.Take(3)) : "");
            }) });
            // Only targets with CanUnload and a RevitLinkType are unloaded.
            Add(new AuditAction { Key = "unload", Group = "Links", Icon = "⊗", Title = "Unload link", Description = "Unload Revit / IFC links for everyone (placeholders stay; reload brings them back).", Applies = f => f.CanUnload, AppliesHint = "Revit and IFC links only", Invoke = a => RunApi(a, "Unload links", app => {
                int ok = 0;
                foreach (var f in Targets().Where(f => f.CanUnload))
                    if (_doc.GetElement(f.TypeId) is Autodesk.Revit.DB.RevitLinkType lt) { lt.Unload(null); ok++; }
                LoadInventory();
                return $"Unloaded {ok} link{(ok == 1 ? "" : "s")}";
            }) });
            // SingleTarget blocks multiple targets, and needsIds false lets the rename run on the
            // type element with no instance ids.
            Add(new AuditAction { Key = "rename", Group = "Links", Icon = "✎", Title = "Rename", Description = "Rename the file type as it appears in the project browser and schedules. The file on disk is untouched.", SingleTarget = true, HasText = true, TextLabel = "New name", Invoke = a => RunTx(a, "Rename file", (doc, ids) => {
                var f = Targets().FirstOrDefault(); string nm = (a.Text ?? "").Trim();
                // A blank name returns a message instead of throwing, so the empty transaction
                // still commits.
                if (f == null || nm.Length == 0) return "Enter a name";
                var el = doc.GetElement(f.TypeId);
                if (el == null) return "Type not found";
                el.Name = nm; return "Renamed to " + nm;
            }, needsIds:false) });
            // Pinned instances are unpinned in the same transaction, then all ids are deleted
            // together; the second constructor argument asks for confirmation first.
            Add(new AuditAction { Key = "delete", Dock = true, Group = "Remove", Icon = "⊘", Title = "Delete from model", Description = "Delete every instance of the file(s); CAD import symbols and their layers go with them. Links stay in Manage Links until removed there.", Destructive = true, Invoke = a => RunTx(a, "Delete CAD", (doc, ids) => {
                foreach (var id in ids) { var e = doc.GetElement(id); if (e != null && e.Pinned) e.Pinned = false; }
                doc.Delete(ids);
                return $"Deleted {ids.Count} instance{(ids.Count == 1 ? "" : "s")}";
            }, "Delete all instances of the selected file(s) from the model? You can undo in Revit.", true) });
            // purge
            Add(new AuditAction { Key = "purge", Group = "Remove", Icon = "⊙", Title = "Purge import line styles", Description = "Delete leftover 'Imports in Families' / DWG line styles that bloat the model. Model-wide, safe when no CAD uses them.", NeedsSelection = false, Invoke = a => RunTx(a, "Purge CAD line styles", (doc, ids) => {
                // Model-wide and needs no selection: subcategories of Lines named "Imports…" or
                // containing .dwg or .dxf are collected.
                var cat = doc.Settings.Categories.get_Item(Autodesk.Revit.DB.BuiltInCategory.OST_Lines);
                var doomed = new List<Autodesk.Revit.DB.ElementId>();
                foreach (Autodesk.Revit.DB.Category sub in cat.SubCategories)
                {
                    string n = sub.Name ?? "";
                    if (n.StartsWith("Imports", StringComparison.OrdinalIgnoreCase) || n.IndexOf(".dwg", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf(".dxf", StringComparison.OrdinalIgnoreCase) >= 0) doomed.Add(sub.Id);
                }
                int purged = 0;
                // Each deletion is tried on its own, so styles that cannot be deleted are skipped
                // and not counted.
                foreach (var id in doomed) { try { doc.Delete(id); purged++; } catch { } }
                return purged > 0 ? $"Purged {purged} line style{(purged == 1 ? "" : "s")}" : "Nothing to purge";
            }, needsIds:false) });
        }

        private void Add(AuditAction a)
        {
            // The command checks IsEnabled and busy again at click time, as a backstop for lists
            // that show the action while it is disabled.
            a.RunCommand = new RelayCommand(() => { if (a.IsEnabled && !IsBusy) a.Invoke?.Invoke(a); });
            Actions.Add(a);
        }

        /// <summary>
        /// With an action that has Applies, only matching targets contribute instance ids; with
        /// none, all targets do.
        /// </summary>
        private List<Autodesk.Revit.DB.ElementId> TargetIds(AuditAction a = null) => Targets().Where(f => a?.Applies == null || a.Applies(f)).SelectMany(f => f.Instances).Select(i => i.Id).ToList();

        /// <summary>
        /// Writes IMPORT_BACKGROUND as 1 for background and 0 for foreground, counting only
        /// elements whose parameter exists and is writable.
        /// </summary>
        private string SetDrawOrder(Autodesk.Revit.DB.Document doc, List<Autodesk.Revit.DB.ElementId> ids, bool background)
        {
            int c = 0;
            foreach (var id in ids)
            {
                var p = doc.GetElement(id)?.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.IMPORT_BACKGROUND);
                if (p != null && !p.IsReadOnly) { p.Set(background ? 1 : 0); c++; }
            }
            return $"{(background ? "Sent" : "Brought")} {c} to {(background ? "background" : "foreground")}";
        }

        /// <summary>
        /// Runs work without a transaction. The work result goes into a local that the completion
        /// callback reads, and failures show only the first line of the message.
        /// </summary>
        private void RunApi(AuditAction a, string name, Func<Autodesk.Revit.UI.UIApplication, string> work)
        {
            a.IsRunning = true; a.Result = null; Status = name + "…";
            string result = null;
            _runner.Run(name, app => result = work(app), ex => { a.IsRunning = false; a.Result = ex != null ? "✗ " + Friendly(ex) : "✓ " + result; Status = a.Result; });
        }

        /// <summary>Run a model change inside a transaction; final status shows the result or the failure.</summary>
        private void RunTx(AuditAction a, string name, Func<Autodesk.Revit.DB.Document, List<Autodesk.Revit.DB.ElementId>, string> work, string confirm = null, bool needsIds = true)
        {
            // Ids are resolved before any prompt; with none the action only reports "Select a file
            // first" and nothing is queued.
            var ids = needsIds ? TargetIds(a) : new List<Autodesk.Revit.DB.ElementId>();
            if (needsIds && ids.Count == 0) { a.Result = "Select a file first"; return; }
            // The confirmation runs before queueing, and any answer but Yes cancels silently.
            if (confirm != null && MessageBox.Show(confirm, "Parapet Audit", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            a.IsRunning = true; a.Result = null; Status = name + "…";
            string result = null;
            _runner.Run(name, app => {
                // One transaction per action, so every change of a run is one undo step in Revit.
                using (var tx = new Autodesk.Revit.DB.Transaction(_doc, "Parapet Audit: " + name))
                {
                    tx.Start();
                    // On any exception the transaction rolls back and the exception is rethrown,
                    // so the completion callback receives it and shows the failure.
                    try { result = work(_doc, ids); tx.Commit(); }
                    catch { tx.RollBack(); throw; }
                }
                // The rescan happens after commit and inside the same job, so counts and insights
                // show the changed model.
                LoadInventory();
            }, ex => { a.IsRunning = false; a.Result = ex != null ? "✗ " + Friendly(ex) : "✓ " + result; Status = a.Result; });
        }

        private static string Friendly(Exception ex)
        {
            // Only the first line of the message is kept: "Access denied\nat …" becomes "Access
            // denied"; a message starting with a newline is kept whole.
            string m = ex.Message ?? ex.GetType().Name;
            int nl = m.IndexOf('\n'); if (nl > 0) m = m.Substring(0, nl);
            return m;
        }

        /// <summary>Upper-case extension (without dot); fall back when nothing can be derived.</summary>
        internal static string KindOf(string path, string fallback)
        {
            // Exceptions from GetExtension also return the fallback.
            try
            {
                string ext = System.IO.Path.GetExtension(path ?? "");
                // Example: "site.dwg" gives "DWG"; a null or extension-less input gives the
                // fallback.
                return string.IsNullOrEmpty(ext) ? fallback : ext.TrimStart('.').ToUpperInvariant();
            }
            catch { return fallback; }
        }
    }
}
