// Stand-in for the host platform the plug-ins run on (not that platform): the action events a node carries (approval, re-submit, message, operation, image, share service).
using System.Collections.Generic;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Models.EnumStatus;

namespace Kingdee.BOS.Workflow.ActionEvents
{
    public partial class ApprovalAction : ActionEvent
    {
        public InArgument<IEnumerable<AssignResult>> Actions { get; set; }
        public InArgument<string> DefaultResult { get; set; }
        public InArgument<IEnumerable<VoteRule>> VoteRule { get; set; }
        public InArgument<string> MessageTitle { get; set; }
        public InArgument<string> MessageContent { get; set; }
        public InArgument<string> NodeNameWrite { get; set; }
        public InArgument<string> NodeNameWriteKey { get; set; }
        public InArgument<string> ApprovalItemWrite { get; set; }
        public InArgument<string> ApprovalItemWriteKey { get; set; }
        public InArgument<string> ApprovalUsersWrite { get; set; }
        public InArgument<string> ApprovalUsersWriteKey { get; set; }
        public InArgument<string> ApprovaltimeWrite { get; set; }
        public InArgument<string> ApprovaltimeWriteKey { get; set; }
        public InArgument<string> ApprovalOpinionWrite { get; set; }
        public InArgument<string> ApprovalOpinionWriteKey { get; set; }
        public EnumApprovalLevel ApprovalLevel { get; set; } = EnumApprovalLevel.Default;
        public InArgument<bool> IsAllowLock { get; set; }
        public InArgument<bool> IsAllowForward { get; set; }
        public InArgument<bool> IsAllowAddsign { get; set; }
        public InArgument<bool> IsAllowPassRound { get; set; }
        public InArgument<bool> IsAllowBatchDeal { get; set; }
        public InArgument<bool> CanSpecifyNext { get; set; }
        public InArgument<bool> CanAddParticipant { get; set; }
        public InArgument<bool> ApprovalWithGUI { get; set; }
        public InArgument<bool> IsMustMobileApproval { get; set; }
        public InArgument<bool> IsMailNotice { get; set; }
        public InArgument<bool> IsSMSNotice { get; set; }
        public InArgument<bool> IsXunTongNotice { get; set; }
        public InArgument<int> SendMailTime { get; set; }
        public InArgument<int> SendSMSTime { get; set; }
        public InArgument<int> SendXunTongTime { get; set; }
        public InArgument<int> SendMailMinute { get; set; }
        public InArgument<int> SendSMSMinute { get; set; }
        public InArgument<int> SendXunTongMinute { get; set; }
        public InArgument<bool> IsNowSend { get; set; }
        public InArgument<bool> CanTimeoutDeal { get; set; }
        public InArgument<int> TimeoutHours { get; set; }
        public InArgument<int> TimeoutMinute { get; set; }
        public InArgument<FlowTimeoutStrategy> TimeoutStrategy { get; set; }
        public InArgument<string> AutoApproval { get; set; }
        public InArgument<long> TimeOutDealWith { get; set; }
        public InArgument<bool> JumpNoReceiver { get; set; }
        public InArgument<bool> IsRepeatSend { get; set; }
        public InArgument<int> RepeatNoticeMinute { get; set; }
        public InArgument<int> RepeatNoticeMax { get; set; }
    }

    // The start node's action: the originator re-submits or ends the flow.
    public partial class OriginatorModifyAction : ActionEvent
    {
        public InArgument<IEnumerable<AssignResult>> Actions { get; set; }
        public InArgument<string> DefaultResult { get; set; }
        public InArgument<string> MessageTitle { get; set; }
        public InArgument<string> MessageContent { get; set; }
        public InArgument<bool> IsAllowForward { get; set; }
        public InArgument<bool> IsAllowAddsign { get; set; }
        public InArgument<bool> IsAllowPassRound { get; set; }
        public InArgument<bool> IsAllowBatchDeal { get; set; }
        public InArgument<bool> CanSpecifyNext { get; set; }
        public InArgument<bool> CanAddParticipant { get; set; }
        public InArgument<bool> IsMailNotice { get; set; }
        public InArgument<bool> IsSMSNotice { get; set; }
        public InArgument<bool> IsXunTongNotice { get; set; }
        public InArgument<int> SendMailTime { get; set; }
        public InArgument<int> SendSMSTime { get; set; }
        public InArgument<int> SendXunTongTime { get; set; }
        public InArgument<int> SendMailMinute { get; set; }
        public InArgument<int> SendSMSMinute { get; set; }
        public InArgument<int> SendXunTongMinute { get; set; }
        public InArgument<bool> CanTimeoutDeal { get; set; }
        public InArgument<int> TimeoutHours { get; set; }
        public InArgument<int> TimeoutMinute { get; set; }
        public InArgument<FlowTimeoutStrategy> TimeoutStrategy { get; set; }
        public InArgument<string> AutoApproval { get; set; }
        public InArgument<long> TimeOutDealWith { get; set; }
        public InArgument<bool> JumpNoReceiver { get; set; }
        public InArgument<bool> IsRepeatSend { get; set; }
        public InArgument<int> RepeatNoticeMinute { get; set; }
        public InArgument<int> RepeatNoticeMax { get; set; }
    }

    public partial class MessageAction : ActionEvent
    {
        public InArgument<MessageSenderType> Sender { get; set; }
        public InArgument<bool> IsMailNotice { get; set; }
        public InArgument<bool> IsMailBCC { get; set; }
        public InArgument<bool> IsSMSNotice { get; set; }
        public InArgument<bool> IsXunTongNotice { get; set; }
        public InArgument<string> Title { get; set; }
        public InArgument<string> Content { get; set; }
        public InArgument<bool> JumpNoReceiver { get; set; }
        public InArgument<string> PrintTemplateType { get; set; }
        public InArgument<string> PrintTemplate { get; set; }
        public InArgument<string> PrintFileType { get; set; }
    }

    // Runs one operation of the bill.
    public partial class InvokeOperationAction : ActionEvent
    {
        public InArgument<string> OperationNumber { get; set; }
        public InArgument<bool> IsAsyncOperation { get; set; }
    }

    public partial class ImageInteractAction : InvokeOperationAction
    {
        public InArgument<ASCInvokeInterface> InvokeInterface { get; set; }
        public InArgument<string> BillScanKey { get; set; }
        public InArgument<string> BillScanName { get; set; }
        public InArgument<string> BillDepartKey { get; set; }
        public InArgument<string> BillDepartName { get; set; }
        public InArgument<string> BillUserKey { get; set; }
        public InArgument<string> BillUserName { get; set; }
        public InArgument<string> BillAmountKey { get; set; }
        public InArgument<string> BillAmountName { get; set; }
        public InArgument<string> BillDateKey { get; set; }
        public InArgument<string> BillDateName { get; set; }
        public InArgument<bool> IsRescan { get; set; }
    }

    public partial class ShareServiceAction : ApprovalAction
    {
        public InArgument<string> ShareCenterType { get; set; }
        public InArgument<string> ShareCenterWork { get; set; }
        public InArgument<ASCEntrustType> ShareEntrustType { get; set; }
        public InArgument<long> ShareCenterId { get; set; }
        public InArgument<string> ShareConsignorOrgKey { get; set; }
        public InArgument<string> ShareConsignorOrgName { get; set; }
    }
}
