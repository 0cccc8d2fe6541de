// Stand-in for Revit's API: sheets, viewports, schedule instances, revisions on sheets, view
// duplication and templates, view family types and plan creation. Placement and outlines are plain
// data; the rules Revit enforces (unique names and numbers, one sheet per view) are kept.
namespace Autodesk.Revit.DB
{
    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        /// <summary>
        /// Min and Max are read-only in this stub, whereas Revit's BoundingBoxUV lets both be set
        /// after construction.
        /// </summary>
        public UV Min { get; }
        public UV Max { get; }
    }

    public partial class View
    {
        ElementId _primary = ElementId.InvalidElementId;

        public Level GenLevel => Document?.GetElement(LevelId) as Level;

        /// <summary>View names are unique among views of one view type (sheets and templates aside).</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (this is not ViewSheet && Document != null && Document.Contains(this)
                    && Document.Elements.OfType<View>().Any(v => v != this && v is not ViewSheet && v.ViewType == ViewType && v.IsTemplate == IsTemplate && v.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("Name must be unique.");
                base.Name = value;
            }
        }

        public ElementId GetPrimaryViewId() => _primary;
        public ICollection<ElementId> GetDependentViewIds() =>
            Document.Elements.OfType<View>().Where(v => v._primary == Id).Select(v => v.Id).ToList();

        public bool CanViewBeDuplicated(ViewDuplicateOption option)
        {
            if (IsTemplate || ViewType is ViewType.Undefined or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal) return false;
            if (option == ViewDuplicateOption.Duplicate) return true;
            if (option == ViewDuplicateOption.WithDetailing) return ViewType is not (ViewType.Schedule or ViewType.DrawingSheet);
            return _primary == ElementId.InvalidElementId && ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.AreaPlan
                or ViewType.EngineeringPlan or ViewType.Elevation or ViewType.Section or ViewType.Detail;
        }

        /// <summary>A copy of the view's settings; with detailing its view-specific elements are copied too.</summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            if (!CanViewBeDuplicated(option)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view cannot be duplicated this way.");
            Document.Modify();
            var copy = (View)Activator.CreateInstance(GetType(), Document);
            copy.Category = Category;
            copy.ViewType = ViewType;
            copy._scale = _scale; copy._detail = _detail; copy._discipline = _discipline; copy._template = _template;
            copy.LevelId = LevelId;
            if (option == ViewDuplicateOption.AsDependent) copy._primary = Id;
            string stem = Name + (option == ViewDuplicateOption.AsDependent ? " - Dependent " : " Copy ");
            var names = Document.Elements.OfType<View>().Where(v => v.ViewType == ViewType).Select(v => v.Name).ToHashSet();
            int n = 1;
            while (names.Contains(stem + n)) n++;
            copy.Name = stem + n;
            Document.Add(copy);
            if (option == ViewDuplicateOption.WithDetailing)
                foreach (var e in Document.Elements.Where(e => e.OwnerViewId == Id && e is not Viewport).ToList())
                {
                    var c = (Element)Activator.CreateInstance(e.GetType(), Document);
                    c.Category = e.Category; c.Name = e.Name; c.SetTypeIdInternal(e.GetTypeId());
                    c.Location = e.Location switch { LocationCurve lc => new LocationCurve(lc.Curve), LocationPoint lp => new LocationPoint(lp.Point, lp.Rotation), _ => null }; c.BoundingBox = e.BoundingBox; c.OwnerViewId = copy.Id;
                    foreach (var p in e.Parameters) c.AddParameter(p.CopyUnbound());
                    Document.Add(c);
                }
            return copy.Id;
        }

        /// <summary>A template fits a view of its own view type.</summary>
        public bool IsValidViewTemplate(ElementId templateId) =>
            Document.GetElement(templateId) is View t && t.IsTemplate && t.ViewType == ViewType;
    }

    public partial class ViewSheet
    {
        List<ElementId> _additional = new();

        /// <summary>
        /// This can be set here, whereas in Revit IsPlaceholder is read-only and placeholder sheets
        /// come from ViewSheet.CreatePlaceholder.
        /// </summary>
        public bool IsPlaceholder { get; set; }

        /// <summary>The sheet's outline in sheet coordinates: plain data, none unless set.</summary>
        public BoundingBoxUV Outline { get; set; }

        public static ViewSheet Create(Document doc, ElementId titleBlockTypeId)
        {
            if (titleBlockTypeId != ElementId.InvalidElementId && doc.GetElement(titleBlockTypeId) is not FamilySymbol { Category.BuiltInCategory: BuiltInCategory.OST_TitleBlocks })
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a title block.");
            doc.Modify();
            var taken = doc.Elements.OfType<ViewSheet>().Select(s => s.SheetNumber).ToHashSet(StringComparer.OrdinalIgnoreCase);
            int n = 1;
            while (taken.Contains("S" + n)) n++;
            var sheet = doc.Add(new ViewSheet(doc) { Category = Category.GetCategory(doc, BuiltInCategory.OST_Sheets), Name = "Unnamed", SheetNumber = "S" + n });
            if (titleBlockTypeId != ElementId.InvalidElementId)
            {
                var tb = new FamilyInstance(doc) { Category = Category.GetCategory(doc, BuiltInCategory.OST_TitleBlocks), OwnerViewId = sheet.Id };
                tb.SetTypeIdInternal(titleBlockTypeId);
                doc.Add(tb);
            }
            return sheet;
        }

        public ISet<ElementId> GetAllViewports() =>
            Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToHashSet();

        public IList<ElementId> GetAdditionalRevisionIds() => _additional.ToList();

        public void SetAdditionalRevisionIds(ICollection<ElementId> ids)
        {
            if (ids.Any(id => Document.GetElement(id) is not Revision)) throw new Autodesk.Revit.Exceptions.ArgumentException("Not a revision.");
            Change(_additional, v => _additional = v, ids.Distinct().ToList());
        }

        /// <summary>Additional revisions plus those of revision clouds on the sheet or in the views placed on it, in sequence order.</summary>
        public IList<ElementId> GetAllRevisionIds()
        {
            var owners = GetAllViewports().Select(id => ((Viewport)Document.GetElement(id)).ViewId).Append(Id).ToHashSet();
            return _additional.Concat(Document.Elements.OfType<RevisionCloud>().Where(c => owners.Contains(c.OwnerViewId)).Select(c => c.RevisionId))
                .Distinct().Select(Document.GetElement).OfType<Revision>().OrderBy(r => r.SequenceNumber).Select(r => r.Id).ToList();
        }
    }

    public partial class RevisionCloud : Element
    {
        ElementId _revision = ElementId.InvalidElementId;
        public RevisionCloud(Document doc) : base(doc) { }
        public ElementId RevisionId { get => _revision; set => Change(_revision, v => _revision = v, value); }
    }

    /// <summary>A view placed on a sheet; its box centre is plain data in sheet coordinates.</summary>
    public partial class Viewport : Element
    {
        XYZ _centre = XYZ.Zero;
        public Viewport(Document doc) : base(doc) { }
        /// <summary>
        /// ViewId and SheetId can be set in this stub, whereas in Revit both are read-only and
        /// fixed when Viewport.Create places the view.
        /// </summary>
        public ElementId ViewId { get; set; } = ElementId.InvalidElementId;
        public ElementId SheetId { get => OwnerViewId; set => OwnerViewId = value; }
        public XYZ GetBoxCenter() => _centre;
        public void SetBoxCenter(XYZ p) => Change(_centre, v => _centre = v, p);

        /// <summary>A view that is not a sheet, template or schedule, and not yet on any sheet (legends may repeat).</summary>
        public static bool CanAddViewToSheet(Document doc, ElementId sheetId, ElementId viewId)
        {
            if (doc.GetElement(sheetId) is not ViewSheet || doc.GetElement(viewId) is not View v) return false;
            if (v is ViewSheet || v.IsTemplate || v.ViewType is ViewType.Schedule or ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal) return false;
            return v.ViewType == ViewType.Legend || !doc.Elements.OfType<Viewport>().Any(p => p.ViewId == viewId);
        }

        public static Viewport Create(Document doc, ElementId sheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(doc, sheetId, viewId)) throw new Autodesk.Revit.Exceptions.ArgumentException("The view cannot be added to the sheet.");
            doc.Modify();
            return doc.Add(new Viewport(doc) { Category = Category.GetCategory(doc, BuiltInCategory.OST_Viewports), OwnerViewId = sheetId, ViewId = viewId, _centre = point });
        }
    }

    /// <summary>A schedule placed on a sheet: the sheet is its owner view.</summary>
    public partial class ScheduleSheetInstance : Element
    {
        public ScheduleSheetInstance(Document doc) : base(doc) { }
        /// <summary>
        /// ScheduleId can be set here, whereas Revit's ScheduleSheetInstance exposes it read-only.
        /// </summary>
        public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
        /// <summary>Whether this is the revision schedule of a title block (plain data).</summary>
        public bool IsTitleblockRevisionSchedule { get; set; }
    }

    public partial class ViewFamilyType : ElementType
    {
        public ViewFamilyType(Document doc) : base(doc) { }
        /// <summary>
        /// This can be set in this stub, whereas Revit's ViewFamilyType.ViewFamily is read-only.
        /// </summary>
        public ViewFamily ViewFamily { get; set; }
    }

    public partial class ViewPlan
    {
        /// <summary>A floor or ceiling plan of the level, named after it (a counter when taken).</summary>
        public static ViewPlan Create(Document doc, ElementId viewFamilyTypeId, ElementId levelId)
        {
            // Area plan types pass this check here and yield an area plan, whereas Revit's
            // ViewPlan.Create rejects them and area plans come from ViewPlan.CreateAreaPlan.
            if (doc.GetElement(viewFamilyTypeId) is not ViewFamilyType t || t.ViewFamily is not (ViewFamily.FloorPlan or ViewFamily.CeilingPlan or ViewFamily.StructuralPlan or ViewFamily.AreaPlan))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The view family type is not a plan type.");
            if (doc.GetElement(levelId) is not Level level) throw new Autodesk.Revit.Exceptions.ArgumentException("The level does not exist.");
            doc.Modify();
            var type = t.ViewFamily switch { ViewFamily.CeilingPlan => ViewType.CeilingPlan, ViewFamily.AreaPlan => ViewType.AreaPlan, ViewFamily.StructuralPlan => ViewType.EngineeringPlan, _ => ViewType.FloorPlan };
            var names = doc.Elements.OfType<View>().Where(v => v.ViewType == type).Select(v => v.Name).ToHashSet();
            string name = level.Name;
            for (int i = 1; names.Contains(name); i++) name = level.Name + "(" + i + ")";
            var plan = new ViewPlan(doc) { Category = Category.GetCategory(doc, BuiltInCategory.OST_Views), ViewType = type, LevelId = levelId, Name = name };
            plan.SetTypeIdInternal(viewFamilyTypeId);
            return doc.Add(plan);
        }
    }
}
