// Stand-in for Revit's API: FilteredElementCollector and filters, filtering the model for real.
namespace Autodesk.Revit.DB
{
    public abstract class ElementFilter
    {
        public abstract bool PassesFilter(Element e);
    }

    public class ElementMulticategoryFilter : ElementFilter
    {
        readonly HashSet<ElementId> _cats;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> cats) { _cats = cats.Select(c => new ElementId(c)).ToHashSet(); }
        public override bool PassesFilter(Element e) => e.Category != null && _cats.Contains(e.Category.Id);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        IEnumerable<Element> _items;

        /// <summary>
        /// This collector can be read with no filter applied, and it then yields every element.
        /// Revit throws an InvalidOperationException when a collector with no filter is iterated.
        /// </summary>
        public FilteredElementCollector(Document doc) { _items = doc.Elements; }

        /// <summary>What the view shows: its own view-specific elements and the model elements it doesn't hide.</summary>
        public FilteredElementCollector(Document doc, ElementId viewId)
        {
            var view = doc.GetElement(viewId) as View ?? throw new Autodesk.Revit.Exceptions.ArgumentException("viewId is not a view");
            _items = doc.Elements.Where(e => view.Shows(e));
        }

        FilteredElementCollector Where(Func<Element, bool> f) { _items = _items.Where(f).ToList(); return this; }

        public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory bic) { var id = new ElementId(bic); return Where(e => e.Category?.Id == id); }
        public FilteredElementCollector OfCategoryId(ElementId id) => Where(e => e.Category?.Id == id);
        public FilteredElementCollector WhereElementIsElementType() => Where(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => e is not ElementType);
        public FilteredElementCollector WherePasses(ElementFilter f) => Where(f.PassesFilter);

        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();
        public int GetElementCount() => _items.Count();
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
