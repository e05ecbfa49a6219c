// Stand-in for the host platform the plug-ins run on (not that platform): an approval assignment's policy and a receiver's approval item.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Workflow.Models.EnumStatus;

namespace Kingdee.BOS.Workflow.Assignment
{
    public partial class ApprovalAssign
    {
        public string AssignId { get; set; }
        public string ObjectTypeId { get; set; }
        public string KeyValue { get; set; }
        public string VariableName { get; set; }
        public string DefaultResult { get; set; }
        public bool CanAddParticipant { get; set; }
        public bool IsRejectStartNode { get; set; }
        public int RejectReturnAct { get; set; }
        public List<string> Rule { get; set; } = new List<string>();
        public List<AssignResult> ApprovalAction { get; set; } = new List<AssignResult>();
    }

    public partial class ApprovalItem
    {
        public string Id { get; set; }
        public string AssignId { get; set; }
        public long ReceiverId { get; set; }
        public int? ReceiverPostId { get; set; }
        public ApprovalItemStatus Status { get; set; }
        public List<AssignResult> Actions { get; set; } = new List<AssignResult>();
        public string ActionResult { get; set; }
        public AssignResultApprovalType ActionResultType { get; set; }
        public AssignResult AssignResult { get; set; }
        public string Disposition { get; set; }
        public DateTime? CompletedTime { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public DynamicObject ObjData { get; set; }
    }
}
