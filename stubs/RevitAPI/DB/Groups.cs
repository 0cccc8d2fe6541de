// Stand-in for Revit's API: groups and design options.
namespace Autodesk.Revit.DB
{
    public partial class Group : Element
    {
        /// <summary>
        /// Revit creates groups only through NewGroup; here a group is constructed directly and its
        /// members are set by hand.
        /// </summary>
        public Group(Document doc) : base(doc) { }
        public List<ElementId> MemberIds { get; set; } = new();
        public GroupType GroupType => Document?.GetElement(GetTypeId()) as GroupType;
        public ICollection<ElementId> GetMemberIds() => MemberIds.ToList();
        /// <summary>Deletes the group instance; its members stay as single elements.</summary>
        public ICollection<ElementId> UngroupMembers()
        {
            var members = MemberIds.ToList();
            Document.Delete(Id);
            return members;
        }
    }

    public partial class GroupType : ElementType { public GroupType(Document doc) : base(doc) { } }

    public partial class DesignOption : Element { public DesignOption(Document doc) : base(doc) { } }

    public partial class Element
    {
        public DesignOption DesignOption { get; set; }
    }
}
