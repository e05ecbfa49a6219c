/*
 * Drives the property form for an approval node in the approval-flow designer, moving settings
 * between the form model and the node's ApprovalActivity and its ApprovalAction. OnInitialize
 * takes the activity from the workflow element, takes its first action event as the ApprovalAction
 * and loads the bound form's valid operations. SetValue copies activity and action settings into
 * the model, and GetValue writes them back, rebuilding the vote rules and assignment results from
 * the FCouterSigns and FActions entries. The event handlers keep related fields in step: a tab
 * switch rebuilds combos from the FActions entry, an F7 lookup opens an operation or
 * design-context picker, and CheckCustomerCondition checks the countersign, e-mail and timeout
 * settings. The fields _activity, _action and _operations are set in OnInitialize and read by the
 * handlers that run later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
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
using Newtonsoft.Json;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Collections.Generic;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalDesign
{
    /// <summary>
    /// 审批流审批节点属性设置插件
    /// </summary>
    [Description("审批流审批节点属性设置插件"), HotUpdate]
    public class ApprovalDesignApprovalActivityInfo : ApprovalDesignBaseEdit
    {
        /// <summary>
        /// Column keys of the FActions entry: each row holds an operation key with its display
        /// name, and a cancel-operation key with its name. Users edit or pick the name columns, and
        /// CheckOperation and OnOperationWindowReturn keep the matching key column in step.
        /// </summary>
        private const string KEY_FOperationKey = "FOperationKey";

        private const string KEY_FOperationName = "FOperationName";

        private const string KEY_FCancelOperationKey = "FCancelOperationKey";

        private const string KEY_FCancelOperationName = "FCancelOperationName";

        /// <summary>
        /// Field that shows the activity id; AfterBindData hides it when the process is null or
        /// does not allow the define id to be shown.
        /// </summary>
        public const string KEY_DefineId = "FDefineId";

        /// <summary>
        /// 当前审批流活动
        /// </summary>
        protected ApprovalActivity _activity;

        /// <summary>
        /// 审批审批动作
        /// </summary>
        private ApprovalAction _action;

        /// <summary>
        /// 表单操作集合
        /// </summary>
        private List<FormOperation> _operations;

        /// <summary>
        /// 审批类型默认值
        /// </summary>
        private List<AssignResult> assginDefaultResults = new List<AssignResult>() {
            new AssignResult(){
                    // Template for the FActions entry. SetActions writes exactly these three rows,
                    // in this order, whatever results were saved, so the ids here decide which
                    // results the grid can show. Only Consent allows cancel. On the final-approval
                    // form, OnInitialize may fill in Consent's OperationKey.
                    Id = EnumStatus.ApprovalAssignResult.Consent.ToString(),
                    Name = LocaleValue.Parse("/2052/审批同意/1033/Consent/3076/審批同意"),
                    bSave = (int)EnumStatus.AssignResultSave.Allow,
                    AllowCancel=true,
                    ApprovalType=EnumStatus.AssignResultApprovalType.WorkflowForward,
                },
                new AssignResult(){
                    Id = EnumStatus.ApprovalAssignResult.Reject.ToString(),
                    Name = LocaleValue.Parse("/2052/驳回重审/1033/Reject/3076/駁回重審"),
                    bSave = (int)EnumStatus.AssignResultSave.Allow,
                    ApprovalType=EnumStatus.AssignResultApprovalType.Reject,
                },
                new AssignResult(){
                    Id = EnumStatus.ApprovalAssignResult.Terminate.ToString(),
                    Name = LocaleValue.Parse("/2052/终止流程/1033/Terminate Flow/3076/終止流程"),
                    bSave = (int)EnumStatus.AssignResultSave.Allow,
                    ApprovalType=EnumStatus.AssignResultApprovalType.Termination,
                }};
        #region 事件重载
        /// <summary>
        /// Must run before any other handler, because it sets _activity, _action and _operations,
        /// which SetValue, GetValue and the event handlers read without checking again.
        /// </summary>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // The element's activity must be an ApprovalActivity; any other type stops the form
            // with a WorkflowException.
            _activity = _wfElement.Activity as ApprovalActivity;
            if (_activity == null)
            {
                throw new WorkflowException("ApprovalActivity is null!");
            }
            // Only the first action event is read. SetValue, GetValue and SetVoteRule fetch it
            // again the same way into a local variable that hides this field.
            _action = _activity.ActionEvents[0] as ApprovalAction;
            if (!string.IsNullOrWhiteSpace(_wfElement.FormId))
            {
                // When the element has no form id, _operations stays null. canOperation is then
                // false and every saved operation key below is cleared.
                _operations = WorkflowPlugInHelper.GetValidFormOperations(this.Context, _wfElement.FormId);
            }
            bool canOperation = _operations != null && _operations.Count != 0;
            //审批流主流程；终审节点需要操作set默认值；
            if (StringUtils.EqualsIgnoreCase(this.View.BusinessInfo.GetForm().Id, "AF_D_FinalApproval"))
            {
                // Applies only when the current form is the final-approval variant and the bound
                // form has operations. The operation whose OperationId is 1 becomes the
                // OperationKey of the Consent template, and SetActions then writes that key into
                // the Consent row.
                if (canOperation == true)
                {
                    //检查操作是否有保存;
                    var assginDefaultResult = assginDefaultResults.Where(p => StringUtils.EqualsIgnoreCase(p.Id, EnumStatus.ApprovalAssignResult.Consent.ToString())).FirstOrDefault();
                    // The Consent template is located by id, ignoring case. It always exists
                    // because the list is fixed.
                    var operation = _operations.Where(item => item.OperationId == 1).FirstOrDefault();//暂存操作是1；
                    if (operation != null)
                    {
                        // When no operation has OperationId 1, the Consent template keeps a null
                        // OperationKey.
                        assginDefaultResult.OperationKey = operation.Operation;
                    }
                }

            }


            #region 审批类型默认值

            // For results already saved on the action, any OperationKey that the bound form no
            // longer offers is reset to an empty string. This stops SetActions from showing an
            // operation that no longer exists.
            if (_action.Actions != null)
            {
                //已有审批配置的情况下，把分配结果的操作默认值，经过与表单操作的比对给设置为空；
                if (_action.Actions.GetConstValue<IEnumerable<AssignResult>>() is IEnumerable<AssignResult> actionResults)
                {
                    foreach (AssignResult assignResult in actionResults)
                    {
                        // The match here uses ==, so it is case-sensitive, while SetActions
                        // matches ignoring case. For example, a saved key "Audit" is cleared here
                        // when the form's operation is "AUDIT".
                        bool operationExists = canOperation && _operations.Exists(t => t.Operation == assignResult.OperationKey);
                        if (!operationExists)
                        {
                            assignResult.OperationKey = "";
                        }
                    }
                }


            }
            #endregion 
        }

        /// <summary>
        /// 录入界面的BarItem点击
        /// </summary>
        public override void EntryBarItemClick(BarItemClickEventArgs e)
        {
            // Only the TBSETDEFAULT button has its own handling. The key is upper-cased first, so
            // the button key's case does not matter.
            base.EntryBarItemClick(e);
            switch (e.BarItemKey.ToUpper())
            {
                case "TBSETDEFAULT":
                    SetDefaultAssignResult();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 操作执行后
        /// </summary>
        public override void AfterDoOperation(AfterDoOperationEventArgs e)
        {
            base.AfterDoOperation(e);
            // The operation code is compared in upper case. Only NEWENTRY, which adds a row,
            // triggers extra work.
            switch (e.Operation.Operation.ToUpper())
            {
                case "NEWENTRY":
                    // Gives the row just added to FActions the next numeric result code.
                    SetActionResultCode();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 标签切换
        /// </summary>
        public override void TabItemSelectedChange(TabItemSelectedChangeEventArgs e)
        {
            // Both branches rebuild a combo whose items depend on the rows currently selected in
            // FActions, so the choices follow edits made on the other tab.
            base.TabItemSelectedChange(e);
            var tab = this.View.GetControl("FTAB");
            // The control key is upper-cased, while the tab key is compared ignoring case.
            if (e.Key.ToUpper() == "FTAB" && StringUtils.EqualsIgnoreCase(e.TabKey, "FTAB_POLICY"))
            {
                //切换到策略页签时才执行，添加后会签结果为空
                this.GetActions();
                // GetActions has just rebuilt _action.Actions from the selected FActions rows, and
                // may have overwritten DefaultResult, so SetDefaultAssignCombo lists the current
                // results. This map keeps each countersign row's non-blank choice, keyed by row
                // index, so it can be put back after the combo items are replaced.
                Dictionary<int, string> dicResult = new Dictionary<int, string>();
                int rowCnt = this.View.Model.GetEntryRowCount("FCouterSigns");
                for (int rowIndex = 0; rowIndex < rowCnt; rowIndex++)
                {
                    object objResultId = this.View.Model.GetValue("FDesideResult", rowIndex);
                    if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(objResultId))
                    {
                        dicResult.Add(rowIndex, objResultId.ToString());
                    }
                }
                //先把分录中选择过的值先保存到dicResult，在重新绑定后给选择过的重新赋值
                SetDefaultAssignCombo(dicResult);
                // Refreshes the column so the rebuilt items and the restored values appear.
                this.View.UpdateView("FDesideResult");
            }
            else if (e.Key.ToUpper() == "FTAB" && StringUtils.EqualsIgnoreCase(e.TabKey, "FTAB_ACTION"))
            {
                //审批配置界面
                //先保存下当前选择的值
                string autoApproval = Convert.ToString(this.View.Model.GetValue("FAutoApproval"));
                // The current value is passed in so that SetTimeoutApprovalCombo replaces it only
                // when it is empty.
                SetTimeoutApprovalCombo(autoApproval);
                this.View.UpdateView("FAutoApproval");
            }
        }

        /// <summary>
        /// Handles the F7 lookups for two kinds of fields. The operation-name columns open the
        /// operation picker, and the "Write" fields open a design-context picker whose selection
        /// fills a key field and a display field.
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            string fieldKey = e.FieldKey;
            if (StringUtils.EqualsIgnoreCase(fieldKey, KEY_FOperationName) || StringUtils.EqualsIgnoreCase(fieldKey, KEY_FCancelOperationName))
            {
                // Cancels the default lookup; the modal form below takes its place.
                e.Cancel = true;
                DynamicFormShowParameter dynamicFormShowParameter = new DynamicFormShowParameter();
                dynamicFormShowParameter.FormId = "WF_D_OperationSelect";
                dynamicFormShowParameter.OpenStyle.ShowType = ShowType.Modal;
                // The picker receives the bound form's id so that it can list that form's
                // operations.
                dynamicFormShowParameter.CustomParams.Add("inputData", _wfElement.FormId);
                this.View.ShowForm(dynamicFormShowParameter, delegate (FormResult returnData)
                {
                    // The field key and row are captured now, because the picker returns
                    // asynchronously and its result must go to the row that was clicked.
                    OnOperationWindowReturn(fieldKey, returnData, e.Row);
                });
            }
            // Unlike the check above, these cases compare the field key exactly, so the key must
            // match in case.
            switch (fieldKey)
            {
                case "FNodeNameWrite":
                    // The node-name field uses the text context data. The picker returns a
                    // key/value pair: the key goes to FNodeNameWriteKey, and the display field
                    // shows "value (key)". For example, a value of "Title" with the key "F1" is
                    // shown as "Title (F1)".
                    this.View.ShowDesignContextDynamicForm(JsonConvert.SerializeObject(_flowDesignContextData.DesignContextDataForText), delegate (FormResult result)
                    {
                        if (result.ReturnData != null)
                        {
                            KeyValuePair<string, string> keyValuePair = (KeyValuePair<string, string>)result.ReturnData;
                            this.View.Model.SetValue("FNodeNameWriteKey", keyValuePair.Key);
                            this.View.Model.SetValue("FNodeNameWrite", string.Format("{0} ({1})", keyValuePair.Value, keyValuePair.Key));
                        }
                    });
                    break;
                case "FApprovalItemWrite":
                    // Same pattern as the node-name case, using the text context data, but filling
                    // FApprovalItemWriteKey and FApprovalItemWrite.
                    this.View.ShowDesignContextDynamicForm(JsonConvert.SerializeObject(_flowDesignContextData.DesignContextDataForText), delegate (FormResult result)
                    {
                        if (result.ReturnData != null)
                        {
                            KeyValuePair<string, string> keyValuePair = (KeyValuePair<string, string>)result.ReturnData;
                            this.View.Model.SetValue("FApprovalItemWriteKey", keyValuePair.Key);
                            this.View.Model.SetValue("FApprovalItemWrite", string.Format("{0} ({1})", keyValuePair.Value, keyValuePair.Key));
                        }
                    });
                    break;
                case "FApprovalUsersWrite":
                    // Unlike the other cases, the approver field uses the header user context
                    // data. The key and the "value (key)" text go to FApprovalUsersWriteKey and
                    // FApprovalUsersWrite.
                    this.View.ShowDesignContextDynamicForm(JsonConvert.SerializeObject(_flowDesignContextData.DesignContextHeadDataForUser), delegate (FormResult result)
                    {
                        if (result.ReturnData != null)
                        {
                            KeyValuePair<string, string> keyValuePair = (KeyValuePair<string, string>)result.ReturnData;
                            this.View.Model.SetValue("FApprovalUsersWriteKey", keyValuePair.Key);
                            this.View.Model.SetValue("FApprovalUsersWrite", string.Format("{0} ({1})", keyValuePair.Value, keyValuePair.Key));
                        }
                    });
                    break;
                case "FApprovaltimeWrite":
                    // The approval-time field uses the time context data. The key and the "value
                    // (key)" text go to FApprovaltimeWriteKey and FApprovaltimeWrite.
                    this.View.ShowDesignContextDynamicForm(JsonConvert.SerializeObject(_flowDesignContextData.DesignContextDataForTime), delegate (FormResult result)
                    {
                        if (result.ReturnData != null)
                        {
                            KeyValuePair<string, string> keyValuePair = (KeyValuePair<string, string>)result.ReturnData;
                            this.View.Model.SetValue("FApprovaltimeWriteKey", keyValuePair.Key);
                            this.View.Model.SetValue("FApprovaltimeWrite", string.Format("{0} ({1})", keyValuePair.Value, keyValuePair.Key));
                        }
                    });
                    break;
                case "FApprovalOpinionWrite":
                    // The opinion field uses the text context data. The key and the "value (key)"
                    // text go to FApprovalOpinionWriteKey and FApprovalOpinionWrite.
                    this.View.ShowDesignContextDynamicForm(JsonConvert.SerializeObject(_flowDesignContextData.DesignContextDataForText), delegate (FormResult result)
                    {
                        if (result.ReturnData != null)
                        {
                            KeyValuePair<string, string> keyValuePair = (KeyValuePair<string, string>)result.ReturnData;
                            this.View.Model.SetValue("FApprovalOpinionWriteKey", keyValuePair.Key);
                            this.View.Model.SetValue("FApprovalOpinionWrite", string.Format("{0} ({1})", keyValuePair.Value, keyValuePair.Key));
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// 数据更新前事件
        /// </summary>
        public override void BeforeUpdateValue(BeforeUpdateValueEventArgs e)
        {
            // A typed operation name is checked against the form's operations before it is stored.
            // Clearing a row's selection also clears a timeout auto-approval that points at that
            // row.
            base.BeforeUpdateValue(e);
            if (StringUtils.EqualsIgnoreCase(e.Key, KEY_FOperationName) || StringUtils.EqualsIgnoreCase(e.Key, KEY_FCancelOperationName))
            {
                // CheckOperation may replace e.Value with an empty string, which rejects the typed
                // name.
                CheckOperation(e);
            }
            else if (e.Key.Equals("FSelect"))
            {
                // The row's code is compared with FAutoApproval. For example, unchecking the
                // Reject row while FAutoApproval is "Reject" empties FAutoApproval, so the timeout
                // setting no longer names a result that will not be saved.
                object objCode = this.View.Model.GetValue("FCode", e.Row);
                string autoApproval = System.Convert.ToString(this.View.Model.GetValue("FAutoApproval"));
                //删除行时：1先判断删除设置
                if (StringUtils.EqualsIgnoreCase("false", e.Value.ToString())
                    //2、判断下当前删除的行是否是“自动执行审批项”指定的审批结果，是的话清空，避免删除行了还报错
                    && objCode.ToString().Equals(autoApproval))
                {
                    //清空
                    this.View.Model.SetValue("FAutoApproval", "");
                    this.View.UpdateView("FAutoApproval");
                }
            }
        }
        #endregion

        #region 内部方法
        #region 策略审批方法

        /// <summary>
        /// 审批结果Code
        /// </summary>
        private void SetActionResultCode()
        {
            // The row just added is the last row of FActions. Only the codes of the earlier rows
            // that parse as integers count toward the maximum, so the built-in codes Consent,
            // Reject and Terminate are ignored.
            int rowCount = this.View.Model.GetEntryRowCount("FActions");
            object codeStr;
            int intCode = 0, maxCode = 0;
            // The loop stops before the last row, which is the new row itself.
            for (int i = 0; i < rowCount - 1; i++)
            {
                codeStr = this.View.Model.GetValue("FCode", i);
                if (codeStr != null && int.TryParse(codeStr.ToString(), out intCode) && intCode > maxCode) //获取最大值，用于加1处理。
                {
                    maxCode = intCode;
                }
            }

            // When no earlier code is numeric, maxCode stays 0 and the first added row gets 1.
            maxCode = maxCode + 1;

          // Numbers below 10 are padded to two digits. For example, codes "03" and "07" give 7 + 1
          // = 8, written "08", while a maximum of 12 gives "13".
          string code = maxCode / 10 > 0 ? maxCode.ToString() : "0" + maxCode.ToString();

            // The code is written to the new row, the last one.
            this.View.Model.SetItemValueByID("FCode", code, rowCount - 1);
        }

        /// <summary>
        /// 设置默认审批结果
        /// </summary>
        private void SetDefaultAssignResult()
        {
            //获取分录的行号
            int nRowIndex = this.View.Model.GetEntryCurrentRowIndex("FActions");
            // Only a row with both a name and a code can become the default.
            object objName = this.View.Model.GetValue("FName", nRowIndex);
            object objCode = this.View.Model.GetValue("FCode", nRowIndex);
            object objDefault = this.View.Model.GetValue("FDefault", nRowIndex);
            if (objName != null && !string.IsNullOrWhiteSpace(objName.ToString()) && objCode != null && !string.IsNullOrWhiteSpace(objCode.ToString()))
            {
                // Writes the localized "yes" mark to the current row and an empty string to every
                // other row, so at most one row is marked. GetActions later reads that same mark
                // to set DefaultResult.
                int rowCount = this.View.Model.GetEntryRowCount("FActions");
                for (int i = 0; i < rowCount; i++)
                {
                    string value = (i == nRowIndex) ? ResManager.LoadKDString("是", "002523030022945", SubSystemType.BOS) : "";
                    this.View.Model.SetItemValueByID("FDefault", value, i);
                }
                // Refreshes only the current row of the entry.
                this.View.UpdateView("FActions", nRowIndex);
            }
        }
        #endregion



        /// <summary>
        /// 数据变更后，校验立刻发送设置
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            // Either checkbox changing triggers the check. Here the result is only shown as a
            // warning; the save path uses it again in CheckCustomerCondition.
            base.DataChanged(e);
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FChkNowSend")|| StringUtils.EqualsIgnoreCase(e.Field.Key, "FCheckEmail"))
            {
                NowSendVerify();
            }
        }

        /// <summary>
        /// 邮箱开启了立刻发送后，时间必须大于0
        /// </summary>
        /// <returns></returns>
        private bool NowSendVerify()
        {
            // Returns false only when immediate sending and e-mail notice are both on and both the
            // e-mail hours and minutes are 0. For example, 0 hours with 15 minutes passes.
            var isNowSend = ObjectUtils.Object2Bool(Model.GetValue("FChkNowSend"));
            if (isNowSend)
            {
                var isCheckEmail = ObjectUtils.Object2Bool(Model.GetValue("FCheckEmail"));
                if (isCheckEmail)
                {
                    var sendMailTime = ObjectUtils.Object2Int(Model.GetValue("FSendMailTime"));
                    var sendMailMinute = ObjectUtils.Object2Int(Model.GetValue("FSendMailMinute"));
                    if (sendMailTime == 0 && sendMailMinute == 0)
                    {
                        View.ShowWarnningMessage(ResManager.LoadKDString("启用了立刻发送，发送邮件的超时时间必须大于0。", "002523030046875", Kingdee.BOS.Resource.SubSystemType.BOS, new object[0]));
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Runs the checks in this order and stops at the first failure: title and content dynamic
        /// text, countersign conflicts, immediate e-mail sending, then timeout. A false result
        /// blocks the save.
        /// </summary>
        protected override bool CheckCustomerCondition()
        {
            // A missing title or content is checked as an empty string.
            string titleText = this.View.Model.GetValue("FTitle") == null ? "" : this.View.Model.GetValue("FTitle").ToString();
            string contentText = this.View.Model.GetValue("FContent") == null ? "" : this.View.Model.GetValue("FContent").ToString();
            if (!this.CheckDynamicText(titleText, ResManager.LoadKDString("标题", "002523030015937", SubSystemType.BOS, new object[0])) || !this.CheckDynamicText(contentText, ResManager.LoadKDString("内容", "002523030015940", SubSystemType.BOS, new object[0])))
            {
                return false;
            }
            // Convert.ToBoolean returns false for a null model value, so an unset checkbox counts
            // as off.
            bool isCounterSign = Convert.ToBoolean(this.View.Model.GetValue("FCOUNTERSIGN"));
            bool isCanReject = Convert.ToBoolean(this.View.Model.GetValue("FCanReject"));
            bool isSpeNext = Convert.ToBoolean(this.View.Model.GetValue("FCanSpecifyNext"));
            bool isLock = Convert.ToBoolean(this.View.Model.GetValue("FIsLock"));
            bool isTimeout = Convert.ToBoolean(this.View.Model.GetValue("FTimeoutDeal"));
            //检查会签策略
            if (isCounterSign)
            {
                // With countersign on, turning on reject level choice, next-handler choice, lock
                // or timeout handling fails the check.
                if (isCanReject || isSpeNext || isLock || isTimeout)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("选择了【会签策略】后，不能选择 【允许选择驳回级次】、【指定下一步处理人】、【启用超时处理】！", "002523030015943", SubSystemType.BOS, new object[0]));
                    return false;
                }
            }
            //检查邮箱立刻
            var emailChecked = NowSendVerify();
            // Same rule as the warning raised in DataChanged, but here it blocks the save.
            if (!emailChecked)
            {
                return false;
            }
            //检查超时
            if (isTimeout)
            {
                // Only runs when timeout handling is on. It can also clear fields that belong to
                // the strategy that was not chosen.
                return CheckTimeoutCondition();
            }
            return true;
        }

        /// <summary>
        /// 检查超时条件
        /// </summary>
        private bool CheckTimeoutCondition()
        {
            // Convert.ToInt32 gives 0 for a null value, so blank hours and minutes count as no
            // timeout. At least one must be positive: 0 hours with 30 minutes passes.
            int hours = Convert.ToInt32(this.View.Model.GetValue("FTimeoutHours"));
            int minutes = Convert.ToInt32(this.View.Model.GetValue("FTimeoutMinute"));
            if (hours <= 0 && minutes <= 0)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("启用了超时处理，超时时间不能为空。", "002523030015946", SubSystemType.BOS, new object[0]));
                return false;
            }
            // FRadioGroup holds the strategy as an integer. Strategies other than the two below
            // only need the time check.
            FlowTimeoutStrategy strategy = (FlowTimeoutStrategy)Convert.ToInt32(this.View.Model.GetValue("FRadioGroup"));
            switch (strategy)
            {
                case FlowTimeoutStrategy.AutoApproval:
                    // Auto-approval resets the handler field to 0, and then requires a result to
                    // be chosen for automatic execution.
                    this.View.Model.SetValue("FTimeOutDealWith", 0);
                    this.View.UpdateView("FTimeOutDealWith");
                    if (string.IsNullOrEmpty(Convert.ToString(this.View.Model.GetValue("FAutoApproval"))))
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("启用了超时处理，自动执行审批项不能为空。", "002523030015949", SubSystemType.BOS, new object[0]));
                        return false;
                    }
                    break;
                case FlowTimeoutStrategy.SpecifyNext:
                    // Specify-next empties the auto-approval result, and then requires a handler
                    // value.
                    this.View.Model.SetValue("FAutoApproval", "");
                    this.View.UpdateView("FAutoApproval");
                    if (this.View.Model.GetValue("FTimeoutDealWith") == null)
                    {
                        this.View.ShowErrMessage(ResManager.LoadKDString("启用了超时处理，指定处理人不能为空。", "002523030015952", SubSystemType.BOS, new object[0]));
                        return false;
                    }
                    break;
            }
            return true;
        }
       
        
        #endregion
        #region 私有方法
        /// <summary>
        /// 数据加载后触发
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            // After binding, fills the dynamic text controls and turns on tab-change events. The
            // define-id field and the now-send control position depend on the process and the
            // user's locale.
            base.AfterBindData(e);

            SetDynamicText();

            //开始切换tab事件的监听
            Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel.TabControl tabControl = this.View.GetControl<Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel.TabControl>("FTab");
            // Without this, TabItemSelectedChange is not raised and the combos are not rebuilt on
            // a tab switch.
            tabControl.SetFireSelChanged(true);
            if (_wfElement.Process == null || !_wfElement.Process.CanDefineIdVisible)
            {
                this.View.GetControl(KEY_DefineId).Visible = false;
            }

            //重复发送控件样式调整
            SetCheckRepeatSendEnable();

            //英文语言环境下调整立刻发送控件的位置
            if (this.Context.UserLocale.LCID == 1033)
            {
                // LCID 1033 is English; in that locale the now-send checkbox is moved to a left
                // offset of 460.
                this.View.GetControl("FChkNowSend").SetLeft(460);
            }
        }

        /// <summary>
        /// Rebuilds the FDesideResult combo from the saved assignment results, then puts back the
        /// row values saved by the caller. It returns without change when no results exist.
        /// </summary>
        private void SetDefaultAssignCombo(Dictionary<int, string> dicResult)
        {
            ApprovalAction _action = _activity.ActionEvents[0] as ApprovalAction;
            if (_action.Actions == null)
            {
                return;
            }

            IEnumerable<AssignResult> actionResults = _action.Actions.GetConstValue<IEnumerable<AssignResult>>();
            if (actionResults == null)
            {
                return;
            }
            List<EnumItem> items = new List<EnumItem>();
            EnumObject o = new EnumObject();
            Dictionary<string, string> dicItem = new Dictionary<string, string>();
            foreach (AssignResult result in actionResults)
            {
                // Results with a blank id or name are skipped, and so are repeats: the first
                // result wins for each id and for each name. For example, two results both named
                // "Agree" with ids A and B list only A.
                if (!string.IsNullOrWhiteSpace(result.Id) && !string.IsNullOrWhiteSpace((string)result.Name) && !dicItem.ContainsKey(result.Id) && !dicItem.ContainsValue((string)result.Name))
                {
                    EnumItem enumItem = new EnumItem
                    {
                        Caption = result.Name,
                        Value = result.Id,
                        EnumId = result.Id
                    };
                    items.Add(enumItem);
                    o.Items.Add(enumItem);
                    dicItem.Add(result.Id, (string)result.Name);
                }
            }
            ComboFieldEditor editor = this.View.GetControl<ComboFieldEditor>("FDesideResult");
            // Replaces the column's items for every countersign row.
            editor.SetComboItems(items);

            foreach (var pair in dicResult)
            {
                // Writes back each row's earlier choice, because replacing the items can clear
                // values already entered.
                this.View.Model.SetValue("FDesideResult", pair.Value, pair.Key);
            }
        }

        /// <summary>
        /// Fills the timeout auto-approval combo from the selected FActions rows. The list starts
        /// with a blank entry.
        /// </summary>
        private void SetTimeoutApprovalCombo(string autoApproval)
        {
            List<EnumItem> items = GetApprovalEnumList();
            ComboFieldEditor editor = this.View.GetControl<ComboFieldEditor>("FAutoApproval");
            editor.SetComboItems(items);
            // GetApprovalEnumList always returns the blank entry, so the first item is chosen
            // whenever the current value is empty.
            if (items.Count > 0 && string.IsNullOrEmpty(autoApproval))
            {
                this.View.Model.SetValue("FAutoApproval", items[0].EnumId);
            }
        }

        /// <summary>
        /// 设置界面值
        /// </summary>
        protected override void SetValue()
        {
            // Loads the model from the activity, then from the action's constant arguments. Vote
            // rules and the FActions entry come last. The ApprovalAction is fetched again from the
            // activity instead of using the field.
            ApprovalAction _action = _activity.ActionEvents[0] as ApprovalAction;
            this.View.Model.SetValue("FCanReject", _activity.CanReject);
            this.View.Model.SetValue("FEsignature", _activity.Esignature);
            this.View.Model.SetValue("FIsMobileEsignature", _activity.IsMobileEsignature);
            this.View.Model.SetValue("FIsRejectStartNode", _activity.IsRejectStartNode);
            // FCanSpecifyNext, FApprovalWithGUI and FIsMustMobileApproval are set here from the
            // activity, and set again further down from the action through SetConstArgument.
            this.View.Model.SetValue("FCanSpecifyNext", _activity.CanSpecifyNext);
            this.View.Model.SetValue("FApprovalWithGUI", _activity.ApprovalWithGUI);
            this.View.Model.SetValue("FCanJump", _activity.CanJump);
            this.View.Model.SetValue("FIsMustMobileApproval", _activity.IsMustMobileApproval);
            // Shows the activity id in the define-id field.
            this.View.Model.SetValue(KEY_DefineId, _activity.ActivityId);
            base.SetConstArgument("FNodeNameWrite", _action.NodeNameWrite);
            base.SetConstArgument("FNodeNameWriteKey", _action.NodeNameWriteKey);
            base.SetConstArgument("FApprovalItemWrite", _action.ApprovalItemWrite);
            base.SetConstArgument("FApprovalItemWriteKey", _action.ApprovalItemWriteKey);
            base.SetConstArgument("FApprovalUsersWrite", _action.ApprovalUsersWrite);
            base.SetConstArgument("FApprovalUsersWriteKey", _action.ApprovalUsersWriteKey);
            base.SetConstArgument("FApprovaltimeWrite", _action.ApprovaltimeWrite);
            base.SetConstArgument("FApprovaltimeWriteKey", _action.ApprovaltimeWriteKey);
            base.SetConstArgument("FApprovalOpinionWrite", _action.ApprovalOpinionWrite);
            base.SetConstArgument("FApprovalOpinionWriteKey", _action.ApprovalOpinionWriteKey);

            base.SetLocaleValue("FDisplayName", _activity.DisplayName);
            base.SetLocaleValue("FDescription", _activity.Description);

            //动态文本转换
            base.SetConstArgumentForDynamicText("FTitle", _action.MessageTitle);
            base.SetConstArgumentForDynamicText("FContent", _action.MessageContent);
            //默认未保存过审批级次、当编辑某个节点时，他的默认值用的是-1，数据库存储的是空，当是-1时，他的界面值赋值为空的话，保存的时候又会把-1赋值；
            if (!string.IsNullOrWhiteSpace(Convert.ToString(_action.ApprovalLevel)))
            {
                this.View.Model.SetValue("FApprovalLevel", Convert.ToInt32(_action.ApprovalLevel));
            }
            else
            {
                this.View.Model.SetValue("FApprovalLevel", "");
            }
            base.SetConstArgument("FIsLock", _action.IsAllowLock);
            base.SetConstArgument("FAllowForward", _action.IsAllowForward);
            base.SetConstArgument("FAllowAddsign", _action.IsAllowAddsign);
            base.SetConstArgument("FAllowPassRound", _action.IsAllowPassRound);
            base.SetConstArgument("FBatchDeal", _action.IsAllowBatchDeal);
            base.SetConstArgument("FCanSpecifyNext", _action.CanSpecifyNext);
            base.SetConstArgument("FCanAddParticipant", _action.CanAddParticipant);
            base.SetConstArgument("FApprovalWithGUI", _action.ApprovalWithGUI);
            base.SetConstArgument("FTimeoutDeal", _action.CanTimeoutDeal);
            base.SetConstArgument("FCheckEmail", _action.IsMailNotice);
            base.SetConstArgument("FCheckMobile", _action.IsSMSNotice);
            base.SetConstArgument("FCheckXunTong", _action.IsXunTongNotice);
            base.SetConstArgument("FSendMailTime", _action.SendMailTime);
            base.SetConstArgument("FSendSMSTime", _action.SendSMSTime);
            base.SetConstArgument("FSendXunTongTime", _action.SendXunTongTime);
            base.SetConstArgument("FTimeoutHours", _action.TimeoutHours);
            base.SetConstArgument("FSendMailMinute", _action.SendMailMinute);
            base.SetConstArgument("FSendSMSMinute", _action.SendSMSMinute);
            base.SetConstArgument("FSendXunTongMinute", _action.SendXunTongMinute);
            base.SetConstArgument("FTimeoutMinute", _action.TimeoutMinute);
            base.SetConstArgument("FRadioGroup", _action.TimeoutStrategy);
            base.SetConstArgument("FAutoApproval", _action.AutoApproval);
            base.SetConstArgument("FTimeOutDealWith", _action.TimeOutDealWith);
            base.SetConstArgument("FJumpNoReceiver", _action.JumpNoReceiver);
            //两次发起处理时间
            base.SetConstArgument("FCheckRepeatSend", _action.IsRepeatSend);
            base.SetConstArgument("FRepeatNoticeMinute", _action.RepeatNoticeMinute);
            base.SetConstArgument("FRepeatNoticeMax", _action.RepeatNoticeMax);

            base.SetConstArgument("FIsMustMobileApproval", _action.IsMustMobileApproval);
            base.SetConstArgument("FChkNowSend", _action.IsNowSend);
            // Participants are loaded first. SetActions runs last and deletes and rebuilds the
            // whole FActions entry.
            base.SetParticipantsValue();
            SetVoteRule();
            SetActions();
        }

        /// <summary>
        /// 取得界面值
        /// </summary>
        protected override void GetValue()
        {
            // Reverses SetValue: the model is written back into the activity and the action.
            // base.GetValue runs first, and the vote-rule and result lists are rebuilt at the end.
            base.GetValue();
            ApprovalAction _action = _activity.ActionEvents[0] as ApprovalAction;
            _action.NodeNameWrite = base.GetConstArgument<InArgument<string>>("FNodeNameWrite");
            _action.NodeNameWriteKey = base.GetConstArgument<InArgument<string>>("FNodeNameWriteKey");
            _action.ApprovalItemWrite = base.GetConstArgument<InArgument<string>>("FApprovalItemWrite");
            _action.ApprovalItemWriteKey = base.GetConstArgument<InArgument<string>>("FApprovalItemWriteKey");
            _action.ApprovalUsersWrite = base.GetConstArgument<InArgument<string>>("FApprovalUsersWrite");
            _action.ApprovalUsersWriteKey = base.GetConstArgument<InArgument<string>>("FApprovalUsersWriteKey");
            _action.ApprovaltimeWrite = base.GetConstArgument<InArgument<string>>("FApprovaltimeWrite");
            _action.ApprovaltimeWriteKey = base.GetConstArgument<InArgument<string>>("FApprovaltimeWriteKey");
            _action.ApprovalOpinionWrite = base.GetConstArgument<InArgument<string>>("FApprovalOpinionWrite");
            _action.ApprovalOpinionWriteKey = base.GetConstArgument<InArgument<string>>("FApprovalOpinionWriteKey");

            // The same display name and description are given to both the activity and its action.
            LocaleValue displayName = base.GetLocaleValue("FDisplayName");
            _activity.DisplayName = displayName;
            _action.DisplayName = displayName;

            LocaleValue description = base.GetLocaleValue("FDescription");
            _activity.Description = description;
            _action.Description = description;

            bool canReject = Convert.ToBoolean(this.View.Model.GetValue("FCanReject"));
            bool esignature = Convert.ToBoolean(this.View.Model.GetValue("FEsignature"));
            bool isMobileEsignature = Convert.ToBoolean(this.View.Model.GetValue("FIsMobileEsignature"));
            bool iswithGUI = Convert.ToBoolean(this.View.Model.GetValue("FApprovalWithGUI"));
            bool isRejectStartNode = Convert.ToBoolean(this.View.Model.GetValue("FIsRejectStartNode"));
            bool canSpecifyNext = Convert.ToBoolean(this.View.Model.GetValue("FCanSpecifyNext"));
            bool canJump = Convert.ToBoolean(this.View.Model.GetValue("FCanJump"));
            _activity.CanReject = canReject;
            _activity.Esignature = esignature;
            _activity.IsMobileEsignature = isMobileEsignature;
            _activity.ApprovalWithGUI = iswithGUI;
            _activity.IsRejectStartNode = isRejectStartNode;
            _activity.CanSpecifyNext = canSpecifyNext;
            _activity.CanJump = canJump;
            _activity.IsMustMobileApproval = Convert.ToBoolean(this.View.Model.GetValue("FIsMustMobileApproval"));
            //动态文本转换
            _action.MessageTitle = base.GetConstArgumentForDynamicText<InArgument<string>>("FTitle");
            _action.MessageContent = base.GetConstArgumentForDynamicText<InArgument<string>>("FContent");
            //如果当前审批级次有数据，则保存，没有则保存为空
            object objLevel = this.View.Model.GetValue("FApprovalLevel");
            // A blank level is saved as EnumApprovalLevel.Default; any other value is converted to
            // an integer and cast to the enum.
            if (objLevel != null && !string.IsNullOrWhiteSpace(Convert.ToString(objLevel)))
            {
                _action.ApprovalLevel = (EnumApprovalLevel)Convert.ToInt32(objLevel);
            }
            else
            {
                _action.ApprovalLevel = EnumApprovalLevel.Default;
            }
            _action.IsAllowLock = base.GetConstArgument<InArgument<bool>>("FIsLock");
            _action.IsAllowForward = base.GetConstArgument<InArgument<bool>>("FAllowForward");
            _action.IsAllowAddsign = base.GetConstArgument<InArgument<bool>>("FAllowAddsign");
            _action.IsAllowPassRound = base.GetConstArgument<InArgument<bool>>("FAllowPassRound");
            _action.IsAllowBatchDeal = base.GetConstArgument<InArgument<bool>>("FBatchDeal");
            _action.CanSpecifyNext = base.GetConstArgument<InArgument<bool>>("FCanSpecifyNext");
            _action.ApprovalWithGUI = base.GetConstArgument<InArgument<bool>>("FApprovalWithGUI");
            _action.CanAddParticipant = base.GetConstArgument<InArgument<bool>>("FCanAddParticipant");
            _action.IsMailNotice = base.GetConstArgument<InArgument<bool>>("FCheckEmail");
            _action.IsSMSNotice = base.GetConstArgument<InArgument<bool>>("FCheckMobile");
            _action.IsXunTongNotice = base.GetConstArgument<InArgument<bool>>("FCheckXunTong");
            _action.SendMailTime = base.GetConstArgument<InArgument<int>>("FSendMailTime");
            _action.SendSMSTime = base.GetConstArgument<InArgument<int>>("FSendSMSTime");
            _action.SendXunTongTime = base.GetConstArgument<InArgument<int>>("FSendXunTongTime");
            _action.SendMailMinute = base.GetConstArgument<InArgument<int>>("FSendMailMinute");
            _action.SendSMSMinute = base.GetConstArgument<InArgument<int>>("FSendSMSMinute");
            _action.SendXunTongMinute = base.GetConstArgument<InArgument<int>>("FSendXunTongMinute");
            _action.CanTimeoutDeal = base.GetConstArgument<InArgument<bool>>("FTimeoutDeal");
            _action.TimeoutHours = base.GetConstArgument<InArgument<int>>("FTimeoutHours");
            _action.TimeoutMinute = base.GetConstArgument<InArgument<int>>("FTimeoutMinute");
            _action.TimeoutStrategy = base.GetConstArgument<InArgument<FlowTimeoutStrategy>>("FRadioGroup");
            _action.AutoApproval = base.GetConstArgument<InArgument<string>>("FAutoApproval");
            _action.TimeOutDealWith = base.GetConstArgument<InArgument<long>>("FTimeOutDealWith");
            _action.JumpNoReceiver = base.GetConstArgument<InArgument<bool>>("FJumpNoReceiver");

            //两次发起处理时间
            _action.IsRepeatSend = base.GetConstArgument<InArgument<bool>>("FCheckRepeatSend");
            _action.RepeatNoticeMinute = base.GetConstArgument<InArgument<int>>("FRepeatNoticeMinute");
            _action.RepeatNoticeMax = base.GetConstArgument<InArgument<int>>("FRepeatNoticeMax");

            _action.IsMustMobileApproval = base.GetConstArgument<InArgument<bool>>("FIsMustMobileApproval");
            _action.IsNowSend = base.GetConstArgument<InArgument<bool>>("FChkNowSend");
            // GetVoteRule can throw a WorkflowException when a countersign row is incomplete.
            // GetActions replaces _action.Actions entirely with the selected rows.
            base.GetParticipantsValue();
            GetVoteRule();
            GetActions();
        }

        /// <summary>
        /// 设置会签策略值
        /// </summary>
        private void SetVoteRule()
        {
            // Copies the saved vote rules into the header checkboxes and the FCouterSigns rows.
            // Nothing changes when there are no rules.
            ApprovalAction _action = _activity.ActionEvents[0] as ApprovalAction;
            IEnumerable<VoteRule> voteRules = null;
            if (_action.VoteRule != null)
            {
                voteRules = _action.VoteRule.GetConstValue<IEnumerable<VoteRule>>();
                if (voteRules == null || voteRules.Count() == 0)
                {
                    return;
                }
            }
            // A null VoteRule leaves voteRules null and ends the method here.
            if (voteRules == null)
            {
                return;
            }
            int index = 0;
            int rowCount = this.View.Model.GetEntryRowCount("FCouterSigns");
            foreach (VoteRule rule in voteRules)
            {
                // The header flags are written once per rule, so the last rule's values remain.
                this.View.Model.SetValue("FCountersign", rule.IsCountersign);
                this.View.Model.SetValue("FIsSerialModel", rule.IsSerialModel);
                // Rows already in the entry are reused by index, and a new row is created only
                // when the rules outnumber them. Rows beyond the rule count are left as they are.
                if (index >= rowCount)
                {
                    this.View.Model.CreateNewEntryRow("FCouterSigns");
                }
                this.View.Model.SetValue("FDesideResult", rule.DesideResult, index);
                VoteType desideType = rule.DesideType;
                this.View.Model.SetValue("FDesideGroup", (int)desideType, index);
                // A count type fills FDeside with the integer count; any other type uses the
                // percentage.
                if (desideType == VoteType.Count)
                {
                    this.View.Model.SetValue("FDeside", rule.DetermineDeside, index);
                }
                else
                {
                    this.View.Model.SetValue("FDeside", rule.PercentDeside, index);
                }
                VoteType passType = rule.PassType;
                this.View.Model.SetValue("FPassGroup", (int)passType, index);
                // Pass threshold works the same way: the integer count for the count type, the
                // percentage otherwise.
                if (passType == VoteType.Count)
                {
                    this.View.Model.SetValue("FPass", rule.DeterminePass, index);
                }
                else
                {
                    this.View.Model.SetValue("FPass", rule.PercentPass, index);
                }
                index++;
            }
        }

        /// <summary>
        /// 取得会签策略输入值
        /// </summary>
        private void GetVoteRule()
        {
            // With countersign off, the saved vote rules are dropped. Otherwise each row with a
            // non-blank result becomes one rule, and an invalid row stops the save with a
            // WorkflowException.
            ApprovalAction _action = _activity.ActionEvents[0] as ApprovalAction;
            object objCountersign = this.View.Model.GetValue("FCountersign");
            if (objCountersign == null || !Convert.ToBoolean(objCountersign))
            {
                _action.VoteRule = null;
                return;
            }
            bool isSerial = Convert.ToBoolean(this.View.Model.GetValue("FIsSerialModel"));
            // A new argument replaces any rules read earlier; its value is filled once all rows
            // are checked.
            _action.VoteRule = new InArgument<IEnumerable<VoteRule>>();
            int rowCount = this.View.Model.GetEntryRowCount("FCouterSigns");
            List<VoteRule> rules = new List<VoteRule>(rowCount);
            for (int index = 0; index < rowCount; index++)
            {
                VoteRule rule = new VoteRule
                {
                    IsCountersign = true
                };
                rule.IsSerialModel = isSerial;
                object objResult = this.View.Model.GetValue("FDesideResult", index);
                // Rows with no result chosen are skipped without an error.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(objResult))
                {
                    continue;
                }
                rule.DesideResult = objResult.ToString();
                object objDesideType = this.View.Model.GetValue("FDesideGroup", index);
                object objDeside = this.View.Model.GetValue("FDeside", index);
                object objPassType = this.View.Model.GetValue("FPassGroup", index);
                object objPass = this.View.Model.GetValue("FPass", index);
                // A row that has a result but is missing any of its four vote fields is rejected.
                if (CheckVoteRule(objDesideType, objDeside, objPassType, objPass))
                {
                    throw new WorkflowException(ResManager.LoadKDString("会签策略设置，投票结果类型，投票结果数，投票人数类型，投票人数 不能为空！", "002523030015955", SubSystemType.BOS, new object[0]));
                }
                VoteType desideType = (VoteType)Convert.ToInt32(objDesideType);
                rule.DesideType = desideType;
                if (desideType == VoteType.Count)
                {
                    rule.DetermineDeside = Convert.ToInt32(objDeside);
                }
                else
                {
                    // Percentage deside values are stored as entered, with no upper limit checked.
                    rule.PercentDeside = Convert.ToDecimal(objDeside);
                }
                VoteType passType = (VoteType)Convert.ToInt32(objPassType);
                rule.PassType = passType;
                if (passType == VoteType.Count)
                {
                    rule.DeterminePass = Convert.ToInt32(objPass);
                }
                else
                {
                    decimal passRatio = Convert.ToDecimal(objPass);
                    // Only the pass ratio is limited: 0.6 is accepted, and 1.5 throws.
                    if (passRatio > 1m)
                    {
                        throw new WorkflowException(ResManager.LoadKDString("比例值不能大于1！", "002523030015958", SubSystemType.BOS, new object[0]));
                    }
                    rule.PercentPass = passRatio;
                }
                rules.Add(rule);
            }
            // Countersign is on at this point, so having no valid row is an error. For example,
            // two rows that both have a blank result leave the list empty and throw.
            if (Convert.ToBoolean(objCountersign) && rules.Count == 0)
            {
                throw new WorkflowException(ResManager.LoadKDString("勾选了支持会签策略后，至少要配置一条会签策略", "002523030015961", SubSystemType.BOS, new object[0]));
            }

            _action.VoteRule.SetConstValue<IEnumerable<VoteRule>>(rules);
        }

        private bool CheckVoteRule(object desideType, object deside, object passType, object pass)
        {
            // Returns true when any of the four values is null, empty or whitespace. True means
            // the row is incomplete.
            return ObjectUtils.IsNullOrEmptyOrWhiteSpace(desideType) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(deside) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(passType) || ObjectUtils.IsNullOrEmptyOrWhiteSpace(pass);
        }

        /// <summary>
        /// 设置审批结果
        /// </summary>
        private void SetActions()
        {
            // Deletes rows from the last one down, so the remaining indexes stay valid. The rows
            // are then rebuilt from the three templates only. A saved result whose id is not
            // Consent, Reject or Terminate gets no row.
            int rowCount = this.View.Model.GetEntryRowCount("FActions");
            for (int i = rowCount - 1; i >= 0; i--)
            {
                this.View.Model.DeleteEntryRow("FActions", i);
            }

            IEnumerable<AssignResult> actionResults = null;
            if (_action.Actions != null)
            {
                actionResults = _action.Actions.GetConstValue<IEnumerable<AssignResult>>();
            }
            bool useDefaultVaule = false;
            // With no saved results, all three templates are selected with their default names and
            // flags.
            if (actionResults == null || actionResults.Count() == 0)
            {
                useDefaultVaule = true;
            }
            int rowIndex = 0;
            foreach (AssignResult result in assginDefaultResults)
            {
                this.View.Model.CreateNewEntryRow("FActions");
                this.View.Model.SetItemValueByID("FCode", result.Id, rowIndex);
                // The key comes from the template first. The saved branch below can overwrite it
                // when the saved operation still exists.
                this.View.Model.SetItemValueByID(KEY_FOperationKey, result.OperationKey, rowIndex);
                if (useDefaultVaule)
                {
                    // SetApprovalType changes the object passed in, so the type written below is
                    // derived from the id.
                    SetApprovalType(result);
                    this.View.Model.SetValue("FSelect", true, rowIndex);
                    this.View.Model.SetValue("FName", result.Name, rowIndex);
                    this.View.Model.SetValue("FChkSave", (result.bSave == (int)EnumStatus.AssignResultSave.Allow) ? true : false, rowIndex);
                    this.View.Model.SetValue("FAllowCancel", result.AllowCancel, rowIndex);
                    this.View.Model.SetValue("FAllowRejectReturn", result.AllowRejectReturn, rowIndex);
                    this.View.Model.SetValue("FApprovalType", (int)result.ApprovalType, rowIndex);
                }
                else
                {
                    // Saved results are matched to templates by id, ignoring case. For example,
                    // saved [Consent, Terminate] selects those two rows, while Reject stays
                    // unselected with only its default name and type.
                    AssignResult action = actionResults.Where(p => StringUtils.EqualsIgnoreCase(p.Id, result.Id)).FirstOrDefault();
                    if (action == null)
                    {
                        this.View.Model.SetValue("FName", result.Name, rowIndex);
                        this.View.Model.SetValue("FApprovalType", (int)result.ApprovalType, rowIndex);
                    }
                    else
                    {
                        SetApprovalType(action);
                        this.View.Model.SetValue("FSelect", true, rowIndex);
                        this.View.Model.SetValue("FName", action.Name, rowIndex);
                        this.View.Model.SetValue("FChkSave", (action.bSave == (int)EnumStatus.AssignResultSave.Allow) ? true : false, rowIndex);
                        // The operation name is shown only when the saved key matches one of the
                        // form's operations, ignoring case. With no operations loaded, the name
                        // columns stay empty.
                        FormOperation operation = _operations?.Where(t => StringUtils.EqualsIgnoreCase(t.Operation, action.OperationKey)).FirstOrDefault();
                        if (operation != null)
                        {
                            this.View.Model.SetValue(KEY_FOperationKey, operation.Operation, rowIndex);
                            this.View.Model.SetValue(KEY_FOperationName, operation.OperationName.ToString(), rowIndex);
                        }
                        this.View.Model.SetValue("FApprovalType", (int)action.ApprovalType, rowIndex);
                        this.View.Model.SetValue("FAllowRejectReturn", action.AllowRejectReturn, rowIndex);
                        this.View.Model.SetValue("FAllowCancel", action.AllowCancel, rowIndex);
                        // The cancel operation is resolved the same way from CancelOperationKey.
                        FormOperation cancelOperation = _operations?.Where(t => StringUtils.EqualsIgnoreCase(t.Operation, action.CancelOperationKey)).FirstOrDefault();
                        if (cancelOperation != null)
                        {
                            this.View.Model.SetValue(KEY_FCancelOperationKey, cancelOperation.Operation, rowIndex);
                            this.View.Model.SetValue(KEY_FCancelOperationName, cancelOperation.OperationName.ToString(), rowIndex);
                        }
                    }
                }

                // The row whose id equals the stored default result, compared exactly, gets the
                // localized "yes" mark that GetActions reads back.
                if (_action.DefaultResult != null && _action.DefaultResult.GetConstValue<string>() == result.Id)
                {
                    this.View.Model.SetItemValueByID("FDefault", ResManager.LoadKDString("是", "002523030022945", SubSystemType.BOS, new object[0]), rowIndex);
                }
                rowIndex++;
            }
        }

        /// <summary>
        /// The approval type comes from the id only: Reject and Terminate keep their own types and
        /// every other id gets WorkflowForward. The object passed in is changed.
        /// </summary>
        private void SetApprovalType(AssignResult assignResult)
        {
            if (assignResult != null)
            {
                if (EnumStatus.ApprovalAssignResult.Reject.ToString().Equals(assignResult.Id))
                {
                    assignResult.ApprovalType = EnumStatus.AssignResultApprovalType.Reject;
                }
                else if (EnumStatus.ApprovalAssignResult.Terminate.ToString().Equals(assignResult.Id))
                {
                    assignResult.ApprovalType = EnumStatus.AssignResultApprovalType.Termination;
                }
                else
                {
                    assignResult.ApprovalType = EnumStatus.AssignResultApprovalType.WorkflowForward;
                }
            }
        }

        /// <summary>
        /// 取得审批结果输入值
        /// </summary>
        private void GetActions()
        {
            // Builds the assignment result list from the selected FActions rows that have a name
            // or a code. Each result is saved as version 2.
            List<AssignResult> actionResult = new List<AssignResult>();
            int rowCount = this.View.Model.GetEntryRowCount("FActions");
            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                bool isSel = Convert.ToBoolean(this.View.Model.GetValue("FSelect", rowIndex));
                if (isSel)
                {
                    object objId = this.View.Model.GetValue("FCode", rowIndex);
                    object objName = this.View.Model.GetValue("FName", rowIndex);
                    object objDefault = this.View.Model.GetValue("FDefault", rowIndex);
                    object opKey = this.View.Model.GetValue(KEY_FOperationKey, rowIndex);
                    object target = this.View.Model.GetValue("FTargetNode", rowIndex);
                    object bSave = this.View.Model.GetValue("FChkSave", rowIndex);
                    object allowCancel = this.View.Model.GetValue("FAllowCancel", rowIndex);
                    object allowReject = this.View.Model.GetValue("FAllowRejectReturn", rowIndex);
                    object cancelOpKey = this.View.Model.GetValue(KEY_FCancelOperationKey, rowIndex);
                    object objApprovalType = this.View.Model.GetValue("FApprovalType", rowIndex);
                    // The row's approval type is stored as an integer; Convert.ToInt32 turns a
                    // null into 0.
                    EnumStatus.AssignResultApprovalType approvalType = (EnumStatus.AssignResultApprovalType)Convert.ToInt32(objApprovalType);
                    if ((objName != null && !string.IsNullOrWhiteSpace(objName.ToString())) || (objId != null && !string.IsNullOrWhiteSpace(objId.ToString())))
                    {
                        // A row that has a name but no code gets an empty id.
                        string id = (objId != null) ? objId.ToString() : "";
                        string operation = opKey as string;
                        bool save = (bool)bSave;
                        AssignResult action = new AssignResult
                        {
                            Id = id,
                            Name = objName as LocaleValue,
                            OperationKey = operation,
                            bSave = (save ? (int)EnumStatus.AssignResultSave.Allow : (int)EnumStatus.AssignResultSave.Disallow),
                            AllowCancel = (bool)allowCancel,
                            AllowRejectReturn = (bool)allowReject,
                            CancelOperationKey = (cancelOpKey as string),
                            Version = 2,
                            ApprovalType = approvalType
                        };
                        actionResult.Add(action);
                        // The mark is compared with the same localized resource string that
                        // SetDefaultAssignResult and SetActions write. When no selected row is
                        // marked, the existing DefaultResult is kept.
                        if (objDefault != null && objDefault.ToString() == ResManager.LoadKDString("是", "002523030022945", SubSystemType.BOS, new object[0]))
                        {
                            _action.DefaultResult = new InArgument<string>();
                            _action.DefaultResult.SetConstValue<string>(id);
                        }
                    }
                }
            }
            // A new argument replaces the saved results, even when no row is selected and the list
            // is empty.
            _action.Actions = new InArgument<IEnumerable<AssignResult>>();
            _action.Actions.SetConstValue<IEnumerable<AssignResult>>(actionResult);
        }

        /// <summary>
        /// Lists the results available for timeout auto-approval: a blank entry first, then one
        /// entry per selected FActions row, using the row's code as both value and id and its name
        /// as a caption in the user's locale. For example, with Consent and Reject selected, the
        /// list has three entries.
        /// </summary>
        private List<EnumItem> GetApprovalEnumList()
        {
            List<EnumItem> items = new List<EnumItem>();
            items.Add(new EnumItem
            {
                Value = "",
                Caption = new LocaleValue()
            });
            int rowCount = this.View.Model.GetEntryRowCount("FActions");
            for (int rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                bool isSel = Convert.ToBoolean(this.View.Model.GetValue("FSelect", rowIndex));
                if (isSel)
                {
                    string id = Convert.ToString(this.View.Model.GetValue("FCode", rowIndex));
                    string name = Convert.ToString(this.View.Model.GetValue("FName", rowIndex));
                    EnumItem enumItem = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                    enumItem.Value = id;
                    enumItem.EnumId = id;
                    enumItem.Caption = new LocaleValue(name, this.Context.UserLocale.LCID);
                    items.Add(enumItem);
                }
            }
            return items;
        }

        /// <summary>
        /// Writes the operation chosen in the picker into the key and name columns of the clicked
        /// row. FOperationName fills the operation pair; any other field fills the cancel pair.
        /// </summary>
        private void OnOperationWindowReturn(string fieldKey, FormResult e, int row)
        {
            if (e.ReturnData != null)
            {
                FormOperation operation = e.ReturnData as FormOperation;
                if (operation != null)
                {
                    if (StringUtils.EqualsIgnoreCase(fieldKey, KEY_FOperationName))
                    {
                        this.Model.SetItemValueByID(KEY_FOperationKey, operation.Operation, row);
                        this.Model.SetItemValueByID(KEY_FOperationName, operation.OperationName.ToString(), row);
                    }
                    else
                    {
                        this.Model.SetItemValueByID(KEY_FCancelOperationKey, operation.Operation, row);
                        this.Model.SetItemValueByID(KEY_FCancelOperationName, operation.OperationName.ToString(), row);
                    }
                }
                // The row is refreshed whenever data comes back, even when it is not a
                // FormOperation.
                this.View.UpdateView("FActions", row);
            }
        }

        /// <summary>
        /// Turns a typed operation name into its key. The matching key column follows the edited
        /// name column, either the operation pair or the cancel pair.
        /// </summary>
        private void CheckOperation(BeforeUpdateValueEventArgs e)
        {
            int row = e.Row;
            object objValue = e.Value;
            string nameKey = StringUtils.EqualsIgnoreCase(e.Key, KEY_FOperationName) ? KEY_FOperationKey : KEY_FCancelOperationKey;
            //如果是删除名称，则清除名称于标识两列的值
            if (objValue == null || objValue.ToString().Length == 0)
            {
                this.Model.SetItemValueByID(nameKey, "", row);
            }
            else
            {
                // Names are compared after trimming, ignoring case. For example, " save " matches
                // an operation named "Save", and that operation's key is stored.
                if (_operations != null && _operations.Count > 0
                    && _operations.Exists(o => o.OperationName.ToString().Equals(objValue.ToString().Trim(), StringComparison.OrdinalIgnoreCase)))
                {
                    FormOperation operation = _operations.Find(o => o.OperationName.ToString().Equals(objValue.ToString().Trim(), StringComparison.OrdinalIgnoreCase));
                    this.Model.SetItemValueByID(nameKey, operation.Operation, row);
                }
                else
                {
                    // An unknown name is rejected: the new value becomes empty and the key is
                    // cleared, so a name without a key is never kept.
                    e.Value = "";
                    this.Model.SetItemValueByID(nameKey, "", row);
                }
            }

            this.View.UpdateView("FActions", row);
        }

        /// <summary>
        /// 设置动态文本字段的值
        /// </summary>
        private void SetDynamicText()
        {
            // Both dynamic text controls receive the same design data from the base class.
            this.View.GetControl<WorkflowDynamicText>("FTitle").SetPropertyData(base.DesignDynamicTextData);
            this.View.GetControl<WorkflowDynamicText>("FContent").SetPropertyData(base.DesignDynamicTextData);
        }
        #endregion
    }
}
