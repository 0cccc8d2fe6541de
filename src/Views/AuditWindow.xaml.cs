/*
 * Code-behind for the CAD audit window: it creates a task runner and an AuditViewModel for the
 * given document, binds the view model, hooks the window into the shared Shell, and starts a model
 * scan as construction ends. The Shell gets an OpenApp hook that launches other apps through the
 * runner, and a palette provider listing the view model's actions and files plus fixed commands.
 * Mouse handlers turn clicks in the file list and double-clicks in the grids into view-model
 * selections and commands, and a toast appears whenever an action reports a result. The remaining
 * handlers anchor the tool popups to the dock once it loads, and the form popup to whichever tool
 * button was clicked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using RevitElementHub.Commands;
using RevitElementHub.Services;
using RevitElementHub.ViewModels;
using RevitElementHub.Views.Shell;

namespace RevitElementHub.Views
{
    public partial class AuditWindow : Window
    {
        /// <summary>
        /// Runs Revit work for this window, including app switching from the Shell; it is disposed
        /// when the window closes.
        /// </summary>
        private readonly RevitTaskRunner _runner;
        private readonly AuditViewModel _vm;

        // The shell body host the tool popups are anchored to.
        private FrameworkElement _dock;

        public AuditWindow(UIDocument uidoc)
        {
            InitializeComponent();
            _runner = new RevitTaskRunner("Audit");
            _vm = new AuditViewModel(uidoc, _runner);
            DataContext = _vm;
            Closed += (s, e) => _runner.Dispose();

            // The shell routes app switching back to the Revit command.
            Shell.OpenApp = slug => _runner.Run("Open " + slug,
                app => AppLauncher.Open(slug, app),
                ex => { if (ex != null) Shell.ShowToast(ex.Message, ToastKind.Error, 4); });
            // The provider is the method itself, so each request builds a fresh list reflecting
            // the current actions and files.
            Shell.PaletteProvider = Palette;

            // Confirm finished actions with a toast.
            foreach (var a in _vm.Actions) a.PropertyChanged += Action_Changed;

            // The scan starts only after the Shell hooks and action subscriptions are in place.
            _vm.StartScan();
        }

        // ---------------------------------------------------------------- file list

        private void KindFilter_Click(object sender, RoutedEventArgs e)
        {
            // A clicked element without a string Tag falls back to the "all" filter.
            _vm.KindFilter = (sender as FrameworkElement)?.Tag as string ?? "all";
        }

        private void Action_Changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only actions present in the collection at construction are subscribed, and only
            // Result changes matter.
            if (e.PropertyName != nameof(AuditAction.Result)) return;
            var a = (AuditAction)sender;
            // An empty Result, such as one cleared before a rerun, shows no toast.
            if (string.IsNullOrEmpty(a.Result)) return;
            // For example, a Result of "✓ Removed 3" shows "Title · Removed 3" as a success, while
            // one starting with "✗" shows as an error; TrimStart strips any run of those marks and
            // spaces.
            Shell.ShowToast(a.Title + " · " + a.Result.TrimStart('✓', '✗', ' '),
                a.Result.StartsWith("✗") ? ToastKind.Error : ToastKind.Success, 4);
        }

        private IEnumerable<PaletteItem> Palette()
        {
            var items = new List<PaletteItem>();
            foreach (var a in _vm.Actions)
            {
                // Each lambda captures its own item.
                var act = a;
                items.Add(new PaletteItem { Group = act.Group, Title = act.Title,
                    Detail = act.Description, Icon = act.Icon,
                    Run = () => act.RunCommand?.Execute(null) });
            }
            foreach (var f in _vm.Files)
            {
                var file = f;
                // Running a file entry both selects the file and checks it.
                items.Add(new PaletteItem { Group = file.Kind, Title = file.Name, Detail = file.Subtitle,
                    Icon = "▤", Run = () => { _vm.SelectedFile = file; file.IsChecked = true; } });
            }
            // The fixed commands and app entries always come after every action and file; app
            // entries go through Shell.OpenApp and so through the runner.
            items.Add(new PaletteItem { Group = "Command", Title = "Rescan model", Icon = "⟳", Run = () => _vm.RescanCommand.Execute(null) });
            items.Add(new PaletteItem { Group = "Command", Title = "Check all files", Icon = "☑", Run = () => _vm.CheckAllCommand.Execute(null) });
            items.Add(new PaletteItem { Group = "Command", Title = "Clear selection", Icon = "☐", Run = () => _vm.UncheckAllCommand.Execute(null) });
            items.Add(new PaletteItem { Group = "App", Title = "Open Parapet Hub", Icon = "⌗", Run = () => Shell.OpenApp("hub") });
            items.Add(new PaletteItem { Group = "App", Title = "Open Parapet Link", Icon = "⇄", Run = () => Shell.OpenApp("link") });
            items.Add(new PaletteItem { Group = "App", Title = "Licenses", Icon = "⚿", Run = () => Shell.OpenApp("license") });
            return items;
        }

        private void FileList_Click(object sender, MouseButtonEventArgs e)
        {
            // Only a click on the file itself, never on its check box.
            var dep = e.OriginalSource as DependencyObject;
            // The walk goes up the visual tree from the clicked element and stops at the list
            // itself; a CheckBox on the way cancels selection, and the first element whose
            // inherited DataContext is a CadFile selects it, e.g. a click on the file's name text.
            for (var cur = dep; cur != null && cur != sender; cur = VisualTreeHelper.GetParent(cur))
            {
                if (cur is CheckBox) return;
                if (cur is FrameworkElement fe && fe.DataContext is CadFile f) { _vm.SelectedFile = f; break; }
            }
        }

        private void Instances_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Uses the grid's current SelectedItem rather than the row under the pointer; no
            // selection or another item type does nothing.
            if (((DataGrid)sender).SelectedItem is CadInstance ci) _vm.SelectInstanceCommand.Execute(ci);
        }

        private void Views_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (((DataGrid)sender).SelectedItem is ViewUsage v) _vm.OpenViewCommand.Execute(v);
        }

        // ---------------------------------------------------------------- tool popups

        private void Dock_Loaded(object sender, RoutedEventArgs e)
        {
            _dock = (FrameworkElement)sender;
            // Anchor the popups around the dock and inside it to the dock itself.
            foreach (var p in FindPopups(_dock.Parent as FrameworkElement))
            {
                // Popups found under the dock's parent, the dock's own ones included, are placed
                // above the dock.
                p.PlacementTarget = _dock;
                p.Placement = PlacementMode.Top;
            }
            foreach (var p in FindPopups(_dock))
            {
                p.PlacementTarget = _dock;
                p.Placement = PlacementMode.Top;
                // Popups inside the dock are also shifted right by the dock width minus 360,
                // computed once at load: a dock 1000 wide gives an offset of 640.
                p.HorizontalOffset = _dock.ActualWidth - 360;
            }
        }

        private static IEnumerable<Popup> FindPopups(DependencyObject root)
        {
            // A null root, such as a dock without a FrameworkElement parent, yields no popups.
            if (root == null) yield break;
            foreach (var child in LogicalTreeHelper.GetChildren(root))
            {
                // A Popup is returned without searching its content, so popups nested inside one
                // are not found; non-DependencyObject children are skipped.
                if (child is Popup p) yield return p;
                else if (child is DependencyObject d)
                    foreach (var q in FindPopups(d)) yield return q;
            }
        }

        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            _vm.IsMenuOpen = false;
        }

        private void FormCancel_Click(object sender, RoutedEventArgs e)
        {
            _vm.IsFormOpen = false;
        }

        /// <summary>
        /// Popups tagged "form" under the Shell body are moved below the clicked button with zero
        /// offset, replacing any placement set when the dock loaded.
        /// </summary>
        private void Tool_Click(object sender, RoutedEventArgs e)
        {
            // Anchor the form popup below the button that was clicked.
            foreach (var p in FindPopups(Shell.Body as DependencyObject))
                if (p.Tag as string == "form")
                { p.PlacementTarget = sender as UIElement; p.Placement = PlacementMode.Bottom; p.HorizontalOffset = 0; }
        }
    }
}
