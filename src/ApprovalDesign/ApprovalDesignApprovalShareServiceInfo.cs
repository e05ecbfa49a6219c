/*
 * Configures the shared-service node of an approval flow on its property form, adding
 * shared-center settings to what the approval-activity base class handles. GetValue and SetValue
 * each run the base step first. They then move the center type, work, entrust type, center id and
 * consignor organization key and name between the form and the node's first action event, read as
 * a ShareServiceAction. The consignor organization name field opens an organization picker whose
 * choice fills both the key and the name.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.PlugIns;
using Newtonsoft.Json;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalDesign
{
    /// <summary>
    /// 审批流共享服务节点设置
    /// </summary>
    [Description("共享中心_审批流共享服务节点设置")]
    public class ApprovalDesignApprovalShareServiceInfo : ApprovalDesignApprovalActivityInfo
    {
        private const string KEY_ConsignorOrgKey = "FShareConsignorOrgKey"; //委托方组织Key
        private const string KEY_ConsignorOrgName = "FShareConsignorOrgName"; //委托方组织Name

        protected override void GetValue()
        {
            base.GetValue();
            GetShareCenterConfig();
        }

        /// <summary>
        /// 获取共享参数
        /// </summary>
        private void GetShareCenterConfig()
        {
            // Every argument, the center id included, is taken from the form field with the
            // matching key without any check, unlike the filtered center id handling in
            // SetShareCenterConfig.
            var share_action = _activity.ActionEvents[0] as ShareServiceAction;
            share_action.ShareCenterType = GetConstArgument<InArgument<string>>("FShareCenterType");
            share_action.ShareCenterWork = GetConstArgument<InArgument<string>>("FShareCenterWork");
            share_action.ShareEntrustType = GetConstArgument<InArgument<ASCEntrustType>>("FShareEntrustType");
            share_action.ShareCenterId = GetConstArgument<InArgument<long>>("FShareCenterId");
            share_action.ShareConsignorOrgKey = GetConstArgument<InArgument<string>>(KEY_ConsignorOrgKey);
            share_action.ShareConsignorOrgName = GetConstArgument<InArgument<string>>(KEY_ConsignorOrgName);
        }
        protected override void SetValue()
        {

            base.SetValue();
            SetShareCenterConfig();
        }
        /// <summary>
        /// 设置共享参数
        /// </summary>
        private void SetShareCenterConfig()
        {
            var share_action = _activity.ActionEvents[0] as ShareServiceAction;
            SetConstArgument("FShareCenterType", share_action.ShareCenterType);
            SetConstArgument("FShareCenterWork", share_action.ShareCenterWork);
            SetConstArgument("FShareEntrustType", share_action.ShareEntrustType);
            // The center id is shown only when it is a constant whose stored value converts to a
            // positive long. A stored 1001 is written to FShareCenterId, while a null argument, a
            // non-constant expression, empty storage, a value of 0 or -5, or text that does not
            // parse leaves the field untouched.
            if (share_action.ShareCenterId != null &&
                share_action.ShareCenterId.Expression is Workflow.Elements.ConstExpression &&
                (share_action.ShareCenterId.Expression as Workflow.Elements.ConstExpression).ConstStorage != null)
            {
                long ret = 0;
                string id = Convert.ToString((share_action.ShareCenterId.Expression as Workflow.Elements.ConstExpression).ConstStorage.GetValue());
                if (long.TryParse(id, out ret) && ret > 0)
                {
                    SetConstArgument("FShareCenterId", share_action.ShareCenterId);
                }
            }
            SetConstArgument(KEY_ConsignorOrgKey, share_action.ShareConsignorOrgKey);
            SetConstArgument(KEY_ConsignorOrgName, share_action.ShareConsignorOrgName);
        }

        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            // The field key is compared case-insensitively, and only the consignor organization
            // name field opens the organization picker.
            if (StringUtils.EqualsIgnoreCase(e.FieldKey, KEY_ConsignorOrgName))
            {
                ConsignorOrgBeforeF7(e);
            }
        }

        /// <summary>
        /// 委托方组织F7选择
        /// </summary>
        /// <param name="e"></param>
        private void ConsignorOrgBeforeF7(BeforeF7SelectEventArgs e)
        {
            WorkflowPlugInHelper.ShowDesignContextDynamicForm(View, JsonConvert.SerializeObject(_flowDesignContextData.DesignContextDataForOrganization), ConsignorOrgF7Return);
        }
        private void ConsignorOrgF7Return(FormResult result)
        {
            // A null ReturnData keeps both fields; otherwise the string pair's Key fills the
            // organization key field and its Value fills the name field.
            if (result.ReturnData != null)
            {
                KeyValuePair<string, string> selData = (KeyValuePair<string, string>)result.ReturnData;
                this.View.Model.SetValue(KEY_ConsignorOrgKey, selData.Key);
                this.View.Model.SetValue(KEY_ConsignorOrgName, selData.Value);
            }
        }
    }
}
