// Stand-in for the host platform the plug-ins run on (not that platform): the workflow status enums shared by every folder.
// One member per meaning; spellings src uses for the same meaning are pointed at the member kept here (noted per member).
// Files that write EnumStatus.X reach this namespace through the project's global alias EnumStatus.
namespace Kingdee.BOS.Workflow.Models.EnumStatus
{
    public enum ApprovalAssignResult
    {
        Consent = 0,          // = Agree, AppResultAgree, Approve, Approved
        Reject = 1,           // = AppResultRej, Rejected
        Terminate = 2,        // = TERMINATION, AppResultStopSp
        HANDLE = 3,           // = SUBMIT (the start node's re-submit)
        AutoConsent = 4,
        ConsentByReview = 5,
        Custom = 6,
        ManualOperation = 7
    }

    public enum AssignResultApprovalType
    {
        Agree = 0,            // no type (the default): = Invalid, Default, None, Unknowns
        WorkflowForward = 1,  // the flow goes on (consent, re-submit): = Non, Normal, AppResultPass, For_Subbmiter, Pass
        Reject = 2,           // = AppResultRej, WorkflowReject, RejectType, More (H5, where the deal screen tests Reject)
        Termination = 3       // = AppResultEnd, For_Termination
    }

    public enum AssignResultSave
    {
        Allow = 0,
        Disallow = 1
    }

    public enum MessageSenderType
    {
        ADMIN = 0,
        LAST_APPROVERL = 1
    }

    public enum ASCInvokeInterface
    {
    }

    public enum ASCEntrustType
    {
    }

    public enum ApprovalItemStatus
    {
        Processing = 0,
        Finished = 1,         // = Done
        Suspend = 2
    }

    public enum ProcessType
    {
        WorkFlow = 0,
        ApprovalFlow = 1      // = Mobile (IndexApprovaEdit: that branch parses ApprovalAssignResult names and uses NextHandleWrapper, which MobNextHandleWrapper builds only for ApprovalFlow)
    }

    public enum AfterAssignDealFormStatus
    {
        Close = 0             // = ReturnInbox (the same radio choice on the H5 page)
    }

    public enum RejectPolicy
    {
        RejectTo = 0,         // = RejectToCreator, Default, Origin (the step's former handlers)
        BackTo = 1            // = RejectToParticipant, Random, Self (the participants the step defines)
    }

    public enum AddsignType
    {
        Approval = 0,         // = Serial
        Disposition = 1       // = Parallel
    }

    public enum MobileApprovalJumpType
    {
        Detail = 0
    }
}
