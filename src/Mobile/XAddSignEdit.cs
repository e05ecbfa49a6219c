/*
 * Drives a mobile add-sign form inside an approval workflow. On initialization it reads the
 * assignment id and bill name, builds a MobApprovalHandleWrapper for that assignment, and decides
 * whether the client is a non-touch desktop browser. After new data is created it fills the
 * approval-item and post combos and primes the wrapper with their first values; later edits to
 * either combo prime it again. Receivers are picked in a contact form and kept both as entry rows
 * and in a private id list that row clicks and select-all keep in step. On submit, a
 * disposition-type add-sign goes straight to the provider, while an approval-type one is stored in
 * the provider's context dictionary and then run through the wrapper's approval, optionally
 * carrying a handwritten signature captured in a child form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.JSON;
using Kingdee.BOS.Mobile;
using Kingdee.BOS.Mobile.PlugIn;
using Kingdee.BOS.Mobile.PlugIn.Args;
using Kingdee.BOS.Mobile.PlugIn.ControlModel;
using Kingdee.BOS.Mobile.ServiceHelper;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.PlugIns;
using Kingdee.BOS.Workflow.PlugIns.Mobile;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.ApprovalFlow.Elements;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.Mobile
{
    /// <summary>
    /// 审批/拒绝界面打开后，在"批准"页签中增加了"加签"tab页，内容包括添加加签人。
    /// 被加签人可对原单据表单进行审批，审批完成后一并返回原处理人的办理/知会结果，由原处理人进行最终审批。
    /// </summary>
    [Description("工作流移动加签界面插件7.2")]
    public class XAddSignEdit : AbstractMobilePlugin
    {
        #region 常量

        /// <summary>
        /// Key of the label control that shows the signature state and opens the handwriting form
        /// when clicked; the same key is sent as "kdid" to the client script.
        /// </summary>
        private const string FSIGNSELECTKEY = "FSIGNSELECT";
        /// <summary>
        /// It is shown only on a touch client when the next activity asks for an electronic
        /// signature.
        /// </summary>
        private const string FSIGNFLOWLAYOUTKEY = "FSIGNFLOWLAYOUT";//承载签名控件的容器

        #endregion

        #region 私有变量

        /// <summary>
        /// Stays empty when no "AssignId" parameter is passed, and then AfterCreateNewData skips
        /// binding the combos.
        /// </summary>
        private string _assignId = "";

        /// <summary>
        /// Written into FBillName once new data is created.
        /// </summary>
        private string _billName = "";

        /// <summary>
        /// Filled from the initialization arguments by MobileHelper.GetFilterParameter.
        /// </summary>
        private FilterData _filterData = new FilterData();

        /// <summary>
        ///     签名文件在附件服务器上的地址。
        /// </summary>
        private string _signaturePath;

        /// <summary>
        /// Set in AfterBindData from the next activity's definition; gates PageLoaded, the
        /// signature layout and the signature check in DoAddsign.
        /// </summary>
        private bool _isShowSignature;

        /// <summary>
        /// When true, a signature is kept as bytes in memory instead of being saved as the user's
        /// signet image; it picks the branch in PageLoaded and FirstSignatureCallBack.
        /// </summary>
        private bool _isMobileEsignature;

        /// <summary>
        /// Null until a handwriting form returns a signature; an approval-type add-sign is refused
        /// while it is null and both signature flags are true.
        /// </summary>
        private byte[] _mobileEsignature;

        /// <summary>
        /// Chosen receiver ids, with no duplicates; row clicks, select-all and the contact form
        /// keep it in step with the entry rows. It is readonly, so it is only ever cleared or
        /// edited in place.
        /// </summary>
        private readonly List<long> _addReceiverList = new List<long>();

        /// <summary>
        /// Created in OnInitialize; every later handler relies on it for approval items, posts, the
        /// provider and the approval call.
        /// </summary>
        private MobApprovalHandleWrapper _approvalHandle;

        /// <summary>
        /// True only for a desktop browser that the user-agent check below does not flag as a touch
        /// device.
        /// </summary>
        private bool _isPC = false;

        #endregion

        #region 重写插件事件

        /// <summary>
        ///     只能操作通过<see cref="InitializeEventArgs.Paramter" />传递进来的数据。
        ///     在这里读取过滤条件： var filterData =
        ///     e.Paramter.GetCustomParameter("FilterData") as
        ///     FilterData;
        /// </summary>
        /// <param name="e">参数</param>
        /// <remarks>创建控件，可根据传入参数来设置控件属性。例如列表控件需动态创建列时。</remarks>
        public override void OnInitialize(InitializeEventArgs e)
        {
            // Both parameters are optional; a missing one leaves its field as an empty string.
            if (e.Paramter.GetCustomParameter("AssignId") != null)
            {
                //指派Id
                _assignId = e.Paramter.GetCustomParameter("AssignId").ToString();
            }
            if (e.Paramter.GetCustomParameter("BillName") != null)
            {
                _billName = e.Paramter.GetCustomParameter("BillName").ToString();
            }

            // Passed by ref so the helper can replace the instance.
            MobileHelper.GetFilterParameter(ref _filterData, e);

            // Built after the assignment id is read, because the wrapper is bound to that id.
            _approvalHandle = new MobApprovalHandleWrapper(Context, _assignId, View);

            // Each part of the current request is checked in turn; outside a web request
            // HttpContext.Current is null, _isPC stays false and the client is treated as mobile.
            _isPC = System.Web.HttpContext.Current != null
                && System.Web.HttpContext.Current.Request != null
                && System.Web.HttpContext.Current.Request.Browser != null
                && !System.Web.HttpContext.Current.Request.Browser.IsMobileDevice;

            // A browser reported as non-mobile is checked again by its user agent, since tablets
            // and touch laptops can pass as desktops.
            if (_isPC)
            {
                string userAgent = System.Web.HttpContext.Current != null
                && System.Web.HttpContext.Current.Request != null
                    ? System.Web.HttpContext.Current.Request.UserAgent
                    : string.Empty;
                System.Text.RegularExpressions.Regex ipadReg = new System.Text.RegularExpressions.Regex("ipad", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                System.Text.RegularExpressions.Regex androidReg = new System.Text.RegularExpressions.Regex("android", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                System.Text.RegularExpressions.Regex winReg = new System.Text.RegularExpressions.Regex("win", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                System.Text.RegularExpressions.Regex polytouchReg = new System.Text.RegularExpressions.Regex("touch", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // Case-insensitive matches: an agent containing "iPad" or "Android" counts as
                // touch on its own, while one containing both "Windows" and "Touch" also counts;
                // any of these turns _isPC back to false.
                bool isTouchDevice = (ipadReg.IsMatch(userAgent)
                              || androidReg.IsMatch(userAgent)
                              || (winReg.IsMatch(userAgent)
                                  && polytouchReg.IsMatch(userAgent)));
                _isPC = !isTouchDevice;
            }

            // The template is applied here and again in AfterBindData.
            LoadHtmlTemplate();
        }

        /// <summary>
        /// Hides unused layouts, makes the comment mandatory and reads the signature flags from the
        /// next handle's activity before telling the client script the page is ready.
        /// </summary>
        public override void AfterBindData(EventArgs e)
        {
            View.GetControl("FTopLayout").SetCustomPropertyValue("visible", false);
            View.GetControl("FReceiverLayout").SetCustomPropertyValue("visible", false);
            // The handler list stays hidden until SetSignJsonHandler receives a selection.
            View.GetControl("FAddSignHandlerLayout").SetCustomPropertyValue("visible", false);
            LoadHtmlTemplate();
            // This rule marks FComment as required; ButtonClick checks it again before submitting.
            var ruleInfo = new JSONObject();
            ruleInfo.Put("key", "FCOMMENTLABLE");
            ruleInfo.Put("target", " ");
            MobileServiceHelper.IsFieldMustInput(View, "FComment", true, ruleInfo);

            // Runs before the signature flags are read, so the signature layout it sets is
            // corrected further down once they are known.
            SetApprovalItemsVisible();

            if (!_approvalHandle.PostVisible)
            {
                View.GetControl("FPostLayout").SetCustomPropertyValue("visible", false);
            }
            // An ApprovalActivity exposes both flags directly; a NativeActivity carries them on
            // its first ApprovalAction. With any other activity type both flags keep their
            // defaults of false.
            if (_approvalHandle.NextHandle.ActivityDefine is ApprovalActivity)
            {
                ApprovalActivity activity = _approvalHandle.NextHandle.ActivityDefine as ApprovalActivity;
                _isShowSignature = activity != null
                                   && activity.Esignature;

                _isMobileEsignature = activity != null && activity.IsMobileEsignature;
            }
            else if (_approvalHandle.NextHandle.ActivityDefine is Kingdee.BOS.Workflow.Elements.NativeActivity)
            {
                Kingdee.BOS.Workflow.Elements.NativeActivity activity = _approvalHandle.NextHandle.ActivityDefine as Kingdee.BOS.Workflow.Elements.NativeActivity;
                var actionEvtDefine = activity.ActionEvents.FirstOrDefault(item => item is ApprovalAction);
                if (actionEvtDefine != null && actionEvtDefine is ApprovalAction)
                {
                    ApprovalAction approvalAction = actionEvtDefine as ApprovalAction;
                    // Each flag is true only when its expression is present and evaluates to true
                    // against a fresh ActionEventContext.
                    _isShowSignature = approvalAction != null
                                   && approvalAction.Esignature != null
                                   && approvalAction.Esignature.GetValue(new Kingdee.BOS.Workflow.Engine.ActionEventContext());
                    _isMobileEsignature = approvalAction != null
                                   && approvalAction.IsMobileEsignature != null
                                   && approvalAction.IsMobileEsignature.GetValue(new Kingdee.BOS.Workflow.Engine.ActionEventContext());
                }
            }

            // Recomputed now that the flags are known: shown only on a touch client with signature
            // enabled.
            View.GetControl(FSIGNFLOWLAYOUTKEY).Visible = !_isPC && _isShowSignature;

            // 加载完成后执行js初始化等操作
            View.InvokeMobileClientJsMethod("MOB_ApprovalTpl.onLoad");
        }

        /// <summary>
        /// Sets the page and menu style classes and loads the approval HTML template fragment that
        /// the MOB_ApprovalTpl script methods run against.
        /// </summary>
        private void LoadHtmlTemplate()
        {
            View.SetActivePageClassName("kd-mob-xwf-approval-wrap");
            View.SetControlCustomProperty("FTABMENUFIELD", "className", "kd-mob-xwf-bottom-menu-wrap approval");
            View.AddHtmlFragments(@"../mobile/template/wf/approvalTpl.html");
            View.SetControlCustomProperty("FADDSIGNHANDLERLAYOUT", "className", "kd-mob-xwf-approval-list-wrap");
        }

        /// <summary>
        /// Fills FBillName, then binds the combos and primes the wrapper only when an assignment id
        /// exists.
        /// </summary>
        public override void AfterCreateNewData(EventArgs e)
        {
            Model.SetValue("FBillName", _billName);
            if (!string.IsNullOrWhiteSpace(_assignId))
            {
                // The first approval item and first post become the defaults passed to the
                // wrapper; empty string and 0 are passed when none exist.
                string actionResult = BindApprovalList();
                int postId = BindPostCtl();
                _approvalHandle.InitNextHandleWrapper(actionResult, postId);
            }
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.FieldKey, "FReceiverIds"))
            {
                // Excludes one fixed user id and the current user, and keeps only users with
                // FFORBIDSTATUS 'A' and FUserType '1'.
                e.ListFilterParameter.Filter = string.Format("FUserID <> 16394 AND FUserID <> {0}  AND FFORBIDSTATUS = 'A'  AND FUserType = '1'", Context.UserId);
            }
        }

        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // Upper-cased so the field keys below match regardless of case.
            var key = e.Field.Key.ToUpper();
            switch (key)
            {
                case "FADDSIGNTYPE":
                    {
                        SetApprovalItemsVisible();
                        break;
                    }
                case "FPOST":
                    {
                        InitNextHandleWrapper();
                        break;
                    }
                case "FCHECKALL":
                    {
                        // Checking selects every row and records its id; unchecking clears both
                        // the selection and the whole id list.
                        if ((bool)Model.GetValue("FCheckAll")) SetSelectAll();
                        else CancelSelectAll();
                        break;
                    }
                // Changing the approval item or post re-primes the wrapper with the current combo
                // values.
                case "FAPPROVALITEM":
                    {
                        InitNextHandleWrapper();
                        break;
                    }
            }
        }

        /// <summary>
        /// Reads the current combo values from the model, so it reflects edits made after the
        /// defaults were bound.
        /// </summary>
        private void InitNextHandleWrapper()
        {
            string actionResult = GetActionResult();
            int postId = GetPostId();
            _approvalHandle.InitNextHandleWrapper(actionResult, postId);
        }

        private void SetApprovalItemsVisible()
        {
            var addsignType = GetAddsignType();
            // Only the Approval type shows approval items; the signature layout also needs a touch
            // client and signature enabled.
            View.GetControl("FApprovalLayout").Visible = addsignType == EnumStatus.AddsignType.Approval;
            View.UpdateView("FApprovalLayout");
            View.GetControl(FSIGNFLOWLAYOUTKEY).Visible = addsignType == EnumStatus.AddsignType.Approval && (!_isPC && _isShowSignature);
            View.UpdateView(FSIGNFLOWLAYOUTKEY);
        }

        /// <summary>
        /// Selects every row index and adds each row's id if not already listed; for example three
        /// rows give the selection 0, 1, 2. long.Parse throws if a row's FUserId is not numeric.
        /// </summary>
        private void SetSelectAll()
        {
            var selRows = new List<int>();
            for (int i = 0; i < Model.GetEntryRowCount("FReceiverIdsEntity"); i++)
            {
                selRows.Add(i);
                string userIdTmp = Model.GetValue("FUserId", i).ToString();
                long userIdVal = long.Parse(userIdTmp);
                if (!_addReceiverList.Contains(userIdVal)) _addReceiverList.Add(userIdVal);
            }
            View.GetControl<MobileListViewControl>("FReceiverIdsEntity").SetSelectRows(selRows.ToArray());
            View.UpdateView("FReceiverIdsEntity");
        }

        private void CancelSelectAll()
        {
            // With the list emptied, DoAddsign refuses to proceed until receivers are chosen
            // again.
            _addReceiverList.Clear();
            var selRows = new List<int>();
            View.GetControl<MobileListViewControl>("FReceiverIdsEntity").SetSelectRows(selRows.ToArray());
            View.UpdateView("FReceiverIdsEntity");
        }

        public override void EntityRowDoubleClick(EntityRowClickEventArgs e)
        {
            base.EntityRowDoubleClick(e);
            // The selection is read after the base handler, so it reflects the state produced by
            // this click.
            int[] targets = View.GetControl<MobileListViewControl>("FReceiverIdsEntity").GetSelectedRows();
            List<int> selRows = targets.ToList();
            // The receiver list follows the row's selection state after the click.
            var userIdTmp = Model.GetValue("FUserId", e.Row).ToString();
            var userIdVal = long.Parse(userIdTmp);
            // A row now selected adds its id once; a row now deselected removes its id.
            if (selRows.Contains(e.Row))
            {
                if (!_addReceiverList.Contains(userIdVal)) _addReceiverList.Add(userIdVal);
            }
            else
            {
                _addReceiverList.Remove(userIdVal);
            }
        }

        public override void ButtonClick(ButtonClickEventArgs e)
        {
            base.ButtonClick(e);
            switch (e.Key.ToUpper())
            {
                case "SUBMIT":
                    // Stops when the required-comment tip is shown, so an add-sign is never sent
                    // without a comment through this button.
                    bool isIptTips = MobileServiceHelper.IsShowFieldMustInptTips(View,"FComment","FCommentLable");
                    if (isIptTips)
                    {
                        return;
                    }
                    DoAddsign();
                    break;
                case "CANCEL":
                    // Returns "Detail" to the parent before closing this form.
                    View.ReturnToParentWindow("Detail");
                    View.Close();
                    break;
            }
        }

        public override void AfterButtonClick(AfterButtonClickEventArgs e)
        {
            // This path calls DoAddsign without the required-comment check done for SUBMIT.
            if (StringUtils.EqualsIgnoreCase(e.Key, "FAddSign"))
            {
                DoAddsign();
            }
        }

        /// <summary>
        /// Runs when the client reports "loaded". For a stored-image signature it fetches the
        /// current user's signet path, so an existing signature shows at once and ShowSignatureForm
        /// opens the edit form.
        /// </summary>
        protected virtual void PageLoaded()
        {
            if (_isShowSignature)
            {
                if (!_isMobileEsignature)
                {
                    DynamicObject signetImageObj
                        = UserServiceHelper.GetSignetImage(Context, Context.UserId);
                    if (signetImageObj != null)
                    {
                        _signaturePath = Convert.ToString(signetImageObj["FSIGNETPATH"]);
                    }
                }
                InitSignatureInfo();

                SetSignatureInfoInPage();
            }
        }

        /// <summary>
        /// Checks in order: signature for approval type, then receivers, then sends by add-sign
        /// type; each failed check shows a message and stops.
        /// </summary>
        private void DoAddsign()
        {
            var addsignData = new AddsignContext
            {
                AddReceiverList = new List<long>(),
                AssignId = _assignId  //指派Id
            };

            if (Model.GetValue("FComment") != null)
            {
                addsignData.Disposition = Model.GetValue("FComment").ToString();    //意见
            }
            addsignData.AddsignType = GetAddsignType(); //加签类型

            // Only the approval type with both signature flags true demands captured signature
            // bytes.
            if (addsignData.AddsignType == EnumStatus.AddsignType.Approval
                && _isShowSignature && _isMobileEsignature
                && _mobileEsignature == null)
            {
                View.ShowErrMessage(ResManager.LoadKDString("请先进行业务审批手写签名！", "0025667030037467", SubSystemType.WF));
                return;
            }

            if (_addReceiverList != null)
            {
                if (_addReceiverList.Count == 0)
                {
                    View.ShowErrMessage(ResManager.LoadKDString("请选择接收人。", "002406000001685", SubSystemType.WF));
                    return;
                }

                // Assigns the same list instance, not a copy.
                addsignData.AddReceiverList = _addReceiverList;   //加签人
            }
            else
            {
                View.ShowErrMessage(ResManager.LoadKDString("请选择接收人。", "002406000001685", SubSystemType.WF));
                return;
            }

            string actionResult = GetActionResult();
            int postId = GetPostId();

            // A disposition-type add-sign is completed by AddSign alone; success goes back with
            // the user's configured jump type, failure shows the provider's message.
            if (addsignData.AddsignType == EnumStatus.AddsignType.Disposition)
            {
                OperateResult opResult = _approvalHandle.WfProvider.AddSign(addsignData);
                if (opResult.SuccessStatus)
                {
                    BackToParentWindow(false);
                    return;
                }
                else
                {
                    View.ShowErrMessage(opResult.Message);
                    return;
                }
            }

            // An approval-type add-sign is stored under its assignment id, replacing any earlier
            // entry, before DoApproval runs so the provider can find it.
            _approvalHandle.WfProvider.AddsignContextDict[addsignData.AssignId] = addsignData;
            DoApproval(actionResult, postId, addsignData, _mobileEsignature);
        }

        /// <summary>
        /// A stored value of "1" means Approval; null or any other value falls back to Disposition.
        /// </summary>
        private EnumStatus.AddsignType GetAddsignType()
        {
            if (Model.GetValue("FAddsignType") != null
                && Model.GetValue("FAddsignType").ToString() == "1")
                return EnumStatus.AddsignType.Approval;
            return EnumStatus.AddsignType.Disposition;
        }

        public override void AfterMobileClientRequest(MobileClientRequestEventArgs e)
        {
            // "showLayer" and "option" hand the client's payload to the provider; "loaded" runs
            // PageLoaded; other keys are ignored.
            switch (e.Key)
            {
                case "showLayer":
                    _approvalHandle.WfProvider
                        .OnApprovalLayerBack(View,
                            e.Value);
                    break;
                case "loaded":
                    PageLoaded();
                    break;
                case "option":
                    _approvalHandle.WfProvider
                        .OnApprovalOptionBack(View,
                            e.Value);
                    break;
                default:

                    break;
            }
        }

        public override void LabelClick(LabelClickEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.Key, "FToAdd"))
            {
                AddSignHandler();
            }
            else if (StringUtils.EqualsIgnoreCase(e.Key, "FCommentTemplate"))
            {
                // Opinions are filtered by this assignment, and the chosen one is written into
                // FComment.
                var filter = WorkflowPlugInHelper.GetOpinionFilter(Context, new List<string> { _assignId });
                WorkflowPlugInHelper.ShowMobileApprovalOpinionListForm(View, filter, result => WorkflowPlugInHelper.SetMobileOpinionCommentCallBackAction(View, result, "FComment"));
            }
            else
            {
                switch (e.Key)
                {
                    case FSIGNSELECTKEY:
                        ShowSignatureForm();
                        break;
                }
            }
        }

        /// <summary>
        /// Without a signature path, the add form opens and FirstSignatureCallBack handles the
        /// result; with one, the edit form opens with the current flag and bytes and
        /// SignatureCallBack handles the result.
        /// </summary>
        protected virtual void ShowSignatureForm()
        {
            var mobShowParameter = new DynamicFormShowParameter();
            if (StringUtils.IsEmpty(_signaturePath))
            {
                // 业务审批时用作系统手写签名的输入
                mobShowParameter.FormId = "MOB_AddHandwrittenSign";
                {
                    mobShowParameter.CustomParams["title"] = ResManager.LoadKDString("业务审批手写签名", "0025667030037533",
                        SubSystemType.WF);
                }
                View.ShowForm(mobShowParameter, FirstSignatureCallBack);
            }
            else
            {
                // 业务审批时用作系统手写签名的输入
                mobShowParameter.FormId = "MOB_HandwrittenSign";
                {
                    mobShowParameter.CustomParams["title"] = ResManager.LoadKDString("业务审批手写签名", "0025667030037533",
                        SubSystemType.WF);
                    mobShowParameter.CustomComplexParams.Add("isMobileEsignature", _isMobileEsignature);
                    mobShowParameter.CustomComplexParams.Add("mobileEsignature", _mobileEsignature);
                }
                View.ShowForm(mobShowParameter, SignatureCallBack);
            }
        }

        protected virtual void SignatureCallBack(FormResult formResult)
        {
            // A cancelled form returns no data and leaves the signature unchanged.
            if (formResult == null
                || formResult.ReturnData == null)
            {
                return;
            }

            var callbackContent = formResult.ReturnData as JSONObject;
            if (callbackContent == null)
            {
                return;
            }

            _signaturePath = callbackContent.GetString("signaturePath");
            var mobileEsignature = callbackContent.GetString("signature");
            // The returned signature is base64 text; an empty value clears the bytes to null.
            _mobileEsignature = !StringUtils.IsEmpty(mobileEsignature)
                ? Convert.FromBase64String(mobileEsignature)
                : null;

            InitSignatureInfo();

            SetSignatureInfoInPage();
        }

        /// <summary>
        /// Handles the first signature, stripping an HTML data-URL header, compressing the image,
        /// then keeping it in memory or saving it as the user's signet.
        /// </summary>
        private void FirstSignatureCallBack(FormResult formResult)
        {
            if (formResult == null
                || formResult.ReturnData == null)
            {
                return;
            }

            var imageStr = Convert.ToString(formResult.ReturnData);
            var imageHeader = new StringBuilder();

            string imageBase64;

            bool isHtmlBase64Image = ImageUtil.IsHtmlBase64Image(imageStr);
            if (isHtmlBase64Image)
            {
                // Starts after the first comma; for example a string of 26 characters whose comma
                // sits at position 21 gives index 22 and length 4. With no comma index is 0, and
                // with a trailing comma length is 0; either way the whole string is used.
                int index = imageStr.IndexOf(',') + 1;
                int length = imageStr.Length - index;
                if (length > 0 && index > 0 && index + length <= imageStr.Length)
                {
                    imageBase64 = StringUtils.SubStr(imageStr, index, length);

                    string base64Header = StringUtils.SubStr(imageStr, 0, index);
                    imageHeader.Append(base64Header);
                }
                else
                {
                    imageBase64 = imageStr;
                }
            }
            else
            {
                imageBase64 = imageStr;
            }
            // Returns the compressed image as a base64 string, decoded below.
            imageStr = ImageUtil.CompressImage(imageBase64, 400, 0, CompressImageType.Signature, 70, 32);

            // The marker path "mobileEsignature" keeps the label from showing the "none" text and
            // makes the next click open the edit form; nothing is saved on the server.
            if (_isMobileEsignature)
            {
                _signaturePath = !StringUtils.IsEmpty(imageStr) ? "mobileEsignature" : string.Empty;
                _mobileEsignature = !StringUtils.IsEmpty(imageStr)
                    ? Convert.FromBase64String(imageStr)
                    : null;
                InitSignatureInfo();

                SetSignatureInfoInPage();
                return;
            }

            byte[] fileData = null;
            // An empty result leaves fileData null; otherwise the bytes are decoded and compressed
            // again as a signature.
            if (imageStr.IsNullOrEmptyOrWhiteSpace() == false)
            {
                fileData = imageStr.IsNullOrEmptyOrWhiteSpace() ? null : Convert.FromBase64String(imageStr);
                //压缩手写签名图片
                fileData = ImageUtil.CompressImage(fileData, 0, 0, CompressImageType.Signature);
            }

            // Saved to a temporary path first, and that path is stored with the image as the
            // current user's signet before the operation is logged.
            _signaturePath = UserServiceHelper.SaveSignetToTempFilePath(Context, Context.UserId, fileData,
                _signaturePath);
            UserServiceHelper.UpdateSignetImage(Context, Context.UserId, fileData, _signaturePath);
            WriteSignatureLog();

            // 初始化界面上的签名
            InitSignatureInfo();

            SetSignatureInfoInPage();
        }

        private void WriteSignatureLog()
        {
            // Any failure is only written to the error log, so the signature flow continues either
            // way.
            try
            {
                string addActionName = ResManager.LoadKDString("添加", "00215424030037508", SubSystemType.WF);

                var logObject = new Core.Log.LogObject();
                Core.Metadata.FormElement.Form f
                    = View.BillBusinessInfo.GetForm();
                logObject.Description = string.Format("{0} {1}", f.Name, addActionName);
                logObject.Environment = Core.Log.OperatingEnvironment.Mobile;
                logObject.ObjectTypeId = f.Id;
                logObject.OperateName = ResManager.LoadKDString("保存", "00215424030037505", SubSystemType.WF);
                logObject.pkValue = Convert.ToString(Context.UserId);
                logObject.SubSystemId = f.SubsysId;

                LogServiceHelper.WriteLog(Context, logObject);
            }
            catch (Exception ex)
            {
                Kingdee.BOS.Log.Logger.Error("BOS MOBILE", ex.Message, ex);
            }
        }

        /// <summary>
        ///     设置签名信息到页面中。
        /// </summary>
        private void SetSignatureInfoInPage()
        {
            // The path is sent with a "../" prefix and the bytes as base64; either is an empty
            // string when absent.
            var jsonObject = new JSONObject
            {
                {"kdid", FSIGNSELECTKEY},
                {
                    "signature",
                    _signaturePath.IsNullOrEmptyOrWhiteSpace() ? string.Empty : "../" + _signaturePath
                },
                {
                    "mobileEsignature",
                    _mobileEsignature != null ? Convert.ToBase64String(_mobileEsignature) : string.Empty
                }
            };
            View.InvokeMobileClientJsMethod("MOB_ApprovalTpl.showSignature", jsonObject);
        }

        /// <summary>
        ///     初始化控件中的签名信息。
        /// </summary>
        private void InitSignatureInfo()
        {
            // Shows the "none" text when no signature path exists and clears it otherwise; returns
            // silently if the control is not found.
            string nothingText = _signaturePath.IsNullOrEmptyOrWhiteSpace()
                ? ResManager.LoadKDString("无", "0025667030037532", SubSystemType.WF)
                : string.Empty;
            Core.DynamicForm.PlugIn.ControlModel.Control c = View.GetControl(FSIGNSELECTKEY);
            if (c == null)
            {
                return;
            }
            c.SetValue(nothingText);
        }

        /// <summary>
        /// 选择加签人
        /// </summary>
        private void AddSignHandler()
        {
            // Opens the contact picker in multi-select mode; SetSignJsonHandler receives the
            // result.
            Kingdee.BOS.Mobile.MobileShowParameter showFormPara = new MobileShowParameter() { FormId = "MOB_SelectContact" };
            showFormPara.CustomParams.Add("IsMultiSelect", "true");
            View.ShowForm(showFormPara, SetSignJsonHandler);
        }

        private void SetSignJsonHandler(FormResult result)
        {
            if (result.ReturnData == null) return;
            // A "Clear" result, compared case-insensitively, drops all receivers, rows and the
            // handler list.
            if (StringUtils.EqualsIgnoreCase(result.ReturnData.ToString(), "Clear"))
            {
                _addReceiverList.Clear();
                View.Model.DeleteEntryData("FReceiverIdsEntity");
                View.UpdateView("FReceiverIdsEntity");
                View.GetControl("FAddSignHandlerLayout").SetCustomPropertyValue("visible", false);
                return;
            }

            View.GetControl("FAddSignHandlerLayout").SetCustomPropertyValue("visible", true);

            // Only a JSONObject with a non-empty "selectedList" adds rows; otherwise the list
            // stays as it was but remains visible.
            if (!(result.ReturnData is JSONObject jsonObj)) return;
            jsonObj.TryGetValue("selectedList", null, out List<JSONObject> selList);
            if (selList == null || selList.Count < 1) return;
            // Existing selected rows stay selected and each new row is appended to the selection.
            var targets = View.GetControl<MobileListViewControl>("FReceiverIdsEntity").GetSelectedRows();
            var selRows = targets.ToList();

            foreach (var item in selList)
                AddSignJsonHandlerRow(item, ref selRows);

            View.GetControl<MobileListViewControl>("FReceiverIdsEntity").SetSelectRows(selRows.ToArray());
            // Sizes the list at 30 per row, for example 4 rows give a height of 120.
            View.GetControl("FReceiverIdsEntity").SetCustomPropertyValue("height", Model.GetEntryRowCount("FReceiverIdsEntity") * 30);
            View.UpdateView("FReceiverIdsEntity");
        }

        private void AddSignJsonHandlerRow(JSONObject item, ref List<int> selRows)
        {
            // Entries without an "id" are skipped, as are ids already listed; long.Parse throws on
            // a non-numeric id.
            if (!item.TryGetValue("id", string.Empty, out string userIdStr)) return;
            item.TryGetValue("name", string.Empty, out string userName);
            item.TryGetValue("account", string.Empty, out string userAccount);
            var userIdVal = long.Parse(userIdStr);

            if (_addReceiverList.Contains(userIdVal)) return; //id相同

            _addReceiverList.Add(userIdVal);
            // The new row's index is the count before creation, for example 2 rows give index 2,
            // which is also added to the selection.
            var enRowcounts = Model.GetEntryRowCount("FReceiverIdsEntity");
            Model.CreateNewEntryRow("FReceiverIdsEntity");
            Model.SetValue("FUserAccount", userAccount, enRowcounts);
            Model.SetValue("FName", userName, enRowcounts);
            Model.SetValue("FUserId", userIdStr, enRowcounts);
            selRows.Add(enRowcounts);
        }

        //绑定处理状态列表
        private string BindApprovalList()
        {
            // Selects the first approval item and returns its value, or returns an empty string
            // when the control or the items are missing.
            ComboFieldEditor cbx = View.GetControl<ComboFieldEditor>("FApprovalItem");
            if (cbx == null || _approvalHandle.ApprovalItems == null || _approvalHandle.ApprovalItems.Count < 1) return string.Empty;
            var selVal = _approvalHandle.ApprovalItems[0].Value;
            cbx.SetComboItems(_approvalHandle.ApprovalItems);
            View.Model.SetValue("FApprovalItem", selVal);
            View.UpdateView("FApprovalItem");

            return selVal;
        }

        private int BindPostCtl()
        {
            var result = 0;
            ComboFieldEditor cbx = View.GetControl<ComboFieldEditor>("FPost");
            // Returns 0 when there are no posts; otherwise binds them, selects the first and
            // returns its value, or 0 if it is not numeric.
            if (_approvalHandle.PostList == null || _approvalHandle.PostList.Count <= 0) return 0;
            cbx.SetComboItems(_approvalHandle.PostList);
            Model.SetValue("FPost", _approvalHandle.PostList[0].Value);
            int.TryParse(_approvalHandle.PostList[0].Value, out result);
            return result;
        }

        private int GetPostId()
        {
            var result = 0;
            // A missing or non-numeric FPOST yields 0.
            if (Model.GetValue("FPOST") != null)
            {
                int.TryParse(Model.GetValue("FPOST").ToString(), out result);
            }
            return result;
        }

        private string GetActionResult()
        {
            string actionResult = string.Empty;

            // A missing FApprovalItem yields an empty string.
            if (Model.GetValue("FApprovalItem") != null)
            {
                actionResult = Model.GetValue("FApprovalItem").ToString();
            }
            return actionResult;
        }

        private void DoApproval(string actionResult, int postId, AddsignContext addsignData, byte[] mobileEsignature)
        {
            var disposition = string.Empty;
            // The add-sign context supplies the disposition; without it an empty string is sent.
            if (addsignData != null)
            {
                disposition = addsignData.Disposition;
            }

            _approvalHandle
                .DoApproval(actionResult,
                    postId,
                    disposition,
                    mobileEsignature,
                    false,
                    View,
                    (result, processed) => {
                        // Nothing happens when there is no result, or when a failure has already
                        // been processed.
                        if (result == null
                            || result.OperationResult == null
                            || (!result.OperationResult.IsSuccess
                            && processed))
                        {
                            return;
                        }
                        // An unprocessed failure sends the user back to the detail view; success
                        // uses the configured jump type.
                        var isDetail = !result.OperationResult.IsSuccess
                            && !processed;
                        BackToParentWindow(isDetail);
                    }
                )
                ;
        }


        private void BackToParentWindow(bool isDetail)
        {
            // The user's configured jump type applies unless isDetail forces the detail view; the
            // provider then builds the layer JSON sent to the client script.
            var jumpType = _approvalHandle.WfProvider.WfUserSettingModel.JumpType;
            if (isDetail)
            {
                jumpType = EnumStatus.MobileApprovalJumpType.Detail;
            }
            var result = _approvalHandle.WfProvider.GetApprovalLayerJson(jumpType);

            View.InvokeMobileClientJsMethod("MOB_ApprovalTpl.showLayer", result);
        }
        #endregion
    }
}
