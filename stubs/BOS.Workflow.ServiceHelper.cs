// Stand-in for the host platform the plug-ins run on (not that platform): workflow service helpers over the in-memory store.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.ServiceArgs;
using Kingdee.BOS.Workflow.Models.Template.Config;
using Kingdee.BOS.WorkflowMember;
using Store = Kingdee.BOS.ServiceHelper.PlatformStore;

namespace Kingdee.BOS.Workflow.ServiceHelper
{
    public static partial class AssignmentServiceHelper
    {
        public static ApprovalAssign GetApprovalAssignByAssignId(Context ctx, string assignId)
        {
            FormHost.Record($"AssignmentServiceHelper.GetApprovalAssignByAssignId({assignId})");
            var assign = Store.FindAssignment(assignId);
            return assign == null ? null : Store.Clone(assign.Policy);
        }

        public static string OpenApprovalItem(Context ctx, long userId, string assignId, bool lockItem = true)
        {
            FormHost.Record($"AssignmentServiceHelper.OpenApprovalItem({userId}, {assignId})");
            var items = Store.ApprovalItems.Where(i => i.AssignId == assignId && i.ReceiverId == userId).ToList();
            var item = items.FirstOrDefault(i => i.Status != ApprovalItemStatus.Finished) ?? items.FirstOrDefault();
            return item == null ? null : item.Id;
        }

        public static ApprovalItem GetApprovalItemById(Context ctx, string approvalItemId)
        {
            FormHost.Record($"AssignmentServiceHelper.GetApprovalItemById({approvalItemId})");
            var item = Store.ApprovalItems.FirstOrDefault(i => i.Id == approvalItemId);
            if (item == null)
            {
                return null;
            }
            var actInst = Store.ActInstOfAssign(item.AssignId);
            var procInst = actInst == null ? null : Store.FindProcInst(actInst.ProcInstId);
            if (procInst != null && procInst.Status != "Running")
            {
                return null;
            }
            return Store.Clone(item);
        }

        public static OperateResult IsAllowProecss(Context ctx, long userId, string assignId, bool isBatch, AssignResultApprovalType resultType)
        {
            FormHost.Record($"AssignmentServiceHelper.IsAllowProecss({userId}, {assignId}, {resultType})");
            var items = Store.ApprovalItems.Where(i => i.AssignId == assignId && i.ReceiverId == userId).ToList();
            string message = null;
            if (items.Count == 0)
            {
                message = "当前用户不是该待办任务的处理人，不能处理！";
            }
            else if (items.All(i => i.Status == ApprovalItemStatus.Finished))
            {
                message = "该待办任务已处理完成，不能重复处理！";
            }
            return message == null ? null : new OperateResult { Message = message, SuccessStatus = false, PKValue = assignId };
        }

        public static string GetPrcInstByAssignId(Context ctx, string assignId, ApprovalItemStatus status)
        {
            FormHost.Record($"AssignmentServiceHelper.GetPrcInstByAssignId({assignId})");
            var actInst = Store.ActInstOfAssign(assignId);
            return actInst == null ? null : actInst.ProcInstId;
        }

        public static string GetActInstIdByAssignId(Context ctx, string assignId)
        {
            FormHost.Record($"AssignmentServiceHelper.GetActInstIdByAssignId({assignId})");
            var assign = Store.FindAssignment(assignId);
            return assign == null ? null : assign.ActInstId;
        }

        public static Activity GetActDefineByAssignId(Context ctx, string assignId, out bool isBranchflow)
        {
            FormHost.Record($"AssignmentServiceHelper.GetActDefineByAssignId({assignId})");
            var actInst = Store.ActInstOfAssign(assignId);
            var activity = Store.ActivityOf(actInst);
            var process = actInst == null ? null : Store.ProcessOf(Store.FindProcInst(actInst.ProcInstId));
            isBranchflow = activity != null && process != null && process.Lines.Count(l => l.SourceId == activity.ActivityId) > 1;
            return activity;
        }

        public static void GetActCfgByAssignId(Context ctx, string assignId, out long templateDetailId, out string verId, out int activityId)
        {
            FormHost.Record($"AssignmentServiceHelper.GetActCfgByAssignId({assignId})");
            var assign = Store.FindAssignment(assignId);
            var actInst = Store.ActInstOfAssign(assignId);
            templateDetailId = assign == null ? 0 : assign.TemplateDetailId;
            verId = assign == null ? null : assign.VerId;
            activityId = actInst == null ? 0 : actInst.ActivityId;
        }

        public static ProcessType GetProcessTypeByAssginId(Context ctx, string assignId)
        {
            FormHost.Record($"AssignmentServiceHelper.GetProcessTypeByAssginId({assignId})");
            var actInst = Store.ActInstOfAssign(assignId);
            var procInst = actInst == null ? null : Store.FindProcInst(actInst.ProcInstId);
            return procInst == null ? default(ProcessType) : procInst.ProcessType;
        }

        public static void GetFormIdAndKeyValue(Context ctx, string assignId, ref string formId, ref string keyValue)
        {
            FormHost.Record($"AssignmentServiceHelper.GetFormIdAndKeyValue({assignId})");
            var actInst = Store.ActInstOfAssign(assignId);
            var procInst = actInst == null ? null : Store.FindProcInst(actInst.ProcInstId);
            if (procInst != null)
            {
                formId = procInst.FormId;
                keyValue = procInst.KeyValue;
            }
        }

        public static OperateResultCollection AddsignAssignment(Context ctx, string assignId, List<long> receivers, AddsignType addsignType, string disposition)
        {
            FormHost.Record($"AssignmentServiceHelper.AddsignAssignment({assignId}, [{string.Join(",", receivers ?? new List<long>())}], {addsignType}, {disposition})");
            var results = new OperateResultCollection();
            foreach (var receiver in receivers ?? new List<long>())
            {
                var item = new ApprovalItem { Id = Guid.NewGuid().ToString("N"), AssignId = assignId, ReceiverId = receiver, Status = ApprovalItemStatus.Processing };
                var source = Store.ApprovalItems.FirstOrDefault(i => i.AssignId == assignId);
                if (source != null)
                {
                    item.Actions = Store.Clone(source.Actions);
                }
                Store.ApprovalItems.Add(item);
                results.Add(new OperateResult { PKValue = item.Id, Name = Store.UserName(receiver), Message = "加签成功", SuccessStatus = true });
            }
            return results;
        }

        public static IOperationResult SubmitApprovalItem(Context ctx, AssignmentContext context)
        {
            FormHost.Record("AssignmentServiceHelper.SubmitApprovalItem(" + ApprovalAssignmentServiceHelper.Describe(context) + ")");
            return ApprovalAssignmentServiceHelper.Submit(context).FirstOrDefault() ?? new OperationResult { IsSuccess = false };
        }
    }

    public static partial class ApprovalAssignmentServiceHelper
    {
        public static IOperationResult SubmitApprovalItem(Context ctx, ApprovalAssignmentContext context)
        {
            FormHost.Record("ApprovalAssignmentServiceHelper.SubmitApprovalItem(" + Describe(context) + ")");
            var results = Submit(context);
            var merged = new OperationResult { IsSuccess = results.All(r => r.IsSuccess) };
            foreach (var result in results)
            {
                foreach (var item in result.OperateResult)
                {
                    merged.OperateResult.Add(item);
                }
            }
            return merged;
        }

        public static List<IOperationResult> SubmitApprovalItems(Context ctx, ApprovalAssignmentContext context)
        {
            FormHost.Record("ApprovalAssignmentServiceHelper.SubmitApprovalItems(" + Describe(context) + ")");
            return Submit(context);
        }

        internal static List<IOperationResult> Submit(AssignmentContext context)
        {
            Store.Submitted.Add(context);
            var results = new List<IOperationResult>();
            foreach (var submitted in context.ApprovalItems ?? new List<ApprovalItem>())
            {
                var result = new OperationResult();
                var item = Store.ApprovalItems.FirstOrDefault(i => i.Id == submitted.Id);
                if (item == null || item.Status == ApprovalItemStatus.Finished)
                {
                    result.IsSuccess = false;
                    result.OperateResult.Add(new OperateResult { PKValue = submitted.Id, Message = "待办任务不存在或已处理！", SuccessStatus = false });
                    results.Add(result);
                    continue;
                }
                item.ActionResult = submitted.ActionResult;
                item.ActionResultType = submitted.ActionResultType;
                item.AssignResult = submitted.AssignResult;
                item.Disposition = submitted.Disposition;
                item.ReceiverPostId = submitted.ReceiverPostId;
                item.Status = ApprovalItemStatus.Finished;
                item.CompletedTime = submitted.CompletedTime ?? DateTime.Now;
                var actInst = Store.ActInstOfAssign(item.AssignId);
                if (actInst != null)
                {
                    if (!actInst.Handlers.Contains(item.ReceiverId))
                    {
                        actInst.Handlers.Add(item.ReceiverId);
                    }
                    if (Store.ApprovalItems.Where(i => i.AssignId == item.AssignId).All(i => i.Status == ApprovalItemStatus.Finished))
                    {
                        actInst.Status = "Finished";
                    }
                }
                result.IsSuccess = true;
                result.OperateResult.Add(new OperateResult { PKValue = item.Id, Name = item.ActionResult, Message = "待办任务处理成功！", SuccessStatus = true });
                results.Add(result);
            }
            return results;
        }

        public static string Describe(AssignmentContext context)
        {
            var items = string.Join("; ", (context.ApprovalItems ?? new List<ApprovalItem>()).Select(i =>
                $"item {i.Id} result={i.ActionResult} type={i.ActionResultType} opinion=\"{i.Disposition}\" post={i.ReceiverPostId}"));
            var optionNext = context.Option != null && context.Option.ContainsVariable("WF_NextActHandler")
                ? Handlers(context.Option.GetVariableValue<Dictionary<int, IList<UserMember>>>("WF_NextActHandler")) : "null";
            var approval = context as ApprovalAssignmentContext;
            if (approval == null)
            {
                return $"{items}; option next={optionNext}";
            }
            return $"{items}; next={Handlers(approval.NextActHandler)}; option next={optionNext}; target={approval.Target}; rejectReturn={approval.RejectReturn}";
        }

        private static string Handlers(Dictionary<int, IList<UserMember>> handlers)
        {
            return handlers == null ? "null" : string.Join(";", handlers.Select(p =>
                $"{p.Key}:{string.Join(",", (p.Value ?? new List<UserMember>()).Select(u => u.Name ?? u.Id))}"));
        }
    }

    public static partial class BOSWorkflowServiceHelper
    {
        public static GetNextStateResult GetNextState(Context ctx, GetNextStateArgs args)
        {
            FormHost.Record($"BOSWorkflowServiceHelper.GetNextState({args.ActInstId})");
            var result = new GetNextStateResult();
            var actInst = Store.FindActInst(args.ActInstId);
            var process = actInst == null ? null : Store.ProcessOf(Store.FindProcInst(actInst.ProcInstId));
            result.Process = process;
            if (process == null)
            {
                return result;
            }
            var outLines = process.Lines.Where(l => l.SourceId == actInst.ActivityId && l.TargetId.HasValue).ToList();
            foreach (var line in outLines)
            {
                var target = process.Activities.FirstOrDefault(a => a.ActivityId == line.TargetId.Value);
                if (target == null)
                {
                    continue;
                }
                result.NextActivities.Add(target);
                result.NextActivitieStatus[target.ActivityId] = outLines.Count == 1 ? MapStateResult.Converged : MapStateResult.None;
            }
            return result;
        }

        public static List<ActualParticipants> GetPreNextHandler(Context ctx, GetPreNextHandlerArgs args)
        {
            FormHost.Record($"BOSWorkflowServiceHelper.GetPreNextHandler({args.ActInstId}, {args.TargetStateKey}, post {args.PostId})");
            var list = new List<ActualParticipants>();
            var actInst = Store.FindActInst(args.ActInstId);
            var process = actInst == null ? null : Store.ProcessOf(Store.FindProcInst(actInst.ProcInstId));
            var activity = process == null ? null : process.Activities.FirstOrDefault(a => a.ActivityId == args.TargetStateKey);
            if (activity == null)
            {
                return list;
            }
            foreach (var action in activity.ActionEvents.OfType<ApprovalAction>())
            {
                var participants = action.Participants == null ? null : action.Participants.GetConstValue<IEnumerable<ActionParticipant>>();
                foreach (var participant in participants ?? Enumerable.Empty<ActionParticipant>())
                {
                    list.AddRange(Participants.Resolve(participant));
                }
            }
            return list;
        }
    }

    public static partial class ProcManageServiceHelper
    {
        public static long GetDiscussUnReadCount(Context ctx, string procInstId)
        {
            FormHost.Record($"ProcManageServiceHelper.GetDiscussUnReadCount({procInstId})");
            long count;
            return procInstId != null && Store.UnreadDiscussions.TryGetValue(procInstId, out count) ? count : 0;
        }

        public static List<ProcInstStatus> GetProcInstStatus(Context ctx, IEnumerable<string> procInstIds)
        {
            FormHost.Record($"ProcManageServiceHelper.GetProcInstStatus({string.Join(",", procInstIds)})");
            return Store.ProcInstances.Where(p => procInstIds.Contains(p.ProcInstId))
                .Select(p => new ProcInstStatus { ProcInstId = p.ProcInstId, SubmitStatusKey = p.SubmitStatusKey }).ToList();
        }

        public static void GetFormIdAndKeyValue(Context ctx, string procInstId, ref string formId, ref string keyValue)
        {
            FormHost.Record($"ProcManageServiceHelper.GetFormIdAndKeyValue({procInstId})");
            var procInst = Store.FindProcInst(procInstId);
            if (procInst != null)
            {
                formId = procInst.FormId;
                keyValue = procInst.KeyValue;
            }
        }

        public static List<RejectActModel> GetBackActInstList(Context ctx, string actInstId)
        {
            FormHost.Record($"ProcManageServiceHelper.GetBackActInstList({actInstId})");
            var list = new List<RejectActModel>();
            var current = Store.FindActInst(actInstId);
            if (current == null)
            {
                return list;
            }
            var procInst = Store.FindProcInst(current.ProcInstId);
            var process = Store.ProcessOf(procInst);
            if (process == null)
            {
                return list;
            }
            foreach (var actInst in Store.ActivityInstances.Where(a => a.ProcInstId == current.ProcInstId && a.Status == "Finished" && a.ActivityId != current.ActivityId))
            {
                var activity = process.Activities.FirstOrDefault(a => a.ActivityId == actInst.ActivityId);
                if (activity == null || list.Any(m => m.ActivityId == actInst.ActivityId))
                {
                    continue;
                }
                var handlers = actInst.Handlers.Count == 0 && activity is StartActivity && procInst != null ? new List<long> { procInst.CreatorId } : actInst.Handlers;
                list.Add(new RejectActModel
                {
                    ActivityId = actInst.ActivityId,
                    ActivityDefine = activity,
                    ActInstId = actInst.ActInstId,
                    UserList = handlers.Select(u => new UserMember { Id = u.ToString(), Name = Store.UserName(u), ParticipantType = "User" }).ToList()
                });
            }
            return list;
        }
    }

    public static partial class WorkflowTemplateServiceHelper
    {
        public static ElementControlCollection GetActivityControlByAssignId(Context ctx, string assignId)
        {
            FormHost.Record($"WorkflowTemplateServiceHelper.GetActivityControlByAssignId({assignId})");
            var assign = Store.FindAssignment(assignId);
            return assign == null ? null : Store.Clone(assign.ElementControl);
        }
    }

    public static partial class WorkflowParticipantServiceHelper
    {
        public static List<KeyValuePair<int, string>> GetFirstPost(Context ctx, long userId)
        {
            FormHost.Record($"WorkflowParticipantServiceHelper.GetFirstPost({userId})");
            var user = Store.FindUser(userId);
            return user == null ? new List<KeyValuePair<int, string>>()
                : user.FirstPosts.Select(p => new KeyValuePair<int, string>(p, Store.PostName(p))).ToList();
        }

        public static bool IsShowApprovalPostSelect(Context ctx, string assignId)
        {
            FormHost.Record($"WorkflowParticipantServiceHelper.IsShowApprovalPostSelect({assignId})");
            object value;
            return Store.SystemParameterGroup("WF_SystemParameter").TryGetValue("IsShowApprovalPostSelect", out value) && Convert.ToBoolean(value);
        }
    }

    internal static partial class Participants
    {
        internal static List<ActualParticipants> Resolve(ActionParticipant participant)
        {
            var list = new List<ActualParticipants>();
            foreach (var member in participant.Members ?? new List<IMember>())
            {
                var actual = new ActualParticipants { ParticipantsDefinition = member, SchemeName = participant.SchemeName };
                IEnumerable<Store.User> users = Enumerable.Empty<Store.User>();
                if (member is UserMember)
                {
                    users = Store.Users.Where(u => u.UserId.ToString() == member.Id);
                }
                else if (member is PostMemeber)
                {
                    users = Store.Users.Where(u => u.Posts.Any(p => p.ToString() == member.Id));
                }
                else if (member is RoleMember)
                {
                    users = Store.Users.Where(u => u.Roles.Contains(member.Id));
                }
                actual.ActualUserMember.AddRange(users.Select(u => new UserMember { Id = u.UserId.ToString(), Name = u.UserName, ParticipantType = "User" }));
                list.Add(actual);
            }
            return list;
        }
    }
}
