// Stand-in for Revit's API: the document, an in-memory model of elements by id.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        readonly Dictionary<ElementId, Element> _elements = new();
        long _nextId = 1000;
        internal Transaction OpenTransaction;

        public Document(string title = "Model", string pathName = "")
        {
            Title = title;
            PathName = pathName;
            Settings = new Settings(this);
        }

        public string Title { get; set; }
        public string PathName { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsValidObject { get; private set; } = true;
        public bool IsModifiable => OpenTransaction != null;
        public View ActiveView { get; set; }
        public Settings Settings { get; }
        public ForgeTypeId LengthUnit { get; set; } = UnitTypeId.Feet;
        public Units GetUnits() => new(LengthUnit);

        public PhaseArray Phases => new(Elements.OfType<Phase>().OrderBy(p => p.Id.Value));

        public IEnumerable<Element> Elements => _elements.Values.OrderBy(e => e.Id.Value);

        /// <summary>Adds an element with a new id (what Revit's creation calls do).</summary>
        public T Add<T>(T e) where T : Element
        {
            // Add never calls Modify, so it works with no open transaction and then records no
            // undo. Revit's creation calls throw outside a transaction.
            e.Document = this;
            e.Id = new ElementId(_nextId++);
            _elements[e.Id] = e;
            if (OpenTransaction != null) Undo(() => _elements.Remove(e.Id));
            return e;
        }

        public bool Contains(Element e) => e.Id != null && _elements.TryGetValue(e.Id, out var x) && ReferenceEquals(x, e);

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id, out var e) ? e : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(e => e.UniqueId == uniqueId);

        public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            Modify();
            var gone = new List<ElementId>();
            foreach (var id in ids)
            {
                if (!_elements.TryGetValue(id, out var e)) throw new Autodesk.Revit.Exceptions.ArgumentException("The element does not exist: " + id);
                if (e is ElementType && _elements.Values.Any(x => x.GetTypeId() == id))
                    foreach (var user in _elements.Values.Where(x => x.GetTypeId() == id).ToList()) Remove(user, gone);
                Remove(e, gone);
                // Only the instances of a deleted type and the elements owned by a deleted view
                // are removed with it. Revit also deletes other dependents, such as hosted
                // elements, and returns their ids too.
                foreach (var dep in _elements.Values.Where(x => x.OwnerViewId == id).ToList()) Remove(dep, gone);
            }
            return gone;
        }

        void Remove(Element e, List<ElementId> gone)
        {
            if (!_elements.Remove(e.Id)) return;
            gone.Add(e.Id);
            Undo(() => _elements[e.Id] = e);
            // A deleted subcategory leaves its parent's SubCategories.
            foreach (var c in Settings.Categories)
                foreach (var name in c.SubCategories.Keys.Where(n => c.SubCategories[n].Id == e.Id).ToList())
                {
                    var sub = c.SubCategories[name];
                    c.SubCategories.Remove(name);
                    Undo(() => c.SubCategories[name] = sub);
                }
        }

        /// <summary>Refuses a change with no open transaction, as Revit does.</summary>
        public void Modify()
        {
            if (OpenTransaction == null)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
        }

        internal void Undo(Action undo) => OpenTransaction?.UndoLog.Add(undo);
        public override string ToString() => Title;
    }

    public class Settings
    {
        public Settings(Document doc) { Categories = new Categories(doc); }
        public Categories Categories { get; }
    }
}
