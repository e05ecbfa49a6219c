/*
 * Edits the properties of a manual-operation node in the approval flow designer and writes them
 * back into the workflow model. OnInitialize takes the node's activity and its first action event,
 * and these two objects are shared by every later step. SetValue copies their settings into form
 * fields. AfterBindData loads the form's operations into the operation combo and keeps them in
 * _operations. CheckCustomerCondition validates the title, the content and the chosen operation
 * before saving. GetValue writes the fields back and rebuilds the node's result list from the
 * chosen operation and the reject and terminate flags, so it relies on _operations having been
 * loaded.
 */
namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalDesign
{
    using Kingdee.BOS.ApprovalFlow.Elements;
    using Kingdee.BOS.Core;
    using Kingdee.BOS.Core.DynamicForm;
    using Kingdee.BOS.Core.DynamicForm.PlugIn;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
    using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
    using Kingdee.BOS.Core.Metadata;
    using Kingdee.BOS.Resource;
    using Kingdee.BOS.Util;
    using Kingdee.BOS.Workflow;
    using Kingdee.BOS.Workflow.ActionEvents;
    using Kingdee.BOS.Workflow.Assignment;
    using Kingdee.BOS.Workflow.Elements;
    using Kingdee.BOS.Workflow.Extends;
    using Kingdee.BOS.Workflow.Models;
    using Kingdee.BOS.Workflow.PlugIns.PlugInHelper;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;

    /// <summary>
    /// 审批流人工服务节点属性设置插件
    /// </summary>
    [Description("审批流人工服务节点属性设置插件")]
    public class ApprovalDesignManualOperationInfo : ApprovalDesignBaseEdit
    {
        #region 字段key
        /// <summary>
        /// Model field keys. The operation number and terminate keys are read both when the node is
        /// loaded and when it is saved.
        /// </summary>
        private const string KEY_FNAME = "FName";
        private const string KEY_FDES = "FDes";
        private const string KEY_OperationNumber = "FOperationNumber";
        private const string KEY_CanTerminate = "FCanTerminate";
        /// <summary>
        /// This field shows the activity's ActivityId. AfterBindData hides it unless the process
        /// allows it to be seen.
        /// </summary>
        public const string KEY_DefineId = "FDefineId";
        #endregion

        #region 私有字段
        /// <summary>
        /// The node being edited, assigned in OnInitialize. The exception there means later methods
        /// can use it without a null check.
        /// </summary>
        private ManualOperationActivity _activity;
        /// <summary>
        /// The node's first action event, cast to ApprovalAction. It holds the message,
        /// notification and result-list settings.
        /// </summary>
        private ApprovalAction _action;
        /// <summary>
        /// Combo items for the form's operations. This stays null until UpdateOperationList runs
        /// from AfterBindData.
        /// </summary>
        private List<EnumItem> _operations;
        #endregion

        /// <summary>
        /// 同意
        /// </summary>
        AssignResult _consetAction = new AssignResult
        {
            Id = EnumStatus.ApprovalAssignResult.Consent.ToString(),
            Name = LocaleValue.Parse("/2052/审批同意/1033/Consent/3076/審批同意"),
            OperationKey = "",
            ApprovalType = EnumStatus.AssignResultApprovalType.WorkflowForward
        };

        /// <summary>
        /// 终止
        /// </summary>
        AssignResult _terminateAction = new AssignResult
        {
            Id = EnumStatus.ApprovalAssignResult.Terminate.ToString(),
            Name = LocaleValue.Parse("/2052/终止流程/1033/Terminate Flow/3076/終止流程"),
            ApprovalType = EnumStatus.AssignResultApprovalType.Termination
        };

        /// <summary>
        /// 驳回
        /// </summary>
        AssignResult _rejectAction = new AssignResult
        {
            Id = EnumStatus.ApprovalAssignResult.Reject.ToString(),
            Name = LocaleValue.Parse("/2052/驳回重审/1033/Reject/3076/駁回重審"),
            bSave = (int)EnumStatus.AssignResultSave.Allow,
            ApprovalType = EnumStatus.AssignResultApprovalType.Reject
        };

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            // The element must carry a ManualOperationActivity. Any other activity type stops
            // initialization with an exception.
            this._activity = this._wfElement.Activity as ManualOperationActivity;

            if (this._activity == null)
            {
                throw new WorkflowException("ManualOperationActivity is null!");
            }

            // Only the first action event is used. The `as` cast leaves _action null if that event
            // is not an ApprovalAction.
            this._action = this._activity.ActionEvents[0] as ApprovalAction;
        }

        #region 覆写方法
        /// <summary>
        /// 额外的参数检查方法，子类可实现。只有返回True，才会真正异步保存业务模型。
        /// </summary>
        /// <returns>若返回False，将中断保存</returns>
        protected override bool CheckCustomerCondition()
        {
            // A missing title or content is passed as an empty string. Each text is checked
            // together with its localized field name, and a failed check aborts the save.
            string title = this.View.Model.GetValue("FTitle") == null ? "" : this.View.Model.GetValue("FTitle").ToString();
            string context = this.View.Model.GetValue("FContent") == null ? "" : this.View.Model.GetValue("FContent").ToString();
            if (!this.CheckDynamicText(title, ResManager.LoadKDString("标题", "002523030015937", Kingdee.BOS.Resource.SubSystemType.WORKFLOW, new object[0])) ||
                !this.CheckDynamicText(context, ResManager.LoadKDString("内容", "002523030015940", Kingdee.BOS.Resource.SubSystemType.WORKFLOW, new object[0])))
            {
                return false;
            }

            // The `as string` cast yields null for a non-string value, so IsNullOrWhiteSpace
            // rejects that as well as an empty selection.
            string operationNumber = this.View.Model.GetValue(KEY_OperationNumber) as string;
            if (string.IsNullOrWhiteSpace(operationNumber))
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择要调用的操作！", "002523030015964", Kingdee.BOS.Resource.SubSystemType.WORKFLOW, new object[0]));
                return false;
            }
            // This check runs only when the list has been loaded. The stored number must match an
            // item case-insensitively, and a number not in the list fails with the same message as
            // an empty one.
            if (this._operations != null)
            {
                var selected_operation = this._operations.FirstOrDefault(item => StringUtils.EqualsIgnoreCase(item.EnumId, operationNumber));
                if (selected_operation == null)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("请选择要调用的操作！", "002523030015964", Kingdee.BOS.Resource.SubSystemType.WORKFLOW, new object[0]));
                    return false;
                }
            }
            return true;
        }

        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Loading the operations first fills _operations before validation or GetActions can
            // read it.
            this.UpdateOperationList();
            this.SetDynamicText();
            // The define-id field is hidden both when the element has no process and when the
            // process disallows it.
            if (this._wfElement.Process == null || !this._wfElement.Process.CanDefineIdVisible)
            {
                this.View.GetControl(KEY_DefineId).Visible = false;
            }
            SetCheckRepeatSendEnable();
        }

        protected override void SetValue()
        {
            // The activity's display name and description go into the localized fields, and
            // GetValue reads them back from the same keys.
            this.SetLocaleValue("FDisplayName", this._activity.DisplayName);
            this.SetLocaleValue("FDescription", this._activity.Description);
            //设置单据操作
            this.View.Model.SetValue(KEY_CanTerminate, this._activity.CanTerminate);
            this.View.Model.SetValue("FCanReject", this._activity.CanReject);
            this.View.Model.SetValue("FCanSpecifyNext", this._activity.CanSpecifyNext);
            this.View.Model.SetValue("FChkSave", this._activity.CanSave);

            //参数
            this.SetConstArgumentForDynamicText("FTitle", this._action.MessageTitle);
            // The message title and content use the dynamic-text variants. The remaining action
            // settings are stored as plain constant arguments under matching keys.
            this.SetConstArgumentForDynamicText("FContent", this._action.MessageContent);
            this.SetConstArgument("FIsLock", this._action.IsAllowLock);
            this.SetConstArgument("FAllowForward", this._action.IsAllowForward);
            this.SetConstArgument("FAllowPassRound", this._action.IsAllowPassRound);
            this.SetConstArgument("FBatchDeal", this._action.IsAllowBatchDeal);

            this.SetConstArgument("FCheckEmail", this._action.IsMailNotice);
            this.SetConstArgument("FCheckMobile", this._action.IsSMSNotice);

            this.SetConstArgument("FSendMailTime", this._action.SendMailTime);
            this.SetConstArgument("FSendSMSTime", this._action.SendSMSTime);
            this.SetConstArgument("FSendMailMinute", this._action.SendMailMinute);
            this.SetConstArgument("FSendSMSMinute", this._action.SendSMSMinute);
            this.SetConstArgument("FCanSpecifyNext", this._action.CanSpecifyNext);
            this.SetConstArgument("FCanAddParticipant", this._action.CanAddParticipant);

            this.SetConstArgument("FSendXunTongTime", this._action.SendXunTongTime);
            this.SetConstArgument("FSendXunTongMinute", this._action.SendXunTongMinute);
            this.SetConstArgument("FCheckXunTong", this._action.IsXunTongNotice);

            this.SetConstArgument("FCheckRepeatSend", this._action.IsRepeatSend);
            this.SetConstArgument("FRepeatNoticeMinute", this._action.RepeatNoticeMinute);
            this.SetConstArgument("FRepeatNoticeMax", this._action.RepeatNoticeMax);


            // Participants are loaded before the operation number. The operation number comes from
            // the saved result list rather than from a direct property.
            this.SetParticipantsValue();

            string operationNumber = "";
            if (this._action.Actions != null)
            {
                // The result list is kept as a constant value inside the argument, so it is read
                // back as a sequence of AssignResult.
                IEnumerable<AssignResult> actions = this._action.Actions.GetConstValue<IEnumerable<AssignResult>>();

                // The selected operation is the OperationKey of the Consent entry. For example, a
                // list holding Consent with key X followed by Reject sets the field to X. If there
                // is no Consent entry or no Actions, the field gets "".
                AssignResult operationAction = actions.FirstOrDefault(item => StringUtils.EqualsIgnoreCase(item.Id, EnumStatus.ApprovalAssignResult.Consent.ToString()));

                if (operationAction != null)
                {
                    operationNumber = operationAction.OperationKey;
                }

            }

            //操作
            this.View.Model.SetValue(KEY_OperationNumber, operationNumber);
            this.View.Model.SetValue(KEY_DefineId, this._activity.ActivityId);
        }

        protected override void GetValue()
        {
            // The base fields are saved first, and then this node's own fields follow.
            base.GetValue();

            // 进行基本配置设置
            LocaleValue newStepTitle = this.GetLocaleValue("FDisplayName");
            this._activity.DisplayName = newStepTitle;
            // The same title and description are written to both the activity and its action, so
            // the two stay in step.
            this._action.DisplayName = newStepTitle;

            LocaleValue newStepDesc = this.GetLocaleValue("FDescription");
            this._activity.Description = newStepDesc;
            this._action.Description = newStepDesc;

            //单据操作

            this._activity.CanTerminate = (bool)this.View.Model.GetValue(KEY_CanTerminate);
            // These unboxing casts need the fields to hold bool values. FCanSpecifyNext goes
            // through Convert.ToBoolean instead, and that turns null into false.
            this._activity.CanReject = (bool)this.View.Model.GetValue("FCanReject");
            this._activity.CanSpecifyNext = Convert.ToBoolean(this.View.Model.GetValue("FCanSpecifyNext"));
            this._activity.CanSave = (bool)this.View.Model.GetValue("FChkSave");


            // Each field is wrapped back into an InArgument constant under the same key that
            // SetValue used.
            this._action.MessageTitle = this.GetConstArgumentForDynamicText<InArgument<string>>("FTitle");
            this._action.MessageContent = this.GetConstArgumentForDynamicText<InArgument<string>>("FContent");
            this._action.IsAllowLock = this.GetConstArgument<InArgument<bool>>("FIsLock");
            this._action.IsAllowForward = this.GetConstArgument<InArgument<bool>>("FAllowForward");
            this._action.IsAllowPassRound = this.GetConstArgument<InArgument<bool>>("FAllowPassRound");
            this._action.IsAllowBatchDeal = this.GetConstArgument<InArgument<bool>>("FBatchDeal");

            this._action.IsMailNotice = this.GetConstArgument<InArgument<bool>>("FCheckEmail");
            this._action.IsSMSNotice = this.GetConstArgument<InArgument<bool>>("FCheckMobile");

            this._action.SendMailTime = this.GetConstArgument<InArgument<int>>("FSendMailTime");
            this._action.SendSMSTime = this.GetConstArgument<InArgument<int>>("FSendSMSTime");
            this._action.SendMailMinute = this.GetConstArgument<InArgument<int>>("FSendMailMinute");
            this._action.SendSMSMinute = this.GetConstArgument<InArgument<int>>("FSendSMSMinute");
            // FCanSpecifyNext is stored both on the activity and on the action.
            this._action.CanSpecifyNext = this.GetConstArgument<InArgument<bool>>("FCanSpecifyNext");
            this._action.CanAddParticipant = this.GetConstArgument<InArgument<bool>>("FCanAddParticipant");

            this._action.SendXunTongTime = this.GetConstArgument<InArgument<int>>("FSendXunTongTime");
            this._action.SendXunTongMinute = this.GetConstArgument<InArgument<int>>("FSendXunTongMinute");
            this._action.IsXunTongNotice = this.GetConstArgument<InArgument<bool>>("FCheckXunTong");

            this._action.IsRepeatSend = this.GetConstArgument<InArgument<bool>>("FCheckRepeatSend");
            this._action.RepeatNoticeMinute = this.GetConstArgument<InArgument<int>>("FRepeatNoticeMinute");
            this._action.RepeatNoticeMax = this.GetConstArgument<InArgument<int>>("FRepeatNoticeMax");


            // GetActions runs last because it reads the model fields and _operations after
            // everything else is saved.
            this.GetParticipantsValue();
            this.GetActions();
        }

        #endregion

        /// <summary>
        /// Rebuilds the result list on every save. Consent always comes first, then Reject if
        /// FCanReject is set, then Terminate if FCanTerminate is set. For example, reject on and
        /// terminate off gives [Consent, Reject].
        /// </summary>
        private void GetActions()
        {
            List<AssignResult> actions = new List<AssignResult>();
            string operationNumber = this.View.Model.GetValue(KEY_OperationNumber) as string;
            bool canTerminate = (bool)this.View.Model.GetValue(KEY_CanTerminate);
            bool canReject = (bool)this.View.Model.GetValue("FCanReject");
            //同意操作
            EnumItem AgreeOperation = this._operations.FirstOrDefault(item => StringUtils.EqualsIgnoreCase(item.EnumId, operationNumber));
            // The consent entry takes the chosen operation's caption as its name and the operation
            // number as its key. The same field instance is updated and reused on each save.
            this._consetAction.Name = AgreeOperation.Caption;
            this._consetAction.OperationKey = operationNumber;

            actions.Add(this._consetAction);
            if (canReject)
            {
                actions.Add(this._rejectAction);
            }
            if (canTerminate)
            {
                actions.Add(this._terminateAction);
            }

            // A new argument replaces the old one, so results from an earlier save are dropped
            // rather than merged.
            this._action.Actions = new InArgument<IEnumerable<AssignResult>>();
            this._action.Actions.SetConstValue<IEnumerable<AssignResult>>(actions);
        }

        private void SetDynamicText()
        {
            // Both dynamic-text controls receive the same property data, DesignDynamicTextData.
            this.View.GetControl<WorkflowDynamicText>("FTitle").SetPropertyData(this.DesignDynamicTextData);
            this.View.GetControl<WorkflowDynamicText>("FContent").SetPropertyData(this.DesignDynamicTextData);
        }

        private void UpdateOperationList()
        {
            var operationControl = this.View.GetControl<ComboFieldEditor>(KEY_OperationNumber);
            // The current selection is passed to the loader together with the element's form id.
            string selectValue = ObjectUtils.GetString(this.View.Model.GetValue(KEY_OperationNumber));
            this._operations = FormOperationsLoader.BuildOperationEnumList(this.Context, this._wfElement.FormId, mustSupportFormAction: true,selectValue: selectValue);
            this.RemoveNotImplementOperation(this._operations);
            // Items are removed before they are bound, so the combo and _operations always hold
            // the same filtered list.
            operationControl.SetComboItems(this._operations);
        }

        // 不实现的操作
        private void RemoveNotImplementOperation(List<EnumItem> operations)
        {
            // 执行: ap5.2之前的关闭，取消关闭；2023.5.19
            // 单据操作列表，添加了【关闭】、【取消关闭】后，ap5.2之前的关闭，取消关闭 无法实现。
            // 审批流原本的取消审核流程也无法实现了（其实在新架构下没有无审核的概念）

            if (operations != null && operations.Count > 0)
            {
                // Two operation ids are dropped from the list. The value currently selected is
                // kept, so a node saved with one of them still shows it. If the field holds
                // AbortProcInst, only AbortWithUnAuditProcInst is removed.
                var notImp = new HashSet<string> { "AbortProcInst", "AbortWithUnAuditProcInst" };
                string value = ObjectUtils.Object2String(this.View.Model.GetValue(KEY_OperationNumber));
                notImp.Remove(value);
                // An empty or null list is left untouched.
                operations.RemoveAll(x => notImp.Contains(x.EnumId));
            }
        }
    }
}
