/*
 * Sets up the next-handler form's controls, turning on the filter row of the FUserList control and
 * passing only that control on to the base builder.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Util;
using System.ComponentModel;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    [Description("指定下一步处理人表单构建插件")]
    public class ApprovalAssignBaseBuilderEdit : AbstractDynamicWebFormBuilderPlugIn
    {
        public override void CreateControl(CreateControlEventArgs e)
        {
            if (StringUtils.EqualsIgnoreCase(e.ControlAppearance.Key, "FUserList"))
            {
                e.Control.Put("showFilterRow", true);
                base.CreateControl(e);
            }
        }

    }
}
