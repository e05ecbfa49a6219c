/*
 * Tests the mobile approval, extended approval and add-sign screens by running "mobile-" scenarios
 * whose JSON is edited in memory first. Edit merges JSON fragments into a scenario, Step, Set and
 * Click build driving steps that tests insert, add or replace, and Act2 reaches the first activity
 * of the first process. Results are read from the view, from the strings in FormHost.Calls, and
 * from PlatformStore's approval items and tables. Submitted returns the last SubmitApprovalItem
 * call or null, so a refused screen is checked with Submitted() == null. Done checks that approval
 * item IT2 ended Finished with the given result and opinion.
 */
using System;
using System.IO;
using System.Linq;
using ApprovalHost;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.ServiceHelper;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Newtonsoft.Json.Linq;
using Xunit;
using static ApprovalFlow.Tests.Scenarios;

namespace ApprovalFlow.Tests;

// src/Mobile screens, opened by the mobile host on a scenario edited in memory first.
public class MobileTests
{
    /// <summary>
    /// Agreed is the opinion that the approve scenarios submit, and Asked is the one the add-sign
    /// scenarios submit; Done compares against them.
    /// </summary>
    private const string Agreed = "同意，按预算采购。", Asked = "请财务确认付款条件。";

    /// <summary>
    /// Unlike the designer tests, the edit callback here gets the whole scenario. Tests can
    /// therefore change Data, CustomParams and Steps together.
    /// </summary>
    private static DynamicFormView Run(string name, Action<JObject> edit = null) => Scenarios.RunFile("mobile-" + name + ".json", edit);

    private static JObject Step(string what, string key, object value = null) => JObject.FromObject(new { Do = what, Key = key, Value = value });
    private static JObject Set(string key, object value) => Step("SetValue", key, value);
    private static JObject Click(string key) => Step("ClickButton", key);
    private static JArray Steps(JObject s) => (JArray)s["Steps"];
    /// <summary>
    /// The esignature flags that the signature tests toggle are set on this activity.
    /// </summary>
    private static JObject Act2(JObject s) => (JObject)s["Data"]["Processes"][0]["Process"]["Activities"][0];
    /// <summary>
    /// JObject.Merge joins objects property by property and by default appends to arrays. A merged
    /// table row is therefore added next to any rows the scenario already has.
    /// </summary>
    private static void Edit(JObject s, string json) => s.Merge(JObject.Parse(json));
    /// <summary>
    /// Adds one interactive, mobile-capable interaction row for assignment A2 with the message
    /// "Over budget?".
    /// </summary>
    private static void Interaction(JObject s) => Edit(s, "{Data:{Tables:{WF_Interaction:[{AssignId:'A2',FormId:'F',Message:'Over budget?',SupportMobile:true,IsInteractive:true}]}}}");
    /// <summary>
    /// Adds a warning validation row for A2 and a preset "Yes" answer to the confirmation it
    /// raises.
    /// </summary>
    private static void Warning(JObject s) => Edit(s, "{Answers:['Yes'],Data:{Tables:{WF_Validation:[{AssignId:'A2',Level:'Warning',Message:'Expiring.'}]}}}");
    private static bool Err(DynamicFormView view, string text) => Has(view, "Error", text);
    private static object V(DynamicFormView view, string key, int row = 0) => view.Model.GetValue(key, row);
    /// <summary>
    /// This is a substring match, so a test can give just the start of a logged call and its
    /// leading arguments.
    /// </summary>
    private static bool Called(string text) => FormHost.Calls.Any(c => c.Contains(text));
    private static string Submitted() => FormHost.Calls.LastOrDefault(c => c.Contains("SubmitApprovalItem"));

    private static void Done(string result, string opinion)
    {
        var item = PlatformStore.ApprovalItems.Single(i => i.Id == "IT2");
        // Status, result and opinion are joined into one string. A single assertion checks all
        // three, e.g. Finished followed by "Consent" and Agreed.
        Assert.Equal(ApprovalItemStatus.Finished + result + opinion, item.Status + item.ActionResult + item.Disposition);
    }

    [Fact]
    public void ApprovalEdit_Open_ShowsDefaults()
    {
        var view = Run("approve-open");
        // The three fields are joined with "|" so one equality covers bill name, comment and
        // handler text.
        Assert.Equal("采购订单 CGDD000123|同意|[财务审批]Carol,Dave;", string.Join("|", V(view, "FBillName"), V(view, "FComment"), V(view, "FHandler")));
        Assert.True(Has(view, "ComboItems", ", 4=项目经理") && Has(view, "Property", "FRejectReturnLayout visible False"));
        Assert.False(Has(view, "Property", "FPostLayout") || Has(view, "Property", "FNextHandlerLayout"));
    }

    [Fact]
    public void ApprovalEdit_Agree_NoPostOrHandlerRefused()
    {
        Assert.True(Run("approve").IsClosed);
        Done("Consent", Agreed);
        // The step inserted at index 1 clears the post after the first scenario step and before
        // the rest, so the submit is refused and nothing is sent.
        Assert.True(Err(Run("approve", s => Steps(s).Insert(1, Set("FPost", ""))), "选择岗位") && Submitted() == null);
        // With NextHandlerControl switched on in the system parameters, an empty handler is
        // refused before submission.
        Assert.True(Err(Run("approve", s => Edit(s, "{Data:{SystemParameters:{WF_SystemParameter:{NextHandlerControl:true}}}}")), "处理人为空") && Submitted() == null);
    }

    [Fact]
    public void ApprovalEdit_InteractionOrWarning_SubmitsAgain()
    {
        // The added OK click answers the interaction screen, which leads to a second submit that
        // finishes IT2.
        var view = Run("approve", s => { Interaction(s); Steps(s).Add(Click("FBUTTONOK")); });
        Assert.Equal("Over budget?", V(view, "FMessage"));
        Done("Consent", Agreed);
        Assert.True(Has(Run("approve", Warning), "Message", "Expiring. YesNo"));
        Done("Consent", Agreed);
    }

    [Fact]
    public void ApprovalEdit_ChosenHandlers()
    {
        Assert.True(Has(Run("approve-nexthandler"), "ShowForm", "MOB_WFNextHandler"));
        Assert.Contains("next=3:Carol;", Submitted());
        var view = Run("approve-nexthandler", s =>
        {
            s["Data"]["ProcInstances"][0]["ProcessType"] = "WorkFlow";
            // For a WorkFlow process type, the handler screen's returned value is wrapped in a
            // ModelList object. The child form is opened with CanJump set to "False".
            Steps(s)[2]["Value"] = "{\"ModelList\":[" + Steps(s)[2]["Value"] + "]}";
        });
        Assert.Equal("False", view.ShownForms.Single().Parameter.CustomParams["CanJump"]);
        Assert.Contains("next=3:Carol;", Submitted());
    }

    [Fact]
    public void ApprovalEdit_ChosenRejectStep_NoChoiceRefused()
    {
        // A step choice naming activity 1 with handler Bob (id 101).
        var step = "{\"ActivityId\":1,\"ActHandlerList\":[{\"Id\":\"101\",\"Name\":\"Bob\"}]}";
        Run("approve-nexthandler", s =>
        {
            s["CustomParams"]["ActionResult"] = "Reject";
            Steps(s)[0] = Set("FRejectReturn", true);
            // The returned value is the step JSON written as two-digit hex character codes joined
            // by commas. The submit shows that it was read back as target 1 with Bob.
            Steps(s)[2]["Value"] = string.Join(",", step.Select(c => ((int)c).ToString("x2")));
        });
        Assert.Contains("Reject opinion=\"同意\" post=1; next=1:Bob; option next=null; target=1; rejectReturn=True", Submitted());
        // With the second process line removed, no step can be chosen: the screen reports an error
        // and opens no child form.
        var view = Run("approve-nexthandler", s => ((JArray)s["Data"]["Processes"][0]["Process"]["Lines"]).RemoveAt(1));
        Assert.True(Err(view, "找不到可以指定"));
        Assert.Empty(view.ShownForms);
    }

    [Fact]
    public void ApprovalEdit_StockOpinion()
    {
        var view = Run("approve-opinion");
        // The stock opinion lookup is filtered to approval type '1'.
        Assert.True(Has(view, "Lookup", "FOpinion  FApprovalType = '1'"));
        Assert.Equal("同意，请尽快执行。", V(view, "FComment"));
    }

    [Fact]
    public void XApprovalEdit_Open_PcSignatureRefused()
    {
        var view = Run("x-open");
        Assert.Equal("同意|3|Carol", string.Join("|", V(view, "FComment"), V(view, "FNode"), V(view, "FName", 0)));
        Assert.True(Has(view, "Selected", "FHandlerEntity 0,1") && Has(view, "Js", "MOB_ApprovalTpl.onLoad"));
        view = Run("x-open", s =>
        {
            // An X11 user agent together with both signature flags is refused with the forced
            // hand-signature error.
            Edit(s, "{Mobile:{UserAgent:'X11'}}");
            Act2(s)["Esignature"] = Act2(s)["IsMobileEsignature"] = true;
        });
        Assert.True(Err(view, "强制手签"));
        view = Run("x-open", s =>
        {
            // A quick submit that needs a hand signature is refused without submitting.
            s["CustomParams"]["RequireQuickSubmit"] = "1";
            Act2(s)["Esignature"] = Act2(s)["IsMobileEsignature"] = true;
        });
        Assert.True(Err(view, "手写签名") && Submitted() == null);
    }

    [Fact]
    public void XApprovalEdit_ChosenNodeAndHandlers()
    {
        Assert.True(Has(Run("x-handlers"), "ShowForm", "MOB_SelectContact"));
        Assert.Contains("next=5:Bob;", Submitted());
        Assert.True(Has(Run("x-open", s => Steps(s).Add(Click("FNEXTHANDLER"))), "ShowForm", "MOB_WFNextHandler"));
    }

    [Fact]
    public void XApprovalEdit_AgreeOrRejectToNode()
    {
        Assert.True(Has(Run("x-approve"), "Js", "MOB_ApprovalTpl.showLayer"));
        Done("Consent", Agreed);
        Run("x-approve", s => s["CustomParams"]["ActionResult"] = "Reject");
        Assert.Contains("next=1:Bob;", Submitted());
        Done("Reject", Agreed);
        // Picking node 4 and the handler option "1" sends the rejection to node 4 with Carol and
        // Dave.
        Run("x-approve", s => { s["CustomParams"]["ActionResult"] = "Reject"; Steps(s).Insert(1, Set("FNode", "4")); Steps(s).Insert(2, Set("FFromHandler", "1")); });
        Assert.Contains("next=4:Carol,Dave;", Submitted());
    }

    [Fact]
    public void XApprovalEdit_NoCommentOrHandler_IsRefused()
    {
        var view = Run("x-approve", s =>
        {
            // FComment is made mandatory and the first step is removed, leaving the comment empty,
            // so the submit is refused.
            Edit(s, "{Data:{Tables:{FieldMustInput:[{FormId:'MOB_XApprovalEdit',Key:'FComment'}]}}}");
            Steps(s).RemoveAt(0);
        });
        Assert.True(Err(view, "必录项") && Submitted() == null);
        // Unticking all handlers raises a message about the node's handlers and stops the submit.
        Assert.True(Has(Run("x-approve", s => Steps(s).Insert(1, Set("FCheckAll", false))), "Message", "节点财务审批的处理人") && Submitted() == null);
    }

    [Fact]
    public void XApprovalEdit_InteractionOrWarning_SubmitsAgain()
    {
        // The child's return of "OK" for form F answers the interaction, after which the approval
        // is submitted and IT2 finishes.
        var view = Run("x-approve", s => { Interaction(s); Edit(s, "{ChildReturns:{F:'OK'}}"); });
        Assert.True(Has(view, "ShowForm", "Over budget?") && Has(view, "Js", "MOB_ApprovalTpl.showLayer"));
        Done("Consent", Agreed);
        // Here the warning text and the confirmation prompt are separated by a CR-LF line break.
        Assert.True(Has(Run("x-approve", Warning), "Message", "Expiring.\r\n确认继续？ YesNo"));
        Done("Consent", Agreed);
    }

    [Fact]
    public void XApprovalEdit_NewSignature_SavedOrKept()
    {
        // A new signature is written to a temp file path and stored as one SEC_UserSignet row.
        Assert.True(Has(Run("x-signature"), "Js", "\"../tempfilePath/signet_100_") && PlatformStore.Tables["SEC_UserSignet"].Count == 1);
        var view = Run("x-signature", s =>
        {
            Act2(s)["IsMobileEsignature"] = true;
            // SUBMIT is clicked both before and after the scenario's steps. The first click is
            // refused for the missing hand signature, and the later one saves it as a single
            // WF_MobileEsignature row without creating the SEC_UserSignet table.
            Steps(s).Insert(0, Click("SUBMIT"));
            Steps(s).Add(Click("SUBMIT"));
        });
        Assert.True(Err(view, "手写签名"));
        Assert.Single(PlatformStore.Tables["WF_MobileEsignature"]);
        Assert.False(PlatformStore.Tables.ContainsKey("SEC_UserSignet"));
    }

    [Fact]
    public void XApprovalEdit_Attachments_SavedWithTheApproval()
    {
        Run("x-attachments");
        var file = PlatformStore.FindBill("WF_Attachment").Rows.Single();
        Assert.Equal("现场照片.png|100", file["AttachmentName"] + "|" + file["FModifierId_Id"]);
        // The saved attachment must have a thumbnail id that is not empty.
        Assert.NotEqual("", file["ThumbnailId"]);
    }

    [Fact]
    public void XApprovalEdit_StockOpinion()
    {
        var view = Run("x-opinion");
        Assert.True(Has(view, "Filter", "FApprovalType = '1'") && Has(view, "Filter", "FBillType = 'BT_STD'"));
        Assert.Equal("同意，请尽快执行。", V(view, "FComment"));
    }

    [Fact]
    public void AddSignEdit_Open_ReceiverFilter()
    {
        var view = Run("addsign-open");
        Assert.Equal("Consent", V(view, "FApprovalItem"));
        Assert.True(Has(view, "Visible", "FApprovalLayout False") && Has(view, "Property", "FPostLayout visible False"));
        // The receiver lookup leaves out user 100 and is limited to enabled users of type '1'.
        Assert.True(Has(view, "Lookup", "FUserID <> 100  AND FFORBIDSTATUS = 'A'  AND FUserType = '1'"));
    }

    [Fact]
    public void AddSignEdit_ParallelOrSerialSavingTheBill_NoReceiverRefused()
    {
        Assert.True(Run("addsign").IsClosed);
        // The default add-sign type logs a Disposition add-sign for A2 and does not submit the
        // approval item.
        Assert.True(Called("AddsignAssignment(A2, [102], Disposition, " + Asked) && Submitted() == null);
        var view = Run("addsign", s => Steps(s).RemoveAt(1));
        Assert.True(Err(view, "接收人") && !view.IsClosed);
        // Add-sign type "1" logs an Approval add-sign instead, and the approval item then finishes
        // with the add-sign opinion.
        Assert.True(Run("addsign", s => Steps(s).Insert(1, Set("FAddsignType", "1"))).IsClosed);
        Assert.True(Called("AddsignAssignment(A2, [102], Approval, " + Asked));
        Done("Consent", Asked);
        Run("addsign", s =>
        {
            Steps(s).Insert(1, Set("FAddsignType", "1"));
            // With the Consent outcome carrying bSave 0 and the assignment policy pointing at bill
            // 1001 of PUR_PurchaseOrder, the run loads that bill and saves it.
            Act2(s)["ActionEvents"] = JArray.Parse("[{'$type':'Kingdee.BOS.Workflow.ActionEvents.ApprovalAction, Platform.Stubs','Actions':[{Id:'Consent',bSave:0}]}]");
            ((JObject)s["Data"]["Assignments"][0]["Policy"]).Merge(JObject.Parse("{ObjectTypeId:'PUR_PurchaseOrder',KeyValue:'1001'}"));
            Edit(s, "{Data:{Bills:[{FormId:'PUR_PurchaseOrder',Rows:[{Id:'1001'}]}]}}");
        });
        Assert.True(Called("LoadSingle(PUR_PurchaseOrder, 1001)") && Called("SaveService.Save(PUR_PurchaseOrder, 1)"));
        Done("Consent", Asked);
    }

    [Fact]
    public void XAddSignEdit_Open_MandatoryCommentAndSignature()
    {
        var view = Run("xaddsign-open");
        Assert.True(Has(view, "Property", "FCOMMENTLABLE mustInput True"));
        Assert.EndsWith("FSIGNFLOWLAYOUT True", view.Records.Last(r => r.Key == "FSIGNFLOWLAYOUT").ToString());
    }

    [Fact]
    public void XAddSignEdit_PickedSigners_OpinionOrApproveNow()
    {
        Assert.True(Has(Run("xaddsign"), "Js", "MOB_ApprovalTpl.showLayer"));
        Assert.True(Called("AddsignAssignment(A2, [102], Disposition, " + Asked));
        // Changing the row of the fifth step picks signer 101 instead of 102.
        Run("xaddsign", s => Steps(s)[4]["Row"] = 1);
        Assert.True(Called("AddsignAssignment(A2, [101], Disposition, " + Asked));
        var view = Run("xaddsign", s =>
        {
            Steps(s).Insert(1, Set("FAddsignType", "1"));
            // A showLayer client request with "Detail" makes "Detail" the screen's return data.
            Steps(s).Add(Step("ClientRequest", "showLayer", "Detail"));
        });
        Assert.True(Called("AddsignAssignment(A2, [102], Approval, " + Asked) && "Detail".Equals(view.ReturnData));
        Done("Consent", Asked);
    }

    [Fact]
    public void XAddSignEdit_Refusals_CancelReturnsDetail()
    {
        var view = Run("xaddsign-open", s =>
        {
            Act2(s)["IsMobileEsignature"] = true;
            // Three refused submits are followed by CANCEL, which closes the screen with "Detail"
            // as the return data; no add-sign call is made.
            s["Steps"] = new JArray(Click("SUBMIT"), Set("FComment", "x"), Set("FAddsignType", "1"),
                Click("SUBMIT"), Set("FAddsignType", "0"), Click("SUBMIT"), Click("CANCEL"));
        });
        Assert.True(Err(view, "必录项") && Err(view, "手写签名") && Err(view, "接收人"));
        Assert.True(!Called("Addsign") && "Detail".Equals(view.ReturnData) && view.IsClosed);
    }

    [Fact]
    public void XAddSignEdit_StockOpinionAndSavedSignature()
    {
        var view = Run("xaddsign-opinion");
        // A saved signature is shown from its stored signet file, and the stock opinion fills the
        // comment.
        Assert.True(Has(view, "Js", "../tempfilePath/signet_100.png"));
        Assert.Equal("请协助会签。", V(view, "FComment"));
    }
}
