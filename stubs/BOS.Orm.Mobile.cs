// Stand-in for the host platform the plug-ins run on (not that platform): members the mobile screens use on data entities and operation options.
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Core.Interaction;

namespace Kingdee.BOS.Orm
{
    public static partial class OperateOptionUtils
    {
        public static bool GetIgnoreWarning(this OperateOption option)
        {
            return option.ContainsVariable("IgnoreWarning") && option.GetVariableValue<bool>("IgnoreWarning");
        }

        // The interaction forms the user already answered, by form id.
        public static Dictionary<string, RespondDataContext> GetInteractionFlag(this OperateOption option)
        {
            if (!option.ContainsVariable("InteractionFlag")) option.SetVariableValue("InteractionFlag", new Dictionary<string, RespondDataContext>());
            return option.GetVariableValue<Dictionary<string, RespondDataContext>>("InteractionFlag");
        }
    }
}

namespace Kingdee.BOS.Orm.DataEntity
{
    public partial class DynamicObject
    {
        // The value of the index-th property, in the order the properties were set.
        public object this[int index] { get { return Values.Values.ElementAt(index); } }
    }
}


namespace Kingdee.BOS.Orm.Metadata.DataEntity
{
    public partial class DynamicProperty
    {
        public DynamicProperty(string name) { Name = name; }
        public string Name { get; set; }

        // The record's value of the property; for a reference, the id of the record it refers to.
        public object GetValue(Kingdee.BOS.Orm.DataEntity.DynamicObject data)
        {
            var value = data[Name];
            var reference = value as Kingdee.BOS.Orm.DataEntity.DynamicObject;
            return reference == null ? value : reference["Id"];
        }
    }
}
