/*
 * Declares an empty abstract base for choosing the next handler, and an empty subclass of it for
 * the agree action; neither class adds any members.
 */
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.Template.Config;
using System.ComponentModel;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    [Description("指定下一步处理人基类，插件中不要注册")]
    public abstract class ApprovalAssignNextHandlerBaseEdit
    {

    }

    [Description("同意选择下一步处理人")]
    public class ApprovalAssignAgreeNextHandler : ApprovalAssignNextHandlerBaseEdit
    {
    }
}
