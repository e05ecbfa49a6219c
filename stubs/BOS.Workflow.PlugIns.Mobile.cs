// Stand-in for the host platform the plug-ins run on (not that platform): the mobile workflow provider (approval, add-sign, interaction flags, posts) over the in-memory store.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Mobile;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Mobile;
using Kingdee.BOS.Workflow.Models.Template.Config;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.WorkflowMember;
using Store = Kingdee.BOS.ServiceHelper.PlatformStore;

namespace Kingdee.BOS.Workflow.PlugIns.Mobile
{
    // What the list the screen came from was filtered by; handed on to the list it goes back to.
    public partial class FilterData { }

    public partial class ApprovalArg
    {
        public string AssignId { get; set; }
        public string ActionResult { get; set; }
        public string Disposition { get; set; }
        public int PostId { get; set; }
        public Dictionary<int, IList<UserMember>> DicNext { get; set; }
        public bool RejectReturn { get; set; }
        public int Target { get; set; }
        public OperateOption Option { get; set; }
        public byte[] MobileEsignature { get; set; }
    }

    public static partial class MobileHelper
    {
        public static void GetFilterParameter(ref FilterData filterData, InitializeEventArgs e)
        {
            var data = e.Paramter.GetCustomParameter("FilterData") as FilterData;
            if (data != null) filterData = data;
        }

        public static void SetFilterParameter(FilterData filterData, MobileListShowParameter parameter)
        {
            parameter.CustomComplexParams["FilterData"] = filterData;
        }
    }

    public partial class WfUserSettingModel
    {
        public MobileApprovalJumpType JumpType { get; set; }
    }

    // Questions an approval puts to the user come from the store's table "WF_Interaction" (rows: AssignId,
    // FormId, Message, SupportMobile, IsInteractive); checks it fails from "WF_Validation" (AssignId, Level
    // "Error"/"Warning", Message). A mobile e-signature sent with an approval is kept in "WF_MobileEsignature".
    public partial class MobileWFProvider
    {
        private readonly List<string> _interactionFlags = new List<string>();

        public MobileWFProvider(Context ctx) : this(ctx, null) { }
        public MobileWFProvider(Context ctx, IDynamicFormView view) { Context = ctx; }

        public Context Context { get; }
        public Dictionary<string, AddsignContext> AddsignContextDict { get; } = new Dictionary<string, AddsignContext>();
        public WfUserSettingModel WfUserSettingModel { get; } = new WfUserSettingModel();

        // The posts the user may act as: the task's posts, else the user's own.
        public List<KeyValuePair<int, string>> GetPostList(string assignId)
        {
            FormHost.Record($"MobileWFProvider.GetPostList({assignId})");
            var assign = Store.FindAssignment(assignId);
            var user = Store.FindUser(Context.UserId);
            var posts = assign != null && assign.Posts.Count > 0 ? assign.Posts : user == null ? new List<int>() : user.Posts;
            return posts.Select(p => new KeyValuePair<int, string>(p, Store.PostName(p))).ToList();
        }

        public List<KeyValuePair<int, string>> GetPostInfoList(string assignId) { return GetPostList(assignId); }

        // Whether the step's participants may be found through the approver's post (any step of a process).
        // A post relation is set up when the step's participants name a post.
        public static bool HasPostRelation(Activity activity, Process process)
        {
            var action = activity == null ? null : activity.ActionEvents.OfType<ApprovalAction>().FirstOrDefault();
            var participants = action == null || action.Participants == null ? null : action.Participants.GetConstValue<IEnumerable<ActionParticipant>>();
            return participants != null && participants.Any(p => p.Members.Any(m => m is PostMemeber));
        }

        // The bill is saved before the result is submitted when the result says so (bSave 0 = AssignResultSave.Allow).
        public static bool IsSubmitSave(ActionEventCollection actionEvents, string actionResult)
        {
            var action = actionEvents == null ? null : actionEvents.OfType<ApprovalAction>().FirstOrDefault();
            var results = action == null || action.Actions == null ? null : action.Actions.GetConstValue<IEnumerable<AssignResult>>();
            var result = results == null ? null : results.FirstOrDefault(r => r.Id == actionResult);
            return result != null && result.bSave == (int)AssignResultSave.Allow;
        }

        public static IOperationResult BillSubmitVerification(IDynamicFormView view, OperateOption option, ApprovalAssign assign, ElementControlCollection elementControl, string objectTypeId)
        {
            FormHost.Record($"MobileWFProvider.BillSubmitVerification({objectTypeId}, {assign?.KeyValue})");
            var ctx = view == null ? null : view.Context; // a wrapper built without a view (AddSignEdit) saves the same bill
            var info = Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetFormMetaData(ctx, objectTypeId).BusinessInfo;
            var bill = Kingdee.BOS.ServiceHelper.BusinessDataServiceHelper.LoadSingle(ctx, assign.KeyValue, info);
            return Kingdee.BOS.Contracts.ServiceFactory.GetSaveService(ctx).Save(ctx, info, new[] { bill }, option, "Save");
        }

        public void SetInteractionFlag(string formId) { _interactionFlags.Add(formId); }
        public void ResetInteractionFlag() { _interactionFlags.Clear(); }

        private static List<Dictionary<string, object>> Rows(string table, string assignId)
        {
            List<Dictionary<string, object>> rows;
            return Store.Tables.TryGetValue(table, out rows) ? rows.Where(r => Convert.ToString(r["AssignId"]) == assignId).ToList() : new List<Dictionary<string, object>>();
        }

        private static string Text(Dictionary<string, object> row, string key)
        {
            object value;
            return row.TryGetValue(key, out value) ? Convert.ToString(value) : null;
        }

        public IOperationResult Approval(ApprovalArg arg)
        {
            FormHost.Record($"MobileWFProvider.Approval({arg.AssignId}, {arg.ActionResult}, \"{arg.Disposition}\", post {arg.PostId}, target {arg.Target}, rejectReturn {arg.RejectReturn}{(arg.MobileEsignature == null ? "" : ", e-signature")})");
            var option = arg.Option ?? OperateOption.Create();
            var result = new OperationResult();
            var item = Store.ApprovalItems.FirstOrDefault(i => i.AssignId == arg.AssignId && i.ReceiverId == Context.UserId && i.Status != ApprovalItemStatus.Finished);
            if (item == null)
            {
                result.OperateResult.Add(new OperateResult { PKValue = arg.AssignId, Message = "待办任务不存在或已处理！" });
                return result;
            }
            var ask = Rows("WF_Interaction", arg.AssignId).FirstOrDefault(r => !_interactionFlags.Contains(Text(r, "FormId")) && !option.GetInteractionFlag().ContainsKey(Text(r, "FormId")));
            if (ask != null)
            {
                result.InteractionContext = new InteractionContext
                {
                    InteractionFormId = Text(ask, "FormId"),
                    SimpleMessage = Text(ask, "Message"),
                    SupportMobile = Text(ask, "SupportMobile") != "False",
                    IsInteractive = Text(ask, "IsInteractive") != "False",
                    Option = option
                };
                return result;
            }
            foreach (var check in Rows("WF_Validation", arg.AssignId).Where(r => Text(r, "Level") != "Warning" || !option.GetIgnoreWarning()))
            {
                result.ValidationErrors.Add(new ValidationErrorInfo { BillPKID = arg.AssignId, Title = "WF", Message = Text(check, "Message"), Level = Text(check, "Level") == "Warning" ? ErrorLevel.Warning : ErrorLevel.Error });
            }
            if (result.ValidationErrors.Count > 0) return result;
            AddsignContext addsign;
            if (AddsignContextDict.TryGetValue(arg.AssignId, out addsign))
            {
                AssignmentServiceHelper.AddsignAssignment(Context, addsign.AssignId, addsign.AddReceiverList, addsign.AddsignType, addsign.Disposition);
                AddsignContextDict.Remove(arg.AssignId);
            }
            var action = item.Actions.FirstOrDefault(a => string.Equals(a.Id, arg.ActionResult, StringComparison.OrdinalIgnoreCase));
            var submitted = Store.Clone(item);
            submitted.ActionResult = arg.ActionResult;
            submitted.ActionResultType = action == null ? default(AssignResultApprovalType) : action.ApprovalType;
            submitted.AssignResult = action;
            submitted.Disposition = arg.Disposition;
            submitted.ReceiverPostId = arg.PostId > 0 ? arg.PostId : (int?)null;
            var next = option.ContainsVariable("WF_NextActHandler") ? option.GetVariableValue<Dictionary<int, IList<UserMember>>>("WF_NextActHandler") : arg.DicNext;
            var context = new ApprovalAssignmentContext
            {
                Option = option,
                RejectReturn = arg.RejectReturn,
                NextActHandler = next,
                Target = arg.Target > 0 ? arg.Target : (int?)null,
                ActivityInstance = Store.ActInstOfAssign(arg.AssignId)
            };
            context.ApprovalItems.Add(submitted);
            var submit = ApprovalAssignmentServiceHelper.SubmitApprovalItem(Context, context);
            if (submit.IsSuccess && arg.MobileEsignature != null)
            {
                List<Dictionary<string, object>> signs;
                if (!Store.Tables.TryGetValue("WF_MobileEsignature", out signs)) Store.Tables["WF_MobileEsignature"] = signs = new List<Dictionary<string, object>>();
                signs.Add(new Dictionary<string, object> { { "AssignId", arg.AssignId }, { "UserId", Context.UserId }, { "Signature", Convert.ToBase64String(arg.MobileEsignature) } });
            }
            return submit;
        }

        public OperateResult AddSign(AddsignContext addsign)
        {
            FormHost.Record($"MobileWFProvider.AddSign({addsign.AssignId}, {addsign.AddsignType}, \"{addsign.Disposition}\")");
            var results = AssignmentServiceHelper.AddsignAssignment(Context, addsign.AssignId, addsign.AddReceiverList, addsign.AddsignType, addsign.Disposition);
            return new OperateResult
            {
                PKValue = addsign.AssignId,
                SuccessStatus = results.Count > 0 && results.All(r => r.SuccessStatus),
                Message = string.Join(";", results.Select(r => r.Message))
            };
        }

        // What the page's success layer shows: where the user goes next.
        public JSONObject GetApprovalLayerJson(MobileApprovalJumpType jumpType)
        {
            return new JSONObject { { "jumpType", jumpType.ToString() }, { "message", "审批成功" } };
        }

        // The user left the success layer: the screen goes back to its opener and closes.
        public void OnApprovalLayerBack(IDynamicFormView view, string value)
        {
            view.ReturnToParentWindow(string.IsNullOrEmpty(value) ? WfUserSettingModel.JumpType.ToString() : value);
            view.Close();
        }

        public void OnApprovalOptionBack(IDynamicFormView view, string value)
        {
            MobileApprovalJumpType jumpType;
            if (Enum.TryParse(value, true, out jumpType)) WfUserSettingModel.JumpType = jumpType;
        }
    }
}

