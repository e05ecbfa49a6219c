/*
 * Backs the designer form for an approval flow's start node, editing the first action of the
 * node's StartActivity, which is an OriginatorModifyAction. InitParam caches the node, that action
 * and the valid operations of the bound form, so it must run before SetValue and GetValue, which
 * read _activity and _action. SetValue copies the stored settings into the form, and GetValue
 * writes them back. The FActions grid is rebuilt from the two fixed rows in _assginDefaultResults,
 * merged with stored results by Id. Operation columns are filled from a modal picker or checked as
 * typed text against _operations, and CheckCustomerCondition validates the dynamic title, content
 * and timeout settings before saving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.PlugIns;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalDesign
{
    /// <summary>
    /// Designer plug-in for the start node; its editing rules are built on top of
    /// ApprovalDesignBaseEdit.
    /// </summary>
    [Description("审批流开始节点配置插件")]
    public class ApprovalDesignStartActivityInfo : ApprovalDesignBaseEdit
    {
        #region 列字段标识

        /// <summary>
        /// 节点名称
        /// </summary>
        private const string KEY_FDisplayName = "FDisplayName";
        /// <summary>
        /// 节点说明
        /// </summary>
        private const string KEY_FDescription = "FDescription";

        /// <summary>
        /// Grid columns that hold the approval operation chosen for a result row, as a hidden key
        /// and a visible name; CheckOperation and OnOperationWindowReturn keep the two in step.
        /// </summary>
        private const string KEY_FOperationKey = "FOperationKey";
        private const string KEY_FOperationName = "FOperationName";

        /// <summary>
        /// Field that shows the node's ActivityId; AfterBindData hides it unless the flow process
        /// allows it to be seen.
        /// </summary>
        public const string KEY_DefineId = "FDefineId";

        /// <summary>
        /// Grid columns for the cancel operation of a result row, stored and resolved the same way
        /// as the approval operation pair.
        /// </summary>
        private const string KEY_FCancelOperationKey = "FCancelOperationKey";
        private const string KEY_FCancelOperationName = "FCancelOperationName";

        /// <summary>
        /// 开始节点对象
        /// </summary>
        private StartActivity _activity;

        /// <summary>
        /// 提交重审/审批步骤
        /// </summary>
        private OriginatorModifyAction _action;

        /// <summary>
        /// 获取表单操作
        /// </summary>
        private List<FormOperation> _operations;
        #endregion

        /// <summary>
        /// Fixed result rows that SetActions always shows, in this order: re-submit first, then
        /// terminate flow. Only re-submit allows cancelling. Both allow saving.
        /// </summary>
        private List<AssignResult> _assginDefaultResults = new List<AssignResult>
            {
                new AssignResult
                {
                    // Ids are enum names turned into strings; SetActions matches stored results to
                    // these rows by Id, ignoring case, and SetApprovalType sets the result type
                    // from them.
                    Id = ApprovalAssignResult.HANDLE.ToString(),
                    Name = LocaleValue.Parse("/2052/重新提交/1033/Re-submit/3076/重新提交", null),
                    bSave = (int)AssignResultSave.Allow,
                    ApprovalType = AssignResultApprovalType.WorkflowForward,
                    AllowCancel = true
                },
                new AssignResult
                {
                    Id = ApprovalAssignResult.Terminate.ToString(),
                    Name = LocaleValue.Parse("/2052/终止流程/1033/Terminate Flow/3076/終止流程", null),
                    bSave = (int)AssignResultSave.Allow,
                    ApprovalType = AssignResultApprovalType.Termination
                }
            };
        #region InitailizeCore

        /// <summary>
        /// Runs the base setup first, so _wfElement is available when InitParam reads it.
        /// </summary>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // Throws a WorkflowException when the edited activity is not a StartActivity, which
            // stops the form from opening.
            InitParam();
        }
        #endregion

        #region AfterBindDataCore
        /// <summary>
        /// After the data is bound, sets up the dynamic text controls and then applies visibility
        /// and enablement rules to the fields.
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            //设置动态文本数据
            SetDynamicText();
            // Tab change events must be raised, or TabItemSelectedChange never rebuilds the
            // timeout auto-approval combo.
            View.GetControl<TabControl>("FTab").SetFireSelChanged(true);

            //设置“唯一值”控件是否为“可见”的属性
            if ((_wfElement.Process == null) || (!_wfElement.Process.CanDefineIdVisible))
            {
                // The unique-value field is hidden when there is no process or the process does
                // not allow it to be shown.
                View.GetControl(KEY_DefineId).Visible = false;
            }
            //设置按场景检查重提交开关是否可启用
            SetCheckRepeatSendEnable();

            // Only row 0 of the operation name column is switched. It is locked for an
            // ApprovalStartActivity and editable for any other start activity.
            if (_wfElement.Activity is ApprovalStartActivity)
            {
                View.GetFieldEditor<FieldEditor>(KEY_FOperationName, 0).Enabled = false;
            }
            else
            {
                View.GetFieldEditor<FieldEditor>(KEY_FOperationName, 0).Enabled = true;
            }
        }
        #endregion

        #region EntryBarItemClick
        /// <summary>
        /// Handles toolbar clicks on the FActions grid. Keys are compared in upper case, so the key
        /// matches whatever case it was defined in.
        /// </summary>
        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            base.EntryBarItemClick(e);
            switch (e.BarItemKey.ToUpper())
            {
                case "TBSETDEFAULT":///设默认按处理按钮
                    // Marks the current grid row as the only default result.
                    SetDefaultAssignResult();
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region AfterDoOperation
        /// <summary>
        /// After a new grid row is added, it gets the next numeric result code.
        /// </summary>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            switch (e.Operation.Operation.ToUpper())
            {
                case "NEWENTRY": ///新建结果值
                    SetActionResultCode();
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region BeforeF7Select
        /// <summary>
        /// Replaces the standard lookup for both operation name columns with the operation picker
        /// form for this flow's bound form.
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            string fieldKey = e.FieldKey;
            if (StringUtils.EqualsIgnoreCase(fieldKey, KEY_FOperationName) || StringUtils.EqualsIgnoreCase(fieldKey, KEY_FCancelOperationName))
            {
                // The default lookup is cancelled so that only the custom picker opens.
                e.Cancel = true;
                DynamicFormShowParameter showParams = new DynamicFormShowParameter();
                showParams.FormId = "WF_D_OperationSelect";
                showParams.OpenStyle.ShowType = ShowType.Modal;
                showParams.CustomParams.Add("inputData", _wfElement.FormId);
                // The callback keeps fieldKey and e.Row, so the chosen operation goes into the
                // right column pair on the row that opened the picker.
                View.ShowForm(showParams, action =>
                {
                    OnOperationWindowReturn(fieldKey, action, e.Row);
                });
            }
        }
        #endregion

        #region BeforeUpdateValue
        /// <summary>
        /// Text typed into either operation name column is checked by CheckOperation before it is
        /// stored, and it may be changed to an empty string.
        /// </summary>
        public override void BeforeUpdateValue(BeforeUpdateValueEventArgs e)
        {
            #region 表格编辑控件：操作、
            base.BeforeUpdateValue(e);
            if (StringUtils.EqualsIgnoreCase(e.Key, KEY_FOperationName) || StringUtils.EqualsIgnoreCase(e.Key, KEY_FCancelOperationName))
            {
                CheckOperation(e);

            }
            #endregion
        }
        #endregion

        /// <summary>
        /// 保存前校验.
        /// <remarks>
        /// 校验节点自定义属性
        /// </remarks>
        /// </summary>
        /// 校验标题和内容中的自定义字段
        protected override bool CheckCustomerCondition()
        {
            // A null FTitle or FContent is treated as an empty string, so CheckDynamicText always
            // gets text to check.
            string title = View.Model.GetValue("FTitle") == null ? "" : View.Model.GetValue("FTitle").ToString();
            string content = View.Model.GetValue("FContent") == null ? "" : View.Model.GetValue("FContent").ToString();
            if (!CheckDynamicText(title, ResManager.LoadKDString("标题", "002523030015937", SubSystemType.WF)) || !CheckDynamicText(content, ResManager.LoadKDString("内容", "002523030015940", SubSystemType.WF)))
            {
                return false;
            }

            // Timeout settings are validated only when timeout handling is switched on; otherwise
            // they are saved as they are.
            bool isTimeoutDeal = Convert.ToBoolean(View.Model.GetValue("FTimeoutDeal"));
            if (isTimeoutDeal)
            {
                return CheckTimeoutCondition();
            }
            return true;
        }


        /// <summary>
        /// 检查超时条件
        /// </summary>
        /// <returns></returns>
        private bool CheckTimeoutCondition()
        {
            // Validates the timeout duration and the chosen timeout strategy. It also clears the
            // value that belongs to the strategy not in use.
            int timeoutHours = Convert.ToInt32(View.Model.GetValue("FTimeoutHours"));
            int timeoutMinutes = Convert.ToInt32(View.Model.GetValue("FTimeoutMinute"));
            // Fails only when both parts are zero or less. For example, 0 hours and 30 minutes
            // passes, while 0 and 0 fails.
            if (timeoutHours <= 0 && timeoutMinutes <= 0)
            {
                View.ShowErrMessage(ResManager.LoadKDString("启用了超时处理，超时时间不能为空。", "002523030015946", SubSystemType.WF));
                return false;
            }
            // The radio group's integer value is cast to FlowTimeoutStrategy. Values that match
            // neither case pass with no further checks.
            FlowTimeoutStrategy strategy = (FlowTimeoutStrategy)Convert.ToInt32(View.Model.GetValue("FRadioGroup"));
            switch (strategy)
            {
                case FlowTimeoutStrategy.AutoApproval:
                    // With auto approval, the specified handler is reset to 0 before the check, so
                    // it is not saved alongside the auto-approval result.
                    View.Model.SetValue("FTimeOutDealWith", 0);
                    View.UpdateView("FTimeOutDealWith");
                    // FAutoApproval holds a result code from the combo that GetApprovalEnumList
                    // builds. An empty code fails validation.
                    string autoApproval = Convert.ToString(View.Model.GetValue("FAutoApproval"));
                    if (string.IsNullOrEmpty(autoApproval))
                    {
                        View.ShowErrMessage(ResManager.LoadKDString("启用了超时处理，自动执行审批项不能为空。", "002523030015949", SubSystemType.WF));
                        return false;
                    }
                    break;
                case FlowTimeoutStrategy.SpecifyNext:
                    // With a specified next handler, the auto-approval choice is cleared, and only
                    // a null handler value fails validation.
                    View.Model.SetValue("FAutoApproval", "");
                    View.UpdateView("FAutoApproval");
                    if (View.Model.GetValue("FTimeoutDealWith") == null)
                    {
                        View.ShowErrMessage(ResManager.LoadKDString("启用了超时处理，指定处理人不能为空。", "002523030015952", SubSystemType.WF));
                        return false;
                    }
                    break;
                default:
                    break;
            }
            return true;
        }

        #region 配置中特殊处理的属性
        /// <summary>
        /// 初始化变量
        /// </summary>
        protected virtual void InitParam()
        {
            // Caches the start node and its first action, adding default actions when the node has
            // none. Also loads the form's valid operations and clears stored operation keys that
            // the form no longer offers.
            _activity = _wfElement.Activity as StartActivity;
            if (_activity == null)
            {
                throw new WorkflowException("StartActivity is null!");
            }
            if (_activity.ActionEvents == null || _activity.ActionEvents.Count == 0)
            {
                // Fills in the node's action events when there are none, so that ActionEvents[0]
                // can be read on the next line.
                ActivityUtils.AddActions(_activity);
            }
            // Later methods expect the first action event to be the OriginatorModifyAction that
            // holds all the settings on this form.
            _action = _activity.ActionEvents[0] as OriginatorModifyAction;
            // 获取表单操作
            if (!string.IsNullOrWhiteSpace(_wfElement.FormId))
            {
                // Operations are loaded only when a form is bound; otherwise _operations stays
                // null and every stored operation key below is cleared.
                _operations = WorkflowPlugInHelper.GetValidFormOperations(base.Context, _wfElement.FormId);
            }

            bool hasOperations = _operations != null && _operations.Count != 0;

            if (_action.Actions != null)
            {
                // The stored result list is kept as a constant value inside an InArgument and read
                // back from it here.
                var results = _action.Actions.GetConstValue<IEnumerable<AssignResult>>();
                if (results != null)
                {
                    foreach (var assignResult in results)
                    {
                        bool operationExists;
                        if (hasOperations)
                            operationExists = _operations.Exists(t => t.Operation == assignResult.OperationKey);
                        else operationExists = false;

                        if (!operationExists)
                        {
                            // A key with no matching operation becomes empty, so SetActions skips
                            // resolving it against _operations.
                            assignResult.OperationKey = "";
                        }
                    }
                }
            }

        }

        /// <summary>
        /// 设置结果值
        /// </summary>
        private void SetActionResultCode()
        {
            // Gives the newly added last row a result code one greater than the highest numeric
            // code among the earlier rows.
            int entryCount = View.Model.GetEntryRowCount("FActions");
            int iValue = 0;
            int iMax = 0;
            // Stops before the last row, because that is the new row being numbered.
            for (int i = 0; i < entryCount - 1; i++)
            {
                object code = View.Model.GetValue("FCode", i);
                // Codes that are not numbers, such as the fixed rows' enum-name Ids, are skipped,
                // so they never raise the maximum.
                if (code != null && int.TryParse(code.ToString(), out iValue))
                {
                    if (iValue > iMax)
                    {
                        iMax = iValue;
                    }
                }
            }
            iMax = iMax + 1;
            // Codes below 10 get a leading zero. Examples: with a highest code of 3 the new code
            // is "04", with 9 it is "10", and with no numeric codes it is "01".
            string newValue = iMax / 10 > 0 ? iMax.ToString() : "0" + iMax.ToString();
            View.Model.SetItemValueByID("FCode", newValue, entryCount - 1);
        }

        /// <summary>
        ///设为默认按处理按钮的状态
        /// </summary>
        private void SetDefaultAssignResult()
        {
            // Makes the current row the only default by writing the localized "是" marker on it and
            // blanking the marker on every other row. Nothing changes unless the current row has
            // both a name and a code.
            int rowIndex = View.Model.GetEntryCurrentRowIndex("FActions");
            object objName = View.Model.GetValue("FName", rowIndex);
            object objCode = View.Model.GetValue("FCode", rowIndex);
            object objDefault = View.Model.GetValue("FDefault", rowIndex);
            if (objName != null && !string.IsNullOrWhiteSpace(objName.ToString())
                && objCode != null && !string.IsNullOrWhiteSpace(objCode.ToString()))
            {
                int rowCount = View.Model.GetEntryRowCount("FActions");
                for (int j = 0; j < rowCount; j++)
                {
                    // GetActions compares with this same resource string to find the default row,
                    // so the two must use the same resource key.
                    string defalutText = j == rowIndex ? ResManager.LoadKDString("是", "002523030022945", SubSystemType.WF) : "";
                    View.Model.SetItemValueByID("FDefault", defalutText, j);
                }
                View.UpdateView("FActions", rowIndex);
            }
        }
        private void OnOperationWindowReturn(string fieldKey, FormResult e, int row)
        {
            // When the picker returns no FormOperation, for example when it is closed without a
            // choice, both the key and the name are set to empty, which clears the column pair.
            FormOperation formOperation = e.ReturnData as FormOperation;
            string operationKey = (formOperation == null) ? string.Empty : formOperation.Operation;
            // OperationName is a localized value; calling ToString with a null culture gives the
            // same text that CheckOperation compares against.
            string operationName = (formOperation == null) ? string.Empty : formOperation.OperationName.ToString((CultureInfo)null);
   
            // The field that opened the picker decides which column pair is written: approval or
            // cancel.
            bool isApproval = StringUtils.EqualsIgnoreCase(fieldKey, KEY_FOperationName);
            //审批处理
            if (isApproval)
            {
                View.Model.SetItemValueByID(KEY_FOperationKey, operationKey, row);
                View.Model.SetItemValueByID(KEY_FOperationName, operationName, row);
            }
            else //撤销操作
            {
                View.Model.SetItemValueByID(KEY_FCancelOperationKey, operationKey, row);
                View.Model.SetItemValueByID(KEY_FCancelOperationName, operationName, row);
            }
            View.UpdateView("FActions", row);
        }
        #endregion

        #region 审批操作、选择操作时检查操作是否有效

        /// <summary>
        /// 检查操作是否有效
        /// </summary>
        /// <param name="e">事件参数</param>
        private void CheckOperation(BeforeUpdateValueEventArgs e)
        {
            // Turns a typed operation name into its key. The text is trimmed and compared ignoring
            // case against each operation name. For example, "  Submit " matches an operation
            // named "submit".
            int rowIndex = e.Row;
            object objValue = e.Value;
            // The name column being edited decides which hidden key column gets updated.
            string keyField = StringUtils.EqualsIgnoreCase(e.Key, KEY_FOperationName) ? KEY_FOperationKey : KEY_FCancelOperationKey;
            if (objValue != null && objValue.ToString().Length > 0)
            {
                if (_operations != null && _operations.Count > 0 && _operations.Exists(o => o.OperationName.ToString((CultureInfo)null).Equals(objValue.ToString().Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    FormOperation formOperation = _operations.Find(o => o.OperationName.ToString((CultureInfo)null).Equals(objValue.ToString().Trim(), StringComparison.OrdinalIgnoreCase));
                    // Find returns the first operation whose name matches, so when two operations
                    // share a name, the first one's key is used.
                    Model.SetItemValueByID(keyField, formOperation.Operation, rowIndex);
                }
                else
                {
                    // Unknown names are rejected by blanking the value being stored, as well as
                    // clearing its key.
                    e.Value = "";
                    Model.SetItemValueByID(keyField, "", rowIndex);
                }
            }
            else
            {
                // Clearing the name also clears its key, so a stale key is never saved.
                Model.SetItemValueByID(keyField, "", rowIndex);
            }
            View.UpdateView("FActions", rowIndex);
        }
        #endregion

        /// <summary>
        /// 把业务逻辑对象设置到页面控件中
        /// </summary>
        protected override void SetValue()
        {
            // Returns early when the node has no action events. After InitParam has run, this
            // happens only if adding default actions produced none.
            if (_activity.ActionEvents == null || _activity.ActionEvents.Count == 0)
            {
                return;
            }

            OriginatorModifyAction action = _activity.ActionEvents[0] as OriginatorModifyAction;

            this.View.Model.SetValue(KEY_FDisplayName, _activity.DisplayName);
            this.View.Model.SetValue(KEY_FDescription, _activity.Description);
            this.View.Model.SetValue(KEY_DefineId, _activity.ActivityId);

            // Title and content go through the dynamic-text helper. All other settings are copied
            // one by one as constant arguments onto fields of the same meaning.
            SetConstArgumentForDynamicText("FTitle", action.MessageTitle);
            SetConstArgumentForDynamicText("FContent", action.MessageContent);

            SetConstArgument("FAllowForward", action.IsAllowForward);
            SetConstArgument("FAllowAddsign", action.IsAllowAddsign);
            SetConstArgument("FAllowPassRound", action.IsAllowPassRound);
            SetConstArgument("FBatchDeal", action.IsAllowBatchDeal);
            SetConstArgument("FCanSpecifyNext", action.CanSpecifyNext);
            SetConstArgument("FCanAddParticipant", action.CanAddParticipant);

            SetConstArgument("FTimeoutDeal", action.CanTimeoutDeal);

            SetConstArgument("FCheckEmail", action.IsMailNotice);
            SetConstArgument("FCheckMobile", action.IsSMSNotice);
            SetConstArgument("FCheckXunTong", action.IsXunTongNotice);

            SetConstArgument("FSendMailTime", action.SendMailTime);
            SetConstArgument("FSendSMSTime", action.SendSMSTime);
            SetConstArgument("FSendXunTongTime", action.SendXunTongTime);

            SetConstArgument("FTimeoutHours", action.TimeoutHours);
            SetConstArgument("FSendMailMinute", action.SendMailMinute);
            SetConstArgument("FSendSMSMinute", action.SendSMSMinute);
            SetConstArgument("FSendXunTongMinute", action.SendXunTongMinute);
            SetConstArgument("FTimeoutMinute", action.TimeoutMinute);
            // The timeout strategy is shown in the FRadioGroup field, and CheckTimeoutCondition
            // and GetValue read it from there.
            SetConstArgument("FRadioGroup", action.TimeoutStrategy);

            SetConstArgument("FAutoApproval", action.AutoApproval);
            SetConstArgument("FTimeOutDealWith", action.TimeOutDealWith);
            SetConstArgument("FJumpNoReceiver", action.JumpNoReceiver);

            SetConstArgument("FCheckRepeatSend", action.IsRepeatSend);
            SetConstArgument("FRepeatNoticeMinute", action.RepeatNoticeMinute);
            SetConstArgument("FRepeatNoticeMax", action.RepeatNoticeMax);

            // The result grid is filled last, after the other fields are set.
            SetActions();
        }

        /// <summary>
        /// 把页面控件中的数据设置到业务逻辑
        /// </summary>
        protected override void GetValue()
        {
            // The base class reads its own fields first; this method then writes the start node's
            // fields.
            base.GetValue();

            OriginatorModifyAction action = _activity.ActionEvents[0] as OriginatorModifyAction;

            // The same display name and description go onto both the node and its action, so the
            // two always match after saving.
            LocaleValue displayName = GetLocaleValue(KEY_FDisplayName);
            _activity.DisplayName = displayName;
            action.DisplayName = displayName;

            LocaleValue description = GetLocaleValue(KEY_FDescription);
            _activity.Description = description;
            action.Description = description;

            action.MessageTitle = GetConstArgumentForDynamicText<InArgument<string>>("FTitle");
            action.MessageContent = GetConstArgumentForDynamicText<InArgument<string>>("FContent");

            action.IsAllowForward = GetConstArgument<InArgument<bool>>("FAllowForward");
            action.IsAllowAddsign = GetConstArgument<InArgument<bool>>("FAllowAddsign");
            action.IsAllowPassRound = GetConstArgument<InArgument<bool>>("FAllowPassRound");
            action.IsAllowBatchDeal = GetConstArgument<InArgument<bool>>("FBatchDeal");
            action.CanSpecifyNext = GetConstArgument<InArgument<bool>>("FCanSpecifyNext");
            action.CanAddParticipant = GetConstArgument<InArgument<bool>>("FCanAddParticipant");
            action.IsMailNotice = GetConstArgument<InArgument<bool>>("FCheckEmail");
            action.IsSMSNotice = GetConstArgument<InArgument<bool>>("FCheckMobile");
            action.IsXunTongNotice = GetConstArgument<InArgument<bool>>("FCheckXunTong");
            action.SendMailTime = GetConstArgument<InArgument<int>>("FSendMailTime");
            action.SendSMSTime = GetConstArgument<InArgument<int>>("FSendSMSTime");
            action.SendXunTongTime = GetConstArgument<InArgument<int>>("FSendXunTongTime");
            action.SendMailMinute = GetConstArgument<InArgument<int>>("FSendMailMinute");
            action.SendSMSMinute = GetConstArgument<InArgument<int>>("FSendSMSMinute");
            action.SendXunTongMinute = GetConstArgument<InArgument<int>>("FSendXunTongMinute");
            action.CanTimeoutDeal = GetConstArgument<InArgument<bool>>("FTimeoutDeal");
            action.TimeoutHours = GetConstArgument<InArgument<int>>("FTimeoutHours");
            action.TimeoutMinute = GetConstArgument<InArgument<int>>("FTimeoutMinute");
            // The radio group's value becomes the action's timeout strategy; the other fields map
            // back one by one, just as SetValue copied them out.
            action.TimeoutStrategy = GetConstArgument<InArgument<FlowTimeoutStrategy>>("FRadioGroup");
            action.AutoApproval = GetConstArgument<InArgument<string>>("FAutoApproval");
            action.TimeOutDealWith = GetConstArgument<InArgument<long>>("FTimeOutDealWith");
            action.JumpNoReceiver = GetConstArgument<InArgument<bool>>("FJumpNoReceiver");

            action.IsRepeatSend = GetConstArgument<InArgument<bool>>("FCheckRepeatSend");
            action.RepeatNoticeMinute = GetConstArgument<InArgument<int>>("FRepeatNoticeMinute");
            action.RepeatNoticeMax = GetConstArgument<InArgument<int>>("FRepeatNoticeMax");
            // Replaces the action's result list with the rows selected in the grid.
            GetActions();
        }
        #region 设置提交重审审批步骤
        /// <summary>
        /// Rebuilds the FActions grid: always the two fixed rows, filled from stored results when
        /// there are any, or from defaults when there are none.
        /// </summary>
        private void SetActions()
        {
            int entryCount = View.Model.GetEntryRowCount("FActions");
            // Rows are deleted from last to first, so the indexes that remain are still valid
            // while deleting.
            for (int i = entryCount - 1; i >= 0; i--)
            {
                View.Model.DeleteEntryRow("FActions", i);
            }

            // A missing Actions argument is treated as an empty list, which means the node has not
            // been set up yet.
            IEnumerable<AssignResult> actions = _action.Actions == null ? new List<AssignResult>() : _action.Actions.GetConstValue<IEnumerable<AssignResult>>();
            bool isNotInited = ListUtils.IsEmpty(actions);

            int row = 0;
            // The grid was just emptied, so the row counter matches the index of each newly
            // created row.
            foreach (AssignResult result in this._assginDefaultResults)
            {
                this.View.Model.CreateNewEntryRow("FActions");
                this.View.Model.SetItemValueByID("FCode", result.Id, row);
                this.View.Model.SetItemValueByID(KEY_FOperationKey, result.OperationKey, row);

                // 未初始化
                if (isNotInited)
                {
                    // Before setup, every fixed row starts selected with its default name, type,
                    // cancel flag and save flag.
                    SetApprovalType(result);
                    View.Model.SetValue("FSelect", true, row);
                    View.Model.SetValue("FName", result.Name, row);
                    View.Model.SetValue("FApprovalType", (int)result.ApprovalType, row);
                    View.Model.SetValue("FAllowCancel", result.AllowCancel, row);
                    View.Model.SetValue("FChkSave", result.bSave == (int)AssignResultSave.Allow, row);
                }
                else
                {
                    // Matches the stored result with the same Id, ignoring case. A fixed row with
                    // no stored match keeps its default name and is left unselected.
                    AssignResult action = actions.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.Id, result.Id));
                    if (action == null)
                    {
                        View.Model.SetValue("FName", result.Name, row);
                    }
                    else
                    {
                        SetApprovalType(action);
                        View.Model.SetValue("FSelect", true, row);
                        View.Model.SetValue("FName", action.Name, row);
                        View.Model.SetValue("FChkSave", action.bSave == (int)AssignResultSave.Allow, row);
                        if (!string.IsNullOrWhiteSpace(action.OperationKey))
                        {
                            // First requires a matching operation; InitParam has already cleared
                            // keys that have none.
                            FormOperation formOperation = _operations.First(t => StringUtils.EqualsIgnoreCase(t.Operation, action.OperationKey));
                            View.Model.SetValue(KEY_FOperationKey, formOperation.Operation, row);
                            View.Model.SetValue(KEY_FOperationName, formOperation.OperationName.ToString((CultureInfo)null), row);
                        }
                        View.Model.SetValue("FApprovalType", (int)action.ApprovalType, row);
                        View.Model.SetValue("FAllowCancel", action.AllowCancel, row);
                        // The null-conditional lookup means a missing operation list or an unknown
                        // cancel key leaves the cancel columns empty.
                        FormOperation cancelOperation = _operations?.FirstOrDefault(t => StringUtils.EqualsIgnoreCase(t.Operation, action.CancelOperationKey));
                        if (cancelOperation != null)
                        {
                            View.Model.SetValue(KEY_FCancelOperationKey, cancelOperation.Operation, row);
                            View.Model.SetValue(KEY_FCancelOperationName, cancelOperation.OperationName.ToString((CultureInfo)null), row);

                        }
                    }

                }
                // The row whose Id exactly equals the stored default result is shown with the "是"
                // marker, the same marker that SetDefaultAssignResult writes.
                if (_action.DefaultResult != null && _action.DefaultResult.GetConstValue<string>() == result.Id)
                {
                    View.Model.SetItemValueByID("FDefault", ResManager.LoadKDString("是", "002523030022945", SubSystemType.WF), row);
                }
                row++;
            }
        }

        /// <summary>
        /// Sets a result's type from its Id: Terminate gives Termination, and any other Id gives
        /// WorkflowForward. Null input is ignored.
        /// </summary>
        private void SetApprovalType(AssignResult assignResult)
        {
            if (assignResult != null)
            {
                // Ids that are neither re-submit nor termination get the normal type.
                if (ApprovalAssignResult.HANDLE.ToString().Equals(assignResult.Id))
                {
                    assignResult.ApprovalType = AssignResultApprovalType.WorkflowForward;
                }
                else if (ApprovalAssignResult.Terminate.ToString().Equals(assignResult.Id))
                {
                    assignResult.ApprovalType = AssignResultApprovalType.Termination;
                }
                else
                {
                    assignResult.ApprovalType = AssignResultApprovalType.WorkflowForward;
                }
            }
        }

        /// <summary>
        /// 页面到业务逻辑(提交审批重审)
        /// </summary>
        private void GetActions()
        {
            // Builds the action's result list from the selected grid rows and picks the default
            // result from them.
            List<AssignResult> results = new List<AssignResult>();
            int entryCount = View.Model.GetEntryRowCount("FActions");
            for (int i = 0; i < entryCount; i++)
            {
                bool isSelected = Convert.ToBoolean(View.Model.GetValue("FSelect", i));
                if (isSelected)
                {
                    //编码
                    object objCode = View.Model.GetValue("FCode", i);
                    //名称
                    object objName = View.Model.GetValue("FName", i);
                    // 是否默认
                    object objIsDefault = View.Model.GetValue("FDefault", i);
                    //审批处理
                    object objApprovalKey = View.Model.GetValue(KEY_FOperationKey, i);
                    //自动保存
                    object objChkSave = View.Model.GetValue("FChkSave", i);

                    //允许撤销
                    object objAllowCancel = View.Model.GetValue("FAllowCancel", i);
                    //撤销操作
                    object objCancelApprovalKey = View.Model.GetValue(KEY_FCancelOperationKey, i);
                    //审理结果类型
                    object objApprovalType = View.Model.GetValue("FApprovalType", i);
                    // The stored grid value is converted to an integer and cast to
                    // AssignResultApprovalType.
                    AssignResultApprovalType assignResultApprovalType = (AssignResultApprovalType)Convert.ToInt32(objApprovalType);

                    string code = Convert.ToString(objCode) ?? string.Empty;
                    // && binds tighter than ||, so a selected row is kept when it has a non-blank
                    // name or a non-blank code.
                    if (objName != null && !string.IsNullOrWhiteSpace(objName.ToString()) || !ObjectUtils.IsNullOrEmptyOrWhiteSpace(code))
                    {
                        // Name is taken only when the cell holds a LocaleValue. The operation keys
                        // are taken only when they hold strings.
                        AssignResult assignResult = new AssignResult
                        {
                            Id = code,
                            Name = objName as LocaleValue,
                            OperationKey = objApprovalKey as string,
                            bSave = (bool)objChkSave ? (int)AssignResultSave.Allow : (int)AssignResultSave.Disallow,
                            ApprovalType = assignResultApprovalType,
                            AllowCancel = (bool)objAllowCancel,
                            CancelOperationKey = objCancelApprovalKey as string
                        };
                        results.Add(assignResult);

                        // The row carrying the localized "是" marker becomes the default. When no
                        // selected row carries it, DefaultResult keeps its earlier value.
                        if (objIsDefault != null && objIsDefault.ToString() == ResManager.LoadKDString("是", "002523030022945", SubSystemType.WF))
                        {
                            _action.DefaultResult = new InArgument<string>();
                            _action.DefaultResult.SetConstValue<string>(code);
                        }
                    }
                }
            }
            // A new argument replaces the old one, so rows that are not selected are dropped from
            // the stored results.
            _action.Actions = new InArgument<IEnumerable<AssignResult>>();
            _action.Actions.SetConstValue<IEnumerable<AssignResult>>(results);
        }
        #endregion


        #region 超时审批选项
        /// <summary>
        /// When the FTAB_ACTION page of the tab control is shown, the auto-approval combo is
        /// rebuilt from the current grid, so changes made to the grid on other pages show up in it.
        /// </summary>
        public override void TabItemSelectedChange(TabItemSelectedChangeEventArgs e)
        {
            base.TabItemSelectedChange(e);
            View.GetControl("FTAB");
            if (e.Key.ToUpper() == "FTAB" && StringUtils.EqualsIgnoreCase(e.TabKey, "FTAB_ACTION"))
            {
                //动态加载下拉框的项
                
                string autoApproval = Convert.ToString(View.Model.GetValue("FAutoApproval"));
                // The current value is read before the items are replaced, so an existing choice
                // is kept and only an empty one gets a default.
                SetTimeoutApprovalCombo(autoApproval);
                View.UpdateView("FAutoApproval");
            }
        }

        /// <summary>
        /// 设置处理下拉框的选项值
        /// </summary>
        private void SetTimeoutApprovalCombo(string autoApproval)
        {
            // Replaces the combo's items, then fills an empty value with the first item.
            List<EnumItem> enumItems = GetApprovalEnumList();
            ComboFieldEditor comboEditor = View.GetControl<ComboFieldEditor>("FAutoApproval");
            comboEditor.SetComboItems(enumItems);
            if (enumItems.Count > 0 && string.IsNullOrEmpty(autoApproval))
            {
                // The first item is the blank entry that GetApprovalEnumList always puts at the
                // front.
                View.Model.SetValue("FAutoApproval", enumItems[0].EnumId);
            }
        }

        private List<EnumItem> GetApprovalEnumList()
        {
            // The list starts with a blank entry, then adds one item for each selected grid row,
            // in grid order.
            var enumList = new List<EnumItem>() { new EnumItem() { Value = "", Caption = new LocaleValue() } };
            int rowCount = View.Model.GetEntryRowCount("FActions");
            for (int i = 0; i < rowCount; i++)
            {
                bool isSelected = Convert.ToBoolean(View.Model.GetValue("FSelect", i));
                if (isSelected)
                {
                    string id = Convert.ToString(View.Model.GetValue("FCode", i));
                    string name = Convert.ToString(View.Model.GetValue("FName", i));

                    // Value and EnumId are both the row's result code, so FAutoApproval stores a
                    // code such as a fixed row's Id. The caption is the row's name in the user's
                    // locale.
                    var enumItem = new EnumItem(new DynamicObject(EnumItem.EnumItemType))
                    {
                        Value = id,
                        EnumId = id,
                        Caption = new LocaleValue(name, this.Context.UserLocale.LCID)
                    };
                    enumList.Add(enumItem);
                }
            }
            return enumList;
        }

        #endregion

        #region 动态文本设置
        /// <summary>
        /// 设置动态文本数据
        /// </summary>
        private void SetDynamicText()
        {
            // Both title and content controls get DesignDynamicTextData from the base class;
            // CheckCustomerCondition checks the text entered in them before saving.
            View.GetControl<WorkflowDynamicText>("FTitle").SetPropertyData(DesignDynamicTextData);
            View.GetControl<WorkflowDynamicText>("FContent").SetPropertyData(DesignDynamicTextData);
        }

        #endregion
    }
}
