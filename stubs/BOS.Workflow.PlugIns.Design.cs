// Stand-in for the host platform the plug-ins run on (not that platform): designer helpers (the bill form's operations, the design-context picker, dynamic text).
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Workflow.PlugIns.PlugInHelper;

namespace Kingdee.BOS.Workflow.PlugIns
{
    public static partial class WorkflowPlugInHelper
    {
        public const string DesignContextFormId = "WF_D_DesignContext";

        public static List<FormOperation> GetValidFormOperations(Context ctx, string formId)
        {
            FormHost.Record($"WorkflowPlugInHelper.GetValidFormOperations({formId})");
            return FormOperationsLoader.GetFormOperations(formId);
        }

        // Opens the picker of the bill's fields (designContextData: JSON of key/caption pairs); it returns a KeyValuePair<string, string>.
        public static void ShowDesignContextDynamicForm(this IDynamicFormView view, string designContextData, Action<FormResult> callback)
        {
            var parameter = new DynamicFormShowParameter { FormId = DesignContextFormId };
            parameter.OpenStyle.ShowType = ShowType.Modal;
            parameter.CustomParams.Add("DesignContextData", designContextData);
            view.ShowForm(parameter, callback);
        }
    }
}

namespace Kingdee.BOS.Workflow.PlugIns.PlugInHelper
{
    public static partial class FormOperationsLoader
    {
        // The operations of each bill form, by form id, as the designer knows them (its pages register them on open).
        public static Dictionary<string, List<FormOperation>> FormOperations { get; } = new Dictionary<string, List<FormOperation>>(StringComparer.OrdinalIgnoreCase);

        public static List<FormOperation> GetFormOperations(string formId)
        {
            return formId != null && FormOperations.TryGetValue(formId, out var operations) && operations != null ? operations.ToList() : new List<FormOperation>();
        }

        public static List<EnumItem> BuildOperationEnumList(Context ctx, string formId, bool mustSupportFormAction, string selectValue)
        {
            FormHost.Record($"FormOperationsLoader.BuildOperationEnumList({formId})");
            return GetFormOperations(formId).Select(o => new EnumItem { EnumId = o.Operation, Value = o.Operation, Caption = o.OperationName }).ToList();
        }
    }
}

namespace Kingdee.BOS.Workflow.Extends
{
    // The title/content editor that offers the bill's fields as variables.
    public partial class WorkflowDynamicText : Control
    {
        public void SetPropertyData(object data)
        {
            Record("Property", "PropertyData", data);
        }
    }
}
