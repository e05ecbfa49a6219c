/*
 * Handles approval assignment from inside a bill form. The bill view it works on is this view's
 * parent form. The overrides for showing the bill and for setting the bill's toolbar menu are left
 * empty.
 */
using Kingdee.BOS;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.Core.Permission;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.List.PlugIn;
using Kingdee.BOS.Core.List.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Bill;
using Kingdee.BOS.Mobile;
using Kingdee.BOS.Mobile.PlugIn;
using Kingdee.BOS.Mobile.PlugIn.Args;
using Kingdee.BOS.Core.Metadata.EntityElement;
using Kingdee.BOS.Log;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow;
using Kingdee.BOS.Workflow.Models.Template.Config;
using System.ComponentModel;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    [Description("单据中处理审批流的界面")]
    public class ApprovalAssignBillDeal : ApprovalAssignDeal
    {
        /// <summary>
        /// Empty override: the base implementation is not run, so this class shows no bill of its
        /// own.
        /// </summary>
        protected override void ShowApprovalBill()
        {
        }

        protected override IDynamicFormView GetBillView()
        {
            // The parent form view serves as the bill view.
            return View.ParentFormView;
        }

        /// <summary>
        /// Empty: no menu items are set for billFormId, whatever preKey is passed.
        /// </summary>
        protected override void SetBillBarMenu(ElementControlCollection ElementControl, string billFormId, string preKey = "tbWFSubmit")
        {
        }

    }
}
