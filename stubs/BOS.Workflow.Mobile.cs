// Stand-in for the host platform the plug-ins run on (not that platform): workflow members the mobile screens use (the workflow's next-handler wrapper, next-person collections, signature settings, stock opinions, interactions).
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Mobile;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.Workflow.Models.ServiceArgs;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.WorkflowMember;
using Store = Kingdee.BOS.ServiceHelper.PlatformStore;

namespace Kingdee.BOS.Workflow.Engine
{
    public partial class ActionEventContext { }
}

namespace Kingdee.BOS.Workflow.Elements
{
    // A node the engine runs itself (its actions carry the approval settings).
    public partial class NativeActivity : Activity { }

    public partial class InArgument<T>
    {
        public T GetValue(Kingdee.BOS.Workflow.Engine.ActionEventContext context) { return GetConstValue<T>(); }
    }
}

namespace Kingdee.BOS.Workflow.ActionEvents
{
    public partial class ApprovalAction
    {
        public InArgument<bool> Esignature { get; set; }
        public InArgument<bool> IsMobileEsignature { get; set; }
    }
}

namespace Kingdee.BOS.Workflow.Models.ApprovalAssignment
{
    // The next steps one action result leads to: all that may be chosen, and those chosen.
    public partial class ActivityNextDealWith
    {
        public NextPersonModelList AvailableNextPersonModels { get; set; } = new NextPersonModelList();
        public NextPersonModelList NextPersonModelsList { get; set; } = new NextPersonModelList();
        public void SetNextPersonModels(NextPersonModelList models) { NextPersonModelsList = models; }
    }
}

namespace Kingdee.BOS.Workflow.PlugIns.AssignNextHandlerBase
{
    public partial class NextPersonItem
    {
        public UserMember Member { get; set; }
    }

    // One next step's people: its actual handlers and every user it may go to, by user id.
    public partial class ActivityNextPersonCollection
    {
        public ActivityNextPersonCollection(string schemeName, int activityId, Dictionary<string, List<IMember>> members, IList<UserMember> actHandlers, List<UserMember> users)
        {
            ActualHandlerList = (actHandlers ?? new List<UserMember>()).Select(u => new NextPersonItem { Member = u }).ToList();
            InitUserMembers(members, users);
        }

        public List<NextPersonItem> ActualHandlerList { get; set; }
        public Dictionary<string, NextPersonItem> AllUserMembers { get; } = new Dictionary<string, NextPersonItem>();
        public List<string> SelectUserMemberIdsList { get; } = new List<string>();

        public void InitUserMembers(Dictionary<string, List<IMember>> members, List<UserMember> users)
        {
            AllUserMembers.Clear();
            foreach (var user in users ?? new List<UserMember>()) AllUserMembers[user.Id] = new NextPersonItem { Member = user };
        }
    }
}

namespace Kingdee.BOS.Workflow.PlugIns
{
    public static partial class WfSystemParameter
    {
        public const string CategoryId = "WF_SystemParameter";
        public const string NextHandlerControl = "NextHandlerControl";
    }

    // The next-handler wrapper of a (general) workflow task: the next steps each action result leads to,
    // worked out by the engine's services.
    public partial class AssignNextHandleWrapper
    {
        private readonly string _actInstId;
        private readonly Context _ctx;

        public AssignNextHandleWrapper(string assignId, Context ctx, ApprovalAssign assign)
        {
            _ctx = ctx;
            var actInst = Store.ActInstOfAssign(assignId);
            _actInstId = actInst == null ? null : actInst.ActInstId;
            ActivityDefine = Store.ActivityOf(actInst);
            ProcessDefine = actInst == null ? null : Store.ProcessOf(Store.FindProcInst(actInst.ProcInstId));
        }

        public Process ProcessDefine { get; }
        public Activity ActivityDefine { get; }
        public bool CanSpecifyNextHandle { get { var a = ActivityDefine as ManualOperationActivity; return a != null && a.CanSpecifyNext; } }
        public bool ActivityCanSpecifyNext { get { return CanSpecifyNextHandle; } }
        public bool ActivityCanReject { get { var a = ActivityDefine as ManualOperationActivity; return a != null && a.CanReject; } }
        public List<int> NextCountersignActivityIds { get; } = new List<int>();
        public NextPersonModel RejectActivityModel { get; set; }
        public Dictionary<string, ActivityNextDealWith> SpecifyNextDealWithList { get; } = new Dictionary<string, ActivityNextDealWith>();

        public void SetNextHandler(string result, IDictionary<string, object> variables, int postId, IDictionary<string, object> customerVariables)
        {
            var args = new GetNextStateArgs(_actInstId, variables);
            args.SetCustomerVariables(customerVariables);
            var models = new NextPersonModelList();
            foreach (var next in BOSWorkflowServiceHelper.GetNextState(_ctx, args).NextActivities)
            {
                var participants = BOSWorkflowServiceHelper.GetPreNextHandler(_ctx, new GetPreNextHandlerArgs
                {
                    ActInstId = _actInstId, Activity = next, PostId = postId, TargetStateKey = next.ActivityId, Variables = variables, CustomerVariables = customerVariables
                });
                var users = participants.SelectMany(p => p.ActualUserMember).GroupBy(u => u.Id).Select(g => g.First()).ToList();
                models.ModelList.Add(new NextPersonModel { ActivityId = next.ActivityId, ActivityName = next.DisplayName, UserList = users, SelectUserList = users.ToList(), ActualParticipantsList = participants });
            }
            SpecifyNextDealWithList[result] = new ActivityNextDealWith { AvailableNextPersonModels = models, NextPersonModelsList = models };
        }

        public Dictionary<int, IList<UserMember>> GetConsentNextHandler(string result, bool getEmptyList)
        {
            ActivityNextDealWith deal;
            if (!SpecifyNextDealWithList.TryGetValue(result, out deal)) return null;
            return deal.NextPersonModelsList.ModelList.Where(m => getEmptyList || m.SelectUserList.Count > 0).ToDictionary(m => m.ActivityId, m => m.SelectUserList);
        }

        // A result goes backward when a step it leads to comes before this one (the flow can reach this step again from it).
        public bool IsBackwardReject(string result)
        {
            ActivityNextDealWith deal;
            if (ProcessDefine == null || ActivityDefine == null || !SpecifyNextDealWithList.TryGetValue(result, out deal)) return false;
            return deal.AvailableNextPersonModels.ModelList.Any(m => Reaches(m.ActivityId, ActivityDefine.ActivityId, new HashSet<int>()));
        }

        private bool Reaches(int from, int to, HashSet<int> seen)
        {
            if (from == to) return true;
            if (!seen.Add(from)) return false;
            return ProcessDefine.Lines.Where(l => l.SourceId == from && l.TargetId.HasValue).Any(l => Reaches(l.TargetId.Value, to, seen));
        }
    }

    public static partial class WorkflowPlugInHelper
    {
        // Stock opinions (WF_OpinionInfo) the user may pick for these tasks: shared ones and those of the
        // tasks' bill types, public or the user's own.
        public static string GetOpinionFilter(Context ctx, List<string> assignIds)
        {
            var types = assignIds.Select(id => Store.FindAssignment(id)).Where(a => a != null && a.Policy != null && !string.IsNullOrEmpty(a.Policy.ObjectTypeId))
                .Select(a => "'" + a.Policy.ObjectTypeId.Replace("'", "''") + "'").Distinct().ToList();
            var objectTypes = types.Count == 0 ? " FObjectTypeId = ' ' " : string.Format(" (FObjectTypeId = ' ' or FObjectTypeId in ({0}))", string.Join(",", types));
            return string.Format("{0} and (FIsPrivate='0' or (FIsPrivate='1' and FCreatorId = {1}))", objectTypes, ctx.UserId);
        }

        public static void ShowMobileApprovalOpinionListForm(IDynamicFormView view, string filter, Action<FormResult> callback)
        {
            var list = new MobileListShowParameter { FormId = "MOB_F8Opinion", ListType = 2 };
            list.CustomParams["FormId"] = "WF_OpinionInfo";
            list.ListFilterParameter.Filter = filter;
            view.ShowForm(list, callback);
        }

        // The opinion picked on the list fills the field; "Clear" empties it.
        public static void SetMobileOpinionCommentCallBackAction(IDynamicFormView view, FormResult result, string key)
        {
            if (result == null || result.ReturnData == null) return;
            var rows = result.ReturnData as ListSelectedRowCollection;
            if (rows == null && !string.Equals(result.ReturnData.ToString(), "Clear", StringComparison.OrdinalIgnoreCase)) return;
            view.Model.SetValue(key, rows == null || rows.Count == 0 ? string.Empty : rows[0].Name);
            view.UpdateView(key);
        }

        public static bool InteractionIsContinue(FormResult result)
        {
            var interaction = result as InteractionFormResult;
            return result != null && (interaction == null || interaction.IsOK);
        }
    }
}


namespace Kingdee.BOS.Workflow.ServiceHelper
{
    public static partial class AssignmentServiceHelper
    {
        // Tasks opened on mobile are not locked by the stand-in; the call is recorded.
        public static void UnlockAssignmentsByAdmin(Context ctx, List<string> assignIds)
        {
            FormHost.Record($"AssignmentServiceHelper.UnlockAssignmentsByAdmin({string.Join(",", assignIds)})");
        }
    }
}
