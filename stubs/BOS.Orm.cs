// Stand-in for the host platform the plug-ins run on (not that platform): data entities (property bags by key, case-insensitive) and their types.
using System;
using System.Collections.Generic;
using Kingdee.BOS.Orm.Metadata.DataEntity;

namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    public partial class DynamicObjectType
    {
        public DynamicObjectType(string name) { Name = name; }
        public string Name { get; set; }
    }
}

namespace Kingdee.BOS.Orm
{
    // Options and named variables passed along with an operation.
    public partial class OperateOption
    {
        public Dictionary<string, object> Variables { get; } = new Dictionary<string, object>();
        public Action<object> CallBackFunc { get; private set; }
        public Action<object> WfCallBackFunc { get; private set; }
        private object _funcInParameter;
        private object _wfFuncInParameter;

        public static OperateOption Create() { return new OperateOption(); }

        public OperateOption Copy()
        {
            var copy = new OperateOption { CallBackFunc = CallBackFunc, WfCallBackFunc = WfCallBackFunc, _funcInParameter = _funcInParameter, _wfFuncInParameter = _wfFuncInParameter };
            foreach (var pair in Variables) copy.Variables[pair.Key] = pair.Value;
            return copy;
        }

        public bool ContainsVariable(string name) { return Variables.ContainsKey(name); }
        public T GetVariableValue<T>(string name) { return Variables.TryGetValue(name, out object value) ? (T)value : default(T); }
        public void SetVariableValue(string name, object value) { Variables[name] = value; }

        public void SetCallBackFunc(object inParameter, Action<object> func) { _funcInParameter = inParameter; CallBackFunc = func; }
        public void SetWfCallBackFunc(object inParameter, Action<object> func) { _wfFuncInParameter = inParameter; WfCallBackFunc = func; }
        public object GetFuncInParameter() { return _funcInParameter; }
        public object GetWfFuncInParameter() { return _wfFuncInParameter; }
    }

    public static partial class OperateOptionUtils
    {
        public static void SetIgnoreWarning(this OperateOption option, bool ignore) { option.SetVariableValue("IgnoreWarning", ignore); }
        public static void SetIgnoreInteractionFlag(this OperateOption option, bool ignore) { option.SetVariableValue("IgnoreInteractionFlag", ignore); }
        public static void SetWorkflowCancelOperation(this OperateOption option, string operation) { option.SetVariableValue("WorkflowCancelOperation", operation); }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public partial class DynamicObject
    {
        public DynamicObject() : this(null) { }
        public DynamicObject(DynamicObjectType type) { DynamicObjectType = type; }

        public DynamicObjectType DynamicObjectType { get; set; }

        public Dictionary<string, object> Values { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string key]
        {
            get { return key != null && Values.TryGetValue(key, out object value) ? value : null; }
            set { Values[key] = value; }
        }

    }

    public partial class DynamicObjectCollection : List<DynamicObject>
    {
        public DynamicObjectCollection() { }
        public DynamicObjectCollection(DynamicObjectType itemType, object parent = null)
        {
            DynamicCollectionItemPropertyType = itemType;
            Parent = parent;
        }

        public DynamicObjectType DynamicCollectionItemPropertyType { get; set; }
        public object Parent { get; set; }
    }
}
