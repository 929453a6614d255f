// Stand-in for Kaseya VSA's host API: Kaseya.Model.Session.AppSession, the signed-in administrator's session
// (a dbo.appSession row), with the properties the plug-in reads.
namespace Kaseya.Model.Session
{
    public class AppSession
    {
        public int AppSessionId { get; internal set; }
        public decimal AdminId { get; internal set; }
        public decimal AdminGroupId { get; internal set; }
        public bool IsMasterAdmin { get; internal set; }
        public string PartitionStr { get; internal set; }
        public string AdminScopeStr { get; internal set; }
        public int ViewId { get; internal set; }
        public string GroupFilter { get; internal set; }
        public string MachineFilter { get; internal set; }
    }
}
