using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Licensing
{
    /// <summary>
    /// Read-only view of one parsed JSON object. Every getter falls back to its default when the
    /// key is missing or holds another type, and GetObject gives an empty object rather than null,
    /// so lookups can be chained.
    /// </summary>
    public sealed class JsonObject
    {
        private readonly IDictionary<string, object> values;

        public JsonObject(IDictionary<string, object> values)
        {
            this.values = values ?? new Dictionary<string, object>();
        }

        public IEnumerable<string> Keys
        {
            get { return this.values.Keys; }
        }

        public bool HasValue(string key)
        {
            return this.GetValue(key) != null;
        }

        public object GetValue(string key)
        {
            object value;
            return this.values.TryGetValue(key, out value) ? value : null;
        }

        public string GetString(string key, string defaultValue)
        {
            return this.GetValue(key) as string ?? defaultValue;
        }

        public bool GetBool(string key, bool defaultValue)
        {
            object value = this.GetValue(key);
            return value is bool flag ? flag : defaultValue;
        }

        public long GetLong(string key, long defaultValue)
        {
            // The serializer reads whole numbers as int, long or decimal.
            object value = this.GetValue(key);
            return value is int || value is long || value is decimal ? Convert.ToInt64(value) : defaultValue;
        }

        public int GetInt(string key, int defaultValue)
        {
            object value = this.GetValue(key);
            return value is int number ? number : defaultValue;
        }

        public JsonObject GetObject(string key)
        {
            return new JsonObject(this.GetValue(key) as IDictionary<string, object>);
        }

        /// <summary>
        /// The string items of an array; a missing key, another type or non-string items give an
        /// empty list or are left out.
        /// </summary>
        public IReadOnlyList<string> GetStringList(string key)
        {
            object value = this.GetValue(key);
            return value is IEnumerable items && !(value is string) ? items.OfType<string>().ToList() : new List<string>();
        }

        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>(this.values);
        }
    }

    /// <summary>
    /// JSON text to and from objects through the framework's serializer.
    /// </summary>
    internal static class JsonCodec
    {
        /// <summary>
        /// Null for empty or invalid text and for any JSON value that is not an object; never
        /// throws.
        /// </summary>
        public static JsonObject Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            try
            {
                IDictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(text) as IDictionary<string, object>;
                return root == null ? null : new JsonObject(root);
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public static string Serialize(Dictionary<string, object> values)
        {
            return new JavaScriptSerializer().Serialize(values);
        }
    }

    /// <summary>
    /// The canonical text of a ticket's claims: compact JSON with the keys of every object in
    /// ordinal order, so the same claims always give the same bytes whatever order they arrived in.
    /// </summary>
    internal static class JsonWriter
    {
        /// <exception cref="NotSupportedException">A value is not a JSON string, number, boolean,
        /// null, object or array.</exception>
        public static string Serialize(Dictionary<string, object> values)
        {
            return new JavaScriptSerializer().Serialize(Canonical(values));
        }

        private static object Canonical(object value)
        {
            switch (value)
            {
                case null:
                case string _:
                case bool _:
                case int _:
                case long _:
                case decimal _:
                case double _:
                    return value;
                case IDictionary<string, object> map:
                    SortedDictionary<string, object> sorted = new SortedDictionary<string, object>(StringComparer.Ordinal);
                    foreach (KeyValuePair<string, object> pair in map)
                    {
                        sorted[pair.Key] = Canonical(pair.Value);
                    }
                    return sorted;
                case IEnumerable items:
                    return items.Cast<object>().Select(Canonical).ToList();
                default:
                    throw new NotSupportedException(value.GetType().FullName);
            }
        }
    }
}
