// Stand-in for Revit's API: per-view element graphic overrides, crop boxes, isometric 3D views
// with section boxes, default element types and fill patterns. Boxes are plain data.
namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup { ViewType3D, ViewTypeFloorPlan, ViewTypeCeilingPlan, ViewTypeSection }
    public enum FillPatternTarget { Drafting }

    /// <summary>One element's overrides in a view; unset values are null.</summary>
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings() { }
        public OverrideGraphicSettings(OverrideGraphicSettings o)
        {
            ProjectionLineColor = o.ProjectionLineColor; SurfaceForegroundPatternId = o.SurfaceForegroundPatternId;
            SurfaceForegroundPatternColor = o.SurfaceForegroundPatternColor; Transparency = o.Transparency; Halftone = o.Halftone;
        }
        public Color ProjectionLineColor { get; private set; }
        public ElementId SurfaceForegroundPatternId { get; private set; } = ElementId.InvalidElementId;
        public Color SurfaceForegroundPatternColor { get; private set; }
        public int Transparency { get; private set; }
        public bool Halftone { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color c) { ProjectionLineColor = c; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color c) { SurfaceForegroundPatternColor = c; return this; }
        /// <summary>
        /// The cut pattern and cut colour setters ignore their argument and store nothing, unlike
        /// Revit, where they set the cut foreground pattern.
        /// </summary>
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) => this;
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color c) => this;
        public OverrideGraphicSettings SetSurfaceTransparency(int t)
        {
            if (t < 0 || t > 100) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Transparency must be 0 to 100.");
            Transparency = t; return this;
        }
        public OverrideGraphicSettings SetHalftone(bool on) { Halftone = on; return this; }
    }

    public partial class View
    {
        Dictionary<ElementId, OverrideGraphicSettings> _overrides = new();
        BoundingBoxXYZ _crop = new();
        bool _cropActive;

        public OverrideGraphicSettings GetElementOverrides(ElementId id) =>
            new(_overrides.TryGetValue(id, out var o) ? o : new OverrideGraphicSettings());

        /// <summary>Refused for types, views and another view's own annotation.</summary>
        public void SetElementOverrides(ElementId id, OverrideGraphicSettings settings)
        {
            var e = Document.GetElement(id);
            if (e == null || e is ElementType || e is View || (e.ViewSpecific && e.OwnerViewId != Id))
                throw new Autodesk.Revit.Exceptions.ArgumentException("The element cannot have overrides in this view.");
            var next = new Dictionary<ElementId, OverrideGraphicSettings>(_overrides) { [id] = new OverrideGraphicSettings(settings) };
            Change(_overrides, v => _overrides = v, next);
        }

        public BoundingBoxXYZ CropBox { get => _crop; set => Change(_crop, v => _crop = v, value); }
        public bool CropBoxActive { get => _cropActive; set => Change(_cropActive, v => _cropActive = v, value); }
    }

    public partial class View3D
    {
        BoundingBoxXYZ _section;
        public BoundingBoxXYZ GetSectionBox() => _section;
        public void SetSectionBox(BoundingBoxXYZ box) => Change(_section, v => _section = v, box);

        /// <summary>A new isometric view of the 3D view family type, with a free "3D View n" name.</summary>
        public static View3D CreateIsometric(Document doc, ElementId viewFamilyTypeId)
        {
            if (doc.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional })
                throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a 3D view family type.");
            doc.Modify();
            var names = doc.Elements.OfType<View3D>().Select(v => v.Name).ToHashSet();
            int n = 1;
            while (names.Contains("3D View " + n)) n++;
            var v = new View3D(doc) { Category = Category.GetCategory(doc, BuiltInCategory.OST_Views), Name = "3D View " + n };
            v.SetTypeIdInternal(viewFamilyTypeId);
            return doc.Add(v);
        }
    }

    public partial class Document
    {
        /// <summary>The model's first view type of the group's view family.</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group)
        {
            var family = group switch
            {
                ElementTypeGroup.ViewType3D => ViewFamily.ThreeDimensional, ElementTypeGroup.ViewTypeFloorPlan => ViewFamily.FloorPlan,
                ElementTypeGroup.ViewTypeCeilingPlan => ViewFamily.CeilingPlan, ElementTypeGroup.ViewTypeSection => ViewFamily.Section,
                _ => ViewFamily.Elevation,
            };
            // This stub takes the first view type of the family found in the model, unlike Revit,
            // which returns the type set as that group's default.
            return Elements.OfType<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == family)?.Id ?? ElementId.InvalidElementId;
        }
    }

    public class FillPattern
    {
        /// <summary>
        /// The name argument is dropped and the pattern has no name, unlike Revit's FillPattern,
        /// which keeps it.
        /// </summary>
        public FillPattern(string name, FillPatternTarget target, bool solid) { Target = target; IsSolidFill = solid; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }

    public partial class FillPatternElement : Element
    {
        public FillPatternElement(Document doc) : base(doc) { }
        public FillPattern Pattern { get; set; }
        public FillPattern GetFillPattern() => Pattern;
        public static FillPatternElement GetFillPatternElementByName(Document doc, FillPatternTarget target, string name) =>
            doc.Elements.OfType<FillPatternElement>().FirstOrDefault(f => f.Name == name && f.Pattern?.Target == target);
    }
}
