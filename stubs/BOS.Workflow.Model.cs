// Stand-in for the host platform the plug-ins run on (not that platform): the element a designer page edits and the design context it comes with.
using System.Collections.Generic;
using Kingdee.BOS.Core.Metadata.FormElement;
using Kingdee.BOS.Workflow.Elements;

namespace Kingdee.BOS.Workflow.Model
{
    // What the flow designer hands a property page (open parameter "WFElement") and gets back on OK.
    public partial class ActivityExtend
    {
        public Activity Activity { get; set; }
        public Process Process { get; set; }
        // The bill form the flow runs on.
        public string FormId { get; set; }
        public FlowDesignContextData DesignContext { get; set; } = new FlowDesignContextData();
    }

    // The bill's fields the pickers offer (key -> caption), the condition tree, the dynamic-text variables
    // and the bill form's operations.
    public partial class FlowDesignContextData
    {
        public List<KeyValuePair<string, string>> DesignContextData { get; set; } = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> DesignContextDataForText { get; set; } = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> DesignContextHeadDataForUser { get; set; } = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> DesignContextDataForTime { get; set; } = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> DesignContextDataForDepartment { get; set; } = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> DesignContextDataForUser { get; set; } = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> DesignContextDataForOrganization { get; set; } = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> ConditionContextData { get; set; } = new List<KeyValuePair<string, string>>();
        public List<KeyValuePair<string, string>> DynamicTextData { get; set; } = new List<KeyValuePair<string, string>>();
        public List<FormOperation> FormOperations { get; set; } = new List<FormOperation>();
    }
}
