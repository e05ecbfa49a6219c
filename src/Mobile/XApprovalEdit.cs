/*
 * Runs the mobile approval form for one workflow task. OnInitialize reads the task id and action
 * from the open parameters, builds the approval wrapper and loads the candidate next nodes.
 * AfterCreateNewData and AfterBindData fill the fields and show or hide layouts for the action.
 * DataChanged rebuilds the handler grid when the post, node, policy or check-all field changes.
 * The grid rows, _userMemberList and _dictNextPerson are kept in step by index, and row selections
 * are cached under a post/node/policy key. Submitting copies the grid selection back into the
 * next-person models, checks the signature, handler and comment rules, and calls the wrapper's
 * DoApproval; on success it saves the attachments queued by AfterMobileUpload as WF_Attachment
 * rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Core.List;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Core.SqlBuilder;
using Kingdee.BOS.FileServer.Core;
using Kingdee.BOS.FileServer.Core.Object;
using Kingdee.BOS.FileServer.Core.Object.Enum;
using Kingdee.BOS.FileServer.Core.Utils;
using Kingdee.BOS.FileServer.ProxyService;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Mobile.PlugIn;
using Kingdee.BOS.Mobile.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.ServiceHelper.FileServer;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Engine;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.Models.Mobile;
using Kingdee.BOS.Workflow.PlugIns;
using Kingdee.BOS.Workflow.PlugIns.AssignNextHandlerBase;
using Kingdee.BOS.Mobile.Metadata.ControlDataEntity;
using Kingdee.BOS.Workflow.PlugIns.Mobile;
using Kingdee.BOS.WorkflowMember;
using File = System.IO.File;
using MobileListViewControl = Kingdee.BOS.Mobile.PlugIn.ControlModel.MobileListViewControl;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.Mobile
{
    /// <summary>
    /// 工作流审批界面插件表单
    /// </summary>
    [Description("工作流审批界面插件7.2")]
    public class XApprovalEdit : AbstractMobilePlugin
    {
        #region key

        /// <summary>
        /// Key of the signature label. LabelClick sends clicks on it to ShowSignatureForm, and
        /// SetSignatureInfoInPage passes it to the client as kdid.
        /// </summary>
        private const string FSIGNSELECTKEY = "FSIGNSELECT";   //签名选择

        private const string FSIGNFLOWLAYOUTKEY = "FSIGNFLOWLAYOUT"; //选择签名

        /// <summary>
        /// AfterBindData shows the image and file upload controls only when the
        /// FIsNewApprovalProcess system parameter is on, and hides them again for older clients.
        /// </summary>
        private const string FIMGUPFLOWKEY = "FIMGUPFLOW"; //图片上传控件

        private const string FFILELOWLAYOUTKEY = "FFILELOWLAYOUT"; //附件上传控件

        private const string NewValue  = "NewValue";   //新数据

        private const string OldValue = "OldValue";    //原始数据

        private const string FileName = "FileName";    //上传原始文件名称

        private const string ServerFileName = "ServerFileName";  //加密服务器文件名称

        private const string FileLength = "FileLength";   //文件大小

        private const string AttaKey = "Key";     //关联单据名称

        private const string FileInfos = "FileInfos";     //文件附件对象集合

        private const string FileBytesLength = "FileBytesLength";     //文件附件对象

        private const string AttaId = "Id";                 //附件Id

        private const string AttachmentName = "AttachmentName";   //附件名

        private const string AttachmentSize = "AttachmentSize";   //附件大小

        /// <summary>
        /// Field names written on each WF_Attachment row that SaveFlowFile builds.
        /// </summary>
        private const string FileId = "FileID";                   // 文件id

        private const string AllowDownLoad = "AllowDownLoad";  //允许下载

        private const string FileStorage = "FileStorage";  // 文件存储方式

        private const string Attachment = "Attachment";  // 附件对象

        private const string ExtName = "ExtName";  // 文件扩展名

        private const string AliasFileName = "AliasFileName";  //通过其他程序生成的文件，存储在文件服务器上的别名

        private const string ThumbnailId = "ThumbnailId";   //缩略图Id

        /// <summary>
        /// Serves as the open-parameter name for the task id in OnInitialize and as the task id
        /// field on saved attachment rows.
        /// </summary>
        private const string CstAssignId = "AssignId";   //审批任务ID

        private const string CstSessionId = "SessionId";//session Id

        private const string CstSessionBatchId = "SessionBatchId";//sessionBatch Id

        private const string FCreatorId = "FCreatorId";   //创建人

        /// <summary>
        /// SaveFlowFile writes these _Id variants with the current user's id and copies the creator
        /// values into the modifier fields.
        /// </summary>
        private const string FCreatorId_Id = "FCreatorId_Id";   //创建人

        private const string FCreateDate = "FCreateDate";   //创建时间

        private const string FModifierId = "FModifierId";   //修改人

        private const string FModifierId_Id = "FModifierId_Id";   //修改人

        private const string FModifyDate = "FModifyDate";   //修改时间

        #endregion

        /// <summary>
        /// 工作流附件服务
        /// </summary>
        private Core.Metadata.FormMetadata WfAttachMetadata
        {
            get
            {
                // Loaded from the form metadata cache on first use and kept for the plugin's
                // lifetime, so repeated saves do not look it up again.
                if (_wfAttachMetadata == null)
                {
                    _wfAttachMetadata = FormMetaDataCache.GetCachedFormMetaData(Context, "WF_Attachment");
                }
                return _wfAttachMetadata;
            }
        }

        //param
        private string _assignId = string.Empty;
        /// <summary>
        /// Defaults to Consent when the open parameters carry no ActionResult. Values such as
        /// Dissent and Reject switch whole branches in AfterBindData, DataChanged and submit.
        /// </summary>
        private string _actionResult = "Consent";
        /// <summary>
        /// Default localized action name. It fills FActionName and may prefill FComment in
        /// AfterCreateNewData.
        /// </summary>
        private string _actionName = ResManager.LoadKDString("同意", "002523000003801", SubSystemType.MOB);
        /// <summary>
        /// List form that GoToList reopens when the user closes the result screen.
        /// </summary>
        private string _listFormId = "MOB_WFTodoList";
        private string _billName = string.Empty;
        /// <summary>
        /// Holds the list filter read in OnInitialize so GoToList can restore the same list view.
        /// </summary>
        private FilterData _filterData = new FilterData();
        /// <summary>
        /// Queue of uploaded attachments. AfterMobileUpload adds to it, MobileDeleteFile removes
        /// from it, and SaveFlowFile persists it only after a successful approval.
        /// </summary>
        private List<FlowFileUploadEntity> _flowFiles = new List<FlowFileUploadEntity>();

        /// <summary>
        /// 签字人路径
        /// </summary>
        private string _signaturePath;

        /// <summary>
        /// 节点配置是否显示签名
        /// </summary>
        private bool _isShowSignature;

        /// <summary>
        /// 节点是否开启了业务审批手签
        /// </summary>
        private bool _isMobileEsignature;

        /// <summary>
        /// 新版业务审批手写签名
        /// </summary>
        private byte[] _mobileEsignature;

        /// <summary>
        /// A value of 0 keeps file bytes in the attachment row. Any other value uploads the bytes
        /// to the file server first and stores only the returned file id.
        /// </summary>
        private int _fileStorageType; 

        /// <summary>
        /// Selected grid row indexes cached per key of the form post_node_policy (see
        /// GetSelectUserKey). AddHandlerRow returns a cached list instead of recomputing defaults,
        /// so switching back to a node restores its earlier picks.
        /// </summary>
        private readonly Dictionary<string, List<int>> _selectRows = new Dictionary<string, List<int>>();
        /// <summary>
        /// Name of a node whose handler selection is empty, set by SetNextApprovalHandler. A
        /// non-blank value blocks SUBMIT with a message.
        /// </summary>
        private string _activityIdStr = string.Empty;
        /// <summary>
        /// Parallel to the FHandlerEntity rows: grid row i is member i here. ReadEntryUserMembers
        /// and SetSelectRows depend on this alignment.
        /// </summary>
        private readonly List<UserMember> _userMemberList = new List<UserMember>();//下一步处理人 实体信息
        private Core.Metadata.FormMetadata _wfAttachMetadata;

        #region 审批流用到参数

        /// <summary>
        /// Wrapper around the task's approval state. It is created in OnInitialize, and nearly
        /// every method reads through it, so it must exist before any other handler runs.
        /// </summary>
        private MobApprovalHandleWrapper _approvalHandle;
        private NextPersonModelList _NextPersonModelList;//下一步处理人实体信息
        /// <summary>
        /// Keyed by activity id and rebuilt by InitNextPersonCollection whenever the candidate list
        /// changes.
        /// </summary>
        private Dictionary<int, ActivityNextPersonCollection> _dictNextPerson;//下一步处理人 实体信息集合
        /// <summary>
        /// Models for the node chosen ahead of time. It is filled on a backward reject by
        /// GetSelectedNextPersonModel, or with the matching candidate when FNode changes.
        /// </summary>
        private NextPersonModelList _selectedNextPersonModel;//下一步处理人实体信息（选择的活动节点）
        /// <summary>
        /// Cached user rows from GetUserObjects. SetEntryData joins node members against them to
        /// get account and name.
        /// </summary>
        private DynamicObjectCollection _userObjects;//用户信息集合
        /// <summary>
        /// True when the request looks like a desktop browser. It hides the signature picker and
        /// triggers the handwriting error in AfterBindData.
        /// </summary>
        private bool _isPC;
        /// <summary>
        /// Set in AfterBindData. DoApproval reads FRejectReturn only when this is true.
        /// </summary>
        private bool _isAllowRejectReturn;//是否允许驳回退回

        #endregion

        public override void OnInitialize(InitializeEventArgs e)
        {
            // Each optional parameter overrides its field default only when present; missing
            // parameters keep the defaults declared above.
            if (e.Paramter.GetCustomParameter(CstAssignId) != null)
            {
                _assignId = e.Paramter.GetCustomParameter(CstAssignId).ToString();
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
            // Copies the list filter from the open parameters so GoToList can reopen the list with
            // it.
            MobileHelper.GetFilterParameter(ref _filterData, e);
            // The wrapper must be built before the lines below, because loading the next-person
            // models and the preselected node both go through it.
            _approvalHandle = new MobApprovalHandleWrapper(Context, _assignId,this.View);

            // A null result becomes an empty list, so later loops over ModelList need no null
            // check. InitNextPersonCollection then builds _dictNextPerson from it.
            _NextPersonModelList = _approvalHandle.GetNextPersonModelList(_actionResult) ?? new NextPersonModelList();
            InitNextPersonCollection();
            _selectedNextPersonModel = GetSelectedNextPersonModel() ?? new NextPersonModelList();

            // Starts true only when a request with browser info exists and reports a non-mobile
            // device. With no HttpContext it stays false and the user-agent check below is
            // skipped.
            _isPC = HttpContext.Current != null && HttpContext.Current.Request != null  && HttpContext.Current.Request.Browser != null && !HttpContext.Current.Request.Browser.IsMobileDevice;
            if (_isPC) //移动端ipad返回IsMobileDevice是False判断不准确这里判断两次
            {
                // A missing request or user agent is treated as empty text. Empty text matches
                // none of the patterns, so _isPC stays true.
                var userAgent = HttpContext.Current == null || HttpContext.Current.Request == null
                    ? string.Empty
                    : HttpContext.Current.Request.UserAgent ?? string.Empty;
                Regex uaIpad = new Regex("ipad", RegexOptions.IgnoreCase);
                // iPhone agents are left to IsMobileDevice.
                Regex uaAndroid = new Regex("android", RegexOptions.IgnoreCase);
                Regex uaWin = new Regex("win", RegexOptions.IgnoreCase);
                Regex uaTouch = new Regex("touch", RegexOptions.IgnoreCase);
                // Example: an agent containing both "Windows" and "Touch" matches win and touch,
                // so isMobile is true and _isPC turns false. A desktop Windows agent without
                // "touch" stays PC.
                var isMobile = uaIpad.IsMatch(userAgent) || //ipad
                               uaAndroid.IsMatch(userAgent) || //android
                               (uaWin.IsMatch(userAgent) && uaTouch.IsMatch(userAgent)); //windows移动设备
                _isPC = !isMobile;
            }

            // Sets the page and toolbar style classes and adds the approval HTML template before
            // any data is bound.
            LoadHtmlTemplate();
            // Read once per form. AfterMobileUpload and SaveFlowFile both use it to pick between
            // inline bytes and file-server storage.
            _fileStorageType = FileServerHelper.GetFileStorgaeType(Context);
        }

        protected AssignResultApprovalType GetAssignResultType(Activity checkStartActivity = null)
        {
            // Uses the form's current _actionResult. GetOpinionFilter relies on it to restrict
            // opinions by approval type.
            return _approvalHandle.GetAssignResultType(_actionResult, checkStartActivity);
        }
        public AssignResultApprovalType GetAssignResultType(ApprovalItem approvalItem, string actionResult, Activity checkStartActivity = null)
        {
            // Overload for callers that pass their own approval item and action instead of this
            // form's state.
            return _approvalHandle.GetAssignResultType(approvalItem, actionResult, checkStartActivity);
        }
        #region 页面加载
        /// <summary>
        /// 界面模型加载过后执行
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            // The interaction and close layouts start hidden; GoToInteractive reveals them when an
            // approval needs user interaction.
            View.GetControl("FInteractiveLayout").SetCustomPropertyValue("visible", false);
            View.GetControl("FCloseLayout").SetCustomPropertyValue("visible", false);
            // A missing or non-boolean parameter value counts as false, which hides both upload
            // controls.
            var iOpen = ObjectUtils.Object2Bool(SystemParameterServiceHelper.GetParamter(View.Context, 0, 0, "WF_SystemParameter", "FIsNewApprovalProcess"), false);

            View.GetControl(FIMGUPFLOWKEY).Visible = iOpen;
            View.GetControl(FFILELOWLAYOUTKEY).Visible = iOpen;

            #region 设置驳回退回是否显示

            if (!ObjectUtils.IsNullOrEmpty(_actionResult))
            {
                // Decides whether the reject-return switch applies; when it doesn't, the layout is
                // hidden and DoApproval ignores FRejectReturn.
                _isAllowRejectReturn = AssignApprovalBaseEditSingle.GetAllowRejectReturn(this._approvalHandle.ApprovalItem, this._actionResult);
                if (!_isAllowRejectReturn)
                {
                    View.GetControl("FRejectReturnLayout").SetCustomPropertyValue("visible", false);
                }
            }

            #endregion

            #region 与PC一致，隐藏指定人处理

            // The post selector is hidden when the wrapper reports that no post choice is offered.
            if (!_approvalHandle.PostVisible)
            {
                View.GetControl("FPostLayout").SetCustomPropertyValue("visible", false);
            }

            View.GetControl("FTopLayout").SetCustomPropertyValue("visible", false);
            View.GetControl("FHandlerStr").SetCustomPropertyValue("visible", false);
            View.GetControl("FNextHandlerLableLayout").SetCustomPropertyValue("visible", false);

            // When the action is not a reject, the reject-policy layout is hidden.
            bool isReject;
            // Also sets FAddHandlerLayout visibility; only the isReject output is used here.
            IsCanAddParticipant(out isReject);
            if (!isReject)
            {
                View.GetControl("FFromHandlerLayout").SetCustomPropertyValue("visible", false);
            }
            // Dissent hides the next-handler panel. Every other action fills FNode and the handler
            // grid through SetNextPersonModel.
            if (StringUtils.EqualsIgnoreCase(_actionResult, "Dissent"))
            {
                View.GetControl("FNextHandlerLayout").SetCustomPropertyValue("visible", false);
            }
            else
            {
                SetNextPersonModel();
            }
            // For a reject other than Dissent, the panel is forced visible. Checkboxes show when
            // the node allows specifying next handlers or rejecting, and the node combo is
            // editable only when rejecting to a chosen node is allowed.
            if (_approvalHandle.IsReject(_actionResult)
                && !StringUtils.EqualsIgnoreCase(_actionResult, "Dissent"))
            {
                var canSpecifyNext = _approvalHandle.NextHandle.ActivityCanSpecifyNext || _approvalHandle.NextHandle.ActivityCanReject; //配置驳回是否允许选自选还是自动 
                View.GetControl("FNextHandlerLayout").SetCustomPropertyValue("visible", true);
                MobileListIsShowCheckBox(canSpecifyNext);
                View.GetControl<ComboFieldEditor>("FNODE").Enabled = _approvalHandle.NextHandle.ActivityCanReject;
                View.UpdateView("FNODE");
            }
            else if (!_approvalHandle.NextHandle.ActivityCanSpecifyNext)
            {
                // When next handlers can't be specified, checkboxes and the node combo are
                // disabled. The panel stays visible only if the grid already holds rows.
                if (!StringUtils.EqualsIgnoreCase(_actionResult, "Dissent"))
                {
                    MobileListIsShowCheckBox(_approvalHandle.NextHandle.ActivityCanSpecifyNext);
                    View.GetControl<ComboFieldEditor>("FNODE").Enabled = _approvalHandle.NextHandle.ActivityCanSpecifyNext;
                    View.UpdateView("FNODE");

                    // Counts all grid rows, not just selected ones; an empty grid hides the panel.
                    var count = GetHandlerCount();
                    View.GetControl("FNextHandlerLayout").SetCustomPropertyValue("visible", count > 0);
                }
                else
                {
                    View.GetControl("FNextHandlerLayout").SetCustomPropertyValue("visible", _approvalHandle.NextHandle.ActivityCanSpecifyNext);

                }

            }
            #endregion

            #region 意见字段必录设置

            // Marks FComment as required and passes FCOMMENTLABLE as the label key for the
            // required marker.
            JSONObject target = new JSONObject();
            target.Put("key", "FCOMMENTLABLE");
            target.Put("target", " ");
            MobileServiceHelper.IsFieldMustInput(View, "FComment", true, target);

            #endregion

            #region 业务审批手写签名处理

            // Signature flags come from the current activity definition. An ApprovalActivity
            // exposes them directly and a NativeActivity through its first ApprovalAction event;
            // any other activity type leaves both flags false.
            if (_approvalHandle.NextHandle.ActivityDefine is ApprovalActivity)
            {
                var item = _approvalHandle.NextHandle.ActivityDefine as ApprovalActivity;
                _isShowSignature = item != null && item.Esignature;
                _isMobileEsignature = item != null && item.IsMobileEsignature;
            }
            else if (_approvalHandle.NextHandle.ActivityDefine is NativeActivity)
            {
                var item = _approvalHandle.NextHandle.ActivityDefine as NativeActivity;
                // Only the first ApprovalAction among the action events is considered.
                var value = item.ActionEvents.FirstOrDefault(var => var is ApprovalAction);
                if (value != null && value is ApprovalAction)
                {
                    var actionEvent = value as ApprovalAction;
                    // Each flag needs its setting to be present and to evaluate true against a
                    // fresh ActionEventContext.
                    _isShowSignature = actionEvent != null && actionEvent.Esignature != null
                                       && actionEvent.Esignature.GetValue(new ActionEventContext());
                    _isMobileEsignature = actionEvent != null && actionEvent.IsMobileEsignature != null
                                          && actionEvent.IsMobileEsignature.GetValue(new ActionEventContext());
                }
            }
            // Forced mobile handwriting can't be done on a PC, so an error is shown, but the rest
            // of the form still loads.
            if (_isShowSignature && _isMobileEsignature && _isPC)
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("已开启移动端强制手签，请在手机端进行签名审批！", "0025667030039761", SubSystemType.MOB), "");
            }

            #endregion

            #region 工作流附件兼容旧版本客户端

            // Older clients can't use the upload controls, so they are hidden here whatever the
            // system parameter said above.
            var clietIsNew = MobileServiceHelper.IsNewClient();

            if (!clietIsNew)
            {
                View.GetControl(FIMGUPFLOWKEY).SetCustomPropertyValue("visible", false);
                View.GetControl(FFILELOWLAYOUTKEY).SetCustomPropertyValue("visible", false);
            }

            #endregion

            // The signature picker shows only on mobile devices and only when the node asks for a
            // signature.
            View.GetControl(FSIGNFLOWLAYOUTKEY).Visible = !_isPC && _isShowSignature;

            // With RequireQuickSubmit set and no post to choose, the form submits itself at once
            // through the same path as the SUBMIT button.
            if (!ObjectUtils.IsNullOrEmpty(View.OpenParameter.GetCustomParameter("RequireQuickSubmit"))
                && !_approvalHandle.PostVisible)
            {
                ButtonClick(new ButtonClickEventArgs("SUBMIT", "-1"));
            }

            // Tells the client template that server-side setup is done; the client later reports
            // back with the "loaded" request.
            View.InvokeMobileClientJsMethod("MOB_ApprovalTpl.onLoad", null);
        }

        /// <summary>
        /// Overload for callers that only need the FAddHandlerLayout visibility refreshed.
        /// </summary>
        private void IsCanAddParticipant()
        {
            bool isReject;
            IsCanAddParticipant(out isReject);
        }

        private void IsCanAddParticipant(out bool isReject)
        {
            // Starts from the task's own add-participant permission. For a reject it also requires
            // the chosen policy not to be RejectTo, so rejecting to the node's actual handlers
            // hides the add option.
            bool usedForAddParticipant = _approvalHandle.ApprovalAssign.CanAddParticipant;
            isReject = _approvalHandle.IsReject(_actionResult);
            if (isReject)
            {
                bool backTo = this.GetRejectPolicyId() != (int)RejectPolicy.RejectTo; //节点参与人
                usedForAddParticipant = backTo && usedForAddParticipant;
            }
            View.GetControl("FAddHandlerLayout").SetCustomPropertyValue("visible", usedForAddParticipant);
        }

        /// <summary>
        /// 获取下一步处理人个数
        /// </summary>
        /// <returns></returns>
        private int GetHandlerCount()
        {
            // Counts every row in the handler entry, selected or not.
            return Model.GetEntryRowCount("FHandlerEntity");
        }

        private int GetSelectedRowsCount(string key)
        {
            // Returns 0 when the list control or its selection is missing, so callers can treat
            // both as nothing selected.
            var entity = View.GetControl<MobileListViewControl>(key);
            if (entity == null)
            {
                return 0;
            }

            var selectedRows = entity.GetSelectedRows();
            if (selectedRows == null)
            {
                return 0;
            }

            return selectedRows.Length;
        }

        private void SetHandlerCount()
        {
            // The accordion header shows how many handlers are selected, not the total row count.
            int count = GetSelectedRowsCount("FHandlerEntity");
            View.SetControlCustomProperty("FACCORDIONPANEL", "ChildrenCount", count);
            View.UpdateView("FAccordionPanel");
        }

        private void LoadHtmlTemplate()
        {
            View.SetActivePageClassName("kd-mob-xwf-approval-wrap"); //修改页面样式
            View.SetControlCustomProperty("FTABMENUFIELD", "className", "kd-mob-xwf-bottom-menu-wrap approval"); //修改审批按钮工具栏样式

            // Later client calls such as MOB_ApprovalTpl.onLoad and showSignature are made after
            // this template is added.
            View.AddHtmlFragments("../mobile/template/wf/approvalTpl.html");//使用模板

            View.SetControlCustomProperty("FACCORDIONPANEL", "className", "kd-mob-xwf-approval-list-wrap");//添加处理人手风琴样式
        }
        #endregion

        #region 值设置及取值

        /// <summary>
        /// 创建新单据
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewData(EventArgs e)
        {
            // Bill and action names come from the open parameters read in OnInitialize.
            Model.SetValue("FBillName", _billName);
            Model.SetValue("FActionName", _actionName);

            // When IsFieldMustInput reports false, the comment is prefilled with the action name;
            // otherwise the comment is left for the user to type.
            var isSet = MobileServiceHelper.IsFieldMustInput(View, "FComment", false);
            if (!isSet)
            {
                Model.SetValue("FComment", _actionName);
            }

            // The first post becomes the default choice. A null or empty list leaves FPost
            // untouched.
            if (_approvalHandle.PostList != null && _approvalHandle.PostList.Count > 0)
            {
                ComboFieldEditor mobileComboEditor = this.View.GetControl<ComboFieldEditor>("FPost");
                mobileComboEditor.SetComboItems(_approvalHandle.PostList);
                Model.SetValue("FPost", _approvalHandle.PostList[0].EnumId);
            }

            // The next-handle wrapper is set up for the selected post unless handler control is on
            // and a next handler was already set.
            if (!_approvalHandle.NextHandlerControl || !_approvalHandle.IsSetNextHandler)
            {
                InitNextHandleWrapper();
            }

            //确保审批手机端只显示指定的处理人
            foreach (NextPersonModel model in _NextPersonModelList.ModelList)
            {
                // ToList replaces SelectUserList with a new list, so the Clear below acts on that
                // copy rather than on the list the model held before.
                model.SelectUserList = model.SelectUserList.ToList();
                if (_approvalHandle.NextHandlerControl)//优化后的逻辑
                {
                    // With handler control on, no user starts selected; AddHandlerRow then selects
                    // only ids found in the node's SelectUserMemberIdsList.
                    model.SelectUserList.Clear();
                }
            }
            // Rebuilt after the clears so each collection's selected id list matches the now-empty
            // selections.
            InitNextPersonCollection();

            // The handler summary text is filled only in the same cases in which the wrapper was
            // initialized above.
            if (!_approvalHandle.NextHandlerControl || !_approvalHandle.IsSetNextHandler)
            {
                string nextHandler = _approvalHandle.NextHandle.GetHandlerString(_actionResult);
                Model.SetValue("FHandler", nextHandler);
            }
            // Dissent has no next node, so the node and policy combos are filled only for other
            // actions.
            if (!StringUtils.EqualsIgnoreCase(_actionResult, "Dissent"))
            {
                InitComboFieldEditor();
            }
        }

        private void SetNextPersonModel()
        {
            // Returns without changes when no model applies, for example when there are no
            // candidate nodes.
            NextPersonModel nextPersonModel = GetNextPersonModel();
            if (nextPersonModel == null)
            {
                return;
            }
            int nextNodeId = nextPersonModel.ActivityId;
            // FNode must be set before the grid is filled, because AddHandlerRow builds its
            // selection cache key from FNode through GetActivityId.
            View.Model.SetValue("FNode", nextNodeId);
            View.UpdateView("FNode");
            SetHandlerEntrtyData(nextNodeId, nextPersonModel);

            // Countersign nodes always show checkboxes so several handlers can be picked.
            if (_approvalHandle.NextHandle.NextCountersignActivityIds.Contains(nextNodeId))
            {
                MobileListIsShowCheckBox(true);
            }
        }

        private NextPersonModel GetNextPersonModel()
        {
            // Picks the node model in priority order: a model already chosen; a backward reject to
            // the start node; a Reject with a reject model (start node or that model); nothing
            // when there are no candidates; otherwise the candidate matching FNode.
            NextPersonModel model = null;
            if (_selectedNextPersonModel != null && _selectedNextPersonModel.ModelList.Count > 0)
            {
                // Only the first preselected model is used, even if several were returned.
                model = _selectedNextPersonModel.ModelList[0];
            }
            else if (_approvalHandle.NextHandle.IsBackwardReject(_actionResult)
                     && _approvalHandle.ApprovalAssign != null && _approvalHandle.ApprovalAssign.IsRejectStartNode)
            {
                #region [驳回 驳回节点为发起人, 不反填发起人]
                // Rejecting to the start node takes the start-node candidate without filling in
                // the initiator.
                model = GetRejectStartNode();
                #endregion
            }
            else if (StringUtils.EqualsIgnoreCase(_actionResult, "Reject")
                     && _approvalHandle.NextHandle.RejectActivityModel != null)
            {
                // Same start-node rule for a plain Reject; otherwise the wrapper's reject model is
                // used as is.
                if (_approvalHandle.ApprovalAssign != null && _approvalHandle.ApprovalAssign.IsRejectStartNode)
                {
                    model = GetRejectStartNode();
                }
                else
                {
                    model = _approvalHandle.NextHandle.RejectActivityModel;
                }
            }
            else if (_NextPersonModelList.ModelList.Count == 0)
            {
                // Side effect: hides the next-handler panel. The method then returns null, so
                // SetNextPersonModel does nothing.
                View.GetControl("FNextHandlerLayout").SetCustomPropertyValue("visible", false);
            }
            else
            {
                // Normal forward case: the candidate matching FNode, or the first one.
                model = GetActivityNextPersonModel();
            }

            return model;
        }

        /// <summary>
        /// 获取驳回到发起节点的那些处理人信息
        /// </summary>
        /// <returns></returns>
        private NextPersonModel GetRejectStartNode()
        {
            // Falls through three sources: the candidate with activity id 1 (the node
            // SetHandlerEntrtyData treats as the first node), then the wrapper's reject model,
            // then the FNode match.
            var nextPersonModel = _NextPersonModelList.ModelList.FirstOrDefault((model) => model.ActivityId == 1)
                   ?? _approvalHandle.NextHandle.RejectActivityModel
                   ?? GetActivityNextPersonModel();
            return nextPersonModel;
        }

        /// <summary>
        /// 设置到下一个节点的那些节点信息
        /// </summary>
        /// <returns></returns>
        private NextPersonModel GetActivityNextPersonModel()
        {
            // Matches the current FNode. When nothing matches (an empty FNode gives id 0), the
            // first candidate is used; an empty ModelList makes that [0] index throw.
            var activityId = GetActivityId();
            NextPersonModel model = _NextPersonModelList.ModelList.FirstOrDefault(a => a.ActivityId == activityId)
                                    ?? _NextPersonModelList.ModelList[0];
            return model;
        }
        #endregion
        #region 处理人记录
        private void SetHandlerEntrtyData(int nextNodeId, NextPersonModel nextPersonModel = null)
        {
            // For node 1 only the system parameter decides: FRejectToParticipants true fills the
            // node's participants (BackTo, FFromHandler "1"), false fills its actual handlers
            // (RejectTo, "0").
            if (nextNodeId == 1)
            {
                //返回到第一个节点重新办理的情况
                var parameter = SystemParameterServiceHelper.Load(Context, 0, 0, "WF_SystemParameter", 0, true);
                // A missing or non-boolean parameter value counts as false, giving the RejectTo
                // branch.
                var isRejectToParticipants = ObjectUtils.Object2Bool(parameter["FRejectToParticipants"], false);
                //系统参数为True时重算驳回退回返回到第一个节点时反填处理人
                if (isRejectToParticipants)
                {
                    this.Model.SetValue("FFromHandler", "1");
                    SetEntryData(nextNodeId, RejectPolicy.BackTo);
                }
                else
                {

                    this.Model.SetValue("FFromHandler", "0");
                    SetEntryData(nextNodeId, RejectPolicy.RejectTo);
                }
            }
            else
            {
                // Other nodes default to BackTo with FFromHandler "1".
                string fromHandler = "1";
                RejectPolicy policy = RejectPolicy.BackTo;
                var parameter = SystemParameterServiceHelper.Load(Context, 0, 0, "WF_SystemParameter", 0, true);
                var isRejectToParticipants =
                    ObjectUtils.Object2Bool(parameter["FRejectToParticipants"], false);
                // Switches to RejectTo only when the parameter is off, the action is a reject and
                // the model has recorded actual handlers.
                if (!isRejectToParticipants
                    && this._approvalHandle.IsReject(this._actionResult)
                    && nextPersonModel != null
                    && nextPersonModel.ActHandlerList != null && nextPersonModel.ActHandlerList.Count > 0) //如果驳回给最后一个审批人==给指定节点中审批人 ,但需要add参与人
                {
                    fromHandler = "0";
                    policy = RejectPolicy.RejectTo;
                    // Marking handlers as set makes SUBMIT push the grid selection back through
                    // SetNextApprovalHandler.
                    this._approvalHandle.IsSetNextHandler = true;
                }
                // The policy field is set before SetEntryData, because the selection cache key
                // built there includes it.
                this.Model.SetValue("FFromHandler", fromHandler);
                SetEntryData(nextNodeId, policy);
            }
            // Recomputes FAddHandlerLayout because the policy may just have changed.
            IsCanAddParticipant();
            View.UpdateView("FFromHandler");
        }

        /// <summary>
        /// 界面数据变化事件处理
        /// </summary>
        /// <param name="e"></param> 
        public override void DataChanged(DataChangedEventArgs e)
        {
            // A post change rebuilds everything that depends on the post: the candidate list, the
            // dictionary, the chosen node, the wrapper state, the combos and the grid.
            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FPost"))
            {
                _NextPersonModelList = _approvalHandle.GetNextPersonModelList(_actionResult) ?? new NextPersonModelList();
                InitNextPersonCollection();
                _selectedNextPersonModel = GetSelectedNextPersonModel() ?? new NextPersonModelList();
                InitNextHandleWrapper();
                if (!StringUtils.EqualsIgnoreCase(_actionResult, "Dissent"))
                {
                    InitComboFieldEditor();
                    SetNextPersonModel();
                }
                string nextHandler = _approvalHandle.NextHandle.GetHandlerString(_actionResult);
                // Cleared after SetNextPersonModel, which may set it through SetHandlerEntrtyData,
                // so that submit uses the new post's defaults until the user edits handlers.
                _approvalHandle.IsSetNextHandler = false;
                IsCanAddParticipant();
                // FHandler gets the summary computed before the flag was cleared.
                this.Model.SetValue("FHandler", nextHandler);
                return;
            }

            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FHandlerStr"))
            {
                // The typed handler text is passed to the wrapper unchanged.
                string handler = View.Model.GetValue("FHandlerStr").ToString();
                _approvalHandle.SetHandler(_actionResult, handler);
                return;
            }

            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FNode"))
            {
                // The wrapper is reinitialized on every node change, before the empty-value check.
                InitNextHandleWrapper();

                // A change to or from empty stops here; saving the old node and loading the new
                // one need both values.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(e.NewValue)
                    || ObjectUtils.IsNullOrEmptyOrWhiteSpace(e.OldValue))
                {
                    return;
                }

                // Before switching, the current grid selection is written into the old node's
                // model under the current policy, so returning to that node keeps its choices.
                var activityId = Convert.ToInt32(e.OldValue);
                RejectPolicy policy = (RejectPolicy)GetRejectPolicyId();
                GetEntryData(activityId, policy);

                activityId = Convert.ToInt32(e.NewValue);
                _selectedNextPersonModel = new NextPersonModelList();
                // The chosen-node list holds only candidates with the new id and is handed to the
                // wrapper as the specified next list.
                _selectedNextPersonModel.ModelList = _NextPersonModelList != null && _NextPersonModelList.ModelList != null
                                                     ? _NextPersonModelList.ModelList.Where((item) => item.ActivityId == activityId).ToList()
                                                     : new List<NextPersonModel>();
                _approvalHandle.NextHandle.SetSpecifyNextList(_actionResult, _selectedNextPersonModel);
                // GetNextPersonModel takes its first branch when a candidate matched, otherwise
                // one of its fallbacks.
                var nextPersonModel = GetNextPersonModel();
                SetHandlerEntrtyData(activityId, nextPersonModel);
                // Set after SetHandlerEntrtyData so that a node change always counts as a handler
                // edit at submit.
                _approvalHandle.IsSetNextHandler = true;
                IsCanAddParticipant();
                return;
            }

            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FFromHandler"))
            {
                // With no node chosen there is no grid to refill.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(Model.GetValue("FNode")))
                {
                    return;
                }
                var activityId = GetActivityId();
                var policyId = GetRejectPolicyId().ToString();
                // "0" maps to RejectTo and anything else to BackTo, matching the combo items built
                // in InitComboFieldEditor.
                if (policyId == "0")
                {
                    SetEntryData(activityId, RejectPolicy.RejectTo);
                }
                else
                {
                    SetEntryData(activityId, RejectPolicy.BackTo);
                }
                _approvalHandle.IsSetNextHandler = true;
                IsCanAddParticipant();
                return;
            }

            if (StringUtils.EqualsIgnoreCase(e.Field.Key, "FCheckAll"))
            {
                // The value is cast directly to bool, so FCheckAll must hold a boolean.
                SetHandlerEntityAllChecked((bool)Model.GetValue("FCheckAll"));
                _approvalHandle.IsSetNextHandler = true;
            }
        }

        private int GetRejectPolicyId()
        {
            var id = 0;
            // Non-numeric text yields 0. FFromHandler must hold a value, because ToString is
            // called on it directly.
            Int32.TryParse(Model.GetValue("FFromHandler").ToString(), out id);
            return id;
        }

        private int GetActivityId()
        {
            var id = 0;
            // Same rule for FNode: non-numeric text gives 0, and the field must not be null.
            Int32.TryParse(Model.GetValue("FNode").ToString(), out id);
            return id;
        }
        private void SetHandlerEntityAllChecked(bool isChecked)
        {
            // Checking selects indexes 0 to count-1 (4 rows give 0,1,2,3); unchecking clears the
            // selection. Both are stored in the per-key cache through SetSelectRows.
            if (isChecked)
            {
                var selectRows = new List<int>();
                var count = GetHandlerCount();
                for (var i = 0; i < count; i++)
                {
                    selectRows.Add(i);
                }
                SetSelectRows(selectRows);
            }
            else
            {
                var selectRows = new List<int>();
                SetSelectRows(selectRows);
            }
            View.UpdateView("FHandlerEntity");
            // Refreshes the accordion's selected count after the grid is redrawn.
            SetHandlerCount();
        }
        #endregion
        #region 提交
        /// <summary>
        /// 界面工具栏点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            // The key is upper-cased, so the case labels below must be upper case.
            switch (e.Key.ToUpper())
            {
                case "SUBMIT":
                    {
                        // When handlers were touched, the grid selection is written back into the
                        // models first. Passing false leaves IsSetNextHandler as it is.
                        if (_approvalHandle.IsSetNextHandler)
                        {
                            SetNextApprovalHandler(false);
                        }
                       
                        // A true result means the required comment is missing, and the submit
                        // stops.
                        var isShowErr = MobileServiceHelper.IsShowFieldMustInptTips(View, "FComment",
                             "FCommentLable");
                        if (isShowErr)
                        {
                            return;
                        }
                        // A node with no chosen handler, recorded by SetNextApprovalHandler, is
                        // named in the message and nothing is submitted.
                        if (!string.IsNullOrWhiteSpace(_activityIdStr))
                        {
                            View.ShowMessage(string.Format(ResManager.LoadKDString("请选择节点{0}的处理人!", "002406030024403", SubSystemType.MOB), _activityIdStr));
                            return;
                        }
                        else
                        {
                            DoApproval();
                        }

                        break;
                    }
                case "CANCEL":
                    {
                        // Returns "Detail" to the parent form before closing this one.
                        View.ReturnToParentWindow("Detail");
                        View.Close();
                        break;
                    }
            }
        }

        /// <summary>
        /// 工具栏按钮点击事件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterButtonClick(AfterButtonClickEventArgs e)
        {
            switch (e.Key.ToUpper())
            {
                case "FAPPROVAL": //提交
                    {
                        // FAPPROVAL goes straight to DoApproval, without SUBMIT's handler
                        // write-back, comment check and empty-node check.
                        DoApproval();
                        break;
                    }
                case "FBUTTONOK": //成功
                    {
                        // Reruns the approval after the user confirms on the interaction screen.
                        RedoApproval();
                        break;
                    }
                case "FBUTTONCLOSE": //关闭
                    {
                        GoToList();
                        break;
                    }
                case "FBUTTONCANCEL": //取消
                    {
                        // Cancel resets the interaction flag and restores the main layout, undoing
                        // GoToInteractive's layout switch.
                        _approvalHandle.WfProvider.ResetInteractionFlag();
                        View.GetControl("FMainLayout").SetCustomPropertyValue("visible", true);
                        View.GetControl("FInteractiveLayout").SetCustomPropertyValue("visible", false);
                        break; //不处理重新归档等
                    }
                case "FNEXTHANDLER":
                    { 
                        // Delegates to the wrapper with the current post.
                        SetNextHandler();
                        break;
                    }
            }
        }

        public override void AfterMobileClientRequest(MobileClientRequestEventArgs e)
        {
            // Keys are matched exactly (case-sensitive), unlike the button keys.
            switch (e.Key)
            {
                case "showLayer": //form弹出层后的回调方法
                    {
                        // The reply from the success layer shown by ShowSuccessTips is passed to
                        // the provider together with this view.
                        _approvalHandle.WfProvider.OnApprovalLayerBack(View, e.Value);
                        break;
                    }
                case "loaded":
                    {
                        // Signature state is pushed only after the client reports the page loaded,
                        // because it calls client JS methods.
                        PageLoaded();
                        break;
                    }
                case "option": //点击选项后的方法
                    {
                        _approvalHandle.WfProvider.OnApprovalOptionBack(View, e.Value);
                        break;
                    }
            }
        }
        #endregion

        #region 签名
        protected virtual void PageLoaded()
        {
            // Nodes without signature settings need no signature setup.
            if (!_isShowSignature)
            {
                return;
            }

            // With forced mobile handwriting the stored user signet is ignored and the signature
            // must be drawn. Otherwise the signet path becomes the current signature.
            if (!_isMobileEsignature)
            {
                DynamicObject result = Kingdee.BOS.ServiceHelper.UserServiceHelper.GetSignetImage(base.Context, base.Context.UserId);
                if (result != null)
                {
                    _signaturePath = Convert.ToString(result["FSIGNETPATH"]);
                }
            }

            // Sets the label text first, then sends the path and bytes to the client.
            InitSignatureInfo();
            SetSignatureInfoInPage();
        }
        #endregion

        private void DoApproval()
        {
            // With a node chosen, that node's members are refreshed and it becomes the approval
            // target before validation.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(this.Model.GetValue("FNode")))
            {
                var activityId = GetActivityId();
                UpdateActivityNextPersonCollection(activityId);
                _approvalHandle.SetApprovalArgTarget(activityId);
            }

            // Forced handwriting needs a signature drawn in this session (_mobileEsignature); a
            // saved signet path alone does not count.
            if (_isShowSignature && _isMobileEsignature && _mobileEsignature == null)
            {
                View.ShowErrMessage(
                    ResManager.LoadKDString("请先进行业务审批手写签名！", "0025667030037467", SubSystemType.MOB), "");
                return;
            }

            #region [校验 批准处理人是否为空]

            // Rows exist but none is selected: submission stops. An empty grid passes this check.
            if (this.Model.GetEntryRowCount("FHandlerEntity") > 0
                && this.View.GetControl<MobileListViewControl>("FHandlerEntity").GetSelectedRows()
                    .Length == 0)
            {
                View.ShowErrMessage(
                    ResManager.LoadKDString("下一步处理人为空，请手工指定！", "002406030026590", SubSystemType.MOB),
                    ResManager.LoadKDString("待办任务提交失败", "002406030017293", SubSystemType.MOB));
                return;
            }

            #endregion

            var postId = GetPostId();
            var comment = string.Empty;
            // A null comment becomes empty text.
            if (Model.GetValue("FComment") != null)
            {
                comment = Model.GetValue("FComment").ToString();
            }
            // FRejectReturn is read only when the node allows it and the action is a reject;
            // otherwise false is sent.
            bool isReject = false;
            if (_isAllowRejectReturn && _approvalHandle.IsReject(this._actionResult))
            {
                isReject = (bool)this.Model.GetValue("FRejectReturn");
            }
            // The drawn signature bytes go with the approval. The callback below runs with the
            // wrapper's result.
            _approvalHandle.DoApproval(_actionResult, postId, comment, _mobileEsignature, isReject, View,//签名
                (result, processed) =>
                {
                    // Returns when there is no result or operation result, and on failure unless
                    // processed is false.
                    if (result == null || result.OperationResult == null || (!result.OperationResult.IsSuccess && processed != false))
                    {
                        return;
                    }
                    // Interaction means the server needs a user decision, so the form switches
                    // screens and the queued attachments are not saved yet.
                    if (result.ApprovalStatus == MobileApprovalStatus.Interaction)
                    {
                        GoToInteractive(result.OperationResult); //跳转交互界面
                    }
                    else
                    {
                        // Queued attachments are written only after the approval has gone through.
                        ShowSuccessTips();
                        SaveFlowFile();
                    }
                });
        }

        private void ShowSuccessTips()
        {
            // The layer content depends on the user's jump setting.
            var json = _approvalHandle.WfProvider.GetApprovalLayerJson(_approvalHandle.WfProvider.WfUserSettingModel.JumpType);

            View.InvokeMobileClientJsMethod("MOB_ApprovalTpl.showLayer", json);
        }

        /// <summary>
        /// 返回单据列表界面
        /// </summary>
        private void GoToList()
        {
            var showParameter = new Kingdee.BOS.Mobile.MobileListShowParameter
            {
                FormId = _listFormId
            };
            // Restores the filter captured in OnInitialize.
            MobileHelper.SetFilterParameter(_filterData, showParameter);
            View.ShowForm(showParameter);
        }

        /// <summary>
        /// 显示交互模式结果
        /// </summary>
        /// <param name="iOpResult"></param>
        private void GoToInteractive(IOperationResult iOpResult)
        {
            View.GetControl("FMainLayout").SetCustomPropertyValue("visible", false);
            View.GetControl("FInteractiveLayout").SetCustomPropertyValue("visible", true);
            // Interactive results show OK and Cancel (FBUTTONOK and FBUTTONCANCEL);
            // non-interactive ones show only Close.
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
            // The server's short message is shown on the interaction screen.
            Model.SetValue("FMessage", iOpResult.InteractionContext.SimpleMessage);
            View.UpdateView("FMessage");
        }

        private void RedoApproval()
        {
            // Reruns the stored action through the wrapper after confirmation.
            _approvalHandle.RedoApproval(_actionResult, true);
        }

        private void SetNextHandler()
        {
            var postId = GetPostId();
            _approvalHandle.SetNextHandler(_actionResult, postId, View);
        }

        private void InitNextHandleWrapper()
        {
            // Depends on FPost, so it has to run after FPost is set.
            var postId = GetPostId();
            _approvalHandle.InitNextHandleWrapper(_actionResult, postId);
        }

        private int GetPostId()
        {
            // Non-numeric text gives 0. FPost must hold a value because ToString is called on it
            // directly.
            var id = 0;
            Int32.TryParse(Model.GetValue("FPost").ToString(), out id);
            return id;
        }
        #region 点击事件
        public override void LabelClick(Kingdee.BOS.Mobile.PlugIn.Args.LabelClickEventArgs e)
        { 
            base.LabelClick(e);
            // Key comparison ignores case here, while the switch below matches FSIGNSELECTKEY
            // exactly.
            if (StringUtils.EqualsIgnoreCase(e.Key, "FCommentTemplate"))
            {
                UseOpinionInfo();
            }
            else if (StringUtils.EqualsIgnoreCase(e.Key, "FToAdd"))
            {
                AddApprovalHandler();
            }

            // Only the signature label is handled in the switch; other keys fall through to the
            // empty default.
            switch (e.Key)
            {
                case FSIGNSELECTKEY:
                    {
                        ShowSignatureForm();
                    }
                    break;

                default:
                    {
                    }
                    break;
            }
        }
        #endregion
        #region 签核
        protected virtual void ShowSignatureForm()
        {
            var parameter = new Kingdee.BOS.Core.DynamicForm.DynamicFormShowParameter();
            // With no signature path yet, the add form opens and its callback saves a new signet.
            // Otherwise the existing-signature form gets the forced flag and any drawn bytes.
            if (StringUtils.IsEmpty(this._signaturePath))
            {
                parameter.FormId = "MOB_AddHandwrittenSign";
                parameter.CustomParams["title"] =
                    ResManager.LoadKDString("业务审批手写签名", "0025667030037533", SubSystemType.MOB);
                View.ShowForm(parameter, this.FirstSignatureCallBack);
            }
            else
            {
                parameter.FormId = "MOB_HandwrittenSign";
                parameter.CustomParams["title"] =
                   ResManager.LoadKDString("业务审批手写签名", "0025667030037533", SubSystemType.MOB);
                // Lets the signature form show bytes already drawn in this session.
                parameter.CustomComplexParams.Add("isMobileEsignature", _isMobileEsignature);
                parameter.CustomComplexParams.Add("mobileEsignature", _mobileEsignature);
                View.ShowForm(parameter, this.SignatureCallBack);
            }
        }
        protected virtual void SignatureCallBack(Kingdee.BOS.Core.DynamicForm.FormResult formResult)
        {
            // A cancelled form returns no data, and the current signature is kept.
            if (formResult == null || formResult.ReturnData == null)
            {
                return;
            }
            // Anything other than a JSON object is ignored.
            var result = formResult.ReturnData as JSONObject;
            if (result == null)
            {
                return;
            }
            // Path and bytes both come from the returned JSON. An empty signature clears the drawn
            // bytes, which blocks a forced-handwriting submit.
            this._signaturePath = result.GetString("signaturePath");
            var signature = result.GetString("signature");
            _mobileEsignature = !StringUtils.IsEmpty(signature) ? Convert.FromBase64String(signature) : null;

            this.InitSignatureInfo();
            this.SetSignatureInfoInPage();
        }
        private void FirstSignatureCallBack(Kingdee.BOS.Core.DynamicForm.FormResult formResult)
        {
            if (formResult == null || formResult.ReturnData == null)
            {
                return;
            }
            // The add-signature form returns the image as text.
            string signatureText = Convert.ToString(formResult.ReturnData);
            StringBuilder stringBuilder = new StringBuilder();
            string imageText = signatureText;
            // For an HTML base64 image, only the text after the first comma is kept as image data.
            // For example, a comma at index 21 gives prefixLength 22 and dataLength equal to the
            // text length minus 22.
            if (ImageUtil.IsHtmlBase64Image(signatureText))
            {
                int prefixLength = signatureText.IndexOf(',') + 1;
                int dataLength = signatureText.Length - prefixLength;
                if (dataLength > 0 && prefixLength > 0 && prefixLength + dataLength <= signatureText.Length)
                {
                    imageText = Kingdee.BOS.Util.StringUtils.SubStr(signatureText, prefixLength, dataLength, "");
                    string prefix = Kingdee.BOS.Util.StringUtils.SubStr(signatureText, 0, prefixLength, "");
                    stringBuilder.Append(prefix);
                }
            }
            // Compressed before use; the result is read as base64 text below.
            signatureText = ImageUtil.CompressImage(imageText, 400, 0, CompressImageType.None, 70, 32);
            // Forced handwriting keeps the signature in memory for this approval only. The marker
            // path makes InitSignatureInfo treat the signature as present, and nothing is saved to
            // the user.
            if (_isMobileEsignature)
            {
                _signaturePath = !StringUtils.IsEmpty(signatureText) ? "mobileEsignature" : string.Empty;
                _mobileEsignature = !Kingdee.BOS.Util.StringUtils.IsEmpty(signatureText) ? Convert.FromBase64String(signatureText) : null;
                InitSignatureInfo();
                SetSignatureInfoInPage();
                return;
            }
            byte[] signetBytes = null;
            // Empty image text leaves signetBytes null, and null is what gets saved below.
            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(signatureText))
            {
                signetBytes = (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(signatureText) ? Convert.FromBase64String(signatureText) : null);
                // The decoded bytes are compressed once more before storage.
                signetBytes = ImageUtil.CompressImage(signetBytes, 0, 0, CompressImageType.None, 90, 50, true, false);
            }
            // Saves the signet to a temp file path, then stores the bytes and path on the user
            // record.
            _signaturePath = Kingdee.BOS.ServiceHelper.UserServiceHelper.SaveSignetToTempFilePath(base.Context, base.Context.UserId, signetBytes, _signaturePath);
            Kingdee.BOS.ServiceHelper.UserServiceHelper.UpdateSignetImage(base.Context, base.Context.UserId, signetBytes, _signaturePath);
            // A log entry records the signet being added.
            WriteSignatureLog();
            InitSignatureInfo();
            SetSignatureInfoInPage();
        }

        private void WriteSignatureLog()
        {
            // Logging errors are recorded and swallowed, so a failed log doesn't stop the
            // signature from showing.
            try
            {
                var operateName = ResManager.LoadKDString("添加", "00215424030037508", SubSystemType.MOB);
                var logObject = new Kingdee.BOS.Core.Log.LogObject();

                Core.Metadata.FormElement.Form form = View.BillBusinessInfo.GetForm();
                // The description combines the form name with the localized "add" word.
                logObject.Description = string.Format("{0} {1}", form.Name, operateName);
                logObject.Environment = Kingdee.BOS.Core.Log.OperatingEnvironment.Mobile;
                logObject.ObjectTypeId = form.Id;
                logObject.OperateName = ResManager.LoadKDString("保存", "00215424030037505", SubSystemType.MOB);
                // The log's key value is the current user's id, the owner of the signet.
                logObject.pkValue = Convert.ToString(Context.UserId);

                logObject.SubSystemId = form.SubsysId;
                Kingdee.BOS.ServiceHelper.LogServiceHelper.WriteLog(Context, logObject);
            }
            catch (Exception ex)
            {
                Kingdee.BOS.Log.Logger.Error("BOS MOBILE", ex.Message, ex);
            }
        }

        private void SetSignatureInfoInPage()
        {
            var json = new JSONObject();
            json["kdid"] = FSIGNSELECTKEY;
            // A non-blank path is made relative with "../"; for example "a/b.png" becomes
            // "../a/b.png". A blank path sends empty text.
            json["signature"] = ObjectUtils.IsNullOrEmptyOrWhiteSpace(_signaturePath) ? string.Empty : "../" + _signaturePath;
            // Drawn bytes go back to the client as base64, or as empty text when none are present.
            json["mobileEsignature"] = _mobileEsignature != null ? Convert.ToBase64String(_mobileEsignature) : string.Empty;

            View.InvokeMobileClientJsMethod("MOB_ApprovalTpl.showSignature", json);
        }

        private void InitSignatureInfo()
        {
            // Shows the localized "none" text when there is no signature path, and blank text
            // otherwise.
            var val = ObjectUtils.IsNullOrEmptyOrWhiteSpace(_signaturePath)
                ? ResManager.LoadKDString("无", "0025667030037532", SubSystemType.MOB)
                : string.Empty;
            var control = View.GetControl(FSIGNSELECTKEY);
            if (control == null)
            { return; }
            control.SetValue(val);
        }

        #endregion

        #region 附件
        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="e"></param>
        public override void AfterMobileUpload(Kingdee.BOS.Mobile.PlugIn.Args.MobileUploadEventArgs e)
        {
            base.AfterMobileUpload(e);

            List<FiledUploadEntity> fileList = e.FileNameArray;
            foreach (FiledUploadEntity thisFile in fileList)
            {
                // ServerFileName is the temp file's name on this server; FileName is the user's
                // original name.
                string serverFileName = ObjectUtils.GetString(thisFile.FileName);
                // Files without a server name are logged and skipped.
                if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(serverFileName))
                {
                    Kingdee.BOS.Log.Logger.Info("BOS", ResManager.LoadKDString("附件上传发生未知异常，附件唯一标识ServerFileName参数值为空。", "002014030035360", SubSystemType.MOB));
                    continue;
                }
  
                string fileName = ObjectUtils.GetString(thisFile.OldName);
                // The original file name is checked against the file-server whitelist; rejected
                // files are logged and skipped.
                FileServiceResult result = FileServerHelper.ValidateWhiteList(Context, fileName);
                if (!result.Success)
                {
                    Kingdee.BOS.Log.Logger.Info("BOS", string.Format(ResManager.LoadKDString("附件上传失败，{0}", "00215536030036151", SubSystemType.MOB), result.Message));
                    continue;
                }

                // GetFile reads and deletes the temp file. Null means the name resolved outside
                // the temp folder.
                var file = GetFile(serverFileName);
                if (file == null)
                {
                    Kingdee.BOS.Log.Logger.Info("BOS", string.Format(ResManager.LoadKDString("附件上传失败，{0}", "00215536030036151", SubSystemType.MOB), result.Message));
                    continue;
                }

                var flowFile = new FlowFileUploadEntity();
                // The client's FileId identifies the entry. MobileDeleteFile and the duplicate
                // check below both match on it.
                flowFile.FileId = thisFile.FileId;

                // Storage type 0 keeps the bytes and thumbnail id in the row itself.
                if (_fileStorageType == 0)
                {
                    flowFile.Attachment = file.Item1;
                    flowFile.ThumbnailId = file.Item2;
                }
                else
                {
                    // If the file-server upload fails, the entry is not queued.
                    FileUploadResult uploadResult = UploadAttachment(thisFile.OldName, file.Item1);
                    // A failed file-server upload skips the entry, so it is never queued.
                    if (uploadResult.Success)
                    {
                        flowFile.FileStorage = _fileStorageType;
                        flowFile.FlowFileId = uploadResult.FileId;
                    }
                    else
                    {
                        continue;
                    }
                }
                // The extension keeps the dot and uses the last one: "report.v2.pdf" gives ".pdf".
                // Names without a dot leave ExtName unset.
                var extIndex = fileName.LastIndexOf('.');
                if (extIndex >= 0)
                {
                    flowFile.ExtName = fileName.Substring(extIndex);
                }
                flowFile.AttachmentName = fileName;
                // Size in KB rounded to two places: 1536 bytes / 1024 = 1.50. Decimal division
                // keeps the fraction.
                flowFile.AttachmentSize = file.Item1 != null ? Math.Round(file.Item1.Length / Unit, 2) : 0;

                // A FileId already queued is not added again, so the first upload's entry wins.
                var oldFile = _flowFiles.FirstOrDefault(x => x.FileId == flowFile.FileId);
                if (oldFile == null)
                {
                    _flowFiles.Add(flowFile);
                }
            }
        }

        /// <summary>
        /// Decimal divisor for converting bytes to KB.
        /// </summary>
        private const decimal Unit = 1024;

        private void SaveFlowFile()
        {
            // One collection of the WF_Attachment type is saved in a single call.
            DynamicObjectCollection objectCollection = new DynamicObjectCollection(WfAttachMetadata.BusinessInfo.GetDynamicObjectType());
            // One batch id links all rows from this submit, while each row gets its own session
            // id.
            var batchId = Guid.NewGuid().ToString();
            foreach (var thioFile in _flowFiles)
            {
                var attachmentRow = new DynamicObject(WfAttachMetadata.BusinessInfo.GetDynamicObjectType());
                attachmentRow[Attachment] = thioFile.Attachment;
                attachmentRow[ThumbnailId] = thioFile.ThumbnailId;

                // The storage type stored is the current setting, not a value kept per file.
                attachmentRow[FileStorage] = _fileStorageType;
                attachmentRow[FileId] = thioFile.FlowFileId;
                attachmentRow[ExtName] = thioFile.ExtName;
                attachmentRow[AttachmentName] = thioFile.AttachmentName;
                attachmentRow[AttachmentSize] = thioFile.AttachmentSize;
                attachmentRow[AllowDownLoad] = true;
                // Rows are linked to the task by its assignment id.
                attachmentRow[CstAssignId] = _assignId;
                attachmentRow[CstSessionId] = System.Guid.NewGuid().ToString();
                attachmentRow[CstSessionBatchId] = batchId;
                // Creator is the current user and creation time comes from the server.
                attachmentRow[FCreatorId_Id] = Convert.ToInt32(Context.UserId);
                attachmentRow[FCreateDate] = TimeServiceHelper.GetSystemDateTime(Context);
                // Modifier and modify date copy the creator values, so new rows carry identical
                // create and modify stamps.
                attachmentRow[FModifierId_Id] = attachmentRow[FCreatorId_Id];
                attachmentRow[FModifyDate] = attachmentRow[FCreateDate];
                attachmentRow["FStatus"] = 1;
                objectCollection.Add(attachmentRow);
            }
            // Nothing is saved when no files were queued.
            if (objectCollection.Count > 0)
            {
                ServiceHelper.BusinessDataServiceHelper.Save(Context, objectCollection.ToArray());
            }
        }

        private FileUploadResult UploadAttachment(string fileName, byte[] dataBuff)
        {
            int index = 0;
            int iRead = 0;
            string fileId = null;
            byte[] fileBuff = null;
            var service = new UpDownloadService();
            // Sends the buffer in 4096-byte chunks and passes the file id returned by each call
            // into the next. For example, 10000 bytes go as 4096, 4096 and 1808, with Last true
            // only on the third. An empty buffer skips the loop.
            while (index < dataBuff.Length)
            {
                // The last chunk takes whatever is left when fewer than 4096 bytes remain.
                iRead = dataBuff.Length - index >= 4096 ? 4096 : dataBuff.Length - index;
                fileBuff = new byte[iRead];
                Array.Copy(dataBuff, index, fileBuff, 0, iRead);
                index += iRead;
                using (var stream = new MemoryStream(fileBuff))
                {
                    var upload = new TFileInfo
                    {
                        FileId = fileId,
                        FileName = fileName,
                        CTX = Context,
                        Last = index >= dataBuff.Length,
                        Stream = stream
                    };
                    FileUploadResult result = service.UploadAttachment(upload);
                    // The id from each reply is reused so the server appends later chunks to the
                    // same file.
                    fileId = result.FileId;
                    // The first failed chunk ends the upload and its result is returned.
                    if (!result.Success)
                    {
                        return result;
                    }
                }
            }
            // Success with the id from the last chunk; for an empty buffer the id is null.
            return new FileUploadResult
            {
                Success = true,
                FileId = fileId
            };
        }

        private Tuple<byte[], string> GetFile(string serverName)
        {
            // Temp upload folder under the application's physical path.
            var dirPath = HttpContext.Current.Request.PhysicalApplicationPath + KeyConst.TEMPFILEPATH;
            // basePath ends in exactly one separator, so the prefix test below can't match a
            // sibling folder whose name merely starts with the temp folder's name.
            string basePath = Path.GetFullPath(dirPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                              + Path.DirectorySeparatorChar;
            string fileName = Path.GetFullPath(Path.Combine(dirPath, serverName));
            // A name that resolves outside the temp folder, for example through ".." segments,
            // returns null.
            if (!fileName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            // A missing file throws KDException with the full path in the message.
            if (!File.Exists(fileName))
            {
                throw new KDException("Mobile GetFile", string.Format(ResManager.LoadKDString("路径为“{0}”的文件不存在。", "002011030031776", SubSystemType.MOB), fileName));
            }

            try
            {
                byte[] fileBuff;
                // FileShare.ReadWrite lets the read proceed while other handles keep the file
                // open.
                using (var fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (BinaryReader binaryReader = new BinaryReader(fileStream))
                    {
                        fileBuff = binaryReader.ReadBytes(Convert.ToInt32(fileStream.Length));
                    }
                }

                // The thumbnail is made from the temp file before the finally block deletes it.
                string thumbnailId = ConvertNail(Context, fileName);

                return new Tuple<byte[], string>(fileBuff, thumbnailId);
            }
            finally
            {
                // The temp file is deleted whether reading or thumbnailing succeeds, so each
                // upload is consumed once.
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
        }

        public override void MobileDeleteFile(Kingdee.BOS.Mobile.PlugIn.Args.MobileDeleteFileEventArgs e)
        {
            base.MobileDeleteFile(e);
            var fileList = e.FileNameArray;
            // An empty delete list changes nothing.
            if (fileList.Count == 0)
            {
                return;
            }
            // Only the first entry of the delete list is matched; removing it drops the file from
            // the save queue.
            var flowFile = _flowFiles.Where(x => x.FileId == fileList[0].FileID).FirstOrDefault();
            if (flowFile != null)
            {
                _flowFiles.Remove(flowFile);
            }
        }

        private string ConvertNail(Context ctx, string filePath)
        {
            try
            {
                string extName = Path.GetExtension(filePath);
                DocumentType docType = DocumentTypeHelper.GetDocumentType(extName);
                // Document types the helper marks as needing no thumbnail return an empty id.
                if (!DocumentTypeHelper.NeedConvertToNail(docType))
                {
                    return string.Empty;
                }
                string dirPath = Path.GetDirectoryName(filePath);
                // A unique Nail-prefixed name in the same folder keeps thumbnails from overwriting
                // each other.
                string nailFileName = "Nail" + Guid.NewGuid() + extName;
                string nailPath = Path.Combine(dirPath, nailFileName);
                int masterWidth = 0;
                int masterHeight = 0;
                var thumbnailSizeArg = string.Empty;
                // Fills the size text and the original width and height through the ref arguments.
                ResizePicture.Convert(filePath, nailPath, ref thumbnailSizeArg, ref masterWidth, ref masterHeight);
                // If no thumbnail file was produced, the id is empty.
                if (!File.Exists(nailPath))
                {
                    return string.Empty;
                }
                byte[] thumbnailData;
                using (var fileStream = new FileStream(nailPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {

                    using (var br = new BinaryReader(fileStream))
                    {
                        thumbnailData = br.ReadBytes(Convert.ToInt32(fileStream.Length));
                    }
                }
                // Each thumbnail gets a new GUID, which is what the attachment row stores.
                var nailFileInfo = new NailFileInfo()
                {
                    ThumbnailId = Guid.NewGuid().ToString(),
                    ThumbnailContent = thumbnailData,
                    MasterWidth = masterWidth,
                    MasterHeight = masterHeight,
                    ThumbnailSizeArg = thumbnailSizeArg

                };
                FileServerHelper.SaveNailInfo(ctx, nailFileInfo);
                // The thumbnail file is removed after its bytes are saved to the file server.
                File.Delete(nailPath);
                return nailFileInfo.ThumbnailId;
            }
            catch (Exception ex)
            {
                // Any failure is logged with the source path and yields an empty id; the upload
                // itself still goes on.
                Kingdee.BOS.Log.Logger.Error("Mobile BOS", "图片压缩失败，原图路径为：" + filePath, ex);
            }
            return string.Empty;
        }
        #endregion

        #region 获取常用语

        private void UseOpinionInfo()
        {
            var listView = new Kingdee.BOS.Mobile.MobileListShowParameter();
            // Opens the opinion picker over WF_OpinionInfo, scoped to the current organization.
            listView.FormId = "MOB_F8Opinion";
            listView.CustomParams.Add("FormId", "WF_OpinionInfo");
            listView.CustomParams.Add("ParentFormId", null);
            listView.SyncCallBackAction = false;
            listView.UseOrgId = this.Context.CurrentOrganizationInfo.ID;
            listView.MutilListUseOrgId = string.Empty;
            listView.ListType = 2;
            // GetOpinionFilter restricts the list by approval type, bill and privacy.
            listView.ListFilterParameter.Filter = GetOpinionFilter();
            // SetComment receives the picked opinion.
            View.ShowForm(listView, SetComment);
        }

        protected string GetOpinionFilter()
        {
            string selectedResult = string.Empty;
            var approvalType = GetAssignResultType();
            string opinionType = string.Empty;
            // Agree adds no type condition; other types restrict by the FApprovalType number.
            if (approvalType != AssignResultApprovalType.Agree)
            {
                selectedResult = string.Format(" FApprovalType = '{0}' and ", (int)approvalType);
            }

            if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(_approvalHandle.ApprovalAssign)
                && !ObjectUtils.IsNullOrEmptyOrWhiteSpace(_approvalHandle.ApprovalAssign.ObjectTypeId))
            {
                // Single quotes are doubled before the value goes into the SQL text.
                var objectTypeId = _approvalHandle.ApprovalAssign.ObjectTypeId.Replace("'", "''");
                var billTypeId = GetBillTypeId();
                // With a bill type, opinions for that type or for no type match; without one, only
                // opinions with no type match.
                if (!ObjectUtils.IsNullOrEmptyOrWhiteSpace(billTypeId))
                {
                    opinionType = string.Format(" FObjectTypeId = '{0}' and (FBillType = '{1}' or FBillType=' ' )",
                         objectTypeId, billTypeId.Replace("'", "''"));
                }
                else
                {
                    opinionType = string.Format(" FObjectTypeId = '{0}' and  FBillType=' ' ",
                         objectTypeId);
                }
            }

            // Example: object type X with bill type T gives " (FObjectTypeId = ' ' or (
            // FObjectTypeId = 'X' and (FBillType = 'T' or FBillType=' ' )))". With no object type,
            // only opinions with a blank object type match.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(opinionType))
                opinionType = " FObjectTypeId = ' ' ";
            else
                opinionType = string.Format(" (FObjectTypeId = ' ' or ({0}))", opinionType);
            // Private opinions are limited to the current user's own; public ones are open to all.
            selectedResult = string.Format("{0}{1} and (FIsPrivate='0' or (FIsPrivate='1' and FCreatorId = {2}))",
                selectedResult, opinionType, View.Context.UserId);
            return selectedResult;
        }

        private string GetBillTypeId()
        {
            var strResult = string.Empty;
            // Missing wrapper or assignment gives an empty bill type.
            if (this._approvalHandle == null || this._approvalHandle.ApprovalAssign == null)
            {
                return strResult;
            }
            // Loads the metadata of the form the task belongs to.
            var metadata =
                ServiceHelper.MetaDataServiceHelper.Load(Context, this._approvalHandle.ApprovalAssign.ObjectTypeId, true) as
                    Core.Metadata.FormMetadata;
            if (metadata == null) 
            {
                return strResult; 
            }
            BillTypeField billField = metadata.BusinessInfo.GetBillTypeField();
            // Forms without a bill type field give an empty result.
            if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(billField))
            {
                return strResult; 
            }
            // Loads the business record behind the task so its bill type can be read.
            DynamicObject[] objs = BusinessDataServiceHelper.Load(Context,
                new Object[] { this._approvalHandle.ApprovalAssign.KeyValue },
                metadata.BusinessInfo.GetDynamicObjectType());

            if (objs == null || objs.Length < 1)
            {
                return strResult; 
            }
            DynamicObject item = objs.FirstOrDefault();
            if (item != null && billField.RefIDDynamicProperty != null)
            {
                // Reads the bill type id through the field's reference-id property.
                strResult = Convert.ToString(billField.RefIDDynamicProperty.GetValue(item));
            }

            return strResult;
        }
        private void SetComment(FormResult result)
        {
            // Returns unless the picker returned a selected-row collection.
            var selRows = result.ReturnData as ListSelectedRowCollection;
            if (selRows == null) { return; }
            // The text "Clear" in the returned data empties the comment.
            if (StringUtils.EqualsIgnoreCase(result.ReturnData.ToString(), "Clear"))
            {
                Model.SetValue("FComment", string.Empty);
                View.UpdateView("FComment");
                return;
            }
            // Uses the name of the first selected opinion as the comment.
            Model.SetValue("FComment", selRows[0].Name);
            View.UpdateView("FComment");
        }
        #endregion

        #region 添加审批人员

        private void AddApprovalHandler()
        {
            var listView = new Kingdee.BOS.Mobile.MobileShowParameter
            {
                FormId = "MOB_SelectContact"
            };
            // Lets the contact picker return several users at once.
            listView.CustomParams.Add("IsMultiSelect", "true");
            View.ShowForm(listView, SetAddApprovalJsonHandler);
        }

        private void SetAddApprovalJsonHandler(FormResult result)
        {
            // Opens the accordion even if the picker returns nothing.
            SetApprovalOpenShow(true);
            var json = result.ReturnData as JSONObject;
            if (json == null)
            { return; }

            List<JSONObject> selecteds;
            // Reads the selectedList array; a missing or empty list ends here.
            json.TryGetValue("selectedList", (List<JSONObject>)null, out selecteds);
            if (selecteds == null || selecteds.Count < 1)
            {
                return;
            }

            // Starts from the current selection so added users join it rather than replace it.
            var selRows = this.View.GetControl<MobileListViewControl>("FHandlerEntity").GetSelectedRows();
            List<int> listSelRows = selRows.ToList();
            foreach (var item in selecteds)
            {
                // Each call appends a row and adds its index to listSelRows.
                AddApprovalJsonHandlerRow(item, ref listSelRows); //这里不能用output ref
            }
            if (selecteds.Count > 0)
            {
                // Adding users counts as a handler edit, so SUBMIT writes the grid back.
                _approvalHandle.IsSetNextHandler = true;
                var handlerLayout = View.GetControl("FHandlerEntityLayout");
                // A hidden grid is shown and switched to checkbox mode so the new rows can be
                // picked.
                if (handlerLayout != null && !handlerLayout.Visible)
                {
                    handlerLayout.Visible = true;
                    View.UpdateView("FHandlerEntityLayout");
                    MobileListIsShowCheckBox(true);
                }
            }
            // Applies the combined selection and updates the counts and the check-all field.
            ChangeSelectRows(listSelRows);
            UpdateHandlerEntityHeight();
        }

        private void SetApprovalOpenShow(bool isShow)
        {
            // Sets the accordion's ShowStyle: 1 when isShow is true, otherwise 0.
            View.GetControl("FAccordionPanel").SetCustomPropertyValue(
                    "ShowStyle", isShow ? 1 : 0);
        }

        private void AddApprovalJsonHandlerRow(JSONObject item, ref List<int> selRows)
        {
            var id = string.Empty;
            // Items without an id are skipped; name and account default to empty text.
            if (!item.TryGetValue("id", string.Empty, out id)) return;
            var name = string.Empty;
            item.TryGetValue("name", string.Empty, out name);
            var account = string.Empty;
            item.TryGetValue("account", string.Empty, out account);
            // Users already in _userMemberList are skipped, so no duplicate row is added and grid
            // and list stay aligned.
            if (_userMemberList.Any(o => o.Id == id))
                return;
            // The member is appended together with its row, keeping index i matched across both.
            _userMemberList.Add(new UserMember
            {
                Id = id,
                Name = name,
                ParticipantType = "User"
            });
            // The new row's index equals the row count before creation: with 3 rows the new index
            // is 3, and it is selected.
            var index = GetHandlerCount();
            this.Model.CreateNewEntryRow("FHandlerEntity");
            this.Model.SetValue("FUserAccount", account, index);
            this.Model.SetValue("FName", name, index);
            selRows.Add(index);
        }

        private void UpdateHandlerEntityHeight()
        {
            // 30 per row, capped at 150: 3 rows give 90; 6 rows give 180, capped to 150.
            int height = Model.GetEntryRowCount("FHandlerEntity") * 30;
            height = height > 150 ? 150 : height;
            View.GetControl("FHandlerEntity").SetCustomPropertyValue("height", height);
            View.UpdateView("FHandlerEntity");
        }
        #endregion

        /// <summary>
        /// 手机列表是否显示checkbox
        /// </summary>
        /// <param name="isShow"></param>
        private void MobileListIsShowCheckBox(bool isShow)
        {
            // The check-all row follows the checkbox mode of the grid.
            this.View.GetControl("FCheckAllLayout").
                SetCustomPropertyValue("visible", isShow);
            this.View.GetControl<MobileListViewControl>("FHandlerEntity").IsShowCheckBox(isShow);
        }

        /// <summary>
        /// 获取用户列表
        /// </summary>
        /// <returns></returns>
        private DynamicObjectCollection GetUserObjects()
        {
            // Queried once per form and then reused from the cache.
            if (_userObjects == null)
            {
                var builder = new QueryBuilderParemeter();
                builder.FormId = "SEC_User";
                builder.SelectItems.Add(new Core.Metadata.SelectorItemInfo("FUserId"));
                builder.SelectItems.Add(new Core.Metadata.SelectorItemInfo("FUserAccount"));
                builder.SelectItems.Add(new Core.Metadata.SelectorItemInfo("FName"));
                // Fixed filter text; the columns selected are read by name in SetEntryData.
                builder.FilterClauseWihtKey = "FUserID <> 16394  AND FFORBIDSTATUS = 'A'  AND FUserType = '1'";
                _userObjects = QueryServiceHelper.GetDynamicObjectCollection(Context, builder);
            }
            return _userObjects;
        }

        private NextPersonModelList GetSelectedNextPersonModel()
        {
            var selectedNextPersonModel = new NextPersonModelList();
            // Only a backward reject that isn't aimed at the start node preselects a node; other
            // cases return an empty list.
            if (!_approvalHandle.NextHandle.IsBackwardReject(_actionResult))
            {
                return selectedNextPersonModel;
            }
            if (this._approvalHandle.ApprovalAssign != null && this._approvalHandle.ApprovalAssign.IsRejectStartNode)
            {
                return selectedNextPersonModel;
            }

            // A null reply becomes an empty list.
            selectedNextPersonModel = _approvalHandle.NextHandle.GetSpecifyNextList(_actionResult, true);
            return selectedNextPersonModel ?? new NextPersonModelList();
        }

        #region 手机处理人

        private void SetEntryData(int activityId, RejectPolicy policy)
        {
            // Refreshes the node's member dictionary first so the lists joined below are current.
            UpdateActivityNextPersonCollection(activityId);

            // With no collections there is nothing to show, and the grid is left as it was.
            if (_dictNextPerson == null || _dictNextPerson.Values == null || _dictNextPerson.Values.Count < 1)
            {
                return;
            }
            ActivityNextPersonCollection selectedItem;
            // An unknown id falls back to the first collection in the dictionary.
            if (!(_dictNextPerson.TryGetValue(activityId, out selectedItem)))
            {
                selectedItem = _dictNextPerson.Values.FirstOrDefault();
            }

            // Clears the grid before refilling; AddHandlerRow clears _userMemberList to match.
            Model.DeleteEntryData("FHandlerEntity");
            View.UpdateView("FHandlerEntity");

            var users = GetUserObjects();
            List<int> selectedRows;
            // RejectTo lists the node's actual handlers. BackTo lists all of its members and
            // preselects those from the original activity.
            if (policy == RejectPolicy.RejectTo)
            {
                // The join keeps only members that match a row from GetUserObjects, in member
                // order.
                var userInfos = selectedItem.ActualHandlerList
                    .Join(users, h => h.Member.Id, u => u["FUserId"].ToString(),
                        (h, u) => new UserInfo{ Id = u["FUserId"].ToString(), Account = u["FUserAccount"], Name = u["FName"] });
                selectedRows = AddHandlerRow(userInfos, null, selectedItem);
            }
            else
            {
                var listUserIds = GetOriginalActivityUserIds(activityId);
                var userInfos = selectedItem.AllUserMembers.Values.
                    Join(users, h => h.Member.Id, u => u["FUserId"].ToString(),
                    (h, u) => new UserInfo { Id = u["FUserId"].ToString(), Account = u["FUserAccount"], Name = u["FName"] });
                selectedRows = AddHandlerRow(userInfos, listUserIds, selectedItem);
            }

            // Applies the selection and updates the check-all field and the counts.
            ChangeSelectRows(selectedRows);
            if (Model.GetEntryRowCount("FHandlerEntity") > 0)
            {
                //active panel
                this.View.GetControl("FHandlerEntityLayout").Visible = true;
                UpdateHandlerEntityHeight();
                var selectedCount = GetSelectedRowsCount("FHandlerEntity");
                // When rows exist but none is selected, the accordion opens so the user sees a
                // choice is needed.
                if (selectedCount == 0)
                {
                    SetApprovalOpenShow(true);
                }
            }
            else
            {
                // An empty grid hides the handler panel.
                this.View.GetControl("FHandlerEntityLayout").Visible = false;
                View.UpdateView("FHandlerEntityLayout");
            }

        }

        private void UpdateActivityNextPersonCollection(int activityId)
        {
            // Only the matching node is refreshed and the loop stops there. _dictNextPerson must
            // hold that id, or the indexer throws.
            foreach (var model in _NextPersonModelList.ModelList)
            {
                // Participant types are fetched for each model visited, up to the match.
                var dictMembers = GetUserParticipantType(model);

                if (activityId == model.ActivityId)
                {
                    // The as-cast gives null when UserList isn't a List<UserMember>.
                    var items = model.UserList as List<UserMember>;
                    _dictNextPerson[model.ActivityId].InitUserMembers(dictMembers, items);

                    break;
                }
            }
        }

        private List<int> AddHandlerRow(IEnumerable<UserInfo> users, List<string> listUserIds, ActivityNextPersonCollection nextModel)
        {
            // The cache key is read before rows are added, from the FNode, FPost and FFromHandler
            // values already set.
            var keySelUser = this.GetSelectUserKey();
            var selectedRows = new List<int>();
            var isContains = _selectRows.ContainsKey(keySelUser);
            // Clearing here, after SetEntryData emptied the grid, keeps both empty before the
            // refill.
            _userMemberList.Clear();
            foreach (UserInfo user in users)
            {
                var index = GetHandlerCount();
                this.Model.CreateNewEntryRow("FHandlerEntity");
                this.Model.SetValue("FUserAccount", user.Account, index);
                this.Model.SetValue("FName", user.Name, index);

                // Default selection: every user when no original ids are given, otherwise only
                // those in the list.
                bool isSelected = listUserIds == null || listUserIds.Count == 0
                                  || listUserIds.Contains(user.Id);
                // With handler control on, a user must also be among the node's selected member
                // ids.
                if (this._approvalHandle.NextHandlerControl && nextModel != null) //优化后的逻辑
                {
                    isSelected = isSelected && nextModel.SelectUserMemberIdsList != null
                                 && nextModel.SelectUserMemberIdsList.Any(a => a == user.Id);
                }

                // With a cached selection for this key, no defaults are collected and the cached
                // list is returned at the end.
                if (!isContains)
                {
                    if (isSelected)
                    {
                        selectedRows.Add(index);
                    }
                }
                // The member is appended at the same index as its row.
                _userMemberList.Add(new UserMember
                {
                    Id = user.Id,
                    Name = user.Name.ToString(),
                    ParticipantType = "User"
                });
            }

            if (isContains && this._selectRows[keySelUser] != null)
            {
                selectedRows = this._selectRows[keySelUser];
            }
            return selectedRows;
        }

        /// <summary>
        /// 获取节点对应的源头节点用户ID
        /// </summary>
        /// <param name="activityId">当前节点ID</param>
        /// <returns>对应源头节点用户Id集合</returns>
        protected List<string> GetOriginalActivityUserIds(int activityId)
        {
            // The ids depend on the action as well as the node.
            return _approvalHandle.GetOriginalActivityUserIds(_actionResult, activityId);
        }

        private Dictionary<string, List<IMember>> GetUserParticipantType(NextPersonModel nextPersonModel)
        {
            return _approvalHandle.GetUserParticipantType(nextPersonModel);
        }

        private void InitComboFieldEditor()
        {
            // With no candidate list, neither combo is filled.
            if (_NextPersonModelList == null)
            {
                return;
            }
            var items = new List<EnumItem>();
            // One combo item per candidate node, with the activity id as both value and enum id.
            foreach (NextPersonModel model in _NextPersonModelList.ModelList)
            {
                EnumItem item = new EnumItem(new DynamicObject(EnumItem.EnumItemType));
                item.Caption = model.ActivityName;
                item.Value = model.ActivityId.ToString();
                item.EnumId = model.ActivityId.ToString();
                items.Add(item);
            }

            ComboFieldEditor mobileComboEditor = this.View.GetControl<ComboFieldEditor>("FNode");
            mobileComboEditor.SetComboItems(items);

            // Policy combo: "0" for node handler and "1" for node participant. DataChanged maps
            // "0" to RejectTo.
            var rejectItems = new List<EnumItem>
            {
                new EnumItem(new DynamicObject(EnumItem.EnumItemType))
                {
                     Caption = new LocaleValue(ResManager.LoadKDString("节点处理人", "002406000001732", SubSystemType.MOB)),
                    Value = "0",
                    EnumId = "0"
                },
                new EnumItem(new DynamicObject(EnumItem.EnumItemType))
                {
                     Caption = new LocaleValue(ResManager.LoadKDString("节点参与人", "002406000001733", SubSystemType.MOB)),
                    Value = "1",
                    EnumId = "1"
                }
            };

            ComboFieldEditor rejectComboEditor = this.View.GetControl<ComboFieldEditor>("FFromHandler");
            rejectComboEditor.SetComboItems(rejectItems);
        }

        public override void EntityRowDoubleClick(EntityRowClickEventArgs e)
        {
            //手机上列表带checkBox双击不会触发单击事件
            if (StringUtils.EqualsIgnoreCase(e.Key, "FHandlerEntity")
                && View.Model.GetValue("FNode") != null)
            {
                // Uses the same permission rules as AfterBindData: a reject needs specify-next or
                // reject rights, other actions need specify-next.
                if (this._approvalHandle.IsReject(this._actionResult)
                        && !StringUtils.EqualsIgnoreCase(_actionResult, "Dissent"))
                {
                    var canSpecifyNext = _approvalHandle.NextHandle.ActivityCanSpecifyNext || _approvalHandle.NextHandle.ActivityCanReject; //配置驳回是否允许选自选还是自动自动时不让选
                    if (!canSpecifyNext)
                    {
                        return;
                    }
                }
                else if (!_approvalHandle.NextHandle.ActivityCanSpecifyNext)
                {
                    return;
                }
                var entity = View.GetControl<MobileListViewControl>("FHandlerEntity");
                // The selection is read before the write-back and reapplied after it, so the
                // counters and check-all state match the grid.
                var selectedRows = entity.GetSelectedRows();
                // Writes the current selection into the models and marks handlers as set.
                SetNextApprovalHandler();
                ChangeSelectRows(selectedRows.ToList());
            }
        }

        private void SetSelectRows(List<int> selectRows, MobileListViewControl entity = null)
        {
            var keySelUser = this.GetSelectUserKey();
            if (_selectRows != null)
            {
                // Caches the list as given, before duplicates are removed.
                _selectRows[keySelUser] = selectRows;
            }
            selectRows = selectRows ?? new List<int>();
            entity = entity ?? View.GetControl<MobileListViewControl>("FHandlerEntity");
            // Duplicates are removed: [0,2,2] sends 0 and 2, and with five members the info label
            // reads "2/5".
            int[] arrSelRows = selectRows.Distinct().ToArray();
            entity.SetSelectRows(arrSelRows);

            // The total is the member count, which equals the grid row count while both are kept
            // aligned.
            var totalHandlerCount = _userMemberList == null ? 0 : _userMemberList.Count;
            var strVal = string.Format("{0}/{1}", arrSelRows.Length, totalHandlerCount);
            View.GetControl("FHandlerSelectedInfo").SetValue(strVal);
        }

        private void ChangeSelectRows(List<int> selectRows, MobileListViewControl entity = null)
        {
            selectRows = selectRows ?? new List<int>();
            entity = entity ?? View.GetControl<MobileListViewControl>("FHandlerEntity");
            this.SetSelectRows(selectRows, entity);

            // FCheckAll turns on when every member is selected and off when none is; a partial
            // selection leaves it as it is. With no members, 0 equals 0 and it turns on.
            var length = entity.GetSelectedRows().Length;
            var isChecked = _userMemberList.Count == length;
            if (isChecked)
            {
                Model.SetValue("FCheckAll", "true");
                View.UpdateView("FCheckAll");
            }
            else if (length == 0)
            {
                Model.SetValue("FCheckAll", "false");
                View.UpdateView("FCheckAll");
            }

            // Updates the accordion's selected count.
            this.SetHandlerCount();
        }

        private string GetSelectUserKey()
        {
            // The key is rebuilt from the current field values, so it changes when any of them
            // changes.
            var activityId = GetActivityId();
            var postId = GetPostId();
            var rejectPolicy = GetRejectPolicyId();

            return GetSelectUserKey(postId, activityId, rejectPolicy);
        }

        private static string GetSelectUserKey(int postId, int activityId, int rejectPolicy)
        {
            // For example post 3, node 5 and policy 1 give "3_5_1".
            var key = postId + "_" + activityId + "_" + rejectPolicy;
            return key;
        }

        private void SetNextApprovalHandler(bool isChangeNextHandler = true)
        {
            var activityId = GetActivityId();

            // A "Reject" action (any case) takes the reject path; other actions store the
            // selection as BackTo members.
            if (StringUtils.EqualsIgnoreCase(_actionResult, "Reject"))
            {
                RejectPolicy policy = (RejectPolicy)GetRejectPolicyId();
                SetNextApprovalHandlerForReject(activityId,policy);
            }
            else
            {
                // Copies all rows into the node's UserList and the selected rows into its
                // SelectUserList.
                GetEntryData(activityId, RejectPolicy.BackTo);
                NextPersonModel tmpModel = null;


                _activityIdStr=string.Empty;
                foreach (NextPersonModel model in _NextPersonModelList.ModelList)
                {
                    if (activityId == model.ActivityId)
                    {
                        tmpModel = model;
                        // A chosen node with no selected users is named in _activityIdStr, which
                        // blocks submit.
                        if (model.SelectUserList.Count == 0)
                        {
                            _activityIdStr = model.ActivityName;
                        }
                        // Replaces the list with a copy before it is handed to the wrapper.
                        tmpModel.SelectUserList = tmpModel.SelectUserList.ToList();
                    }
                }
                if (!string.IsNullOrWhiteSpace(_activityIdStr))
                {
                    View.ShowMessage(string.Format(ResManager.LoadKDString("请选择节点{0}的处理人!", "002406030024403", SubSystemType.MOB), _activityIdStr));
                    return;
                }
                else
                {
                    // An empty jump list makes the chosen model the jump target. Otherwise, if a
                    // node was preselected, only that model is specified.
                    if (_approvalHandle.NextHandle.JumpActivityModelList != null && _approvalHandle.NextHandle.JumpActivityModelList.ModelList != null
                    && _approvalHandle.NextHandle.JumpActivityModelList.ModelList.Count == 0)
                    {
                        _approvalHandle.NextHandle.JumpActivityModel = tmpModel;
                    }
                    else if (_selectedNextPersonModel != null && _selectedNextPersonModel.ModelList != null && _selectedNextPersonModel.ModelList.Count > 0)
                    {
                        var nextModel = new NextPersonModelList();
                        nextModel.ModelList.Add(tmpModel);
                        _approvalHandle.NextHandle.SetSpecifyNextList(_actionResult, nextModel);
                    }
                    else
                    {
                        // Otherwise the candidates missing from the wrapper's full specified list
                        // are set; if that list is empty, all candidates are set.
                        var allNextModel = _approvalHandle.NextHandle.GetSpecifyNextList(_actionResult, true);
                        if (allNextModel != null && allNextModel.ModelList.Count > 0)
                        {
                            // Compares models by reference, so a candidate counts as present only
                            // if the very same object is in the list.
                            var uncheckedList =
                                this._NextPersonModelList.ModelList.Where(a => allNextModel.ModelList.All(o => o != a ))
                                    .ToList();

                            if (uncheckedList.Count > 0)
                            {
                                var _uncheckedModel = new NextPersonModelList() { ModelList = uncheckedList };
                                _approvalHandle.NextHandle.SetSpecifyNextList(_actionResult, _uncheckedModel);
                            }
                        }
                        else
                        {
                            _approvalHandle.NextHandle.SetSpecifyNextList(_actionResult, _NextPersonModelList);
                        }
                    }
                }
            }
            // SUBMIT passes false so the flag keeps its value; other callers mark handlers as set.
            if (isChangeNextHandler)
            {
                _approvalHandle.IsSetNextHandler = true;
            }
        }

        private void SetNextApprovalHandlerForReject(int activityId, RejectPolicy policy)
        {
            // Saves the grid into the node's model under the given policy before the model is
            // checked.
            GetEntryData(activityId, policy);

            _activityIdStr = string.Empty;
            NextPersonModel tmpModel = null;

            foreach (NextPersonModel model in _NextPersonModelList.ModelList)
            {
                if (activityId == model.ActivityId)
                {
                    // RejectTo needs recorded actual handlers and BackTo needs selected users; a
                    // node missing them is named and nothing more is set.
                    if ((policy == RejectPolicy.RejectTo && model.ActHandlerList.Count == 0)
                        || (policy == RejectPolicy.BackTo && model.SelectUserList.Count == 0))
                    {
                        _activityIdStr = model.ActivityName;
                        break;
                    }
                    else
                    {
                        tmpModel = model;
                        tmpModel.SelectUserList = tmpModel.SelectUserList.ToList();
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(_activityIdStr))
            {
                View.ShowMessage(string.Format(ResManager.LoadKDString("请选择节点{0}的处理人!", "002406030024403", SubSystemType.MOB), _activityIdStr));
            }
            else
            {
                // No candidate has this id, so the reject model is left as it was.
                if (tmpModel == null)
                {
                    return;
                }
                tmpModel.RejectPolicy = policy;
                if (policy == RejectPolicy.RejectTo)
                {
                    tmpModel.SelectUserList.Clear();//驳回给节点上的审批人时，不选择具体的人
                }
                // The wrapper's reject model now carries the chosen policy and users for the
                // approval call.
                _approvalHandle.NextHandle.RejectActivityModel = tmpModel;
            }
        }

        private void GetEntryData(int activityId, RejectPolicy policy)
        {
            var actHandlerList = new List<UserMember>();
            var selectUserList = new List<UserMember>();

            // RejectTo stores the selected members as the node's actual handlers. BackTo stores
            // all rows as UserList and the selected ones as SelectUserList.
            if (policy == RejectPolicy.RejectTo)
            {
                ReadEntryUserMembers(actHandlerList, selectUserList);

                foreach (NextPersonModel model in _NextPersonModelList.ModelList)
                {
                    if (activityId == model.ActivityId)
                    {
                        //兼容常规审批驳回的实现
                        model.ActHandlerList = selectUserList;
                        break;
                    }
                }
            }
            else
            {
                ReadEntryUserMembers(actHandlerList, selectUserList);

                //驳回到指定节点，使用SelectUserList
                SetNextPersonModelUserMembers(activityId, actHandlerList, selectUserList);
            }

        }

        private void ReadEntryUserMembers(List<UserMember> userMemberList, List<UserMember> selectMemberList)
        {
            // Selected indexes outside _userMemberList are ignored.
            int[] selRows = this.View.GetControl<MobileListViewControl>("FHandlerEntity").GetSelectedRows();
            foreach (int index in selRows)
            {
                if (index >= 0 && index < _userMemberList.Count)
                {
                    selectMemberList.Add(_userMemberList[index]);
                }
            }

            // Copies every row's member by index, which needs _userMemberList to be at least as
            // long as the grid.
            int count = GetHandlerCount();
            for (int i = 0; i < count; i++)
            {
                userMemberList.Add(this._userMemberList[i]);
            }
        }

        private void SetNextPersonModelUserMembers(int activityId, List<UserMember> userMemberList, List<UserMember> selectMemberList)
        {
            // Only the first model with the id is updated.
            foreach (NextPersonModel model in _NextPersonModelList.ModelList)
            {
                if (activityId == model.ActivityId)
                {
                    model.UserList = userMemberList;
                    model.SelectUserList = selectMemberList;
                    break;
                }
            }
        }

        private void InitNextPersonCollection()
        {
            // Replaced with a new empty dictionary even when there's no candidate list.
            this._dictNextPerson = new Dictionary<int, ActivityNextPersonCollection>();
            if (_NextPersonModelList == null)
            {
                return;
            }

            foreach (NextPersonModel model in _NextPersonModelList.ModelList)
            {
                var listUserIds = new List<string>();
                var dictMembers = GetUserParticipantType(model);
                var schemeName = "";
                // The scheme name comes from the first actual participant, or stays blank when
                // there is none.
                if (model.ActualParticipantsList.Count > 0)
                {
                    schemeName = model.ActualParticipantsList[0].SchemeName;
                }

                var actHandlerList = model.ActHandlerList;
                // A direct cast, so UserList must be a List<UserMember>.
                var userList = (List<UserMember>)model.UserList;
                var nextItem = new ActivityNextPersonCollection(schemeName, model.ActivityId, dictMembers, actHandlerList,
                    userList);
                // Each preselected user's id goes into the collection's selected id list, which
                // AddHandlerRow checks under handler control.
                foreach (UserMember member in model.SelectUserList)
                {
                    listUserIds.Add(member.Id);
                    nextItem.SelectUserMemberIdsList.Add(member.Id);
                }
                // A repeated activity id keeps the last model's collection.
                this._dictNextPerson[model.ActivityId] = nextItem;
            }
        }
        #endregion

    }
}
