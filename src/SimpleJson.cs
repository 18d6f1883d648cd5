/*
 * Small JSON reading and writing for the hand-built messages and files (host config, share offers,
 * the archive index): ParseObj turns text into dictionaries, lists, strings, doubles and bools;
 * Str, Int, Bool and Arr read one typed value with the caller's default; AppendStr writes a
 * quoted, escaped string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace LannoDor
{
    internal static class SimpleJson
    {
        /// <summary>Null for text that is not a JSON object.</summary>
        internal static Dictionary<string, object> ParseObj(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(text);
                return Convert(doc.RootElement) as Dictionary<string, object>;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static object Convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new Dictionary<string, object>();
                    foreach (JsonProperty p in e.EnumerateObject()) obj[p.Name] = Convert(p.Value);
                    return obj;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (JsonElement item in e.EnumerateArray()) list.Add(Convert(item));
                    return list;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number: return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }

        internal static string Str(Dictionary<string, object> o, string key, string fallback)
            => o != null && o.TryGetValue(key, out object v) && v is string s ? s : fallback;

        /// <summary>A number is rounded to the nearest whole one; anything else gives the default.</summary>
        internal static int Int(Dictionary<string, object> o, string key, int fallback)
            => o != null && o.TryGetValue(key, out object v) && v is double d && Math.Abs(d) < int.MaxValue ? (int)Math.Round(d) : fallback;

        internal static bool Bool(Dictionary<string, object> o, string key, bool fallback)
            => o != null && o.TryGetValue(key, out object v) && v is bool b ? b : fallback;

        internal static List<object> Arr(Dictionary<string, object> o, string key)
            => o != null && o.TryGetValue(key, out object v) ? v as List<object> : null;

        internal static void AppendStr(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
