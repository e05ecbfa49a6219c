// Stand-in for the host platform the plug-ins run on (not that platform): the organization the user works in (the mobile opinion list filters by it).
namespace Kingdee.BOS
{
    public partial class Context
    {
        public OrganizationInfo CurrentOrganizationInfo { get; set; } = new OrganizationInfo();
    }

    public partial class OrganizationInfo
    {
        public long ID { get; set; }
    }
}
