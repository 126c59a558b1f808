using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace TelraRo
{
    /// <summary>JSON objects as dictionaries, for the service's answers and the settings files.</summary>
    internal static class Json
    {
        /// <summary>
        /// Reads a JSON object. Booleans come back as bool and numbers as int or decimal; text that
        /// is not an object gives an empty dictionary, and malformed JSON throws.
        /// </summary>
        public static IDictionary<string, object> Parse(string text)
        {
            object value = string.IsNullOrWhiteSpace(text) ? null : new JavaScriptSerializer().DeserializeObject(text);
            return value as IDictionary<string, object> ?? new Dictionary<string, object>();
        }

        public static string Serialize(IDictionary<string, object> values)
        {
            return new JavaScriptSerializer().Serialize(values);
        }

        public static string GetString(IDictionary<string, object> dict, string key, string fallback)
        {
            object v;
            if (dict != null && dict.TryGetValue(key, out v) && v != null)
                return Convert.ToString(v, CultureInfo.InvariantCulture);
            return fallback;
        }
    }
}
