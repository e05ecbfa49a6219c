/*
 * Tests the flow designer's property pages by running each on a JSON scenario and then reading the
 * page model, the records the host logged and the activity handed back on OK. Run loads a scenario
 * through Scenarios.RunFile and passes its "Steps" array to an optional edit callback. Open clears
 * that array, so the test drives the page itself with SetValue, ClickButton, F7 and similar calls.
 * Returned, Action and Outcomes then read the result in that order: the returned activity, its
 * first action event, and that action's constant list of assign results. Record checks go through
 * Has, imported from Scenarios, which takes a record kind and a text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApprovalHost;
using Kingdee.BOS;
using Kingdee.BOS.ApprovalFlow.Elements;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Assignment;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Enums;
using Kingdee.BOS.Workflow.Model;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Newtonsoft.Json.Linq;
using Xunit;
using static ApprovalFlow.Tests.Scenarios;

namespace ApprovalFlow.Tests
{
    // The flow designer's property pages of src/ApprovalDesign, each opened by the host on a scenario of
    // examples/ApprovalHost/scenarios (edit changes the scenario's steps first; Open drops them so a test drives the page).
    public class DesignTests
    {
        /// <summary>
        /// The edit callback gets only the scenario's Steps array, not the whole scenario. Passing
        /// null runs the steps exactly as the file gives them.
        /// </summary>
        private static DynamicFormView Run(string name, Action<JArray> edit = null) => Scenarios.RunFile(name, s => edit?.Invoke((JArray)s["Steps"]));

        /// <summary>
        /// With every step cleared, nothing from the file runs after the page opens. ReturnData is
        /// then only set if the test itself clicks FBtnOK and the page accepts it.
        /// </summary>
        private static DynamicFormView Open(string name) => Run(name, steps => steps.Clear());

        private static Activity Returned(DynamicFormView view)
        {
            // A refused OK leaves ReturnData null, and reading .Activity through a null cast then
            // throws. Tests that expect a refusal check ReturnData for null instead of calling
            // this.
            return ((ActivityExtend)view.ReturnData).Activity;
        }

        private static T Action<T>(DynamicFormView view) where T : ActionEvent
        {
            // Only the first action event is read, and the cast throws if it is not of type T.
            return (T)Returned(view).ActionEvents[0];
        }

        private static List<AssignResult> Outcomes(InArgument<IEnumerable<AssignResult>> actions)
        {
            // The outcome list is stored as a constant InArgument value. ToList lets the tests
            // index it, count it and compare its ids in order.
            return actions.GetConstValue<IEnumerable<AssignResult>>().ToList();
        }

        [Fact]
        public void NodePage_EmbedsConditionAndDataPassingPages_AndOkReadsThemBack()
        {
            var view = Open("design-approval.json");
            // Opening the node page shows three child pages inside panels of the page: the
            // condition page twice (for the pre- and post-condition) and the data-passing page
            // once.
            Assert.True(Has(view, "ShowForm", "WF_D_ConditionalExpression InContainer in FPreConditionPanel"));
            Assert.True(Has(view, "ShowForm", "WF_D_ConditionalExpression InContainer in FPostConditionPanel"));
            Assert.True(Has(view, "ShowForm", "WF_D_InOutModel InContainer in FPanelInOutModel"));

            // The exit-condition child is found by its target container key. Single fails the test
            // if that panel holds no child or more than one.
            var exitPage = view.ShownForms.Single(s => s.Parameter.OpenStyle.TagetKey == "FPostConditionPanel");
            // The test writes into the child's parameters the rule the child would hand back. OK
            // then reads "F_Qty > 5" as the post-condition, while the pre-condition and the
            // F_Remark mapping come through unchanged from the scenario.
            exitPage.View.OpenParameter.CustomComplexParams["RuleExpression"] = new RuleExpression { Text = "F_Qty > 5" };
            view.ClickButton("FBtnOK");

            Assert.Equal("F_Amount > 1000", Returned(view).PreCondition.Text);
            Assert.Equal("F_Qty > 5", Returned(view).PostCondition.Text);
            Assert.Equal("F_Note", Returned(view).InOutModel["F_Remark"]);
        }

        [Fact]
        public void NodePage_RepeatNotice_FollowsTheTickAndTheChannelsSendTime()
        {
            var view = Open("design-approval.json");
            view.SetValue("FCheckRepeatSend", true);
            view.SetValue("FRepeatNoticeMinute", 30);
            Assert.True(Has(view, "Enabled", "FREPEATNOTICEMINUTE True"));
            view.SetValue("FCheckMobile", true); // SMS at 0:00, mail at 9:30
            // After mobile sending is ticked with SMS at 0:00, repeat send and its maximum are
            // shown disabled, and the minute already entered is reset to 0.
            Assert.True(Has(view, "Enabled", "FCheckRepeatSend False"));
            Assert.True(Has(view, "Enabled", "FREPEATNOTICEMAX False"));
            Assert.Equal(0, view.Model.GetValue("FRepeatNoticeMinute"));
            // After the SMS time is moved to 9:30, the test ticks repeat send again. The OK action
            // carries 15 minutes and a maximum of 2, so the earlier block is lifted.
            view.SetValue("FSendSMSTime", 9);
            view.SetValue("FSendSMSMinute", 30);
            view.SetValue("FCheckRepeatSend", true);
            view.SetValue("FRepeatNoticeMinute", 15);
            view.SetValue("FRepeatNoticeMax", 2);
            view.ClickButton("FBtnOK");

            var action = Action<ApprovalAction>(view);
            Assert.True(action.IsRepeatSend.GetConstValue<bool>());
            Assert.Equal(15, action.RepeatNoticeMinute.GetConstValue<int>());
            Assert.Equal(2, action.RepeatNoticeMax.GetConstValue<int>());
        }

        [Fact]
        public void ApprovalPage_Open_ShowsTheNodeAndBlanksUnknownOperations()
        {
            var view = Open("design-approval.json");

            Assert.Equal(true, view.Model.GetValue("FCanJump"));
            Assert.Equal(30, view.Model.GetValue("FSendMailMinute"));
            Assert.Equal("F_Node", view.Model.GetValue("FNodeNameWriteKey"));
            Assert.Equal(true, view.Model.GetValue("FCountersign"));
            Assert.Equal(3, view.Model.GetValue("FPass", 0));
            // The marker in FDefault flags the default outcome row, here row 0.
            Assert.Equal("是", view.Model.GetValue("FDefault", 0));
            Assert.Equal("UnAudit", view.Model.GetValue("FCancelOperationKey", 0));
            // Row 1 gets no operation key even though three outcome rows are loaded.
            Assert.Null(view.Model.GetValue("FOperationKey", 1));
            Assert.Equal(3, view.Model.GetEntryRowCount("FActions"));

            Assert.Equal("Save", Open("design-final.json").Model.GetValue("FOperationKey", 0));

            // This emptying of FormId keeps the step clearing that Open does, because RunFile is
            // called directly here. Without a form, row 0 is still selected but has no cancel
            // operation key.
            view = RunFile("design-approval.json", s => { s["ComplexParams"]["WFElement"]["FormId"] = ""; ((JArray)s["Steps"]).Clear(); });
            Assert.Equal(true, view.Model.GetValue("FSelect", 0));
            Assert.Null(view.Model.GetValue("FCancelOperationKey", 0));
        }

        [Fact]
        public void ApprovalPage_Ok_WritesTheNodeAndItsAction()
        {
            // The scenario's own steps set the fields and click OK, so everything asserted below
            // comes from the returned activity.
            var view = Run("design-approval.json");

            var activity = (ApprovalActivity)Returned(view);
            var action = Action<ApprovalAction>(view);
            Assert.Equal("Manager approval (EU)", action.DisplayName.ToString());
            Assert.False(activity.CanJump);
            Assert.True(action.IsAllowAddsign.GetConstValue<bool>());
            // ApprovalLevel is compared against the raw enum value 2, since no named member is
            // used here.
            Assert.Equal((EnumApprovalLevel)2, action.ApprovalLevel);
            Assert.Equal(3, action.VoteRule.GetConstValue<IEnumerable<VoteRule>>().Single().DeterminePass);
            // The page loaded three outcome rows on open, but the written action lists only two
            // ids, in row order.
            Assert.Equal(new[] { "Consent", "Reject" }, Outcomes(action.Actions).Select(r => r.Id));
            Assert.Equal("Consent", action.DefaultResult.GetConstValue<string>());
        }

        [Fact]
        public void ApprovalPage_Ok_RefusesConflictingOrIncompleteSettings()
        {
            // Each of the five OK clicks below is paired with one setting that should be refused.
            // That setting is undone before the next block, so each click raises exactly one
            // refusal.
            var view = Open("design-approval.json"); // countersign on, one vote rule
            view.SetValue("FCanReject", true);
            view.ClickButton("FBtnOK");
            view.SetValue("FCanReject", false);
            view.SetValue("FChkNowSend", true);
            view.SetValue("FSendMailTime", 0);
            view.SetValue("FSendMailMinute", 0);
            view.ClickButton("FBtnOK");
            view.SetValue("FChkNowSend", false);
            view.SetValue("FCountersign", false);
            view.SetValue("FTimeoutDeal", true);
            view.ClickButton("FBtnOK");
            view.SetValue("FTimeoutDeal", false);
            view.SetValue("FCountersign", true);
            // Blanking the pass value of vote row 0 makes the countersign policy incomplete.
            view.SetValue("FPass", "", 0);
            view.ClickButton("FBtnOK");
            // Pass group 1 together with a pass value of 1.5 gives the fifth refusal.
            view.SetValue("FPassGroup", 1, 0);
            view.SetValue("FPass", 1.5, 0);
            view.ClickButton("FBtnOK");

            // Only Warning and Error records are kept, in the order they were logged.
            var refusals = view.Records.Where(r => r.Kind == "Warning" || r.Kind == "Error").Select(r => r.ToString()).ToList();
            var expected = new[] { "Error 选择了【会签策略】后", "Warning 启用了立刻发送", "Error 启用了超时处理，超时时间不能为空", "Error 会签策略设置", "Error 比例值不能大于1" };
            Assert.Equal(expected.Length, refusals.Count);
            // Zip pairs the expected texts with the refusals by position, so both the wording and
            // the order of the five refusals are checked. The count assertion above stops Zip from
            // dropping extras.
            Assert.All(expected.Zip(refusals, (text, refusal) => refusal.Contains(text)), Assert.True);
            // None of the five OK clicks returned an activity.
            Assert.Null(view.ReturnData);
        }

        [Fact]
        public void ApprovalPage_OutcomeRows_DefaultCodePickerTypedNameAndUntick()
        {
            var view = Open("design-approval.json");
            // The new entry row becomes row 3, after the scenario's three rows.
            view.DoOperation("NEWENTRY", "FActions");
            view.SetValue("FSelect", true, 3);
            view.SetValue("FName", "Agree with remarks", 3);
            view.SetValue("FName", "Agree all", 0);
            // After the default is set, the marker appears only on row 3, as the FDefault
            // assertion below shows.
            view.ClickEntryBarItem("TBSETDEFAULT");
            view.F7("FOperationName", 3);
            // The child's return value stands in for the operation picked in the modal
            // WF_D_OperationSelect, and it fills row 3's operation key with Submit.
            view.ReturnFromChild("WF_D_OperationSelect", new FormOperation { Operation = "Submit", OperationName = new LocaleValue("Submit") });
            // A typed cancel name is matched despite its surrounding spaces and case: " un-audit "
            // gives the key UnAudit. "Nope" on row 0 matches nothing and leaves an empty key.
            view.SetValue("FCancelOperationName", " un-audit ", 3);
            view.SetValue("FCancelOperationName", "Nope", 0);
            view.SetValue("FAutoApproval", "Reject");
            // Row 1 is unticked after the auto-approval was set to Reject. Below, FAutoApproval
            // ends empty and the written outcomes leave out row 1.
            view.SetValue("FSelect", false, 1);
            view.ClickButton("FBtnOK");

            // The added row is given the code "01", which also becomes its outcome id and the
            // default result.
            Assert.Equal("01", view.Model.GetValue("FCode", 3));
            Assert.Equal(new object[] { "", "", "", "是" }, Enumerable.Range(0, 4).Select(i => view.Model.GetValue("FDefault", i)));
            Assert.True(Has(view, "ShowForm", "WF_D_OperationSelect Modal"));
            Assert.Equal("Submit", view.Model.GetValue("FOperationKey", 3));
            Assert.Equal("UnAudit", view.Model.GetValue("FCancelOperationKey", 3));
            Assert.Equal("", view.Model.GetValue("FCancelOperationKey", 0));
            Assert.Equal("", view.Model.GetValue("FAutoApproval"));
            var action = Action<ApprovalAction>(view);
            Assert.Equal(new[] { "Consent", "01" }, Outcomes(action.Actions).Select(r => r.Id));
            // Each outcome name is flattened to locale=text pairs sorted by key. Row 0 keeps its
            // 1033 text "Agree" while the renamed text sits under 2052, and the added row has only
            // a 2052 name.
            Assert.Equal(new[] { "1033=Agree 2052=Agree all", "2052=Agree with remarks" }, Outcomes(action.Actions).Select(r => string.Join(" ", r.Name.OrderBy(n => n.Key).Select(n => n.Key + "=" + n.Value))));
            Assert.Equal("01", action.DefaultResult.GetConstValue<string>());
        }

        [Fact]
        public void ApprovalPage_WriteBackField_PickedFromTheDesignContext()
        {
            var view = Open("design-approval.json");
            view.F7("FApprovalOpinionWrite");
            // The design context returns a key/name pair. It is saved as the key F_Opinion and
            // shown as "Opinion (F_Opinion)", that is, the name followed by the key in brackets.
            view.ReturnFromChild("WF_D_DesignContext", new KeyValuePair<string, string>("F_Opinion", "Opinion"));
            view.ClickButton("FBtnOK");

            Assert.True(Has(view, "ShowForm", "WF_D_DesignContext Modal"));
            var action = Action<ApprovalAction>(view);
            Assert.Equal("F_Opinion", action.ApprovalOpinionWriteKey.GetConstValue<string>());
            Assert.Equal("Opinion (F_Opinion)", action.ApprovalOpinionWrite.GetConstValue<string>());
        }

        [Fact]
        public void ApprovalPage_Tabs_RebuildTheOutcomeChoices()
        {
            var view = Open("design-approval.json");
            // Moving to the policy tab and back to the action tab rebuilds both outcome combos
            // from the current rows.
            view.SelectTab("FTAB", "FTAB_POLICY");
            view.SelectTab("FTAB", "FTAB_ACTION");

            Assert.True(Has(view, "ComboItems", "FDesideResult Consent=Agree, Reject=Send back"));
            Assert.Equal("Consent", view.Model.GetValue("FDesideResult", 0));
            // The auto-approval combo starts with an empty choice, which the decide-result combo
            // above does not have.
            Assert.True(Has(view, "ComboItems", "FAutoApproval =, Consent=Agree, Reject=Send back"));
        }

        [Fact]
        public void ShareServicePage_SavesTheShareCentreAndTheConsignor()
        {
            var view = Run("design-share.json");

            var action = Action<ShareServiceAction>(view);
            Assert.Equal("AR", action.ShareCenterWork.GetConstValue<string>());
            Assert.Equal(12L, action.ShareCenterId.GetConstValue<long>());
            Assert.Equal("100001", action.ShareConsignorOrgKey.GetConstValue<string>());
            Assert.Equal("Head office", action.ShareConsignorOrgName.GetConstValue<string>());
            // The share action keeps both outcome rows of the scenario.
            Assert.Equal(2, Outcomes(action.Actions).Count);
        }

        [Fact]
        public void StartPage_OkKeepsTheTimeoutStrategyAndSavesItsFields()
        {
            var view = Run("design-start.json");

            var action = Action<OriginatorModifyAction>(view);
            Assert.Equal(FlowTimeoutStrategy.SpecifyNext, action.TimeoutStrategy.GetConstValue<FlowTimeoutStrategy>());
            Assert.Equal(100200L, action.TimeOutDealWith.GetConstValue<long>());
            Assert.False(action.JumpNoReceiver.GetConstValue<bool>());
            var handle = Outcomes(action.Actions).Single();
            Assert.Equal("HANDLE", handle.Id);
            Assert.Equal("Close", handle.CancelOperationKey);
            Assert.Equal((int)AssignResultSave.Allow, handle.bSave);

            // With the node's FormId emptied, the start page still writes the single HANDLE
            // outcome.
            view = RunFile("design-start.json", s => s["ComplexParams"]["WFElement"]["FormId"] = "");
            Assert.Equal("HANDLE", Outcomes(Action<OriginatorModifyAction>(view).Actions).Single().Id);
        }

        [Fact]
        public void ManualPage_OffersTheOperationsAndNamesTheAgreeOutcomeAfterIt()
        {
            var view = Run("design-manual.json");

            Assert.True(Has(view, "ComboItems", "FOperationNumber Audit=Audit, Close=Close"));
            var outcomes = Outcomes(Action<ApprovalAction>(view).Actions);
            Assert.Equal(new[] { "Consent", "Reject", "Terminate" }, outcomes.Select(r => r.Id));
            Assert.Equal("Close", outcomes[0].OperationKey);
            // The agree outcome takes the picked operation's name, Close, as its own name.
            Assert.Equal("Close", outcomes[0].Name.ToString());
        }

        [Fact]
        public void ManualPage_Ok_RefusesNoOperation()
        {
            var view = Open("design-manual.json");
            // With no operation chosen, OK is refused with an error and the page stays open.
            view.SetValue("FOperationNumber", "");
            view.ClickButton("FBtnOK");

            Assert.True(Has(view, "Error", "请选择要调用的操作"));
            Assert.False(view.IsClosed);
        }

        [Fact]
        public void MessagePage_ListsTemplatesByTypeAndSavesTheSender()
        {
            var view = Run("design-message.json");

            // Two combo lists are logged for FPrintTemplate. The first holds the EX templates;
            // after the template type changes, a second list holds only PT1, and the saved type is
            // "1".
            Assert.True(Has(view, "ComboItems", "FPrintTemplate =, EX1=My order sheet, EX2=Order sheet"));
            Assert.True(Has(view, "Enabled", "FPrintFileType False"));
            Assert.True(Has(view, "ComboItems", "FPrintTemplate =, PT1=Order print"));
            var action = Action<MessageAction>(view);
            Assert.Equal(MessageSenderType.ADMIN, action.Sender.GetConstValue<MessageSenderType>());
            Assert.Equal("1", action.PrintTemplateType.GetConstValue<string>());
            Assert.Equal("PT1", action.PrintTemplate.GetConstValue<string>());
            Assert.True(action.IsMailBCC.GetConstValue<bool>());
        }

        [Fact]
        public void MessagePage_Ok_RefusesNoParticipant()
        {
            var view = Open("design-message.json");
            view.SetValue("FParticipant", "");
            view.ClickButton("FBtnOK");

            Assert.True(Has(view, "Error", "No participant"));
            Assert.False(view.IsClosed);
        }

        [Fact]
        public void ServicePage_ShowsAndSavesTheOperation()
        {
            var view = Run("design-service.json");

            Assert.True(Has(view, "ComboItems", "FOperationNumber Audit=Audit, AbortProcInst=Abort flow"));
            // AbortWithUnAuditProcInst must not appear in any combo list the page logged.
            Assert.False(Has(view, "ComboItems", "AbortWithUnAuditProcInst"));
            var action = Action<InvokeOperationAction>(view);
            Assert.Equal("Audit", action.OperationNumber.GetConstValue<string>());
            Assert.True(action.IsAsyncOperation.GetConstValue<bool>());
            Assert.Equal("Audit the order", Returned(view).DisplayName.ToString());
            Assert.Equal("Audits the order", action.Description.ToString());
        }

        [Fact]
        public void ImagePage_PicksAndSavesTheBillFields()
        {
            var view = Run("design-image.json");

            var action = Action<ImageInteractAction>(view);
            Assert.Equal("F_ScanNo", action.BillScanKey.GetConstValue<string>());
            Assert.Equal("Department", action.BillDepartName.GetConstValue<string>());
            Assert.Equal("F_Buyer", action.BillUserKey.GetConstValue<string>());
            Assert.Equal("F_Amount", action.BillAmountKey.GetConstValue<string>());
            Assert.Equal("Bill date", action.BillDateName.GetConstValue<string>());
            Assert.True(action.IsRescan.GetConstValue<bool>());
            Assert.Equal("Audit", action.OperationNumber.GetConstValue<string>());
        }

        [Fact]
        public void EndNode_OkWritesNameAndDescription()
        {
            // The name is set first, ahead of the scenario's own steps, so the OK those steps
            // click writes "Finish".
            var view = Run("end-node.json", steps => steps.Insert(0, JObject.FromObject(new { Do = "SetValue", Key = "FName", Value = "Finish" })));

            Assert.True(view.IsClosed);
            Assert.Equal("Order approved: the flow ends", Returned(view).Description.ToString());
            Assert.Equal("Finish", Returned(view).DisplayName.ToString());
        }

        [Fact]
        public void ProcessPage_LoadsAndSavesBothAutoExecuteFlags()
        {
            var view = Run("design-process.json");

            // A Title property record on FAutoExecuteSponsor is expected along with the loaded
            // value. On save, the two flags are written independently: AutoExecute false,
            // AutoExecuteSponsor true.
            Assert.True(Has(view, "Property", "FAutoExecuteSponsor Title"));
            Assert.Equal(true, view.Model.GetValue("FAutoExecuteSponsor"));
            var process = ((ActivityExtend)view.ReturnData).Process;
            Assert.False(process.AutoExecute);
            Assert.True(process.AutoExecuteSponsor);
        }
    }
}
