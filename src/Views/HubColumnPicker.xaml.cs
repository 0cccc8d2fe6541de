/*
 * Edits an ordered column layout. Each offered column is wrapped in an Item, and changing its
 * Selected flag adds or removes the column in the chosen list through Item_Changed, which keeps
 * the grouped checkbox list and the ordered list in step. The constructor builds both lists and a
 * sorted, grouped, filtered view over the items. Search text refreshes the filter, Up and Down
 * reorder the chosen list, and Remove and Reset work through the Selected flags. Apply copies the
 * chosen order into Result and closes with DialogResult true.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using RevitElementHub.Hub;

namespace RevitElementHub.Views;

/// <summary>
/// Two-panel column-layout editor: a searchable, category-grouped list of every
/// parameter on the rows (choose) and the ordered layout (chosen, reorder with up/down).
/// Works on copies, so Cancel is free.
/// </summary>
public partial class HubColumnPicker : System.Windows.Window
{
    /// <summary>
    /// Stays null unless Apply closes the dialog, and then holds a copy of the chosen order.
    /// </summary>
    public System.Collections.Generic.List<HubColumn> Result { get; private set; }

    readonly System.Collections.Generic.List<Item> _all;
    readonly ObservableCollection<HubColumn> _chosen = new();
    /// <summary>
    /// Snapshot of the starting layout that Reset restores.
    /// </summary>
    readonly System.Collections.Generic.List<HubColumn> _initial;
    ICollectionView _view;

    public HubColumnPicker(System.Collections.Generic.List<HubColumn> available, System.Collections.Generic.List<HubColumn> current)
    {
        InitializeComponent();
        _initial = current.ToList();

        // Make sure anything already in the layout is columnable, even if it wasn't
        // offered by the source.
        var map = available.ToDictionary(Key, c => c);
        foreach (var c in current)
        {
            if (!map.ContainsKey(Key(c)))
            {
                map[Key(c)] = c;
                available.Add(c);
            }
        }

        // Selection is matched by Key, so a type parameter and an instance parameter with the same
        // name never tick each other.
        _all = available.Select(c => new Item
                {
                    Column = c,
                    Selected = current.Any(x => Key(x) == Key(c))
                })
                .ToList();
        // Selected is already set in the initializers before these handlers attach, so no column
        // is added twice. _chosen is then filled in current's order.
        foreach (var i in _all)
            i.PropertyChanged += Item_Changed;
        // Taking the column from map makes each chosen entry the same object its Item holds.
        foreach (var c in current)
            _chosen.Add(map[Key(c)]);

        _view = CollectionViewSource.GetDefaultView(_all);
        _view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Item.GroupName)));
        _view.SortDescriptions.Add(new SortDescription(nameof(Item.GroupName), ListSortDirection.Ascending));
        // Rows sort by group and then by column name. "Column.Name" is a binding property path.
        _view.SortDescriptions.Add(new SortDescription("Column.Name", ListSortDirection.Ascending));
        _view.Filter = Filter;
        List.ItemsSource = _view;
        Chosen.ItemsSource = _chosen;
        UpdateSummary();
    }

    /// <summary>Full identity of a column — the "type:" prefix keeps instance and
    /// type parameters with the same name distinct.</summary>
    static string Key(HubColumn c) => (c.IsType ? "type:" : "") + c.Name;

    bool Filter(object o)
    {
        if (o is not Item it)
            return false;
        // Type parameters stay hidden unless ShowType is checked.
        if (it.Column.IsType && ShowType.IsChecked != true)
            return false;

        string q = (Search.Text ?? "").Trim();
        if (q.Length == 0)
            return true;

        // Matches a case-insensitive substring of the name or the group, so "wall" matches the
        // group "Walls".
        return it.Column.Name.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0
               || it.Column.Group.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void Search_TextChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        _view?.Refresh();
    }

    void Item_Changed(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(Item.Selected))
            return;
        var it = (Item) sender;
        // Compares by Key, not by reference.
        var existing = _chosen.FirstOrDefault(c => Key(c) == Key(it.Column));
        if (it.Selected && existing == null)
            _chosen.Add(it.Column);
        else if (!it.Selected && existing != null)
            _chosen.Remove(existing);

        UpdateSummary();
    }

    void UpdateSummary()
    {
        // With one column chosen out of 40 items, this reads "1 column · 40 parameters available".
        Summary.Text = $"{_chosen.Count} column{(_chosen.Count == 1 ? "" : "s")} · {_all.Count} parameters available";
    }

    private void Up_Click(object sender, System.Windows.RoutedEventArgs e) => Move(-1);

    private void Down_Click(object sender, System.Windows.RoutedEventArgs e) => Move(1);

    void Move(int d)
    {
        int i = Chosen.SelectedIndex;
        if (i < 0)
            return;
        int j = i + d;
        // Ignores moves past either end; Up on index 0 gives j = -1.
        if (j < 0 || j >= _chosen.Count)
            return;
        _chosen.Move(i, j);
        // Reselecting the moved row lets repeated clicks keep moving the same column.
        Chosen.SelectedIndex = j;
    }

    private void Remove_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Chosen.SelectedItem is not HubColumn c)
            return;
        // Clearing Selected removes the column through Item_Changed. Only a column with no Item is
        // removed directly.
        var it = _all.FirstOrDefault(x => Key(x.Column) == Key(c));
        if (it != null)
            it.Selected = false; // syncs the chosen list
        else
            _chosen.Remove(c);

        UpdateSummary();
    }

    private void Reset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Clearing each flag removes its column, and Clear drops anything left over. Re-ticking
        // then appends the columns in _initial's order, which restores the original layout.
        foreach (var i in _all)
            i.Selected = false;
        _chosen.Clear();
        foreach (var c in _initial)
        {
            var i = _all.FirstOrDefault(x => Key(x.Column) == Key(c));
            if (i != null)
                i.Selected = true;
        }

        UpdateSummary();
    }

    private void Apply_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Result = _chosen.ToList();
        DialogResult = true;
    }

    private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => DialogResult = false;

    /// <summary>One row in the picker — a column plus its selection state.</summary>
    public partial class Item : ObservableObject
    {
        [ObservableProperty] private bool _selected;

        public HubColumn Column { get; set; }

        /// <summary>
        /// The prefix gives type parameters their own groups, apart from instance groups with the
        /// same name.
        /// </summary>
        public string GroupName => Column.IsType ? "Type · " + Column.Group : Column.Group;

        /// <summary>
        /// Type parameters always show as read-only, for example "Length · read-only".
        /// </summary>
        public string Meta => (string.IsNullOrEmpty(Column.DataType) ? "" : Column.DataType + " · ")
                              + (Column.IsReadOnly || Column.IsType ? "read-only" : "editable");
    }
}
