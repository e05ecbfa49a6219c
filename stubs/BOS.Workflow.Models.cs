// Stand-in for the host platform the plug-ins run on (not that platform): workflow models (contexts, next-handler models, service arguments, node control).
using System;
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.Workflow.Models
{
    public partial class AssignmentContext
    {
        public List<ApprovalItem> ApprovalItems { get; set; } = new List<ApprovalItem>();
        public BusinessInfo Info { get; set; }
        public OperateOption Option { get; set; }
    }

    public partial class AddsignContext
    {
        public string AssignId { get; set; }
        public List<long> AddReceiverList { get; set; } = new List<long>();
        public AddsignType AddsignType { get; set; }
        public string Disposition { get; set; }
    }

    public static partial class WorkflowTforOpTypeEnum
    {
        public const int StartActivity = 1;
    }

    public partial class ProcessInstance
    {
        public string ProcInstId { get; set; }
        public string ProcDefId { get; set; }
        public string FormId { get; set; }
        public string KeyValue { get; set; }
        public string Status { get; set; } = "Running";
        public long CreatorId { get; set; }
        public long OrgId { get; set; }
        public string TemplateId { get; set; }
        public string SubmitStatusKey { get; set; }
        public ProcessType ProcessType { get; set; }
    }

    public partial class ActivityInstance
    {
        public string ActInstId { get; set; }
        public string ProcInstId { get; set; }
        public int ActivityId { get; set; }
        public string Status { get; set; } = "Running";
        public List<long> Handlers { get; set; } = new List<long>();
    }
}

namespace Kingdee.BOS.Workflow.Models.ApprovalAssignment
{
    public partial class ApprovalAssignmentContext : AssignmentContext
    {
        public bool RejectReturn { get; set; }
        public ActivityInstance ActivityInstance { get; set; }
        public Dictionary<int, IList<UserMember>> NextActHandler { get; set; }
        public int? Target { get; set; }
    }

    public partial class NextPersonModel
    {
        public int ActivityId { get; set; }
        public LocaleValue ActivityName { get; set; }
        public string ActivityInst { get; set; }
        public IList<UserMember> ActHandlerList { get; set; } = new List<UserMember>();
        public IList<UserMember> UserList { get; set; } = new List<UserMember>();
        public IList<UserMember> SelectUserList { get; set; } = new List<UserMember>();
        public List<ActualParticipants> ActualParticipantsList { get; set; } = new List<ActualParticipants>();
        public string ApprovalParticipantSchemeType { get; set; }
        public RejectPolicy RejectPolicy { get; set; }
    }

    public partial class NextPersonModelList
    {
        public List<NextPersonModel> ModelList { get; set; } = new List<NextPersonModel>();
    }

    public partial class RejectActModel
    {
        public int ActivityId { get; set; }
        public Activity ActivityDefine { get; set; }
        public List<UserMember> UserList { get; set; } = new List<UserMember>();
        public string ActInstId { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Models.ServiceArgs
{
    public enum MapStateResult
    {
        None = 0,
        Converged = 1
    }

    public enum GetCancelAssignsType
    {
        ByAssignId = 0,
        ProcInstIdAndKeyValue = 1,
        ByProcInstActId = 2
    }

    public partial class GetNextStateArgs
    {
        public GetNextStateArgs(string actInstId, IDictionary<string, object> variables)
        {
            ActInstId = actInstId;
            Variables = variables;
        }

        public string ActInstId { get; set; }
        public IDictionary<string, object> Variables { get; set; }
        public IDictionary<string, object> CustomerVariables { get; private set; }

        public void SetCustomerVariables(IDictionary<string, object> variables)
        {
            CustomerVariables = variables;
        }
    }

    public partial class GetNextStateResult
    {
        public Process Process { get; set; }
        public List<Activity> NextActivities { get; set; } = new List<Activity>();
        public Dictionary<int, MapStateResult> NextActivitieStatus { get; set; } = new Dictionary<int, MapStateResult>();
    }

    public partial class GetPreNextHandlerArgs
    {
        public string ActInstId { get; set; }
        public Activity Activity { get; set; }
        public Dictionary<int, IList<UserMember>> NextHandler { get; set; }
        public int PostId { get; set; }
        public int TargetStateKey { get; set; }
        public IDictionary<string, object> Variables { get; set; }
        public IDictionary<string, object> CustomerVariables { get; set; }
    }

    public partial class GetCancelAssignsArgs
    {
        public List<ProcInstCanCancelAssign> ProcInstCanCancelAssigns { get; set; } = new List<ProcInstCanCancelAssign>();
        public GetCancelAssignsType GetCancelAssignsType { get; set; }
        public string ActivityInstanceId { get; set; }
        public string Message { get; set; }
        public string FormId { get; set; }
        public string PKValue { get; set; }
        public string ProcessInstanceId { get; set; }
        public string AssignId { get; set; }
    }

    public partial class ProcInstCanCancelAssign
    {
        public string ProcessInstanceId { get; set; }
        public string FormId { get; set; }
        public string KeyValue { get; set; }
        public string BillNo { get; set; }
        public long OrgId { get; set; }
        public string TemplateId { get; set; }
        public bool CanAbortInstance { get; set; }
        public List<ActInstCanCancelAssign> ActivityInstances { get; set; } = new List<ActInstCanCancelAssign>();
    }

    public partial class ActInstCanCancelAssign
    {
        public string ActivityInstanceId { get; set; }
        public string AssignId { get; set; }
        public string ActivityName { get; set; }
        public bool CanCancel { get; set; }
    }

    public partial class ProcInstStatus
    {
        public string ProcInstId { get; set; }
        public string SubmitStatusKey { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Models.Template.Config
{
    public partial class ElementControlCollection
    {
        public bool isClose { get; set; }
        public AfterAssignDealFormStatus AssignDealRadioGroup { get; set; }
        public string LayoutId { get; set; }
    }
}
