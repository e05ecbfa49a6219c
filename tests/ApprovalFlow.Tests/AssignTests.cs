using System;
using System.IO;
using System.Linq;
using ApprovalHost;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Xunit;

// The host keeps its calls and the platform's store in statics: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApprovalFlow.Tests
{
    // The task screens of src/ApprovalAssignmet, each opened by the host on a scenario of examples/ApprovalHost/scenarios.
    public class AssignTests
    {
        private static DynamicFormView Run(string name)
        {
            return ScenarioRunner.Run(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scenarios", name)));
        }

        private static bool Has(DynamicFormView view, string kind, string text)
        {
            return view.Records.Any(r => r.Kind == kind && r.ToString().Contains(text));
        }

        private static string Submitted()
        {
            return FormHost.Calls.LastOrDefault(c => c.Contains("SubmitApprovalItem"));
        }

        [Fact]
        public void Deal_Open_ShowsTitleResultsBillAndDefaultHandlers()
        {
            var view = Run("assign-deal-open.json");

            Assert.Equal("采购订单处理", view.Title);
            Assert.True(Has(view, "Property", "items Consent=同意;Reject=驳回"));
            Assert.True(Has(view, "ShowForm", "PUR_PurchaseOrder Embed in FPanelBill"));
            Assert.Equal("[财务审批]Carol,Dave", view.Model.GetValue("FNextActHandler"));
            Assert.True(Has(view, "Value", "待核对供应商报价"));
        }

        [Fact]
        public void Deal_ConsentWithOpinion_SubmitsTheItem()
        {
            var view = Run("assign-deal.json");

            var item = PlatformStore.ApprovalItems.Single(i => i.Id == "IT2");
            Assert.Equal(ApprovalItemStatus.Finished, item.Status);
            Assert.Equal("Consent", item.ActionResult);
            Assert.Equal("同意，按预算采购。", item.Disposition);
            Assert.Contains("option next=3:Carol,Dave", Submitted());
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void Deal_AfterSubmit_StaysReadOnlyWhenTheNodeSaysSo()
        {
            var view = Run("assign-deal-stay.json");

            Assert.False(view.IsClosed);
            Assert.True(Has(view, "Message", "待办任务处理成功！"));
            Assert.False(view.GetMainBarItem("tbWFSubmit").Enabled);
        }

        [Theory]
        [InlineData("assign-deal-manual-empty.json", "下一步处理人为空，请手工指定！")]
        [InlineData("assign-deal-finished.json", "该待办任务已处理完成，不能重复处理！")]
        [InlineData("assign-deal-nobill.json", "单据加载失败。")]
        [InlineData("assign-deal-reject-first.json", "当前节点为第一个审批节点，没有可驳回的节点！")]
        public void Deal_RefusedSubmit_ShowsWhyAndSubmitsNothing(string scenario, string message)
        {
            var view = Run(scenario);

            Assert.True(Has(view, "Error", message));
            Assert.Null(Submitted());
        }

        [Fact]
        public void Deal_SpecifiedNextHandlers_GoWithTheSubmit()
        {
            var view = Run("assign-deal-specify.json");

            Assert.True(Has(view, "ShowForm", "WF_SpecifyNextHandler"));
            Assert.Equal("[财务审批]Dave", view.Model.GetValue("FNextActHandler"));
            Assert.Contains("next=3:Dave", Submitted());
            Assert.Contains("target=3", Submitted());
        }

        [Fact]
        public void Deal_RejectToChosenStep_TargetsItWithItsHandlers()
        {
            var view = Run("assign-deal-reject.json");

            Assert.True(Has(view, "ShowForm", "WF_SpecifyNextHandler_Reject"));
            Assert.Equal("[提交]Bob", view.Model.GetValue("FNextActHandler"));
            Assert.Contains("result=Reject", Submitted());
            Assert.Contains("next=1:Bob", Submitted());
            Assert.Contains("target=1; rejectReturn=True", Submitted());
        }

        [Fact]
        public void Deal_Tools_ResizeDiscussChartsAndBillItems()
        {
            var view = Run("assign-deal-tools.json");

            Assert.True(Has(view, "Property", "HideFirstPanel True"));
            Assert.True(Has(view, "Property", "tbBillResize Text 界面还原"));
            Assert.True(Has(view, "Property", "反馈(2)"));
            Assert.True(Has(view, "ShowForm", "WF_ProcDiscussList"));
            Assert.Single(view.Records, r => r.Kind == "ShowForm" && r.Key == "WF_ProcessChart");
        }

        [Fact]
        public void BillDeal_UsesTheOpenBillAndShowsNone()
        {
            var view = Run("assign-billdeal.json");

            Assert.False(Has(view, "ShowForm", "PUR_PurchaseOrder"));
            Assert.Contains("item IT2 result=Consent", Submitted());
        }

        [Fact]
        public void H5_OpenFromCasePage_HidesOwnButtonsAndShowsBill()
        {
            var view = Run("assign-h5-casepage.json");

            Assert.False(view.GetMainBarItem("tbWFSubmit").Visible);
            Assert.True(Has(view, "ShowForm", "PUR_PurchaseOrder InContainer in FFlowLayoutBill"));
            Assert.Contains(((DynamicFormView)view.ParentFormView).Records, r => r.Kind == "Action" && r.Key == "UnlockControlView");
            Assert.Equal("[财务审批]Carol,Dave", view.Model.GetValue("FNextActHandler"));
        }

        [Fact]
        public void H5_ConsentFromCasePage_SubmitsFlagsThePageAndClosesBoth()
        {
            var view = Run("assign-h5-casepage-submit.json");

            var casePage = (DynamicFormView)view.ParentFormView;
            Assert.Contains("item IT2 result=Consent type=WorkflowForward opinion=\"同意，按预算采购。\"", Submitted());
            Assert.Equal(true, casePage.Session["SubmitSuccess"]);
            Assert.True(view.IsClosed && casePage.IsClosed);
        }

        [Fact]
        public void H5_AfterSubmit_ReturnsToTheInbox()
        {
            var view = Run("assign-h5-inbox.json");

            Assert.Equal(AfterAssignDealFormStatus.Close, view.ReturnData);
            Assert.True(Has(view, "Message", "待办任务处理成功！"));
        }

        [Fact]
        public void H5_ManualModeWithoutHandlers_IsRefused()
        {
            var view = Run("assign-h5-manual-empty.json");

            Assert.True(Has(view, "Error", "下一步处理人为空，请手工指定！"));
            Assert.Null(Submitted());
        }

        [Fact]
        public void H5_RejectStepFromPicker_IsTheSubmitTarget()
        {
            Run("assign-h5-reject.json");

            Assert.Contains("result=Reject", Submitted());
            Assert.Contains("next=1:Bob", Submitted());
            Assert.Contains("target=1", Submitted());
        }

        [Fact]
        public void H5_Tools_OpenTheirForms()
        {
            var view = Run("assign-h5-tools.json");

            foreach (var form in new[] { "WF_AssignForward", "WF_AssignAddsign", "WF_AssignPassRound", "WF_ProcessChart", "WF_ChartFlowWay" })
            {
                Assert.True(Has(view, "ShowForm", form), form);
            }
            Assert.True(Has(view, "Lookup", "FApprovalType = '1'"));
        }

        [Fact]
        public void Index_Open_LoadsTaskAndEmbedsFlowHistory()
        {
            var view = Run("assign-index-opinion.json");

            Assert.True(Has(view, "Focus", "FRadioGroup"));
            Assert.True(Has(view, "ShowForm", "WF_D_ActivityDetails_Index InContainer in FPanelResult"));
            Assert.False(Has(view, "ShowForm", "PUR_PurchaseOrder"));
        }

        [Fact]
        public void Index_Consent_FillsAndSubmitsTheItem()
        {
            var view = Run("assign-index.json");

            var item = PlatformStore.ApprovalItems.Single(i => i.Id == "IT2");
            Assert.Equal(ApprovalItemStatus.Finished, item.Status);
            Assert.Equal(1, item.ReceiverPostId);
            Assert.Contains("ApprovalAssignmentServiceHelper.SubmitApprovalItem(item IT2 result=Consent type=WorkflowForward opinion=\"同意。\"", Submitted());
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void Index_Reject_RoutesToTheStartStepHandlers()
        {
            Run("assign-index-reject.json");

            Assert.Contains("result=Reject type=Reject", Submitted());
            Assert.Contains("next=1:Bob", Submitted());
            Assert.Contains("target=1", Submitted());
        }

        [Fact]
        public void Index_FinishedTask_IsRefused()
        {
            var view = Run("assign-index-finished.json");

            Assert.True(Has(view, "Error", "该待办任务已处理完成，不能重复处理！"));
            Assert.Null(Submitted());
        }

        [Fact]
        public void Index_OpinionLookup_IsFilteredByBillTypeUserAndResultType()
        {
            var view = Run("assign-index-opinion.json");

            Assert.True(Has(view, "Lookup", "FObjectTypeId = 'PUR_PurchaseOrder' and (FBillType = 'BT_STD'"));
            Assert.True(Has(view, "Lookup", "FCreatorId = 100"));
            Assert.True(Has(view, "Lookup", "FApprovalType = '1'"));
        }

        [Fact]
        public void Batch_NoResultChosen_IsRefused()
        {
            var view = Run("assign-batch-noresult.json");

            Assert.True(Has(view, "Error", "请先选择审批项！"));
            Assert.Null(Submitted());
        }

        [Fact]
        public void Batch_Consent_SubmitsEveryChosenItemInOneContext()
        {
            var view = Run("assign-batch.json");

            Assert.Contains("SubmitApprovalItems(item IT2 result=Consent", Submitted());
            Assert.Contains("item IT3 result=Consent", Submitted());
            Assert.True(Has(view, "Message", "待办任务处理成功！"));
        }

        [Fact]
        public void Batch_Reject_TargetsTheFirstTasksRejectStep()
        {
            Run("assign-batch-reject.json");

            Assert.Contains("item IT3 result=Reject", Submitted());
            Assert.Contains("target=1", Submitted());
        }

        [Fact]
        public void Batch_RejectWithoutRejectStep_IsRefused()
        {
            var view = Run("assign-batch-cannotreject.json");

            Assert.True(Has(view, "Error", "没有可驳回的节点"));
            Assert.Null(Submitted());
        }

        [Fact]
        public void Cancel_ListsBillsPicksStepAndWithdraws()
        {
            var view = Run("assign-cancel.json");

            Assert.Equal("撤销任务", view.Title);
            Assert.Equal("CGDD000124", view.Model.GetValue("FBillNo2", 1));
            Assert.Equal("A2", view.Model.GetValue("FActivityValue", 0));
            Assert.Contains(FormHost.Calls, c => c.StartsWith("BusinessDataServiceHelper.CancelAssign(PUR_PurchaseOrder, [1001], UnSubmit, assign=A2") && c.Contains("提交有误，撤回修改。"));
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void Cancel_WarningAnsweredYes_WithdrawsIgnoringIt()
        {
            var view = Run("assign-cancel-warning.json");

            Assert.True(Has(view, "Message", "单据已被下游引用"));
            Assert.Equal(2, FormHost.Calls.Count(c => c.StartsWith("BusinessDataServiceHelper.CancelAssign")));
            Assert.Equal(ApprovalItemStatus.Processing, PlatformStore.ApprovalItems.Single(i => i.Id == "IT1").Status);
        }

        [Fact]
        public void Cancel_NothingToWithdraw_ShowsMessageAndLocksButton()
        {
            var view = Run("assign-cancel-nothing.json");

            Assert.True(Has(view, "Error", "没有找到允许您撤销的流程、任务！"));
            Assert.False(view.GetMainBarItem("tbCancelAssign").Enabled);
        }

        [Fact]
        public void CancelActivitySelect_ReturnsTheChosenName()
        {
            var view = Run("assign-cancel-actselect.json");

            Assert.Equal(2, view.Model.GetEntryRowCount("FActivities"));
            Assert.Equal("部门经理审批", view.ReturnData);
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void CancelActivitySelect_WithoutNames_Closes()
        {
            Assert.True(Run("assign-cancel-actselect-none.json").IsClosed);
        }

        [Fact]
        public void RejectActSelect_ListsEachStepOnceAndReturnsTheChosenOne()
        {
            var view = Run("assign-rejectact.json");

            Assert.Equal(2, view.Model.GetEntryRowCount("FRejectAct"));
            Assert.Equal(2, view.ReturnData);
        }

        [Fact]
        public void RejectActSelect_NoRowChosen_ShowsItsError()
        {
            var view = Run("assign-rejectact-none.json");

            Assert.True(Has(view, "Error", "请选择你要驳回的级次！"));
            Assert.False(view.IsClosed);
        }

        [Fact]
        public void NextHandlerBuilder_GivesTheUserListAFilterRow()
        {
            var view = Run("assign-nexthandler-builder.json");

            Assert.True(Has(view, "CreateControl", "FUserList {\"showFilterRow\":true}"));
        }
    }
}
