/*
 * Parses JSON text into dictionaries and arrays with JavaScriptSerializer and writes them back,
 * and offers lenient getters that return the caller's default instead of throwing when a key is
 * missing, null or of the wrong type. ObjOrNull returns null for a missing nested object, and
 * every getter treats a null map as missing, so lookups can be chained, as in Str(ObjOrNull(s,
 * "primary"), "mode", "none").
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace PelnoVio
{
    /// <summary>
    /// JSON: разбор в словари и списки и запись обратно (на JavaScriptSerializer).
    /// </summary>
    public static class J
    {
        /// <summary>
        /// A new serializer is made per call; the length limit is raised to int.MaxValue so large
        /// documents are not rejected.
        /// </summary>
        static JavaScriptSerializer Js() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 }; }

        /// <summary>Объект — Dictionary&lt;string, object&gt;, массив — object[], числа — int/long/decimal.</summary>
        public static object Parse(string json) { return Js().DeserializeObject(json); }

        public static string Serialize(object value) { return Js().Serialize(value); }

        public static Dictionary<string, object> Obj(object value)
        {
            var d = value as Dictionary<string, object>;
            if (d == null) throw new FormatException("JSON: ожидался объект");
            return d;
        }

        public static Dictionary<string, object> ObjOrNull(Dictionary<string, object> map, string key)
        {
            object v;
            // A value that is present but not an object, such as an array or number, also gives
            // null.
            return map != null && map.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        /// <summary>Массив по ключу; нет ключа или не массив — пустой.</summary>
        public static IEnumerable<object> Arr(Dictionary<string, object> map, string key)
        {
            object v;
            // Strings are enumerable too, so they are excluded here to avoid yielding their
            // characters.
            if (map != null && map.TryGetValue(key, out v) && v is System.Collections.IEnumerable && !(v is string))
                foreach (object o in (System.Collections.IEnumerable)v) yield return o;
        }

        public static string Str(Dictionary<string, object> map, string key, string def)
        {
            object v;
            // Objects and arrays give the default rather than their type name from
            // Convert.ToString.
            if (map == null || !map.TryGetValue(key, out v) || v == null || v is Dictionary<string, object> || v is object[]) return def;
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static bool Bool(Dictionary<string, object> map, string key, bool def)
        {
            object v;
            if (map == null || !map.TryGetValue(key, out v) || v == null) return def;
            if (v is bool) return (bool)v;
            bool b;
            // Strings such as "True" or "false" parse regardless of case; "1" or "yes" gives the
            // default.
            return bool.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out b) ? b : def;
        }

        public static long Long(Dictionary<string, object> map, string key, long def)
        {
            object v;
            if (map == null || !map.TryGetValue(key, out v) || v == null) return def;
            try
            {
                // With NumberStyles.Number and invariant culture, "12,345" parses as 12345; any
                // parse or conversion failure gives the default.
                if (v is string) return long.Parse((string)v, NumberStyles.Number, CultureInfo.InvariantCulture);
                return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            }
            catch { return def; }
        }

        public static int Int(Dictionary<string, object> map, string key, int def)
        {
            long v = Long(map, key, def);
            // Out-of-range values give the default instead of wrapping: 3000000000 does not fit,
            // so def is returned.
            return v < int.MinValue || v > int.MaxValue ? def : (int)v;
        }

        /// <summary>Дата ISO 8601 в местном времени; пусто или ошибка — DateTime.MinValue.</summary>
        public static DateTime ParseIso(string text)
        {
            DateTime d;
            // Text without an offset is taken as UTC, then converted to local time.
            if (!string.IsNullOrEmpty(text) && DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                return d.ToLocalTime();
            return DateTime.MinValue;
        }
    }
}
