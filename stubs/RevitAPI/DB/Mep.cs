// Stand-in for Revit's API: ducts, pipes and their systems, connectors, insulation and circuits.
// Which system a run or connector belongs to is plain data set by whoever builds the model;
// connections are made with Connector.ConnectTo.
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType { Invalid, Round, Rectangular, Oval }
    public enum ConnectorType { Invalid, End, Curve }
    /// <summary>
    /// Only HVAC and piping domains exist in this stub, unlike Revit, which also has electrical and
    /// cable tray/conduit domains.
    /// </summary>
    public enum Domain { DomainUndefined, DomainHvac, DomainPiping }

    public class ConnectorSet : List<Connector> { }

    public class Connector
    {
        readonly ConnectorSet _refs = new();
        public Element Owner { get; internal set; }
        public ConnectorType ConnectorType { get; set; } = ConnectorType.End;
        public ConnectorProfileType Shape { get; set; } = ConnectorProfileType.Round;
        public Domain Domain { get; set; } = Domain.DomainHvac;
        /// <summary>
        /// Radius, Width and Height are plain data that read the same whatever the Shape, unlike
        /// Revit, which throws when the dimension does not fit the connector's profile (Radius on a
        /// non-round connector, for example).
        /// </summary>
        public double Radius { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public MEPSystem MEPSystem { get; set; }

        /// <summary>The connectors of other elements this one is joined to.</summary>
        public ConnectorSet AllRefs { get { var s = new ConnectorSet(); s.AddRange(_refs); return s; } }
        public bool IsConnected => _refs.Count > 0;

        public void ConnectTo(Connector other)
        {
            if (other == null || other == this || _refs.Contains(other)) return;
            _refs.Add(other);
            other._refs.Add(this);
        }
    }

    public class ConnectorManager
    {
        public ConnectorManager(Element owner) { Owner = owner; }
        public Element Owner { get; }
        public ConnectorSet Connectors { get; } = new();

        /// <summary>Adds a connector to the owner (the family or the run defines them in Revit).</summary>
        public Connector Add(Connector c) { c.Owner = Owner; Connectors.Add(c); return c; }
    }

    public partial class MEPCurve : Element
    {
        public MEPCurve(Document doc) : base(doc) { ConnectorManager = new ConnectorManager(this); }
        public ConnectorManager ConnectorManager { get; }
        public MEPSystem MEPSystem { get; set; }
    }

    /// <summary>The MEP side of a family instance: its connectors and the circuits it is on or feeds.</summary>
    public class MEPModel
    {
        readonly FamilyInstance _owner;
        public MEPModel(FamilyInstance owner) { _owner = owner; ConnectorManager = new ConnectorManager(owner); }
        public ConnectorManager ConnectorManager { get; }

        public ISet<ElectricalSystem> GetElectricalSystems() =>
            _owner.Document.Elements.OfType<ElectricalSystem>().Where(s => s.MemberIds.Contains(_owner.Id)).ToHashSet();
        public ISet<ElectricalSystem> GetAssignedElectricalSystems() =>
            _owner.Document.Elements.OfType<ElectricalSystem>().Where(s => s.BaseEquipment == _owner).ToHashSet();
    }

    public partial class MEPSystem : Element
    {
        public MEPSystem(Document doc) : base(doc) { }
        public FamilyInstance BaseEquipment { get; set; }

        /// <summary>Two systems of one kind can't share a name.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && Document.Contains(this) && Document.Elements.OfType<MEPSystem>().Any(s => s != this && s.GetType() == GetType() && s.Name == value))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name " + value + " is already in use.");
                base.Name = value;
            }
        }
    }

    public partial class InsulationLiningBase : Element
    {
        public InsulationLiningBase(Document doc) : base(doc) { }
        public ElementId HostElementId { get; internal set; } = ElementId.InvalidElementId;
        public double Thickness { get; set; }

        public static ICollection<ElementId> GetInsulationIds(Document doc, ElementId hostId) =>
            doc.Elements.OfType<InsulationLiningBase>().Where(i => i.HostElementId == hostId).Select(i => i.Id).ToList();

        internal static T Create<T, TType>(Document doc, ElementId hostId, ElementId typeId, double thickness, T insulation) where T : InsulationLiningBase where TType : ElementType
        {
            if (doc.GetElement(hostId) == null) throw new Autodesk.Revit.Exceptions.ArgumentException("The host does not exist: " + hostId);
            if (doc.GetElement(typeId) is not TType) throw new Autodesk.Revit.Exceptions.ArgumentException("The type is not a " + typeof(TType).Name + ".");
            if (thickness <= 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The thickness must be positive.");
            doc.Modify();
            insulation.HostElementId = hostId;
            insulation.Thickness = thickness;
            insulation.SetTypeIdInternal(typeId);
            return doc.Add(insulation);
        }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    /// <summary>
    /// Only the undefined value exists here, unlike Revit, which also lists supply, return and
    /// exhaust air.
    /// </summary>
    public enum DuctSystemType { UndefinedSystemType }

    public partial class Duct : MEPCurve { public Duct(Document doc) : base(doc) { } }
    public partial class FlexDuct : MEPCurve { public FlexDuct(Document doc) : base(doc) { } }

    public partial class MechanicalSystem : MEPSystem
    {
        public MechanicalSystem(Document doc) : base(doc) { }
        public DuctSystemType SystemType { get; set; }
    }

    public partial class DuctInsulationType : ElementType { public DuctInsulationType(Document doc) : base(doc) { } }

    public partial class DuctInsulation : InsulationLiningBase
    {
        public DuctInsulation(Document doc) : base(doc) { }
        public static DuctInsulation Create(Document doc, ElementId ductId, ElementId typeId, double thickness) =>
            Create<DuctInsulation, DuctInsulationType>(doc, ductId, typeId, thickness, new DuctInsulation(doc));
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>
    /// Only three named kinds are offered, unlike Revit, which has more (hydronic supply and return
    /// among them).
    /// </summary>
    public enum PipeSystemType { UndefinedSystemType, Sanitary, Vent, DomesticColdWater }

    public partial class Pipe : MEPCurve { public Pipe(Document doc) : base(doc) { } }
    public partial class FlexPipe : MEPCurve { public FlexPipe(Document doc) : base(doc) { } }

    public partial class PipingSystem : MEPSystem
    {
        public PipingSystem(Document doc) : base(doc) { }
        public PipeSystemType SystemType { get; set; }
    }

    public partial class PipeInsulationType : ElementType { public PipeInsulationType(Document doc) : base(doc) { } }

    public partial class PipeInsulation : InsulationLiningBase
    {
        public PipeInsulation(Document doc) : base(doc) { }
        public static PipeInsulation Create(Document doc, ElementId pipeId, ElementId typeId, double thickness) =>
            Create<PipeInsulation, PipeInsulationType>(doc, pipeId, typeId, thickness, new PipeInsulation(doc));
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A circuit: the panel feeding it (its base equipment) and the elements on it.</summary>
    public partial class ElectricalSystem : MEPSystem
    {
        public ElectricalSystem(Document doc) : base(doc) { }
        public List<ElementId> MemberIds { get; } = new();
        public string PanelName => BaseEquipment?.Name ?? "";
        public string CircuitNumber { get; set; } = "";
        public string LoadName { get; set; } = "";
    }
}
