/*
 * Declares an empty plug-in class that carries only a description attribute.
 */
using System.ComponentModel;



namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    [Description("驳回级次选择插件")]
    public class ApprovalAssignRejectNextHandler
    {
    }
}
