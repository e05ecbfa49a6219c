/*
 * Drives a mobile form that adds extra receivers ("add-sign") to a workflow assignment.
 * OnInitialize reads the assignment id and bill name from the launch parameters and builds a
 * MobApprovalHandleWrapper, which every later step relies on. After new data is created, the
 * approval-item and post combos are filled from the wrapper and its next-node handlers are set up;
 * changing either combo sets them up again from the current model values. The add-sign type
 * decides whether the approval section shows, and whether the FAddSign button calls AddSign right
 * away or registers the context and runs a full approval whose callback closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Mobile.PlugIn;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Workflow.ServiceHelper;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Workflow.PlugIns;
using Kingdee.BOS.Workflow.PlugIns.Mobile;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Core;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Models.Mobile;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.Mobile
{
    /// <summary>
    /// 工作流移动加签界面插件
    /// </summary>
    [Description("工作流移动加签界面插件")]
    public class AddSignEdit : AbstractMobilePlugin
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        private string _assignId = "";
        /// <summary>
        /// 表单名
        /// </summary>
        private string _billName = "";
        /// <summary>
        /// 过滤参数
        /// </summary>
        private FilterData _filterData = new FilterData();
        /// <summary>
        /// 处理类
        /// </summary>
        private MobApprovalHandleWrapper _approvalHandle;
        /// <summary>
        /// 界面初始化
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            // Both parameters are optional; a missing one keeps its empty-string default, and an
            // empty _assignId makes AfterCreateNewData skip all binding.
            if (e.Paramter.GetCustomParameter("AssignId") != null)
            {
                this._assignId = e.Paramter.GetCustomParameter("AssignId").ToString();
            }
            if (e.Paramter.GetCustomParameter("BillName") != null)
            {
                this._billName = e.Paramter.GetCustomParameter("BillName").ToString();
            }
            // Fills _filterData through the ref argument from the same event arguments.
            MobileHelper.GetFilterParameter(ref _filterData, e);
            // The wrapper is created only here, so OnInitialize must run before any method that
            // reads ApprovalItems, PostList, PostVisible or WfProvider.
            this._approvalHandle = new MobApprovalHandleWrapper(this.Context, this._assignId);
        }

        /// <summary>
        /// 创建数据后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterCreateNewData(EventArgs e)
        {
            this.Model.SetValue("FBillName", this._billName);
            // Without an assignment id only FBillName is set; the combos stay unbound and the
            // next-node handlers are not set up.
            if (!string.IsNullOrWhiteSpace(this._assignId))
            {
                // Approval items are bound before posts so that both defaults are chosen before
                // they are passed together to InitNextHandleWrapper.
                string actionResult = BindApprovalList();     // 绑定审批意见项    
                int postId = BindPostCtl(); // 绑定部门下拉框                        
                this._approvalHandle.InitNextHandleWrapper(actionResult, postId);  // 初始化下一节点处理人  
            }
        }

        /// <summary>
        /// 绑定部门
        /// </summary>
        /// <returns></returns>
        private int BindPostCtl()
        {
            ComboFieldEditor postCtl = this.View.GetControl<ComboFieldEditor>("FPost");
            // A null or empty post list leaves FPost unbound and returns 0, the same value
            // GetPostId yields when FPost is empty.
            if (this._approvalHandle.PostList == null || this._approvalHandle.PostList.Count <= 0)
            {
                return 0;
            }
            postCtl.SetComboItems(this._approvalHandle.PostList);
            // The first post becomes the default selection.
            this.Model.SetValue("FPost", this._approvalHandle.PostList[0].Value);

            int postId;
            // A non-numeric value leaves postId at 0; for example "12" gives 12 and "abc" gives 0.
            int.TryParse(this._approvalHandle.PostList[0].Value, out postId);
            return postId;
        }

        /// <summary>
        /// 界面数据加载后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterBindData(EventArgs e)
        {
            base.AfterBindData(e);
            // Runs after binding, so the approval section matches the initial FAddsignType value.
            SetApprovalItemsVisible();
            // 当前审批人的部门为空
            if (!this._approvalHandle.PostVisible)
            {
                // Hides the whole post layout through a custom property instead of the Visible
                // flag.
                this.View.GetControl("FPostLayout").SetCustomPropertyValue("visible", false);
            }
        }

        /// <summary>
        /// 设置审批意见的显示
        /// </summary>
        private void SetApprovalItemsVisible()
        {
            AddsignType curAddsignType = GetAddsignType();
            // The approval section shows only for type Approval ("1"); any other value, including
            // an empty field, counts as Disposition.
            this.View.GetControl("FApprovalLayout").Visible = curAddsignType == AddsignType.Approval;
            this.View.UpdateView("FApprovalLayout");
        }

        /// <summary>
        /// 值变动事件
        /// </summary>
        /// <param name="e"></param>
        public override void DataChanged(DataChangedEventArgs e)
        {
            base.DataChanged(e);
            // Upper-casing makes the match case-insensitive, so "FAddsignType" reaches the
            // "FADDSIGNTYPE" case.
            string key = e.Field.Key.ToUpper();
            switch(key)
            {
                case "FADDSIGNTYPE":    // 加签方式
                    SetApprovalItemsVisible();
                    break;
                case "FPOST":           // 部门
                    // Changing the post or the action sets up the next-node handlers again with
                    // both current model values.
                    InitNextHandleWrapper();
                    break;
                case "FAPPROVALITEM":   // 审批动作
                    InitNextHandleWrapper();
                    break;
            }
        }

        /// <summary>
        /// 初始化走向处理类、接收人列表、部门列表
        /// </summary>
        private void InitNextHandleWrapper()
        {
            string actionResult = GetActionResult();
            int postId = GetPostId();
            this._approvalHandle.InitNextHandleWrapper(actionResult, postId);  // 初始化下一节点处理人  
        }

        /// <summary>
        /// 绑定审批动作类型
        /// </summary>
        private string BindApprovalList()
        {
            ComboFieldEditor approvalItemCtl = this.View.GetControl<ComboFieldEditor>("FApprovalItem");
            // Returns an empty action when the control is missing or the wrapper has no items, and
            // the empty string is still passed to InitNextHandleWrapper.
            if (approvalItemCtl == null || this._approvalHandle.ApprovalItems == null || this._approvalHandle.ApprovalItems.Count < 1)
            {
                return string.Empty;
            }
            // The first approval item becomes the default action.
            string actionResult = this._approvalHandle.ApprovalItems[0].Value;
            approvalItemCtl.SetComboItems(this._approvalHandle.ApprovalItems);
            this.View.Model.SetValue("FApprovalItem", actionResult);
            this.View.UpdateView("FApprovalItem");
            return actionResult;
        }

        /// <summary>
        /// F7选择之前
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            // Replaces any existing filter for every F7 lookup on this form, since no field key is
            // checked: it drops the current user and one fixed user id and keeps only users with
            // FFORBIDSTATUS 'A' and FUserType '1'.
            e.ListFilterParameter.Filter = string.Format("FUserID <> 16394 AND FUserID <> {0}  AND FFORBIDSTATUS = 'A'  AND FUserType = '1'", this.Context.UserId);
        }

        /// <summary>
        /// 工具栏点击后
        /// </summary>
        /// <param name="e"></param>
        public override void AfterButtonClick(AfterButtonClickEventArgs e)
        {
            // Case-insensitive, so "faddsign" also triggers the add-sign.
            if (StringUtils.EqualsIgnoreCase(e.Key, "FAddSign"))
            {
                DoAddsign();
            }
        }

        /// <summary>
        /// 处理加签
        /// </summary>
        private void DoAddsign()
        {
            AddsignContext addsignData = new AddsignContext() { AddReceiverList = new List<long>(), AssignId = this._assignId };
            // The comment is optional; without it Disposition keeps its default.
            if (this.Model.GetValue("FComment") != null)
            {
                addsignData.Disposition = this.Model.GetValue("FComment").ToString();
            }

            addsignData.AddsignType = GetAddsignType();

            // 接收人
            if (this.Model.GetValue("FReceiverIds") != null)
            {
                DynamicObjectCollection users = this.Model.GetValue("FReceiverIds") as DynamicObjectCollection;
                if (users == null || users.Count == 0)
                {
                    this.View.ShowErrMessage(ResManager.LoadKDString("请选择接收人。", "002406000001685", SubSystemType.MOB), "");
                    return;
                }
                foreach (DynamicObject user in users)
                {
                    // Each row's FReceiverIds_Id is converted to long and added as is, with no
                    // check for repeats.
                    addsignData.AddReceiverList.Add(Convert.ToInt64(user["FReceiverIds_Id"]));
                }
            }
            else
            {
                this.View.ShowErrMessage(ResManager.LoadKDString("请选择接收人。", "002406000001685", SubSystemType.MOB), "");
                return;
            }

            string actionResult = GetActionResult();
            int postId = GetPostId();

            // Disposition type calls AddSign at once: success closes the form without returning a
            // result, and failure shows the message and keeps the form open.
            if (addsignData.AddsignType == AddsignType.Disposition)  // 并行  
            {
                OperateResult operateResult = this._approvalHandle.WfProvider.AddSign(addsignData);
                if (operateResult.SuccessStatus)
                {
                    this.BackToParentWindow();
                }
                else
                {
                    this.View.ShowErrMessage(operateResult.Message);
                }
            }
            else  // 串行     
            {
                // Approval type stores the context in the provider's AddsignContextDict under the
                // assignment id before DoApproval runs the approval with the current action and
                // post.
                this._approvalHandle.WfProvider.AddsignContextDict.Add(addsignData.AssignId, addsignData);
                DoApproval(actionResult, postId, addsignData);
            }
        }

        /// <summary>
        /// 返回父界面 
        /// </summary>
        /// <param name="isDetail">是否是详情界面</param>
        private void BackToParentWindow(bool isDetail = false)
        {
            // Only the detail case returns a "Detail" result to the parent; the view closes in
            // both cases.
            if (isDetail)  // 如果返回到详情界面需给父界面一个返回类型
            {
                FormResult result = new FormResult("Detail");
                this.View.ReturnToParentWindow(result);
            }
            this.View.Close();
        }

        /// <summary>
        /// 执行具体操作
        /// </summary>
        private void DoApproval(string actionResult, int postId, AddsignContext addsignData = null)
        {
            string comment = string.Empty;
            // The approval comment comes from the add-sign context; without a context it is empty.
            if (addsignData != null)
            {
                comment = addsignData.Disposition;
            }

            this._approvalHandle.DoApproval(actionResult, postId, comment, false, this.View, (result, processed) =>
            {
                // Traced cases: success closes normally; failure while not processed closes and
                // returns "Detail"; failure after processing, or a null result, keeps the form
                // open.
                if (result != null && result.OperationResult != null && (result.OperationResult.IsSuccess || !processed))
                {
                    bool backIsDetail = !result.OperationResult.IsSuccess && !processed;
                    this.BackToParentWindow(backIsDetail);
                }
            });
        }

        /// <summary>
        /// 得到部门Id
        /// </summary>
        /// <returns></returns>
        private int GetPostId()
        {
            int postId = 0;
            if (this.Model.GetValue("FPOST") != null)
            {
                // A non-numeric post value leaves 0, the same as an empty field.
                int.TryParse(this.Model.GetValue("FPOST").ToString(), out postId);
            }
            return postId;
        }

        /// <summary>
        /// 得到审批类型
        /// </summary>
        /// <returns></returns>
        private string GetActionResult()
        {
            string actionResult = string.Empty;
            if (this.Model.GetValue("FApprovalItem") != null)
            {
                actionResult = this.Model.GetValue("FApprovalItem").ToString();
            }
            return actionResult;
        }

        /// <summary>
        /// 得到加签类型
        /// </summary>
        /// <returns></returns>
        private AddsignType GetAddsignType()
        {
            // Only the string "1" maps to Approval; null or any other value falls through to
            // Disposition.
            if (this.Model.GetValue("FAddsignType") != null && this.Model.GetValue("FAddsignType").ToString() == "1")
            {
                return AddsignType.Approval;
            }
            return AddsignType.Disposition;
        }
    }
}
