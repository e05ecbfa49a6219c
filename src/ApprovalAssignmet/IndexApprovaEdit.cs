/*
 * Handles one approval assignment in a dynamic form. OnInitialize reads the AssignId and Status
 * open parameters, loads the assignment policy and builds a NextHandleWrapper, which later steps
 * consult for the activity and process definitions, save permission, reject target and reject
 * handler lists. After data binding the form checks that the policy has an object type and picks
 * the handling post. SubmitValidate may save the underlying bill first. SubmitAssignment fills the
 * approval item with the chosen result and comment, builds an ApprovalAssignmentContext, sends it
 * to the approval-flow or the generic assignment service, and closes the view on full success. The
 * opinion F7 filter is built from the same assignment's business record, bill type, privacy flag
 * and result type.
 */
using Kingdee.BOS;
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.BarElement;
using Kingdee.BOS.Core.Metadata.ControlElement;
using Kingdee.BOS.Core.Metadata.EntityAppearance;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Mobile.ServiceHelper;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.ConfigEntityElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Extends;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Template.Config;
using Kingdee.BOS.Workflow.PlugIns;
using Kingdee.BOS.Workflow.PlugIns.ExtPluginHelper;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.WorkflowMember;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    /// <summary>
    /// 工作流单据审批动态表单插件
    /// </summary>
    [HotUpdate]
    public class IndexApprovaEdit : AssignApprovalBaseEditSingle
    {
        /// <summary>
        /// Guards the lazy load in ElementControl. Once it is cleared, the cached value is returned
        /// even if it is null, so the service is queried at most once per form instance.
        /// </summary>
        private bool _isFirstRead = true;

        /// <summary>
        /// Set from the AssignId open parameter in OnInitialize. Every service call here keys on
        /// it, so nothing that uses it can run meaningfully before OnInitialize.
        /// </summary>
        private string _assignId;
        /// <summary>
        /// 根据审批中心打开，传入的待办状态
        /// </summary>
        private ApprovalItemStatus _assignStatus;
        /// <summary>
        /// 控制要素的缓存
        /// </summary>
        private ElementControlCollection _elementControl;

        /// <summary>
        /// Built in OnInitialize from the assignment id. It is read by validation, submission, menu
        /// setup and post selection.
        /// </summary>
        internal NextHandleWrapper m_nextHandlerWapper;

        /// <summary>
        /// The first read caches its result for good, so it must not be read before OnInitialize
        /// sets _assignId.
        /// </summary>
        private ElementControlCollection ElementControl
        {
            get
            {
                if (_isFirstRead)
                {
                    _elementControl = WorkflowTemplateServiceHelper.GetActivityControlByAssignId(this.View.Context, _assignId);
                    _isFirstRead = false;
                }
                return _elementControl;
            }
        }

        /// <summary>
        /// 视图初始化事件，获取表单参数
        /// </summary>
        /// <param name="e"></param>
        /// <remarks>表单插件可强制转换为视图基础事件参数</remarks>
        public override void OnInitialize(Kingdee.BOS.Core.DynamicForm.PlugIn.Args.InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // ToString is called directly on the parameter value, so a null AssignId value throws
            // here.
            _assignId = e.Paramter.GetCustomParameter("AssignId").ToString();
            // _policy is inherited state. It is read later by AfterBindData, SetMainBarMenu,
            // InitPostId, SubmitAssignment and BuildAssignmentContext.
            _policy = AssignmentServiceHelper.GetApprovalAssignByAssignId(this.Context, _assignId);

            object status = this.View.OpenParameter.GetCustomParameter("Status");
            // The Status text must match an ApprovalItemStatus name, or Enum.Parse throws. The
            // value later decides whether the deal button can show and which process instance the
            // details panel loads.
            _assignStatus = (ApprovalItemStatus)Enum.Parse(typeof(ApprovalItemStatus), status.ToString());
            m_nextHandlerWapper = new NextHandleWrapper(_assignId, this.Context);
        }

        /// <summary>
        /// 数据绑定完成后事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            // The form stops with an exception, before post selection and base binding, when the
            // policy has no object type. Saving, menu setup and context building all load metadata
            // by that id.
            if (string.IsNullOrWhiteSpace(_policy.ObjectTypeId))
            {
                //单据变量取值为空，请检查流程对应审批节点的设计。
                string message = ResManager.LoadKDString("单据变量取值为空，请检查流程对应审批节点的设计。", "002523030026571", SubSystemType.BOS);
                throw new WorkflowException(message);
            }
            // The post is chosen before the base binding. InitPostId may open a selection form
            // whose callback sets PostId only after the user answers.
            InitPostId();
            base.AfterBindData(e);
            this.View.GetControl("FRadioGroup").SetFocus();
        }

        #region 按钮事件
        /// <summary>
        /// 菜单项单击事件
        /// </summary>
        /// <param name="e"></param>
        /// <remarks>表单插件可强制转换为视图基础事件参数</remarks>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            // Only FSubmit is handled; other buttons do nothing here. Passing null leaves option
            // creation to later steps, which create a new option when none is given.
            if (StringUtils.EqualsIgnoreCase(e.Key, "FSubmit"))
            {//提交
                this.Submit(null);
            }
        }
        #endregion

        #region 意见列表
        /// <summary>
        /// 意见列表过滤
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);

            // Only the opinion field gets the custom filter. The assignment replaces any filter
            // text already on the parameter, including one set by the base call.
            if (e.FieldKey.EqualsIgnoreCase("FOpinionId"))
            {
                // The direct cast assumes the opinion list uses a ListRegularFilterParameter. Any
                // other type throws InvalidCastException.
                ListRegularFilterParameter param = (ListRegularFilterParameter)e.ListFilterParameter;
                param.Filter = GetF8OpinionFilter();
            }
        }

        /// <summary>
        /// 当对象类型为空或者为待办对应的单据类型时，允许查看
        /// </summary>
        /// <returns></returns>
        public string GetF8OpinionFilter()
        {
            // Builds SQL where text in three parts joined by "and": an object-type part, a privacy
            // part and an optional approval-type part.
            var sb = new StringBuilder();

            #region 对象类型
            // Each assignment id maps to one bracketed object-type condition, and the conditions
            // are joined with "or".
            var assignIds = new List<string> { _assignId };
            if (!assignIds.IsEmpty())
            {
                var clause = " or ";
                var andElements = assignIds.Select(assignId =>
                 {
                     // Takes the object type and key of the business record linked to the
                     // assignment's process instance through the process-to-business map table.
                     string sql = @"SELECT TOP 1 B.FOBJECTTYPEID, B.FKEYVALUE FROM T_WF_ASSIGN A
                                JOIN T_WF_PIBIMAP B ON A.FPROCINSTID = B.FPROCINSTID
                                WHERE A.FASSIGNID = @FASSIGNID";
                     var processBusinessInfo = DBServiceHelper.ExecuteDynamicObject(this.Context, sql, null, null, CommandType.Text, new SqlParam("FASSIGNID", KDDbType.String, assignId)).FirstOrDefault();
                     // With no mapped record the condition is (1 = 0). It survives the blank check
                     // below, so the whole filter matches no opinions at all, not even those with
                     // a blank object type.
                     if (processBusinessInfo == null)
                     {
                         return " (1 = 0) ";
                     }
                     var objectTypeId = processBusinessInfo["FOBJECTTYPEID"].ToString();
                     var objectValue = processBusinessInfo["FKEYVALUE"].ToString();
                     var billTypeId = "";
                     // Loads the form metadata and the bill itself so the bill type can be read.
                     // The bill type field holds a DynamicObject, and its Id is taken as the bill
                     // type id.
                     var form = MetaDataServiceHelper.GetFormMetaData(this.Context, objectTypeId);
                     var dataInfo = BusinessDataServiceHelper.LoadSingle(this.Context, objectValue, form.BusinessInfo.GetDynamicObjectType());
                     if (form.BusinessInfo != null)
                     {
                         var billTypeField = form.BusinessInfo.GetBillTypeField();
                         if (billTypeField != null)
                         {
                             var billType = dataInfo[billTypeField.PropertyName];
                             if (billType != null && billType is DynamicObject)
                             {
                                 billTypeId = ObjectUtils.Object2String((billType as DynamicObject)["Id"]);
                             }
                         }
                     }
                     string filter= "";
                     // With a bill type, opinions of this object type match when bound to that
                     // bill type or to a blank one. Without a bill type, only blank ones match.
                     // For example, object type OBJ with bill type BT gives FObjectTypeId = 'OBJ'
                     // and (FBillType = 'BT' or FBillType=' ').
                     if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(billTypeId))
                     {
                         filter = string.Format(" FObjectTypeId = '{0}' and (FBillType = '{1}' or FBillType=' ' )", objectTypeId, billTypeId);
                     }
                     else
                     {
                         filter = string.Format(" FObjectTypeId = '{0}' and  FBillType=' ' ", objectTypeId);
                     }
                     // Both branches above set a non-empty filter, so it is wrapped to also accept
                     // opinions whose object type is blank.
                     if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(filter))
                     {
                         filter = string.Format(" FObjectTypeId = ' ' " );
                     }
                     else
                     {
                         filter = string.Format(" (FObjectTypeId = ' ' or ({0}))", filter);
                     }
                     return filter;
                 });

                // Blank conditions are dropped before joining. If nothing remains, the filter
                // falls back to blank-object-type opinions only.
                var whereClause = string.Join(clause, andElements.Select(r => r).Where(r => !string.IsNullOrWhiteSpace(r)).ToArray());
                if (!string.IsNullOrWhiteSpace(whereClause))
                {
                    sb.AppendFormat(" ({0}) ", whereClause);
                }
                else
                {
                    sb.Append("(FObjectTypeId = ' ')");
                }
            }
            else
            {
                sb.Append("(FObjectTypeId = ' ')");
            }
            #endregion
            #region 私有意见
            // Public opinions are offered to everyone and private ones only to their creator. The
            // user id is inserted as an unquoted number.
            sb.AppendFormat(" and (FIsPrivate='0' or (FIsPrivate='1' and FCreatorId = {0}))", this.View.Context.UserId);
            #endregion
            #region 根据结果类型过滤
            var resultType = GetAssignResultType();
            // With no specific result chosen (Agree), opinions of every approval type are
            // offered. Otherwise only those matching the chosen result's type are offered.
            if (resultType != AssignResultApprovalType.Agree)
            {
                // The result type's integer value is compared as quoted text against
                // FApprovalType.
                sb.AppendFormat(" and FApprovalType = '{0}' ", (int)resultType);
            }
            #endregion
            return sb.ToString();
        }
        #endregion

        #region 审批结果
        /// <summary>
        /// 设置单选框(审批结果)
        /// </summary>
        private void AddRadioControl()
        {
            // Builds one radio appearance per entry of the inherited _optionList, in list order,
            // and adds them to FPanelResult as one layout. The running index sets each button's
            // horizontal position.
            var cont = this.View.GetControl<Container>("FPanelResult");

            var layoutInfo = new LayoutInfo();
            int index = 0;
            foreach (var pair in _optionList)
            {
                var appearance = this.CreateRadioControl(pair.Item1, pair.Item2, index);
                layoutInfo.Add(appearance);
                index++;
            }
            cont.AddControls(layoutInfo);
        }

        private Kingdee.BOS.Core.Metadata.FieldElement.RadioFieldAppearance CreateRadioControl(string radioKey, string caption, int itemIndex)
        {
            // Every button sits on the same row, 5 from the top. Position and size are set only
            // for the current user's locale.
            int top = 5;
            int lcid = this.Context.UserLocale.LCID;

            var rf = new Kingdee.BOS.Core.Metadata.FieldElement.RadioField(radioKey);
            rf.EnumValue = radioKey;
            // Each radio carries its own key as its enum value and names FResult as the field it
            // controls. FireUpdateEvent is set to 1 on each of them.
            rf.ControlFieldKey = "FResult";
            rf.FireUpdateEvent = 1;

            var ra = new Kingdee.BOS.Core.Metadata.FieldElement.RadioFieldAppearance();
            ra.Key = radioKey;
            ra.Caption = new LocaleValue(caption);
            ra.Container = "FPanelResult";
            ra.Field = rf;
            ra.Top[lcid] = top.ToString();
            // Buttons are 100 wide and placed 125 apart starting at 16. Index 0 sits at 16, index
            // 1 at 141 and index 2 at 266, leaving a gap of 25 between them.
            int left = 16 + 125 * itemIndex;
            ra.Left[lcid] = left.ToString();
            ra.Height[lcid] = "20";
            ra.Width[lcid] = "100";
            return ra;
        }


        private void InitGroupItems()
        {
            // Builds the FResult store as an array of [key, caption] pairs, one per option in list
            // order. For example, two options give [[key1, caption1], [key2, caption2]].
            var d1 = new JSONArray();
            foreach (var pair in _optionList)
            {
                var d2 = new JSONArray();
                d2.Add(pair.Item1);
                d2.Add(pair.Item2);
                d1.Add(d2);
            }
            this.View.GetControl("FResult").SetCustomPropertyValue("store",d1);
        }
        #endregion

        #region SUBMIT
        /// <summary>
        /// Overridden with no body, so this form shows nothing for the bill.
        /// </summary>
        protected override void ShowApprovalBill()
        {
        }

        /// <summary>
        /// Loads the process instance for the assignment and its status, then embeds
        /// WF_D_ActivityDetails_Index in FPanelResult with its menu hidden.
        /// </summary>
        protected override void ShowOthers()
        {
            // 显示流转明细
            string procInstId = AssignmentServiceHelper.GetPrcInstByAssignId(this.View.Context, _assignId, _assignStatus);
            DynamicFormShowParameter param = new DynamicFormShowParameter();
            param.FormId = "WF_D_ActivityDetails_Index";
            param.CustomParams.Add("procInstId", procInstId);
            param.CustomParams.Add("hideMenu", true.ToString());
            param.OpenStyle.TagetKey = "FPanelResult";
            param.OpenStyle.ShowType = ShowType.InContainer;
            this.View.ShowForm(param);

            IDynamicFormView mainPage = this.View.GetView(FormConst.MainPageId);
            // A missing main page, business info or form counts the same as a
            // non-BOS_MainConsoleSutra page, so the toolbar is set. Any _formStatus other than
            // VIEW counts as processing.
            if (mainPage == null ||
                mainPage.BusinessInfo == null ||
                mainPage.BusinessInfo.GetForm() == null ||
                !StringUtils.EqualsIgnoreCase(FormIdConst.BOS_MainConsoleSutra, mainPage.BusinessInfo.GetForm().Id))
            {
                SetMainBarMenu(_formStatus != OperationStatus.VIEW);
            }
        }

        /// <summary>
        /// Submit shows only when processing. Deal shows only when not processing and the item is
        /// still Processing. For example, VIEW with a Processing item shows deal only, and VIEW
        /// with any other status shows neither button.
        /// </summary>
        private void SetMainBarMenu(bool isProcess)
        {
            // 设置工具栏 
            this.View.GetMainBarItem("tbWFSubmit").Visible = isProcess;
            if (_assignStatus == ApprovalItemStatus.Processing)
            {
                this.View.GetMainBarItem("tbWFDeal").Visible = !isProcess;
            }
            else
            {
                this.View.GetMainBarItem("tbWFDeal").Visible = false;
            }
            if (isProcess)
            {
                // 菜单项进度控制与单据界面的进度控制属于同一流程
                var menuControl = this.View.GetMainMenu();
                // The bill form's menu is looked up through _policy.ObjectTypeId and passed, with
                // the cached ElementControl and tbWFSubmit, to SetDynamicBarItem.
                var mainObjectFormMetadata = MetaDataServiceHelper.GetFormMetaData(this.View.Context, _policy.ObjectTypeId);
                BarDataManager objMenu = mainObjectFormMetadata.GetLayoutInfo().GetFormAppearance().Menu;
                WorkflowPlugInHelper.SetDynamicBarItem(menuControl, ElementControl, objMenu, "tbWFSubmit");
            }
        }
        /// <summary>
        /// 审批提交前校验
        /// </summary>
        /// <returns></returns>
        protected override bool SubmitValidate(OperateOption option = null)
        {
            // The result type chosen on the form goes to the permission check. A non-null
            // OperateResult means processing is refused: its message is shown with a localized
            // prefix and validation fails.
            AssignResultApprovalType arType = GetAssignResultType();
            OperateResult opResult = AssignmentServiceHelper.IsAllowProecss(this.Context, this.Context.UserId, _assignId, false, arType);
            if (opResult != null)
            {
                string text = ResManager.LoadKDString("待办任务提交失败", "002406030017293", SubSystemType.BOS);
                text = text + " : " + opResult.Message;
                this.View.ShowErrMessage(opResult.Message, text);

                return false;
            }


            // Starts as success, so when no save is needed the result check below passes without
            // any save taking place.
            IOperationResult result = new OperationResult { IsSuccess = true };

            var actionEvents = m_nextHandlerWapper.ActivityDefine.ActionEvents;
            var actDef = m_nextHandlerWapper.ActivityDefine;

            if (option == null)
            {
                option = OperateOption.Create();
            }
            var operate = option;
            // When an earlier round set IgnoreSaveWarning, a copy of the option is made with
            // warnings ignored. The caller's option keeps its own flags while this save skips the
            // warnings.
            if (operate.ContainsVariable("IgnoreSaveWarning") && operate.GetVariableValue<bool>("IgnoreSaveWarning"))
            {
                operate = option.Copy();
                OperateOptionUtils.SetIgnoreWarning(operate, true);
            }

            // 增加提交前校验
            if (actDef is ManualOperationActivity)
            {// 手工处理
                // Manual activities save the bill only when the wrapper allows saving; the
                // selected result plays no part.
                if (m_nextHandlerWapper.ActivityCanSave)
                {   // 可执行保存动作             
                    result = SaveBillByAssignId(this.Context, _assignId, operate);
                }
            }
            else
            {
                // Other activities save only when the first ApprovalAction's configured results
                // include the selected result and that result's bSave equals Allow.
                if (actionEvents != null && actionEvents.Count > 0)
                {   // 包含事件
                    var action = actionEvents.Where(p => p is ApprovalAction).ToList();
                    if (action != null && action.Count > 0)
                    {
                        var approvalAction = (ApprovalAction)action[0];
                        IEnumerable<AssignResult> results = approvalAction.Actions.GetConstValue<IEnumerable<AssignResult>>();
                        if (results != null)
                        {
                            var selectedValue = this.View.Model.GetValue(this.KEY_AssignResultGroup);
                            if (selectedValue != null)
                            {
                                string strValue = selectedValue.ToString();
                                var selected = results.Where(p => p.Id == strValue).FirstOrDefault();
                                if (selected != null && selected.bSave == (int)AssignResultSave.Allow)
                                {// 保存前先保存单据
                                    operate.SetVariableValue("_IsWFInvokeFlag_", true);
                                    result = SaveBillByAssignId(this.Context, _assignId, operate);
                                }
                            }
                        }
                    }
                }
            }

            // SaveBillByAssignId returns null when the assignment cannot be found, and that counts
            // as passing validation.
            if (result == null)
            {
                return true;
            }

            // On an interactive result the callback resubmits. The first time, it adds
            // IgnoreSaveWarning and turns ignore-warning off on that option. When the option then
            // returns to SubmitValidate, the copy logic above ignores the warnings on the save.
            return WorkflowPlugInHelper.CheckOperationResult(this.View, result, option, (formresult, interactionResult, opOption) =>
            {
                if (opOption != null && !opOption.ContainsVariable("IgnoreSaveWarning"))
                {   // 添加校验标志位
                    opOption.SetVariableValue("IgnoreSaveWarning", true);
                    OperateOptionUtils.SetIgnoreWarning(opOption, false);
                }
                Submit(opOption);
            });
        }


        /// <summary>
        /// Reads the item again by _approvalItemId along with the FRadioGroup choice, then resolves
        /// the type through the inherited overload using the activity definition.
        /// GetF8OpinionFilter and SubmitValidate both rely on it.
        /// </summary>
        private AssignResultApprovalType GetAssignResultType()
        {
            var handleItem = AssignmentServiceHelper.GetApprovalItemById(this.View.Context, _approvalItemId);
            string result = Convert.ToString(this.Model.GetValue("FRadioGroup"));
            var activity = m_nextHandlerWapper.ActivityDefine;
            var type = GetAssignResultType(handleItem, result, activity);
            return type;
        }

        protected override void SubmitAssignment(int? postId, OperateOption option = null)
        {
            // 处理待办任务

            //根据待办ID获取待办任务（根据待办ID获取，避免当一个人存在一个人兼多个岗位时，还能根据岗位获取到待办任务）
            var approvalItem = AssignmentServiceHelper.GetApprovalItemById(this.View.Context, _approvalItemId);
            if (approvalItem == null)
            {
                //获取不到待办任务，说明这个待办任务已经处理完了，但是界面没有关闭
                //待办任务所在的流程实例不在运行中，不能进行处理！
                this.View.ShowErrMessage(ResManager.LoadKDString("待办任务所在的流程实例不在运行中，不能进行处理！", "002406030017296", SubSystemType.BOS));

                return;
            }
            // The post given by the caller is set on the item before anything else is checked.
            approvalItem.ReceiverPostId = postId;
            // 获取下拉框中的选择结果
            object result = this.Model.GetValue("FRadioGroup");
            // With no chosen result, submission stops silently. The item changes made so far stay
            // in memory only.
            if (result == null) return;

            // The selected radio key becomes the item's action result. The lookup below and the
            // approval-flow enum parse both use this key.
            approvalItem.ActionResult = result.ToString();
            // 获取批注
            object commentValue = this.Model.GetValue("FDisposition");

            if (commentValue != null)
            {
                approvalItem.Disposition = commentValue.ToString();
            }
            // 根据操作结果获取actionResultType
            var actionResult = approvalItem.Actions != null ?
                approvalItem.Actions.FirstOrDefault(i => i.Id == approvalItem.ActionResult) : null;
            // A result key that is not in the item's actions falls back to Agree, which skips
            // the reject routing below.
            var actionResultType = actionResult != null ? actionResult.ApprovalType : AssignResultApprovalType.Agree;

            approvalItem.ActionResultType = actionResultType;
            approvalItem.AssignResult = actionResult;
            // The item is marked finished with the server's current time before the context is
            // built, so the services receive an item that is already completed.
            approvalItem.Status = ApprovalItemStatus.Finished;
            approvalItem.CompletedTime = TimeServiceHelper.GetSystemDateTime(this.Context);
            if (option == null)
            {
                option = Kingdee.BOS.Orm.OperateOption.Create();
            }
            // Building the context also loads the bill into approvalItem.ObjData and, when
            // reject-return is allowed, reads FRejectReturn.
            var approvalAssignmentContext = BuildAssignmentContext(option, approvalItem);
            var processType = AssignmentServiceHelper.GetProcessTypeByAssginId(this.Context, _assignId);
            //策略没有审批规则
            bool hasRules = true;
            // A null policy, a null rule list or an empty rule list all count as having no rules,
            // which enables the fixed reject handling below.
            if (_policy == null || _policy.Rule == null || _policy.Rule.Count == 0)
            {
                hasRules = false;
            }
            //如果是驳回，系统是否存在驳回重新参与固定规则，且当前流程实例不是驳回重参与流程实例历史实例
            if (!hasRules && actionResultType == AssignResultApprovalType.Reject)
            {
                // FRejectToParticipants is read from WF_SystemParameter and becomes false when it
                // cannot be converted. Fixed routing applies when it is off or when the policy
                // rejects to the start node.
                var systemParameter = SystemParameterServiceHelper.Load(this.Context, 0, 0, "WF_SystemParameter", 0, true);
                var rejectToParticipants = ObjectUtils.Object2Bool(systemParameter["FRejectToParticipants"], false);
                if (!rejectToParticipants || (_policy != null && _policy.IsRejectStartNode))
                {
                    string policyResult = approvalItem.ActionResult;
                    // A result that is not Reject itself but uses the UnAudit operation sets
                    // NextActHandler to null, so no fixed handlers are passed.
                    if (approvalAssignmentContext.ApprovalItems[0].Actions.Any(r => r.Id == policyResult && r.Id != "Reject" && r.OperationKey == "UnAudit"))
                    {
                        //如果赋能类型Id和操作键与固定驳回策略一样，则不需要根据固定策略流转
                        approvalAssignmentContext.NextActHandler = null;
                    }
                    else
                    {
                        //生成下一步的审批任务
                        var model = m_nextHandlerWapper.RejectPersonModelList;
                        // When rejecting to the start node, only the handlers for activity id 1
                        // are taken, the target becomes the start activity, and the chosen
                        // result's OperationKey is set to UnAudit. Without an activity-1 entry,
                        // all reject handlers are used, but only when the system parameter is off.
                        if (_policy.IsRejectStartNode)
                        {
                            //驳回到发起一定要进入驳回节点                        
                            if (model.ModelList.Any(r => r.ActivityId == 1))
                            {
                                approvalAssignmentContext.NextActHandler =
                                          model.ModelList.Where(r => r.ActivityId == 1).ToDictionary(m => m.ActivityId,
                                                  m => m.ActHandlerList.ToList() as IList<UserMember>);
                                approvalAssignmentContext.Target = WorkflowTforOpTypeEnum.StartActivity;
                                //打通标记 驳回重新参与人有：同意、拒绝，(固定获取习惯： 先获取初始的赋能操作Id和操作键。 如果本来就没有，就写一个操作结果)
                                if (!ListUtils.IsEmpty(approvalAssignmentContext.NextActHandler)
                                    && approvalAssignmentContext.ApprovalItems[0].Actions.Any())
                                {
                                    var actions = approvalAssignmentContext.ApprovalItems[0].Actions;
                                    actions.First(r => r.Id == policyResult).OperationKey = "UnAudit";
                                }
                            }
                            else if (!rejectToParticipants)
                            {
                                approvalAssignmentContext.NextActHandler = model.ModelList.ToDictionary(m => m.ActivityId,
                                       m => m.ActHandlerList.ToList() as IList<UserMember>);
                            }
                        }
                        else
                        {
                            // All reject handler lists are passed, keyed by activity id, only when
                            // rejecting to participants is off. Otherwise NextActHandler is left
                            // unchanged.
                            if (!rejectToParticipants)
                            {
                                approvalAssignmentContext.NextActHandler = model.ModelList.ToDictionary(m => m.ActivityId,
                                        m => m.ActHandlerList.ToList() as IList<UserMember>);
                            }
                        }
                    }
                }
                
            }
            IOperationResult res;
                // Only approval-flow processes route by target here. Other types go straight to the
                // normal submit service.
                if (processType == Kingdee.BOS.Workflow.Models.EnumStatus.ProcessType.ApprovalFlow)
            {
                // For approval-flow processes the result key must be an ApprovalAssignResult name. Any
                // other key throws.
                ApprovalAssignResult assignResult = (ApprovalAssignResult)Enum.Parse(typeof(ApprovalAssignResult), approvalItem.ActionResult);
                // A reject must first pass CanReject, and its message is shown when it fails. The
                // target becomes the start activity when the activity definition rejects to start,
                // and otherwise the wrapper's reject activity.
                if (assignResult == ApprovalAssignResult.Reject)
                {
                    string message;
                    if (!m_nextHandlerWapper.CanReject(out message))
                    {
                        this.View.ShowErrMessage(message);
                        return;
                    }
                    //如果流程设置驳回到发起人，则始终驳到发起人
                    ApprovalActivity acti = m_nextHandlerWapper.ActivityDefine as ApprovalActivity;
                    if (acti != null && acti.IsRejectStartNode)
                    {
                        approvalAssignmentContext.Target = WorkflowTforOpTypeEnum.StartActivity;
                    }
                    else
                    {
                        approvalAssignmentContext.Target = m_nextHandlerWapper.RejectActivityModel.ActivityId;
                    }

                }
                else if (assignResult == ApprovalAssignResult.Consent)
                {
                    //存在审批策略且有驳回节点时，指向驳回节点
                    if (hasRules && m_nextHandlerWapper != null && m_nextHandlerWapper.RejectActivityModel != null)
                    {
                        // With rules and a known reject activity, Consent also targets that
                        // activity. Without them, Target stays as it was built.
                        approvalAssignmentContext.Target = m_nextHandlerWapper.RejectActivityModel.ActivityId;
                    }
                }
                // The approval-flow service receives the context with whatever target and handlers
                // were set above.
                res = ApprovalAssignmentServiceHelper.SubmitApprovalItem(this.Context, approvalAssignmentContext);
            }
            else
            {
                // Other process types go to the generic assignment service. A Target or handler
                // list set earlier for rejects without rules still travels in the context.
                res = AssignmentServiceHelper.SubmitApprovalItem(this.View.Context, approvalAssignmentContext);
            }

            // When the result needs interaction, the callback reruns SubmitAssignment with the
            // option the check supplies, repeating every step above.
            bool checkPassed = WorkflowPlugInHelper.CheckOperationResult(this.View, res, option, (formresult, opResult, opOption) =>
            {
                SubmitAssignment(postId, opOption);
            });

            if (checkPassed)
            {
                // Any failed entry shows the BOS_BatchTips result form and keeps the view open.
                // Only a result with no failed entry closes the view.
                if (res.OperateResult.Any(r => !r.SuccessStatus))
                {
                    this.View.ShowOperateResult(res.OperateResult, "BOS_BatchTips");
                    return;
                }
                this.View.Close();
            }


        }

        /// <summary>
        /// Loads the bill's form metadata and record by the policy's object type and key. It
        /// attaches the record to the item and wraps that single item with the business info and
        /// the option.
        /// </summary>
        private ApprovalAssignmentContext BuildAssignmentContext(OperateOption option, ApprovalItem approvalItem)
        {
            var mainObjectFormMetadata = (FormMetadata)MetaDataServiceHelper.Load(this.Context, _policy.ObjectTypeId, true);
            var mainObjInfo = BusinessDataServiceHelper.LoadSingle(this.Context, _policy.KeyValue, mainObjectFormMetadata.BusinessInfo.GetDynamicObjectType());
            approvalItem.ObjData = mainObjInfo;

            var approvalAssignmentContext = new ApprovalAssignmentContext()
            {
                ApprovalItems = new List<ApprovalItem>() { approvalItem },
                Info = mainObjectFormMetadata.BusinessInfo,
                Option = option
            };

            // FRejectReturn is read only when the base rule allows reject-return for the loaded
            // _approvalItem and the chosen result. Otherwise RejectReturn is not set here.
            if (AssignApprovalBaseEditSingle.GetAllowRejectReturn(_approvalItem, approvalItem.ActionResult))
            {
                approvalAssignmentContext.RejectReturn = Convert.ToBoolean(this.View.Model.GetValue("FRejectReturn"));
            }

            return approvalAssignmentContext;
        }
        #endregion

        /// <summary>
        /// Valid posts are ordered so the user's first posts come first, because false sorts before
        /// true. The stable OrderBy keeps the rest in place: posts [P1, P2, P3] with first post P3
        /// become [P3, P1, P2].
        /// </summary>
        private void InitPostId()
        {
            //我的待办直接进入审批处理界面为空
            var posts = PlugInHelper.ParticipantHelper.GetValidPosts(this
                .View.Context, _policy.AssignId);
            var firstPosts = WorkflowParticipantServiceHelper.GetFirstPost(this.View
                .Context, this.View.Context.UserId).ToList();
            posts = posts.OrderBy(p => !firstPosts.Any(fp => fp.Key == p.Key)).ToList();
            // A selection form appears only when the activity allows post relation and the
            // assignment is set to show the choice. The method then returns, and PostId changes
            // only if the user returns a non-empty value.
            if (posts.Count > 1)
            {
                
                var isCanRelation = HasPostRelation(m_nextHandlerWapper.ActivityDefine, m_nextHandlerWapper.ProcessDefine);
                var isShowActPost = WorkflowParticipantServiceHelper.IsShowApprovalPostSelect(this.View.Context, _policy.AssignId);
                if (isCanRelation)
                {
                    if (isShowActPost)
                    {
                        // 显示办理岗位选择界面
                        PlugInHelper.ParticipantHelper.ShowPostListForm(this
                            .View, posts, (postResult) =>
                        {
                            if (postResult.ReturnData == null ||
                                postResult.ReturnData.ToString() == "")
                            {
                                return;
                            }
                            this.PostId = Convert.ToInt32(postResult.ReturnData);
                        });
                        return;
                    }
                }
               
                //默认第一个
                this.PostId = posts[0].Key;
            }
            else if (posts.Count == 1)
            {
                this.PostId = posts[0].Key;
            }
            else
            {
                // With no valid posts, the user's first post is used. With neither, PostId is left
                // as it was.
                if(firstPosts.Any())
                this.PostId = firstPosts[0].Key;
            }
            
        }

        /// <summary>
        /// Saves the assignment's bill through the save service. It uses the activity's layout when
        /// that layout is one of the form's layout views, and otherwise the default form metadata.
        /// It returns null when the assignment is not found.
        /// </summary>
        private IOperationResult SaveBillByAssignId(Context ctx, string assignId, OperateOption option = null)
        {
            var assign = AssignmentServiceHelper.GetApprovalAssignByAssignId(ctx, assignId);
            if (assign == null)
            {
                return null;
            }

            var type = assign.ObjectTypeId;
            var pkValue = assign.KeyValue;
            var layoutFormId = string.Empty;
            var eleCtrl = WorkflowTemplateServiceHelper.GetActivityControlByAssignId(ctx, assignId);
            if (eleCtrl != null && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(eleCtrl.LayoutId))
            {
                var layoutIds = BusinessDataServiceHelper.GetFormAllLayoutView(ctx, new FluidFormArgs(type, 0));
                if (!ListUtils.IsEmpty(layoutIds) && layoutIds.Any(lv => lv.EnumId == ElementControl.LayoutId))
                {
                    layoutFormId = ElementControl.LayoutId;
                }
            }

            var formMetadata = ObjectUtils.IsNullOrEmptyOrWhiteSpace(layoutFormId)
                ? MetaDataServiceHelper.GetFormMetaData(this.Context, type)
                : MetaDataServiceHelper.GetFormMetaData(this.Context, type, layoutFormId);

            var objInfo = BusinessDataServiceHelper.LoadSingle(this.Context, pkValue,
                            formMetadata.BusinessInfo.GetDynamicObjectType());

            var srv = ServiceFactory.GetSaveService(ctx);
            if (option == null)
            {
                option = OperateOption.Create();
            }
            // The flag is set on the option passed in, not on a copy, so the caller's option still
            // carries it after the call.
            option.SetVariableValue("_IsWFInvokeFlag_", true);
            return srv.Save(ctx, formMetadata.BusinessInfo, new[] { objInfo }, option, "");
        }

    }
}
