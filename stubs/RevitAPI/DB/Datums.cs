// Stand-in for Revit's API: grids and levels as datum planes, with model extents and per-view
// (view-specific) extents. A datum's curve is plain data; the stand-in keeps each view's own curve
// and end settings and copies them when they are propagated.
namespace Autodesk.Revit.DB
{
    public enum DatumEnds { End0, End1 }
    public enum DatumExtentType { Model, ViewSpecific }

    public partial class DatumPlane : Element
    {
        Dictionary<ElementId, Curve> _viewCurves = new();
        Dictionary<(ElementId, DatumEnds), DatumExtentType> _ends = new();
        public DatumPlane(Document doc) : base(doc) { }

        /// <summary>The datum's model curve (a grid's line; a level's line as drawn, set as data).</summary>
        public virtual Curve ModelCurve { get; set; }

        public DatumExtentType GetDatumExtentTypeInView(DatumEnds end, View view) =>
            _ends.TryGetValue((view.Id, end), out var t) ? t : DatumExtentType.Model;

        public void SetDatumExtentType(DatumEnds end, View view, DatumExtentType type)
        {
            var ends = new Dictionary<(ElementId, DatumEnds), DatumExtentType>(_ends) { [(view.Id, end)] = type };
            var curves = new Dictionary<ElementId, Curve>(_viewCurves);
            if (type == DatumExtentType.ViewSpecific && !curves.ContainsKey(view.Id) && ModelCurve != null) curves[view.Id] = ModelCurve;
            Change((_ends, _viewCurves), v => (_ends, _viewCurves) = v, (ends, curves));
        }

        public IList<Curve> GetCurvesInView(DatumExtentType type, View view)
        {
            var c = type == DatumExtentType.ViewSpecific && _viewCurves.TryGetValue(view.Id, out var vc) ? vc : ModelCurve;
            return c == null ? new List<Curve>() : new List<Curve> { c };
        }

        /// <summary>The new curve must run along the datum's line; a view-specific one needs both ends view-specific in that view.</summary>
        public void SetCurveInView(DatumExtentType type, View view, Curve curve)
        {
            if (ModelCurve is Line m && curve is Line l && m.Direction.CrossProduct(l.Direction).GetLength() > 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not parallel to the datum.");
            if (type == DatumExtentType.Model) { SetModelCurve(curve); return; }
            if (GetDatumExtentTypeInView(DatumEnds.End0, view) != DatumExtentType.ViewSpecific || GetDatumExtentTypeInView(DatumEnds.End1, view) != DatumExtentType.ViewSpecific)
                throw new Autodesk.Revit.Exceptions.ArgumentException("The datum's ends are not view-specific in this view.");
            var curves = new Dictionary<ElementId, Curve>(_viewCurves) { [view.Id] = curve };
            Change(_viewCurves, v => _viewCurves = v, curves);
        }

        protected virtual void SetModelCurve(Curve curve) { var old = ModelCurve; Change(old, v => ModelCurve = v, curve); }

        /// <summary>Other views of the same view type that show the datum.</summary>
        public ISet<ElementId> GetPropagationViews(View view) =>
            Document.Elements.OfType<View>().Where(v => v.Id != view.Id && !v.IsTemplate && v.ViewType == view.ViewType && v.Shows(this))
                .Select(v => v.Id).ToHashSet();

        /// <summary>Copies this view's extents and end settings to each of the views.</summary>
        public void PropagateToViews(View view, ISet<ElementId> parallelViews)
        {
            var allowed = GetPropagationViews(view);
            if (parallelViews.Any(id => !allowed.Contains(id))) throw new Autodesk.Revit.Exceptions.ArgumentException("A view cannot receive the datum's extents.");
            var ends = new Dictionary<(ElementId, DatumEnds), DatumExtentType>(_ends);
            var curves = new Dictionary<ElementId, Curve>(_viewCurves);
            foreach (var id in parallelViews)
            {
                foreach (var end in new[] { DatumEnds.End0, DatumEnds.End1 }) ends[(id, end)] = GetDatumExtentTypeInView(end, view);
                if (_viewCurves.TryGetValue(view.Id, out var c)) curves[id] = c; else curves.Remove(id);
            }
            Change((_ends, _viewCurves), v => (_ends, _viewCurves) = v, (ends, curves));
        }
    }

    public partial class Grid : DatumPlane
    {
        public Grid(Document doc) : base(doc) { }
        public Curve Curve { get => ModelCurve; set => ModelCurve = value; }

        /// <summary>Grid names are unique in the model.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.Contains(this) && Document.Elements.OfType<Grid>().Any(g => g != this && g.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
                base.Name = value;
            }
        }

        /// <summary>A grid on the line, named with the next free number.</summary>
        public static Grid Create(Document doc, Line line)
        {
            doc.Modify();
            var names = doc.Elements.OfType<Grid>().Select(g => g.Name).ToHashSet();
            int n = 1;
            while (names.Contains(n.ToString())) n++;
            return doc.Add(new Grid(doc) { Category = Category.GetCategory(doc, BuiltInCategory.OST_Grids), Name = n.ToString(), Curve = line });
        }
    }

    public partial class Level
    {
        /// <summary>Level names are unique in the model.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.Contains(this) && Document.Elements.OfType<Level>().Any(l => l != this && l.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name is already in use.");
                base.Name = value;
            }
        }
    }
}
