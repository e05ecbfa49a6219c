/*
 * Runs batch approval submission for the assignments selected in the base form. SubmitValidate
 * requires a choice in the FRApprovalGroup field. For a reject choice, it builds a
 * NextHandleWrapper from the first selected assignment and keeps it in a field.
 * CreateAssignContext then reads that field to aim the rejection at the start activity or at the
 * wrapper's reject activity. CallBatchDealService sends the context to the approval service and
 * returns its first result.
 */
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Orm;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.BOS.Workflow.Models;
using Kingdee.BOS.Workflow.Models.ApprovalAssignment;
using Kingdee.BOS.Workflow.PlugIns;
using Kingdee.BOS.Workflow.ServiceHelper;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalAssignmet
{
    /// <summary>
    /// 审批流批量处理控插件
    /// </summary>
    [HotUpdate]
    [Description("审批流批量处理控件")]
    public class ApprovalAssignBatchDeal : AssignApprovalBatch
    {
        /// <summary>
        /// Set by SubmitValidate only for a reject choice; CreateAssignContext reads it afterwards
        /// and leaves the target unset while it is null.
        /// </summary>
        private NextHandleWrapper m_nextHandlerWapper;

        /// <summary>
        /// Field key of the approval result choice (such as Reject), read by both validation and
        /// context building.
        /// </summary>
        protected override string KEY_AssignResultGroup
        {
            get { return "FRApprovalGroup"; }
        }

        protected override bool SubmitValidate(OperateOption option = null)
        {
            if (Model.GetValue(KEY_AssignResultGroup) == null)
            {
                View.ShowErrMessage(ResManager.LoadKDString("请先选择审批项！", "002523000003842", SubSystemType.APPROVALFLOW), "", MessageBoxType.Notice);
                return false;
            }

            var ApprovalAssignmentResult = Model.GetValue(KEY_AssignResultGroup).ToString();
            if (StringUtils.EqualsIgnoreCase(ApprovalAssignmentResult, EnumStatus.ApprovalAssignResult.Reject.ToString()))
            {
                // The whole batch's reject check is based on the first assignment id alone.
                m_nextHandlerWapper = new NextHandleWrapper(_assignIds.FirstOrDefault(), this.Context, _policy);
                string errMsg;
                if (!m_nextHandlerWapper.CanReject(out errMsg))
                {
                    View.ShowErrMessage(errMsg, "", MessageBoxType.Notice);
                    return false;
                }

                // A reject needs a reject activity model; without one the batch submission is
                // refused.
                if (m_nextHandlerWapper == null || m_nextHandlerWapper.RejectActivityModel == null)
                {
                    View.ShowErrMessage(ResManager.LoadKDString("批量处理不支持驳回操作！", "002523030015853", SubSystemType.APPROVALFLOW), "", MessageBoxType.Notice);
                    return false;
                }
            }
            // Non-reject choices, and rejects that pass both checks, continue with the base
            // validation.
            return base.SubmitValidate(option);
        }

        protected override AssignmentContext CreateAssignContext(BusinessInfo info, List<Kingdee.BOS.Workflow.Assignment.ApprovalItem> receiverItems)
        {
            ApprovalAssignmentContext assignContext = new ApprovalAssignmentContext { ApprovalItems = receiverItems, Info = info };
            var ApprovalAssignmentResult = Model.GetValue(KEY_AssignResultGroup).ToString();
            if (StringUtils.EqualsIgnoreCase(ApprovalAssignmentResult, EnumStatus.ApprovalAssignResult.Reject.ToString()))
            {
                if (m_nextHandlerWapper != null && m_nextHandlerWapper.RejectActivityModel != null)
                {
                    var activity = m_nextHandlerWapper.ActivityDefine as ApprovalActivity;
                    // When the activity is set to reject back to its start node, the start
                    // activity is the target instead of the reject activity's id.
                    if (activity != null && activity.IsRejectStartNode)
                    {
                        assignContext.Target = WorkflowTforOpTypeEnum.StartActivity;
                    }
                    else
                    {
                        assignContext.Target = m_nextHandlerWapper.RejectActivityModel.ActivityId;
                    }
                }
            }
            return assignContext;
        }

        protected override IOperationResult CallBatchDealService(AssignmentContext assignContext)
        {
            var results = ApprovalAssignmentServiceHelper.SubmitApprovalItems(this.Context, assignContext as ApprovalAssignmentContext);
            // Only the first result from the service is returned to the caller.
            return results[0];
        }
    }
}
