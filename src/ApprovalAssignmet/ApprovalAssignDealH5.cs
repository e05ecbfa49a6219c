/*
 * Drives the page where a user handles one approval-flow to-do task. It opens the task's bill
 * inside the container FFlowLayoutBill and offers approve, reject and related actions.
 * OnInitialize builds m_nextHandlerWapper from _currentAssignId and _policy, but only when the
 * page is not view-only; most next-handler members rely on that object existing. The
 * approval-result field (KEY_AssignResultGroup) decides which next handlers are computed and
 * shown, and a selection dialog can override them. On submit, SubmitValidate checks and may save
 * the bill, then SubmitAssignment runs pending addsign contexts and submits the item. IsCloseTab
 * then closes, advances or locks the page according to the activity's control settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.Bill.PlugIn;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Template.Config;
using Kingdee.BOS.Workflow.PlugIns;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Workflow.PlugIns.PlugInHelper;
using Kingdee.BOS.WorkflowMember;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.ApprovalFlow.Elements;
using Newtonsoft.Json;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Workflow.WorkRuntimeForms;
using Kingdee.BOS.Core.Interaction;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    /// <summary>
    /// H5待办处理（兼容点击进入对应的单据和简单的流程图表，方便单据高级审批）
    /// </summary>
    [HotUpdate]
    [Description("审批流待办任务处理界面H5")]
    public class ApprovalAssignDealH5 : AssignApprovalBaseEditSingle
    {
        /// <summary>
        /// Per approval result, maps each candidate activity id to the user ids originally
        /// configured for it. InitOriginalUserIds fills an entry once per result.
        /// ShowNextHandlerForm reads the Consent or Reject entry with the indexer, so that entry
        /// must already exist when the dialog opens, or the lookup throws KeyNotFoundException.
        /// </summary>
        private Dictionary<ApprovalAssignResult, Dictionary<int, List<string>>> dictOriginalUserIds = new Dictionary<ApprovalAssignResult, Dictionary<int, List<string>>>();

        /// <summary>
        /// Makes ElementControl query the activity control only on its first read. After that the
        /// stored value is returned as is, even when the first query gave null.
        /// </summary>
        private bool isFirstRead = true;
        /// <summary>
        /// 下一步处理人的资料标识
        /// </summary>
        private const string NEXTACTHANDLER_KEY = "FNextActHandler";
        /// <summary>
        /// Form ids of the dialogs opened by ShowNextHandlerForm: the first for an approving
        /// result, the second for a reject.
        /// </summary>
        private const string NEXTHANDLER_AGREE_FORM_KEY = "WF_SpecifyNextHandler";
        private const string NEXTHANDLER_REGECT_FORM_KEY = "WF_SpecifyNextHandler_Reject";
        /// <summary>
        /// Toolbar item keys for the workflow chart and the flow-way chart. They are matched in
        /// BarItemClick and hidden when the page sits inside a case page.
        /// </summary>
        private const string Const_tbWFViewProcess = "tbWFViewProcess";
        private const string Const_tbWFChartFlowWay = "tbWFChartFlowWay";

        /// <summary>
        /// Task item status read from the open parameters in OnInitialize. It is passed with
        /// _currentAssignId whenever the process instance id is looked up.
        /// </summary>
        private ApprovalItemStatus _assignStatus;
        /// <summary>
        /// Page id of the flow-way chart form opened last by ShowChartFlowWay.
        /// </summary>
        private string _dealHisPageId;
        /// <summary>
        /// Backing field of ElementControl. IsCloseTab reads this field directly, so it holds data
        /// only if ElementControl was read earlier, for example by SetMainBarMenu or
        /// GetBillShowParameter. When it is still empty, IsCloseTab takes the branch that closes
        /// the page.
        /// </summary>
        private ElementControlCollection m_elementControl;
        /// <summary>
        /// Holds the next-handler candidates, the reject and jump models and the activity and
        /// process definitions for the current task. It is created only in OnInitialize when the
        /// page is not view-only, so in view mode it stays null.
        /// </summary>
        internal NextHandleWrapper m_nextHandlerWapper;
        /// <summary>
        /// Valid posts for the assignment. It is null until InitPostId loads it, and afterwards it
        /// is reordered so the user's first posts come first.
        /// </summary>
        private List<KeyValuePair<int, string>> _posts;

        /// <summary>
        /// Keyed by the approval result name. SetNextActHandler stores true here after the user
        /// picks handlers in a dialog. DoSubmitAssignment treats a missing key as "no manual pick"
        /// and may then drop the computed handlers from the submit context.
        /// </summary>
        private Dictionary<string, bool> _dicSetNextActHandler = new Dictionary<string, bool>();

        /// <summary>
        /// 待办策略里的获取ElementControl，（页面缓存优先，其次去活动配置表的数据）
        /// </summary>
        private ElementControlCollection ElementControl
        {
            // Lazy load keyed by _currentAssignId. Because the cache has no invalidation, changing
            // _currentAssignId afterwards would not reload it.
            get
            {
                if (isFirstRead)
                {
                    m_elementControl = WorkflowTemplateServiceHelper.GetActivityControlByAssignId(this.View.Context, _currentAssignId);
                    isFirstRead = false;
                }
                return m_elementControl;
            }
        }
        #region 属性
        /// <summary>
        /// Field key of the approval-result group. Its value is turned into ApprovalAssignResult
        /// with Enum.Parse in several places, so it must hold a member name or number of that enum.
        /// </summary>
        protected override string KEY_AssignResultGroup { get { return "FRApprovalGroup"; } }
        #endregion
        #region 方法

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);

            //初始化是否显示下一步处理人控件
            if (GetParameterOperationStatus(this.View) != OperationStatus.VIEW)//只看不处理时，一律不显示下一步处理人控件
            {
                // A start activity has no ActivityCanSpecifyNext of its own meaning here. For it,
                // the base GetCanSpecifyNext decides from the node's next-handler or reject
                // settings.
                bool startActivityCanSpecifyNext = false;
                m_nextHandlerWapper = new NextHandleWrapper(_currentAssignId, base.Context, _policy);
                //审批流提交节点，只要节点上设置了下一步处理人或者驳回策略，也需要显示下一步处理人选择控件
                if (m_nextHandlerWapper.ActivityDefine is ApprovalStartActivity)
                    startActivityCanSpecifyNext = GetCanSpecifyNext(m_nextHandlerWapper.ActivityDefine);
                if (m_nextHandlerWapper.ActivityCanSpecifyNext || startActivityCanSpecifyNext)
                {
                    // The system parameter is read only when the node allows choosing the next
                    // handler. When it is true, DisplayNextActHandler blanks the field instead of
                    // filling defaults, and SubmitValidate refuses submission until the user picks
                    // handlers.
                    object nextHandlerControl = SystemParameterServiceHelper.GetParamter(base.Context, 0, 0, "WF_SystemParameter", "NextHandlerControl", 0);
                    _nextHandlerControl = Convert.ToBoolean(nextHandlerControl);
                }
            }

            //表单标题  “处理”
            string dealStr = ResManager.LoadKDString("处理", "002406030027478", SubSystemType.SYS);

            // The title is the form metadata name followed by the localized word for handle. It is
            // stored under the user's LCID only and applied to both the inner and the form title.
            LocaleValue localeValue = new LocaleValue();
            localeValue.Add(new KeyValuePair<int, string>(base.Context.UserLocale.LCID, _formMetaData.Name + dealStr));
            this.View.SetInnerTitle(localeValue);
            this.View.SetFormTitle(localeValue);

            // AfterBindData and the chart and discussion buttons use this status with
            // _currentAssignId to resolve the process instance.
            _assignStatus = GetParameterItemStatus(this.View);
        }


        public override void AfterBindData(EventArgs e)
        {
            #region 菜单与控件设置
            // 讨论按钮
            WorkflowPlugInHelper.SetMenuDockRight(this.View, "tbWFShowDiscuss");
            // When unread discussion messages exist, the discussion button caption becomes the
            // localized feedback text plus the count, for example "(3)" for three unread. The
            // button is looked up on the parent case page when GetCasePageView finds one,
            // otherwise on this page.
            string processInstId = AssignmentServiceHelper.GetPrcInstByAssignId(base.Context, _currentAssignId, _assignStatus);
            long unReadCount = ProcManageServiceHelper.GetDiscussUnReadCount(base.Context, processInstId);
            if (unReadCount > 0)
            {
                IDynamicFormView parentView = GetCasePageView();
                BarItemControl barItem = null;
                if (parentView != null)
                {
                    barItem = parentView.GetBarItem("", "tbWFShowDiscuss");
                }
                else
                {
                    barItem = this.View.GetBarItem("", "tbWFShowDiscuss");
                }

                if (barItem != null)
                {
                    barItem.Text = ResManager.LoadKDString("反馈", "002406030033704", SubSystemType.SYS) + string.Format("({0})", unReadCount.ToString());
                }
            }

            // A CasePageId parameter means the page is embedded in a case page. Here all handling
            // buttons, the toolbar and both chart buttons are hidden, which leaves the page
            // view-only.
            object customParameter = this.View.OpenParameter.GetCustomParameter("CasePageId");
            if (customParameter != null)//相当于任务交办(只查看)的界面
            {
                //按钮可见性
                this.View.GetMainBarItem("tbWFSubmit").Visible = false;
                this.View.GetMainBarItem("tbWFForward").Visible = false;
                this.View.GetMainBarItem("tbWFAddsign").Visible = false;
                this.View.GetMainBarItem("tbWFPassRound").Visible = false;
                this.View.GetMainBarItem("tbWFShowDiscuss").Visible = false;
                this.View.GetMainBarItem("tbWFClose").Visible = false;
                this.View.GetMainBarItem("ToolBar").Visible = false;
                this.View.GetMainBarItem(Const_tbWFViewProcess).Visible = false;
                this.View.GetMainBarItem(Const_tbWFChartFlowWay).Visible = false;

                // The unlock action is queued on the parent view and only reaches it through
                // SendDynamicFormAction. Without the send, the parent toolbar would stay locked.
                IDynamicFormView parentView = this.View.GetView(customParameter.ToString());
                if (parentView != null)
                {
                    //因为ChartFlowWay上设置了showlocked属性,跳转后祖宗页面锁定，这里需要给设置的工具栏设置解锁
                    JSONArray actionData = new JSONArray();
                    actionData.Add("ToolBar");
                    parentView.AddAction("UnlockControlView", actionData);
                    this.View.SendDynamicFormAction(parentView);
                }
            }

            // Only a handling page gets activity control and post setup. InitPostId can already
            // compute and show default next handlers. A view-only page disables the next-handler
            // and disposition controls, and m_nextHandlerWapper is null there.
            if (GetParameterOperationStatus(this.View) != OperationStatus.VIEW)
            {
                SetActivityControl();
                InitPostId();
            }
            else
            {
                //Webapi只看不处理时，按钮显示是动态加的
                EnableNextActHandler(false);
                this.View.GetControl("FDisposition").Enabled = false;
            }

            // A missing FFlowLayout control is skipped, so layouts without it still bind.
            Control flowLayout = this.View.GetControl("FFlowLayout");
            if (flowLayout != null)
            {
                flowLayout.InvokeControlMethod("setInlineStyleValue", new object[] { "background:#FFF;" });
            }

            #endregion

            // The base binding runs after the controls are set up. DisplayNextActHandler then
            // refreshes the handler field for the bound result. Menu visibility and item enabling
            // follow _formStatus, which is a separate value from the open-parameter status checked
            // above.
            base.AfterBindData(e);
            DisplayNextActHandler();

            SetMainBarMenu(_formStatus != OperationStatus.VIEW);
            SetItemEnable(_formStatus != OperationStatus.VIEW);
        }

        /// <summary>
        /// 这个方法用来初始化控制下一步处理人选人控件显隐性
        /// 审批结果值发生改变时，显示/隐藏 下一步处理人选人控件和按钮操作
        /// </summary>
        public override void DataChanged(DataChangedEventArgs e)
        {
            // Only a change of the approval-result field triggers a refresh. The base handler runs
            // first for every field.
            base.DataChanged(e);
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, KEY_AssignResultGroup))
            {
                DisplayNextActHandler();
            }
        }
        #endregion

        #region 自定义方法
        /// <summary>
        ///  当审批结果发生变化时，展示相应结果的下一步处理人，拥有设置个人意见功能的审批结果下一步处理人可以设置，反之展示原始数据
        /// </summary>
        protected void DisplayNextActHandler()
        {
            // Any result change discards a manual handler pick. With the system control off,
            // defaults for the new result are computed and shown. With it on, the field is cleared
            // so the user must choose, except that ManualOperation counts as already chosen and so
            // passes SubmitValidate.
            _isSetNextHandler = false; // 结果值发生改变时，手动设置的下一步处理人变为false
            if (!_nextHandlerControl)
            {
                string text = InitNextHandler();
                this.RefreshNextActHandler(text);
            }
            else
            {
                ApprovalAssignResult approvalAssignResult = GetApprovalAssignResult();
                if (approvalAssignResult == ApprovalAssignResult.ManualOperation)
                    _isSetNextHandler = true;
                this.View.Model.SetValue("FNextActHandler", "");
            }
            // Re-evaluated on every result change, because whether the handler field is editable
            // depends on the result.
            SetActivityControl();
        }
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            #region 处理按钮
            // Workflow items are handled first. BillProcess then forwards any key not starting
            // with tbWF to the bill view. Last, the parent toolbar is unlocked again after every
            // click, because opening the flow-way chart locks the ancestor page.
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, Const_tbWFViewProcess))
            {
                this.ShowWorkflowChartForm();
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, Const_tbWFChartFlowWay))
            {
                this.ShowChartFlowWay();
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbWFShowDiscuss"))
            {
                // With no WF_ApprovalProcessH5 parent, the discussion list opens from this page.
                // Otherwise it opens on the parent, and the parent must be sent its actions for
                // the form to appear.
                IDynamicFormView parentView = GetCasePageView();
                if (parentView == null)
                {
                    DynamicFormShowParameter param = WorkflowPlugInHelper.GetShowParameterDiscussList(this.View, AssignmentServiceHelper.GetPrcInstByAssignId(base.Context, _currentAssignId, _assignStatus));
                    this.View.ShowForm(param);
                }
                else
                {
                    DynamicFormShowParameter param = WorkflowPlugInHelper.GetShowParameterDiscussList(parentView, AssignmentServiceHelper.GetPrcInstByAssignId(base.Context, _currentAssignId, _assignStatus));
                    parentView.ShowForm(param);
                    this.View.SendDynamicFormAction(parentView);
                }
            }
            #endregion
            #region 单据按钮
            //根据菜单内容是否需要重绘（增审，多人投票等）
            BillProcess(e.BarItemKey);
            #endregion
            #region 当前页面锁定,CasePageId为空的时候说明不是从任务交办进入，不需要锁定

            object customParameter = this.View.OpenParameter.GetCustomParameter("CasePageId");
            if (customParameter != null)
            {
                IDynamicFormView parentView = this.View.GetView(customParameter.ToString());
                if (parentView != null)
                {
                    // 因为ChartFlowWay上设置了showlocked属性,跳转后祖宗页面锁定，这里需要给设置的工具栏设置解锁
                    JSONArray actionData = new JSONArray();
                    actionData.Add("ToolBar");
                    parentView.AddAction("UnlockControlView", actionData);
                    this.View.SendDynamicFormAction(parentView);
                }
            }
            #endregion
        }

        /// <summary>
        /// 处理按钮点击：提交、转发、增加参与人、传阅
        /// </summary>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            // Each key runs one handling action and returns, so only one action runs per click.
            if (StringUtils.EqualsIgnoreCase(e.Key, "FBtnWFSubmit")) //提交
            {
                this.Submit();
                return;
            }
            if (StringUtils.EqualsIgnoreCase(e.Key, "FBtnWFForward")) //转发
            {
                this.Forward();
                return;
            };
            if (StringUtils.EqualsIgnoreCase(e.Key, "FBtnWFAddSign")) //增加参与人
            {
                this.Addsign();
                return;
            }
            if (StringUtils.EqualsIgnoreCase(e.Key, "FBtnWFPassRound")) //传阅
            {
                this.PassRound();
            }
        }

        /// <summary>
        /// 驳回和指定下一处理人的选后逻辑
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // For the next-handler field, the lookup opens the custom selection dialog for the
            // current result. For the opinion field, any approval type other than Agree restricts
            // the list to opinions of that type; a type whose integer value is 2, for example,
            // gives the filter " FApprovalType = '2' ".
            if (StringUtils.EqualsIgnoreCase(e.FieldKey, NEXTACTHANDLER_KEY))
            {
                ApprovalAssignResult assignResult = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), this.View.Model.GetValue(KEY_AssignResultGroup).ToString());
                ShowNextHandlerForm(assignResult);
            }
            else if ((StringUtils.EqualsIgnoreCase(e.FieldKey, "FOpinionId")))
            {
                AssignResultApprovalType approvalType = GetAssignResultType(null);
                if (approvalType != AssignResultApprovalType.Agree)
                {
                    var param = (ListRegularFilterParameter)e.ListFilterParameter;
                    param.Filter = string.Format(" FApprovalType = '{0}' ", (int)approvalType);
                }
            }
        }
        #endregion

        #region 从任务交办与来的和跳向这几种form，供其他地方调用
        /// <summary>
        /// GetBillShowParameter creates a new bill page id on each call, so _billPageId always
        /// names the bill view opened most recently.
        /// </summary>
        protected override void ShowApprovalBill()
        {
            BillShowParameter param = this.GetBillShowParameter();
            this.View.ShowForm(param);
        }

        private void ShowWorkflowChartForm()
        {
            // Resolves the process instance from the assignment and opens its workflow chart.
            string processInstId = AssignmentServiceHelper.GetPrcInstByAssignId(this.View.Context, _currentAssignId, _assignStatus);
            WorkflowPlugInHelper.ShowWorkflowChartFormByProcInstId(this.View, processInstId);
        }

        private void ShowChartFlowWay()
        {
            // The page id of the shown form is remembered before opening.
            string processInstId = AssignmentServiceHelper.GetPrcInstByAssignId(this.View.Context, _currentAssignId, _assignStatus);
            var param = WorkflowPlugInHelper.GetShowParameterChartFlowWay(processInstId);
            _dealHisPageId = param.PageId;
            this.View.ShowForm(param);
        }
        #endregion
        #region 从单据那边搬过来，需要根据H5的编辑过来重写此方法

        /// <summary>
        /// 提交时校验是：这里包含审批表单，审批意见及单据体，单据体行的校验。
        /// </summary>
        /// <param name="option">审批操作选项</param>
        /// <returns>合法返回true,非法返回false；</returns>
        protected override bool SubmitValidate(OperateOption option = null)
        {
            // With the system control on, the user has not picked handlers, candidates exist, the
            // node is not a start activity and the receiver is not an addsign receiver, submission
            // stops with a prompt to choose the next handler manually.
            if (_nextHandlerControl && !_isSetNextHandler && m_nextHandlerWapper.SpecifyNextList.ModelList.Count > 0
                && !(m_nextHandlerWapper.ActivityDefine is StartActivity) && !_receiverIsAddsign)
            {
                string assignFailTip = ResManager.LoadKDString("待办任务提交失败", "002406030017293", SubSystemType.SYS);
                string noNextHandlTip = ResManager.LoadKDString("下一步处理人为空，请手工指定！", "002406030026590", SubSystemType.SYS);
                assignFailTip = assignFailTip + " : " + noNextHandlTip;
                this.View.ShowErrMessage(noNextHandlTip, assignFailTip);
                return false;
            }
            // IsAllowProecss returns a result only when processing is not allowed. Its message is
            // then shown with the shared failure prefix.
            AssignResultApprovalType approvalType = GetAssignResultType(m_nextHandlerWapper.ActivityDefine);
            OperateResult result = AssignmentServiceHelper.IsAllowProecss(base.Context, base.Context.UserId, this._currentAssignId, false, approvalType);
            if (result != null)
            {
                string assignFailTip = ResManager.LoadKDString("待办任务提交失败", "002406030017293", SubSystemType.SYS);
                assignFailTip = assignFailTip + " : " + result.Message;
                this.View.ShowErrMessage(result.Message, assignFailTip);
                return false;
            }

            // The bill view must be loaded with data, because it may be saved here and its data
            // object is submitted later.
            IDynamicFormView billView = this.GetBillView();
            if (billView == null || billView.Model == null || billView.Model.DataObject == null || billView.Model == null)
            {
                string assignFailTip = ResManager.LoadKDString("待办任务提交失败", "002406030017293", SubSystemType.SYS);
                string dataChangeFail = ResManager.LoadKDString("单据加载失败。", "002406030023019", SubSystemType.SYS);
                assignFailTip = assignFailTip + " : " + dataChangeFail;
                this.View.ShowErrMessage(dataChangeFail, assignFailTip);
                return false;
            }
            // The base check gets its arguments from BuildCheckNextHandlerArgs below and is
            // skipped for non-consent results.
            if (!this.CheckNextHandler())
                return false;

            #region 单据中需要锁控制的问题
            // Starts as a success, so when no save is needed CheckOperationResult lets the submit
            // continue unchanged.
            IOperationResult saveResult = new OperationResult();
            saveResult.IsSuccess = true;
            ActionEventCollection actionEvents = m_nextHandlerWapper.ActivityDefine.ActionEvents;
            Activity activityDefine = m_nextHandlerWapper.ActivityDefine;
            if (option == null)
            {
                option = OperateOption.Create();
            }
            OperateOption newOption = option;
            // On re-entry after the user confirmed save warnings, the save uses option.Copy() with
            // warnings ignored. The later callback still receives option itself.
            if (newOption.ContainsVariable("IgnoreSaveWarning") && newOption.GetVariableValue<bool>("IgnoreSaveWarning"))
            {
                newOption = option.Copy();
                newOption.SetIgnoreWarning(true);
            }
            // Manual operation nodes save whenever the wrapper says the activity can save. Other
            // nodes save only when the route matching the chosen result allows it.
            if (activityDefine is ManualOperationActivity)
            {
                if (m_nextHandlerWapper.ActivityCanSave)
                {
                    if (billView.Model is IBillModel)
                    {
                        // This flag is placed on the option before the bill model saves.
                        newOption.SetVariableValue("_IsWFInvokeFlag_", true);
                        saveResult = ((IBillModel)billView.Model).Save(newOption);
                    }
                }
            }
            else
            {
                if (actionEvents != null && actionEvents.Count > 0)
                {
                    // Only the first ApprovalAction among the node's action events supplies the
                    // result routes.
                    List<ActionEvent> approvalActions = actionEvents.Where(p => p is ApprovalAction).ToList();
                    if (approvalActions != null && approvalActions.Count > 0)
                    {
                        ApprovalAction approvalAction = approvalActions[0] as ApprovalAction;
                        IEnumerable<AssignResult> routes = WorkflowElementExtend.GetConstValue<IEnumerable<AssignResult>>(approvalAction.Actions);
                        if (routes != null)
                        {
                            var assignResultValue = this.View.Model.GetValue(KEY_AssignResultGroup);
                            if (assignResultValue != null)
                            {
                                string strValue = assignResultValue.ToString();
                                // The route is matched by comparing its Id with the text of the
                                // approval-result field. No match means no save.
                                AssignResult ar = routes.Where<AssignResult>((AssignResult p) => p.Id == strValue).FirstOrDefault();
                                if (ar != null)
                                {
                                    // A bSave value of 0 on the matching result route means the
                                    // bill is saved before the task is submitted. Any other value
                                    // skips the save, and saveResult stays a plain success.
                                    if (ar.bSave == (int)AssignResultSave.Allow)//等于0时进行保存
                                    {
                                        if (billView.Model is IBillModel)
                                        {
                                            newOption.SetVariableValue("_IsWFInvokeFlag_", true);
                                            saveResult = ((IBillModel)billView.Model).Save(newOption);
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
            // When the save result needs user interaction, the callback reruns Submit. On the
            // first rerun it marks IgnoreSaveWarning, so the next validation pass takes the
            // copied, warning-ignoring option. The method returns whatever CheckOperationResult
            // decides.
            return WorkflowPlugInHelper.CheckOperationResult(this.View, saveResult, option, delegate (FormResult formresult, IInteractionResult opResult, OperateOption opOption)
            {
                if (opOption != null && !opOption.ContainsVariable("IgnoreSaveWarning"))
                {
                    opOption.SetVariableValue("IgnoreSaveWarning", true);
                    opOption.SetIgnoreWarning(false);
                }
                Submit(opOption);
            });
            #endregion
        }

        /// <summary>
        /// 提交待办任务
        /// </summary>
        /// <param name="postId">处理岗位</param>
        /// <param name="option">审批操作选项</param>
        protected override void SubmitAssignment(int? postId, OperateOption option = null)
        {
            // The item is reloaded rather than reused, so a task already finished by someone else
            // is detected here.
            this._approvalItem = AssignmentServiceHelper.GetApprovalItemById(this.View.Context, this._approvalItemId);
            // 如果流程实例已经处理了，但是俩人同时进来处理， this._approvalItem is null
            if (_approvalItem == null)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("待办任务所在的流程实例不在运行中，不能进行处理！", "002523030015859", SubSystemType.SYS));
                return;
            }

            // An empty result ends the submit without a message from this method.
            string approvalResult = GetAssignResult();
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(approvalResult))
            {
                return;
            }

            #region //记录审批中的附件
            // Collects the attachments and other approval input into _approvalItem before it is
            // submitted.
            FillApprovalItem();
            #endregion

            ApprovalAssignResult result = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), approvalResult);
            if (option == null)
            {
                option = OperateOption.Create();
            }
            // A null result means DoSubmitAssignment stopped early, because the bill view was
            // missing or the reject was refused, so nothing further happens.
            IOperationResult opResult = this.DoSubmitAssignment(_approvalItem, result, option);
            if (opResult != null)
            {
                if (opResult.IsSuccess)
                {
                    // The success flag is set in this page's session. It is also set in the
                    // parent's session, but only when the parent is the WF_ApprovalProcessH5 form.
                    this.View.Session["SubmitSuccess"] = true;
                    object customParameter = this.View.OpenParameter.GetCustomParameter("CasePageId");
                    if (customParameter != null)
                    {
                        IDynamicFormView parentView = this.View.GetView(customParameter.ToString());
                        if (parentView != null && parentView.BillBusinessInfo.GetForm().Id.Equals("WF_ApprovalProcessH5", StringComparison.OrdinalIgnoreCase))
                        {
                            parentView.Session["SubmitSuccess"] = true;
                        }
                    }
                    // A custom message form takes precedence over the normal close handling.
                    // ShowCustomerMessage decides how the page ends.
                    if (!string.IsNullOrWhiteSpace(opResult.CustomMessageFormId))
                    {
                        ShowCustomerMessage(opResult);
                        return;
                    }
                    // When several operate results come back and the FShowApprovalResult system
                    // parameter is true, they are listed in the BOS_BatchTips form. Close handling
                    // waits until that form is closed.
                    if (opResult.OperateResult.Count > 1)
                    {
                        object showApprovalResult = SystemParameterServiceHelper.GetParamter(base.Context, 0, 0, "WF_SystemParameter", "FShowApprovalResult", 0);
                        if (ObjectUtils.Object2Bool(showApprovalResult ?? false, false))
                        {
                            this.View.ShowOperateResult(opResult.OperateResult, delegate (FormResult formResult)
                            {
                                IsCloseTab();
                            }, "BOS_BatchTips");
                            return;
                        }
                    }
                    IsCloseTab();
                }
                else
                {
                    // A failed submit goes through CheckOperationResult. Its callback retries the
                    // whole SubmitAssignment with the option returned from the interaction.
                    WorkflowPlugInHelper.CheckOperationResult(this.View, opResult, option, delegate (FormResult formresult, IInteractionResult interactionResult, OperateOption opOption)
                    {
                        SubmitAssignment(postId, opOption);
                    });
                }
            }
        }

        /// <summary>
        /// 提交成功后，根据待办策略关闭页面或刷新页面
        /// </summary>
        private void IsCloseTab()
        {
            // Three outcomes: close this page and any parent case page; show success and move on;
            // or keep the page open but locked. When m_elementControl holds no data, the first
            // branch is taken.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(m_elementControl) || m_elementControl.isClose)
            {
                this.View.Close();
                object customParameter = this.View.OpenParameter.GetCustomParameter("CasePageId");
                if (customParameter != null)
                {
                    IDynamicFormView parentView = this.View.GetView(customParameter.ToString());
                    if (parentView != null)
                    {
                        parentView.Close();
                        this.View.SendDynamicFormAction(parentView);
                    }
                }
            }
            else if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(m_elementControl) || m_elementControl.AssignDealRadioGroup == AfterAssignDealFormStatus.Close)
            {
                string success = ResManager.LoadKDString("待办任务处理成功！", "002406030017962", SubSystemType.SYS);
                this.View.ShowMessage(success);
                if (this.View.UserParameterKey == "AF_BillAssignment")
                {
                    this.View.Close();
                    return;
                }
                object customParameter = this.View.OpenParameter.GetCustomParameter("CasePageId");
                if (customParameter != null)
                {
                    IDynamicFormView parentView = this.View.GetView(customParameter.ToString());
                    if (parentView != null)
                    {
                        parentView.GetMainMenu().ItemClick("tbNextApproval");
                        this.View.SendDynamicFormAction(parentView);
                    }
                }
                else if (this.View.ParentFormView != null && StringUtils.EqualsIgnoreCase(ObjectUtils.GetString(this.View.ParentFormView.UserParameterKey), "BOS_Html5SmartAgencyTaskCard"))
                {
                    //后退到待办任务列表
                    this.View.ReturnToParentWindow(AfterAssignDealFormStatus.Close);
                    this.View.Close();
                }
            }
            else
            {
                // The page stays open in a read-only state. Handling buttons and inputs are
                // disabled, the bill view is closed, and ShowApprovalBill reopens the bill under a
                // new page id.
                this.View.GetMainBarItem("tbWFSubmit").Enabled = false;
                this.View.GetMainBarItem("tbWFForward").Enabled = false;
                this.View.GetMainBarItem("tbWFAddsign").Enabled = false;
                this.View.GetMainBarItem("tbWFPassRound").Enabled = false;
                this.View.GetMainBarItem("tbWFShowDiscuss").Enabled = false;
                this.View.GetControl("FDisposition").Enabled = false;
                this.EnableNextActHandler(false);     //不可编辑下一步处理人
                this.View.GetControl("FContainer").Enabled = false;
                string success = ResManager.LoadKDString("待办任务处理成功！", "002406030017962", SubSystemType.SYS);
                this.View.ShowMessage(success);
                if (this.View.UserParameterKey == "AF_BillAssignment")
                {
                    this.View.Close();
                    return;
                }
                IDynamicFormView billView = this.GetBillView();
                if (billView != null)
                {
                    billView.Close();
                    this.View.SendDynamicFormAction(billView);
                }
                ShowApprovalBill();
            }
        }

        /// <summary>
        /// 显示操作结果的自定义消息界面
        /// </summary>
        private void ShowCustomerMessage(IOperationResult result)
        {
            // The operation result is parked in the session for the message form. The K3 displayer
            // path continues with IsCloseTab. For any other form, this page clears the session
            // entry and closes itself when that form returns.
            this.View.Session["_OperationResultKey_"] = result;
            DynamicFormShowParameter param = result.CustomMessageFormParameter;
            if (param == null)
            {
                param = new DynamicFormShowParameter();
            }
            param.FormId = result.CustomMessageFormId;
            param.ParentPageId = this.View.PageId;
            if (StringUtils.EqualsIgnoreCase(result.CustomMessageFormId, "BOS_K3Displayer"))
            {
                this.View.ShowK3Displayer(result.CustomMessageModel, delegate (FormResult e)
                {
                    IsCloseTab();
                }, "BOS_K3Displayer");
                return;
            }
            this.View.ShowForm(param, delegate (FormResult formResult)
            {
                this.View.Session["_OperationResultKey_"] = null;
                this.View.Session.Remove("_OperationResultKey_");
                this.View.Close();
            });
        }

        /// <summary>
        /// 提交待办任务
        /// </summary>
        /// <returns></returns>
        private IOperationResult DoSubmitAssignment(ApprovalItem approvalItem, ApprovalAssignResult approvalResult, OperateOption option = null)
        {
            // Returns null when there is no bill data or the reject is refused. Otherwise it
            // returns the addsign failure or the submit result.
            IOperationResult opResult = null;
            IDynamicFormView billView = this.GetBillView();
            if (billView == null || billView.Model == null || billView.Model.DataObject == null)
            {
                return opResult;
            }

            // Empty rows are cleared before the bill's data object is attached, so the submitted
            // data has no blank entry rows.
            billView.Model.ClearNoDataRow();
            approvalItem.ObjData = billView.Model.DataObject;

            // Computed for the chosen result. The option variable WF_NextActHandler always
            // receives this computed value, even if the local variable is set to null below.
            Dictionary<int, IList<UserMember>> nextHandler = GetNextActHandler(approvalResult);

            if (option == null)
            {
                option = OperateOption.Create();
            }

            option.SetVariableValue("WF_NextActHandler", nextHandler);
            bool setNextActHandler;
            if (!_dicSetNextActHandler.TryGetValue(approvalResult.ToString(), out setNextActHandler))
            {
                // When the user never picked handlers by hand for this result, the computed
                // handlers are kept only if all of these hold: the item's result type is Reject, at
                // least one activity has a user, and the policy has no rules. Otherwise
                // nextHandler becomes null. The option variable was already set above, so that
                // value is not affected.
                if (!(_approvalItem != null && _approvalItem.ActionResultType == AssignResultApprovalType.Reject && !ListUtils.IsEmpty(nextHandler) && nextHandler.Any(r => r.Value.Any()) && ListUtils.IsEmpty(_policy.Rule)))
                {
                    nextHandler = null;
                }
            }

            // One approval item is submitted per call, with the bill's business info and the
            // option.
            ApprovalAssignmentContext context = new ApprovalAssignmentContext
            {
                ApprovalItems = new List<ApprovalItem> { approvalItem },
                Info = billView.BusinessInfo,
                Option = option,
            };
            // The reject-return flag is read from FRejectReturn only when returning after a reject
            // is allowed.
            if (this.GetAllowRejectReturn())
            {
                context.RejectReturn = Convert.ToBoolean(this.View.Model.GetValue("FRejectReturn"));
            }
            context.ActivityInstance = _activityInstance;

            // 审批通过时，传入下一步处理人；如果包含【下一审批人返回发送阅知】传入任意目标。
            if (approvalResult == ApprovalAssignResult.Consent)
            {
                context.NextActHandler = nextHandler;
                if (_policy != null && _policy.Rule != null && _policy.Rule.Any())
                {
                    if (m_nextHandlerWapper != null && m_nextHandlerWapper.RejectActivityModel != null)
                    {
                        context.Target = m_nextHandlerWapper.RejectActivityModel.ActivityId;
                    }
                }

                //当审批加签一般式中增加了自选跳转策略
                if (m_nextHandlerWapper != null && m_nextHandlerWapper.JumpActivityModel != null)
                {
                    context.Target = m_nextHandlerWapper.JumpActivityModel.ActivityId;
                }
            }
            else if (approvalResult == ApprovalAssignResult.Reject)
            {
                // For Reject, CanReject must succeed first. The target is the reject activity
                // model's id, so that model must be set by now.
                string alertInfo;
                if (!m_nextHandlerWapper.CanReject(out alertInfo))
                {
                    this.View.ShowErrMessage(alertInfo);
                    return opResult;
                }
                context.Target = m_nextHandlerWapper.RejectActivityModel.ActivityId;
                context.NextActHandler = nextHandler;
            }

            #region 加签
            // Pending addsign contexts run before the item is submitted. The first context that
            // yields no results or any failed result stops the loop, and its results form a failed
            // opResult. The item is then not submitted, and SubmitAssignment handles the failure.
            Dictionary<string, AddsignContext> contextDict = this._addsignContextDict;
            if (contextDict != null)
            {
                foreach (KeyValuePair<string, AddsignContext> kvp in contextDict)
                {
                    AddsignContext addsignCtx = kvp.Value;
                    if (addsignCtx == null)
                        continue;
                    var addsignResults = AssignmentServiceHelper.AddsignAssignment(base.Context, addsignCtx.AssignId, addsignCtx.AddReceiverList, addsignCtx.AddsignType, addsignCtx.Disposition);
                    if (addsignResults.Count == 0 || addsignResults.Any(i => !i.SuccessStatus))
                    {
                        opResult = new OperationResult { IsSuccess = false };
                        foreach (OperateResult operateResult in addsignResults)
                        {
                            opResult.OperateResult.Add(operateResult);
                        }
                        break;
                    }
                }
            }

            if (opResult == null || opResult.IsSuccess)
            {
                opResult = ApprovalAssignmentServiceHelper.SubmitApprovalItem(base.Context, context);
            }
            #endregion

            return opResult;
        }

        /// <summary>
        /// Returns null when no bill page id has been assigned yet or the page no longer exists.
        /// </summary>
        protected virtual IDynamicFormView GetBillView()
        {
            IDynamicFormView billView = null;
            if (!string.IsNullOrWhiteSpace(_billPageId))
            {
                billView = this.View.GetView(_billPageId);
            }
            return billView;
        }

        /// <summary>
        /// 非工作流按钮转给单据界面处理
        /// </summary>
        private void BillProcess(string barItemKey)
        {
            // Only keys outside the tbWF prefix belong to the bill. They are clicked on the bill
            // view, and its actions are sent so the client updates.
            if (!barItemKey.StartsWith("tbWF", StringComparison.OrdinalIgnoreCase))
            {
                IDynamicFormView billView = this.View.GetView(_billPageId);
                if (billView != null)
                {
                    (billView as IDynamicFormViewService).MainBarItemClick(barItemKey);
                    this.View.SendDynamicFormAction(billView);
                }
            }
        }

        /// <summary>
        /// 设置动态菜单是否可见
        /// </summary>
        /// <param name="isProcess">true 为当前活动节点；false 为流程已经处理过，用于查看的</param>
        private void SetMainBarMenu(bool isProcess)
        {
            // Applies only when the page was opened directly from the task list. Reading
            // ElementControl here also triggers its lazy load, which IsCloseTab later relies on
            // through m_elementControl.
            object customParameter = this.View.OpenParameter.GetCustomParameter("CasePageId");
            if (customParameter == null)//此页面是从任务列表直接跳过来的，customParameter为空
            {
                this.View.GetMainBarItem("tbWFSubmit").Visible = isProcess;
                this.View.GetMainBarItem("tbWFForward").Visible = isProcess;
                this.View.GetMainBarItem("tbWFAddsign").Visible = isProcess;
                this.View.GetMainBarItem("tbWFPassRound").Visible = isProcess;

                MenuControl mainMenu = this.View.GetMainMenu();

                // The bill form's own menu and the policy's activity control are combined into
                // dynamic toolbar items placed relative to tbWFSubmit.
                FormMetadata metaData = MetaDataServiceHelper.GetFormMetaData(this.View.Context, _policy.ObjectTypeId);
                BarDataManager barDataManager = metaData.GetLayoutInfo().GetFormAppearance().Menu;

                // 根据待办策略扩展工具的bar菜单
                WorkflowPlugInHelper.SetDynamicBarItem(metaData, mainMenu, ElementControl, barDataManager, "tbWFSubmit");//动态菜单
            }
        }
        /// <summary>
        /// Throws WorkflowException when the policy has no object type id. Each call assigns a
        /// fresh _billPageId, so callers must use the returned parameter to open the view.
        /// </summary>
        private BillShowParameter GetBillShowParameter()
        {
            if (string.IsNullOrWhiteSpace(_policy.ObjectTypeId))
            {
                string alertInfo = ResManager.LoadKDString("单据变量取值为空，请检查流程对应审批节点的设计。", "002523030026571", SubSystemType.SYS);
                throw new WorkflowException(alertInfo);
            }

            BillShowParameter param = new BillShowParameter();
            _billPageId = Guid.NewGuid().ToString();
            param.PageId = this._billPageId;
            param.FormId = _policy.ObjectTypeId;
            param.PKey = _policy.KeyValue;
            param.Status = this._formStatus;
            // 从待办策略中获取单据显示的布局
            if (ElementControl != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(ElementControl.LayoutId))
            {
                List<EnumItem> billViewLayout = BusinessDataServiceHelper.GetFormAllLayoutView(base.Context, new FluidFormArgs(_policy.ObjectTypeId));
                if (!ListUtils.IsEmpty(billViewLayout))
                {
                    if (billViewLayout.Any(lv => lv.EnumId == ElementControl.LayoutId))
                    {
                        param.LayoutId = ElementControl.LayoutId;
                    }
                }
            }
            // 判断当前表单是否设置了不同单据类型的表单的布局信息(动态表单布局与单据类型绑定功能)
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(param.LayoutId) && _policy != null)
            {
                FormMetadata metaData = MetaDataServiceHelper.GetFormMetaData(this.View.Context, _policy.ObjectTypeId);
                param.LayoutId = WorkflowPlugInHelper.GetLayoutByBillType(this.View.Context, metaData, _policy.KeyValue);
            }
            // The bill opens inside this page's FFlowLayoutBill container and is marked as opened
            // by the workflow.
            param.OpenStyle.ShowType = ShowType.InContainer;
            param.OpenStyle.TagetKey = "FFlowLayoutBill";
            param.CustomParams.Add("workflowHandled", "1");
            // 记录展现表单需要的参数
            long templateDetailId;
            string verId;
            int activityId;
            // Template detail, version and activity ids of the assignment are passed on as text
            // parameters for the bill form.
            AssignmentServiceHelper.GetActCfgByAssignId(base.Context, _currentAssignId, out templateDetailId, out verId, out activityId);

            param.CustomParams.Add("TemplateDetailId", templateDetailId.ToString());
            param.CustomParams.Add("VerId", verId);
            param.CustomParams.Add("ActivityId", activityId.ToString());
            // 自然人多语言的的实现类 从节点上获取
            param.CustomComplexParams.Add("_WfActivityInstance_", _activityInstance);
            // 工作流处理单据界面，需要获取默认附件
            param.CustomParams.Add("WF_AssignmentOpenAttach", "true");
            return param;
        }
        #endregion

        /// <summary>
        /// 初始化处理情况
        /// </summary>
        protected override void InitApprovalInfo()
        {
            // For a finished item, the stored disposition is shown again after the base
            // initialisation.
            base.InitApprovalInfo();
            if (_approvalItem.Status == ApprovalItemStatus.Finished)
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_approvalItem.Disposition))
                    this.View.GetControl("FDisposition").SetValue(_approvalItem.Disposition);
        }

        #region 下一步处理人相关方法
        private void ShowNextHandlerForm(ApprovalAssignResult result)
        {
            // 下一步处理人控件未显示的情况下，若是要自动带下一步处理人，则要手动带上下一步处理人
            if (_posts == null)
            {
                this.InitPostId();
                if (PostId == 0 && _posts.Count > 0)
                {
                    return;
                }
            }
            // Defaults are recomputed unless the user already picked handlers for this result.
            if (!_isSetNextHandler)
            {
                this.InitNextHandler();
            }
            string formId = "";
            DynamicFormShowParameter parameter = new DynamicFormShowParameter();
            Action<FormResult> action = null;
            string serStr = null;//下一步处理人对象序列化
            string serIds = null;//下一步处理人ID序列化
            parameter.CustomParams.Add("NextHandlerControl", _nextHandlerControl.ToString());

            string warning;
            bool canJump;
            string json;
            string countersignActivityIds;

            // Only Consent and Reject set a form id. For other results formId stays empty and the
            // method returns below.
            switch (result)
            {
                case (ApprovalAssignResult.Consent):
                    if (!m_nextHandlerWapper.CanSpecifyNext(out warning))
                    {
                        this.View.ShowErrMessage(warning);
                        return;
                    }
                    formId = NEXTHANDLER_AGREE_FORM_KEY;
                    action = AfterOpenNextPersonForm;
                    // Jumping is offered only when the wrapper has jump candidates. In that case
                    // the jump list and any current jump choice are sent; otherwise the regular
                    // next list is sent.
                    canJump = true;
                    if (m_nextHandlerWapper.JumpActivityModelList.ModelList.Count == 0)
                    {
                        canJump = false;
                    }
                    parameter.CustomParams.Add("CanJump", canJump.ToString());
                    if (canJump)
                    {
                        serStr = WorkflowSerializer.Default.Serialize(m_nextHandlerWapper.JumpActivityModelList);//序列化下一步处理人多人单步跳转
                        if (m_nextHandlerWapper.JumpActivityModel != null)
                        {
                            json = WorkflowSerializer.Default.Serialize(m_nextHandlerWapper.JumpActivityModel);

                            parameter.CustomParams.Add("JumpAct", json);
                        }
                    }
                    else
                    {
                        serStr = WorkflowSerializer.Default.Serialize(m_nextHandlerWapper.SpecifyNextList);//序列化下一步处理人
                    }
                    // The original ids for Consent must already be recorded by
                    // InitOriginalUserIds, or this lookup throws.
                    serIds = SerializatonUtil.SerializeToBase64(dictOriginalUserIds[ApprovalAssignResult.Consent]);//需要序列化ID
                    countersignActivityIds = string.Join(",", m_nextHandlerWapper.NextCountersignActivityIds);
                    parameter.CustomParams.Add("CountersignActivityIds", countersignActivityIds);
                    break;
                case ApprovalAssignResult.Reject:
                    if (!m_nextHandlerWapper.CanReject(out warning))
                    {
                        this.View.ShowErrMessage(warning);
                        return;
                    }
                    // Fills the reject form id, callback and serialized reject candidates through
                    // the ref arguments.
                    InitRejectFormParameter(ref formId, parameter, ref action, ref serStr);//初始化驳回表单的参数
                    serIds = SerializatonUtil.SerializeToBase64(dictOriginalUserIds[ApprovalAssignResult.Reject]);//需要序列化ID
                    break;
            }
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(formId))
                return;
            parameter.CustomParams.Add("NextPersonModel", serStr);
            parameter.CustomParams.Add("OriginalUserIds", serIds);
            parameter.CustomParams.Add("CanAddParticipant", _policy.CanAddParticipant.ToString());
            parameter.FormId = formId;
            // The dialog opens undocked in a new tab. Its callback stores the choice in the
            // wrapper.
            parameter.OpenStyle.ShowType = ShowType.MainNewTabPageModelfUndocked;
            this.View.ShowForm(parameter, action);
        }

        /// <summary>
        /// The reject activity model is dereferenced here, so it must be set. The dialog gets the
        /// current activity, the reject permission, the policy as an integer and the serialized
        /// reject model.
        /// </summary>
        private void InitRejectFormParameter(ref string formId, DynamicFormShowParameter param, ref Action<FormResult> action, ref string serStr)
        {
            formId = NEXTHANDLER_REGECT_FORM_KEY;
            action = AfterOpenRejectForm;
            param.CustomParams.Add("currenctActId", m_nextHandlerWapper.ActivityID.ToString());
            string idValue = string.Join(",", m_nextHandlerWapper.RejectCountersignActivityIds);
            param.CustomParams.Add("canReject", m_nextHandlerWapper.ActivityCanReject.ToString());
            param.CustomParams.Add("RejectPolicy", ((int)m_nextHandlerWapper.RejectActivityModel.RejectPolicy).ToString());
            param.CustomParams.Add("CountersignActivityIds", idValue);
            serStr = WorkflowSerializer.Default.Serialize(m_nextHandlerWapper.RejectPersonModelList);//序列化下一步处理人
            string json = WorkflowSerializer.Default.Serialize(m_nextHandlerWapper.RejectActivityModel);
            param.CustomParams.Add("backAct", json);
        }


        /// <summary>
        /// A null return means the dialog was closed without a choice and nothing changes. The same
        /// non-empty-jump-list test used when opening decides whether the text becomes the jump
        /// model or the whole next list.
        /// </summary>
        private void AfterOpenNextPersonForm(FormResult e)
        {
            if (e.ReturnData != null)
            {
                string ret = e.ReturnData.ToString();
                bool canJump = true;
                if (m_nextHandlerWapper.JumpActivityModelList.ModelList.Count == 0)
                {
                    canJump = false;
                }
                if (canJump)
                {
                    m_nextHandlerWapper.JumpActivityModel = WorkflowSerializer.Default.Deserialize<NextPersonModel>(ret);
                }
                else
                {
                    m_nextHandlerWapper.SpecifyNextList = WorkflowSerializer.Default.Deserialize<NextPersonModelList>(ret);
                }
                this.SetNextActHandler();
                _isSetNextHandler = true;
            }
        }

        /// <summary>
        /// The returned text is a comma-separated list of hex byte values. Each value is parsed in
        /// base 16, so "0A,FF" gives the bytes 10 and 255. The bytes are deserialized into the
        /// reject model, which the display and submit then use.
        /// </summary>
        private void AfterOpenRejectForm(FormResult e)
        {
            if (e.ReturnData != null)
            {
                string ret = e.ReturnData.ToString();
                string[] hexParts = ret.Split(new Char[] { ',' });
                byte[] bytes = hexParts.Select(x => (byte)Convert.ToInt32(x, 16)).ToArray();
                m_nextHandlerWapper.RejectActivityModel = SerializationHelper.DeserializeObject<NextPersonModel>(bytes);

                this.SetNextActHandler();//界面显示选择的有名字的人
                _isSetNextHandler = true;//已手动选择
            }
        }
        #endregion

        #region 节点控制，可驳回，可指定下一步，提交后关闭
        /// <summary>
        /// Without a wrapper, for example in view mode, nothing changes. Only approval and
        /// approval-start activities are handled; a start activity can never reject here.
        /// </summary>
        private void SetActivityControl()
        {
            if (m_nextHandlerWapper == null)
            {
                return;
            }
            bool canReject = false;
            bool canSpecifyNext = false;

            ApprovalActivity activity = m_nextHandlerWapper.ActivityDefine as ApprovalActivity;
            if (activity != null)
            {
                canReject = activity.CanReject;
                canSpecifyNext = activity.CanSpecifyNext;
            }
            else if (m_nextHandlerWapper.ActivityDefine is ApprovalStartActivity)
            {
                canSpecifyNext = base.GetCanSpecifyNext(m_nextHandlerWapper.ActivityDefine);
            }
            else
            {
                return;
            }



            // For Consent the field is editable only when the node allows a next handler and the
            // wrapper also permits it. For any other result, either permission enables it.
            ApprovalAssignResult result = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), this.View.Model.GetValue(KEY_AssignResultGroup).ToString());

            if (result == ApprovalAssignResult.Consent)
            {
                this.EnableNextActHandler(canSpecifyNext);
                if (!m_nextHandlerWapper.CanSpecifyNextHandle)
                {
                    this.EnableNextActHandler(false);     //不可编辑下一步处理人
                }
            }
            else
            {
                this.EnableNextActHandler(canSpecifyNext || canReject);
            }
        }


        /// <summary>
        /// 根据审批结果，初始化申请的下一步处理人（包括审批和驳回的）
        /// </summary>
        private string InitNextHandler()
        {
            // Returns the display text for the field and, as a side effect, loads the wrapper's
            // default handlers and the original ids for the result. It returns an empty string
            // when the result is not among the item's actions or there is no wrapper.
            string dispValue = "";
            ApprovalAssignResult approvalResult = GetApprovalAssignResult();
            IDictionary<string, object> assignResultParam = new Dictionary<string, object>();

            // 根据审批结果值的id与审批结果集合的ids匹配
            AssignResult assignRes = _approvalItem.Actions.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.Id, approvalResult.ToString()));

            // 实际发生该情况时，保证操作结果的完整
            if (assignRes == null || m_nextHandlerWapper == null)
            {
                return dispValue;
            }

            // 根据审批流详细模型上设置的审批结果变量值与匹配到的审批结果赋值
            assignResultParam.Add(_policy.VariableName, assignRes.Id);

            // 正常情况下，给对应审批结果的NextActHandler赋下一步处理人的初始值
            m_nextHandlerWapper.SetNextHandler(approvalResult, assignResultParam, this.PostId);
            // 将节点上可设置的下一步的原始Id保存在字典中
            this.InitOriginalUserIds(approvalResult);

            ApprovalAssignResult result = GetApprovalAssignResult();

            // 驳回时，下一步处理人为节点上配置的驳回下一步处理人
            if (result == ApprovalAssignResult.Reject)
            {
                Dictionary<string, string> dictIds = new Dictionary<string, string>();
                ApprovalActivity approvalActivity = m_nextHandlerWapper.ActivityDefine as ApprovalActivity;

                // When the node is not an approval activity or rejects to the start node, the
                // reject model becomes the first candidate whose ActivityId is 1.
                if (approvalActivity == null || approvalActivity.IsRejectStartNode)
                {
                    foreach (NextPersonModel next in m_nextHandlerWapper.RejectPersonModelList.ModelList)
                    {
                        if (next.ActivityId == 1)
                        {
                            m_nextHandlerWapper.RejectActivityModel = next;
                            break;
                        }
                    }
                }

                // 驳回人集合初始值
                string disValue = string.Empty;

                // 根据驳回策略取值
                // 按当前节点指定的原始驳回人：取节点配置的驳回人，作为下一步处理人
                disValue = DistinctUserMember(dictIds, m_nextHandlerWapper.RejectActivityModel?.ActHandlerList);
                // 由历史活动实例的处理人自行选择：取指定的驳回人来显示
                if (m_nextHandlerWapper.RejectActivityModel != null && m_nextHandlerWapper.RejectActivityModel.RejectPolicy == RejectPolicy.BackTo)
                {
                    // With the BackTo policy, the users chosen from history are appended after the
                    // configured handlers. Both calls share dictIds, so a user listed twice
                    // appears only once.
                    disValue = (disValue + "," + DistinctUserMember(dictIds, m_nextHandlerWapper.RejectActivityModel.SelectUserList)).Trim(',');
                }

                // 驳回的下一步处理人的显示格式：【驳回节点名】处理人1, 处理人2
                if (!string.IsNullOrWhiteSpace(disValue))
                {
                    string nextActName = m_nextHandlerWapper.RejectActivityModel.ActivityName[base.Context.UserLocale.LCID];
                    dispValue = string.Format("[{0}]{1}", nextActName, disValue);
                }
            }
            else
            {
                dispValue = GetConsentNextActHandlerValue();
            }
            return dispValue;
        }

        /// <summary>
        /// If the field's result is not among the item's actions, the policy default is used when
        /// it is available, otherwise the first action. The fallback is written back to the field.
        /// For example, a field holding Reject with only a Consent action and a Consent default
        /// becomes Consent.
        /// </summary>
        private ApprovalAssignResult GetApprovalAssignResult()
        {
            string assignResult = Convert.ToString(this.View.Model.GetValue(KEY_AssignResultGroup));
            ApprovalAssignResult result = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), assignResult);

            if (_approvalItem != null && _approvalItem.Actions.Count > 0 && _policy != null)
            {
                AssignResult res = _approvalItem.Actions.FirstOrDefault((AssignResult i) => StringUtils.EqualsIgnoreCase(i.Id, result.ToString()));
                if (res == null)
                {
                    AssignResult defaultResult = _approvalItem.Actions.FirstOrDefault((AssignResult i) => StringUtils.EqualsIgnoreCase(i.Id, _policy.DefaultResult));

                    // 审批结果集不存在时，默认取待办策略设置的审批结果，次优先现存任务里第一个审批结果
                    if (defaultResult != null)
                    {
                        assignResult = _policy.DefaultResult;
                    }
                    else
                    {
                        assignResult = _approvalItem.Actions[0].Id;
                    }

                    result = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), assignResult);
                    this.Model.SetValue(KEY_AssignResultGroup, assignResult);
                }
            }

            return result;
        }

        /// <summary>
        /// 设置审批结果对应的下一步处理人信息
        /// </summary>
        private void SetNextActHandler()
        {
            // Called after a dialog returns. The display is rebuilt for the current result, and
            // the result is recorded as manually set so DoSubmitAssignment keeps the handlers.
            string dispValue = "";
            ApprovalAssignResult result = GetApprovalAssignResult();
            if (result == ApprovalAssignResult.Reject)
            {
                dispValue = GetRejectNextActHandler();
            }
            else
            {
                dispValue = GetConsentNextActHandlerValue();
            }
            this.RefreshNextActHandler(dispValue);
            _dicSetNextActHandler[result.ToString()] = true;
        }

        /// <summary>
        /// 根据审批结果值的变更（同意时、提交前进行最后的处理来改变下一步处理人的字符串值
        /// </summary>
        /// <returns>字符串值</returns>
        private string GetConsentNextActHandlerValue()
        {
            // Each candidate activity with selected users adds "[activity]names;". dictIds is
            // renewed for every activity, so duplicates are removed only within one activity.
            // Activities A and B with one user each give "[A]x;[B]y" once the trailing semicolon
            // is trimmed.
            string dispValue = "";
            List<NextPersonModel> consentNextPersonModelList = GetNextPersonModel();
            foreach (NextPersonModel next in consentNextPersonModelList)
            {
                // 界面显示数据根据参与人的显示名显示 上一环节名称 下一环节参与人名称1；下一环节参与人名称2<BR/>           
                Dictionary<string, string> dictIds = new Dictionary<string, string>();
                string userNames = DistinctUserMember(dictIds, next.SelectUserList);
                if (!string.IsNullOrWhiteSpace(userNames))
                {
                    dispValue = string.Format("{0}[{1}]{2};", dispValue, next.ActivityName, userNames);
                }
            }
            return dispValue.TrimEnd(new Char[] { ';' });
        }

        /// <summary>
        /// 根据驳回策略，驳回默认存在的下一步处理人信息
        /// </summary>
        private string GetRejectNextActHandler()
        {
            // Unlike InitNextHandler, only one list is shown: the configured handlers for
            // RejectTo, the selected users for any other policy. The reject model must be set.
            string dispValue = "";
            Dictionary<string, string> dictIds = new Dictionary<string, string>();

            string disValue = "";

            // 根据驳回策略取值
            if (m_nextHandlerWapper.RejectActivityModel.RejectPolicy == RejectPolicy.RejectTo)
            {
                // 按当前节点指定的原始驳回人：取节点配置的驳回人，作为下一步处理人
                disValue = DistinctUserMember(dictIds, m_nextHandlerWapper.RejectActivityModel.ActHandlerList);
            }
            else
            {
                // 由历史活动实例的处理人自行选择：取指定的驳回人来显示
                disValue = DistinctUserMember(dictIds, m_nextHandlerWapper.RejectActivityModel.SelectUserList);
            }

            // 驳回的下一步处理人的显示格式：【驳回节点名】处理人1, 处理人2
            if (!string.IsNullOrWhiteSpace(disValue))
            {
                string nextActName = m_nextHandlerWapper.RejectActivityModel.ActivityName[base.Context.UserLocale.LCID];
                dispValue = string.Format("[{0}]{1}", nextActName, disValue);
            }

            return dispValue;
        }

        /// <summary>
        /// For Consent a chosen jump model replaces the whole regular list. ManualOperation and
        /// Custom return an empty list.
        /// </summary>
        private List<NextPersonModel> GetNextPersonModel()
        {
            ApprovalAssignResult result = GetApprovalAssignResult();
            List<NextPersonModel> nextPerson = new List<NextPersonModel>();
            // 结果审批的非法情况
            switch (result)
            {
                case ApprovalAssignResult.Consent:
                    if (m_nextHandlerWapper.JumpActivityModel != null)
                    {
                        nextPerson.Add(m_nextHandlerWapper.JumpActivityModel);
                    }
                    else
                    {
                        nextPerson = m_nextHandlerWapper.SpecifyNextList.ModelList;
                    }
                    break;
                case ApprovalAssignResult.Reject:
                    nextPerson = m_nextHandlerWapper.RejectPersonModelList.ModelList;
                    break;
                case ApprovalAssignResult.ManualOperation:
                case ApprovalAssignResult.Custom:
                    break;
            }
            return nextPerson;
        }

        /// <summary>
        /// Sets the style enabled state of the result and next-handler fields under the
        /// statueControl key.
        /// </summary>
        private void SetItemEnable(bool enable)
        {
            this.View.StyleManager.SetEnabled(KEY_AssignResultGroup, "statueControl", enable);
            this.View.StyleManager.SetEnabled(NEXTACTHANDLER_KEY, "statueControl", enable);
        }
        /// <summary>
        /// ManualOperation and Custom yield an empty dictionary. getEmptyList is forwarded only for
        /// Consent; BuildCheckNextHandlerArgs passes true.
        /// </summary>
        private Dictionary<int, IList<UserMember>> GetNextActHandler(ApprovalAssignResult result, bool getEmptyList = false)
        {
            //获取下一步处理人
            Dictionary<int, IList<UserMember>> nextHandler = new Dictionary<int, IList<UserMember>>();
            switch (result)
            {
                case (ApprovalAssignResult.Consent):
                    nextHandler = m_nextHandlerWapper.GetConsentNextHandler(getEmptyList);
                    break;
                case (ApprovalAssignResult.Reject):
                    nextHandler = m_nextHandlerWapper.GetRejectPolicyNextHandler();
                    break;
                case (ApprovalAssignResult.ManualOperation):
                    break;
                case (ApprovalAssignResult.Custom):
                    break;
            }
            return nextHandler;
        }

        /// <summary>
        /// Posts are fetched once. The sort key is false for posts in the user's first posts, so
        /// they come first and the rest keep their order; [P1,P2,P3] with first post P3 becomes
        /// [P3,P1,P2].
        /// </summary>
        private void InitPostId()
        {
            if (_posts == null)
                _posts = PlugInHelper.ParticipantHelper.GetValidPosts(this.View.Context, _policy.AssignId);

            List<KeyValuePair<int, string>> firstPosts = WorkflowParticipantServiceHelper.GetFirstPost(this.View.Context, this.View.Context.UserId).ToList();
            _posts = _posts.OrderBy(p => !firstPosts.Any(fp => fp.Key == p.Key)).ToList();

            // With several posts, a selection form appears only when the process links posts and
            // the system allows post selection; otherwise the first post is taken. One post is
            // used directly. With none, the user's first post is used if there is one, else PostId
            // is left unchanged.
            if (_posts.Count > 1)
            {
                bool hasPostRel = this.HasPostRelation(m_nextHandlerWapper.ActivityDefine, m_nextHandlerWapper.ProcessDefine);//在流程中是否设置岗位关联,不过流程加载的那个人的岗位与当前流程不一致时，需要显示选择岗位控件
                bool isShowSelectPost = WorkflowParticipantServiceHelper.IsShowApprovalPostSelect(this.View.Context, _policy.AssignId);
                if (hasPostRel && isShowSelectPost)
                {
                    SelectPost();
                }
                else
                {
                    PostId = _posts[0].Key;
                    ReSetNextActHandler();
                }
                return;
            }
            else if (_posts.Count == 1)
            {
                PostId = _posts[0].Key;
            }
            else if (firstPosts.Any())
            {
                PostId = firstPosts[0].Key;
            }
            ReSetNextActHandler();
        }

        /// <summary>
        /// An empty or missing return keeps the current PostId. A chosen post recomputes the
        /// default handlers.
        /// </summary>
        private void SelectPost()
        {
            ParticipantHelper.ShowPostListForm(this.View, _posts, (FormResult postResult) =>
            {
                if (postResult.ReturnData == null || postResult.ReturnData.ToString() == "")
                    return;
                PostId = Convert.ToInt32(postResult.ReturnData);
                ReSetNextActHandler();
            });
        }

        /// <summary>
        /// Disables the field when the wrapper forbids choosing. Defaults are refreshed only when
        /// the system control is off; with it on, the field is left for the user.
        /// </summary>
        private void ReSetNextActHandler()
        {
            if (!m_nextHandlerWapper.CanSpecifyNextHandle)
            {
                this.EnableNextActHandler(false);     //不可编辑下一步处理人
            }
            if (!_nextHandlerControl)
            {
                string dispValue = InitNextHandler();
                this.RefreshNextActHandler(dispValue);
            }
        }

        /// <summary>
        /// Recorded once per result and never refreshed afterwards. For Consent, regular candidates
        /// come first and jump candidates are added only for activities not yet present. Any other
        /// result stores an empty map. An activity id repeated within one list makes Add throw.
        /// </summary>
        private void InitOriginalUserIds(ApprovalAssignResult result)
        {
            #region 基础设置下一步处理人的原始参与人Id
            Dictionary<int, List<string>> dicData;
            if (!dictOriginalUserIds.TryGetValue(result, out dicData))
            {
                dicData = new Dictionary<int, List<string>>();

                if (result == ApprovalAssignResult.Consent)
                {
                    foreach (NextPersonModel next in m_nextHandlerWapper.SpecifyNextList.ModelList)
                    {
                        List<string> ids = new List<string>();
                        foreach (UserMember userM in next.UserList)
                        {
                            ids.Add(userM.Id);
                        }
                        dicData.Add(next.ActivityId, ids);
                    }
                    foreach (NextPersonModel next in m_nextHandlerWapper.JumpActivityModelList.ModelList)
                    {

                        if (!dicData.Keys.Contains(next.ActivityId))
                        {
                            List<string> ids = new List<string>();
                            foreach (UserMember userM in next.UserList)
                            {
                                ids.Add(userM.Id);
                            }
                            dicData.Add(next.ActivityId, ids);
                        }
                    }
                }
                else if (result == ApprovalAssignResult.Reject)
                {
                    foreach (NextPersonModel next in m_nextHandlerWapper.RejectPersonModelList.ModelList)
                    {
                        List<string> ids = new List<string>();
                        foreach (UserMember userM in next.UserList)
                        {
                            ids.Add(userM.Id);
                        }
                        dicData.Add(next.ActivityId, ids);
                    }
                }
                dictOriginalUserIds.Add(result, dicData);
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// 准备给提交校验准备参数，根据结果值为同意时指定处理人
        /// </summary>
        /// <param name="processDefine">流程定义</param>
        /// <param name="activityDefine">流程节点的定义信息</param>
        /// <param name="dicNext">审批结果可设置的处理人</param>
        /// <returns></returns>
        protected override bool BuildCheckNextHandlerArgs(out Process processDefine, out Activity activityDefine, out Dictionary<int, IList<UserMember>> dicNext)
        {
            // Non-consent results return false with an empty dictionary, so the base check does
            // not require a next handler for them. For Consent it receives the handlers computed
            // with empty lists kept.
            processDefine = m_nextHandlerWapper.ProcessDefine;
            activityDefine = m_nextHandlerWapper.ActivityDefine;
            dicNext = new Dictionary<int, IList<UserMember>>();
            object assignResult = this.Model.GetValue(KEY_AssignResultGroup);
            ApprovalAssignResult result = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), assignResult.ToString());
            if (result != ApprovalAssignResult.Consent)
            {
                // 避免意见为驳回时，当前节点设置了下一步处理人校验不能指定到下一步的bug
                return false;
            }
            dicNext = this.GetNextActHandler(result, true);
            return true;
        }

        // 获取任务交办待办任务处理界面上级界面对应的视图
        private IDynamicFormView GetCasePageView()
        {
            // Returns the parent only when CasePageId names an open view whose form is
            // WF_ApprovalProcessH5. Any other parent counts as no case page.
            object casePageId = this.View.OpenParameter.GetCustomParameter("CasePageId");
            if (casePageId == null)
            {
                return null;
            }
            IDynamicFormView parentView = this.View.GetView(casePageId.ToString());
            if (parentView == null || !StringUtils.EqualsIgnoreCase(parentView.BillBusinessInfo.GetForm().Id, "WF_ApprovalProcessH5"))
            {
                return null;
            }
            return parentView;
        }
    }
}
