// Stand-in for Revit's API: footprint roofs with their sketch edges and the overhang of each edge.
namespace Autodesk.Revit.DB
{
    public class ModelCurveArray : List<ModelCurve> { }

    public class ModelCurveArrArray : List<ModelCurveArray> { }

    public partial class FootPrintRoof : Element
    {
        readonly Dictionary<ModelCurve, double> _overhang = new();
        public FootPrintRoof(Document doc) : base(doc) { }

        /// <summary>The footprint sketch: one loop of edges per profile, set by whoever builds the model.</summary>
        public ModelCurveArrArray Profiles { get; } = new();

        public ModelCurveArrArray GetProfiles()
        {
            var copy = new ModelCurveArrArray();
            foreach (var loop in Profiles) { var l = new ModelCurveArray(); l.AddRange(loop); copy.Add(l); }
            return copy;
        }

        public double get_Overhang(ModelCurve edge) => _overhang.TryGetValue(Edge(edge), out var v) ? v : 0;

        public void set_Overhang(ModelCurve edge, double overhang)
        {
            var e = Edge(edge);
            bool had = _overhang.TryGetValue(e, out var old);
            Change(old, v => _overhang[e] = v, overhang);
            if (!had) Document?.Undo(() => _overhang.Remove(e));
        }

        ModelCurve Edge(ModelCurve edge) => Profiles.Any(l => l.Contains(edge)) ? edge
            : throw new Autodesk.Revit.Exceptions.ArgumentException("The curve is not an edge of the roof's footprint.");
    }
}
