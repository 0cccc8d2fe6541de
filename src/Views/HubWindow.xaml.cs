/*
 * Hosts a window over Revit elements: it creates a task runner and a view model, hooks the shell's
 * app opening, command palette and toasts to them, and builds the DataGrid's columns in code.
 * Columns are built once the grid has loaded and rebuilt on every ColumnsChanged. Value columns
 * bind through an indexer path such as "[Name]", and ParamName reverses that path to find the
 * parameter to edit. The paste, delete and space keys queue edits or flip picks through the view
 * model. Popups in the dock and the shell body are re-anchored, at load or on click, by walking
 * the logical tree.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.UI;
using RevitElementHub.Commands;
using RevitElementHub.Hub;
using RevitElementHub.Services;
using RevitElementHub.ViewModels;
using RevitElementHub.Views.Shell;

namespace RevitElementHub.Views;

public partial class HubWindow : Window
{
    /// <summary>
    /// Revit-side work (opening apps, scanning parameters) goes through this runner. Its completion
    /// callback receives the exception, or null on success.
    /// </summary>
    private readonly RevitTaskRunner _runner;
    private readonly HubViewModel _vm;
    /// <summary>
    /// Number of leading columns that BuildColumns adds before the value columns. ParamName refuses
    /// any column whose DisplayIndex is below this, so adding a fixed column means raising it.
    /// </summary>
    private const int FixedColumns = 5; // selection · Id · Category · Family · Type
    /// <summary>
    /// Set in Grid_Loaded from the event sender. It stays null until the grid has loaded, so
    /// BuildColumns does nothing before then.
    /// </summary>
    private DataGrid Grid;

    public HubWindow(UIDocument uidoc)
    {
        InitializeComponent();

        _runner = new RevitTaskRunner("Hub");
        _vm = new HubViewModel(uidoc, _runner, HubBridge.TakePendingIds());
        DataContext = _vm;

        // The whole column set is rebuilt on each change. A change before load is dropped by the
        // null Grid check, and Grid_Loaded does the first build instead.
        _vm.ColumnsChanged += (s, e) => BuildColumns();
        // Dispose the runner when the window itself goes, however it was closed.
        Closed += (s, e) => _runner.Dispose();

        // Hosted apps open as their own windows.
        Shell.OpenApp = slug =>
            _runner.Run("Open " + slug, app => AppLauncher.Open(slug, app), ex =>
            {
                // Only failures are reported; a null exception means the app opened and nothing is
                // shown.
                if (ex != null) Shell.ShowToast(ex.Message, ToastKind.Error, 4);
            });

        // Command palette: actions, categories, commands and apps.
        Shell.PaletteProvider = Palette;

        // Every Action button clicked reports back as a toast.
        foreach (var a in _vm.Actions)
            a.PropertyChanged += Action_Changed;

        // Last actions that start with "Set " are reported as a toast.
        _vm.PropertyChanged += (s, e) =>
        {
            // LastAction is null-checked first because StartsWith would throw on null.
            if (e.PropertyName == nameof(_vm.LastAction) && _vm.LastAction != null
                && _vm.LastAction.StartsWith("Set "))
                Shell.ShowToast(_vm.LastAction, ToastKind.Success, 3);
        };
    }

    private void Action_Changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Result changes matter, and a result set while the action is still running is held
        // back until IsRunning clears.
        if (e.PropertyName != nameof(HubAction.Result)) return;
        var a = (HubAction)sender;
        if (string.IsNullOrEmpty(a.Result) || a.IsRunning) return;
        // Leading check or cross marks and spaces are stripped from the result, e.g. action
        // "Renumber" with result "✓ 12 updated" toasts "Renumber · 12 updated".
        Shell.ShowToast($"{a.Title} · {a.Result.TrimStart('✓', '✗', ' ')}",
            a.ResultIsError ? ToastKind.Error : ToastKind.Success, 4);
    }

    /// <summary>
    /// Builds a fresh list on each call, so applicability and counts reflect the view model at call
    /// time.
    /// </summary>
    private IEnumerable<PaletteItem> Palette()
    {
        var items = new List<PaletteItem>();

        foreach (var a in _vm.Actions)
        {
            var act = a;
            items.Add(new PaletteItem
            {
                Group = act.Group,
                Title = act.Title,
                Detail = act.IsApplicable ? act.Description
                    : "Not applicable to the current targets · " + act.Description,
                Icon = act.Icon,
                Run = () =>
                {
                    // Find it on the sidebar too - the palette and the panel must agree.
                    _vm.ShowAllActions = true;
                    // Filtering the sidebar by the action's title before running it keeps the
                    // invoked action visible in the panel.
                    _vm.ActionSearch = act.Title;
                    act.RunCommand?.Execute(null);
                },
            });
        }

        foreach (var c in _vm.Categories)
        {
            var cat = c;
            // Run flips the pick, and an indeterminate (null) state counts as unchecked, so it
            // becomes checked.
            items.Add(new PaletteItem
            {
                Group = "Category",
                Title = cat.Name,
                Detail = cat.CountText + " elements · toggle pick",
                Icon = "☰",
                Run = () => cat.IsChecked = !cat.IsChecked.GetValueOrDefault(),
            });
        }

        // Null sender and args are fine because Columns_Click reads neither.
        items.Add(new PaletteItem { Group = "Command", Title = "Columns…", Detail = "Choose the parameter columns", Icon = "▥", Run = () => Columns_Click(null, null) });
        items.Add(new PaletteItem { Group = "Command", Title = "Use Revit selection", Icon = "◎", Run = () => _vm.UseRevitSelectionCommand.Execute(null) });
        items.Add(new PaletteItem { Group = "Command", Title = "Rescan model", Icon = "⟳", Run = () => _vm.RescanCommand.Execute(null) });
        items.Add(new PaletteItem { Group = "Command", Title = "Clear picks", Icon = "☐", Run = () => _vm.UncheckAllCommand.Execute(null) });
        items.Add(new PaletteItem { Group = "Command", Title = "Copy session report", Icon = "⧉", Run = () => _vm.CopyLogCommand.Execute(null) });
        // These go through Shell.OpenApp as set in the constructor, so a failure to open shows as
        // an error toast.
        items.Add(new PaletteItem { Group = "App", Title = "Open Parapet Link", Icon = "⇄", Run = () => Shell.OpenApp("link") });
        items.Add(new PaletteItem { Group = "App", Title = "Open Parapet Audit", Icon = "◎", Run = () => Shell.OpenApp("audit") });
        items.Add(new PaletteItem { Group = "App", Title = "Licenses", Icon = "⚿", Run = () => Shell.OpenApp("license") });

        return items;
    }

    // ---- DataGrid (built from the live column set) ------------

    private void Grid_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once; only the first sender is kept and built.
        if (Grid != null) return;
        Grid = (DataGrid)sender;
        BuildColumns();
    }

    private void BuildColumns()
    {
        if (Grid == null) return;
        // New column objects replace the old ones, so any width or order the user set by dragging
        // is lost on each rebuild.
        Grid.Columns.Clear();

        // Picks get a real checkbox per row.
        // The canonical CheckBox style carries the palette's checked state;
        // markup inside a data template drops the
        // implicit style, so it has to be applied explicitly.
        var check = new FrameworkElementFactory(typeof(CheckBox));
        check.SetValue(StyleProperty, FindResource("StandardCheckBoxStyle"));
        check.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        check.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // PropertyChanged pushes a click into the element's IsChecked at once, not on focus loss.
        check.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
            new Binding(nameof(HubElement.IsChecked)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

        // The column is read-only so the grid never enters edit mode on it; the checkbox still
        // changes the pick through its own binding.
        Grid.Columns.Add(new DataGridTemplateColumn
        {
            Width = new DataGridLength(36),
            CanUserSort = false,
            CanUserReorder = false,
            IsReadOnly = true,
            CellTemplate = new DataTemplate { VisualTree = check },
        });
        Grid.Columns.Add(Text("Id", nameof(HubElement.IdText), 80, readOnly: true, muted: true));
        Grid.Columns.Add(Text("Category", nameof(HubElement.Category), 120, readOnly: true));
        Grid.Columns.Add(Text("Family", nameof(HubElement.Family), 150, readOnly: true));
        Grid.Columns.Add(Text("Type", nameof(HubElement.Type), 150, readOnly: true));

        // Value columns bind by indexer, e.g. a column named "Mark" binds to "[Mark]".
        foreach (var c in _vm.Columns)
        {
            // Type parameters are forced read-only, as are columns the view model marks read-only.
            bool ro = c.IsReadOnly || c.IsType;
            var col = Text(c.Header, "[" + c.Name + "]", 140, ro);
            // Text() binds one-way, so writable columns get a replacement binding. Their edits
            // commit when the cell loses focus.
            if (!ro)
                col.Binding = new Binding("[" + c.Name + "]")
                { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
            col.HeaderStyle = HeaderStyle(c);
            Grid.Columns.Add(col);
        }
    }

    // Column-type cues in the header: hover says what the cell will do, and type
    // columns (not writable per element) show a muted title.
    private Style HeaderStyle(HubColumn c)
    {
        // Based on the shared header style, so only the tooltip and, for read-only columns, the
        // foreground differ.
        var style = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
                              (Style)FindResource("ModernDataGridColumnHeader"));
        // e.g. an editable "Mark" column with DataType "Text" in group "Identity Data" gives "Mark
        // · editable · Text · Identity Data".
        string tip = c.Name
                   + (c.IsType ? " · type parameter (read-only here)"
                      : c.IsReadOnly ? " · read-only" : " · editable")
                   + (string.IsNullOrEmpty(c.DataType) ? "" : " · " + c.DataType)
                   + " · " + c.Group;
        style.Setters.Add(new Setter(ToolTipProperty, tip));
        if (c.IsReadOnly || c.IsType)
            style.Setters.Add(new Setter(Control.ForegroundProperty, FindResource("TextTertiaryBrush")));
        return style;
    }

    private System.Windows.Controls.DataGridTextColumn Text(string header, string path, double width, bool readOnly, bool muted = false)
    {
        var c = new System.Windows.Controls.DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path) { Mode = BindingMode.OneWay },
            Width = new DataGridLength(width),
            IsReadOnly = readOnly,
        };
        // Each column gets its own cell style based on the shared one, so the muted-background
        // trigger can bind to this column's path.
        var style = new Style(typeof(DataGridCell), (Style)FindResource("ModernDataGridCell"));
        if (readOnly)
            style.Setters.Add(new Setter(Control.ForegroundProperty,
                FindResource(muted ? "TextTertiaryBrush" : "TextSecondaryBrush")));

        // Missing values get a muted background.
        var gap = new DataTrigger { Binding = new Binding(path), Value = null };
        // The trigger matches only a null value; an empty string keeps the normal background.
        gap.Setters.Add(new Setter(Control.BackgroundProperty, FindResource("SurfaceMutedBrush")));
        style.Triggers.Add(gap);
        c.CellStyle = style;
        return c;
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Every change passes the full current set of selected rows, not just the delta.
        _vm.SetGridSelection(Grid.SelectedItems);
    }

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Value cells edit in place; the selection bar is reached from Id / Family.
        if (Grid.CurrentColumn != null && !Grid.CurrentColumn.IsReadOnly) return;
        // A null CurrentColumn also falls through to row selection.
        if (Grid.SelectedItem is HubElement h) _vm.SelectRowCommand.Execute(h);
    }

    private void Grid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Value edits ride the Binding (TwoWay on LostFocus) and parse on the VM side.
    }

    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Handled in the preview phase and marked handled, so the grid's own paste doesn't also
        // run. The exact modifier match means Ctrl+Shift+V is ignored.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            PasteIntoGrid();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.None && !IsEditing())
        {
            // Skipped while a cell is editing, so Delete inside a text box still removes
            // characters.
            ClearSelectedCells();
            e.Handled = true;
        }
        else if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None && !IsEditing())
        {
            // With a single row, Space is left unhandled for the grid's default behaviour.
            if (Grid.SelectedItems.Count > 1)
            {
                // The new state is the inverse of the first selected row's, so a mixed selection
                // becomes uniform: an unchecked first row makes every selected row checked.
                bool flip = !((Grid.SelectedItems[0] as HubElement)?.IsChecked ?? false);
                foreach (var o in Grid.SelectedItems)
                    if (o is HubElement h) h.IsChecked = flip;
                e.Handled = true;
            }
        }
    }

    private bool IsEditing()
    {
        var cell = Grid.CurrentCell;
        if (!cell.IsValid) return false;
        // A DataGridTextColumn shows a TextBox only in edit mode, so this detects editing. The
        // checkbox column never reports editing.
        return cell.Column?.GetCellContent(cell.Item) is TextBox;
    }

    // Ctrl+V in the selection grid: the clipboard usually comes from Excel - rows
    // separated by line breaks, values by tabs, starting at the current cell. One
    // cell onto several rows just fills the column.
    private void PasteIntoGrid()
    {
        string text;
        // Clipboard access can throw while another process holds it; the paste is then dropped
        // silently.
        try { text = Clipboard.GetText(); }
        catch { return; }
        if (string.IsNullOrEmpty(text)) return;

        // Line endings are normalised and trailing line breaks dropped, so a trailing line break from a
        // spreadsheet adds no empty row. For example, "a\tb\r\nc\td\r\n" gives two rows of two
        // values.
        var lines = text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n').ToList();
        // A clipboard of only line breaks, e.g. "\n", trims to one empty line and is ignored.
        if (lines.Count == 1 && lines[0].Length == 0) return;

        var anchor = Grid.CurrentCell;
        if (!anchor.IsValid || anchor.Column == null) return;
        // The start is a display position, matched against cols sorted by DisplayIndex, so pasting
        // follows the column order the user sees.
        int startCol = anchor.Column.DisplayIndex;

        var rowItems = System.Linq.Enumerable.Cast<object>(Grid.Items).ToList();
        // Grid.Items is in the current sorted view order, so rows are filled as displayed.
        int startRow = rowItems.IndexOf(anchor.Item);
        if (startRow < 0) return;

        var cols = Grid.Columns.OrderBy(c => c.DisplayIndex).ToList();
        int n = 0, skipped = 0;

        // One value into every selected row.
        if (lines.Count == 1 && !lines[0].Contains('\t') && Grid.SelectedItems.Count > 1)
        {
            // The fill uses only the anchor's column; a non-writable anchor aborts without a
            // status message.
            string rp = ParamName(cols[startCol]);
            if (rp == null) return;
            foreach (var o in Grid.SelectedItems)
                if (o is HubElement h) { _vm.QueueEdit(h, rp, lines[0]); n++; }
            // Edits are only queued here, so the status says "Pasting" rather than reporting
            // completion.
            _vm.Status = $"Pasting {n} values…";
            return;
        }

        for (int r = 0; r < lines.Count; r++)
        {
            var vals = lines[r].Split('\t');
            // Lines past the last row are dropped, as are values past the last column.
            if (startRow + r >= rowItems.Count) break;
            if (!(rowItems[startRow + r] is HubElement h)) continue;
            for (int c = 0; c < vals.Length && startCol + c < cols.Count; c++)
            {
                string param = ParamName(cols[startCol + c]);
                // Fixed columns count as skipped too: pasting three values starting on Family
                // skips Family and Type (2) and sends the third to the first value column.
                if (param == null) { skipped++; continue; }
                _vm.QueueEdit(h, param, vals[c]);
                n++;
            }
        }
        // e.g. that paste gives "Pasting 1 values… (2 read-only cells skipped)".
        _vm.Status = $"Pasting {n} values…" + (skipped > 0 ? $" ({skipped} read-only cells skipped)" : "");
    }

    // Delete: clear the selected value cells (writable columns only).
    private void ClearSelectedCells()
    {
        var cell = Grid.CurrentCell;
        if (!cell.IsValid || cell.Column == null) return;
        string param = ParamName(cell.Column);
        if (param == null) return;
        // An empty value is queued for each selected row, but only in the current cell's column.
        foreach (var o in Grid.SelectedItems)
            if (o is HubElement h) _vm.QueueEdit(h, param, "");
    }

    /// <summary>Parameter name behind a writable value column; null for identity/read-only ones.</summary>
    private string ParamName(DataGridColumn col)
    {
        // Rejects null and read-only columns and anything in the first FixedColumns display
        // positions.
        if (col == null || col.IsReadOnly || col.DisplayIndex < FixedColumns) return null;
        string path = (col as DataGridBoundColumn)?.Binding is Binding b ? b.Path?.Path : null;
        // Strips the brackets: "[Mark]" becomes "Mark"; plain paths such as "IdText" give null.
        return path != null && path.StartsWith("[") ? path.Substring(1, path.Length - 2) : null;
    }

    private void ApplyValue_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) _vm.ApplyValueToTargetsCommand.Execute(null);
    }

    private void Columns_Click(object sender, RoutedEventArgs e)
    {
        // Without loaded elements the parameter list is empty - say so instead of listing nothing.
        if (_vm.LoadedCount == 0)
        {
            _vm.Status = "Load elements first - the picker lists the parameters of the loaded elements";
            return;
        }

        System.Collections.Generic.List<HubColumn> available = null;
        _vm.Status = "Scanning parameters…";
        // available is assigned in the worker and read in the callback; the null check covers a
        // run that ends without setting it.
        _runner.Run("Scan parameters", app => available = _vm.ScanAvailableColumns(),
            ex =>
            {
                if (ex != null || available == null)
                {
                    _vm.Status = "Could not scan parameters" + (ex != null ? ": " + ex.Message : "");
                    return;
                }
                _vm.Status = available.Count + " parameters available";
                // The picker gets a copy of the current columns, so it cannot change the view
                // model's list until SetColumns.
                var picker = new HubColumnPicker(available, _vm.Columns.ToList()) { Owner = this };
                if (picker.ShowDialog() == true)
                    _vm.SetColumns(picker.Result, true);
            });
    }

    // ---- In-canvas panel slots (popups pinned to the dock) -----------

    private FrameworkElement _dock;

    private void Dock_Loaded(object sender, RoutedEventArgs e)
    {
        // The parent's popups (the swatch row) and the dock's own (the type picker) are both
        // pinned above the dock.
        _dock = (FrameworkElement)sender;
        // Anchor each popup to the dock so it opens above it.
        foreach (var p in FindPopups(_dock.Parent as FrameworkElement))    // the swatch row
        {
            p.PlacementTarget = _dock;
            p.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        }
        foreach (var p in FindPopups(_dock))                               // the type picker
        {
            p.PlacementTarget = _dock;
            p.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            // Places the picker's left edge 360 units in from the dock's right edge, using the
            // width measured at load.
            p.HorizontalOffset = _dock.ActualWidth - 360;
        }
    }

    /// <summary>
    /// Recursion stops at each popup, so popups nested inside a popup's content are not returned;
    /// children that are not DependencyObjects, such as strings, are skipped.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Popup> FindPopups(DependencyObject root)
    {
        if (root == null) yield break;
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is Popup p) yield return p;
            else if (child is DependencyObject d)
                foreach (var found in FindPopups(d)) yield return found;
        }
    }

    private void Menu_Click(object sender, RoutedEventArgs e) => _vm.IsMenuOpen = false;
    private void FormCancel_Click(object sender, RoutedEventArgs e) => _vm.IsFormOpen = false;

    private void RibbonTab_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose DataContext is not a RibbonGroup leave the active group unchanged.
        if ((sender as FrameworkElement)?.DataContext is RibbonGroup g)
            _vm.ActiveGroup = g;
    }

    // The tool form popups in the shell body open below the clicked tool.
    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        // Only popups tagged "form" move. They are re-anchored on every click, so a form opens
        // under the tool clicked last.
        foreach (var p in FindPopups(Shell.Body as DependencyObject))
            if (p.Tag as string == "form")
            {
                p.PlacementTarget = sender as UIElement;
                p.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                p.HorizontalOffset = 0;
            }
    }
}
