// Stand-in for the host platform the plug-ins run on (not that platform): workflow participant members.
using System.Collections.Generic;

namespace Kingdee.BOS.WorkflowMember
{
    public partial interface IMember
    {
        string Id { get; set; }
        string Name { get; set; }
    }

    public partial class UserMember : IMember
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ParticipantType { get; set; }
    }

    public partial class DepartmentMemeber : IMember
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public partial class PostMemeber : IMember
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public partial class RoleMember : IMember
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public partial class StaffMember : IMember
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public partial class ReportLineMemeber : IMember
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public partial class ActualParticipants
    {
        public IMember ParticipantsDefinition { get; set; }
        public string SchemeName { get; set; }
        public List<UserMember> ActualUserMember { get; set; } = new List<UserMember>();
    }
}

namespace Kingdee.BOS.Workflow.Models.Members
{
    public partial class VariableMember : Kingdee.BOS.WorkflowMember.IMember
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
