/*
 * Runs each approval task screen on a stored JSON scenario through Scenarios.RunFile, after an
 * optional callback has edited the parsed scenario (its form, opener, data, steps, child returns
 * or answers). The assertions then read what the run left behind: records on the view or its
 * parent, model values, ReturnData, IsClosed, and the host's call log in FormHost.Calls. Submitted
 * reduces that log to the last submit call, so a refused submit shows as null. Theory cases reuse
 * one scenario and change only the piece under test, so the expected texts stay the same across
 * cases.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ApprovalHost;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Newtonsoft.Json.Linq;
using Xunit;
using static ApprovalFlow.Tests.Scenarios;

namespace ApprovalFlow.Tests
{
    // The task screens of src/ApprovalAssignmet, each opened by the host on a scenario of examples/ApprovalHost/scenarios
    // that the test first changes in memory as its case needs.
    public class AssignTests
    {
        /// <summary>
        /// Form ids that a scenario's Form key can be set to, so one assign-deal scenario can open
        /// either screen in the Theory cases.
        /// </summary>
        private const string Deal = "WF_ApprovalAssignDeal", BillDeal = "WF_ApprovalAssignBillDeal";

        /// <summary>
        /// The name gets ".json" appended, so "assign-deal" runs assign-deal.json; the edit
        /// callback is passed on to RunFile unchanged.
        /// </summary>
        private static DynamicFormView Run(string name, Action<JObject> edit = null) => Scenarios.RunFile(name + ".json", edit);

        // Steps (JSON with single quotes) put before the scenario's own.
        private static void Before(JObject scenario, string steps)
        {
            // Concat puts the new steps first: with stored Steps [A], Before(s,
            // "[{Do:'F7',Key:'FNextActHandler'}]") gives [F7, A]. The scenario must already hold a
            // Steps array, as Concat throws on a null second sequence.
            scenario["Steps"] = new JArray(JArray.Parse(steps).Concat(scenario["Steps"]));
        }

        /// <summary>
        /// Every single quote becomes a double quote, so any text written this way must not contain
        /// an apostrophe.
        /// </summary>
        private static string Json(string singleQuoted) => singleQuoted.Replace('\'', '"');

        /// <summary>
        /// Contains also matches SubmitApprovalItems, which the batch tests rely on; LastOrDefault
        /// gives null when nothing was submitted.
        /// </summary>
        private static string Submitted => FormHost.Calls.LastOrDefault(c => c.Contains("SubmitApprovalItem"));

        /// <summary>
        /// The explicit cast throws if the parent is another kind of view; used to read the case
        /// page or the bill that holds the screen.
        /// </summary>
        private static DynamicFormView Parent(DynamicFormView view) => (DynamicFormView)view.ParentFormView;

        [Fact]
        public void Deal_Open_ShowsTitleResultsBillDefaultHandlersAndSuspendedDisposition()
        {
            // An empty Steps array opens the screen with no user actions, so only what loading
            // shows is checked; the suspended status is set so the disposition text is expected on
            // screen.
            var view = Run("assign-deal", s =>
            {
                s["Steps"] = new JArray();
                s["Data"]["ApprovalItems"][0]["Status"] = "Suspend";
                s["Data"]["ApprovalItems"][0]["Disposition"] = "待核对供应商报价";
            });

            Assert.Equal("采购订单处理", view.Title);
            Assert.True(Has(view, "Property", "items Consent=同意;Reject=驳回"));
            Assert.True(Has(view, "ShowForm", "PUR_PurchaseOrder Embed in FPanelBill"));
            // The text is the step name in brackets, then the handler names joined by commas.
            Assert.Equal("[财务审批]Carol,Dave", view.Model.GetValue("FNextActHandler"));
            Assert.True(Has(view, "Value", "待核对供应商报价"));

            // Second run: a MessageAction is put at the head of the third activity's ActionEvents,
            // and the default handler text is expected to stay the same.
            view = Run("assign-deal", s =>
            {
                s["Steps"] = new JArray();
                ((JArray)s["Data"]["Processes"][0]["Process"]["Activities"][2]["ActionEvents"]).AddFirst(JObject.Parse("{'$type':'Kingdee.BOS.Workflow.ActionEvents.MessageAction, Platform.Stubs'}"));
            });
            Assert.Equal("[财务审批]Carol,Dave", view.Model.GetValue("FNextActHandler"));
        }

        // after: the node's after-processing setting (none: close; 0: next task; 1: stay read-only), set here for a screen opened
        // from a case page (CasePageId). The bill's own screen (BillDeal, shown in the bill) shows no bill and so reads the setting
        // only when it submits.
        [Theory]
        [InlineData(Deal, null, "Close")]
        [InlineData(Deal, 0, "Click MainMenu tbNextApproval")]
        [InlineData(BillDeal, 1, "Enabled tbWFSubmit False")]
        public void Deal_ConsentWithOpinion_SubmitsThenFollowsTheNodesAfterProcessingSetting(string form, int? after, string record)
        {
            var view = Run("assign-deal", s =>
            {
                s["Form"] = form;
                s["Opener"] = form == BillDeal ? "PUR_PurchaseOrder" : "WF_ApprovalProcess";
                // With after null, neither ElementControl nor CasePageId is set, and the case
                // expects the screen to close.
                if (after == null) return;
                s["Data"]["Assignments"][0]["ElementControl"] = new JObject { ["isClose"] = false, ["AssignDealRadioGroup"] = after };
                s["CustomParams"]["CasePageId"] = "MainPageId";
            });

            // The same submit text is expected whichever form and setting the case uses.
            Assert.Contains("item IT2 result=Consent type=WorkflowForward opinion=\"同意，按预算采购。\" post=1; next=null; option next=3:Carol,Dave", Submitted);
            // Only the Deal screen embeds the bill; the bill's own screen does not.
            Assert.Equal(form == Deal, Has(view, "ShowForm", "PUR_PurchaseOrder Embed in FPanelBill"));
            Assert.Equal(after == null, view.IsClosed);
            // The record may land on the screen or on the view that holds it, so both lists are
            // searched; with after 0 that is a click of tbNextApproval on MainMenu.
            Assert.Contains(view.Records.Concat(Parent(view).Records), r => r.ToString() == record);
        }

        // manual: next handlers picked by hand (on a manual step that may name them but not reject, for "manual step").
        [Theory]
        [InlineData("assign-deal", "manual", "下一步处理人为空，请手工指定！")]
        [InlineData("assign-deal", "manual step", "下一步处理人为空，请手工指定！")]
        [InlineData("assign-deal", "finished", "该待办任务已处理完成，不能重复处理！")]
        [InlineData("assign-deal", "nobill", "单据加载失败。")]
        [InlineData("assign-h5", "manual", "下一步处理人为空，请手工指定！")]
        [InlineData("assign-h5", "finished", "该待办任务已处理完成，不能重复处理！")]
        [InlineData("assign-h5", "nobill", "单据加载失败。")]
        [InlineData("assign-index", "finished", "该待办任务已处理完成，不能重复处理！")]
        [InlineData("assign-batch", "noresult", "请先选择审批项！")]
        public void RefusedSubmit_ShowsWhyAndSubmitsNothing(string scenario, string refusal, string message)
        {
            var view = Run(scenario, s =>
            {
                var data = s["Data"];
                // Both "manual" and "manual step" turn on NextHandlerControl; only "manual step"
                // also changes the second activity.
                if (refusal.StartsWith("manual")) data["SystemParameters"]["WF_SystemParameter"]["NextHandlerControl"] = true;
                if (refusal == "manual step")
                {
                    var step = data["Processes"][0]["Process"]["Activities"][1];
                    step["$type"] = "Kingdee.BOS.Workflow.Elements.ManualOperationActivity, Platform.Stubs";
                    step["CanReject"] = false;
                }
                if (refusal == "finished") data["ApprovalItems"][0]["Status"] = "Finished";
                // Emptying the bill's rows makes loading fail, which gives the "nobill" error.
                if (refusal == "nobill") data["Bills"][0]["Rows"] = new JArray();
                // The first step is removed, so no approval item is chosen before the submit.
                if (refusal == "noresult") s["Steps"][0].Remove();
            });

            Assert.True(Has(view, "Error", message));
            // Each refusal shows its error and leaves no submit call in the log.
            Assert.Null(Submitted);
        }

        [Theory]
        [InlineData("assign-deal")]
        [InlineData("assign-h5")]
        public void SpecifiedNextHandlers_GoWithTheSubmit(string scenario)
        {
            var view = Run(scenario, s =>
            {
                // F7 on FNextActHandler opens WF_SpecifyNextHandler, whose return comes from
                // ChildReturns keyed by that form id.
                Before(s, "[{Do:'F7',Key:'FNextActHandler'}]");
                s["ChildReturns"] = new JObject { ["WF_SpecifyNextHandler"] = Json("{'ActivityId':3,'ActivityName':{'2052':'财务审批'},'SelectUserList':[{'Id':'103','Name':'Dave','ParticipantType':'User'}]}") };
            });

            Assert.True(Has(view, "ShowForm", "WF_SpecifyNextHandler"));
            Assert.Equal("[财务审批]Dave", view.Model.GetValue("FNextActHandler"));
            // The picked user replaces the defaults: activity 3 with Dave gives next=3:Dave and
            // target=3.
            Assert.Contains("next=3:Dave", Submitted);
            Assert.Contains("target=3", Submitted);
        }

        [Theory]
        [InlineData("assign-deal", true)]
        [InlineData("assign-h5", true)]
        [InlineData("assign-deal", false)]
        public void RejectToChosenStep_TargetsItWithItsHandlers_ReturningAsTheOutcomeAllows(string scenario, bool allowRejectReturn)
        {
            var view = Run(scenario, s =>
            {
                // The second action's AllowRejectReturn is the value the submit is expected to
                // carry as rejectReturn.
                s["Data"]["ApprovalItems"][0]["Actions"][1]["AllowRejectReturn"] = allowRejectReturn;
                var step = Json("{'ActivityId':1,'ActivityName':{'2052':'提交'},'ActivityInst':'AI1','RejectPolicy':'RejectTo','ActHandlerList':[{'Id':'101','Name':'Bob','ParticipantType':'User'}]}");
                // This picker's return is given as the step's UTF-8 bytes in two-digit hex joined
                // by commas, e.g. '{' becomes "7B"; the screen is expected to read it back as the
                // step with Bob.
                s["ChildReturns"] = new JObject { ["WF_SpecifyNextHandler_Reject"] = string.Join(",", Encoding.UTF8.GetBytes(step).Select(b => b.ToString("X2"))) };
                // Set before Before runs, so index 0 is still the scenario's own first step, which
                // gets the reject opinion.
                s["Steps"][0]["Value"] = "报价偏高，请重新询价。";
                // The user ticks FRejectReturn true in every case, yet the submit is expected to
                // follow allowRejectReturn, e.g. rejectReturn=False when it is false.
                Before(s, "[{Do:'SetValue',Key:'FRApprovalGroup',Value:'Reject'},{Do:'F7',Key:'FNextActHandler'},{Do:'SetValue',Key:'FRejectReturn',Value:true}]");
            });

            Assert.True(Has(view, "ShowForm", "WF_SpecifyNextHandler_Reject"));
            Assert.Equal("[提交]Bob", view.Model.GetValue("FNextActHandler"));
            Assert.Contains("result=Reject", Submitted);
            Assert.Contains("next=1:Bob", Submitted);
            // Concatenating a bool gives "True" or "False".
            Assert.Contains("target=1; rejectReturn=" + allowRejectReturn, Submitted);
        }

        [Fact]
        public void Deal_Tools_ResizeDiscussTabChartsOnceAndBillItems()
        {
            var view = Run("assign-deal", s =>
            {
                // Two unread posts on PI1 are expected to show as 反馈(2).
                s["Data"]["UnreadDiscussions"] = new JObject { ["PI1"] = 2 };
                // Resize is clicked twice and each tab is selected twice, so the Single checks
                // below prove each chart form is opened only once.
                s["Steps"] = JArray.Parse("[{Do:'ClickBarItem',Key:'tbBillResize'},{Do:'ClickBarItem',Key:'tbBillResize'},{Do:'ClickBarItem',Key:'tbWFShowDiscuss'},"
                    + "{Do:'SelectTab',Key:'FTabApproval',Item:'FTabResult'},{Do:'SelectTab',Key:'FTabApproval',Item:'FTabProcess'},"
                    + "{Do:'SelectTab',Key:'FTabApproval',Item:'FTabResult'},{Do:'SelectTab',Key:'FTabApproval',Item:'FTabProcess'},{Do:'ClickBarItem',Key:'tbSplitSubmit'}]");
            });

            Assert.True(Has(view, "Property", "HideFirstPanel True"));
            Assert.True(Has(view, "Property", "tbBillResize Text 界面还原"));
            Assert.True(Has(view, "Property", "反馈(2)"));
            Assert.True(Has(view, "ShowForm", "WF_ProcDiscussList"));
            Assert.Single(view.Records, r => r.Kind == "ShowForm" && r.Key == "WF_ChartFlowWay");
            Assert.Single(view.Records, r => r.Kind == "ShowForm" && r.Key == "WF_ProcessChart");
            // The split submit is expected to reach the embedded bill view, found among ChildViews
            // by form id; Single throws unless exactly one matches.
            Assert.True(Has(view.ChildViews.Values.Single(v => v.Meta.FormId == "PUR_PurchaseOrder"), "Click", "tbSplitSubmit"));
        }

        [Fact]
        public void H5_ConsentFromCasePage_HidesOwnButtonsShowsBillSubmitsAndClosesBoth()
        {
            // The stored H5 scenario is opened from a case page and is run as it stands.
            var view = Run("assign-h5");

            var casePage = Parent(view);
            Assert.Equal("采购订单处理", view.Title);
            Assert.True(Has(view, "Property", "items Consent=同意;Reject=驳回"));
            Assert.False(view.GetMainBarItem("tbWFSubmit").Visible);
            Assert.True(Has(view, "ShowForm", "PUR_PurchaseOrder InContainer in FFlowLayoutBill"));
            Assert.Contains(casePage.Records, r => r.Kind == "Action" && r.Key == "UnlockControlView");
            Assert.Contains("item IT2 result=Consent type=WorkflowForward opinion=\"同意，按预算采购。\" post=1; next=null; option next=3:Carol,Dave", Submitted);
            // The success flag is expected in the case page's Session, and both views are expected
            // to close.
            Assert.Equal(true, casePage.Session["SubmitSuccess"]);
            Assert.True(view.IsClosed && casePage.IsClosed);
        }

        [Fact]
        public void H5_AfterSubmit_ReturnsToTheInbox()
        {
            var view = Run("assign-h5", s =>
            {
                // Opened from the smart task card with no CasePageId and after-processing set to
                // 0, the screen is expected to return Close and show the success message.
                s["Opener"] = "BOS_Html5SmartAgencyTaskCard";
                ((JObject)s["CustomParams"]).Remove("CasePageId");
                s["Data"]["Assignments"][0]["ElementControl"] = new JObject { ["isClose"] = false, ["AssignDealRadioGroup"] = 0 };
            });

            Assert.Equal(AfterAssignDealFormStatus.Close, view.ReturnData);
            Assert.True(Has(view, "Message", "待办任务处理成功！"));
        }

        [Fact]
        public void H5_Tools_OpenTheirForms()
        {
            var view = Run("assign-h5", s =>
            {
                ((JObject)s["CustomParams"]).Remove("CasePageId");
                s["Steps"] = JArray.Parse("[{Do:'ClickButton',Key:'FBtnWFForward'},{Do:'ClickButton',Key:'FBtnWFAddSign'},{Do:'ClickButton',Key:'FBtnWFPassRound'},"
                    + "{Do:'ClickBarItem',Key:'tbWFViewProcess'},{Do:'ClickBarItem',Key:'tbWFChartFlowWay'},{Do:'F7',Key:'FOpinionId'}]");
            });

            // The form id is passed as the assertion message, so a failure names the form that did
            // not open.
            foreach (var form in new[] { "WF_AssignForward", "WF_AssignAddsign", "WF_AssignPassRound", "WF_ProcessChart", "WF_ChartFlowWay" })
            {
                Assert.True(Has(view, "ShowForm", form), form);
            }
            Assert.True(Has(view, "Lookup", "FApprovalType = '1'"));
        }

        [Fact]
        public void Index_Open_AsksThePostFocusesTheResultEmbedsFlowHistoryAndFiltersOpinions()
        {
            // Only an F7 on the opinion field runs, so the lookups checked come from loading and
            // from that F7.
            var view = Run("assign-index", s => s["Steps"] = JArray.Parse("[{Do:'F7',Key:'FOpinionId'}]"));

            Assert.True(Has(view, "ShowForm", "WF_ApprovalPostSelect"));
            Assert.True(Has(view, "Focus", "FRadioGroup"));
            Assert.True(Has(view, "ShowForm", "WF_D_ActivityDetails_Index InContainer in FPanelResult"));
            Assert.False(Has(view, "ShowForm", "PUR_PurchaseOrder"));
            // The opinion lookup is expected to filter by the bill's type, the creator id 100 and
            // approval type '1'.
            Assert.True(Has(view, "Lookup", "FObjectTypeId = 'PUR_PurchaseOrder' and (FBillType = 'BT_STD'"));
            Assert.True(Has(view, "Lookup", "FCreatorId = 100"));
            Assert.True(Has(view, "Lookup", "FApprovalType = '1'"));
        }

        [Theory]
        [InlineData("ApprovalFlow", "ApprovalAssignmentServiceHelper")]
        [InlineData("WorkFlow", "AssignmentServiceHelper")]
        public void Index_Consent_FillsAndSubmitsTheItemByProcessType(string processType, string service)
        {
            // ProcessType alone decides which service helper name heads the submit call.
            var view = Run("assign-index", s => s["Data"]["ProcInstances"][0]["ProcessType"] = processType);

            // The stored item IT2 is expected to end finished with a completed time set.
            var item = PlatformStore.ApprovalItems.Single(i => i.Id == "IT2");
            Assert.Equal(ApprovalItemStatus.Finished, item.Status);
            Assert.NotNull(item.CompletedTime);
            Assert.StartsWith(service + ".SubmitApprovalItem(item IT2 result=Consent type=WorkflowForward opinion=\"同意。\" post=2;", Submitted);
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void Index_Reject_SavesTheBillAsTheChosenResultSaysAndRoutesToTheStartStep()
        {
            // The second step's value is changed to Reject, so the chosen result becomes a
            // rejection.
            Run("assign-index", s => s["Steps"][1]["Value"] = "Reject");

            // A save of the bill is expected before the reject is routed to step 1 with Bob.
            Assert.Contains("SaveService.Save(PUR_PurchaseOrder, 1)", FormHost.Calls);
            Assert.Contains("result=Reject type=Reject", Submitted);
            Assert.Contains("next=1:Bob", Submitted);
            Assert.Contains("target=1", Submitted);
        }

        [Fact]
        public void Batch_Consent_SubmitsEveryChosenItemInOneContext()
        {
            var view = Run("assign-batch");

            // Submitted is one call, so finding IT2 and IT3 in it shows both items went in the
            // same SubmitApprovalItems call.
            Assert.Contains("SubmitApprovalItems(item IT2 result=Consent", Submitted);
            Assert.Contains("item IT3 result=Consent", Submitted);
            Assert.True(Has(view, "Message", "待办任务处理成功！"));
        }

        [Fact]
        public void Batch_Reject_TargetsTheFirstTasksRejectStep()
        {
            // The first step chooses the result here, so Reject applies to every chosen item.
            Run("assign-batch", s => s["Steps"][0]["Value"] = "Reject");

            Assert.Contains("item IT3 result=Reject", Submitted);
            Assert.Contains("target=1", Submitted);
        }

        [Fact]
        public void Cancel_Open_ListsEachBillWithItsNumberAndStep()
        {
            // Row indexes are zero-based: row 1 holds step A3, and row 2 is the bill with no task
            // the user can withdraw.
            var view = Run("assign-cancel", s => s["Steps"] = new JArray());

            Assert.Equal("撤销任务", view.Title);
            Assert.Equal(3, view.Model.GetEntryRowCount("FEntity"));
            Assert.Equal("A3", view.Model.GetValue("FActivityValue", 1));
            Assert.Equal("CGDD000125", view.Model.GetValue("FBillNo2", 2));
            Assert.Equal("该单据没有您可撤销的任务。", view.Model.GetValue("FActivity2", 2));
        }

        [Fact]
        public void Cancel_PickStep_SetsTheNameReturned()
        {
            // The step name returned by the picker is expected in row 0, with its value A2.
            var view = Run("assign-cancel", s => s["Steps"] = JArray.Parse("[{Do:'F7',Key:'FActivity2'}]"));

            Assert.True(Has(view, "ShowForm", "WF_D_CancleAssignActivityList"));
            Assert.Equal("部门经理审批", view.Model.GetValue("FActivity2", 0));
            Assert.Equal("A2", view.Model.GetValue("FActivityValue", 0));
        }

        [Fact]
        public void Cancel_Withdraw_EachBillWithItsStepOpinionAndOperation()
        {
            var view = Run("assign-cancel");

            // Each bill gets its own CancelAssign call with its own operation: UnSubmit for 1001
            // with the opinion, UnCheck for 1002.
            Assert.Contains(FormHost.Calls, c => c.StartsWith("BusinessDataServiceHelper.CancelAssign(PUR_PurchaseOrder, [1001], UnSubmit, assign=A2") && c.Contains("提交有误，撤回修改。"));
            Assert.Contains(FormHost.Calls, c => c.StartsWith("BusinessDataServiceHelper.CancelAssign(PUR_PurchaseOrder, [1002], UnCheck, assign=A3"));
            Assert.True(Has(Parent(view), "OperateResult", "BOS_ListBatchTips"));
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void Cancel_WholeProcessWithWarningAnsweredYes_WithdrawsIgnoringIt()
        {
            var view = Run("assign-cancel", s =>
            {
                // The list is stored under "$values"; entries are removed from the highest index
                // down so the lower indexes stay valid.
                var list = (JArray)s["Session"]["ProcInstWaitCancels"]["$values"];
                list[2].Remove();
                list[1].Remove();
                list[0]["GetCancelAssignsType"] = "ProcInstIdAndKeyValue";
                list[0]["ProcessInstanceId"] = "PI1";
                s["Data"]["Bills"][0]["Rows"][0]["CancelWarning"] = "单据已被下游引用，确定撤销吗？";
                // The Yes answer lets the withdrawal go on past the downstream-reference warning,
                // and two CancelAssign calls are expected for this one entry.
                s["Answers"] = new JArray("Yes");
                s["Steps"][0].Remove();
            });

            Assert.Equal("撤销流程", view.Title);
            Assert.True(Has(view, "Message", "单据已被下游引用"));
            Assert.Equal(2, FormHost.Calls.Count(c => c.StartsWith("BusinessDataServiceHelper.CancelAssign")));
            Assert.True(Has(Parent(view), "Message", "撤销流程成功！"));
        }

        [Fact]
        public void Cancel_NothingToWithdraw_ShowsMessageAndLocksButton()
        {
            var view = Run("assign-cancel", s =>
            {
                // Removing entries 1 and 0 leaves only the bill that Open showed in row 2 with no
                // task to withdraw, so the error is shown and tbCancelAssign is disabled.
                var list = (JArray)s["Session"]["ProcInstWaitCancels"]["$values"];
                list[1].Remove();
                list[0].Remove();
                s["Steps"] = new JArray();
            });

            Assert.True(Has(view, "Error", "没有找到允许您撤销的流程、任务！"));
            Assert.False(view.GetMainBarItem("tbCancelAssign").Enabled);
        }

        [Fact]
        public void CancelActivitySelect_Open_ListsTheNames()
        {
            var view = Run("assign-cancel-actselect", s => s["Steps"] = new JArray());

            // Two names are listed, with 部门经理审批 in row 1.
            Assert.Equal(2, view.Model.GetEntryRowCount("FActivities"));
            Assert.Equal("部门经理审批", view.Model.GetValue("FActivityName", 1));
        }

        [Fact]
        public void CancelActivitySelect_Sure_ReturnsTheChosenName()
        {
            var view = Run("assign-cancel-actselect");

            Assert.Equal("部门经理审批", view.ReturnData);
            Assert.True(view.IsClosed);

            // An empty name list with the first step removed means nothing is chosen, so the error
            // shows and the view stays open.
            view = Run("assign-cancel-actselect", s => { s["ComplexParams"]["ActivityNames"]["$values"] = new JArray(); s["Steps"][0].Remove(); });
            Assert.True(Has(view, "Error", "请选择要撤销的环节！"));
            Assert.False(view.IsClosed);
        }

        [Fact]
        public void RejectActSelect_Open_ListsEachStepOnceButTheCurrent()
        {
            // Two rows are expected, and row 1 has the integer activity id 2.
            var view = Run("assign-rejectact", s => s["Steps"] = new JArray());

            Assert.Equal(2, view.Model.GetEntryRowCount("FRejectAct"));
            Assert.Equal(2, view.Model.GetValue("FActId", 1));
        }

        [Fact]
        public void RejectActSelect_Save_ReturnsTheChosenStep()
        {
            var view = Run("assign-rejectact");

            Assert.Equal(2, view.ReturnData);
            Assert.True(view.IsClosed);
        }

        [Fact]
        public void RejectActSelect_NoRowChosen_ShowsItsError()
        {
            var view = Run("assign-rejectact", s =>
            {
                // With only activity 3 in the list and the first step removed, no row is chosen
                // when saving, so the error shows and the view stays open.
                s["Session"]["NextModelList"]["ModelList"] = JArray.Parse("[{ActivityId:3}]");
                s["Steps"][0].Remove();
            });

            Assert.True(Has(view, "Error", "请选择你要驳回的级次！"));
            Assert.False(view.IsClosed);
        }

        [Fact]
        public void NextHandlerBuilder_GivesTheUserListAFilterRow()
        {
            var view = Run("assign-nexthandler-builder");

            // Exactly one control is expected to be created, the user list with its filter row
            // turned on.
            Assert.True(Has(view, "CreateControl", "FUserList {\"showFilterRow\":true}"));
            Assert.Single(view.Records, r => r.Kind == "CreateControl");
        }
    }
}
