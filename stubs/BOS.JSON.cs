// Stand-in for the host platform the plug-ins run on (not that platform): JSON arrays and objects sent to the client.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Kingdee.BOS.JSON
{
    public partial class JSONArray : List<object> { }

    public partial class JSONObject : Dictionary<string, object>
    {
        public void Put(string key, object value) { this[key] = value; }
    }

    public static partial class KDObjectConverter
    {
        public static string SerializeObject(object value) { return JsonConvert.SerializeObject(value); }
    }
}
