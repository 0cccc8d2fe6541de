// Stand-in for Revit's API: elements of the in-memory model.
namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        readonly List<Parameter> _params = new();
        readonly Dictionary<BuiltInParameter, Parameter> _builtIn = new();
        string _name;
        ElementId _typeId = ElementId.InvalidElementId;
        bool _pinned;

        public Element(Document doc) { Document = doc; }

        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId => "stand-in-" + Id.Value.ToString("x8");
        public bool IsValidObject => Document != null && Document.Contains(this);
        public Category Category { get; set; }
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        ElementId _levelId = ElementId.InvalidElementId;
        /// <summary>The element's level: its level parameter's value when it has one (set through the parameter).</summary>
        public ElementId LevelId { get => LevelParameter?.AsElementId() ?? _levelId; set { if (LevelParameter is { } p) p.Init(value); else _levelId = value; } }
        Parameter LevelParameter => LevelParams.Select(get_Parameter).FirstOrDefault(p => p != null);
        static readonly BuiltInParameter[] LevelParams = { BuiltInParameter.LEVEL_PARAM, BuiltInParameter.ROOF_BASE_LEVEL_PARAM, BuiltInParameter.RBS_START_LEVEL_PARAM,
            BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.FAMILY_BASE_LEVEL_PARAM, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM, BuiltInParameter.WALL_BASE_CONSTRAINT };
        /// <summary>The element's workset: the value of its workset parameter.</summary>
        public WorksetId WorksetId => new(get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM)?.AsInteger() ?? -1);
        Location _location;
        public virtual Location Location { get => _location; set { _location = value; if (value != null) value.Owner = this; } }
        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;
        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Bounding box as plain data, set by whoever builds the model.</summary>
        public BoundingBoxXYZ BoundingBox { get; set; }
        /// <summary>In a view, only what the view shows has a box.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => view == null || view.Shows(this) ? BoundingBox : null;

        /// <summary>A new name given to an element of the model may not hold any of \ : { } [ ] | ; &lt; &gt; ? ` ~.</summary>
        public virtual string Name
        {
            get => _name ?? "";
            set
            {
                if (value != null && Document != null && Document.Contains(this) && value.IndexOfAny(@"\:{}[]|;<>?`~".ToCharArray()) >= 0)
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name contains a character that is not allowed.");
                Change(_name, v => _name = v, value);
            }
        }

        public bool Pinned
        {
            get => _pinned;
            set => Change(_pinned, v => _pinned = v, value);
        }

        /// <summary>Changes a value of an element of the model inside the open transaction, recording its undo.</summary>
        protected internal void Change<T>(T old, Action<T> set, T value)
        {
            if (Document != null && Document.Contains(this))
            {
                Document.Modify();
                Document.Undo(() => set(old));
            }
            set(value);
        }

        public ElementId GetTypeId() => _typeId;
        public void SetTypeIdInternal(ElementId id) => _typeId = id ?? ElementId.InvalidElementId;
        public virtual void ChangeTypeId(ElementId typeId) => Change(_typeId, v => _typeId = v, typeId);

        public ParameterSet Parameters { get { var s = new ParameterSet(); s.AddRange(_params); return s; } }

        public Parameter AddParameter(Parameter p)
        {
            p.Element = this;
            _params.Add(p);
            if (p.Definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID) _builtIn[d.BuiltInParameter] = p;
            return p;
        }

        public Parameter get_Parameter(BuiltInParameter bip) => _builtIn.TryGetValue(bip, out var p) ? p : null;
        public Parameter LookupParameter(string name) => _params.FirstOrDefault(p => p.Definition.Name == name);

        public override string ToString() => GetType().Name + " " + Id + " " + Name;
    }

}
