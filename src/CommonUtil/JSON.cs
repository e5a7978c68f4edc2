using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CommonUtil
{
    /// <summary>
    /// JSON text to plain objects and back: objects become Dictionary&lt;string, object&gt;, arrays
    /// List&lt;object&gt;, whole numbers int (long when they do not fit), other numbers double.
    /// </summary>
    public static class JSON
    {
        public static string Stringify(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static object Decode(string json)
        {
            return ToPlain(JToken.Parse(json));
        }

        public static dynamic Parse(string json)
        {
            return Decode(json);
        }

        /// <summary>
        /// The default when the text is empty or is not JSON.
        /// </summary>
        public static object SafeDecode(string json, object def)
        {
            try
            {
                return string.IsNullOrEmpty(json) ? def : Decode(json);
            }
            catch (JsonException)
            {
                return def;
            }
        }

        public static T SafeDecode<T>(string json, T def)
        {
            var value = SafeDecode(json, (object)def);
            return value is T ? (T)value : def;
        }

        static object ToPlain(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
                case JTokenType.Array:
                    return token.Select(ToPlain).ToList();
                case JTokenType.Integer:
                    var l = token.Value<long>();
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
