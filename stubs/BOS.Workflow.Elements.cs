// Stand-in for the host platform the plug-ins run on (not that platform): workflow elements (activities, process, arguments, expressions).
using System;
using System.Collections.Generic;
using System.Globalization;
using Kingdee.BOS.Workflow.ActionEvents;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.Workflow.Elements
{
    public partial class Activity
    {
        public int ActivityId { get; set; }
        public LocaleValue DisplayName { get; set; }
        public LocaleValue Description { get; set; }
        public RuleExpression PreCondition { get; set; }
        public RuleExpression PostCondition { get; set; }
        // The form parameters passed in and out of the node (name -> source).
        public Dictionary<string, string> InOutModel { get; set; } = new Dictionary<string, string>();
        public List<ActionEvent> ActionEvents { get; set; } = new List<ActionEvent>();
    }

    public partial class StartActivity : Activity { }

    public partial class InvokeOperationActivity : Activity { }

    public partial class ManualOperationActivity : Activity
    {
        public bool CanTerminate { get; set; }
        public bool CanReject { get; set; }
        public bool CanSpecifyNext { get; set; }
        public bool CanSave { get; set; }
    }

    public partial class ActionEvent
    {
        public LocaleValue DisplayName { get; set; }
        public LocaleValue Description { get; set; }
        // Who takes part (receives the task or the message), as the designer lists them.
        public string Participants { get; set; }
    }

    public partial class Process
    {
        public bool AutoExecute { get; set; }
        public bool AutoExecuteSponsor { get; set; }
        public bool CanDefineIdVisible { get; set; }
    }

    // An entry or exit condition of a node.
    public partial class RuleExpression
    {
        public string Text { get; set; }
    }

    public partial class ConstStorage
    {
        public ConstStorage(object value) { Value = value; }
        public object Value { get; set; }
        public object GetValue() { return Value; }
    }

    public partial class ConstExpression
    {
        public ConstStorage ConstStorage { get; set; }
    }

    // An argument of an element; in a scenario file it is written as its constant value.
    [JsonConverter(typeof(InArgumentConverter))]
    public partial class InArgument<T>
    {
        public ConstExpression Expression { get; set; }

        public TValue GetConstValue<TValue>()
        {
            var storage = Expression?.ConstStorage;
            if (storage == null) return default(TValue);
            if (!(storage.Value is TValue)) storage.Value = ConstStorageConvert.To(storage.Value, typeof(TValue));
            return (TValue)storage.Value;
        }

        public void SetConstValue<TValue>(TValue value)
        {
            Expression = new ConstExpression { ConstStorage = new ConstStorage(value) };
        }
    }

    public static partial class ConstStorageConvert
    {
        public static object To(object value, Type type)
        {
            if (value == null || (value is string s && s.Length == 0 && type != typeof(string)))
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (type.IsEnum) return value is string text ? Enum.Parse(type, text, true) : Enum.ToObject(type, Convert.ToInt64(value));
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(type)) return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return JToken.FromObject(value).ToObject(type);
        }

        // An InArgument<T> (argumentType) holding value, converted to T.
        public static object NewArgument(Type argumentType, object value)
        {
            var argument = Activator.CreateInstance(argumentType);
            var storage = new ConstStorage(To(value, argumentType.GetGenericArguments()[0]));
            argumentType.GetProperty("Expression").SetValue(argument, new ConstExpression { ConstStorage = storage });
            return argument;
        }
    }

    public partial class InArgumentConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(InArgument<>);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            return ConstStorageConvert.NewArgument(objectType, serializer.Deserialize(reader, objectType.GetGenericArguments()[0]));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var expression = (ConstExpression)value.GetType().GetProperty("Expression").GetValue(value);
            serializer.Serialize(writer, expression?.ConstStorage?.Value);
        }
    }

    public static partial class WFDynamicFormConst
    {
        public const string ConditionalExpression = "WF_D_ConditionalExpression";
    }

    public static partial class ActivityUtils
    {
        // Gives an activity the action its kind carries.
        public static void AddActions(Activity activity)
        {
            if (activity is StartActivity) activity.ActionEvents.Add(new OriginatorModifyAction());
        }
    }
}
