// Stand-in for the host platform the plug-ins run on (not that platform): the root namespace (context, locale texts, SQL parameters).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Kingdee.BOS
{
    public partial class Context
    {
        public long UserId { get; set; }
        public string UserName { get; set; }
        public CultureInfo UserLocale { get; set; } = new CultureInfo(2052);
        public ClientType ClientType { get; set; }
    }

    public enum ClientType { Desktop, H5 }

    // Texts per language id (LCID). ToString gives the Chinese (2052) text when there is one, else the first.
    public partial class LocaleValue : Dictionary<int, string>
    {
        public const int DefaultLCID = 2052;
        public LocaleValue() { }
        public LocaleValue(string value) : this(value, DefaultLCID) { }
        public LocaleValue(string value, int lcid) { this[lcid] = value; }

        public void Add(KeyValuePair<int, string> item) { this[item.Key] = item.Value; }

        // "/2052/text/1033/text..."
        public static LocaleValue Parse(string text) { return Parse(text, null); }
        public static LocaleValue Parse(string text, string separator)
        {
            var result = new LocaleValue();
            var parts = (text ?? "").Split(new[] { string.IsNullOrEmpty(separator) ? "/" : separator }, System.StringSplitOptions.None);
            for (int i = 1; i + 1 < parts.Length; i += 2)
            {
                if (int.TryParse(parts[i], out int lcid)) result[lcid] = parts[i + 1];
            }
            return result;
        }

        public override string ToString()
        {
            if (TryGetValue(DefaultLCID, out string value) && value != null) return value;
            return this.Values.FirstOrDefault(v => v != null) ?? "";
        }

        public string ToString(CultureInfo culture)
        {
            return culture != null && TryGetValue(culture.LCID, out string value) ? value : ToString();
        }

        public static implicit operator string(LocaleValue value) { return value?.ToString(); }
    }

    public partial class KDException : System.Exception
    {
        public KDException(string code, string message) : base(message) { Code = code; }
        public string Code { get; set; }
    }

    /// <summary>
    /// Only String exists here; the platform's KDDbType also names other database types.
    /// </summary>
    public enum KDDbType { String }

    public partial class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value) { Name = name; DbType = type; Value = value; }
        public string Name { get; set; }
        public KDDbType DbType { get; set; }
        public object Value { get; set; }
    }
}
