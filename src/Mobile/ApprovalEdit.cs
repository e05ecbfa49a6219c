/*
 * Drives a mobile approval form for one workflow assignment. On initialization it reads the
 * assignment id and chosen action from the opening parameters, opens the approval item, and builds
 * a next-handler wrapper that later steps share. After new data is created it fills the post combo
 * and, unless next-handler control is on, pre-fills the next handler text. Button clicks gather
 * form values into a shared ApprovalArg and submit it through MobileWFProvider. A failed submit
 * shows an interactive panel or errors, or asks the user to confirm warnings and resubmits with
 * warnings ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Kingdee.BOS.Util;
using Kingdee.BOS.Core.CommonFilter;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Workflow.PlugIns.Mobile;
using Kingdee.BOS.Mobile;
using Kingdee.BOS.Mobile.PlugIn;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.Services;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.WorkflowMember;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.PlugIns;
using Kingdee.BOS.Workflow.ServiceHelper;
using System.ComponentModel;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.Mobile
{
    /// <summary>
    /// 工作流审批界面插件
    /// </summary>
    [System.ComponentModel.Description("工作流审批界面插件")]
    public class ApprovalEdit : AbstractMobilePlugin
    {
        /// <summary>
        /// Post id and caption pairs for this assignment, loaded in AfterCreateNewData; when
        /// non-empty, DoAppproval refuses to submit without a post id above zero.
        /// </summary>
        private List<KeyValuePair<int, String>> _posts;
        /// <summary>
        /// Created in DoAppproval only when still null; the FBUTTONCANCEL branch calls
        /// ResetInteractionFlag on it, so it depends on an earlier submit having created it.
        /// </summary>
        private MobileWFProvider _provider;
        /// <summary>
        /// Holds the next-step, jump and reject activity models for this assignment; created in
        /// OnInitialize, filled by InitNextHandleWrapper, and read when building the argument and
        /// the next-handler form.
        /// </summary>
        private MobNextHandleWrapper _mobNextHandleWrapper;

        private ApprovalItem _approvalItem;
        private ApprovalAssign _policy;
        /// <summary>
        /// Becomes true only when the activity lets the approver specify the next step and the
        /// system parameter converts to true; then DoAppproval refuses a submit whose next steps
        /// need handlers until they have been set.
        /// </summary>
        private bool _nextHandlerControl = false;
        /// <summary>
        /// Set to true when the next-handler form closes and reset to false when the post changes;
        /// while false, CreateApprovalArg discards the next-handler dictionary.
        /// </summary>
        protected bool _isSetNextHandler = false;

        private string _assignId = String.Empty;

        /// <summary>
        /// Matched against the ids in ApprovalItem.Actions; stays "Consent" unless the ActionResult
        /// opening parameter overrides it.
        /// </summary>
        private string _actionResult = "Consent";
        private string _actionName = ResManager.LoadKDString("同意", "002523000003801", SubSystemType.BOS);
        /// <summary>
        /// AfterCreateNewData recomputes this from the post list and activity setup; AfterBindData
        /// hides FPostLayout and allows quick submit only when it is false.
        /// </summary>
        private bool _postVisible = true;
        private string _listFormId = "MOB_WFTodoList"; //审批完成后跳转单据
        private string _billName = string.Empty;

        /// <summary>
        /// One instance is reused across submits: RedoAppproval resubmits it with its option set to
        /// ignore warnings, so values from the last CreateApprovalArg carry over.
        /// </summary>
        private ApprovalArg _arg = new ApprovalArg();

        /// <summary>
        /// Filter state received with the opening parameters and handed back to the list form in
        /// GoToList.
        /// </summary>
        private FilterData _filterData = new FilterData();

        /// <summary>
        /// Id returned by OpenApprovalItem; InitNextHandleWrapper reloads the approval item by this
        /// id each time it runs.
        /// </summary>
        private string _approvalItemId = string.Empty;
        /// <summary>
        /// 缓存用户原始ID信息，Key：动作结果，Value1：可进入的环节编号，Value2：可进入的许可人ID
        /// </summary>
        private Dictionary<string, Dictionary<int, List<string>>> _dictOriginalUserIds = new Dictionary<string, Dictionary<int, List<string>>>();

        /// <summary>
        /// Each optional custom parameter overrides its field default only when present. The policy
        /// is loaded before the wrapper is built because the wrapper constructor takes it.
        /// </summary>
        public override void OnInitialize(InitializeEventArgs e)
        {
            if (e.Paramter.GetCustomParameter("AssignId") != null)
            {
                _assignId = e.Paramter.GetCustomParameter("AssignId").ToString();
            }
            if (e.Paramter.GetCustomParameter("ActionResult") != null)
            {
                _actionResult = e.Paramter.GetCustomParameter("ActionResult").ToString();
            }
            if (e.Paramter.GetCustomParameter("ActionName") != null)
            {
                _actionName = e.Paramter.GetCustomParameter("ActionName").ToString();
            }
            if (e.Paramter.GetCustomParameter("ListFormId") != null)
            {
                _listFormId = e.Paramter.GetCustomParameter("ListFormId").ToString();
            }
            if (e.Paramter.GetCustomParameter("BillName") != null)
            {
                _billName = e.Paramter.GetCustomParameter("BillName").ToString();
            }
            MobileHelper.GetFilterParameter(ref _filterData, e);
            _policy = AssignmentServiceHelper.GetApprovalAssignByAssignId(this.Context, _assignId);
            // Opens the approval item for the current user; the returned id is kept for later
            // reloads and used at once to fetch the item whose actions drive result types and
            // reject-return checks.
            _approvalItemId = AssignmentServiceHelper.OpenApprovalItem(this.Context, Context.UserId, _assignId);

            this._approvalItem = AssignmentServiceHelper.GetApprovalItemById(this.Context, this._approvalItemId);
            _mobNextHandleWrapper = new MobNextHandleWrapper(_assignId, this.Context, this._policy);
            // The system next-handler control parameter is read only when the activity allows
            // specifying the next step; otherwise _nextHandlerControl keeps its false default.
            if (_mobNextHandleWrapper.ActivityCanSpecifyNext)
            {
                object nextHandlerControlValue = Kingdee.BOS.ServiceHelper.SystemParameterServiceHelper.GetParamter(
                                                                this.Context, 0, 0, WfSystemParameter.CategoryId, WfSystemParameter.NextHandlerControl);
                // Convert.ToBoolean returns false for a null parameter value, so an unset
                // parameter leaves control off.
                _nextHandlerControl = Convert.ToBoolean(nextHandlerControlValue);
            }
        }

        /// <summary>
        /// 用于取量特大的F7字段对应的数据, e.ListFilterParameter.Filter通常是个sql条件
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // Only the opinion lookup is filtered, and only for action types other than Agree,
            // where the list is narrowed to opinions whose FApprovalType equals the enum's integer
            // value; for Agree every opinion is offered.
            if (e.FieldKey.EqualsIgnoreCase("FOpinion"))
            {
                AssignResultApprovalType resultType = this.GetAssignResultType();
                if (resultType != AssignResultApprovalType.Agree)
                {
                    ListRegularFilterParameter listFilter = (ListRegularFilterParameter)e.ListFilterParameter;
                    listFilter.Filter = string.Format(" FApprovalType = '{0}' ", (int)resultType);
                }
            }
        }

        /// <summary>
        /// 获取审批动作结果对应的返回类型 
        /// </summary>
        /// <param name="checkStartActivity">如果当前环节是起始环节，并且动作结果为通过，那么返回无效类型</param>
        /// <returns></returns>
        protected AssignResultApprovalType GetAssignResultType(Activity checkStartActivity = null)
        {
            // Uses the action chosen when the form opened and the approval item loaded in
            // OnInitialize.
            return this.GetAssignResultType(this._approvalItem, this._actionResult, checkStartActivity);
        }

        /// <summary>
        /// 获取审批动作结果对应的返回类型 
        /// </summary>
        /// <param name="checkStartActivity">如果当前环节是起始环节，并且动作结果为通过，那么返回无效类型</param>
        /// <returns></returns>
        public AssignResultApprovalType GetAssignResultType(ApprovalItem approvalItem, string actionResult, Activity checkStartActivity = null)
        {
            // Agree is the fallback when the item, its action list, or a matching action is
            // missing.
            AssignResultApprovalType resultType = AssignResultApprovalType.Agree;
            if (approvalItem != null && approvalItem.Actions != null)
            {
                // Ids are compared case-sensitively here, while InitNextHandleWrapper matches the
                // same id ignoring case.
                AssignResult assignResult = approvalItem.Actions.FirstOrDefault(i => i.Id == actionResult);
                resultType = assignResult != null ? assignResult.ApprovalType : AssignResultApprovalType.Agree;

                //起始环节或提交操作的通过结果，返回无效类型
                if (resultType == AssignResultApprovalType.WorkflowForward && checkStartActivity != null)
                {
                    // A WorkflowForward result becomes Agree only when an activity is passed and
                    // it is an approval start activity, or when the matched action's operation key
                    // is Submit ignoring case; without an activity argument it is returned
                    // unchanged.
                    if (checkStartActivity is Kingdee.BOS.ApprovalFlow.Elements.ApprovalStartActivity
                        || (assignResult != null && string.Equals(assignResult.OperationKey, "Submit", StringComparison.OrdinalIgnoreCase)))
                    {
                        resultType = AssignResultApprovalType.Agree;
                    }
                }
            }

            return resultType;
        }

        /// <summary>
        /// 绑定数据后，可以进行界面控件的相应控制
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            // Interactive and close panels start hidden; GoToInteractive shows them only after a
            // submit returns an interaction context.
            View.GetControl("FInteractiveLayout").SetCustomPropertyValue("visible", false);
            View.GetControl("FCloseLayout").SetCustomPropertyValue("visible", false);
            //不允许直接退回提交人就隐藏
            if (!ObjectUtils.IsNullOrEmpty(_actionResult) && !AssignApprovalBaseEditSingle.GetAllowRejectReturn(_approvalItem, _actionResult))
            {
                // Hidden when an action result is set and the approval item disallows returning
                // directly to the submitter for it; CreateApprovalArg reads FRejectReturn only
                // under the same check.
                View.GetControl("FRejectReturnLayout").SetCustomPropertyValue("visible", false);
            }
            if (!_postVisible)
            {
                View.GetControl("FPostLayout").SetCustomPropertyValue("visible", false);
            }
            // For Consent the next-handler button depends only on CanSpecifyNextHandle; for any
            // other action it stays visible if either specifying the next handler or rejecting is
            // allowed.
            if (_actionResult == ApprovalAssignResult.Consent.ToString() && !_mobNextHandleWrapper.CanSpecifyNextHandle)
            {
                //没有指定下一步处理人的权限，需要隐藏指定下一步处理人的按钮
                View.GetControl("FNextHandlerLayout").SetCustomPropertyValue("visible", false);
            }
            else if (!_mobNextHandleWrapper.CanSpecifyNextHandle && !_mobNextHandleWrapper.CanReject)
            {
                //没有指定下一步处理人和退回的权限，需要隐藏指定下一步处理人的按钮
                View.GetControl("FNextHandlerLayout").SetCustomPropertyValue("visible", false);
            }
            //审批点：快速审批待确认单据
            if (!ObjectUtils.IsNullOrEmpty(View.OpenParameter.GetCustomParameter("RequireQuickSubmit"))
                        && !_postVisible)
            {
                // With a RequireQuickSubmit parameter and no post choice to make, the approval is
                // submitted at once through the same path as an FAPPROVAL click.
                AfterButtonClick(new AfterButtonClickEventArgs("FAPPROVAL", "-1"));
            }
        }

        /// <summary>
        /// 设置界面的初始化数据
        /// </summary>
        /// <param name="e">数据创建后的事件</param>
        public override void AfterCreateNewData(System.EventArgs e)
        {
            this.Model.SetValue("FBillName", this._billName);
            this.Model.SetValue("FActionName", this._actionName);
            // The comment starts as the action name, so an approver who types nothing submits that
            // name as the disposition.
            this.Model.SetValue("FComment", this._actionName);

            //默认的岗位列表
            MobileWFProvider wfprovider = new MobileWFProvider(this.Context);
            ComboFieldEditor cmbFPost = this.View.GetControl<ComboFieldEditor>("FPost");
            List<EnumItem> posts = new List<EnumItem>();
            this._posts = wfprovider.GetPostList(_assignId);
            
            // The post combo is shown only when there is more than one post, the activity has a
            // post relation, and the participant service allows post selection; a single post is
            // still loaded and selected while the layout stays hidden.
            bool isPostRelationSteupInActivity = MobileWFProvider.HasPostRelation(_mobNextHandleWrapper.ActivityDefine, _mobNextHandleWrapper.ProcessDefine);
            var isShowApprovalPostSelect =
                WorkflowParticipantServiceHelper.IsShowApprovalPostSelect(View.Context, this._policy.AssignId);
            if (_posts != null && _posts.Count > 1 && isPostRelationSteupInActivity != false && isShowApprovalPostSelect != false)
            {
                _postVisible = true;
            }
            else
            {
                _postVisible = false;
            }
            if (_posts != null && _posts.Count > 0)
            {
                foreach (var post in _posts)
                {
                    EnumItem ei = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                    // Each post becomes a combo item whose id and value are the post key as text;
                    // CreateApprovalArg and InitNextHandleWrapper convert FPost back to an int.
                    ei.EnumId = post.Key.ToString();
                    ei.Value = post.Key.ToString();
                    ei.Caption = new LocaleValue(post.Value);
                    posts.Add(ei);
                }

                cmbFPost.SetComboItems(posts);
                // Selecting the first post sets PostId on submit even when the combo is hidden, so
                // the post check in DoAppproval passes.
                this.Model.SetValue("FPost", _posts[0].Key);    //默认选中第一个岗位
            }

            #region [默认下一步处理人]
            // With next-handler control on, FHandler is left empty so the approver has to pick
            // handlers through the next-handler form.
            if (!_nextHandlerControl) //未启用下一步处理人控制
            {
                // Computes candidate handlers for the current post and caches the original
                // participant ids for this action.
                InitNextHandleWrapper();

                var handlerString = _mobNextHandleWrapper.GetHandlerString(this._actionResult);
                //绑定下一步处理人类容
                this.Model.SetValue("FHandler", handlerString);
            }
            #endregion
        }

        /// <summary>
        /// 移动办公的CustomControl的值发生改变的时候
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            // A new post gives different candidate handlers, so they are recomputed and
            // _isSetNextHandler is cleared, which drops earlier manual choices from the next
            // submit.
            if (e.Field.Key.EqualsIgnoreCase("FPost"))
            {
                //岗位发生改变，刷新当前的下一步处理人列表
                this.InitNextHandleWrapper();
                var handlerString = _mobNextHandleWrapper.GetHandlerString(this._actionResult);
                //下一步处理人重新赋值
                this._isSetNextHandler = false;
                this.Model.SetValue("FHandler", handlerString);
            }
            else if (e.Field.Key.EqualsIgnoreCase("FHandlerStr"))
            {
                // FHandlerStr carries the result chosen in the next-handler form; its format
                // depends on the action.
                string strNextHandler = this.View.Model.GetValue("FHandlerStr").ToString();
                if (this._actionResult.EqualsIgnoreCase("Reject"))  //退回
                {
                    // For Reject the value is comma-separated hexadecimal byte values; each is
                    // parsed base 16, cast to a byte, and the array is deserialized into the
                    // reject activity model. For example, "0A,FF" yields bytes 10 and 255.
                    string[] ary = strNextHandler.Split(',');
                    byte[] b = ary.Select(x => (byte)Convert.ToInt32(x, 16)).ToArray();
                    this._mobNextHandleWrapper.RejectActivityModel = SerializationHelper.DeserializeObject<NextPersonModel>(b);
                }
                else
                {   //指定下一步
                    // For other actions, when jump activities exist the value is one serialized
                    // jump target; otherwise it is a list of next persons stored under the action
                    // result.
                    bool isJumpActivityList = true;
                    if (_mobNextHandleWrapper.JumpActivityModelList == null
                         || _mobNextHandleWrapper.JumpActivityModelList.ModelList == null
                         || _mobNextHandleWrapper.JumpActivityModelList.ModelList.Count == 0)
                    {
                        isJumpActivityList = false;
                    }

                    if (isJumpActivityList)//如果可跳转则当前是设置跳转环节
                    {
                        _mobNextHandleWrapper.JumpActivityModel = WorkflowSerializer.Default.Deserialize<NextPersonModel>(strNextHandler);
                    }
                    else
                    {
                        NextPersonModelList nextList = WorkflowSerializer.Default.Deserialize<NextPersonModelList>(strNextHandler);
                        _mobNextHandleWrapper.SetSpecifyNextList(this._actionResult, nextList);
                    }
                }
            }
            else if (e.Field.Key.EqualsIgnoreCase("FOpinion"))
            {
                DynamicObject opinion = this.View.Model.GetValue("FOpinion") as DynamicObject;
                if (opinion != null)
                {
                    // Picking a preset opinion overwrites the comment with the text at index 2 of
                    // the selected object.
                    this.View.Model.SetValue("FCOMMENT", opinion[2].ToString());
                }
            }
        }

        /// <summary>
        /// 按钮点击响应
        /// </summary>
        /// <param name="e"></param>
        public override void AfterButtonClick(AfterButtonClickEventArgs e)
        {
            // Keys are upper-cased first, so control keys match regardless of case.
            switch (e.Key.ToUpper())
            {
                case "FAPPROVAL":       //审批
                    // The argument is rebuilt from the form and given a fresh option on every
                    // approval click, which clears any ignore-warning flag left by an earlier
                    // confirmation.
                    CreateApprovalArg();
                    _arg.Option = OperateOption.Create();
                    DoAppproval();
                    break;
                case "FBUTTONOK":       //待确认时的确认按钮
                    // Resubmits the existing argument with warnings ignored, without rereading the
                    // form.
                    RedoAppproval();
                    break;
                case "FBUTTONCLOSE":    //关闭按钮
                    GoToList();
                    break;
                case "FBUTTONCANCEL":   //待确认时的取消按钮
                    // Clears the pending interaction on the provider and restores the main panel
                    // so the approver can submit again.
                    _provider.ResetInteractionFlag();
                    View.GetControl("FMainLayout").SetCustomPropertyValue("visible", true);
                    View.GetControl("FInteractiveLayout").SetCustomPropertyValue("visible", false);
                    break;
                case "FNEXTHANDLER":    //指定下一处理人
                    SetNextHandler();
                    break;
                default:
                    break;
            }
        }

        private void DoAppproval()
        {
            // Next steps count as auto-pass when there is no action result or the wrapper has no
            // first-level list with models for it; in that case next-handler control does not
            // block the submit.
            bool isNextStepsAutoPass = false;
            if (string.IsNullOrWhiteSpace(_actionResult)
                || _mobNextHandleWrapper.GetSpecifyNextList(_actionResult, true) == null
                || _mobNextHandleWrapper.GetSpecifyNextList(_actionResult, true).ModelList == null
                || _mobNextHandleWrapper.GetSpecifyNextList(_actionResult, true).ModelList.Count == 0)
            {
                isNextStepsAutoPass = true;
            }
            // Blocks only when control is on, the approver has not set handlers, and there are
            // next steps that need them.
            if (_nextHandlerControl && !_isSetNextHandler && !isNextStepsAutoPass)
            {
                string errCaption = ResManager.LoadKDString("待办任务提交失败", "002406030017293", SubSystemType.BOS);
                string _CaptionDes = ResManager.LoadKDString("下一步处理人为空，请手工指定！", "002406030026590", SubSystemType.BOS);
                errCaption += " : " + _CaptionDes;
                this.View.ShowErrMessage(_CaptionDes, errCaption);
                return;
            }
            if (this._provider == null)
            {
                _provider = new MobileWFProvider(this.Context);
            }

            // Posts exist but none was chosen: PostId stays zero or less when FPost was empty in
            // CreateApprovalArg.
            if (_posts != null && _posts.Count > 0 && _arg.PostId <= 0)
            {
                string error = ResManager.LoadKDString("待办任务提交失败", "002406030017293", SubSystemType.BOS);
                string postNoEmpty = ResManager.LoadKDString("请您选择岗位。", "002523000001719", SubSystemType.BOS);
                error = error + " : " + postNoEmpty;
                this.View.ShowErrMessage(postNoEmpty, error);
                return;
            }

            // On success the form closes. An interaction context either stops with a message, when
            // mobile is unsupported or the message is blank, or sets the interaction flag and
            // shows the interactive panel. Anything else is reported from the validation and
            // operate results.
            IOperationResult opResult = _provider.Approval(_arg);
            if (opResult.IsSuccess)
            {
                this.View.Close();
            }
            else if (opResult.InteractionContext != null)
            {
                string tipMsg = opResult.InteractionContext.SimpleMessage;
                if (!opResult.InteractionContext.SupportMobile || string.IsNullOrWhiteSpace(tipMsg))
                {
                    tipMsg = ResManager.LoadKDString("存在移动端不支持的交互处理，请到PC端处理。", "002406030028103", SubSystemType.BOS);
                    this.View.ShowErrMessage(tipMsg);
                    return;
                }
                else
                {
                    string ifmFormId = opResult.InteractionContext.InteractionFormId;
                    _provider.SetInteractionFlag(ifmFormId);
                    GoToInteractive(opResult);
                }
            }
            else
            {
                bool isWarning = false;
                // Merges validation errors into OperateResult first, so the semicolon-joined text
                // below includes them.
                GetFormatValidationInfo(opResult, ref isWarning);
                var ops = String.Join(";", opResult.OperateResult.Select(t => t.Message));

                // Any warning-level error turns this into a yes/no prompt; Yes calls
                // RedoAppproval, which submits again with warnings ignored. The prompt shows the
                // validation messages joined by <br/> when there are any, otherwise the operate
                // result text.
                if (isWarning)
                {
                    var validationErrors = string.Join("<br/>",
                        opResult.ValidationErrors.Select(info => info.Message).ToArray());
                    if (!ObjectUtils.IsNullOrEmpty(validationErrors))
                        ops = validationErrors;
                    this.View.ShowMessage(ops, MessageBoxOptions.YesNo, 
                        (msgResult) => { if (msgResult == MessageBoxResult.Yes) RedoAppproval(); });
                }
                else
                {
                    this.View.ShowErrMessage(ops);
                }                             
            }
        }

        /// <summary>
        /// Adds each validation error to the operate result collection as a failed entry and sets
        /// isWarning when any error has warning level; the caller passes false in, so the flag only
        /// ever turns on.
        /// </summary>
        private void GetFormatValidationInfo(IOperationResult result, ref bool isWarning)
        {
            OperateResultCollection operateResultColl = result.OperateResult;
            foreach (ValidationErrorInfo info in result.ValidationErrors)
            {
                if (info.Level == ErrorLevel.Warning)
                {
                    isWarning = true;
                }
                OperateResult item = new OperateResult {
                    PKValue = info.BillPKID,
                    RowIndex = info.RowIndex,
                    Name = info.Title,
                    SuccessStatus = false,
                    Message = info.Message,
                    MessageType = (info.Level == ErrorLevel.Warning) ? MessageType.Warning : MessageType.Normal
                };
                // An entry is added only when Contains finds no equal item, so repeated submits do
                // not duplicate messages that compare equal.
                if (!operateResultColl.Contains(item))
                {
                    operateResultColl.Add(item);
                }
            }
        }

        /// <summary>
        /// Fills the shared argument from the form: comment as disposition, chosen post, next
        /// handlers, reject-return flag and target activity.
        /// </summary>
        private void CreateApprovalArg()
        {
            this._arg.AssignId = _assignId;
            this._arg.ActionResult = _actionResult;
            if (this.Model.GetValue("FComment") != null)
                this._arg.Disposition = this.Model.GetValue("FComment").ToString();
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Model.GetValue("FPost")))
                _arg.PostId = Convert.ToInt32(this.Model.GetValue("FPost"));

            _arg.DicNext = _mobNextHandleWrapper.GetConsentNextHandler(_actionResult, false);
            // DicNext is kept only after the next-handler form has been opened and closed;
            // otherwise the dictionary taken from the wrapper is discarded.
            if (!this._isSetNextHandler) //没有设置环节许可人的时候，直接赋值为null
            {
                _arg.DicNext = null;
            }

            // RejectReturn is read only when returning to the submitter is allowed for this
            // action, the same check AfterBindData uses to show FRejectReturnLayout.
            if (AssignApprovalBaseEditSingle.GetAllowRejectReturn(_approvalItem, _actionResult))
            {
                _arg.RejectReturn = (bool)this.Model.GetValue("FRejectReturn");
            }
            //退回要特殊处理下
            if (_actionResult == ApprovalAssignResult.Reject.ToString() && _mobNextHandleWrapper.RejectActivityModel != null)
            {
                // For Reject with a chosen reject activity, the target is that activity. When
                // DicNext exists, its entry for the target is replaced by the selected users if
                // there are any, otherwise by the activity's handler list.
                _arg.Target = _mobNextHandleWrapper.RejectActivityModel.ActivityId;
                if (_arg.DicNext != null)
                {
                    if (_mobNextHandleWrapper.RejectActivityModel.SelectUserList !=null 
                        && _mobNextHandleWrapper.RejectActivityModel.SelectUserList.Count >0)
                         _arg.DicNext[_arg.Target] = _mobNextHandleWrapper.RejectActivityModel.SelectUserList;
                    else           
                    _arg.DicNext[_arg.Target] = _mobNextHandleWrapper.RejectActivityModel.ActHandlerList;
                }
            }
            else
            {
                //字典里指定的下一步处理人以弹出设置界面的为优先,如果弹出设置界面没指定，则取默认的                
                if (_arg.DicNext != null && _arg.DicNext.Count > 0)
                {
                    // Handlers chosen in the form take priority: the target is the first activity
                    // in DicNext. Failing that, it falls back to the first activity cached for
                    // this action in _dictOriginalUserIds; with neither, Target keeps its previous
                    // value.
                    _arg.Target = _arg.DicNext.First().Key;
                }
                //如果下一环节有默认的处理人，需要设置默认的处理人
                else if (_dictOriginalUserIds.ContainsKey(_actionResult))
                {
                    Dictionary<int, List<string>> actPartic;
                    _dictOriginalUserIds.TryGetValue(_actionResult, out actPartic);
                    if (actPartic != null && actPartic.Count > 0)
                        _arg.Target = actPartic.First().Key;
                }
            }
        }

        private void GoToList()
        {
            // Returns to the list form, MOB_WFTodoList unless the opening parameters named
            // another, carrying the filter received on opening.
            MobileListShowParameter parameter = new MobileListShowParameter();
            parameter.FormId = this._listFormId;
            MobileHelper.SetFilterParameter(this._filterData, parameter);
            View.ShowForm(parameter);
        }

        private void GoToInteractive(IOperationResult iOpResult)
        {
            View.GetControl("FMainLayout").SetCustomPropertyValue("visible", false);
            View.GetControl("FInteractiveLayout").SetCustomPropertyValue("visible", true);
            // OK and cancel appear only for interactive contexts; otherwise only the close button
            // is offered, which goes back to the list.
            if (iOpResult.InteractionContext.IsInteractive)
            {
                View.GetControl("FOkCancelLayout").SetCustomPropertyValue("visible", true);
                View.GetControl("FCloseLayout").SetCustomPropertyValue("visible", false);
            }
            else
            {
                View.GetControl("FOkCancelLayout").SetCustomPropertyValue("visible", false);
                View.GetControl("FCloseLayout").SetCustomPropertyValue("visible", true);
            }
            this.Model.SetValue("FMessage", iOpResult.InteractionContext.SimpleMessage);
            this.View.UpdateView("FMessage");
        }

        private void RedoAppproval()
        {
            // A new option is created only if none exists; it is then marked to ignore warnings
            // before the same argument is submitted again.
            if (_arg.Option == null)
                _arg.Option = OperateOption.Create();
            OperateOptionUtils.SetIgnoreWarning(_arg.Option, true);

            DoAppproval();
        }

        /// <summary>
        /// Opens MOB_WFNextHandler with the candidate list, an optional backup list, countersign
        /// ids, cached original ids and permission flags. The close callback marks handlers as set
        /// whatever was chosen; the selection itself is applied when FHandlerStr changes.
        /// </summary>
        private void SetNextHandler()
        {
            string reason;

            // If the wrapper reports the action cannot specify a next step, its reason is shown
            // and no form opens.
            if (!_mobNextHandleWrapper.CanSpecifyNext(_actionResult, out reason))
            {
                View.ShowErrMessage(reason);
                return;
            }

            // The wrapper is recomputed only until the form has been opened and closed once, so
            // choices made earlier survive reopening.
            if (!this._isSetNextHandler) 
            {
                this.InitNextHandleWrapper();
            }

            var nextList = _mobNextHandleWrapper.GetSpecifyNextList(_actionResult, false);

            string serializeList = WorkflowSerializer.Default.Serialize(nextList);

            string serializeListBackUp = null;
            // A backup list is sent only when IsBackwardReject returns true for the action;
            // otherwise SelectedNextPersonModel is null.
            if (_mobNextHandleWrapper.IsBackwardReject(_actionResult) == true)  //后退不满足条件退回是才进入
            {
                var nextListBackUp = _mobNextHandleWrapper.GetSpecifyNextList(_actionResult, true);

                serializeListBackUp = WorkflowSerializer.Default.Serialize(nextListBackUp);
            }

            MobileShowParameter parameter = new MobileShowParameter();
            parameter.FormId = "MOB_WFNextHandler";
            parameter.CustomParams.Add("ActionResult", _actionResult);
            parameter.CustomParams.Add("NextPersonModel", serializeList); 
            
            parameter.CustomParams.Add("SelectedNextPersonModel", serializeListBackUp);
            //自动计算出的下一步处理人
            var countersignActivityIds = string.Join(",", _mobNextHandleWrapper.NextCountersignActivityIds);
            parameter.CustomParams.Add("CountersignActivityIds", countersignActivityIds);

            //一个环节只要可以进行设置，就需要缓存其操作前的用户原始ID信息，用户环节可以迭代时找回被替换的审批人
            var serializeOriginalUserIds = _dictOriginalUserIds.ContainsKey(_actionResult) ? SerializatonUtil.SerializeToBase64(_dictOriginalUserIds[_actionResult]) : string.Empty;
            // Sent Base64-serialized, or as an empty string when nothing is cached for this
            // action, so the child form can restore replaced approvers.
            parameter.CustomParams.Add("OriginalUserIds", serializeOriginalUserIds);
            parameter.CustomParams.Add("CanAddParticipant", this._policy.CanAddParticipant.ToString());

            parameter.CustomParams.Add("NextHandlerControl", this._nextHandlerControl.ToString());
            this.SetOtherParam(parameter);

            // The callback runs when the child form closes.
            View.ShowForm(parameter, (e) =>
            {
                this._isSetNextHandler = true;
            });
        }

        /// <summary>
        /// 设置其他参数
        /// </summary>
        /// <param name="param"></param>
        private void SetOtherParam(MobileShowParameter param)
        {
            // For Reject, sends the reject permission, the reject policy as its integer value and
            // the serialized reject model.
            if (this._actionResult.EqualsIgnoreCase("Reject"))
            {
                param.CustomParams.Add("canReject", _mobNextHandleWrapper.ActivityCanReject.ToString());
                param.CustomParams.Add("RejectPolicy", ((int)this._mobNextHandleWrapper.RejectActivityModel.RejectPolicy).ToString());

                string backAct = WorkflowSerializer.Default.Serialize(this._mobNextHandleWrapper.RejectActivityModel);
                param.CustomParams.Add("backAct", backAct);
            }
            else if (this._actionResult.EqualsIgnoreCase("Consent"))
            {
                // For Consent, reports whether any jump activities exist. When they do,
                // NextPersonModel is replaced by the serialized jump list and the current jump
                // choice is added if one exists. Other actions add nothing here.
                string jumpAct = string.Empty;

                //能跳转的环节大于0
                bool isJumpActivityList = true;
                if (_mobNextHandleWrapper.JumpActivityModelList == null || _mobNextHandleWrapper.JumpActivityModelList.ModelList.Count == 0)
                {
                    isJumpActivityList = false;
                }

                param.CustomParams.Add("CanJump", isJumpActivityList.ToString());

                if (isJumpActivityList == true)//如果有可跳转的环节，那么就显示，否则不显示
                {
                    jumpAct = WorkflowSerializer.Default.Serialize(this._mobNextHandleWrapper.JumpActivityModelList);
                    if (_mobNextHandleWrapper.JumpActivityModel != null)
                    {
                        string resultAct = WorkflowSerializer.Default.Serialize(this._mobNextHandleWrapper.JumpActivityModel);
                        param.CustomParams.Add("JumpAct", resultAct);
                    }
                }

                //如果可以跳转到其他环节的时候，需要指定不同环节的处理人
                if (string.IsNullOrWhiteSpace(jumpAct) == false)
                {
                    param.CustomParams["NextPersonModel"] = jumpAct;
                }
            }
        }

        private void InitNextHandleWrapper()
        {
            int postId = 0;
            // FPost holds the post key as text; an empty value leaves postId at 0.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Model.GetValue("FPost"))) //岗位是下拉选择的值
                postId = Convert.ToInt32(this.Model.GetValue("FPost"));

            // The approval item is reloaded, and its action is matched ignoring case to get the
            // action id and approval type.
            var approvalItem = AssignmentServiceHelper.GetApprovalItemById(this.View.Context, _approvalItemId);
            IDictionary<string, object> precodnition = new Dictionary<string, object>();
            var assignResult = approvalItem.Actions.FirstOrDefault(p => p.Id.EqualsIgnoreCase(_actionResult));
            // Binds the policy's variable to the action id, so the wrapper evaluates next-step
            // conditions as if this action was taken.
            precodnition.Add(_policy.VariableName, assignResult.Id);

            IDictionary<string, object> dicTmpParam = new Dictionary<string, object>();
            // Tells the wrapper whether the action is a reject and passes the policy for filtering
            // next handler types.
            dicTmpParam.Add("KeyIsActionResultReject", assignResult.ApprovalType == AssignResultApprovalType.Reject);
            //加这个参数主要是用于下一步跳转环节，需要通过他获取下一步处理人类型的过滤
            dicTmpParam.Add("KeyApprovalAssign", this._policy);
            // Original ids are cached right after computing candidates, before any user edit, and
            // only once per action.
            this._mobNextHandleWrapper.SetNextHandler(_actionResult, precodnition, postId, dicTmpParam);

            //保存审批前的人员ID信息，一进环节上下文就赋值，不能等设置完才赋值
            this.InitOriginalUserIds(_actionResult); 
        }

        /// <summary>
        /// 初始化用户原始ID信息
        /// </summary>
        /// <param name="result">操作结果</param>
        private void InitOriginalUserIds(string result)
        {
            // Builds the cache for an action only on its first call. When the wrapper has no
            // first-level list, nothing is stored and a later call tries again.
            Dictionary<int, List<string>> dictOriginalUserId;
            if (!_dictOriginalUserIds.TryGetValue(result, out dictOriginalUserId))
            {
                dictOriginalUserId = new Dictionary<int, List<string>>();
                var firstNext = _mobNextHandleWrapper.GetSpecifyNextList(_actionResult, true);
                if (firstNext == null)
                {
                    return;
                }
                // Each first-level next activity maps to the ids of its users. For example,
                // activity 3 with users u1 and u2 gives {3: [u1, u2]}.
                foreach (var person in firstNext.ModelList)
                {
                    var list = new List<string>();
                    foreach (UserMember item in person.UserList)
                    {
                        list.Add(item.Id);
                    }
                    dictOriginalUserId.Add(person.ActivityId, list);
                }

                //如果可跳转环节的处理人需要显示，那么此时也需要获取到缓存里
                if (result == ApprovalAssignResult.Consent.ToString()
                                && this._mobNextHandleWrapper.JumpActivityModelList != null 
                                && this._mobNextHandleWrapper.JumpActivityModelList.ModelList != null)
                {
                    // For Consent, jump activities not already present are added, so their
                    // approvers can also be restored in the next-handler form.
                    var lst = _mobNextHandleWrapper.JumpActivityModelList;
                    foreach (var person in lst.ModelList)
                    {
                        if (dictOriginalUserId.Keys.Contains(person.ActivityId) == false)
                        {
                            var list = new List<string>();
                            foreach (UserMember item in person.UserList)
                            {
                                list.Add(item.Id);
                            }
                            dictOriginalUserId.Add(person.ActivityId, list);
                        }
                    }
                }

                // Stored under the action result; SetNextHandler serializes this entry and
                // CreateApprovalArg falls back to its first activity as the target.
                _dictOriginalUserIds.Add(result, dictOriginalUserId);
            }
        }
    }
}
