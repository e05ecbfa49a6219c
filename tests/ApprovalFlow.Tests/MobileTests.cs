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
    }
}
