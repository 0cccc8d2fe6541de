// Stand-in for Revit's API: views and sheets. A view shows its own view-specific elements and the
// model elements it doesn't hide.
namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, DraftingView, Legend, SystemBrowser, EngineeringPlan, AreaPlan, Section, Detail, ColumnSchedule, PanelSchedule, Internal }
    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum ViewFamily { Invalid, ThreeDimensional, FloorPlan, CeilingPlan, Elevation, Section, StructuralPlan, AreaPlan }

    public partial class View : Element
    {
        readonly HashSet<ElementId> _hidden = new();
        public View(Document doc) : base(doc) { }
        /// <summary>
        /// Settable here, while in Revit ViewType is read-only and fixed when the view is created.
        /// </summary>
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
        int _scale = 100;
        ViewDetailLevel _detail = ViewDetailLevel.Medium;
        ViewDiscipline _discipline = ViewDiscipline.Architectural;
        ElementId _template = ElementId.InvalidElementId;
        /// <summary>Scale, detail level and discipline refuse a change while a template controls them.</summary>
        public int Scale { get => _scale; set { Controlled(ViewType == ViewType.Schedule); Change(_scale, v => _scale = v, value); } }
        public ViewDetailLevel DetailLevel { get => _detail; set { Controlled(ViewType == ViewType.Schedule); Change(_detail, v => _detail = v, value); } }
        public ViewDiscipline Discipline { get => _discipline; set { Controlled(ViewType is ViewType.DraftingView or ViewType.Legend); Change(_discipline, v => _discipline = v, value); } }
        public ElementId ViewTemplateId { get => _template; set => Change(_template, v => _template = v, value ?? ElementId.InvalidElementId); }
        void Controlled(bool unsupported)
        {
            if (unsupported) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view type does not support this setting.");
            if (_template != ElementId.InvalidElementId) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The setting is controlled by the view template.");
        }
        public bool CanBePrinted => ViewType != ViewType.Schedule && ViewType != ViewType.Internal && ViewType != ViewType.ProjectBrowser && ViewType != ViewType.SystemBrowser;

        /// <summary>True when the view shows the element: its own annotation, or a model element it doesn't hide.</summary>
        public virtual bool Shows(Element e)
        {
            if (e is ElementType || e is View || e.Id == Id) return false;
            if (e.OwnerViewId != ElementId.InvalidElementId) return e.OwnerViewId == Id;
            if (ViewType is ViewType.DrawingSheet or ViewType.Schedule or ViewType.DraftingView or ViewType.Legend) return false;
            return e.Category != null && !_hidden.Contains(e.Id);
        }

        /// <summary>
        /// Any id is accepted here, while Revit throws ArgumentException for an id not in the
        /// document or an element that cannot be hidden in the view.
        /// </summary>
        public void HideElements(ICollection<ElementId> ids) { Document.Modify(); foreach (var id in ids) if (_hidden.Add(id)) Document.Undo(() => _hidden.Remove(id)); }
        public void UnhideElements(ICollection<ElementId> ids) { Document.Modify(); foreach (var id in ids) if (_hidden.Remove(id)) Document.Undo(() => _hidden.Add(id)); }
        public bool IsElementHidden(ElementId id) => _hidden.Contains(id);

        /// <summary>Ids shown while a temporary isolate is on (null when off); it changes no element.</summary>
        public HashSet<ElementId> TemporaryIsolated { get; private set; }
        public void IsolateElementsTemporary(ICollection<ElementId> ids) => TemporaryIsolated = ids.ToHashSet();
        public void DisableTemporaryViewMode(TemporaryViewMode mode) => TemporaryIsolated = null;
        public bool IsInTemporaryViewMode(TemporaryViewMode mode) => TemporaryIsolated != null;
    }

    /// <summary>
    /// Revit's enum has more modes, such as RevealHiddenElements. Only hide/isolate exists here,
    /// and the mode arguments above are ignored.
    /// </summary>
    public enum TemporaryViewMode { TemporaryHideIsolate }

    public partial class Element
    {
        /// <summary>
        /// The view argument is ignored here, while Revit's answer depends on the view.
        /// </summary>
        public bool CanBeHidden(View view) => Category != null && !(this is ElementType) && !(this is View);
        public bool IsHidden(View view) => view.IsElementHidden(Id);
    }

    public partial class ViewPlan : View
    {
        public ViewPlan(Document doc) : base(doc) { }
    }

    public partial class View3D : View
    {
        public View3D(Document doc) : base(doc) { ViewType = ViewType.ThreeD; }
    }

    public partial class ViewSheet : View
    {
        public ViewSheet(Document doc) : base(doc) { ViewType = ViewType.DrawingSheet; }
        string _number;
        /// <summary>Sheet numbers are unique in the model (compared ignoring case).</summary>
        public string SheetNumber
        {
            get => _number;
            set
            {
                if (Document != null && Document.Contains(this) && Document.Elements.OfType<ViewSheet>().Any(s => s != this && string.Equals(s._number, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Sheet number is already in use.");
                Change(_number, v => _number = v, value);
            }
        }
    }

    public partial class ViewSchedule : View
    {
        public ViewSchedule(Document doc) : base(doc) { ViewType = ViewType.Schedule; }
    }
}
