/*
 * Drives the screen on which a user handles one approval-flow to-do task. It embeds the business
 * bill in a panel, lets the user pick a result in a radio group, shows and edits the handlers of
 * the next or rejected-to activity, and submits the result to the workflow service. OnInitialize
 * builds the NextHandleWrapper in m_nextHandlerWapper unless the form opens in VIEW status, and
 * most later methods read and change the models that wrapper holds. AfterBindData, DataChanged and
 * the picker-form callbacks keep the FNextActHandler text in step with those models, while
 * _isSetNextHandler, _dicSetNextActHandler and dictOriginalUserIds record what the user picked and
 * what was first proposed. On submit, SubmitValidate checks handlers, server permission and the
 * loaded bill and may save the bill; SubmitAssignment then reloads the item, runs pending addsigns
 * before the approval itself, and IsCloseTab decides whether the screen closes, moves on or stays
 * open locked.
 */
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Objects.MainConsole;
using Kingdee.BOS.Log;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.WorkflowMember;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Web;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Model;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Members;
using Kingdee.BOS.Workflow.Models.Template.Config;
using Kingdee.BOS.Workflow.PlugIns;
using Kingdee.BOS.Workflow.PlugIns.PlugInHelper;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.ApprovalFlow.Elements;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    /// <summary>
    /// 审批流待办任务处理界面
    /// </summary>
    [HotUpdate]
    [Description("审批流待办任务处理界面")]
    public class ApprovalAssignDeal : AssignApprovalBaseEditSingle
    {
        #region 审批流独有Key值

        /// <summary>
        /// Field key of the result radio group. Its value is parsed with Enum.Parse into
        /// ApprovalAssignResult throughout this class, so it must hold an enum member name such as
        /// Consent or Reject.
        /// </summary>
        protected override string KEY_AssignResultGroup
        {
            get
            {
                return "FRApprovalGroup";
            }
        }

        #endregion

        #region 全局变量

        /// <summary>
        /// Key of the next-handler text field. It shows the computed "[activity]users" text, and
        /// its F7 button opens the picker form rather than a lookup list.
        /// </summary>
        private const string NEXTACTHANDLER_KEY = "FNextActHandler";  //下一环节处理人关键字
        /// <summary>
        /// Form id opened by ShowNextHandlerForm for the Consent result; its reply is decoded by
        /// AfterOpenNextPersonForm.
        /// </summary>
        private const string NEXTHANDLER_AGREE_FORM_KEY = "WF_SpecifyNextHandler";  //指定下一步处理人表单标识
        /// <summary>
        /// Form id opened for the Reject result; its reply, a list of hex byte values, is decoded
        /// by AfterOpenRejectForm.
        /// </summary>
        private const string NEXTHANDLER_REGECT_FORM_KEY = "WF_SpecifyNextHandler_Reject"; //指定退回环节的表单标识

        /// <summary>
        /// Read from the open parameters in OnInitialize and passed together with the assign id
        /// whenever the process instance id is looked up.
        /// </summary>
        private ApprovalItemStatus _assignStatus;  //业务单据处理状态
        /// <summary>
        /// Both flags make the embedded chart of each tab open at most once, either on first
        /// selection or, for the result panel, in AfterBindData.
        /// </summary>
        bool tabResultLoaded = false;    //是否已经初始化处理结果控件
        bool tabProcessLoaded = false;   //是否已经初始化流程图控件

        /// <summary>
        /// Created only in OnInitialize when the form is not in VIEW status, so it stays null when
        /// the task is only viewed. InitNextHandler and SetActivityControl return early in that
        /// case; ShowNextHandlerForm, SubmitValidate and DoSubmitAssignment use it without that
        /// check, so those paths assume edit mode.
        /// </summary>
        internal NextHandleWrapper m_nextHandlerWapper;

        /// <summary>
        /// 按岗位处理时显示的1~N级岗位
        /// </summary>
        private List<KeyValuePair<int, string>> _posts = null;

        /// <summary>
        /// Page id of the embedded flow chart; ShowChartFlowWay generates a new one each time it
        /// runs.
        /// </summary>
        private string _dealHisPageId;
        /// <summary>
        /// Flips on every ResizeFPanelBill call that finds the split container; the value before
        /// the flip decides whether the first panel is hidden.
        /// </summary>
        private bool _isBillMax = false;
        /// <summary>
        /// For each result, maps activity id to the user ids first proposed for it.
        /// InitOriginalUserIds fills it once per result, and ShowNextHandlerForm passes it to the
        /// picker forms as OriginalUserIds.
        /// </summary>
        private Dictionary<ApprovalAssignResult, Dictionary<int, List<string>>> dictOriginalUserIds = new Dictionary<ApprovalAssignResult, Dictionary<int, List<string>>>();
        /// <summary>
        /// Together with m_elementControl, caches the activity control settings that ElementControl
        /// reads; cleared after the first read.
        /// </summary>
        private bool isFirstRead = true;
        private ElementControlCollection m_elementControl;

        #endregion

        /// <summary>
        /// Key of the maximize/restore button, looked up on this view or on the hosting case view.
        /// </summary>
        private const string Const_tbResize = "tbBillResize";
        /// <summary>
        /// Panel into which GetBillShowParameter embeds the business bill.
        /// </summary>
        private const string Const_FPanelBill = "FPanelBill";
        /// <summary>
        /// Split container whose first panel ResizeFPanelBill hides or shows.
        /// </summary>
        private const string Const_FSpliteContainer = "FSpliteContainer";
        /// <summary>
        /// Records result names, such as "Consent", for which the user confirmed handlers in a
        /// picker form. DoSubmitAssignment treats a missing key as "not picked by hand" and may
        /// then send no handlers.
        /// </summary>
        private Dictionary<string, bool> _dicSetNextActHandler = new Dictionary<string, bool>();
        #region 工作流获取控制方法 - 节点处理器 - 2018-07-24

        /// <summary>
        /// Loads the activity control settings for the current assign id on first read only.
        /// isFirstRead is cleared even when the service returns null, so a null is cached and later
        /// reads return null without calling the service again; IsCloseTab and GetBillShowParameter
        /// both handle null.
        /// </summary>
        private ElementControlCollection ElementControl
        {
            get
            {
                if (isFirstRead == true)
                {
                    m_elementControl =
                        WorkflowTemplateServiceHelper.GetActivityControlByAssignId(this.View.Context, _currentAssignId);
                    isFirstRead = false;
                }
                return m_elementControl;
            }
        }
        #endregion

        #region 表单事件

        /// <summary>
        /// 图片点击切换放大缩小
        /// </summary>
        public override void OnSetLayoutInfo(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.SetLayoutInfoArgs e)
        {
            // Runs the same toggle as the resize button, so the first layout pass shows the first
            // panel and gives the button its maximize caption.
            ResizeFPanelBill();
        }
        private void ResizeFPanelBill()
        {
            // Returning here leaves _isBillMax unchanged when the layout has no split container.
            if (!this.View.LayoutInfo.ContainsKey(Const_FSpliteContainer))
            {
                return;
            }
            SplitContainer splitMain = this.View.GetControl<SplitContainer>(Const_FSpliteContainer);
            // Hides the first panel when _isBillMax was true before this call. Example: the first
            // call with false shows the panel, sets the maximize caption and flips to true; the
            // next click hides the panel, sets the restore caption and flips back to false.
            splitMain.HideFirstPanel(_isBillMax);

            // 隐藏分隔箭头，加要防止显示分割图标，
            splitMain.SetSplitButtonVisible(false);

            // When a WF_ApprovalProcess case page hosts this screen, the resize button sits on
            // that host's toolbar, so the host's bar item is updated instead of this view's.
            IDynamicFormView caseView = GetCasePageView();
            // 自身最大化时，需要修改自身的工具栏，否则需要修改主界面的工具栏
            BarItemControl bar = caseView == null ? this.View.GetBarItem(string.Empty, Const_tbResize)  // 需要操作自身
                : caseView.GetBarItem(string.Empty, Const_tbResize);  // 需要操作主界面

            if (bar != null)
            {
                bar.Text = _isBillMax ? ResManager.LoadKDString("界面还原", "002523030033657", SubSystemType.WF) :
                    ResManager.LoadKDString("单据最大化", "002523030033433", SubSystemType.WF);
            }
            _isBillMax = !_isBillMax;
        }
        private IDynamicFormView GetCasePageView()
        {
            // Returns the hosting view only when the CasePageId custom parameter names a view that
            // exists and whose form id is WF_ApprovalProcess, compared ignoring case. Any other
            // host yields null, so callers fall back to this view.
            object objPageId = this.View.OpenParameter.GetCustomParameter("CasePageId");
            if (objPageId == null)
            {
                return null;
            }

            var caseView = this.View.GetView(objPageId.ToString());
            if (caseView == null || !StringUtils.EqualsIgnoreCase(caseView.BillBusinessInfo.GetForm().Id, "WF_ApprovalProcess"))
            {
                return null;
            }
            return caseView;
        }
        /// <summary>
        /// 初始化事件
        /// </summary>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            //1. 初始化审核结果，下一环节处理人控制节点属性与参数
            var formStatu = GetParameterOperationStatus(this.View);
            // In VIEW status no wrapper is built and _nextHandlerControl keeps the value the base
            // gave it, so the next-handler logic later takes its read-only path.
            if (formStatu != OperationStatus.VIEW)
            {
                bool bVoteActivityCanSpecifyNextPerson = false;
                   this.m_nextHandlerWapper =
                   new NextHandleWrapper(this._currentAssignId, this.Context, this._policy);
                // For an approval start activity, the ability to name next handlers comes from
                // GetCanSpecifyNext on its definition and is ORed with the wrapper's own flag
                // below.
                if (m_nextHandlerWapper.ActivityDefine is ApprovalStartActivity)
                {
                    bVoteActivityCanSpecifyNextPerson = GetCanSpecifyNext(m_nextHandlerWapper.ActivityDefine);
                }
                if (m_nextHandlerWapper.ActivityCanSpecifyNext || bVoteActivityCanSpecifyNextPerson)
                {
                    // The NextHandlerControl system parameter is read only when the activity lets
                    // the user name next handlers. When it is true, handlers are not filled in
                    // automatically (DisplayNextActHandler clears the field), and SubmitValidate
                    // requires the user to pick them.
                    object nextHandConfig = SystemParameterServiceHelper.GetParamter(this.Context, 0, 0, "WF_SystemParameter", "NextHandlerControl", 0);
                    this._nextHandlerControl = Convert.ToBoolean(nextHandConfig);
                }
            }
            // Used later for every process-instance lookup: AfterBindData, BarItemClick, both
            // chart methods and ShowApprovalBill.
            this._assignStatus = GetParameterItemStatus(this.View);

            //重新设置单据标题
            string title = ResManager.LoadKDString("处理", "002406030027478", SubSystemType.WF);
            LocaleValue lv = new LocaleValue();
            // The title is built for the user's locale only: the form's metadata name followed by
            // the localized suffix, used as both the inner title and the form title.
            lv.Add(new KeyValuePair<int, string>(this.Context.UserLocale.LCID, (string)this._formMetaData.Name + title));
            this.View.SetInnerTitle(lv);
            this.View.SetFormTitle(lv);

            // 设置tab控件处理选中事件
            var tabControl = this.View.GetControl<TabControl>("FTabApproval");
            // Without this the tab control raises no selection events, and TabItemSelectedChange
            // would never load the charts.
            tabControl.SetFireSelChanged(true);
        }

        /// <summary>
        /// Recomputes the default handlers for the selected result and returns the text for
        /// FNextActHandler. It resolves the result (possibly correcting the radio value), finds the
        /// matching action on the approval item, has the wrapper compute its models for the current
        /// PostId, records the proposed users once, then formats either the reject target or the
        /// consent targets. It returns an empty string when no action matches or no wrapper exists.
        /// </summary>
        private string InitNextHandler()
        {
            string text = string.Empty;
            ApprovalAssignResult approvalResult = this.GetApprovalAssignResult();
            IDictionary<string, object> fieldExValue = new Dictionary<string, object>();
            AssignResult item = _approvalItem.Actions.FirstOrDefault(p =>
                StringUtils.EqualsIgnoreCase(p.Id, approvalResult.ToString()));
            //初始化办理下一环节参数
            if (item == null || this.m_nextHandlerWapper == null)
            {
                return text;
            }
            // The chosen action id is passed under the policy's variable name, so the wrapper
            // computes the next step for that result.
            fieldExValue.Add(this._policy.VariableName, item.Id);
            IDictionary<string, object> next_Params = new Dictionary<string, object>();
            // Passes whether the chosen action has the Reject approval type, which is a property
            // of the action rather than of the enum result, together with the policy itself.
            next_Params.Add("KeyIsActionResultReject", item.ApprovalType == Kingdee.BOS.Workflow.Models.EnumStatus.AssignResultApprovalType.Reject ? true : false);
            next_Params.Add("KeyApprovalAssign", this._policy);//指定审批子流程的下一步处理人所需参数
            this.m_nextHandlerWapper.SetNextHandler(approvalResult, fieldExValue, PostId, next_Params);
            // Only the first call per result records users. Later recomputations, such as after a
            // post change, leave that record as it was.
            InitOriginalUserIds(approvalResult);
            // Read again from the model. The first call already wrote any corrected value back, so
            // this normally yields the same result.
            ApprovalAssignResult realResult = this.GetApprovalAssignResult();
            if (realResult == ApprovalAssignResult.Reject)
            {
                Dictionary<string, string> dictAssign = new Dictionary<string, string>();
                ApprovalActivity approvalActivity = this.m_nextHandlerWapper.ActivityDefine as ApprovalActivity;
                // When the current activity is not an ApprovalActivity, or it rejects to the start
                // node, the model with ActivityId 1 replaces whatever default target the wrapper
                // chose. If no such model exists, the wrapper's choice stays.
                if (approvalActivity == null || approvalActivity.IsRejectStartNode)
                {
                    foreach (Kingdee.BOS.Workflow.Models.ApprovalAssignment.NextPersonModel model in this.m_nextHandlerWapper.RejectPersonModelList.ModelList)
                    {
                        if (model.ActivityId == 1) //如果是开始节点，则自动设置选中
                        {
                            this.m_nextHandlerWapper.RejectActivityModel = model;
                            break;
                        }
                    }
                }

                // RejectActivityModel can still be null here; the null-conditional then hands a
                // null list to DistinctUserMember. The same dictAssign goes to both calls below.
                string rejectUserNames = base.DistinctUserMember(dictAssign, this.m_nextHandlerWapper.RejectActivityModel?.ActHandlerList);
                // With the BackTo reject policy, the users selected in the reject form are shown
                // in addition to the node's default handlers.
                if (this.m_nextHandlerWapper.RejectActivityModel != null && this.m_nextHandlerWapper.RejectActivityModel.RejectPolicy == RejectPolicy.BackTo)
                {
                    // Trim(',') drops the separator when either part is empty. Example: an empty
                    // default part and a selected part "X" give ",X", which is trimmed to "X".
                    rejectUserNames = (rejectUserNames + "," + base.DistinctUserMember(dictAssign, this.m_nextHandlerWapper.RejectActivityModel.SelectUserList)).Trim(',');
                }

                if (!string.IsNullOrWhiteSpace(rejectUserNames))
                {
                    // The target activity's name is taken in the user's locale and put in brackets
                    // before the users, giving "[name]users".
                    string nextActName = this.m_nextHandlerWapper.RejectActivityModel.ActivityName[base.Context.UserLocale.LCID];
                    text = string.Format("[{0}]{1}", nextActName, rejectUserNames);
                }
            }
            else
            {
                // Every non-reject result goes through the consent formatter, including
                // ConsentByReview and AutoConsent, for which GetNextPersonModel returns no models
                // and the text is empty.
                text = this.GetConsentNextActHandlerValue();
            }
            return text;
        }
        /// <summary>
        /// 初始化下一环节
        /// </summary>
        protected override void InitApprovalInfo()
        {
            // For a suspended item, the saved disposition is written back into FDisposition. A
            // blank disposition leaves the field as the base set it.
            base.InitApprovalInfo();
            if (this._approvalItem.Status == ApprovalItemStatus.Suspend && !Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(this._approvalItem.Disposition))
            {
                this.View.GetControl("FDisposition").SetValue(this._approvalItem.Disposition);
            }
        }

        /// <summary>
        /// 设置下一环节处理人控件的本子
        /// </summary>
        private void SetNextActHandler()
        {
            // Called only from the picker-form callbacks. It reformats the text from the wrapper's
            // current models for the selected result, writes it to the field, and records the
            // result name so DoSubmitAssignment keeps the picked handlers.
            string returnValue = "";
            ApprovalAssignResult actionType = this.GetApprovalAssignResult();
            if (actionType == ApprovalAssignResult.Reject)
            {
                returnValue = GetRejectNextActHandler();
            }
            else
            {
                returnValue = GetConsentNextActHandlerValue();
            }
            RefreshNextActHandler(returnValue);
            _dicSetNextActHandler[actionType.ToString()] = true;
        }

        /// <summary>
        /// 选择下一步处理人 - 选择节点
        /// </summary>
        /// <param name="result"></param>
        private void ShowNextHandlerForm(ApprovalAssignResult result)
        {
            // Posts are loaded on first use. If the user has posts but no PostId was chosen yet,
            // for example while the post dialog opened by InitPostId has not returned, the picker
            // does not open.
            if (_posts == null)
            {
                InitPostId();
                if (this.PostId == 0 && _posts.Count > 0)
                {
                    return;
                }
            }
            // Unless a picker reply was already accepted, the wrapper's models are recomputed
            // first, so the form receives lists that match the current result and post.
            if (!_isSetNextHandler)
            {
                this.InitNextHandler();
            }
            string formId = "";
            //打开指定下一环节处理人 - 表单
            DynamicFormShowParameter param = new DynamicFormShowParameter();
            Action<FormResult> action = null;
            string serStr = null;
            string strOriginalUser = null;
            // Tells the picker whether control mode is on.
            param.CustomParams.Add("NextHandlerControl", this._nextHandlerControl.ToString());
            switch (result)
            {
                case ApprovalAssignResult.Consent:
                    string warning;
                    // The wrapper can refuse to let next handlers be specified; its warning is
                    // shown and no form opens.
                    if (!this.m_nextHandlerWapper.CanSpecifyNext(out warning))
                    {
                        this.View.ShowErrMessage(warning, "");
                        return;
                    }
                    //全局自定义参数，其余参数在公共方法里设置
                    formId = NEXTHANDLER_AGREE_FORM_KEY;
                    action = AfterOpenNextPersonForm;
                    bool inCanJump = true;
                    // Jump mode is on when the wrapper offers jump targets. The picker then gets
                    // the jump list and, if one was already chosen, that choice as JumpAct;
                    // otherwise it gets the plain specify-next list. AfterOpenNextPersonForm
                    // applies the same test to decode the reply.
                    if (this.m_nextHandlerWapper.JumpActivityModelList.ModelList.Count == 0)
                    {
                        //如果不存在可跳环节，则不能跳转
                        inCanJump = false;
                    }
                    param.CustomParams.Add("CanJump", inCanJump.ToString()); //是否显示跳转按钮
                    if (inCanJump)
                    {
                        serStr = WorkflowSerializer.Default.Serialize(this.m_nextHandlerWapper.JumpActivityModelList);
                        if (this.m_nextHandlerWapper.JumpActivityModel != null)
                        {
                            string jumpAct = WorkflowSerializer.Default.Serialize(this.m_nextHandlerWapper.JumpActivityModel);
                            param.CustomParams.Add("JumpAct", jumpAct);
                        }
                    }
                    else
                    {
                        serStr = WorkflowSerializer.Default.Serialize(this.m_nextHandlerWapper.SpecifyNextList);
                    }
                    // The users first proposed for Consent, or an empty dictionary if none were
                    // recorded, are sent Base64-serialized.
                    strOriginalUser = SerializatonUtil.SerializeToBase64(dictOriginalUserIds.ContainsKey(ApprovalAssignResult.Consent) ? dictOriginalUserIds[ApprovalAssignResult.Consent] : new Dictionary<int, List<string>>());
                    //部分退回需要展示会签信息
                    var countersignActivityIds = string.Join(",", this.m_nextHandlerWapper.NextCountersignActivityIds);
                    param.CustomParams.Add("CountersignActivityIds", countersignActivityIds);
                    break;
                case ApprovalAssignResult.Reject:
                    string rejectWarning;
                    if (!this.m_nextHandlerWapper.CanReject(out rejectWarning))
                    {
                        this.View.ShowErrMessage(rejectWarning, "");
                        return;
                    }
                    // Fills formId, action and serStr through ref parameters.
                    InitRejectFormParameter(ref formId, param, ref action, ref serStr);
                    strOriginalUser = SerializatonUtil.SerializeToBase64(dictOriginalUserIds.ContainsKey(ApprovalAssignResult.Reject) ? dictOriginalUserIds[ApprovalAssignResult.Reject] : new Dictionary<int, List<string>>());
                    break;
                default:
                    break;
            }
            // Any other result, such as ConsentByReview, leaves formId empty, so no picker opens.
            if (string.IsNullOrWhiteSpace(formId))
            {
                return;
            }
            param.CustomParams.Add("NextPersonModel", serStr);
            param.CustomParams.Add("OriginalUserIds", strOriginalUser);
            param.CustomParams.Add("CanAddParticipant", this._policy.CanAddParticipant.ToString());
            param.FormId = formId;
            // The picker opens in a new main tab, and its reply comes back to the callback chosen
            // above.
            param.OpenStyle.ShowType = ShowType.MainNewTabPage;
            this.View.ShowForm(param, action);
        }

        private void InitRejectFormParameter(ref string formId, DynamicFormShowParameter param, ref Action<FormResult> action, ref string serStr)
        {
            // Sets up the reject picker. RejectActivityModel must be set, because its policy and
            // serialized form are sent as the default target "backAct" alongside the full
            // candidate list.
            formId = NEXTHANDLER_REGECT_FORM_KEY;
            action = AfterOpenRejectForm;
            param.CustomParams.Add("currenctActId", this.m_nextHandlerWapper.ActivityID.ToString());
            string countersignActivityIds = string.Join(",", this.m_nextHandlerWapper.RejectCountersignActivityIds);
            param.CustomParams.Add("canReject", this.m_nextHandlerWapper.ActivityCanReject.ToString());
            // The reject policy travels as its integer value.
            param.CustomParams.Add("RejectPolicy", ((int)this.m_nextHandlerWapper.RejectActivityModel.RejectPolicy).ToString());
            param.CustomParams.Add("CountersignActivityIds", countersignActivityIds);
            serStr = WorkflowSerializer.Default.Serialize(this.m_nextHandlerWapper.RejectPersonModelList);
            string serDefaultAct = WorkflowSerializer.Default.Serialize(this.m_nextHandlerWapper.RejectActivityModel);
            param.CustomParams.Add("backAct", serDefaultAct);
        }

        private void AfterOpenNextPersonForm(FormResult e)
        {
            // A null ReturnData means the picker closed without confirming, so models and flags
            // stay unchanged.
            if (e.ReturnData != null)
            {
                string model = e.ReturnData.ToString();
                bool inCanJump = true;
                // This is the same jump test used when the form was opened. With jump targets the
                // reply is one chosen NextPersonModel; otherwise it is a whole
                // NextPersonModelList.
                if (this.m_nextHandlerWapper.JumpActivityModelList.ModelList.Count == 0)
                {
                    //如果不存在可跳环节，则不能跳转
                    inCanJump = false;
                }
                if (inCanJump)
                {
                    this.m_nextHandlerWapper.JumpActivityModel = WorkflowSerializer.Default.Deserialize<NextPersonModel>(model);
                }
                else
                {
                    this.m_nextHandlerWapper.SpecifyNextList = WorkflowSerializer.Default.Deserialize<NextPersonModelList>(model);
                }
                // The text is refreshed first, then the handlers are marked as set so
                // SubmitValidate accepts them in control mode.
                SetNextActHandler();
                _isSetNextHandler = true;
            }
        }

        private void AfterOpenRejectForm(FormResult e)
        {
            // A null reply again means the picker was cancelled.
            if (e.ReturnData != null)
            {
                string returnActivityModelStr = e.ReturnData.ToString();
                // The reject picker replies with comma-separated hexadecimal byte values; for
                // example, "0A,FF" becomes bytes 10 and 255. These are binary-deserialized into
                // the chosen reject target. A value that is not hexadecimal makes Convert.ToInt32
                // throw.
                string[] arr = returnActivityModelStr.Split(',');
                byte[] byteArr = arr.Select(x => (byte)Convert.ToInt32(x, 16)).ToArray();
                this.m_nextHandlerWapper.RejectActivityModel = SerializationHelper.DeserializeObject<NextPersonModel>(byteArr);
                SetNextActHandler();
                _isSetNextHandler = true;
            }
        }

        private void SetActivityControl()
        {
            // Enables or disables FNextActHandler from the activity's reject and specify-next
            // flags. Activities that are neither ApprovalActivity nor ApprovalStartActivity leave
            // the field's state untouched.
            if (m_nextHandlerWapper == null)
            {
                return;
            }
            ApprovalActivity approvalActivity = m_nextHandlerWapper.ActivityDefine as ApprovalActivity;
            bool activityCanReject = false;
            bool activityCanSpecifyNext = false;

            if (approvalActivity != null)
            {
                activityCanReject = approvalActivity.CanReject;
                activityCanSpecifyNext = approvalActivity.CanSpecifyNext;
            }
            else if (m_nextHandlerWapper.ActivityDefine is ApprovalStartActivity)
            {
                activityCanSpecifyNext = GetCanSpecifyNext(m_nextHandlerWapper.ActivityDefine);
            }
            else
            {
                return;
            }
            // Reads the radio directly, without the fallback in GetApprovalAssignResult.
            ApprovalAssignResult result = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), this.View.Model.GetValue(KEY_AssignResultGroup).ToString());
            // For Consent, both the activity flag and the wrapper's CanSpecifyNextHandle must be
            // true. Any other result enables the field if either activity flag is true; for
            // example, Reject on an activity that can reject but not specify next still gets an
            // enabled field.
            if (result == ApprovalAssignResult.Consent)
            {
                this.EnableNextActHandler(activityCanSpecifyNext);
                if (!m_nextHandlerWapper.CanSpecifyNextHandle)
                {
                    this.EnableNextActHandler(false);
                }
            }
            else
            {
                this.EnableNextActHandler(activityCanSpecifyNext || activityCanReject);
            }
        }

        /// <summary>
        /// 设置审核结果
        /// </summary>
        private ApprovalAssignResult GetApprovalAssignResult()
        {
            // Returns the selected result, forcing it onto an action the item actually offers.
            // Example: the radio holds "Consent" but the item offers only "Reject", and the policy
            // default is "Reject"; the default is chosen, written back to the radio and returned.
            // If the default is not offered either, the first action's id is used. The radio must
            // hold an enum name, since Enum.Parse throws on an empty or unknown value.
            string assignResult = Convert.ToString(this.View.Model.GetValue(this.KEY_AssignResultGroup));
            ApprovalAssignResult approvalResult = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), assignResult);
            // Without the item, its actions or the policy, the parsed value is returned unchecked.
            if (this._approvalItem != null && this._approvalItem.Actions.Count > 0 && this._policy != null)
            {
                AssignResult  item = this._approvalItem.Actions.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.Id, approvalResult.ToString()));
                if (item == null)
                {
                    var defaultItem = this._approvalItem.Actions.FirstOrDefault(p => StringUtils.EqualsIgnoreCase(p.Id, this._policy.DefaultResult));
                    if (defaultItem != null)
                    {
                        assignResult = this._policy.DefaultResult;
                    }
                    //如果默认的没有找到，则直接取
                    else
                    {
                        assignResult = this._approvalItem.Actions[0].Id;
                    }
                    approvalResult = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), assignResult);
                    this.Model.SetValue(this.KEY_AssignResultGroup, assignResult);
                }
            }
            return approvalResult;
        }

        /// <summary>
        /// 处理结果值改变后，重设下一环节默认处理人
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // Only a change of the result radio recomputes the handler text and field state.
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, this.KEY_AssignResultGroup))
            {
                this.DisplayNextActHandler();
            }
        }

        /// <summary>
        /// 页签选中改变后的处理事件
        /// </summary>
        /// <param name="e"></param>
        public override void TabItemSelectedChange(TabItemSelectedChangeEventArgs e)
        {
            // Each chart is embedded the first time its tab is selected, and its flag is set
            // before the call.
            if (StringUtils.EqualsIgnoreCase(e.TabKey, "FTabResult") && !this.tabResultLoaded)
            {
                tabResultLoaded = true;
                ShowChartFlowWay();
            }
            if (StringUtils.EqualsIgnoreCase(e.TabKey, "FTabProcess") && !this.tabProcessLoaded)
            {
                tabProcessLoaded = true;
                ShowWorkflowChartForm();
            }
        }

        /// <summary>
        /// 界面数据绑定完成后事件
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            // Runs after data binding. It docks the feedback button, shows the unread feedback
            // count, adjusts toolbars when hosted, sets up activity state and the post in edit
            // mode, then lets the base bind and recomputes the handlers.
            WorkflowPlugInHelper.SetMenuDockRight(this.View, "tbWFShowDiscuss");
            string procInstId = AssignmentServiceHelper.GetPrcInstByAssignId(this.Context, this._currentAssignId, _assignStatus);

            // A positive count appends "(n)" to the feedback caption; for example, 3 unread items
            // append "(3)". When a case page hosts this screen, the host's button is changed
            // instead.
            long discussUnReadCount = ProcManageServiceHelper.GetDiscussUnReadCount(this.Context, procInstId);
            if (discussUnReadCount > 0)
            {
                // 更新工具栏，显示未读反馈数
                IDynamicFormView caseView = GetCasePageView();
                BarItemControl bar = caseView == null ? this.View.GetBarItem(string.Empty, "tbWFShowDiscuss")  // 需要操作自身
                   : caseView.GetBarItem(string.Empty, "tbWFShowDiscuss");  // 需要操作主界面

                if (bar != null)
                {
                    bar.Text = ResManager.LoadKDString("反馈", "002406030033704", SubSystemType.WF) + string.Format("({0})", discussUnReadCount.ToString());
                }
            }

            // 界面独占时，隐藏自身的按钮，并解锁主界面的ToolBar
            object objPageId = this.View.OpenParameter.GetCustomParameter("CasePageId");
            // When hosted, this view's own buttons are hidden and the host is told to unlock its
            // toolbar through an UnlockControlView action.
            if (objPageId != null)
            {
                this.View.GetMainBarItem("tbWFSubmit").Visible = false;
                this.View.GetMainBarItem("tbWFForward").Visible = false;
                this.View.GetMainBarItem("tbWFAddsign").Visible = false;
                this.View.GetMainBarItem("tbWFPassRound").Visible = false;
                this.View.GetMainBarItem("tbWFShowDiscuss").Visible = false;
                this.View.GetMainBarItem("tbWFClose").Visible = false;
                this.View.GetMainBarItem("ToolBar").Visible = false;
                this.View.GetMainBarItem(Const_tbResize).Visible = false;
                var viewParent = this.View.GetView(objPageId.ToString());
                if (viewParent != null)
                {
                    JSONArray jsonArray = new JSONArray();
                    jsonArray.Add("ToolBar");
                    viewParent.AddAction("UnlockControlView", jsonArray);
                    this.View.SendDynamicFormAction(viewParent);
                }
            }
            // In edit mode the field state is set and the post is resolved; InitPostId may open
            // the post dialog or recompute handlers. In VIEW status the handler and disposition
            // fields are locked.
            if (GetParameterOperationStatus(this.View) != OperationStatus.VIEW)
            { //设置操作按钮是否显示 
                this.SetActivityControl();
                this.InitPostId();
            }
            else
            {
                this.EnableNextActHandler(false);
                this.View.GetControl("FDisposition").Enabled = false;
            }
            base.AfterBindData(e);
            // Runs after base.AfterBindData so the handler text reflects the bound result value.
            // It also calls SetActivityControl again.
            this.DisplayNextActHandler();

            // Buttons and the two editable items follow the _formStatus set by the base.
            SetMainBarMenu(_formStatus != OperationStatus.VIEW);
            SetItemEnable(_formStatus != OperationStatus.VIEW);

            Control c = this.View.GetControl("FPanelResult");
            if (c != null)
            {
                // When FPanelResult is not inside the FTabResult tab, no tab selection would load
                // it. The flow chart is therefore embedded now, and the tab flag is set so it is
                // not embedded a second time.
                if (string.IsNullOrWhiteSpace(c.ControlAppearance.Container) ||
                    !StringUtils.EqualsIgnoreCase(c.ControlAppearance.Container, "FTabResult"))
                {
                    tabResultLoaded = true;
                    this.ShowChartFlowWay();
                }
            }
        } 

        /// <summary>
        /// 创建新数据后事件
        /// </summary>
        public override void AfterCreateNewData(EventArgs e)
        {
            base.AfterCreateNewData(e);
        }

        /// <summary>
        /// 菜单按钮点击事件
        /// </summary>
        public override void BarItemClick(BarItemClickEventArgs e)
        {
            base.BarItemClick(e);
            if (StringUtils.EqualsIgnoreCase(e.BarItemKey, Const_tbResize))
            {
                // 单据放大缩小
                ResizeFPanelBill();
            }
            else if (StringUtils.EqualsIgnoreCase(e.BarItemKey, "tbWFShowDiscuss"))
            {
                // 查看反馈
                string procInstId = AssignmentServiceHelper.GetPrcInstByAssignId(this.Context, this._currentAssignId, _assignStatus);
                DynamicFormShowParameter showParameter = WorkflowPlugInHelper.GetShowParameterDiscussList(this.View, procInstId);
                this.View.ShowForm(showParameter);
            }
            // Keys not starting with "tbWF" are forwarded to the embedded bill by BillProcess.
            // After every click, a hosted screen asks the host to unlock its toolbar again.
            BillProcess(e.BarItemKey);

            // 界面独占时，解锁主界面的ToolBar
            object objPageId = this.View.OpenParameter.GetCustomParameter("CasePageId");
            if (objPageId != null)
            {
                var viewParent = this.View.GetView(objPageId.ToString());
                if (viewParent != null)
                {
                    JSONArray para = new JSONArray();
                    para.Add("ToolBar");
                    viewParent.AddAction("UnlockControlView", para);
                    this.View.SendDynamicFormAction(viewParent);
                }
            }
        }

        /// <summary>
        /// F7选择前
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            if (StringUtils.EqualsIgnoreCase(e.FieldKey, NEXTACTHANDLER_KEY))
            {
                //弹出下一环节处理人选择界面
                ApprovalAssignResult result = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), this.View.Model.GetValue(this.KEY_AssignResultGroup).ToString());
                this.ShowNextHandlerForm(result);
            }
            else if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FOpinionId"))
            {
                // The opinion lookup's list filter is replaced with the one from GetOpinionFilter.
                var filterParameter = (ListRegularFilterParameter)e.ListFilterParameter;
                filterParameter.Filter = this.GetOpinionFilter();
            }
        }

        /// <summary>
        /// F7选择完成
        /// </summary>
        public override void AfterF7Select(AfterF7SelectEventArgs e)
        {
            base.AfterF7Select(e);
        }

        /// <summary>
        /// 显示待办任务对应的业务单据--弹窗形式
        /// </summary>
        protected override void ShowApprovalBill()
        {
            // 检查CilentType，若为H5，则直接进行Submit操作，不弹出处理框
            if (Context.ClientType == ClientType.H5 &&
                ShowApprovalDealByCilentType(this._currentAssignId, this._assignStatus))
            {
                // On an H5 client, when ShowApprovalDealByCilentType reports that it handled the
                // task, this screen closes without embedding the bill.
                this.View.Close();
                return;
            }

            // Otherwise the bill is embedded. GetBillShowParameter assigns a new _billPageId, so
            // GetBillView no longer finds earlier bill pages.
            BillShowParameter showParameter = this.GetBillShowParameter();
            this.View.ShowForm(showParameter);
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 在标签页中显示审批流程图
        /// </summary>
        private void ShowChartFlowWay()
        {
            // Embeds the flow chart of this task's process instance into FPanelResult with its
            // menu hidden, under a fresh page id kept in _dealHisPageId.
            string procInstId = AssignmentServiceHelper.GetPrcInstByAssignId(this.View.Context, this._currentAssignId, _assignStatus);
            DynamicFormShowParameter showParam = new DynamicFormShowParameter();
            this._dealHisPageId = Guid.NewGuid().ToString();
            showParam.PageId = this._dealHisPageId;
            showParam.FormId = WFDynamicFormConst.ChartFlowWay;
            showParam.CustomParams.Add("procInstId", procInstId);
            showParam.CustomParams.Add("hideMenu", true.ToString());
            showParam.OpenStyle.TagetKey = "FPanelResult";
            showParam.OpenStyle.ShowType = Kingdee.BOS.Core.DynamicForm.ShowType.Embed;
            this.View.ShowForm(showParam);
        }
        /// <summary>
        /// 在标签页中显示审批过程图
        /// </summary>
        private void ShowWorkflowChartForm()
        {
            // Embeds the process chart into FPanelProcess. Only the instance id is given; the
            // version and definition ids are sent empty.
            string procInstId = AssignmentServiceHelper.GetPrcInstByAssignId(this.View.Context, this._currentAssignId, _assignStatus);
            JSONObject jsonParams = new JSONObject();
            jsonParams.Add("ProcInstanceId", procInstId);
            jsonParams.Add("VersionId", "");
            jsonParams.Add("ProcDefId", "");
            DynamicFormShowParameter param = new DynamicFormShowParameter();
            param.FormId = WFDynamicFormConst.CHART_FORMID;
            param.CustomParams.Add("ProcKeys", KDObjectConverter.SerializeObject(jsonParams));
            param.CustomParams.Add("procInstId", procInstId);
            param.CustomParams.Add("hideMenu", true.ToString());
            param.OpenStyle.ShowType = Kingdee.BOS.Core.DynamicForm.ShowType.Embed;
            param.OpenStyle.TagetKey = "FPanelProcess";
            this.View.ShowForm(param);
        }

        /// <summary>
        /// 提交前进行有效性验证:当返回false验证失败，停止提交；返回true则允许提交
        /// </summary>
        protected override bool SubmitValidate(OperateOption option = null)
        {
            // Checks run in this order, and the first failure shows its message and stops: missing
            // handlers in control mode, server permission, bill not loaded, then next-handler
            // accessibility. Handlers count as missing only when control mode is on, no picker
            // reply was accepted, the wrapper proposes at least one next model, the activity is
            // not a StartActivity and the receiver is not an addsign receiver.
            if (this._nextHandlerControl && !_isSetNextHandler
                && this.m_nextHandlerWapper.SpecifyNextList.ModelList.Count > 0
                && !(this.m_nextHandlerWapper.ActivityDefine is StartActivity) && !_receiverIsAddsign)
            {
                string title = ResManager.LoadKDString("待办任务提交失败", "002406030017293", SubSystemType.WF);
                string content = ResManager.LoadKDString("下一步处理人为空，请手工指定！", "002406030026590", SubSystemType.WF);
                title = title + " : " + content;
                this.View.ShowErrMessage(content, title);
                return false;
            }

            // The result type for the current activity is sent to the server permission check.
            AssignResultApprovalType resultType = this.GetAssignResultType(m_nextHandlerWapper.ActivityDefine);

            OperateResult allowResult = AssignmentServiceHelper.IsAllowProecss(this.Context, this.Context.UserId, this._currentAssignId, false, resultType);
            // A non-null result carries the reason the user may not process the task now.
            if (allowResult != null)
            {
                string title = ResManager.LoadKDString("待办任务提交失败", "002406030017293", SubSystemType.WF);
                title = title + " : " + allowResult.Message;
                this.View.ShowErrMessage(allowResult.Message, title);
                return false;
            }

            IDynamicFormView billView = GetBillView();
            if (billView == null || billView.Model == null || billView.Model.DataObject == null)
            {
                string title = ResManager.LoadKDString("待办任务提交失败", "002406030017293", SubSystemType.WF);
                string content = ResManager.LoadKDString("单据加载失败。", "002406030023019", SubSystemType.WF);
                title = title + " : " + content;
                this.View.ShowErrMessage(content, title);
                return false;
            }

            //移动端指定下一环节 - 环节可访问性验证 - 2017.11.27
            if (!CheckNextHandler())
            {
                return false;
            }

            // The bill counts as saved when no save is needed, so CheckOperationResult below sees
            // success.
            IOperationResult saveResult = new OperationResult() { IsSuccess = true };

            ActionEventCollection eventList = this.m_nextHandlerWapper.ActivityDefine.ActionEvents;
            var activity = this.m_nextHandlerWapper.ActivityDefine;
            // The caller's option, or a new one, is shared with the resubmit callback below.
            option = option ?? OperateOption.Create();
            OperateOption saveOption = option;

            // On a resubmission the IgnoreSaveWarning flag is set. The save then uses a copy with
            // warnings ignored, so the caller's option keeps its own warning setting.
            if (saveOption.ContainsVariable("IgnoreSaveWarning") && saveOption.GetVariableValue<bool>("IgnoreSaveWarning"))
            {
                saveOption = option.Copy();
                //设置忽略警告
                OperateOptionUtils.SetIgnoreWarning(saveOption, true);
            }

            // Manual-operation activities save the bill whenever the wrapper allows saving. Other
            // activities save only when their first ApprovalAction marks the chosen result as
            // allowing a save.
            if (activity is ManualOperationActivity)
            {
                if (this.m_nextHandlerWapper.ActivityCanSave && billView.Model is IBillModel)
                {
                    // The bill save is marked with this variable on the save option before Save
                    // runs.
                    saveOption.SetVariableValue("_IsWFInvokeFlag_", true);
                    saveResult = ((IBillModel)billView.Model).Save(saveOption);
                }
            }
            else if (eventList != null && eventList.Count > 0)
            {
                List<ActionEvent> lstActions = eventList.Where(p => p is ApprovalAction).ToList();
                if (lstActions != null && lstActions.Count > 0)
                {
                    ApprovalAction action = lstActions[0] as ApprovalAction;
                    IEnumerable<Kingdee.BOS.Workflow.Assignment.AssignResult> results = action.Actions.GetConstValue<IEnumerable<Kingdee.BOS.Workflow.Assignment.AssignResult>>();
                    if (results != null)
                    {
                        object resultValue = this.View.Model.GetValue(this.KEY_AssignResultGroup);
                        if (resultValue != null)
                        {
                            string strValue = resultValue.ToString();
                            // The result id is compared with the radio value using ordinal,
                            // case-sensitive equality.
                            Kingdee.BOS.Workflow.Assignment.AssignResult matchedResult = results.Where(p => p.Id == strValue).FirstOrDefault();
                            if (matchedResult != null && matchedResult.bSave == (int)AssignResultSave.Allow && billView.Model is IBillModel)
                            {
                                saveOption.SetVariableValue("_IsWFInvokeFlag_", true);
                                saveResult = ((IBillModel)billView.Model).Save(saveOption);
                            }
                        }
                    }
                }
            }


            // A successful result passes straight through. A result that needs interaction is
            // shown, and on confirmation the callback sets IgnoreSaveWarning on the option, resets
            // its ignore-warning setting and calls Submit again. If validation then runs again
            // with this option, the save takes the copied-option branch.
            return Kingdee.BOS.Workflow.PlugIns.WorkflowPlugInHelper.CheckOperationResult(this.View, saveResult, option, new Action<FormResult, IInteractionResult, OperateOption>((formresult, opResult, opOption) =>
            {
                if (opOption != null && !opOption.ContainsVariable("IgnoreSaveWarning"))
                {
                    opOption.SetVariableValue("IgnoreSaveWarning", true);
                    OperateOptionUtils.SetIgnoreWarning(opOption, false);
                }
                this.Submit(opOption);

            }));
        }

        /// <summary>
        /// 各种审批处理动作的提交
        /// </summary>
        protected override void SubmitAssignment(int? postId, OperateOption option = null)
        {
            // The item is reloaded by id so the submit works on current server state. Null means
            // the process instance is no longer running.
            _approvalItem = AssignmentServiceHelper.GetApprovalItemById(this.View.Context, this._approvalItemId);
            if (_approvalItem == null)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("待办任务所在的流程实例不在运行中，不能进行处理！", "002523030015859", SubSystemType.WF), "");
                return;
            }
            // An empty result means nothing was chosen, and the method exits without a message.
            var result = GetAssignResult();
            //如果返回结果没有选择，则退出执行
            if (Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(result))
            {
                return;
            }
            // The item is filled from the form before the result is parsed and submitted.
            this.FillApprovalItem();
            ApprovalAssignResult approvalResult = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), result);
            if (option == null)
            {
                option = OperateOption.Create();
            }
            IOperationResult operationResult = this.DoSubmitAssignment(_approvalItem, approvalResult, option);
            // Null means DoSubmitAssignment stopped early, because the bill was not loaded or the
            // reject was refused, and any message was already shown.
            if (operationResult == null)
            {
                return;
            }
            if (operationResult.IsSuccess)
            {
                object oId;
                // Success is flagged in this view's session and, when a WF_ApprovalProcess page
                // hosts this screen, in the host's session too.
                this.View.Session["SubmitSuccess"] = true;
                oId = this.View.OpenParameter.GetCustomParameter("CasePageId");
                if (oId != null)
                {
                    IDynamicFormView caseView = this.View.GetView(oId.ToString());
                    if (caseView != null)
                    {
                        if (caseView.BillBusinessInfo.GetForm().Id.Equals("WF_ApprovalProcess",
                            StringComparison.OrdinalIgnoreCase))
                        {
                            caseView.Session["SubmitSuccess"] = true;
                        }
                    }
                }
               
                // A custom message form takes precedence. Otherwise, more than one operate result
                // is treated as a batch, and if the FShowApprovalResult system parameter is on,
                // the results are shown before IsCloseTab runs; a null parameter counts as false.
                if (!string.IsNullOrWhiteSpace(operationResult.CustomMessageFormId))
                {
                    this.ShowCustomerMessage(operationResult);
                }
                else
                {
                    if (operationResult.OperateResult.Count > 1)
                    {
                        //如果返回多个操作结果【批量操作提示】

                        //如果显示审批返回结果参数为true，则任务提交之后的成功或失败提示，通过showOperateResult展示
                        if (ObjectUtils.Object2Bool(SystemParameterServiceHelper.GetParamter(this.Context, 0L, 0L, "WF_SystemParameter", "FShowApprovalResult", 0L) ?? false, false))
                        {
                            this.View.ShowOperateResult(operationResult.OperateResult, formResult => { IsCloseTab(); }, "BOS_BatchTips");
                        }
                        else
                        {
                            IsCloseTab();
                        }
                    }
                    else
                    {
                        IsCloseTab();
                    }
                }
            }
            else
            {
                // On failure, interaction results are shown, and on confirmation the whole submit
                // repeats with the returned option and the same postId.
                Kingdee.BOS.Workflow.PlugIns.WorkflowPlugInHelper.CheckOperationResult(this.View, operationResult, option, new Action<FormResult, IInteractionResult, OperateOption>((formresult, opResult, opOption) =>
                {
                    SubmitAssignment(postId, opOption);
                }));
            }
        }

        private void IsCloseTab()
        {
            // Decides what happens after a successful submit. With no control settings, or isClose
            // set, this view and any host close. With AssignDealRadioGroup set to Close, a success
            // message shows and the screen closes, moves the host to its next task or returns to a
            // card parent. Otherwise the screen stays open but locked, and the bill is embedded
            // again.
            if (Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.ElementControl) || this.ElementControl.isClose == true)
            {
                this.View.Close();
                object caseId = this.View.OpenParameter.GetCustomParameter("CasePageId");
                if (caseId != null)
                {
                    IDynamicFormView caseView = this.View.GetView(caseId.ToString());
                    if (caseView != null)
                    {
                        caseView.Close();
                        // The close must be sent to the host explicitly because it is a separate
                        // page.
                        this.View.SendDynamicFormAction(caseView);
                    }
                }
            }
            else
            {
                if (Kingdee.BOS.Util.ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.ElementControl) || this.ElementControl.AssignDealRadioGroup == AfterAssignDealFormStatus.Close)
                {
                    this.View.ShowMessage(ResManager.LoadKDString("待办任务处理成功！", "002406030017962", SubSystemType.WF), MessageBoxType.Notice);
                    // Under the AF_BillAssignment user parameter key, the screen simply closes
                    // after the message.
                    if (this.View.UserParameterKey == "AF_BillAssignment")
                    {
                        this.View.Close();
                        return;
                    }
                    bool isFromCard = MainConsoleHelper.ApprovalIsFromCard(this.View.ParentFormView);
                    object caseId = this.View.OpenParameter.GetCustomParameter("CasePageId");
                    if (caseId != null)
                    {
                        IDynamicFormView caseView = this.View.GetView(caseId.ToString());
                        if (caseView != null)
                        {
                            // A hosting case page is moved to its next task by clicking its
                            // tbNextApproval item, and the action is then sent to that page.
                            caseView.GetMainMenu().ItemClick("tbNextApproval");
                            this.View.SendDynamicFormAction(caseView);
                        }
                    }
                    else
                    {
                        if (this.View.ParentFormView != null)
                        {
                            // Without a host, only a parent opened from a card gets the Close
                            // status back and this view closes. Any other parent leaves this view
                            // open showing the message.
                            if (isFromCard)
                            {
                                this.View.ReturnToParentWindow(AfterAssignDealFormStatus.Close);
                                this.View.Close();
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // In stay-open mode, every action button and input is disabled, so the handled
                    // task cannot be acted on again from this screen.
                    this.View.GetMainBarItem("tbWFSubmit").Enabled = false;
                    this.View.GetMainBarItem("tbWFForward").Enabled = false;
                    this.View.GetMainBarItem("tbWFAddsign").Enabled = false;
                    this.View.GetMainBarItem("tbWFPassRound").Enabled = false;
                    this.View.GetMainBarItem("tbWFShowDiscuss").Enabled = false;
                    this.View.GetControl("FDisposition").Enabled = false;
                    this.EnableNextActHandler(false);
                    this.View.GetControl("FContainer").Enabled = false;
                    this.View.ShowMessage(ResManager.LoadKDString("待办任务处理成功！", "002406030017962", SubSystemType.WF), MessageBoxType.Notice);
                    if (this.View.UserParameterKey == "AF_BillAssignment")
                    {
                        this.View.Close();
                        return;
                    }
                    // The old bill page is closed and sent to the client, then ShowApprovalBill
                    // embeds the bill again under a new page id.
                    IDynamicFormView billView = GetBillView();
                    if (billView != null)
                    {
                        billView.Close();
                        this.View.SendDynamicFormAction(billView);
                    }
                    this.ShowApprovalBill();
                }
            }
        }
        
        private void ShowCustomerMessage(IOperationResult result)
        {
            //将操作的结果放入Session中，供自定义页面使用。
            this.View.Session["_OperationResultKey_"] = result;
            // The result is placed in the session under _OperationResultKey_ for the custom page
            // to read. The form id and parent page id below overwrite whatever the service's
            // parameter carried.
            var showParameter = result.CustomMessageFormParameter;
            if (showParameter == null)
            {
                showParameter = new DynamicFormShowParameter();
            }
            showParameter.FormId = result.CustomMessageFormId;
            showParameter.ParentPageId = this.View.PageId;
            if (StringUtils.EqualsIgnoreCase(result.CustomMessageFormId, "BOS_K3Displayer"))
            {
                // The K3 displayer continues with IsCloseTab when it closes. Any other custom form
                // instead clears the session entry and closes this view directly.
                this.View.ShowK3Displayer(result.CustomMessageModel, (e) => { this.IsCloseTab(); }, "BOS_K3Displayer");
            }
            else
            {
                this.View.ShowForm(showParameter, (formResult) =>
                {
                    this.View.Session["_OperationResultKey_"] = null;
                    this.View.Session.Remove("_OperationResultKey_");
                    this.View.Close();
                });
            }
        }

        /// <summary>
        /// 提交审批处理结果（含加签处理）
        /// </summary>
        private IOperationResult DoSubmitAssignment(ApprovalItem approvalItem, ApprovalAssignResult approvalResult, OperateOption option = null)
        {
            // Builds the approval submit context and runs pending addsigns before it. Returns null
            // without submitting when the bill view or its data is missing, or when the wrapper
            // refuses the reject. Otherwise it returns either the addsign failure or the service
            // result.
            IOperationResult operationResult = null;
            IDynamicFormView billView = GetBillView();
            if (billView == null || billView.Model == null || billView.Model.DataObject == null)
            {
                return operationResult;
            }
            // Empty rows are cleared before the bill's data object is attached to the item.
            billView.Model.ClearNoDataRow();
            approvalItem.ObjData = billView.Model.DataObject;
            // Handlers are taken without empty lists and always stored in the option under
            // WF_NextActHandler, even if the context later receives null.
            Dictionary<int, IList<UserMember>> nextActHandler = this.GetNextActHandler(approvalResult, false);
            if (option == null)
            {
                option = OperateOption.Create();
            }
            option.SetVariableValue("WF_NextActHandler", nextActHandler);
            bool isSetNextActHandler;
            // If no picker reply was recorded for this result, handlers are sent only when the
            // item's result type is Reject, at least one activity has users and the policy has no
            // rules. In every other case null is sent. Example: Consent with no picker reply, on
            // an item whose result type is not Reject, sends null.
            if (!_dicSetNextActHandler.TryGetValue(approvalResult.ToString(), out isSetNextActHandler))
            {
                //未手工指定下一环节处理人时，不传递处理人
                if (this._approvalItem == null
                    || this._approvalItem.ActionResultType != Kingdee.BOS.Workflow.Models.EnumStatus.AssignResultApprovalType.Reject
                    || ListUtils.IsEmpty(nextActHandler)
                    || !nextActHandler.Any(r => r.Value.Any())
                    || !ListUtils.IsEmpty(this._policy.Rule))
                {
                    nextActHandler = null;
                }
            }

            ApprovalAssignmentContext assignContext = new ApprovalAssignmentContext();
            assignContext.ApprovalItems = new List<ApprovalItem>() { approvalItem };
            assignContext.Info = billView.BusinessInfo;
            assignContext.Option = option;
            // RejectReturn is read from FRejectReturn only when returning after a reject is
            // allowed.
            if (this.GetAllowRejectReturn())
            {
                assignContext.RejectReturn = Convert.ToBoolean(this.View.Model.GetValue("FRejectReturn"));
            }
            assignContext.ActivityInstance = this._activityInstance;
            if (approvalResult == ApprovalAssignResult.Consent)
            {
                assignContext.NextActHandler = nextActHandler;
                // With policy rules, the reject model's activity becomes the target. A chosen jump
                // model is assigned afterwards, so it wins when both exist.
                if (this._policy != null && this._policy.Rule != null && this._policy.Rule.Any()
                    && this.m_nextHandlerWapper != null && this.m_nextHandlerWapper.RejectActivityModel != null)
                {
                    assignContext.Target = this.m_nextHandlerWapper.RejectActivityModel.ActivityId;
                }
                if (this.m_nextHandlerWapper != null && this.m_nextHandlerWapper.JumpActivityModel != null)
                {
                    assignContext.Target = this.m_nextHandlerWapper.JumpActivityModel.ActivityId;
                }
            }
            else if (approvalResult == ApprovalAssignResult.Reject)
            {
                string warning;
                // The reject permission is checked again at submit. A refusal shows the warning
                // and returns null, which SubmitAssignment treats as a silent stop.
                if (!this.m_nextHandlerWapper.CanReject(out warning))
                {
                    this.View.ShowErrMessage(warning, "");
                    return operationResult;
                }
                assignContext.Target = this.m_nextHandlerWapper.RejectActivityModel.ActivityId;
                assignContext.NextActHandler = nextActHandler;
            }

            //先处理加签
            Dictionary<string, AddsignContext> addsignContextDict = this._addsignContextDict;
            // Addsigns run first, in dictionary order. One succeeds only when it returns at least
            // one result and none of them failed, so an empty collection counts as failure. The
            // first failure becomes a failed operationResult carrying its results and ends the
            // loop.
            if (addsignContextDict != null)
            {
                foreach (KeyValuePair<string, AddsignContext> pair in addsignContextDict)
                {
                    AddsignContext addsignContext = pair.Value;
                    if (addsignContext == null)
                    {
                        continue;
                    }
                    OperateResultCollection addsignResults = AssignmentServiceHelper.AddsignAssignment(this.Context, addsignContext.AssignId, addsignContext.AddReceiverList, addsignContext.AddsignType, addsignContext.Disposition);
                    if (addsignResults.Count > 0 && !addsignResults.Any(p => !p.SuccessStatus))
                    {
                        continue;
                    }
                    operationResult = new OperationResult() { IsSuccess = false };
                    foreach (OperateResult item in addsignResults)
                    {
                        operationResult.OperateResult.Add(item);
                    }
                    break;
                }
            }
            // The approval itself is submitted only when no addsign failed.
            if (operationResult == null || operationResult.IsSuccess)
            {
                operationResult = ApprovalAssignmentServiceHelper.SubmitApprovalItem(this.Context, assignContext);
            }
            return operationResult;
        }

        /// <summary>
        /// 获取单据界面
        /// </summary>
        /// <returns></returns>
        protected virtual IDynamicFormView GetBillView()
        {
            IDynamicFormView result = null;
            // With no bill page id, which is the case before GetBillShowParameter runs, null is
            // returned.
            if (!string.IsNullOrWhiteSpace(this._billPageId))
            {
                result = this.View.GetView(this._billPageId);
            }
            return result;
        }

        /// <summary>
        /// 单据相关菜单计算
        /// </summary>
        /// <param name="barItemKey"></param>
        private void BillProcess(string barItemKey)
        {
            // Only keys not starting with "tbWF" (case-insensitive) are bill commands. They are
            // clicked on the embedded bill's main bar, and the action is sent to that page.
            if (barItemKey.StartsWith("tbWF", StringComparison.OrdinalIgnoreCase) == false)  //提交按钮
            {
                IDynamicFormView billView = this.View.GetView(this._billPageId);
                if (billView != null)
                {
                    ((IDynamicFormViewService)billView).MainBarItemClick(barItemKey);
                    this.View.SendDynamicFormAction(billView);
                }
            }
        }

        /// <summary>
        ///  显示具体操作按钮
        /// </summary>
        /// <param name="isProcess">业务单据流程状态：True、正在办理</param>
        private void SetMainBarMenu(bool isProcess)
        {
            object oId = this.View.OpenParameter.GetCustomParameter("CasePageId");
            // Toolbar visibility is set only when not hosted. In SSO sessions the resize button is
            // hidden, and SetBillBarMenu then applies the activity control settings to the
            // toolbar.
            if (oId == null)
            {
                this.View.GetMainBarItem("tbWFSubmit").Visible = isProcess;
                this.View.GetMainBarItem("tbWFForward").Visible = isProcess;
                this.View.GetMainBarItem("tbWFAddsign").Visible = isProcess;
                this.View.GetMainBarItem("tbWFPassRound").Visible = isProcess;

                if (IsOpenBySSO)
                {
                    this.View.GetMainBarItem(Const_tbResize).Visible = false;
                }
                SetBillBarMenu(this.ElementControl, this._policy.ObjectTypeId, "tbWFSubmit");
               }
             }

        /// <summary>
        /// 获取显示单据的所有参数
        /// </summary>
        /// <returns></returns>
        private BillShowParameter GetBillShowParameter()
        {
            // Fails with a WorkflowException when the policy has no object type id, before any
            // page id is assigned.
            if (string.IsNullOrWhiteSpace(this._policy.ObjectTypeId))
            {
                string msg = ResManager.LoadKDString("单据变量取值为空，请检查流程对应审批节点的设计。", "002523030026571", SubSystemType.WF);
                throw new WorkflowException(msg);
            }
            BillShowParameter showParameter = new BillShowParameter();
            // Each call creates a new page id, which GetBillView and BillProcess use from then on.
            this._billPageId = Guid.NewGuid().ToString();
            showParameter.PageId = this._billPageId;

            showParameter.FormId = this._policy.ObjectTypeId;  //业务对象Id(单据Id)
            showParameter.PKey = this._policy.KeyValue;  //单据Id;
            showParameter.Status = _formStatus;  //单据加载类型(新增或加载)
            // A layout from the activity control settings is used only if it is still among the
            // bill's layouts; otherwise the layout follows the bill type of the record.
            if (this.ElementControl != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.ElementControl.LayoutId))
            {
                //获取单据类型下所有布局信息
                List<EnumItem> lstLayout = BusinessDataServiceHelper.GetFormAllLayoutView(this.Context,
                    new FluidFormArgs(this._policy.ObjectTypeId, 0));
                if (!ListUtils.IsEmpty(lstLayout) && lstLayout.Any(lv => lv.EnumId == this.ElementControl.LayoutId))
                {
                    //防止没有布局、布局被删除时无法打开
                    showParameter.LayoutId = this.ElementControl.LayoutId;
                }
            }
            // 如果流程面板没有指定单据视图布局样式，则按单据类型取布局
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(showParameter.LayoutId) && this._policy != null)
            {
                FormMetadata formMeta =
                    Kingdee.BOS.ServiceHelper.MetaDataServiceHelper.GetFormMetaData(this.View.Context,
                        this._policy.ObjectTypeId);
                showParameter.LayoutId = WorkflowPlugInHelper.GetLayoutByBillType(this.View.Context, formMeta, this._policy.KeyValue);
            }
          
            showParameter.OpenStyle.ShowType = ShowType.Embed;  //内嵌显示类型
            showParameter.OpenStyle.TagetKey = Const_FPanelBill;  //打开的目标区域标识 
            // The bill receives the workflow-handled flag, the template detail, version and
            // activity ids of this assignment, and the activity instance.
            showParameter.CustomParams.Add("workflowHandled", "1");
            long templateDetailId; string verId; int activityId;
            AssignmentServiceHelper.GetActCfgByAssignId(this.Context, this._currentAssignId, out templateDetailId, out verId, out activityId);
            showParameter.CustomParams.Add("TemplateDetailId", templateDetailId.ToString());
            showParameter.CustomParams.Add("VerId", verId);
            showParameter.CustomParams.Add("ActivityId", activityId.ToString());
            showParameter.CustomComplexParams.Add("_WfActivityInstance_", this._activityInstance);
            showParameter.CustomParams.Add("WF_AssignmentOpenAttach", "true");
            //增加流式布局的参数【FluidFormSetting Param】
            DynamicObject dyFluidSet = SetFluidSettingsEnable();
            // Fluid settings are set only when SetFluidSettingsEnable returns a record, which
            // happens only on H5 clients.
            if (dyFluidSet != null)
            {
                showParameter.FluidSettings = dyFluidSet;
            }
            return showParameter;
        }

        /// <summary>
        /// 设置流式布局settings参数 - GET
        /// </summary>
        /// <returns></returns>
        private DynamicObject SetFluidSettingsEnable()
        {
            // Returns the workflow fluid-layout settings record for this bill type on H5 clients,
            // with its Enable value set to false. It returns null on other clients, when no record
            // exists, when the settings metadata is missing, or when loading throws, in which case
            // the error is logged.
            if (this.Context.ClientType != ClientType.H5)
            {
                //目前只有H5标准配置流式布局
                return null;
            }

            FluidSetingFormData setDy = new FluidSetingFormData()
            {
                FormId = this._policy.ObjectTypeId,
                FormLayoutId = "",
                FormListId = "",
                BizType = FormConst.FORMTYPE_BILL  //单据类型
            };
            FluidSettingArgs argDefault = setDy.GetArgument(false);
            argDefault.ApplyTo = FluidSettingApplyTo.WorkFlow;
            //获取设置流式布局的主键主键
            string dyFluidId = BusinessDataServiceHelper.GetFluidSettingsId(this.Context, argDefault);
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(dyFluidId))
            {
                //不存在设置流式布局单据
                return null;
            }

            //加载设置流式布局的单据
            FormMetadata fluidFormMeta = FormMetaDataCache.GetCachedFormMetaData(this.Context, FormConst.BOS_FLUIDFORMSETTINGS_ID);
            if (fluidFormMeta == null)
            {
                return null;
            }
            DynamicObject dySetFluids;
            try
            {
                dySetFluids = BusinessDataServiceHelper.LoadSingle(this.Context, dyFluidId, fluidFormMeta.BusinessInfo);
                // Enable is changed only on the loaded object; nothing is saved here.
                dySetFluids["Enable"] = false;
                return dySetFluids;
            }
            catch (System.Exception ex)
            {
                Logger.Error("AssignmentDeal", "获取流式布局失败！", ex);
                return null;
            }
        }

        /// <summary>
        /// 设置能否直接修改和处理人
        /// </summary>
        private void SetItemEnable(bool enable)
        {
            // Enables or disables the result radio and the next-handler field through the named
            // style "statueControl".
            this.View.StyleManager.SetEnabled(KEY_AssignResultGroup, "statueControl", enable);
            this.View.StyleManager.SetEnabled(NEXTACTHANDLER_KEY, "statueControl", enable);
        }

        /// <summary>
        /// 获取用户的岗位
        /// </summary>
        private void InitPostId()
        {
            // Loads the user's valid posts for this assignment once, then sorts them so the user's
            // first posts lead. OrderBy on a bool is stable and false sorts first. Example: posts
            // A, B, C with first post B become B, A, C.
            if (this._posts == null)
            {
                this._posts = ParticipantHelper.GetValidPosts(this.View.Context, this._policy.AssignId);
            }

            //按用户首要岗位优先排序
            var firstPosts = WorkflowParticipantServiceHelper.GetFirstPost(this.View.Context, this.View.Context.UserId).ToList();
            this._posts = _posts.OrderBy(p => !firstPosts.Any(fp => fp.Key == p.Key)).ToList();

            // With several posts, the post dialog opens only when the process involves posts and
            // the selector option is on; otherwise the first post is used. The dialog path returns
            // without recomputing handlers, which SelectPost's callback does instead.
            if (this._posts.Count > 1)
            {
                bool containsPostRelation = HasPostRelation(this.m_nextHandlerWapper.ActivityDefine, this.m_nextHandlerWapper.ProcessDefine);
                bool isShowPostSelectForm = WorkflowParticipantServiceHelper.IsShowApprovalPostSelect(this.View.Context, _policy.AssignId);
                //1、工作流中包含岗位参与者或变量 且 岗位选择框已勾选时
                if (containsPostRelation && isShowPostSelectForm)
                {
                    this.SelectPost(); //多岗位弹出选择界面
                    return;
                }
                else
                {
                    this.PostId = this._posts[0].Key;
                    this.ReSetNextActHandler();
                    return;
                }
            }
            else if (this._posts.Count == 1)
            {
                // A single post is taken directly. With none, the user's first post is used if
                // there is one; otherwise PostId keeps its value.
                this.PostId = this._posts[0].Key;
            }
            //如果用户在设置的_posts中无岗位，则取其首要岗位
            else if (firstPosts.Any())
            {
                PostId = firstPosts[0].Key;
            }
            ReSetNextActHandler();
        }

        /// <summary>
        /// 选择岗位
        /// </summary>
        private void SelectPost()
        {
            // An empty or missing reply leaves PostId unchanged and handlers are not recomputed.
            // Otherwise the chosen post id is applied and the handlers are recomputed.
            ParticipantHelper.ShowPostListForm(View, _posts, (postResult) =>
            {
                if (postResult.ReturnData == null || postResult.ReturnData.ToString() == "")
                {
                    return;
                }

                this.PostId = Convert.ToInt32(postResult.ReturnData);
                this.ReSetNextActHandler();
            }
                );
        }

        /// <summary>
        /// 重设下一环节处理人
        /// </summary>
        private void ReSetNextActHandler()
        {
            // Locks the field when the wrapper forbids specifying handlers. In non-control mode
            // the default handlers are recomputed for the current post; in control mode the field
            // keeps its value.
            if (!this.m_nextHandlerWapper.CanSpecifyNextHandle)
            {
                this.EnableNextActHandler(false);
            }
            if (!this._nextHandlerControl) //执行模式，重设下一环节处理人
            {
                string result = this.InitNextHandler();
                this.RefreshNextActHandler(result);
            }
        }

        private void InitOriginalUserIds(ApprovalAssignResult result)
        {
            // Records the first-proposed users for each result only once. For Consent, every
            // SpecifyNextList activity is stored, then jump activities not already present. For
            // Reject, every reject candidate is stored; other results store an empty map. Activity
            // ids must be unique within SpecifyNextList and within RejectPersonModelList, since
            // Dictionary.Add throws on a repeat.
            Dictionary<int, List<string>> dictIds;
            if (!this.dictOriginalUserIds.TryGetValue(result, out dictIds))
            {
                //初始化默认值
                dictIds = new Dictionary<int, List<string>>();
                if (result == ApprovalAssignResult.Consent)
                {
                    foreach (var model in this.m_nextHandlerWapper.SpecifyNextList.ModelList)
                    {
                        List<string> ids = new List<string>();
                        foreach (var m in model.UserList)
                        {
                            ids.Add(m.Id);
                        }
                        dictIds.Add(model.ActivityId, ids);
                    }
                    foreach (var model in this.m_nextHandlerWapper.JumpActivityModelList.ModelList)
                    {
                        if (!dictIds.Keys.Contains(model.ActivityId))
                        {
                            //SpecifyNextList未必一定存储全量节点，直接存储兼容节点
                            List<string> ids = new List<string>();
                            foreach (var m in model.UserList)
                            {
                                ids.Add(m.Id);
                            }
                            dictIds.Add(model.ActivityId, ids);
                        }
                    }
                }
                else if (result == ApprovalAssignResult.Reject)
                {
                    foreach (var model in this.m_nextHandlerWapper.RejectPersonModelList.ModelList)
                    {
                        List<string> ids = new List<string>();
                        foreach (var m in model.UserList)
                        {
                            ids.Add(m.Id);
                        }
                        dictIds.Add(model.ActivityId, ids);
                    }
                }
                this.dictOriginalUserIds.Add(result, dictIds);
            }
        }

        /// <summary>
        /// 构建提交下一环节处理人的业务参数 - 审批流重写
        /// </summary>
        protected override bool BuildCheckNextHandlerArgs(out Process processDefine, out Activity activityDefine, out Dictionary<int, IList<UserMember>> dicNext)
        {
            // Gives the base next-handler check the process, the activity and the handlers. Only
            // Consent returns true, with handlers that include activities without users; a null
            // radio or any other result returns false with an empty dictionary.
            processDefine = this.m_nextHandlerWapper.ProcessDefine;
            activityDefine = this.m_nextHandlerWapper.ActivityDefine;
            dicNext = new Dictionary<int, IList<UserMember>>();

            object value = this.Model.GetValue(KEY_AssignResultGroup);
            if (value == null)
            {
                return false;
            }
            ApprovalAssignResult resultGroup = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), value.ToString());
            if (resultGroup != ApprovalAssignResult.Consent)
            {
                return false;
            }

            dicNext = this.GetNextActHandler(resultGroup, true);

            return true;
        }

        protected void DisplayNextActHandler()
        {
            // Every result change drops an earlier picker confirmation. Non-control mode
            // recomputes defaults; control mode clears the field so the user must pick, except
            // that ConsentByReview counts as already set so SubmitValidate does not block it.
            // _dicSetNextActHandler is not cleared here.
            this._isSetNextHandler = false;
            if (!this._nextHandlerControl) //执行模式，重设下一环节处理人
            {
                string val = this.InitNextHandler();
                this.RefreshNextActHandler(val);
            }
            else
            {
                if (this.GetApprovalAssignResult() == ApprovalAssignResult.ConsentByReview)
                {
                    this._isSetNextHandler = true;
                }
                this.View.Model.SetValue(NEXTACTHANDLER_KEY, "");
            }

            this.SetActivityControl();
        }

        /// <summary>
        /// 获取下一环节处理人
        /// </summary>
        /// <param name="result"></param>
        /// <param name="getEmptyList"></param>
        /// <returns></returns>
        private Dictionary<int, IList<UserMember>> GetNextActHandler(ApprovalAssignResult result, bool getEmptyList = false)
        {
            // Consent asks the wrapper, passing the getEmptyList flag; Reject uses the reject
            // policy's handlers; any other result yields an empty dictionary.
            Dictionary<int, IList<UserMember>> nextHandler = new Dictionary<int, IList<UserMember>>();
            switch (result)
            {
                case ApprovalAssignResult.Consent:
                    nextHandler = this.m_nextHandlerWapper.GetConsentNextHandler(getEmptyList);
                    break;
                case ApprovalAssignResult.Reject:
                    nextHandler = this.m_nextHandlerWapper.GetRejectPolicyNextHandler();
                    break;
                default:
                    break;
            }
            return nextHandler;
        }

        /// <summary>
        /// 获取“同意”情况下的下一环节处理人
        /// </summary>
        /// <returns></returns>
        private string GetConsentNextActHandlerValue()
        {
            // Builds "[activity]users" for each model that has users, joined with ';', and removes
            // the trailing ';'. Example: activities A and B with user text x and y give
            // "[A]x;[B]y". Each model gets its own dictAssign.
            string returnValue = "";
            List<NextPersonModel> actHandler = this.GetNextPersonModel();
            foreach (NextPersonModel item in actHandler)
            {
                Dictionary<string, string> dictAssign = new Dictionary<string, string>();
                string temp = this.DistinctUserMember(dictAssign, item.SelectUserList);
                if (!string.IsNullOrWhiteSpace(temp))
                {
                    returnValue = string.Format("{0}[{1}]{2};", returnValue, item.ActivityName, temp);
                }
            }
            return returnValue.TrimEnd(';');
        }

        /// <summary>
        /// 获取“拒绝”情况下的下一环节处理人
        /// </summary>
        /// <returns></returns>
        private string GetRejectNextActHandler()
        {
            // Formats the reject target. RejectTo shows the activity's default handlers; other
            // policies show the user-selected ones. RejectActivityModel must be set, and an empty
            // user text yields an empty string.
            string returnValue = "";
            Dictionary<string, string> dictAssign = new Dictionary<string, string>();
            string temp = "";

            if (this.m_nextHandlerWapper.RejectActivityModel.RejectPolicy == RejectPolicy.RejectTo)
            {
                temp = this.DistinctUserMember(dictAssign, this.m_nextHandlerWapper.RejectActivityModel.ActHandlerList);
            }
            else
            {
                temp = this.DistinctUserMember(dictAssign, this.m_nextHandlerWapper.RejectActivityModel.SelectUserList);
            }

            if (!string.IsNullOrWhiteSpace(temp))
            {
                string nextActName = this.m_nextHandlerWapper.RejectActivityModel.ActivityName[Context.UserLocale.LCID];
                returnValue = string.Format("[{0}]{1}", nextActName, temp);
            }
            return returnValue;
        }

        /// <summary>
        /// 获取下一环节处理人模型集合
        /// </summary>
        /// <returns></returns>
        private List<NextPersonModel> GetNextPersonModel()
        {
            // Consent returns the chosen jump model alone if there is one, otherwise the
            // specify-next models. Reject returns all reject candidates. Review and automatic
            // consent return an empty list.
            ApprovalAssignResult actionType = this.GetApprovalAssignResult();
            List<NextPersonModel> actHandler = new List<NextPersonModel>();
            switch (actionType)
            {
                case ApprovalAssignResult.Consent:
                    if (this.m_nextHandlerWapper.JumpActivityModel != null)
                    {
                        actHandler.Add(this.m_nextHandlerWapper.JumpActivityModel);
                    }
                    else
                    {
                        actHandler = this.m_nextHandlerWapper.SpecifyNextList.ModelList;
                    }
                    break;
                case ApprovalAssignResult.Reject:
                    actHandler = this.m_nextHandlerWapper.RejectPersonModelList.ModelList;
                    break;
                case ApprovalAssignResult.ConsentByReview://批阅
                    break;
                case ApprovalAssignResult.AutoConsent://自动同意
                    break;
            }
            return actHandler;
        }

        private string ParticipantTypeStr(IMember member)
        {
            // Maps a member to its localized participant-type label, testing the types in this
            // order. A member of any other type gives an empty string.
            if (member is UserMember)
            {
                return ResManager.LoadKDString("用户", "002523030015901", SubSystemType.WF);
            }
            else if (member is DepartmentMemeber)
            {
                return ResManager.LoadKDString("部门", "002523030015904", SubSystemType.WF);
            }
            else if (member is PostMemeber)
            {
                return ResManager.LoadKDString("岗位", "002523030015907", SubSystemType.WF);
            }
            else if (member is RoleMember)
            {
                return ResManager.LoadKDString("角色", "002523030015910", SubSystemType.WF);
            }
            else if (member is StaffMember)
            {
                return ResManager.LoadKDString("职员", "002523030015913", SubSystemType.WF);
            }
            else if (member is ReportLineMemeber)
            {
                return ResManager.LoadKDString("汇报关系", "002523030015916", SubSystemType.WF);
            }
            else if (member is VariableMember)
            {
                return ResManager.LoadKDString("流程变量", "002523030015919", SubSystemType.WF);
            }
            return "";
        }

        #endregion

    }
}
