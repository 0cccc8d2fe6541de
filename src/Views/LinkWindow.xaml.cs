using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Autodesk.Revit.UI;
using RevitElementHub.Commands;
using RevitElementHub.Hub;
using RevitElementHub.Services;
using RevitElementHub.ViewModels;
using RevitElementHub.Views.Shell;

namespace RevitElementHub.Views
{
  /// <summary>
  /// The standalone Parapet Link window. The shell (navigation, toasts,
  /// command palette) is a ParapetShell; this file wires the Link-specific
  /// body controls to the LinkViewModel.
  /// </summary>
  public partial class LinkWindow : Window
  {
    private readonly RevitTaskRunner _runner;
    private readonly LinkViewModel _vm;

    public LinkWindow(UIDocument uidoc)
    {
      InitializeComponent();

      _runner = new RevitTaskRunner("Link");
      _vm = new LinkViewModel(uidoc, _runner);
      DataContext = _vm;
      // The runner lives exactly as long as the window.
      Closed += (s, e) => _runner.Dispose();

      // Shell wiring.
      Shell.OpenApp = slug => _runner.Run("Open " + slug, app =>
      {
        // Apps are opened through the runner. An exception passed to the completion callback
        // becomes an error toast.
        AppLauncher.Open(slug, app);
      }, ex => { if (ex != null) Shell.ShowToast(ex.Message, ToastKind.Error, 4); });
      Shell.PaletteProvider = Palette;

      // Action results are shown as toasts.
      _vm.Toast = (text, ok) => Shell.ShowToast(text, ok ? ToastKind.Success : ToastKind.Error);
      // Only actions present at construction are subscribed. Actions added later raise no toasts.
      foreach (var a in _vm.Actions)
        a.PropertyChanged += Action_Changed;

      // A workbook handed over by the Hub is offered in the link form.
      _vm.OfferSource(HubBridge.TakeLinkSource());
    }

    private void Action_Changed(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName != "Result") return;
      var a = (LinkAction)sender;
      if (string.IsNullOrEmpty(a.Result)) return;
      // A result starting with "✗" is an error. The leading mark and spaces are trimmed before
      // display, so "✗ 3 failed" becomes "Title · 3 failed".
      var bad = a.Result.StartsWith("✗");
      Shell.ShowToast(a.Title + " · " + a.Result.TrimStart('✓', '✗', ' '),
                      bad ? ToastKind.Error : ToastKind.Success);
    }

    // ----- Command palette --------------------------------------------

    private IEnumerable<PaletteItem> Palette()
    {
      // Rebuilt on each call, so the palette reflects the current actions and links.
      var list = new List<PaletteItem>();

      foreach (var a in _vm.Actions)
      {
        var act = a;
        list.Add(new PaletteItem
        {
          Group = act.Group, Title = act.Title, Detail = act.Description, Icon = "▸",
          Run = () => { act.RunCommand?.Execute(null); }
        });
      }

      foreach (var l in _vm.Links)
      {
        var link = l;
        // Choosing a link both selects it and checks it.
        list.Add(new PaletteItem
        {
          Group = "Link", Title = link.Name, Detail = link.Subtitle, Icon = "⇄",
          Run = () => { _vm.SelectedLink = link; link.IsChecked = true; }
        });
      }

      list.Add(new PaletteItem { Group = "Command", Title = "Reload links", Icon = "⟳",
        Run = () => { _vm.RescanCommand.Execute(null); } });
      list.Add(new PaletteItem { Group = "Command", Title = "Check all links", Icon = "☑",
        Run = () => { _vm.CheckAllCommand.Execute(null); } });
      list.Add(new PaletteItem { Group = "Command", Title = "Clear selection", Icon = "☐",
        Run = () => { _vm.UncheckAllCommand.Execute(null); } });

      list.Add(new PaletteItem { Group = "App", Title = "Open Parapet Hub", Icon = "⌗", Run = () => Shell.OpenApp("hub") });
      list.Add(new PaletteItem { Group = "App", Title = "Open Parapet Audit", Icon = "▤", Run = () => Shell.OpenApp("audit") });
      list.Add(new PaletteItem { Group = "App", Title = "Licenses", Icon = "⚿", Run = () => Shell.OpenApp("license") });
      return list;
    }

    // ----- Link management table --------------------------------------

    /// <summary>Click a row to make it the selected link; the check-box in
    /// each row is left to toggle on its own.</summary>
    private void LinkList_Click(object sender, MouseButtonEventArgs e)
    {
      // Clicking the check-box must not also switch the selected row.
      var src = e.OriginalSource as DependencyObject;
      if (src != null)
      {
        // Walks up from the clicked element, stopping at the list itself. A check-box found first
        // leaves the selection alone. Otherwise the nearest element bound to a LinkItem wins.
        for (DependencyObject d = src; d != null && !ReferenceEquals(d, sender);
             d = System.Windows.Media.VisualTreeHelper.GetParent(d))
        {
          if (d is CheckBox) return;
          if (d is FrameworkElement el && el.DataContext is LinkItem l)
          {
            _vm.SelectedLink = l;
            return;
          }
        }
      }
    }

    // ----- Check page --------------------------------------------------

    /// <summary>Double-clicking a row runs the select command for that row.</summary>
    private void Validation_DoubleClick(object sender, MouseButtonEventArgs e)
    {
      // A double-click that leaves no selected row, such as one on the header or an empty area,
      // does nothing.
      var r = (sender as DataGrid)?.SelectedItem as LinkRow;
      if (r != null) _vm.SelectRowCommand.Execute(r);
    }

    /// <summary>Filter chips above the result table.</summary>
    private void Filter_Click(object sender, RoutedEventArgs e)
    {
      // A chip without a string Tag resets the filter to "all".
      _vm.ValidationFilter = (sender as FrameworkElement)?.Tag as string ?? "all";
    }

    // ----- Preview grid ------------------------------------------------

    /// <summary>Upper-case column headers; MATCH gets a wider column and
    /// moves first.</summary>
    private void Preview_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
    {
      // A null property name gives an empty header.
      e.Column.Header = (e.PropertyName ?? "").ToUpperInvariant();
      if (e.PropertyName == "MATCH")
      {
        e.Column.Width = 150;
        // Display index 0 places MATCH first whatever its order in the data.
        e.Column.DisplayIndex = 0;
      }
    }

    /// <summary>Each click re-anchors the form/setup popups below the
    /// clicked button.</summary>
    private void Tool_Click(object sender, RoutedEventArgs e)
    {
      // If Body is not a DependencyObject, no popups are found and nothing moves.
      foreach (var pop in FindPopups(Shell.Body as DependencyObject))
        if ((pop.Tag as string) == "form" || (pop.Tag as string) == "setup")
        {
          pop.PlacementTarget = sender as UIElement;
          pop.Placement = PlacementMode.Bottom;
          pop.HorizontalOffset = 0;
        }
    }

    /// <summary>Finds the popups in the logical tree below the given root.</summary>
    private static IEnumerable<Popup> FindPopups(DependencyObject root)
    {
      if (root == null) yield break;
      foreach (var c in System.Windows.LogicalTreeHelper.GetChildren(root))
      {
        // The search does not look inside a popup, so popups nested in another popup are not
        // moved.
        if (c is Popup p) { yield return p; continue; }
        // Logical children can be plain objects such as strings. Only DependencyObjects are
        // searched further.
        if (c is DependencyObject d)
          foreach (var q in FindPopups(d)) yield return q;
      }
    }

    private void FormCancel_Click(object sender, RoutedEventArgs e)
    {
      _vm.IsFormOpen = false;
    }
  }
}
