// Stand-in for Revit's API: print sets (ViewSheetSet elements saved through the document's print
// manager), placed views of sheets, viewport outlines, new revisions and schedule definitions
// (fields, filters, sorting) held as plain data.
namespace Autodesk.Revit.DB
{
    public enum PrintRange { Current, Select }

    public class ViewSet : IEnumerable<View>
    {
        readonly List<View> _views = new();
        public bool Insert(View v) { if (_views.Contains(v)) return false; _views.Add(v); return true; }
        public IEnumerator<View> GetEnumerator() => _views.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface IViewSheetSet
    {
        ViewSet Views { get; set; }
    }

    /// <summary>A named, saved set of sheets and views.</summary>
    public partial class ViewSheetSet : Element, IViewSheetSet
    {
        ViewSet _views = new();
        public ViewSheetSet(Document doc) : base(doc) { }
        public ViewSet Views { get => _views; set => Change(_views, v => _views = v, value); }
    }

    /// <summary>The print manager's unsaved current selection.</summary>
    public class InSessionViewSheetSet : IViewSheetSet
    {
        public ViewSet Views { get; set; } = new();
    }

    public class PrintManager
    {
        internal PrintManager(Document doc) { ViewSheetSetting = new ViewSheetSetting(doc); }
        public PrintRange PrintRange { get; set; } = PrintRange.Current;
        public ViewSheetSetting ViewSheetSetting { get; }
    }

    public class ViewSheetSetting
    {
        readonly Document _doc;
        readonly InSessionViewSheetSet _current = new();
        ViewSheetSet _saved;
        internal ViewSheetSetting(Document doc) { _doc = doc; }
        /// <summary>The current selection: made current, a named set lends it its views; only Save and SaveAs write a named set.</summary>
        public IViewSheetSet CurrentViewSheetSet { get => _current; set { _saved = value as ViewSheetSet; _current.Views = value.Views; } }

        /// <summary>Writes the current views into the named set they were taken from.</summary>
        public bool Save()
        {
            if (_saved == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The current set is not a saved set.");
            _doc.Modify();
            _saved.Views = _current.Views;
            return true;
        }

        /// <summary>Saves the current views as a new named set, which becomes the current one.</summary>
        public bool SaveAs(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || _doc.Elements.OfType<ViewSheetSet>().Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is empty or already in use.");
            _doc.Modify();
            var set = _doc.Add(new ViewSheetSet(_doc) { Name = name, Views = _current.Views });
            var old = _saved;
            _doc.Undo(() => _saved = old);
            _saved = set;
            return true;
        }
    }

    public partial class Document
    {
        PrintManager _printManager;
        public PrintManager PrintManager => _printManager ??= new PrintManager(this);
    }

    public partial class ViewSheet
    {
        /// <summary>The views shown by the sheet's viewports (schedules are not among them).</summary>
        public ISet<ElementId> GetAllPlacedViews() =>
            Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId).ToHashSet();
    }

    public partial class Viewport
    {
        /// <summary>The viewport's size on the sheet (plain data); its outline is centred on the box centre.</summary>
        public double BoxWidth { get; set; }
        public double BoxHeight { get; set; }
        public Outline GetBoxOutline()
        {
            var half = new XYZ(BoxWidth / 2, BoxHeight / 2, 0);
            return new Outline(GetBoxCenter() - half, GetBoxCenter() + half);
        }
    }

    public partial class Revision
    {
        /// <summary>A new revision at the end of the sequence.</summary>
        public static Revision Create(Document doc)
        {
            doc.Modify();
            int next = doc.Elements.OfType<Revision>().Select(r => r.SequenceNumber).DefaultIfEmpty(0).Max() + 1;
            return doc.Add(new Revision(doc) { SequenceNumber = next, Name = "Seq. " + next });
        }
    }

    public enum ScheduleFilterType { Equal }
    public enum ScheduleSortOrder { Ascending, Descending }

    public class ScheduleFieldId : IEquatable<ScheduleFieldId>
    {
        public ScheduleFieldId(int value) { IntegerValue = value; }
        public int IntegerValue { get; }
        public bool Equals(ScheduleFieldId o) => o is not null && o.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => obj is ScheduleFieldId o && Equals(o);
        public override int GetHashCode() => IntegerValue;
    }

    public class ScheduleField
    {
        public ScheduleField(ScheduleFieldId id, string name, bool hidden = false) { FieldId = id; _name = name; IsHidden = hidden; }
        readonly string _name;
        public ScheduleFieldId FieldId { get; }
        public bool IsHidden { get; set; }
        public string GetName() => _name;
    }

    /// <summary>A filter on a field with one value of one kind.</summary>
    public class ScheduleFilter
    {
        readonly object _value;
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType type, object value = null) { FieldId = fieldId; FilterType = type; _value = value; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }
        public bool IsStringValue => _value is string;
        public bool IsDoubleValue => _value is double;
        public bool IsIntegerValue => _value is int;
        public bool IsElementIdValue => _value is ElementId;
        public string GetStringValue() => (string)_value;
        public double GetDoubleValue() => (double)_value;
        public int GetIntegerValue() => (int)_value;
        public ElementId GetElementIdValue() => (ElementId)_value;
    }

    public class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId, ScheduleSortOrder order = ScheduleSortOrder.Ascending) { FieldId = fieldId; SortOrder = order; }
        public ScheduleFieldId FieldId { get; }
        public ScheduleSortOrder SortOrder { get; set; }
        public bool ShowHeader { get; set; }
    }

    /// <summary>A schedule's fields, filters and sorting, as data.</summary>
    public class ScheduleDefinition
    {
        readonly List<ScheduleField> _fields = new();
        readonly List<ScheduleFilter> _filters = new();
        readonly List<ScheduleSortGroupField> _sorts = new();
        public bool IsItemized { get; set; } = true;
        public ScheduleField AddField(string name, bool hidden = false) { var f = new ScheduleField(new ScheduleFieldId(_fields.Count), name, hidden); _fields.Add(f); return f; }
        public void AddFilter(ScheduleFilter f) => _filters.Add(f);
        public void AddSortGroupField(ScheduleSortGroupField f) => _sorts.Add(f);
        public int GetFieldCount() => _fields.Count;
        public ScheduleField GetField(int index) => _fields[index];
        public ScheduleField GetField(ScheduleFieldId id) => _fields.FirstOrDefault(f => f.FieldId.Equals(id)) ?? throw new Autodesk.Revit.Exceptions.ArgumentException("No such field.");
        public IList<ScheduleFilter> GetFilters() => _filters.ToList();
        public IList<ScheduleSortGroupField> GetSortGroupFields() => _sorts.ToList();
    }

    public partial class ViewSchedule
    {
        public ScheduleDefinition Definition { get; } = new();
    }
}
