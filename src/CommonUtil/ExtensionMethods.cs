using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CommonUtil
{
    /// <summary>
    /// Loose conversions of values that come from the view, the server or JSON: null, DBNull and
    /// empty text count as zero / false; numbers may arrive as text.
    /// </summary>
    public static class ExtensionMethods
    {
        static bool IsBlank(object v)
        {
            return v == null || v is DBNull || (v is string && ((string)v).Trim().Length == 0);
        }

        public static int ToInteger(this object v)
        {
            if (IsBlank(v)) return 0;
            if (v is bool) return (bool)v ? 1 : 0;
            if (v is string) return (int)decimal.Parse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture);
            return Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        public static long ToLong(this object v)
        {
            if (IsBlank(v)) return 0;
            if (v is bool) return (bool)v ? 1 : 0;
            if (v is string) return (long)decimal.Parse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture);
            return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value under key, or def when the dictionary has no such key.
        /// </summary>
        public static object GetValue(this IDictionary<string, object> dict, string key, object def)
        {
            object v;
            return dict != null && dict.TryGetValue(key, out v) ? v : def;
        }

        /// <summary>
        /// string.Format with this text as the format: "tr[rec_id={0}]".Fmt(5).
        /// </summary>
        public static string Fmt(this string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// As ToDecimal, but a blank value or text that is no number gives def.
        /// </summary>
        public static decimal ToDecimal(this object v, decimal def)
        {
            if (IsBlank(v)) return def;
            decimal d;
            if (v is string) return decimal.TryParse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
            try { return ToDecimal(v); } catch (FormatException) { return def; } catch (InvalidCastException) { return def; }
        }

        public static decimal ToDecimal(this object v)
        {
            if (IsBlank(v)) return 0;
            if (v is bool) return (bool)v ? 1 : 0;
            if (v is string) return decimal.Parse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture);
            return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "true" and any non-zero number are true; "false", zero, blank and null are false.
        /// </summary>
        public static bool ToBool(this object v)
        {
            if (IsBlank(v)) return false;
            if (v is bool) return (bool)v;
            var s = v as string;
            if (s != null)
            {
                bool b;
                if (bool.TryParse(s.Trim(), out b)) return b;
                return s.ToDecimal() != 0;
            }
            if (v is IConvertible)
                return Convert.ToDecimal(v, CultureInfo.InvariantCulture) != 0;
            // Any other object (an element, a row) is true for being there.
            return true;
        }

        public static float ToFloat(this object v)
        {
            return (float)v.ToDecimal();
        }

        /// <summary>
        /// The last n characters (the whole text when it is shorter).
        /// </summary>
        public static string Right(this string s, int n)
        {
            return s.Length <= n ? s : s.Substring(s.Length - n);
        }

        /// <summary>
        /// The MD5 digest of the text's UTF-8 bytes, as 32 lower-case hex digits.
        /// </summary>
        public static string MD5String(this string s)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return string.Concat(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }

        public static bool IsNullOrEmpty(this string s)
        {
            return string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Whether the key names an entry of a dictionary (a decoded JSON object, a Row).
        /// </summary>
        public static bool In(this string key, object o)
        {
            var generic = o as IDictionary<string, object>;
            if (generic != null) return generic.ContainsKey(key);
            var dict = o as IDictionary;
            return dict != null && dict.Contains(key);
        }

        /// <summary>
        /// Rounded to the given digits (a negative count keeps them all); trimZeros drops trailing
        /// zeros after the point, so 1.50 gives "1.5" and 2.00 gives "2".
        /// </summary>
        public static string ToString(this decimal v, int digits, bool trimZeros = false)
        {
            var s = digits < 0 ? v.ToString(CultureInfo.InvariantCulture)
                : Math.Round(v, digits, MidpointRounding.AwayFromZero).ToString("F" + digits, CultureInfo.InvariantCulture);
            if (trimZeros && s.IndexOf('.') >= 0)
                s = s.TrimEnd('0').TrimEnd('.');
            return s;
        }

        public static bool IsNullOrEmpty<T>(this ICollection<T> c)
        {
            return c == null || c.Count == 0;
        }
    }
}
