// Stand-in for the host platform the plug-ins run on (not that platform): the approval task-processing plug-in bases and the post helper.
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Template.Config;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.WorkflowMember;

namespace Kingdee.BOS.Workflow.PlugIns
{
    public partial class AssignApprovalBaseEditSingle : AbstractDynamicFormPlugIn
    {
        protected string _currentAssignId;
        protected ApprovalAssign _policy;
        protected FormMetadata _formMetaData;
        protected OperationStatus _formStatus;
        protected string _approvalItemId;
        protected ApprovalItem _approvalItem;
        protected ActivityInstance _activityInstance;
        protected string _billPageId;
        protected bool _nextHandlerControl;
        protected bool _isSetNextHandler;
        protected bool _receiverIsAddsign;
        protected Dictionary<string, AddsignContext> _addsignContextDict = new Dictionary<string, AddsignContext>();
        protected List<Tuple<string, string>> _optionList = new List<Tuple<string, string>>();

        public int PostId { get; set; }
        public bool IsOpenBySSO { get; set; }

        protected virtual string KEY_AssignResultGroup
        {
            get { return "FRadioGroup"; }
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            _currentAssignId = Convert.ToString(View.OpenParameter.GetCustomParameter("AssignId"));
            _policy = AssignmentServiceHelper.GetApprovalAssignByAssignId(Context, _currentAssignId);
            _approvalItemId = Convert.ToString(View.OpenParameter.GetCustomParameter("ApprovalItemId"));
            if (string.IsNullOrWhiteSpace(_approvalItemId))
            {
                _approvalItemId = AssignmentServiceHelper.OpenApprovalItem(Context, Context.UserId, _currentAssignId);
            }
            _approvalItem = AssignmentServiceHelper.GetApprovalItemById(Context, _approvalItemId);
            if (_policy != null && !string.IsNullOrWhiteSpace(_policy.ObjectTypeId))
            {
                _formMetaData = MetaDataServiceHelper.GetFormMetaData(Context, _policy.ObjectTypeId);
            }
            _formStatus = GetParameterOperationStatus(View);
            _activityInstance = PlatformStore.Clone(PlatformStore.ActInstOfAssign(_currentAssignId));
        }

        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
            if (_approvalItem == null || _approvalItem.Actions.Count == 0)
            {
                return;
            }
            var chosen = _approvalItem.Actions.FirstOrDefault(a => a.Id == _approvalItem.ActionResult)
                ?? _approvalItem.Actions.FirstOrDefault(a => _policy != null && a.Id == _policy.DefaultResult)
                ?? _approvalItem.Actions[0];
            Model.SetValue(KEY_AssignResultGroup, chosen.Id);
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            _optionList = (_approvalItem == null ? new List<AssignResult>() : _approvalItem.Actions)
                .Select(a => Tuple.Create(a.Id, Convert.ToString(a.Name))).ToList();
            var group = View.GetControl(KEY_AssignResultGroup);
            if (group != null)
            {
                group.SetCustomPropertyValue("items", string.Join(";", _optionList.Select(o => o.Item1 + "=" + o.Item2)));
            }
            ShowApprovalBill();
            LoadBillData();
            InitApprovalInfo();
            ShowOthers();
        }

        private void LoadBillData()
        {
            var billView = string.IsNullOrEmpty(_billPageId) ? null : View.GetView(_billPageId);
            var model = billView == null ? null : billView.Model as DynamicFormModel;
            if (model != null && _policy != null)
            {
                model.DataObject = BusinessDataServiceHelper.LoadSingle(Context, _policy.KeyValue, billView.BusinessInfo);
            }
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            switch ((e.BarItemKey ?? "").ToUpperInvariant())
            {
                case "TBWFSUBMIT":
                    Submit();
                    break;
                case "TBWFFORWARD":
                    Forward();
                    break;
                case "TBWFADDSIGN":
                    Addsign();
                    break;
                case "TBWFPASSROUND":
                    PassRound();
                    break;
                case "TBWFCLOSE":
                    View.Close();
                    break;
            }
        }

        public static OperationStatus GetParameterOperationStatus(IDynamicFormView view)
        {
            object value = view.OpenParameter.GetCustomParameter("OperationStatus");
            if (value != null)
            {
                return (OperationStatus)Enum.Parse(typeof(OperationStatus), value.ToString(), true);
            }
            return GetParameterItemStatus(view) == ApprovalItemStatus.Finished ? OperationStatus.VIEW : OperationStatus.EDIT;
        }

        public static ApprovalItemStatus GetParameterItemStatus(IDynamicFormView view)
        {
            object value = view.OpenParameter.GetCustomParameter("Status");
            return value == null ? ApprovalItemStatus.Processing : (ApprovalItemStatus)Enum.Parse(typeof(ApprovalItemStatus), value.ToString(), true);
        }

        protected virtual void ShowApprovalBill()
        {
            if (_policy == null || string.IsNullOrWhiteSpace(_policy.ObjectTypeId))
            {
                return;
            }
            var param = new Kingdee.BOS.Core.Bill.BillShowParameter();
            _billPageId = Guid.NewGuid().ToString();
            param.PageId = _billPageId;
            param.FormId = _policy.ObjectTypeId;
            param.PKey = _policy.KeyValue;
            param.Status = _formStatus;
            param.OpenStyle.ShowType = ShowType.Embed;
            param.OpenStyle.TagetKey = "FPanelBill";
            View.ShowForm(param);
        }

        protected virtual void InitApprovalInfo()
        {
        }

        protected virtual void ShowOthers()
        {
        }

        protected bool GetCanSpecifyNext(Activity activity)
        {
            var events = activity == null ? new List<ActionEvent>() : activity.ActionEvents;
            var canSpecifyNext = events.OfType<ApprovalAction>().Select(a => a.CanSpecifyNext)
                .Concat(events.OfType<OriginatorModifyAction>().Select(a => a.CanSpecifyNext)).FirstOrDefault(a => a != null);
            return canSpecifyNext != null && canSpecifyNext.GetConstValue<bool>();
        }

        protected string DistinctUserMember(Dictionary<string, string> dictAssign, IList<UserMember> users)
        {
            var names = new List<string>();
            foreach (var user in users ?? new List<UserMember>())
            {
                if (user == null || dictAssign.ContainsKey(user.Id))
                {
                    continue;
                }
                dictAssign[user.Id] = user.Name;
                names.Add(user.Name ?? user.Id);
            }
            return string.Join(",", names);
        }

        protected void EnableNextActHandler(bool enabled)
        {
            var control = View.GetControl("FNextActHandler");
            if (control != null)
            {
                control.Enabled = enabled;
            }
        }

        protected void RefreshNextActHandler(string text)
        {
            Model.SetValue("FNextActHandler", text);
            View.UpdateView("FNextActHandler");
        }

        protected string GetAssignResult()
        {
            return Convert.ToString(Model.GetValue(KEY_AssignResultGroup));
        }

        protected AssignResultApprovalType GetAssignResultType(Activity checkStartActivity)
        {
            return GetAssignResultType(_approvalItem, GetAssignResult(), checkStartActivity);
        }

        protected AssignResultApprovalType GetAssignResultType(ApprovalItem approvalItem, string actionResult, Activity checkStartActivity)
        {
            var action = approvalItem == null ? null : approvalItem.Actions.FirstOrDefault(a => a.Id == actionResult);
            if (action == null)
            {
                return default(AssignResultApprovalType);
            }
            if (checkStartActivity is StartActivity && action.ApprovalType != AssignResultApprovalType.Reject && action.ApprovalType != AssignResultApprovalType.Termination)
            {
                return default(AssignResultApprovalType);
            }
            return action.ApprovalType;
        }

        protected string GetOpinionFilter()
        {
            var filter = string.Format("(FIsPrivate='0' or (FIsPrivate='1' and FCreatorId = {0}))", Context.UserId);
            var type = GetAssignResultType(null);
            if (type != default(AssignResultApprovalType))
            {
                filter += string.Format(" and FApprovalType = '{0}'", (int)type);
            }
            return filter;
        }

        protected void FillApprovalItem()
        {
            var result = GetAssignResult();
            var action = _approvalItem.Actions.FirstOrDefault(a => a.Id == result);
            _approvalItem.ActionResult = result;
            _approvalItem.AssignResult = action;
            _approvalItem.ActionResultType = action == null ? default(AssignResultApprovalType) : action.ApprovalType;
            _approvalItem.Disposition = Convert.ToString(Model.GetValue("FDisposition"));
            _approvalItem.ReceiverPostId = PostId;
        }

        protected bool GetAllowRejectReturn()
        {
            return GetAllowRejectReturn(_approvalItem, GetAssignResult());
        }

        public static bool GetAllowRejectReturn(ApprovalItem approvalItem, string actionResult)
        {
            var action = approvalItem == null ? null : approvalItem.Actions.FirstOrDefault(a => a.Id == actionResult);
            return action != null && action.AllowRejectReturn;
        }

        protected bool CheckNextHandler()
        {
            Process process;
            Activity activity;
            Dictionary<int, IList<UserMember>> dicNext;
            if (!BuildCheckNextHandlerArgs(out process, out activity, out dicNext) || dicNext == null || process == null)
            {
                return true;
            }
            foreach (var next in dicNext)
            {
                if (!process.Activities.Any(a => a.ActivityId == next.Key))
                {
                    View.ShowErrMessage(string.Format("下一环节[{0}]不在流程中，不能指定处理人！", next.Key), "");
                    return false;
                }
            }
            return true;
        }

        protected virtual bool BuildCheckNextHandlerArgs(out Process processDefine, out Activity activityDefine, out Dictionary<int, IList<UserMember>> dicNext)
        {
            processDefine = null;
            activityDefine = null;
            dicNext = null;
            return false;
        }

        protected bool HasPostRelation(Activity activity, Process process)
        {
            return Mobile.MobileWFProvider.HasPostRelation(activity, process);
        }

        protected bool ShowApprovalDealByCilentType(string assignId, ApprovalItemStatus status)
        {
            object value = SystemParameterServiceHelper.GetParamter(Context, 0, 0, "WF_SystemParameter", "H5DealWithoutForm", 0);
            return status == ApprovalItemStatus.Processing && value != null && Convert.ToBoolean(value);
        }

        protected virtual void SetBillBarMenu(ElementControlCollection elementControl, string billFormId, string preKey = "tbWFSubmit")
        {
            var meta = MetaDataServiceHelper.GetFormMetaData(Context, billFormId);
            if (meta != null)
            {
                WorkflowPlugInHelper.SetDynamicBarItem(View.GetMainMenu(), elementControl, meta.GetLayoutInfo().GetFormAppearance().Menu, preKey);
            }
        }

        public void Submit(OperateOption option = null)
        {
            if (SubmitValidate(option))
            {
                SubmitAssignment(PostId, option);
            }
        }

        protected virtual bool SubmitValidate(OperateOption option = null)
        {
            return true;
        }

        protected virtual void SubmitAssignment(int? postId, OperateOption option = null)
        {
            _approvalItem = AssignmentServiceHelper.GetApprovalItemById(Context, _approvalItemId);
            if (_approvalItem == null)
            {
                return;
            }
            FillApprovalItem();
            var context = new Kingdee.BOS.Workflow.Models.ApprovalAssignment.ApprovalAssignmentContext { ApprovalItems = new List<ApprovalItem> { _approvalItem }, Option = option ?? OperateOption.Create() };
            var result = ApprovalAssignmentServiceHelper.SubmitApprovalItem(Context, context);
            if (result.IsSuccess)
            {
                View.Close();
            }
            else
            {
                View.ShowOperateResult(result.OperateResult);
            }
        }

        protected void Forward()
        {
            ShowAssignForm("WF_AssignForward", null);
        }

        protected void Addsign()
        {
            ShowAssignForm("WF_AssignAddsign", result =>
            {
                var context = result.ReturnData as AddsignContext;
                if (context != null)
                {
                    context.AssignId = context.AssignId ?? _currentAssignId;
                    _addsignContextDict[context.AssignId] = context;
                }
            });
        }

        protected void PassRound()
        {
            ShowAssignForm("WF_AssignPassRound", null);
        }

        private void ShowAssignForm(string formId, Action<FormResult> callback)
        {
            var param = new DynamicFormShowParameter { FormId = formId };
            param.CustomParams.Add("AssignId", _currentAssignId);
            param.CustomParams.Add("ApprovalItemId", _approvalItemId);
            param.OpenStyle.ShowType = ShowType.Modal;
            View.ShowForm(param, callback);
        }
    }

    public partial class AssignApprovalBatch : AbstractDynamicFormPlugIn
    {
        protected List<string> _assignIds = new List<string>();
        protected ApprovalAssign _policy;

        protected virtual string KEY_AssignResultGroup
        {
            get { return "FRadioGroup"; }
        }

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            _assignIds = Convert.ToString(View.OpenParameter.GetCustomParameter("AssignIds") ?? "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            _policy = AssignmentServiceHelper.GetApprovalAssignByAssignId(Context, _assignIds.FirstOrDefault());
        }

        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            if (string.Equals(e.BarItemKey, "tbWFSubmit", StringComparison.OrdinalIgnoreCase))
            {
                Submit();
            }
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            if (string.Equals(e.Key, "FBtnWFSubmit", StringComparison.OrdinalIgnoreCase))
            {
                Submit();
            }
        }

        public void Submit(OperateOption option = null)
        {
            if (!SubmitValidate(option))
            {
                return;
            }
            var result = Convert.ToString(Model.GetValue(KEY_AssignResultGroup));
            var disposition = Convert.ToString(Model.GetValue("FDisposition"));
            var items = new List<ApprovalItem>();
            BusinessInfo info = null;
            foreach (var assignId in _assignIds)
            {
                var itemId = AssignmentServiceHelper.OpenApprovalItem(Context, Context.UserId, assignId);
                var item = AssignmentServiceHelper.GetApprovalItemById(Context, itemId);
                if (item == null)
                {
                    continue;
                }
                var action = item.Actions.FirstOrDefault(a => a.Id == result);
                item.ActionResult = result;
                item.AssignResult = action;
                item.ActionResultType = action == null ? default(AssignResultApprovalType) : action.ApprovalType;
                item.Disposition = disposition;
                items.Add(item);
                if (info == null)
                {
                    var assign = AssignmentServiceHelper.GetApprovalAssignByAssignId(Context, assignId);
                    var meta = assign == null ? null : MetaDataServiceHelper.GetFormMetaData(Context, assign.ObjectTypeId);
                    info = meta == null ? null : meta.BusinessInfo;
                }
            }
            var context = CreateAssignContext(info, items);
            context.Option = option ?? OperateOption.Create();
            var operationResult = CallBatchDealService(context);
            if (operationResult.IsSuccess)
            {
                View.ShowMessage(string.Join(Environment.NewLine, operationResult.OperateResult.Select(r => r.Message)));
                View.ReturnToParentWindow(true);
                View.Close();
            }
            else
            {
                View.ShowOperateResult(operationResult.OperateResult);
            }
        }

        protected virtual bool SubmitValidate(OperateOption option = null)
        {
            return _assignIds.Count > 0;
        }

        protected virtual AssignmentContext CreateAssignContext(BusinessInfo info, List<ApprovalItem> receiverItems)
        {
            return new AssignmentContext { Info = info, ApprovalItems = receiverItems };
        }

        protected virtual IOperationResult CallBatchDealService(AssignmentContext assignContext)
        {
            return AssignmentServiceHelper.SubmitApprovalItem(Context, assignContext);
        }
    }
}

namespace Kingdee.BOS.Workflow.PlugIns.PlugInHelper
{
    public partial class ParticipantHelper
    {
        public static List<KeyValuePair<int, string>> GetValidPosts(Context ctx, string assignId)
        {
            FormHost.Record($"ParticipantHelper.GetValidPosts({assignId})");
            var user = PlatformStore.FindUser(ctx.UserId);
            var assign = PlatformStore.FindAssignment(assignId);
            var posts = user == null ? new List<int>() : user.Posts.Where(p => assign == null || assign.Posts.Count == 0 || assign.Posts.Contains(p));
            return posts.Select(p => new KeyValuePair<int, string>(p, PlatformStore.PostName(p))).ToList();
        }

        public static void ShowPostListForm(IDynamicFormView view, List<KeyValuePair<int, string>> posts, Action<FormResult> callback)
        {
            var param = new DynamicFormShowParameter { FormId = "WF_ApprovalPostSelect" };
            param.CustomComplexParams.Add("Posts", posts);
            param.OpenStyle.ShowType = ShowType.Modal;
            view.ShowForm(param, callback);
        }
    }
}

namespace Kingdee.BOS.ApprovalFlow.PlugIns.PlugInHelper
{
    public partial class ParticipantHelper : Kingdee.BOS.Workflow.PlugIns.PlugInHelper.ParticipantHelper
    {
    }
}
