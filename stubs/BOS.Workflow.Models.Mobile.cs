// Stand-in for the host platform the plug-ins run on (not that platform): the mobile approval's arguments, results and attachments.
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.Workflow.Models.Mobile
{
    // 0 (no member) is a result nothing stopped.
    public enum MobileApprovalStatus { NeedHandle = 1, NeedPost, Interaction, Failed, ActionResultInteractionForm }

    public partial class ApprovalResultModel
    {
        public MobileApprovalStatus ApprovalStatus { get; set; }
        public IOperationResult OperationResult { get; set; }
        public bool IsSubmitSave { get; set; }
        public bool IsWarning { get; set; }
        public object ReturnData { get; set; }
    }

    public partial class FlowFileUploadEntity
    {
        public string FileId { get; set; }
        public byte[] Attachment { get; set; }
        public string ThumbnailId { get; set; }
        public int FileStorage { get; set; }
        public string FlowFileId { get; set; }
        public string ExtName { get; set; }
        public string AttachmentName { get; set; }
        public decimal AttachmentSize { get; set; }
    }
}
