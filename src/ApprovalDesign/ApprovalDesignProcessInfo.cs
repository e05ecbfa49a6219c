/*
 * Approval-flow version of the process configuration page. On initialize it relabels the
 * FAutoExecuteSponsor control's title and tooltip from resource strings. SetValue and GetValue
 * extend the base copy by moving the Process's AutoExecute and AutoExecuteSponsor flags to and
 * from form fields, always after the base call.
 */
using System;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using System.ComponentModel;
using Kingdee.BOS.Workflow.PlugIns.ProcDesign;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Resource;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalDesign
{
    /// <summary>
    /// 审批流-流程配置界面
    /// 角色：流程
    /// </summary>
    [Description("审批流流程配置界面")]
    public class ApprovalDesignProcessInfo : ProcDesignProcessInfo
    {
        /// <summary>
        /// 初始化事件
        /// </summary>
        /// <param name="e"></param>
        public override void OnInitialize(InitializeEventArgs e)
        {
            base.OnInitialize(e);
            // Only the title and tooltip of the inherited control change; its value binding stays
            // with SetValue and GetValue.
            Control fAutoExecuteSponsor = this.View.GetControl("FAutoExecuteSponsor");
            fAutoExecuteSponsor.SetCustomPropertyValue("Title", ResManager.LoadKDString("节点参与人和发起人相同时自动执行", "00215564030042095", SubSystemType.WF));
            fAutoExecuteSponsor.SetCustomPropertyValue("ToolTip", ResManager.LoadKDString("仅在发起人和第一个节点参与人相同时且参与人仅有一个人自动执行，终审、会签节点不自动执行", "00215564030042096", SubSystemType.WF));            
        }

        /// <summary>
        /// 实体属性加载到UI
        /// </summary>
        protected override void SetValue()
        {
            // Base fields are loaded first, then the two auto-execute flags are added.
            base.SetValue();
            Process proc = _wfElement.Process;
            //"流程配置"[自动执行]
            this.View.Model.SetValue("FAutoExecute", proc.AutoExecute);
            this.View.Model.SetValue("FAutoExecuteSponsor", proc.AutoExecuteSponsor);
        }

        /// <summary>
        /// UI属性加载到实体
        /// </summary>
        protected override void GetValue()
        {
            // The base values are written to the element first, and then the process flags.
            base.GetValue();

            Process proc = _wfElement.Process;
            //"流程配置"[自动执行]
            proc.AutoExecute = Convert.ToBoolean(this.View.Model.GetValue("FAutoExecute"));
            // Both flags are read back with Convert.ToBoolean, so a null field value becomes
            // false.
            proc.AutoExecuteSponsor = Convert.ToBoolean(this.View.Model.GetValue("FAutoExecuteSponsor"));
        }
    }
}
