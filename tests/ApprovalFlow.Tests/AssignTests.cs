using System;
using System.IO;
using System.Linq;
using ApprovalHost;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Newtonsoft.Json.Linq;
using Xunit;

// The host keeps its calls and the platform's store in statics: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ApprovalFlow.Tests
{
    // The task screens of src/ApprovalAssignmet, each opened by the host on a scenario of examples/ApprovalHost/scenarios.
    public class AssignTests
    {
        private const string Deal = "WF_ApprovalAssignDeal", H5 = "WF_ApprovalAssignDealH5";

        // form: open the scenario's task on that screen instead (the H5 screen submits with its own button).
        private static DynamicFormView Run(string name, string form = null)
        {
            var scenario = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scenarios", name)));
            if (form != null) scenario["Form"] = form;
            if (form == H5)
            {
                foreach (var step in scenario["Steps"].Where(s => (string)s["Key"] == "tbWFSubmit")) { step["Do"] = "ClickButton"; step["Key"] = "FBtnWFSubmit"; }
            }
            return ScenarioRunner.Run(scenario.ToString());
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
        public void Deal_ConsentWithOpinion_SubmitsTheItemAndCloses()
        {
            var view = Run("assign-deal.json");

            var item = PlatformStore.ApprovalItems.Single(i => i.Id == "IT2");
            Assert.Equal(ApprovalItemStatus.Finished, item.Status);
            Assert.Equal("Consent", item.ActionResult);
            Assert.Equal("同意，按预算采购。", item.Disposition);
            Assert.Contains("option next=3:Carol,Dave", Submitted());
            Assert.True(view.IsClosed);
        }

        [Theory]
        [InlineData("assign-deal-stay.json", "Enabled tbWFSubmit False")]
        [InlineData("assign-deal-next.json", "Click MainMenu tbNextApproval")]
        public void Deal_AfterSubmit_StaysReadOnlyOrMovesOnAsTheNodeSays(string scenario, string record)
        {
            var view = Run(scenario);

            Assert.False(view.IsClosed);
            Assert.True(Has(view, "Message", "待办任务处理成功！"));
            Assert.Contains(view.Records.Concat(((DynamicFormView)view.ParentFormView).Records), r => r.ToString() == record);
        }

        [Theory]
        [InlineData("assign-deal-manual-empty.json", Deal, "下一步处理人为空，请手工指定！")]
        [InlineData("assign-deal-finished.json", Deal, "该待办任务已处理完成，不能重复处理！")]
        [InlineData("assign-deal-nobill.json", Deal, "单据加载失败。")]
        [InlineData("assign-deal-manual-empty.json", H5, "下一步处理人为空，请手工指定！")]
        [InlineData("assign-deal-finished.json", H5, "该待办任务已处理完成，不能重复处理！")]
        [InlineData("assign-deal-nobill.json", H5, "单据加载失败。")]
        public void RefusedSubmit_ShowsWhyAndSubmitsNothing(string scenario, string form, string message)
        {
            var view = Run(scenario, form);

            Assert.True(Has(view, "Error", message));
            Assert.Null(Submitted());
        }

        [Theory]
        [InlineData(Deal)]
        [InlineData(H5)]
        public void SpecifiedNextHandlers_GoWithTheSubmit(string form)
        {
            var view = Run("assign-deal-specify.json", form);

            Assert.True(Has(view, "ShowForm", "WF_SpecifyNextHandler"));
            Assert.Equal("[财务审批]Dave", view.Model.GetValue("FNextActHandler"));
            Assert.Contains("next=3:Dave", Submitted());
            Assert.Contains("target=3", Submitted());
        }

        [Theory]
        [InlineData(Deal)]
        [InlineData(H5)]
        public void RejectToChosenStep_TargetsItWithItsHandlers(string form)
        {
            var view = Run("assign-deal-reject.json", form);

            Assert.True(Has(view, "ShowForm", "WF_SpecifyNextHandler_Reject"));
            Assert.Equal("[提交]Bob", view.Model.GetValue("FNextActHandler"));
            Assert.Contains("result=Reject", Submitted());
            Assert.Contains("next=1:Bob", Submitted());
            Assert.Contains("target=1; rejectReturn=True", Submitted());
        }

        [Fact]
        public void Deal_Tools_ResizeDiscussTabChartsOnceAndBillItems()
        {
            var view = Run("assign-deal-tools.json");

            Assert.True(Has(view, "Property", "HideFirstPanel True"));
            Assert.True(Has(view, "Property", "tbBillResize Text 界面还原"));
            Assert.True(Has(view, "Property", "反馈(2)"));
            Assert.True(Has(view, "ShowForm", "WF_ProcDiscussList"));
            Assert.Single(view.Records, r => r.Kind == "ShowForm" && r.Key == "WF_ChartFlowWay");
            Assert.Single(view.Records, r => r.Kind == "ShowForm" && r.Key == "WF_ProcessChart");
            Assert.True(Has(view.ChildViews.Values.Single(v => v.Meta.FormId == "PUR_PurchaseOrder"), "Click", "tbSplitSubmit"));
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

            Assert.Equal("采购订单处理", view.Title);
            Assert.True(Has(view, "Property", "items Consent=同意;Reject=驳回"));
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
        public void Index_Open_AsksThePostFocusesTheResultAndEmbedsFlowHistory()
        {
            var view = Run("assign-index-open.json");

            Assert.True(Has(view, "ShowForm", "WF_ApprovalPostSelect"));
            Assert.True(Has(view, "Focus", "FRadioGroup"));
            Assert.True(Has(view, "ShowForm", "WF_D_ActivityDetails_Index InContainer in FPanelResult"));
            Assert.False(Has(view, "ShowForm", "PUR_PurchaseOrder"));
            Assert.Contains("post=2;", Submitted());
        }

        [Theory]
        [InlineData("assign-index.json", "ApprovalAssignmentServiceHelper")]
        [InlineData("assign-index-workflow.json", "AssignmentServiceHelper")]
        public void Index_Consent_FillsAndSubmitsTheItemByProcessType(string scenario, string service)
        {
            var view = Run(scenario);

            var item = PlatformStore.ApprovalItems.Single(i => i.Id == "IT2");
            Assert.Equal(ApprovalItemStatus.Finished, item.Status);
            Assert.NotNull(item.CompletedTime);
            Assert.StartsWith(service + ".SubmitApprovalItem(item IT2 result=Consent type=WorkflowForward opinion=\"同意。\" post=1;", Submitted());
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void Index_Reject_SavesTheBillAsTheChosenResultSaysAndRoutesToTheStartStep()
        {
            Run("assign-index-reject.json");

            Assert.Contains("SaveService.Save(PUR_PurchaseOrder, 1)", FormHost.Calls);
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
            var view = Run("assign-index-open.json");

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
        public void Cancel_Open_ListsEachBillWithItsNumberAndStep()
        {
            var view = Run("assign-cancel.json");

            Assert.Equal("撤销任务", view.Title);
            Assert.Equal(3, view.Model.GetEntryRowCount("FEntity"));
            Assert.Equal("A3", view.Model.GetValue("FActivityValue", 1));
            Assert.Equal("CGDD000125", view.Model.GetValue("FBillNo2", 2));
            Assert.Equal("该单据没有您可撤销的任务。", view.Model.GetValue("FActivity2", 2));
        }

        [Fact]
        public void Cancel_PickStep_SetsTheNameReturned()
        {
            var view = Run("assign-cancel.json");

            Assert.True(Has(view, "ShowForm", "WF_D_CancleAssignActivityList"));
            Assert.Equal("部门经理审批", view.Model.GetValue("FActivity2", 0));
            Assert.Equal("A2", view.Model.GetValue("FActivityValue", 0));
        }

        [Fact]
        public void Cancel_Withdraw_EachBillWithItsStepOpinionAndOperation()
        {
            var view = Run("assign-cancel.json");

            Assert.Contains(FormHost.Calls, c => c.StartsWith("BusinessDataServiceHelper.CancelAssign(PUR_PurchaseOrder, [1001], UnSubmit, assign=A2") && c.Contains("提交有误，撤回修改。"));
            Assert.Contains(FormHost.Calls, c => c.StartsWith("BusinessDataServiceHelper.CancelAssign(PUR_PurchaseOrder, [1002], UnCheck, assign=A3"));
            Assert.True(Has((DynamicFormView)view.ParentFormView, "OperateResult", "BOS_ListBatchTips"));
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void Cancel_WarningAnsweredYes_WithdrawsIgnoringIt()
        {
            var view = Run("assign-cancel-warning.json");

            Assert.Equal("撤销流程", view.Title);
            Assert.True(Has(view, "Message", "单据已被下游引用"));
            Assert.Equal(2, FormHost.Calls.Count(c => c.StartsWith("BusinessDataServiceHelper.CancelAssign")));
            Assert.True(Has((DynamicFormView)view.ParentFormView, "Message", "撤销流程成功！"));
        }

        [Fact]
        public void Cancel_NothingToWithdraw_ShowsMessageAndLocksButton()
        {
            var view = Run("assign-cancel-nothing.json");

            Assert.True(Has(view, "Error", "没有找到允许您撤销的流程、任务！"));
            Assert.False(view.GetMainBarItem("tbCancelAssign").Enabled);
        }

        [Fact]
        public void CancelActivitySelect_Open_ListsTheNames()
        {
            var view = Run("assign-cancel-actselect.json");

            Assert.Equal(2, view.Model.GetEntryRowCount("FActivities"));
            Assert.Equal("部门经理审批", view.Model.GetValue("FActivityName", 1));
        }

        [Fact]
        public void CancelActivitySelect_Sure_ReturnsTheChosenName()
        {
            var view = Run("assign-cancel-actselect.json");

            Assert.Equal("部门经理审批", view.ReturnData);
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void RejectActSelect_Open_ListsEachStepOnceButTheCurrent()
        {
            var view = Run("assign-rejectact.json");

            Assert.Equal(2, view.Model.GetEntryRowCount("FRejectAct"));
            Assert.Equal(2, view.Model.GetValue("FActId", 1));
        }

        [Fact]
        public void RejectActSelect_Save_ReturnsTheChosenStep()
        {
            var view = Run("assign-rejectact.json");

            Assert.Equal(2, view.ReturnData);
            Assert.True(view.IsClosed);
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
            Assert.Single(view.Records, r => r.Kind == "CreateControl");
        }
    }
}
