// Stand-in for the host platform the plug-ins run on (not that platform): the approval flow's activities.
using Kingdee.BOS.Workflow.Elements;

namespace Kingdee.BOS.ApprovalFlow.Elements
{
    public partial class ApprovalActivity : Activity
    {
        public bool CanReject { get; set; }
        public bool Esignature { get; set; }
        public bool IsMobileEsignature { get; set; }
        public bool IsRejectStartNode { get; set; }
        public bool CanSpecifyNext { get; set; }
        public bool ApprovalWithGUI { get; set; }
        public bool CanJump { get; set; }
        public bool IsMustMobileApproval { get; set; }
    }

    public partial class ApprovalStartActivity : StartActivity { }

    public partial class ApprovalEndActivity : Activity { }

    public partial class ApprovalMessageActivity : Activity { }
}
