// Stand-in for the host platform the plug-ins run on (not that platform): reading JSON objects the mobile client and its child forms send back.
using System;
using Newtonsoft.Json.Linq;

namespace Kingdee.BOS.JSON
{
    public partial class JSONObject
    {
        public string GetString(string key)
        {
            object value;
            return TryGetValue(key, out value) && value != null ? Convert.ToString(value) : null;
        }

        // The value under the key as T (JSON read from a file is converted); false and the default when it is missing.
        public bool TryGetValue<T>(string key, T defaultValue, out T value)
        {
            object raw;
            value = defaultValue;
            if (!TryGetValue(key, out raw) || raw == null) return false;
            if (raw is T) value = (T)raw;
            else if (raw is JToken) value = ((JToken)raw).ToObject<T>();
            else value = (T)Convert.ChangeType(raw, typeof(T));
            return true;
        }
    }
}
