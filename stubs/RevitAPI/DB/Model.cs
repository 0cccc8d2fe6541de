// Stand-in for Revit's API: the element kinds of the model (types, families, levels, views, phases,
// worksets). Members beyond these are added per use in partial files beside this one.
namespace Autodesk.Revit.DB
{
    public partial class ElementType : Element
    {
        public ElementType(Document doc) : base(doc) { }
        public virtual string FamilyName { get; set; } = "";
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
        /// <summary>
        /// IsActive starts true and nothing sets it false, so Activate changes nothing in this
        /// stub, unlike Revit, where a symbol can be inactive until activated.
        /// </summary>
        public bool IsActive { get; private set; } = true;
        public void Activate() { IsActive = true; }
    }

    public partial class FamilyInstance : Element
    {
        public FamilyInstance(Document doc) : base(doc) { }
        public FamilySymbol Symbol => Document?.GetElement(GetTypeId()) as FamilySymbol;
        public Element Host { get; set; }
    }

    public partial class Level : DatumPlane
    {
        double _elevation;
        public Level(Document doc) : base(doc) { }
        public double Elevation { get => _elevation; set => Change(_elevation, v => _elevation = v, value); }
        /// <summary>Height of the level's elevation base (project base or survey point) above the internal origin (plain data).</summary>
        public double ElevationBaseHeight { get; set; }
        /// <summary>The elevation from the internal origin, whatever the elevation base.</summary>
        public double ProjectElevation => Elevation + ElevationBaseHeight;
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
    }

    public partial class Revision : Element
    {
        public Revision(Document doc) : base(doc) { }
        string _description, _date;
        public int SequenceNumber { get; set; }
        public string Description { get => _description; set => Change(_description, v => _description = v, value); }
        public string RevisionDate { get => _date; set => Change(_date, v => _date = v, value); }
    }

    public class WorksetId : IEquatable<WorksetId>
    {
        public WorksetId(int value) { IntegerValue = value; }
        public int IntegerValue { get; }
        public bool Equals(WorksetId o) => o is not null && o.IntegerValue == IntegerValue;
        public override bool Equals(object obj) => obj is WorksetId o && Equals(o);
        public override int GetHashCode() => IntegerValue;
        public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
        public override string ToString() => IntegerValue.ToString();
    }

    /// <summary>
    /// Only user worksets exist here, unlike Revit, which also has family, view and standard
    /// worksets.
    /// </summary>
    public enum WorksetKind { UserWorkset }

    public class Workset
    {
        public Workset(WorksetId id, string name, WorksetKind kind = WorksetKind.UserWorkset) { Id = id; Name = name; Kind = kind; }
        public WorksetId Id { get; }
        public string Name { get; set; }
        public WorksetKind Kind { get; }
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

    /// <summary>
    /// This stub lacks Revit's OwnedByCurrentUser status.
    /// </summary>
    public enum CheckoutStatus { OwnedByOtherUser, NotOwned }

    public class WorksharingTooltipInfo
    {
        /// <summary>
        /// Owner is always empty in this stub, unlike Revit, which gives the owning user's name.
        /// </summary>
        public string Owner { get; } = "";
    }

    /// <summary>Who owns an element in a workshared model: the stand-in has one user and no one borrows elements.</summary>
    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document doc, ElementId id) => CheckoutStatus.NotOwned;
        public static WorksharingTooltipInfo GetWorksharingTooltipInfo(Document doc, ElementId id) => new();
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Material : Element
    {
        public Material(Document doc) : base(doc) { }
    }
}
