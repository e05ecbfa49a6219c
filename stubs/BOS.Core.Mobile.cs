// Stand-in for the host platform the plug-ins run on (not that platform): members the mobile screens use on the form host's types (field defaults, form subsystem, control values).
using System.Collections.Generic;
using Kingdee.BOS.Orm;

namespace Kingdee.BOS.Core.DynamicForm
{
    public partial class FormMeta
    {
        // Field values a new record starts with (e.g. a check box's false, a combo's "").
        public Dictionary<string, object> Defaults { get; set; } = new Dictionary<string, object>();
    }
}

namespace Kingdee.BOS.Core.Metadata.FormElement
{
    public partial class Form
    {
        public string SubsysId { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm.PlugIn.ControlModel
{
    public partial class Control
    {
        public void SetValue(object value) { Record("Value", null, value); }
    }
}

namespace Kingdee.BOS.Core.Validation
{
    public partial class ValidationErrorInfo
    {
        public int RowIndex { get; set; }
    }
}

namespace Kingdee.BOS.Core.DynamicForm
{
    public partial class OperateResult
    {
        public int RowIndex { get; set; }
    }
}

namespace Kingdee.BOS.Core.Log
{
    public enum OperatingEnvironment { Mobile }

    public partial class LogObject
    {
        public string Description { get; set; }
        public OperatingEnvironment Environment { get; set; }
        public string ObjectTypeId { get; set; }
        public string OperateName { get; set; }
        public string pkValue { get; set; }
        public string SubSystemId { get; set; }
    }
}

namespace Kingdee.BOS.Core.List
{
    // The rows picked on a list form (what the list hands back to its opener).
    public partial class ListSelectedRowCollection : List<ListSelectedRow> { }

    public partial class ListSelectedRow
    {
        public string Name { get; set; }
    }
}

namespace Kingdee.BOS.Core.SqlBuilder
{
    public partial class QueryBuilderParemeter
    {
        public string FormId { get; set; }
        public List<Kingdee.BOS.Core.Metadata.SelectorItemInfo> SelectItems { get; } = new List<Kingdee.BOS.Core.Metadata.SelectorItemInfo>();
        public string FilterClauseWihtKey { get; set; }
    }
}

namespace Kingdee.BOS.Core.Metadata
{
    public partial class SelectorItemInfo
    {
        public SelectorItemInfo(string key) { Key = key; }
        public string Key { get; set; }
    }
}

namespace Kingdee.BOS.Core.Interaction
{
    public partial class RespondDataContext { }

    // What an interaction form returns: IsOK when the user went on.
    public partial class InteractionFormResult : Kingdee.BOS.Core.DynamicForm.FormResult
    {
        public InteractionFormResult(object returnData) : base(returnData) { }
        public bool IsOK { get; set; }
    }

    public static partial class InteractionUtil
    {
        // Shows the operation's interaction form; its answer (true, "OK" or "Yes" goes on) comes to the callback.
        public static void DoInteraction(Kingdee.BOS.Core.DynamicForm.IDynamicFormView view, Kingdee.BOS.Core.DynamicForm.IOperationResult result, Kingdee.BOS.Orm.OperateOption option, System.Action<Kingdee.BOS.Core.DynamicForm.FormResult, IInteractionResult, Kingdee.BOS.Orm.OperateOption> callback)
        {
            var context = result.InteractionContext;
            var parameter = new Kingdee.BOS.Core.DynamicForm.DynamicFormShowParameter { FormId = context.InteractionFormId };
            parameter.CustomParams["Message"] = context.SimpleMessage;
            view.ShowForm(parameter, r =>
            {
                var answer = System.Convert.ToString(r == null ? null : r.ReturnData);
                var ok = answer == "True" || string.Equals(answer, "OK", System.StringComparison.OrdinalIgnoreCase) || string.Equals(answer, "Yes", System.StringComparison.OrdinalIgnoreCase);
                callback(new InteractionFormResult(r == null ? null : r.ReturnData) { IsOK = ok }, null, option);
            });
        }

        // The user answered the form: the option carries that answer when the operation runs again.
        public static void RedoOperation(Kingdee.BOS.Core.DynamicForm.FormResult formResult, Kingdee.BOS.Core.DynamicForm.IOperationResult result, Kingdee.BOS.Orm.OperateOption option, System.Action<Kingdee.BOS.Core.DynamicForm.FormResult, IInteractionResult, Kingdee.BOS.Orm.OperateOption> callback)
        {
            option.GetInteractionFlag()[result.InteractionContext.InteractionFormId] = new RespondDataContext();
            callback(formResult, null, option);
        }
    }
}


namespace Kingdee.BOS.Core.DynamicForm
{
    public partial interface IDataModel
    {
        void DeleteEntryData(string entityKey);
    }

    public partial class DynamicFormModel
    {
        // Drops every row of the entry entity.
        public void DeleteEntryData(string entityKey)
        {
            var rows = GetEntityDataObject(entityKey);
            if (rows != null) rows.Clear();
        }
    }
}

namespace Kingdee.BOS.Core.Metadata.FieldElement
{
    // The bill type field as a screen reads it from a form's business info (GetBillTypeField gives a Field).
    public partial class BillTypeField
    {
        public Kingdee.BOS.Orm.Metadata.DataEntity.DynamicProperty RefIDDynamicProperty { get; set; }

        public static implicit operator BillTypeField(Field field)
        {
            return field == null ? null : new BillTypeField { RefIDDynamicProperty = new Kingdee.BOS.Orm.Metadata.DataEntity.DynamicProperty(field.PropertyName) };
        }
    }
}
