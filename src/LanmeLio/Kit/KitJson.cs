using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace LanmeLio.Kit {
    /// <summary>
    /// A JSON object to write. Entries are only ever added, never removed, so the Dictionary
    /// enumerates (and Json.Serialize writes) them in the order added.
    /// </summary>
    internal sealed class JsonObject : Dictionary<string, object> {
    }

    internal static class Json {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Objects come back as Dictionary&lt;string, object&gt;, arrays as object[], numbers as
        /// int, long, decimal or double. Text that is not JSON throws FormatException.
        /// </summary>
        public static object Parse(string text) {
            try {
                return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text);
            } catch (Exception e) when (e is ArgumentException || e is InvalidOperationException) {
                throw new FormatException("Not valid JSON: " + e.Message, e);
            }
        }

        public static string Serialize(object value, bool indented) {
            var sb = new StringBuilder();
            Write(sb, value, indented, 0);
            return sb.ToString();
        }

        public static double? Num(IDictionary<string, object> j, string key) {
            object v;
            if (!j.TryGetValue(key, out v)) return null;
            // Mono's decimal-to-double conversion can miss by one bit; the text reads back exactly.
            if (v is decimal m) return double.Parse(m.ToString(C), C);
            if (v is int || v is long || v is double) return Convert.ToDouble(v, C);
            return null;
        }

        public static string Str(IDictionary<string, object> j, string key) {
            object v;
            return j.TryGetValue(key, out v) ? v as string : null;
        }

        public static bool Bool(IDictionary<string, object> j, string key) {
            object v;
            return j.TryGetValue(key, out v) && v is bool b && b;
        }

        public static IEnumerable<object> Arr(object o, string key) {
            var j = o as IDictionary<string, object>;
            object v;
            if (j != null && j.TryGetValue(key, out v) && v is object[] a) return a;
            return new object[0];
        }

        private static void Write(StringBuilder sb, object v, bool indented, int depth) {
            if (v == null) sb.Append("null");
            else if (v is string s) WriteString(sb, s);
            else if (v is bool b) sb.Append(b ? "true" : "false");
            else if (v is double x) sb.Append(x.ToString("R", C));
            else if (v is int || v is long) sb.Append(Convert.ToString(v, C));
            else if (v is IDictionary d) {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in d) {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indented, depth + 1);
                    WriteString(sb, (string)e.Key);
                    sb.Append(indented ? ": " : ":");
                    Write(sb, e.Value, indented, depth + 1);
                }
                if (!first) NewLine(sb, indented, depth);
                sb.Append('}');
            } else if (v is IEnumerable list) {
                sb.Append('[');
                bool first = true;
                foreach (object item in list) {
                    if (!first) sb.Append(',');
                    first = false;
                    NewLine(sb, indented, depth + 1);
                    Write(sb, item, indented, depth + 1);
                }
                if (!first) NewLine(sb, indented, depth);
                sb.Append(']');
            } else throw new ArgumentException("Json can't write a " + v.GetType().Name);
        }

        private static void NewLine(StringBuilder sb, bool indented, int depth) {
            if (indented) sb.Append('\n').Append(' ', depth * 2);
        }

        private static void WriteString(StringBuilder sb, string s) {
            sb.Append('"');
            foreach (char c in s) {
                switch (c) {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", C));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
