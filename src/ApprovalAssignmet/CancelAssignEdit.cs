/*
 * Runs the workflow "cancel completed task" dialog: it takes a list of cancel requests from the
 * parent form's session, shows one grid row per request with the activity to withdraw, and on the
 * toolbar button cancels each row through the business service. OnInitialize must run first
 * because it fills _cancelAssignsArgsList, which AfterBindData, BindEntityRows and CancelAssign
 * all index so that list position i matches grid row i. BindEntityRows also fills _listEnumMap,
 * which BeforeF7Select reads when the user picks among several activities. completedResult carries
 * successful rows across a warning or interaction round trip, so the final message can include
 * rows cancelled before the user confirmed.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Core.Metadata.StatusElement;
using Kingdee.BOS.Core.Objects.Workflow;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Models.ServiceArgs;
using Kingdee.BOS.Workflow.PlugIns;
using Kingdee.BOS.Workflow.ServiceHelper;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.QueryExpression;
using Kingdee.BOS.Workflow.Runtime;
using Kingdee.BOS.Resource;
using System.ComponentModel;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    [HotUpdateAttribute]
    [Description("撤销已办任务，界面处理插件")]
    public class CancelAssignEdit : AbstractDynamicFormPlugIn
    {
        #region Members
        /// <summary>
        /// Entry field that shows the caption of the activity chosen in each row.
        /// </summary>
        private string KEY_Activity2 = "FActivity2";

        /// <summary>
        /// Entry field holding the value behind that caption: an assign id, or "0" when the row
        /// cancels the whole submitted process; CancelAssign reads it per row as AssignId.
        /// </summary>
        private string KEY_ActivityValue = "FActivityValue";

        /// <summary>
        /// Entry field showing the bill number of each row, filled by GetBillNo.
        /// </summary>
        private string KEY_BillNo2 = "FBillNo2";

        /// <summary>
        /// Header field read once in CancelAssign and passed as Disposition to every row's cancel
        /// request.
        /// </summary>
        private string KEY_Disposition = "FDisposition";

        /// <summary>
        /// Toolbar item key; ShowErrMessageAndLockButton disables this item, and BarItemClick
        /// compares against the same text.
        /// </summary>
        private string KEY_CancelAssign = "tbCancelAssign";

        /// <summary>
        /// Requests handed over by the parent form; if the session value is not a
        /// List&lt;GetCancelAssignsArgs&gt;, the cast in OnInitialize leaves this null, which
        /// AfterBindData reports as missing parameters.
        /// </summary>
        private List<GetCancelAssignsArgs> _cancelAssignsArgsList = new List<GetCancelAssignsArgs>();

        /// <summary>
        /// Row index to the activity options of that row; BeforeF7Select reads it with the indexer,
        /// so every created row needs an entry, which BindEntityRows writes even when the list is
        /// empty.
        /// </summary>
        private readonly Dictionary<int, List<EnumItem>> _listEnumMap = new Dictionary<int, List<EnumItem>>();

        /// <summary>
        /// Successful results saved from a pass that stopped for user interaction, added to the
        /// merged result of the later pass before messages are shown.
        /// </summary>
        private readonly IOperationResult completedResult = new OperationResult();
        #endregion
        /// <summary>
        /// 界面初始化
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            // The parent puts the request list under this key before opening the dialog; removing
            // it after reading means the list is consumed once and a later dialog from the same
            // parent does not pick it up again.
            string sessionKey = "ProcInstWaitCancels";
            if (View.ParentFormView != null && View.ParentFormView.Session.ContainsKey(sessionKey))
            {
                _cancelAssignsArgsList = View.ParentFormView.Session[sessionKey] as List<GetCancelAssignsArgs>;
                View.ParentFormView.Session.Remove(sessionKey);
            }
        }

        /// <summary>
        /// 加载数据完成后,处理表头信息
        /// </summary>
        /// <param name="e">事件参数</param>
        public override void AfterBindData(EventArgs e)
        {
            // Without requests CancelAssign would leave mergeResult null and fail on its first
            // use, so the button is disabled here instead.
            if (_cancelAssignsArgsList == null
                || !_cancelAssignsArgsList.Any())
            {
                ShowErrMessageAndLockButton(
                    ResManager.LoadKDString("缺少必要参数，无法继续！请指明待撤销流程、任务。",
                        "002523030015868", SubSystemType.WF));
                return;
            }

            // Requests exist but none carries a cancellable process instance, e.g. two requests
            // that both have an empty ProcInstCanCancelAssigns; if at least one has an instance,
            // the others are still bound as disabled rows that show their Message.
            if (_cancelAssignsArgsList.All(arg => arg.ProcInstCanCancelAssigns.Count == 0))
            {
                ShowErrMessageAndLockButton(
                    ResManager.LoadKDString("没有找到允许您撤销的流程、任务！",
                        "002523030015871", SubSystemType.WF));
                return;
            }

            // Rows are filled in the model first, then the grid is refreshed, and the title is
            // taken from the first request.
            BindEntityRows();
            View.UpdateView("FEntity");
            SetFormTitle();
        }

        /// <summary>
        /// 菜单项点击
        /// </summary>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            // Case-insensitive match; CancelAssign is called without an option, so it creates a
            // fresh one.
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbCancelAssign"))
            {
                CancelAssign();
            }
        }

        /// <summary>
        /// 根据要处理的流程列表，计算要显示的列表行
        /// </summary>
        /// <remarks>
        /// 单据编号  活动   处理
        /// 采购申请001   采购申请001 退回
        /// </remarks>
        private void BindEntityRows()
        {
            // Values are written at rowIndex i, so each newly created entry row is expected to sit
            // at index i of FEntity.
            for (int i = 0; i < _cancelAssignsArgsList.Count; i++)
            {
                var rowIndex = i;
                GetCancelAssignsArgs cancelAssignsArgs = _cancelAssignsArgsList[i];
                // Only the first process instance of each request is used, here and in
                // CancelAssign.
                var procInst = cancelAssignsArgs.ProcInstCanCancelAssigns.FirstOrDefault();

                Model.CreateNewEntryRow("FEntity");

                List<EnumItem> lstEnum = new List<EnumItem>();
                var defaultValue = "";
                var billNo = GetBillNo(cancelAssignsArgs);
                if (procInst != null)
                {
                    EnumItem item = null;
                    // Task-by-activity requests get exactly one option: the activity instance
                    // whose id matches the request, preselected by its assign id.
                    if (cancelAssignsArgs.GetCancelAssignsType == GetCancelAssignsType.ByProcInstActId)
                    {
                        var cancelAssignsActInst = procInst.ActivityInstances.FirstOrDefault(
                            p => p.ActivityInstanceId.Equals(cancelAssignsArgs.ActivityInstanceId));
                        item = new EnumItem(new DynamicObject(EnumItem.EnumItemType))
                        {
                            Value = Convert.ToString(cancelAssignsActInst.AssignId),
                            EnumId = Convert.ToString(cancelAssignsActInst.AssignId),
                            Caption = new LocaleValue(cancelAssignsActInst.ActivityName, Context.UserLocale.LCID)
                        };
                        lstEnum.Add(item);
                        defaultValue = Convert.ToString(cancelAssignsActInst.AssignId);
                    }
                    else if (cancelAssignsArgs.GetCancelAssignsType
                        == GetCancelAssignsType.ProcInstIdAndKeyValue)
                    {
                        item = new EnumItem(new DynamicObject(EnumItem.EnumItemType))
                        {
                            Value = "0",
                            EnumId = "0",
                            Caption = new LocaleValue(ResManager.LoadKDString("提交流程", "002523030015874", SubSystemType.WF), Context.UserLocale.LCID)
                        };
                        lstEnum.Add(item);
                        defaultValue = "0";
                    }
                    else if (procInst.CanAbortInstance)
                    {
                        item = new EnumItem(new DynamicObject(EnumItem.EnumItemType))
                        {
                            Value = "0",
                            EnumId = "0",
                            Caption = new LocaleValue(ResManager.LoadKDString("提交流程", "002523030015874", SubSystemType.WF), Context.UserLocale.LCID)
                        };
                        lstEnum.Add(item);
                        defaultValue = "0";
                    }
                    else
                    {
                        // Otherwise every activity instance with CanCancel becomes an option; e.g.
                        // A (can cancel), B (cannot), C (can cancel) gives options A and C with A
                        // as the default.
                        foreach (var assign in procInst.ActivityInstances)
                        {
                            if (assign.CanCancel)
                            {
                                // Only the first cancellable activity sets the default, since
                                // later ones find defaultValue already filled.
                                if (string.IsNullOrWhiteSpace(defaultValue))
                                {
                                    defaultValue = assign.AssignId;
                                }

                                item = new EnumItem(new DynamicObject(EnumItem.EnumItemType))
                                {
                                    Value = Convert.ToString(assign.AssignId),
                                    EnumId = Convert.ToString(assign.AssignId),
                                    Caption = new LocaleValue(assign.ActivityName, Context.UserLocale.LCID)
                                };
                                lstEnum.Add(item);
                            }
                        }
                    }
                    View.Model.SetValue(KEY_BillNo2, billNo, rowIndex);
                    // The default caption is found by value; when no activity could be cancelled,
                    // defaultValue stays empty, no caption matches, and the row gets an empty
                    // caption and an empty assign id.
                    var defaultCaption = lstEnum.Where(r => r.Value == defaultValue).Select(r => r.Caption).FirstOrDefault();
                    Model.SetValue(KEY_Activity2, (defaultCaption == null ? string.Empty : defaultCaption.ToString()), rowIndex);
                    Model.SetValue(KEY_ActivityValue, defaultValue, rowIndex);
                }
                else
                {
                    // A request without an instance gets read-only editors and shows its Message
                    // in the activity column; CancelAssign later reports that same Message as a
                    // failed result for this row.
                    View.GetControl(KEY_BillNo2).Enabled = false;
                    var fldEditor = (View.GetFieldEditor(KEY_Activity2, rowIndex) as Control);
                    fldEditor.Enabled = false;
                    fldEditor = (View.GetFieldEditor(KEY_ActivityValue, rowIndex) as Control);
                    fldEditor.Enabled = false;
                    View.Model.SetValue(KEY_BillNo2, billNo, rowIndex);
                    Model.SetValue(KEY_Activity2, cancelAssignsArgs.Message, rowIndex);
                }

                // Stored for every row, including rows with no options, so BeforeF7Select finds an
                // entry for each row index.
                _listEnumMap[rowIndex] = lstEnum;
            }

        }

        /// <summary>
        /// With zero or one option the row keeps its preset value and no picker opens; with more,
        /// the picker form gets the caption list and the returned caption is matched back to its
        /// option, so two activities with the same caption resolve to the first of them.
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);

            List<EnumItem> listEnum = _listEnumMap[e.Row];
            if (listEnum.Count <= 1)
            {
                return;
            }
            List<string> listActName = _listEnumMap[e.Row].Select(r => r.Caption.ToString()).ToList();

            //弹出可选活动列表
            DynamicFormShowParameter parameter = new DynamicFormShowParameter
            {
                FormId = "WF_D_CancleAssignActivityList"
            };
            parameter.CustomComplexParams.Add("ActivityNames", listActName);
            View.ShowForm(parameter, fr =>
            {
                // A null return, as when the picker is closed without a choice, becomes an empty
                // string that matches no caption, leaving the row unchanged.
                var selectedActName = (fr.ReturnData ?? string.Empty).ToString();
                var activity = listEnum.FirstOrDefault(r => r.Caption.ToString() == selectedActName);
                if (activity != null)
                {
                    Model.SetValue(KEY_Activity2, activity.Caption.ToString(), e.Row);
                    Model.SetValue(KEY_ActivityValue, activity.Value, e.Row);
                }
            });
        }

        /// <summary>
        /// 撤销任务
        /// </summary>
        private void CancelAssign(OperateOption operateOption = null)
        {
            // The button path passes null and gets a fresh option; the interaction retry passes
            // back an option carrying the ignore flags, which then reach every row.
            if (operateOption == null)
            {
                operateOption = OperateOption.Create();
            }

            IOperationResult mergeResult = null;

            // Disposition, the two status keys and the cancel operation are read once and shared
            // by all rows; the last three come from custom parameters of the opener and may be
            // empty.
            var disposition = Convert.ToString(Model.GetValue(KEY_Disposition));
            var subStatusPropKey = ObjectUtils.Object2String(View.OpenParameter.GetCustomParameter("WorkflowSubmitStatusKey"));
            var doStatusPropKey = ObjectUtils.Object2String(View.OpenParameter.GetCustomParameter("WorkflowDocumentStatusKey"));
            var cancelOp = ObjectUtils.Object2String(View.OpenParameter.GetCustomParameter("WorkflowCancelOperation"));

            // An explicit cancel operation is set on the shared option; when it is empty, each row
            // instead gets a default for its own form from GetDefaultCancelAssignOp.
            if (!cancelOp.IsNullOrEmptyOrWhiteSpace())
            {
                operateOption.SetWorkflowCancelOperation(cancelOp);
            }

            for (var i = 0; i < _cancelAssignsArgsList.Count; i++)
            {
                GetCancelAssignsArgs procInstWaitCancel = _cancelAssignsArgsList[i];
                var procInst = procInstWaitCancel.ProcInstCanCancelAssigns.FirstOrDefault();
                var billNo = GetBillNo(procInstWaitCancel);
                IOperationResult result = null;

                // A row without an instance gets a synthetic failed result carrying the request's
                // Message, so it still appears in the merged report.
                if (procInst == null)
                {
                    result = new OperationResult();
                    // 无法取到待撤销流程实例信息
                    result.OperateResult.Add(new OperateResult()
                    {
                        Message = procInstWaitCancel.Message,
                        MessageType = MessageType.Normal,
                        SuccessStatus = false
                    });
                }
                else
                {
                    //撤销方式：单个具体任务，撤销某个任务节点；撤销所有任务，整体撤销流程(两者所对应业务对象都是同一个业务对象)
                    var assignId = Convert.ToString(Model.GetValue(KEY_ActivityValue, i));

                    // The form id given on the request is preferred over the one stored on the
                    // process instance.
                    var formId = procInstWaitCancel.FormId ?? procInst.FormId;
                    var formMetaData = FormMetaDataCache.GetCachedFormMetaData(Context, formId);

                    var billCancelOp = cancelOp;
                    var billSubStatusKey = subStatusPropKey;
                    // 如果打开页面没有带撤销选项，调用按状态取默认选项逻辑
                    if (cancelOp.IsNullOrEmptyOrWhiteSpace())
                    {
                        // Item1 becomes the operation for this bill; Item2 is the submit status
                        // key the lookup resolved.
                        var dVal = GetDefaultCancelAssignOp(formMetaData.BusinessInfo, procInst.ProcessInstanceId, subStatusPropKey);
                        billCancelOp = dVal.Item1;
                        // A submit status key passed by the opener is kept; only when it is empty
                        // is the key resolved by the default lookup used.
                        if (subStatusPropKey.IsNullOrEmptyOrWhiteSpace())
                        {
                            billSubStatusKey = dVal.Item2;
                        }
                    }

                    // KeyValue prefers the request's primary key and falls back to the instance's
                    // key, per the inline note.
                    WfCancelAssignInfo cancelAssignInfo = new WfCancelAssignInfo()
                    {
                        DocumentStatusFieldKey = doStatusPropKey,
                        SubmitStatusFieldKey = billSubStatusKey,
                        CancelOperation = billCancelOp,
                        Disposition = disposition,
                        AssignId = assignId,
                        ProcInstId = procInst.ProcessInstanceId,
                        OrgId = procInst.OrgId,
                        TemplateId = procInst.TemplateId,
                        FormId = formId,
                        KeyValue = procInstWaitCancel.PKValue ?? procInst.KeyValue, // A50微服务场景下，界面启动工作流可能没有businessKey
                        BillNo = billNo
                    };

                    // 挂载参数
                    var cancleAssignOption = operateOption.Copy();
                    // The one-element info list is set on the per-row option returned by Copy,
                    // while operateOption itself is not given it.
                    cancleAssignOption.SetVariableValue("WfCancelAssignInfoList",
                        new[] { cancelAssignInfo });
                    //撤销的钩子API
                    if (operateOption.CallBackFunc != null)
                    {
                        // Caller hooks are attached again on the per-row option together with
                        // their parameters.
                        cancleAssignOption.SetCallBackFunc(operateOption.GetFuncInParameter(), operateOption.CallBackFunc);
                    }
                    // The workflow hook, when present, is attached the same way as the general
                    // hook.
                    if (operateOption.WfCallBackFunc != null)
                    {
                        cancleAssignOption.SetWfCallBackFunc(operateOption.GetWfFuncInParameter(), operateOption.WfCallBackFunc);
                    }

                    // One call per row, with a single primary key and the row's cancel operation.
                    result = BusinessDataServiceHelper.CancelAssign(Context, formMetaData.BusinessInfo, new object[] { cancelAssignInfo.KeyValue }, cancelAssignInfo.CancelOperation,
                        cancleAssignOption);
                }

                // 攻城狮可能没有正确地处理单据名称，在插件中避免数字出现在弹出错误列表中
                result.OperateResult.ToList().ForEach(or => { or.Name = billNo; });

                // 合并结果
                if (mergeResult == null)
                {
                    // The first row's result becomes the container that later rows are merged
                    // into.
                    mergeResult = result;
                }
                else
                {
                    mergeResult.MergeResult(result);
                }
            }

            #region 处理交互
            // A warning-level validation error or a pending interaction stops here:
            // CheckOperationResult asks the user, and its callback sets the ignore flags and runs
            // CancelAssign again with that option, which repeats the cancel for every row.
            if (mergeResult.ValidationErrors.Any(r => r.Level == ErrorLevel.Warning)
                || mergeResult.InteractionContext != null)
            {
                View.CheckOperationResult(mergeResult, operateOption,
                    (formResult, interResult, opOption) =>
                    {
                        opOption.SetIgnoreInteractionFlag(true);
                        opOption.SetIgnoreWarning(true);
                        operateOption.SetVariableValue("WF_ForceIgnoreWarning", true);
                        CancelAssign(opOption);
                    });

                // Successful rows of this pass are copied into completedResult before returning,
                // while the dialog stays open for the user's answer.
                var operResult = mergeResult.OperateResult.Where(r => r.SuccessStatus).ToList();
                operResult.ForEach(r =>
                {
                    // 只拿操作成功的
                    completedResult.OperateResult.Add(new OperateResult
                    {
                        Name = r.Name,
                        Number = r.Number,
                        MessageType = r.MessageType,
                        PKValue = r.PKValue,
                        Message = r.Message,
                        SuccessStatus = r.SuccessStatus
                    });
                });
                return;
            }
            #endregion
            // On the later pass the saved successes are appended; e.g. two rows succeeded before a
            // warning on a third, so after confirming, the retry's results plus those two copies
            // are reported together.
            if (completedResult.OperateResult.Any())
            {
                var operResult = completedResult.OperateResult.ToList();
                operResult.ForEach(r => mergeResult.OperateResult.Add(r));
            }

            #region 显示消息
            // A single result is shown alone: success as a message in the parent, failure as an
            // error in this dialog.
            if (mergeResult.OperateResult.Count == 1)
            {
                if (mergeResult.OperateResult[0].SuccessStatus)
                {
                    ShowMessageInParent(mergeResult.OperateResult[0].Message);
                }
                else
                {
                    View.ShowErrMessage(mergeResult.OperateResult[0].Message);
                }
            }
            else if (mergeResult.OperateResult.Count > 1)
            {
                // Several results go to a list form on the parent: the total-info form above 20
                // results, the tips form for 2 to 20.
                var bosListMessageForm = mergeResult.OperateResult.Count > 20 ? "BOS_ListBatchTotalInfo" : "BOS_ListBatchTips";
                View.ParentFormView.ShowOperateResult(mergeResult.OperateResult, bosListMessageForm);
            }
            else if (mergeResult.OperateResult.Count == 0
                && mergeResult.ValidationErrors.Any())
            {
                var valRes = mergeResult.ValidationErrors.ToList();
                valRes.ForEach(e =>
                {
                    mergeResult.OperateResult.Add(new OperateResult()
                    {
                        Name = e.Title,
                        SuccessStatus = false,
                        MessageType = MessageType.Normal,
                        Message = e.Message,
                        PKValue = e.BillPKID,
                    });
                });
                View.ParentFormView.ShowOperateResult(mergeResult.OperateResult, "BOS_ListBatchTips");
            }
            #endregion

            // Every path that reaches this point, including a single failure, returns a true
            // result to the parent and closes the dialog.
            View.ReturnToParentWindow(new FormResult(true));
            View.Close();
        }

        /// <summary>
        /// 按状态取默认操作
        /// </summary>
        /// <param name="bizInfo">业务对象</param>
        /// <param name="procInstId">流程实例ID</param>
        /// <param name="submitStatusKey">提交状态标识</param>
        /// <returns>item1:默认操作；item2：提交状态变量的标识</returns>
        private Tuple<string, string> GetDefaultCancelAssignOp(BusinessInfo bizInfo, string procInstId, string submitStatusKey)
        {
            // With no key supplied, the process service is asked for the instance's submit status
            // key; when the instance is not found, the key becomes empty.
            if (submitStatusKey.IsNullOrEmptyOrWhiteSpace())
            {
                var procInsts = ProcManageServiceHelper.GetProcInstStatus(Context, new[] { procInstId });
                var procInst = procInsts.FirstOrDefault(m => m.ProcInstId.EqualsIgnoreCase(procInstId));
                submitStatusKey = procInst == null ? string.Empty : procInst.SubmitStatusKey;
            }
            // Only operations of this form whose id is the cancel-assign operation are candidates.
            var formOps = bizInfo.GetForm().FormOperations
                .Where(p => p.OperationId == FormOperation.Operation_CancelAssign).ToList();
            // With no such operation the returned operation is empty, and that empty operation is
            // passed on to the cancel service.
            if (formOps.IsEmpty())
            {
                // 没有配置取消操作，将流程状态保持原来的[显然撤销操作也不会成功]
                return new Tuple<string, string>(string.Empty, submitStatusKey);
            }

            // The first operation whose status conversion targets the submit status key wins,
            // compared case-insensitively; e.g. X targets A and Y targets B, so key "b" picks Y.
            foreach (var op in formOps)
            {
                var element = op.Parmeter as StatusConvertItem;
                if (element != null && element.ConvertStatusKey.EqualsIgnoreCase(submitStatusKey))
                {
                    // The resolved key is returned together with the operation so the caller can
                    // use it as SubmitStatusFieldKey.
                    return new Tuple<string, string>(op.Operation, submitStatusKey);
                }
            }

            // 没有精确匹配到按状态的配置，取第一个撤回操作 & 当前表中的审核状态值
            return new Tuple<string, string>(formOps.FirstOrDefault().Operation, submitStatusKey);
        }

        /// <summary>
        /// 设置界面提示，并完成最后处理
        /// </summary>
        private void ShowErrMessageAndLockButton(string message)
        {
            // The cancel button is disabled so CancelAssign cannot run on a list that
            // AfterBindData rejected.
            View.ShowErrMessage(message);
            View.GetMainBarItem(KEY_CancelAssign).Enabled = false;
        }

        /// <summary>
        /// 在父页面显示消息
        /// </summary>
        /// <param name="message">消息内容</param>
        private void ShowMessageInParent(string message)
        {
            // Without a parent view the success message is not shown anywhere.
            if (View.ParentFormView != null)
            {
                View.ParentFormView.ShowMessage(message);
                View.SendDynamicFormAction(View.ParentFormView);
            }
        }

        /// <summary>
        /// 设置页面标题
        /// </summary>
        private void SetFormTitle()
        {
            // The title follows only the first request's type; other types leave the form's own
            // title in place.
            if (ListUtils.IsEmpty(_cancelAssignsArgsList)
                || _cancelAssignsArgsList[0] == null)
            {
                return;
            }
            switch (_cancelAssignsArgsList[0].GetCancelAssignsType)
            {
                case GetCancelAssignsType.ProcInstIdAndKeyValue:
                    View.SetFormTitle(new LocaleValue(ResManager.LoadKDString("撤销流程", "002523030015889", SubSystemType.WF), Context.UserLocale.LCID));
                    break;
                case GetCancelAssignsType.ByAssignId:
                case GetCancelAssignsType.ByProcInstActId:
                    View.SetFormTitle(new LocaleValue(ResManager.LoadKDString("撤销任务", "002523030015892", SubSystemType.WF), Context.UserLocale.LCID));
                    break;
                default:
                    break;
            }
        }

        ///<summary>
        /// 根据业务主键查询单据编号，先从工作流获取，如果为null再从单据中获取
        /// </summary>
        private string GetBillNo(GetCancelAssignsArgs cancelAssignsArgs)
        {
            // The bill number stored on the first process instance is used when there is one;
            // otherwise form id and key are resolved according to the request type.
            if (cancelAssignsArgs.ProcInstCanCancelAssigns.Any())
            {
                return cancelAssignsArgs.ProcInstCanCancelAssigns[0].BillNo;
            }

            var formId = string.Empty;
            var kvString = string.Empty;
            switch (cancelAssignsArgs.GetCancelAssignsType)
            {
                case GetCancelAssignsType.ByAssignId:
                    kvString = cancelAssignsArgs.PKValue;
                    formId = cancelAssignsArgs.FormId;
                    break;
                case GetCancelAssignsType.ProcInstIdAndKeyValue:
                    ProcManageServiceHelper.GetFormIdAndKeyValue(
                        Context, cancelAssignsArgs.ProcessInstanceId, ref formId, ref kvString);
                    break;
                case GetCancelAssignsType.ByProcInstActId:
                    var assignId = cancelAssignsArgs.AssignId;
                    AssignmentServiceHelper.GetFormIdAndKeyValue(
                        Context, assignId, ref formId, ref kvString);
                    break;
                default:
                    break;
            }

            // If either the form id or the key could not be resolved, the row shows an empty bill
            // number.
            if (string.IsNullOrEmpty(formId) || string.IsNullOrEmpty(kvString))
            {
                return string.Empty;
            }
            var formMetadata = MetaDataServiceHelper.GetFormMetaData(Context, formId);
            // The bill is loaded by its key; when nothing is loaded, an empty string is returned.
            var load = BusinessDataServiceHelper.LoadSingle(Context, kvString, formMetadata.BusinessInfo.GetDynamicObjectType());
            if (null != load)
            {
                Field billNoField = formMetadata.BusinessInfo.GetBillNoField();
                // A null bill-number value is returned as an empty string.
                return (load[billNoField.PropertyName] ?? "").ToString();
            }

            return string.Empty;
        }
    }

}
