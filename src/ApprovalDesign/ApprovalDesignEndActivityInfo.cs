/*
 * Binds the approval flow's end node to its property form: OnInitialize stores the element's
 * activity as an ApprovalEndActivity, SetValue shows its display name and description in FName and
 * FDes, and GetValue reads them back as locale values.
 */
using System;
using System.ComponentModel;
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalDesign
{
    [Description("审批流结束节点配置插件")]
    public class ApprovalDesignEndActivityInfo : ApprovalDesignBaseEdit
    {
        private const String KEY_FNAME = "FName";

        private const String KEY_FDES = "FDes";

        private ApprovalEndActivity m_approvalAct;

        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            this.InitParam();
        }

        protected override void SetValue()
        {
            // Unlike GetValue, this does not call the base method, so only these two fields are
            // filled.
            this.View.Model.SetValue(KEY_FNAME, m_approvalAct.DisplayName);
            this.View.Model.SetValue(KEY_FDES, m_approvalAct.Description);
        }
        protected override void GetValue()
        {
            base.GetValue();
            m_approvalAct.DisplayName = GetLocaleValue(KEY_FNAME);
            m_approvalAct.Description = GetLocaleValue(KEY_FDES);
        }

        protected virtual void InitParam()
        {
            this.m_approvalAct = this._wfElement.Activity as ApprovalEndActivity;
        }
    }
}
