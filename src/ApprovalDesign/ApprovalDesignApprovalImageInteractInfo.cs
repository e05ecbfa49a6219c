/*
 * Configures the image-interaction node of an approval flow on its property form. GetValue first
 * lets the service-node base class read the name, description, operation and async settings. It
 * then copies the interface choice, the rescan flag and five key/name pairs (scan, department,
 * user, amount, date) from the form into the node's first action event, and SetValue writes the
 * same values back to the form in the same way. BeforeF7Select replaces the lookup on each name
 * field with a design-context picker whose choice fills both the key field and the name field.
 */
using System.ComponentModel;
using System.Collections.Generic;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Workflow.ActionEvents;
using Kingdee.BOS.Workflow.Elements;
using Kingdee.BOS.Workflow.Models.EnumStatus;
using Kingdee.BOS.Workflow.PlugIns;
using Newtonsoft.Json;

namespace Kingdee.BOS.ApprovalFlow.PlugIns.ApprovalDesign
{
    /// <summary>
    /// 审批流影像对接节点设置
    /// </summary>
    [Description("共享中心_审批流影像对接节点设置")]
    public class ApprovalDesignApprovalImageInteractInfo : ApprovalDesignOperationActivityInfo
    {
        private const string KEY_InvokeInterface = "FInvokeInterface";

        /// <summary>
        /// Reads form fields into the action. The base call first fills the shared service-node
        /// properties on _activity and its first action, which is the same ActionEvents[0] object
        /// this method treats as an ImageInteractAction.
        /// </summary>
        protected override void GetValue()
        {
            base.GetValue();
            var image_interact_action = _activity.ActionEvents[0] as ImageInteractAction;
            // Each field is read as an InArgument of the type the action property expects: the
            // interface as ASCInvokeInterface, the rescan switch as bool, and every key or name as
            // string.
            image_interact_action.InvokeInterface = GetConstArgument<InArgument<ASCInvokeInterface>>(KEY_InvokeInterface);
            image_interact_action.BillScanKey = GetConstArgument<InArgument<string>>("FBillScanKey");
            image_interact_action.BillScanName = GetConstArgument<InArgument<string>>("FBillScanName");
            image_interact_action.BillDepartKey = GetConstArgument<InArgument<string>>("FBillDepartKey");
            image_interact_action.BillDepartName = GetConstArgument<InArgument<string>>("FBillDepartName");
            image_interact_action.BillUserKey = GetConstArgument<InArgument<string>>("FBillUserKey");
            image_interact_action.BillUserName = GetConstArgument<InArgument<string>>("FBillUserName");
            image_interact_action.BillAmountKey = GetConstArgument<InArgument<string>>("FBillAmountKey");
            image_interact_action.BillAmountName = GetConstArgument<InArgument<string>>("FBillAmountName");
            image_interact_action.BillDateKey = GetConstArgument<InArgument<string>>("FBillDateKey");
            image_interact_action.BillDateName = GetConstArgument<InArgument<string>>("FBillDateName");
            image_interact_action.IsRescan = GetConstArgument<InArgument<bool>>("FIsRescan");
        }

        /// <summary>
        /// Mirror of GetValue: after the base class shows the service-node properties, each of the
        /// twelve action arguments goes back to the form field with the same key, so a key handled
        /// in only one of the two methods would not carry over when the form is reopened.
        /// </summary>
        protected override void SetValue()
        {
            base.SetValue();
            var image_interact_action = _activity.ActionEvents[0] as ImageInteractAction;
            SetConstArgument(KEY_InvokeInterface, image_interact_action.InvokeInterface);
            SetConstArgument("FBillScanKey", image_interact_action.BillScanKey);
            SetConstArgument("FBillScanName", image_interact_action.BillScanName);
            SetConstArgument("FBillDepartKey", image_interact_action.BillDepartKey);
            SetConstArgument("FBillDepartName", image_interact_action.BillDepartName);
            SetConstArgument("FBillUserKey", image_interact_action.BillUserKey);
            SetConstArgument("FBillUserName", image_interact_action.BillUserName);
            SetConstArgument("FBillAmountKey", image_interact_action.BillAmountKey);
            SetConstArgument("FBillAmountName", image_interact_action.BillAmountName);
            SetConstArgument("FBillDateKey", image_interact_action.BillDateKey);
            SetConstArgument("FBillDateName", image_interact_action.BillDateName);
            SetConstArgument("FIsRescan", image_interact_action.IsRescan);
        }

        /// <summary>
        /// Only the five name fields are handled here, matched exactly and case-sensitively on the
        /// field key; any other key gets only the base behaviour.
        /// </summary>
        public override void BeforeF7Select(BeforeF7SelectEventArgs e)
        {
            base.BeforeF7Select(e);
            switch (e.FieldKey)
            {
                case "FBillScanName":
                    // The design-context data is serialized to JSON and handed to the picker form;
                    // the scan, amount and date fields all choose from the same general
                    // DesignContextData list.
                    WorkflowPlugInHelper.ShowDesignContextDynamicForm(View, JsonConvert.SerializeObject(_flowDesignContextData.DesignContextData),
                        delegate (FormResult result)
                        {
                            // A null ReturnData leaves both fields as they were; otherwise the
                            // result is cast to a string pair, and for a chosen pair (K, N)
                            // FBillScanKey is set to K and FBillScanName to N.
                            if (result.ReturnData != null)
                            {
                                KeyValuePair<string, string> selData = (KeyValuePair<string,string>)result.ReturnData;
                                this.View.Model.SetValue("FBillScanKey", selData.Key);
                                this.View.Model.SetValue("FBillScanName", selData.Value);
                            }
                        });
                    break;
                case "FBillDepartName":
                    // Department names choose from the department-specific context list instead of
                    // the general one.
                    WorkflowPlugInHelper.ShowDesignContextDynamicForm(View, JsonConvert.SerializeObject(_flowDesignContextData.DesignContextDataForDepartment),
                        delegate (FormResult result)
                        {
                            if (result.ReturnData != null)
                            {
                                KeyValuePair<string, string> selData = (KeyValuePair<string, string>)result.ReturnData;
                                this.View.Model.SetValue("FBillDepartKey", selData.Key);
                                this.View.Model.SetValue("FBillDepartName", selData.Value);
                            }
                        });
                    break;
                case "FBillUserName":
                    // User names choose from the user-specific context list.
                    WorkflowPlugInHelper.ShowDesignContextDynamicForm(View, JsonConvert.SerializeObject(_flowDesignContextData.DesignContextDataForUser),
                        delegate (FormResult result)
                        {
                            if (result.ReturnData != null)
                            {
                                KeyValuePair<string, string> selData = (KeyValuePair<string, string>)result.ReturnData;
                                this.View.Model.SetValue("FBillUserKey", selData.Key);
                                this.View.Model.SetValue("FBillUserName", selData.Value);
                            }
                        });
                    break;
                case "FBillAmountName":
                    WorkflowPlugInHelper.ShowDesignContextDynamicForm(View, JsonConvert.SerializeObject(_flowDesignContextData.DesignContextData),
                        delegate (FormResult result)
                        {
                            if (result.ReturnData != null)
                            {
                                KeyValuePair<string, string> selData = (KeyValuePair<string, string>)result.ReturnData;
                                this.View.Model.SetValue("FBillAmountKey", selData.Key);
                                this.View.Model.SetValue("FBillAmountName", selData.Value);
                            }
                        });
                    break;
                case "FBillDateName":
                    WorkflowPlugInHelper.ShowDesignContextDynamicForm(View, JsonConvert.SerializeObject(_flowDesignContextData.DesignContextData),
                        delegate (FormResult result)
                        {
                            if (result.ReturnData != null)
                            {
                                KeyValuePair<string, string> selData = (KeyValuePair<string, string>)result.ReturnData;
                                this.View.Model.SetValue("FBillDateKey", selData.Key);
                                this.View.Model.SetValue("FBillDateName", selData.Value);
                            }
                        });
                    break;
            }
        }
    }
}
