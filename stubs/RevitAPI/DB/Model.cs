// Stand-in for Revit's API: the element kinds of the model (types, families, levels, views, phases,
// worksets). Members beyond these are added per use in partial files beside this one.
namespace Autodesk.Revit.DB
{
    public partial class ElementType : Element
    {
        public ElementType(Document doc) : base(doc) { }
        public virtual string FamilyName { get; set; } = "";
        public virtual ElementType Duplicate(string name)
        {
            if (Document.Elements.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name && t.FamilyName == FamilyName))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
            Document.Modify();
            var copy = CloneInto(Document);
            copy.Name = name;
            return Document.Add(copy);
        }

        /// <summary>A fresh element of the same kind carrying copies of this one's parameters.</summary>
        internal ElementType CloneInto(Document doc)
        {
            var copy = (ElementType)Activator.CreateInstance(GetType(), doc);
            copy.Category = Category;
            copy.FamilyName = FamilyName;
            copy.SetTypeIdInternal(GetTypeId());
            copy.Name = Name;
            foreach (var p in Parameters) copy.AddParameter(p.CopyUnbound());
            return copy;
        }
    }

    public partial class Family : Element
    {
        public Family(Document doc) : base(doc) { }
        public ISet<ElementId> GetFamilySymbolIds() =>
            Document.Elements.OfType<FamilySymbol>().Where(s => s.Family == this).Select(s => s.Id).ToHashSet();
    }

    public partial class FamilySymbol : ElementType
    {
        public FamilySymbol(Document doc) : base(doc) { }
        public Family Family { get; set; }
        public override string FamilyName { get => Family?.Name ?? base.FamilyName; set => base.FamilyName = value; }
        public bool IsActive { get; private set; } = true;
        public void Activate() { IsActive = true; }
    }

    public partial class FamilyInstance : Element
    {
        public FamilyInstance(Document doc) : base(doc) { }
        public FamilySymbol Symbol => Document?.GetElement(GetTypeId()) as FamilySymbol;
        public Element Host { get; set; }
        public bool FacingFlipped { get; set; }
    }

    public partial class Level : DatumPlane
    {
        double _elevation;
        public Level(Document doc) : base(doc) { }
        public double Elevation { get => _elevation; set => Change(_elevation, v => _elevation = v, value); }
        public static Level Create(Document doc, double elevation)
        {
            doc.Modify();
            var level = new Level(doc) { Elevation = elevation, Category = Category.GetCategory(doc, BuiltInCategory.OST_Levels), Name = "Level " + (doc.Elements.OfType<Level>().Count() + 1) };
            // A new level is a building story and not structural.
            level.AddParameter(new Parameter("Building Story", StorageType.Integer, false, BuiltInParameter.LEVEL_IS_BUILDING_STORY, SpecTypeId.YesNo)).Init(1);
            level.AddParameter(new Parameter("Structural", StorageType.Integer, false, BuiltInParameter.LEVEL_IS_STRUCTURAL, SpecTypeId.YesNo)).Init(0);
            return doc.Add(level);
        }
    }

    public partial class Phase : Element
    {
        public Phase(Document doc) : base(doc) { }
    }

    public class PhaseArray : List<Phase>
    {
        public PhaseArray(IEnumerable<Phase> p) : base(p) { }
        public int Size => Count;
        public Phase get_Item(int i) => this[i];
    }

    public partial class Revision : Element
    {
        public Revision(Document doc) : base(doc) { }
        string _description, _date;
        public int SequenceNumber { get; set; }
        public string Description { get => _description; set => Change(_description, v => _description = v, value); }
        public string RevisionDate { get => _date; set => Change(_date, v => _date = v, value); }
        public bool Issued { get; set; }
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        public static readonly WorksetId InvalidWorksetId = new(-1);
        public WorksetId(int value) { IntegerValue = value; }
        public int IntegerValue { get; }
        public bool Equals(WorksetId o) => o is not null && o.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => obj is WorksetId o && Equals(o);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    public enum WorksetKind { UserWorkset, FamilyWorkset, StandardWorkset, ViewWorkset, OtherWorkset }

    public class Workset
    {
        public Workset(WorksetId id, string name, WorksetKind kind = WorksetKind.UserWorkset) { Id = id; Name = name; Kind = kind; }
        public WorksetId Id { get; }
        public string Name { get; set; }
        public WorksetKind Kind { get; }
        public string Owner { get; set; } = "";
    }

    public partial class Document
    {
        public List<Workset> Worksets { get; } = new();
    }

    public class FilteredWorksetCollector : IEnumerable<Workset>
    {
        IEnumerable<Workset> _items;
        public FilteredWorksetCollector(Document doc) { _items = doc.Worksets; }
        public FilteredWorksetCollector OfKind(WorksetKind kind) { _items = _items.Where(w => w.Kind == kind).ToList(); return this; }
        public IEnumerator<Workset> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum CheckoutStatus { OwnedByCurrentUser, OwnedByOtherUser, NotOwned }

    public class WorksharingTooltipInfo
    {
        public string Owner { get; set; } = "";
    }

    /// <summary>Who owns an element in a workshared model: the stand-in keeps owners per element id.</summary>
    public static class WorksharingUtils
    {
        public static string CurrentUser { get; set; } = Environment.UserName;
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Document, Dictionary<ElementId, string>> Owners = new();
        public static void SetOwner(Document doc, ElementId id, string user) => Owners.GetOrCreateValue(doc)[id] = user;
        static string Owner(Document doc, ElementId id) => Owners.GetOrCreateValue(doc).TryGetValue(id, out var u) ? u : "";
        public static CheckoutStatus GetCheckoutStatus(Document doc, ElementId id)
        {
            var o = Owner(doc, id);
            return o.Length == 0 ? CheckoutStatus.NotOwned : o == CurrentUser ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document doc, ElementId id) => new() { Owner = Owner(doc, id) };
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Material : Element
    {
        public Material(Document doc) : base(doc) { }
    }
}
