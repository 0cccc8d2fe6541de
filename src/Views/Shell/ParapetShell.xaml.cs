/*
 * Supplies the WPF chrome for a borderless window: a draggable title bar with minimize, maximize
 * and close buttons, a rail whose app buttons pass their tag id to `OpenApp`, a sliding busy bar
 * driven by `IsBusy`, a short list of toasts that each remove themselves on a timer, and a Ctrl+K
 * command palette. When the control loads, it hooks the host window's `PreviewKeyDown` so the
 * palette shortcut works anywhere in that window. The palette takes a snapshot of its items each
 * time it opens, filters them by the typed words and runs the chosen item. `RibbonPanel` lays its
 * children out in one row and switches them to compact mode one at a time until the row fits the
 * available width.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace RevitElementHub.Views.Shell;

/// <summary>
/// The Parapet Hub application window chrome. App pages go in the <see cref="Body"/>
/// content property.
/// </summary>
[System.Windows.Markup.ContentProperty(nameof(Body))]
public partial class ParapetShell : UserControl
{
    #region Dependency properties

    /// <summary>
    /// `Rail_Click` compares a clicked app id with this value and ignores a click on the app that
    /// is already shown.
    /// </summary>
    public static readonly DependencyProperty AppNameProperty = DependencyProperty.Register(
        nameof(AppName), typeof(string), typeof(ParapetShell), new PropertyMetadata("Hub"));

    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(ParapetShell), new PropertyMetadata("App"));

    public static readonly DependencyProperty CrumbProperty = DependencyProperty.Register(
        nameof(Crumb), typeof(string), typeof(ParapetShell), new PropertyMetadata(null));

    public static readonly DependencyProperty SearchHintProperty = DependencyProperty.Register(
        nameof(SearchHint), typeof(string), typeof(ParapetShell), new PropertyMetadata("Search actions and commands"));

    public static readonly DependencyProperty HeaderActionsProperty = DependencyProperty.Register(
        nameof(HeaderActions), typeof(object), typeof(ParapetShell), new PropertyMetadata(null));

    public static readonly DependencyProperty StatsProperty = DependencyProperty.Register(
        nameof(Stats), typeof(object), typeof(ParapetShell), new PropertyMetadata(null));

    public static readonly DependencyProperty BodyProperty = DependencyProperty.Register(
        nameof(Body), typeof(object), typeof(ParapetShell), new PropertyMetadata(null));

    public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
        nameof(Status), typeof(string), typeof(ParapetShell), new PropertyMetadata("Ready"));

    /// <summary>
    /// The change callback passes the new value to `OnBusyChanged`, so setting the property in code
    /// or through a binding starts or stops the pulse.
    /// </summary>
    public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
        nameof(IsBusy), typeof(bool), typeof(ParapetShell),
        new PropertyMetadata(false, (d, e) => ((ParapetShell)d).OnBusyChanged((bool)e.NewValue)));

    /// <summary>
    /// Serves as the fallback source when `PaletteProvider` is null or returns null.
    /// </summary>
    public static readonly DependencyProperty PaletteItemsProperty = DependencyProperty.Register(
        nameof(PaletteItems), typeof(IEnumerable<PaletteItem>), typeof(ParapetShell), new PropertyMetadata(null));

    public string AppName
    {
        get => (string)GetValue(AppNameProperty);
        set => SetValue(AppNameProperty, value);
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Crumb
    {
        get => (string)GetValue(CrumbProperty);
        set => SetValue(CrumbProperty, value);
    }

    public string SearchHint
    {
        get => (string)GetValue(SearchHintProperty);
        set => SetValue(SearchHintProperty, value);
    }

    /// <summary>Custom actions shown in the top bar, left of the window buttons.</summary>
    public object HeaderActions
    {
        get => GetValue(HeaderActionsProperty);
        set => SetValue(HeaderActionsProperty, value);
    }

    /// <summary>Optional strip directly under the top bar.</summary>
    public object Stats
    {
        get => GetValue(StatsProperty);
        set => SetValue(StatsProperty, value);
    }

    /// <summary>The active app page.</summary>
    public object Body
    {
        get => GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    public string Status
    {
        get => (string)GetValue(StatusProperty);
        set => SetValue(StatusProperty, value);
    }

    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    /// <summary>Actions shown by the command palette (Ctrl+K or the search button).</summary>
    public IEnumerable<PaletteItem> PaletteItems
    {
        get => (IEnumerable<PaletteItem>)GetValue(PaletteItemsProperty);
        set => SetValue(PaletteItemsProperty, value);
    }

    /// <summary>Rebuilds the palette rows each time it opens (so inventory/props stay current).</summary>
    public Func<IEnumerable<PaletteItem>>? PaletteProvider { get; set; }

    /// <summary>Called when a rail app button is clicked, with the app id from its tag.</summary>
    public Action<string>? OpenApp { get; set; }

    #endregion

    /// <summary>
    /// Created on the first busy change, then reused for every later start and stop.
    /// </summary>
    private Storyboard? _pulse;

    public ParapetShell()
    {
        InitializeComponent();

        // `Loaded` can fire again when the control is reattached, so the handler is removed before
        // it is added to keep a single subscription. If the control is not inside a `Window`,
        // neither the shortcut nor the sizing is applied.
        Loaded += (_, _) =>
        {
            var win = Window.GetWindow(this);
            if (win is not null)
            {
                win.PreviewKeyDown -= Host_PreviewKeyDown;
                win.PreviewKeyDown += Host_PreviewKeyDown;
                FitToWorkArea(win);
            }
        };
    }

    #region Window chrome

    /// <remarks>
    /// Caps the window at the work area (screen minus the taskbar), so maximizing the
    /// borderless window stays inside it, and shrinks and centres a normal window so it
    /// fits with a small margin.
    /// </remarks>
    public static void FitToWorkArea(Window w)
    {
        var wa = SystemParameters.WorkArea;
        w.MaxWidth = wa.Width;
        w.MaxHeight = wa.Height;

        // Example: with a 1920×1040 work area and a 2000×1200 window, the size becomes 1896×1016,
        // so `Left` = `wa.Left` + 12 and `Top` = `wa.Top` + 12.
        double width = Math.Min(w.Width, wa.Width - 24);
        double height = Math.Min(w.Height, wa.Height - 24);
        // A maximized or minimized window keeps its size and position and only gets the `MaxWidth`
        // and `MaxHeight` caps.
        if (w.WindowState == WindowState.Normal)
        {
            w.Width = width;
            w.Height = height;
            w.Left = wa.Left + ((wa.Width - width) / 2);
            w.Top = wa.Top + ((wa.Height - height) / 2);
        }
    }

    private Window? Host => Window.GetWindow(this);

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        // A double click toggles maximize and returns before `DragMove`, so the window does not
        // also start dragging.
        if (e.ClickCount == 2) { Maximize_Click(sender, e); return; }
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            try { Host?.DragMove(); } catch { /* drag can end mid-frame */ }
        }
    }

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        if (Host is not null) Host.WindowState = WindowState.Minimized;
    }

    private void Maximize_Click(object sender, RoutedEventArgs e)
    {
        if (Host is not null)
        {
            Host.WindowState = Host.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Host?.Close();

    private void Rail_Click(object sender, RoutedEventArgs e)
    {
        // Only elements whose `Tag` is a string are handled; any other sender is ignored.
        if (sender is not FrameworkElement { Tag: string id }) return;
        // The comparison ignores case, so a tag of "hub" counts as the current app when `AppName`
        // is "Hub".
        if (string.Equals(id, AppName, StringComparison.OrdinalIgnoreCase)) return;
        OpenApp?.Invoke(id);
    }

    /// <summary>
    /// The license page is opened through the same callback, using the fixed id "license".
    /// </summary>
    private void License_Click(object sender, RoutedEventArgs e) => OpenApp?.Invoke("license");

    #endregion

    #region Busy indicator

    private void OnBusyChanged(bool busy)
    {
        if (busy)
        {
            // The bar is made visible before the animation starts, so it is seen from the first
            // frame.
            Pulse.Visibility = Visibility.Visible;
            _pulse ??= CreatePulseStoryboard();
            // Passing true makes the storyboard controllable, which Stop(this) below needs to be
            // able to halt it.
            _pulse.Begin(this, true);
        }
        else
        {
            // The bar is collapsed after the animation stops, so nothing is left showing part way
            // across the top bar.
            _pulse?.Stop(this);
            Pulse.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>A bar that slides across the top bar while a command runs.</summary>
    private Storyboard CreatePulseStoryboard()
    {
        // Moves the bar from -160 to 2000 units every 1.4 seconds and repeats until stopped. The
        // property path only resolves if `Pulse`'s `RenderTransform` is a `TranslateTransform`.
        var slide = new DoubleAnimation { From = -160, To = 2000, Duration = TimeSpan.FromSeconds(1.4), RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(slide, Pulse);
        Storyboard.SetTargetProperty(slide, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.X)"));
        var sb = new Storyboard();
        sb.Children.Add(slide);
        return sb;
    }

    #endregion

    #region Toasts

    /// <summary>Short notifications that are removed after a few seconds.</summary>
    public ObservableCollection<Toast> Toasts { get; } = new();

    public void ShowToast(string text, ToastKind kind = ToastKind.Success, int seconds = 4)
    {
        // Blank or whitespace-only text adds no toast and starts no timer.
        if (string.IsNullOrWhiteSpace(text)) return;

        var toast = new Toast { Text = text, Kind = kind };
        // After adding, the oldest toasts are dropped until at most four remain; adding a fifth
        // toast removes the first one.
        Toasts.Add(toast);
        while (Toasts.Count > 4) Toasts.RemoveAt(0);

        // Each toast has its own timer, which stops itself so it fires once. If the toast was
        // already trimmed, `Remove` finds nothing and leaves the list unchanged.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => { timer.Stop(); Toasts.Remove(toast); };
        timer.Start();
    }

    #endregion

    #region Command palette

    /// <summary>Everything the palette offers, filtered as you type.</summary>
    private List<PaletteItem> _all = new();

    private void Host_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The modifier test is an equality check, so Ctrl+Shift+K does not open the palette.
        // Marking the key handled keeps it from reaching the focused control.
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            TogglePalette();
            e.Handled = true;
            return;
        }

        // Escape is consumed only while the palette is open; at other times it passes through to
        // the window's content.
        if (e.Key == Key.Escape && PaletteHost.Visibility == Visibility.Visible)
        {
            ClosePalette();
            e.Handled = true;
        }
    }

    private void Palette_Click(object sender, RoutedEventArgs e)
    {
        TogglePalette();
        // Only a mouse-button event is marked handled; a plain routed click event is left as it
        // is.
        if (e is MouseButtonEventArgs me) me.Handled = true;
    }

    public void TogglePalette()
    {
        if (PaletteHost.Visibility == Visibility.Visible) { ClosePalette(); return; }

        // Takes items from the provider first, then from `PaletteItems`, then uses an empty list.
        // `ToList` takes a snapshot, so filtering while typing does not call the provider again.
        _all = (PaletteProvider?.Invoke() ?? PaletteItems ?? Enumerable.Empty<PaletteItem>()).ToList();
        // Clearing the text raises `TextChanged` only if the text was not already empty, so
        // `Filter` is also called directly to fill the list in every case.
        PaletteBox.Text = "";
        Filter();
        PaletteHost.Visibility = Visibility.Visible;
        PaletteBox.Focus();
    }

    /// <summary>
    /// Closing only hides the palette; the snapshot and text are rebuilt the next time it opens.
    /// </summary>
    public void ClosePalette() => PaletteHost.Visibility = Visibility.Collapsed;

    private void Scrim_Click(object sender, MouseButtonEventArgs e) => ClosePalette();

    /// <summary>
    /// Marks the mouse event handled so it stops bubbling to handlers on parent elements.
    /// </summary>
    private void Swallow(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void PaletteBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PaletteHint.Visibility = PaletteBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        Filter();
    }

    private void Filter()
    {
        // The query is lowercased, and `Contains` compares case-sensitively, so matching relies on
        // `SearchText` being lower case. For example, " Wall  tag" becomes ["wall", "tag"], and an
        // item matches only if its `SearchText` contains both words, in any order.
        string q = (PaletteBox.Text ?? "").Trim().ToLowerInvariant();
        var words = q.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        IEnumerable<PaletteItem> rows = _all;
        if (words.Length > 0)
            rows = _all.Where(i => words.All(w => i.SearchText.Contains(w)));

        // At most 60 rows are shown, and the first row is preselected so Enter runs it.
        PaletteList.ItemsSource = rows.Take(60).ToList();
        if (PaletteList.Items.Count > 0) PaletteList.SelectedIndex = 0;
    }

    private void PaletteBox_KeyDown(object sender, KeyEventArgs e)
    {
        int n = PaletteList.Items.Count;
        if (e.Key == Key.Down && n > 0)
        {
            // Moves down but stops at the last row; with nothing selected (index -1), it moves to
            // row 0.
            PaletteList.SelectedIndex = Math.Min(n - 1, PaletteList.SelectedIndex + 1);
            PaletteList.ScrollIntoView(PaletteList.SelectedItem);
            e.Handled = true;
        }
        else if (e.Key == Key.Up && n > 0)
        {
            // Moves up but stops at row 0.
            PaletteList.SelectedIndex = Math.Max(0, PaletteList.SelectedIndex - 1);
            PaletteList.ScrollIntoView(PaletteList.SelectedItem);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Enter is handled even when the list is empty; `RunSelected` then does nothing.
            RunSelected();
            e.Handled = true;
        }
    }

    private void PaletteList_Click(object sender, MouseButtonEventArgs e) => RunSelected();

    private void RunSelected()
    {
        if (PaletteList.SelectedItem is not PaletteItem item) return;
        // The palette closes before the action runs. An exception thrown by `Run` is shown as an
        // error toast instead of propagating, and a null `Run` only closes the palette.
        ClosePalette();
        try { item.Run?.Invoke(); }
        catch (Exception ex) { ShowToast(ex.Message, ToastKind.Error); }
    }

    #endregion
}

/// <summary>Single-row toolbar panel that compacts items until the row fits.</summary>
/// <remarks>
/// Items first get their full width. When they don't all fit, items are switched to
/// compact mode one at a time (from the end by default, see <see cref="CompactFromEnd"/>)
/// until the row fits or every item is compact. The compact flag is inherited, so the
/// item's own content can restyle itself.
/// </remarks>
public sealed class RibbonPanel : Panel
{
    /// <summary>
    /// `Inherits` lets elements inside a child read the flag, and `AffectsMeasure` remeasures the
    /// layout whenever it changes.
    /// </summary>
    public static readonly DependencyProperty CompactProperty = DependencyProperty.RegisterAttached(
        "Compact", typeof(bool), typeof(RibbonPanel),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(RibbonPanel),
        new FrameworkPropertyMetadata(6.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static readonly DependencyProperty CompactFromEndProperty = DependencyProperty.Register(
        nameof(CompactFromEnd), typeof(bool), typeof(RibbonPanel),
        new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public static bool GetCompact(DependencyObject d) => (bool)d.GetValue(CompactProperty);
    public static void SetCompact(DependencyObject d, bool v) => d.SetValue(CompactProperty, v);

    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }

    public bool CompactFromEnd
    {
        get => (bool)GetValue(CompactFromEndProperty);
        set => SetValue(CompactFromEndProperty, value);
    }

    /// <summary>
    /// Measuring with unlimited space makes each child report its natural width rather than a width
    /// squeezed to fit.
    /// </summary>
    private static readonly Size Infinite = new(double.PositiveInfinity, double.PositiveInfinity);

    protected override Size MeasureOverride(Size availableSize)
    {
        int count = InternalChildren.Count;
        if (count == 0) return new Size(0, 0);

        // Sums the children's desired widths plus one gap between each pair; widths of 100, 80 and
        // 60 with a gap of 6 give 252.
        double Total()
        {
            double w = 0;
            for (int i = 0; i < count; i++) w += InternalChildren[i].DesiredSize.Width;
            return w + Gap * (count - 1);
        }

        // Start by giving every item its full width.
        for (int i = 0; i < count; i++)
        {
            var child = InternalChildren[i];
            // Every pass first clears compact mode, so items can widen again when more space
            // becomes available. Only children whose flag actually changes are invalidated.
            if (GetCompact(child)) { SetCompact(child, false); child.InvalidateMeasure(); }
            child.Measure(Infinite);
        }

        // With unlimited width, such as inside a horizontal scroller, no item is compacted.
        if (!double.IsInfinity(availableSize.Width))
        {
            // Example: with 200 units available and widths of 100, 80 and 60 (total 252),
            // compacting the last item to 30 gives 222 and compacting the middle one to 40 gives
            // 152, so the loop stops. The loop also stops once every item is compact.
            int step = CompactFromEnd ? -1 : 1;
            int index = CompactFromEnd ? count - 1 : 0;
            while (Total() > availableSize.Width && index >= 0 && index < count)
            {
                var child = InternalChildren[index];
                SetCompact(child, true);
                child.InvalidateMeasure();
                child.Measure(Infinite);
                index += step;
            }
        }

        double height = 0;
        for (int i = 0; i < count; i++) height = Math.Max(height, InternalChildren[i].DesiredSize.Height);
        double width = Total();
        // The size reported is capped at the available width even when the row is still too wide
        // with every item compact.
        if (!double.IsInfinity(availableSize.Width)) width = Math.Min(width, availableSize.Width);
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Children are placed left to right at their desired width, with `Gap` between them, and
        // each is given the full final height.
        double x = 0;
        foreach (UIElement child in InternalChildren)
        {
            double width = child.DesiredSize.Width;
            child.Arrange(new Rect(x, 0, width, finalSize.Height));
            x += width + Gap;
        }
        return finalSize;
    }
}
