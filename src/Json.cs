using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace AdminIN
{
    // JSON in and out, on the framework's JavaScriptSerializer. Every reader answers null for
    // a value that is missing or of another type, so callers test one thing.
    internal static class Json
    {
        public static IDictionary<string, object> Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try { return Serializer().DeserializeObject(json) as IDictionary<string, object>; }
            catch (Exception) { return null; }
        }

        public static string Str(IDictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v as string : null;
        }

        public static bool? Bool(IDictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || !(v is bool)) return null;
            return (bool)v;
        }

        public static long? Long(IDictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            // The serializer gives int, long or decimal for numbers; a fraction is not a long.
            if (v is int || v is long) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            if (v is decimal && decimal.Truncate((decimal)v) == (decimal)v
                && (decimal)v >= long.MinValue && (decimal)v <= long.MaxValue) return (long)(decimal)v;
            return null;
        }

        public static List<string> Strings(IDictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v)) return null;
            IEnumerable items = v as IEnumerable;
            if (items == null || v is string) return null;
            List<string> list = new List<string>();
            foreach (object item in items)
            {
                string s = item as string;
                if (s == null) return null;
                list.Add(s);
            }
            return list;
        }

        public static IDictionary<string, object> Obj(IDictionary<string, object> d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) ? v as IDictionary<string, object> : null;
        }

        public static string Write(object o) { return Serializer().Serialize(o); }

        public static string Iso(DateTime t)
        {
            return t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        public static bool TryIso(string s, out DateTime utc)
        {
            utc = DateTime.MinValue;
            if (string.IsNullOrEmpty(s)) return false;
            DateTime t;
            // Without an offset or a Z the time is taken as UTC, as Iso writes it.
            if (!DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t)) return false;
            utc = DateTime.SpecifyKind(t, DateTimeKind.Utc);
            return true;
        }

        private static JavaScriptSerializer Serializer()
        {
            // The default 2 MB cap would refuse an updated program sent as base64.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }
    }
}
