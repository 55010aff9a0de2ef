// Stand-in of the host framework (UC.Common): the extension methods that the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace UC.Common.Extensions
{
    public static class Extensions
    {
        public static string ToBase64(this string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        public static NameValueCollection AddInline(this NameValueCollection collection, string key, string value)
        {
            collection.Add(key, value);
            return collection;
        }

        public static string ToKeyValueString(this NameValueCollection collection, string separator) =>
            string.Join(separator, collection.AllKeys.SelectMany(key => collection.GetValues(key)
                .Select(value => HttpUtility.UrlEncode(key) + "=" + HttpUtility.UrlEncode(value))));

        public static void ThrowIfNull(this object value, string name)
        {
            if (value == null)
                throw new ArgumentNullException(name);
        }

        public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);

        public static bool SplitEmailString(this string text, out string user, out string domain)
        {
            var parts = text?.Split('@');
            var valid = parts?.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0;
            user = valid ? parts[0] : null;
            domain = valid ? parts[1] : null;
            return valid;
        }

        public static string StripPrefix(this string text, string prefix, StringComparison comparison) =>
            text.StartsWith(prefix, comparison) ? text.Substring(prefix.Length) : text;

        public static string SplitLeft(this string text, string separator)
        {
            var index = text.IndexOf(separator, StringComparison.Ordinal);
            return index < 0 ? text : text.Substring(0, index);
        }

        public static IEnumerable<T> ToEnumerableWithNullCheck<T>(this IEnumerable<T> items) => items ?? Enumerable.Empty<T>();

        public static T Cast<T>(this object value) => (T)value;

        /// <summary>
        /// Strict: an empty text, a text that is no JSON, or JSON with a member that the type
        /// lacks gives false and null.
        /// </summary>
        public static bool TryDeserializeJson(this string text, Type type, out object obj)
        {
            obj = null;
            if (string.IsNullOrEmpty(text))
                return false;
            try
            {
                obj = JsonConvert.DeserializeObject(text, type,
                    new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
            }
            catch (JsonException)
            {
                obj = null;
            }
            return obj != null;
        }
    }
}
