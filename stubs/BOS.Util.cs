// Stand-in for the host platform the plug-ins run on (not that platform): small string, object and list helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Kingdee.BOS.Util
{
    public static partial class StringUtils
    {
        public static bool EqualsIgnoreCase(this string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsEmpty(string text) { return string.IsNullOrEmpty(text); }

        public static string SubStr(string text, int start, int length, string defaultValue = "")
        {
            if (string.IsNullOrEmpty(text) || start < 0 || start >= text.Length) return defaultValue;
            return text.Substring(start, Math.Min(length, text.Length - start));
        }
    }

    public static partial class ObjectUtils
    {
        public static bool IsNullOrEmpty(this object value)
        {
            return value == null || value is DBNull || value.ToString().Length == 0;
        }

        public static bool IsNullOrEmptyOrWhiteSpace(this object value)
        {
            return value == null || value is DBNull || string.IsNullOrWhiteSpace(value.ToString());
        }

        public static string Object2String(object value)
        {
            return value == null || value is DBNull ? "" : value.ToString();
        }

        public static string GetString(object value) { return value == null ? "" : value.ToString(); }

        public static bool Object2Bool(object value) { return Object2Bool(value, false); }
        public static bool Object2Bool(object value, bool defaultValue)
        {
            if (value is bool b) return b;
            var text = value?.ToString().Trim();
            if (string.IsNullOrEmpty(text)) return defaultValue;
            if (bool.TryParse(text, out b)) return b;
            return text == "1" ? true : text == "0" ? false : defaultValue;
        }

        public static int Object2Int(object value) { return Object2Int(value, 0); }
        public static int Object2Int(object value, int defaultValue)
        {
            try { return value == null || value is DBNull || value.ToString().Trim().Length == 0 ? defaultValue : Convert.ToInt32(value); }
            catch (Exception) { return defaultValue; }
        }

        public static long Object2Int64(object value, long defaultValue)
        {
            try { return value == null || value is DBNull || value.ToString().Trim().Length == 0 ? defaultValue : Convert.ToInt64(value); }
            catch (Exception) { return defaultValue; }
        }
    }

    public static partial class ListUtils
    {
        public static bool IsEmpty<T>(this IEnumerable<T> list) { return list == null || !list.Any(); }
    }

    // Objects to and from Base64 / bytes (UTF-8 JSON underneath).
    public static partial class SerializatonUtil
    {
        public static string SerializeToBase64(object value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Kingdee.BOS.Core.DynamicForm.FormHost.JsonSettings)));
        }
    }

    public static partial class SerializationHelper
    {
        public static T DeserializeObject<T>(byte[] data)
        {
            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data), Kingdee.BOS.Core.DynamicForm.FormHost.JsonSettings);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class HotUpdateAttribute : Attribute { }
}
