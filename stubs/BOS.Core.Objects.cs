// Stand-in for the host platform the plug-ins run on (not that platform): main console helper and the withdraw-task record.
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;

namespace Kingdee.BOS.Core.Objects.MainConsole
{
    public static partial class MainConsoleHelper
    {
        // True when the approval page was opened from the main console.
        public static bool ApprovalIsFromCard(IDynamicFormView parentView)
        {
            return parentView?.BusinessInfo?.GetForm() != null && parentView.BusinessInfo.GetForm().Id == FormIdConst.BOS_MainConsoleSutra;
        }
    }
}

namespace Kingdee.BOS.Core.Objects.Workflow
{
    public partial class WfCancelAssignInfo
    {
        public string DocumentStatusFieldKey { get; set; }
        public string SubmitStatusFieldKey { get; set; }
        public string CancelOperation { get; set; }
        public string Disposition { get; set; }
        public string AssignId { get; set; }
        public string ProcInstId { get; set; }
        public long OrgId { get; set; }
        public string TemplateId { get; set; }
        public string FormId { get; set; }
        public string KeyValue { get; set; }
        public string BillNo { get; set; }
    }
}
