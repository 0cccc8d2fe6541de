// Stand-in for Revit's API: the layered (compound) structure of host types such as wall types.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Only three functions exist here. Revit's enum also has others, such as Substrate,
    /// Insulation, Finish2 and Membrane.
    /// </summary>
    public enum MaterialFunctionAssignment { None, Structure, Finish1 }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        { Width = width; Function = function; MaterialId = materialId; }
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    /// <summary>Layers from exterior to interior.</summary>
    public class CompoundStructure
    {
        readonly List<CompoundStructureLayer> _layers;
        CompoundStructure(IEnumerable<CompoundStructureLayer> layers) { _layers = layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList(); }
        public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers) => new(layers);
        public IList<CompoundStructureLayer> GetLayers() => new CompoundStructure(_layers)._layers;
        public int LayerCount => _layers.Count;
        public ElementId GetMaterialId(int layerIdx) => _layers[layerIdx].MaterialId;
        public void SetMaterialId(int layerIdx, ElementId materialId) => _layers[layerIdx].MaterialId = materialId;
        public double GetWidth() => _layers.Sum(l => l.Width);
        internal CompoundStructure Copy() => new(_layers);
    }

    public partial class HostObjAttributes : ElementType
    {
        CompoundStructure _structure;
        public HostObjAttributes(Document doc) : base(doc) { }
        /// <summary>A copy of the type's layers; null for a type without layers.</summary>
        public CompoundStructure GetCompoundStructure() => _structure?.Copy();
        public void SetCompoundStructure(CompoundStructure structure) => Change(_structure, v => _structure = v, structure.Copy());
    }
}
