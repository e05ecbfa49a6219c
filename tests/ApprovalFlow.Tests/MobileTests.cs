using System;
using System.IO;
using System.Linq;
using ApprovalHost;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Xunit;

namespace ApprovalFlow.Tests
{
    // The mobile screens of src/Mobile, each opened by the mobile host on a scenario of examples/ApprovalHost/scenarios.
    public class MobileTests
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

        private static void AssertDone(string result, string opinion)
        {
            var item = PlatformStore.ApprovalItems.Single(i => i.Id == "IT2");
            Assert.Equal(ApprovalItemStatus.Finished, item.Status);
            Assert.Equal(result, item.ActionResult);
            Assert.Equal(opinion, item.Disposition);
        }

        [Fact]
        public void ApprovalEdit_Open_ShowsBillActionOpinionPostsAndDefaultHandlers()
        {
            var view = Run("mobile-approve-open.json");

            Assert.Equal("采购订单 CGDD000123", view.Model.GetValue("FBillName"));
            Assert.Equal("同意", view.Model.GetValue("FComment"));
            Assert.Equal("[财务审批]Carol,Dave;", view.Model.GetValue("FHandler"));
            Assert.True(Has(view, "ComboItems", "1=部门经理, 4=项目经理"));
            Assert.True(Has(view, "Property", "FRejectReturnLayout visible False"));
            Assert.False(Has(view, "Property", "FPostLayout visible False"));
        }

        [Fact]
        public void ApprovalEdit_AgreeWithOpinion_ReachesTheStoreAndCloses()
        {
            var view = Run("mobile-approve.json");

            AssertDone("Consent", "同意，按预算采购。");
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void ApprovalEdit_Interaction_ShowsItAndOkSubmitsAgain()
        {
            var view = Run("mobile-approve-interaction.json");

            Assert.Equal("采购金额超出本月预算，是否继续？", view.Model.GetValue("FMessage"));
            Assert.True(Has(view, "Property", "FInteractiveLayout visible True"));
            Assert.Equal(2, FormHost.Calls.Count(c => c.StartsWith("MobileWFProvider.Approval")));
            AssertDone("Consent", "同意，按预算采购。");
        }

        [Fact]
        public void ApprovalEdit_Warning_AsksYesNoThenSubmits()
        {
            Run("mobile-approve-warning.json");

            Assert.Equal(2, FormHost.Calls.Count(c => c.StartsWith("MobileWFProvider.Approval")));
            AssertDone("Consent", "同意，按预算采购。");
        }

        [Fact]
        public void ApprovalEdit_PostLeftOut_IsRefused()
        {
            var view = Run("mobile-approve-nopost.json");

            Assert.True(Has(view, "Error", "请您选择岗位。"));
            Assert.Null(Submitted());
        }

        [Fact]
        public void ApprovalEdit_HandlerLeftOut_IsRefused()
        {
            var view = Run("mobile-approve-nohandler.json");

            Assert.True(Has(view, "Error", "下一步处理人为空，请手工指定！"));
            Assert.Null(Submitted());
        }

        [Fact]
        public void ApprovalEdit_RejectStepFromTheNextHandlerForm_GoesWithTheReject()
        {
            var view = Run("mobile-approve-reject.json");

            Assert.True(Has(view, "ShowForm", "MOB_WFNextHandler"));
            Assert.Contains("next=1:Bob; option next=null; target=1; rejectReturn=True", Submitted());
            AssertDone("Reject", "报价偏高，退回修改。");
        }

        [Fact]
        public void ApprovalEdit_NextHandlersFromTheNextHandlerForm_GoWithTheSubmit()
        {
            var view = Run("mobile-approve-nexthandler.json");

            Assert.True(Has(view, "ShowForm", "MOB_WFNextHandler"));
            Assert.Contains("next=3:Carol;", Submitted());
        }

        [Fact]
        public void ApprovalEdit_NextHandlerFormOfAWorkflowTask_OpensWithTheCandidates()
        {
            var view = Run("mobile-approve-workflow.json");

            var shown = view.ShownForms.Single(f => f.FormId == "MOB_WFNextHandler");
            Assert.Equal("False", shown.Parameter.CustomParams["CanJump"]);
            Assert.Contains("Carol", shown.Parameter.CustomParams["NextPersonModel"]);
        }

        [Fact]
        public void ApprovalEdit_NodeWithoutChoice_GivesItsReason()
        {
            var view = Run("mobile-approve-nochoice.json");

            Assert.True(Has(view, "Error", "找不到可以指定的审批节点"));
            Assert.False(Has(view, "ShowForm", "MOB_WFNextHandler"));
        }

        [Fact]
        public void ApprovalEdit_StockOpinion_FilteredByApprovalTypeFillsTheComment()
        {
            var view = Run("mobile-approve-opinion.json");

            Assert.True(Has(view, "Lookup", "FOpinion  FApprovalType = '1'"));
            Assert.Equal("同意，请尽快执行。", view.Model.GetValue("FComment"));
        }

        [Fact]
        public void XApprovalEdit_Open_ShowsActionCommentNextNodeAndItsHandlers()
        {
            var view = Run("mobile-x-open.json");

            Assert.Equal("同意", view.Model.GetValue("FComment"));
            Assert.Equal(3, view.Model.GetValue("FNode"));
            Assert.Equal("Carol", view.Model.GetValue("FName", 0));
            Assert.True(Has(view, "Selected", "FHandlerEntity 0,1"));
            Assert.True(Has(view, "Js", "MOB_ApprovalTpl.onLoad"));
        }

        [Fact]
        public void XApprovalEdit_Reject_OffersTheNodeHandlersAndRejectsToThem()
        {
            var view = Run("mobile-x-reject.json");

            Assert.Equal("0", view.Model.GetValue("FFromHandler"));
            Assert.Equal("Bob", view.Model.GetValue("FName", 0));
            Assert.Contains("next=1:Bob", Submitted());
            AssertDone("Reject", "报价偏高，退回修改。");
        }

        [Fact]
        public void XApprovalEdit_ForcedMobileSignatureOnPc_IsRefused()
        {
            var view = Run("mobile-x-pc-esign.json");

            Assert.True(Has(view, "Error", "已开启移动端强制手签"));
        }

        [Fact]
        public void XApprovalEdit_ChosenNodeAndHandlers_GoWithTheSubmit()
        {
            var view = Run("mobile-x-handlers.json");

            Assert.True(Has(view, "ShowForm", "MOB_SelectContact"));
            Assert.Contains("next=5:Bob;", Submitted());
        }

        [Fact]
        public void XApprovalEdit_AgreeWithOpinion_ShowsTheSuccessLayer()
        {
            var view = Run("mobile-x-approve.json");

            Assert.True(Has(view, "Js", "MOB_ApprovalTpl.showLayer"));
            AssertDone("Consent", "同意，按预算采购。");
        }

        [Fact]
        public void XApprovalEdit_MandatoryCommentLeftEmpty_IsRefused()
        {
            var view = Run("mobile-x-nocomment.json");

            Assert.True(Has(view, "Error", "FComment"));
            Assert.Null(Submitted());
        }

        [Fact]
        public void XApprovalEdit_NoHandlerTicked_IsRefused()
        {
            var view = Run("mobile-x-nohandler.json");

            Assert.True(Has(view, "Message", "请选择节点财务审批的处理人!"));
            Assert.Null(Submitted());
        }

        [Fact]
        public void XApprovalEdit_Interaction_ShowsItAndOkSubmitsAgain()
        {
            var view = Run("mobile-x-interaction.json");

            Assert.True(Has(view, "ShowForm", "BOS_BudgetConfirm"));
            AssertDone("Consent", "同意，按预算采购。");
            Assert.True(Has(view, "Js", "MOB_ApprovalTpl.showLayer"));
        }

        [Fact]
        public void XApprovalEdit_Warning_AsksYesNoThenSubmits()
        {
            var view = Run("mobile-x-warning.json");

            Assert.True(Has(view, "Message", "供应商资质将在30天内到期。"));
            AssertDone("Consent", "同意，按预算采购。");
        }

        [Fact]
        public void XApprovalEdit_NewSignature_IsSavedAsTheUsersSignet()
        {
            var view = Run("mobile-x-signature.json");

            var signet = PlatformStore.Tables["SEC_UserSignet"].Single();
            Assert.Equal(100L, signet["UserId"]);
            Assert.True(Has(view, "Js", "showSignature {\"kdid\":\"FSIGNSELECT\",\"signature\":\"../" + signet["FSIGNETPATH"]));
        }

        [Fact]
        public void XApprovalEdit_ForcedSignature_IsKeptForThisApproval()
        {
            var view = Run("mobile-x-esign.json");

            Assert.True(Has(view, "Error", "请先进行业务审批手写签名！"));
            Assert.Equal("A2", PlatformStore.Tables["WF_MobileEsignature"].Single()["AssignId"]);
            Assert.False(PlatformStore.Tables.ContainsKey("SEC_UserSignet"));
        }

        [Fact]
        public void XApprovalEdit_Attachments_AreSavedWithTheApproval()
        {
            Run("mobile-x-attachments.json");

            var file = PlatformStore.FindBill("WF_Attachment").Rows.Single();
            Assert.Equal("现场照片.png", file["AttachmentName"]);
            Assert.NotEqual("", file["ThumbnailId"]);
            Assert.Equal(100, file["FModifierId_Id"]);
        }

        [Fact]
        public void XApprovalEdit_StockOpinion_FilteredByBillAndApprovalType()
        {
            var view = Run("mobile-x-opinion.json");

            Assert.True(Has(view, "Filter", "FApprovalType = '1'"));
            Assert.True(Has(view, "Filter", "FBillType = 'BT_STD'"));
            Assert.Equal("同意，请尽快执行。", view.Model.GetValue("FComment"));
        }

        [Fact]
        public void AddSignEdit_Open_ShowsItemsAndPostsWhereTheyApply()
        {
            var view = Run("mobile-addsign-open.json");

            Assert.Equal("Consent", view.Model.GetValue("FApprovalItem"));
            Assert.True(Has(view, "Visible", "FApprovalLayout False"));
            Assert.True(Has(view, "Property", "FPostLayout visible False"));
        }

        [Fact]
        public void AddSignEdit_ReceiverPicker_OffersOtherActiveUsers()
        {
            var view = Run("mobile-addsign-open.json");

            Assert.True(Has(view, "Lookup", "FUserID <> 100  AND FFORBIDSTATUS = 'A'  AND FUserType = '1'"));
        }

        [Fact]
        public void AddSignEdit_Parallel_AddsTheSignersAndCloses()
        {
            var view = Run("mobile-addsign.json");

            Assert.Contains("AssignmentServiceHelper.AddsignAssignment(A2, [102], Disposition, 请财务确认付款条件。)", FormHost.Calls);
            Assert.True(view.IsClosed);
            Assert.Null(Submitted());
        }

        [Fact]
        public void AddSignEdit_Serial_AddsTheSignersAndApproves()
        {
            var view = Run("mobile-addsign-serial.json");

            Assert.Contains("AssignmentServiceHelper.AddsignAssignment(A2, [102,103], Approval, 请财务确认付款条件。)", FormHost.Calls);
            AssertDone("Consent", "请财务确认付款条件。");
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void AddSignEdit_NoReceiver_IsRefused()
        {
            var view = Run("mobile-addsign-noreceiver.json");

            Assert.True(Has(view, "Error", "请选择接收人。"));
            Assert.False(view.IsClosed);
        }

        [Fact]
        public void XAddSignEdit_Open_MarksTheCommentAndShowsTheSignatureArea_CancelReturnsDetail()
        {
            var view = Run("mobile-xaddsign-open.json");

            Assert.True(Has(view, "Property", "FCOMMENTLABLE mustInput True"));
            Assert.Equal("Visible FSIGNFLOWLAYOUT True", view.Records.Last(r => r.Key == "FSIGNFLOWLAYOUT").ToString());
            Assert.Equal("Detail", view.ReturnData);
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void XAddSignEdit_PickedSigners_GetTheOpinionRequest()
        {
            var view = Run("mobile-xaddsign.json");

            Assert.Contains("AssignmentServiceHelper.AddsignAssignment(A2, [102], Disposition, 请财务确认付款条件。)", FormHost.Calls);
            Assert.True(Has(view, "Js", "MOB_ApprovalTpl.showLayer"));
        }

        [Fact]
        public void XAddSignEdit_ApproveNow_AddsTheSignersApprovesAndReturns()
        {
            var view = Run("mobile-xaddsign-approve.json");

            Assert.Contains("AssignmentServiceHelper.AddsignAssignment(A2, [101,102], Approval, 请财务确认付款条件。)", FormHost.Calls);
            AssertDone("Consent", "请财务确认付款条件。");
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void XAddSignEdit_MissingCommentSignatureOrReceiver_IsRefused()
        {
            var view = Run("mobile-xaddsign-refusals.json");

            Assert.True(Has(view, "Error", "必录项不能为空：FComment"));
            Assert.True(Has(view, "Error", "请先进行业务审批手写签名！"));
            Assert.True(Has(view, "Error", "请选择接收人。"));
            Assert.DoesNotContain(FormHost.Calls, c => c.Contains("Addsign"));
        }

        [Fact]
        public void XAddSignEdit_StockOpinionAndSavedSignature_AreShown()
        {
            var view = Run("mobile-xaddsign-opinion.json");

            Assert.True(Has(view, "Js", "\"signature\":\"../tempfilePath/signet_100.png\""));
            Assert.Equal("请协助会签。", view.Model.GetValue("FComment"));
        }
    }
}
