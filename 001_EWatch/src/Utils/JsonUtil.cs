using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EWatch.Utils
{
    /// <summary>
    /// JSON helpers over Newtonsoft.Json's JToken.
    /// </summary>
    public static class JsonUtil
    {
        /// <summary>
        /// Parses JSON text; null when the text is no valid JSON.
        /// </summary>
        public static object Parse(string json)
        {
            try
            {
                return JToken.Parse(json);
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }

        /// <summary>
        /// Fills the target's properties from the JSON object's properties.
        /// </summary>
        public static object Get(object json, object target)
        {
            return Get(json, target.GetType(), target);
        }

        /// <summary>
        /// Fills the target, or a new instance of the type when target is null, from the JSON object's
        /// properties, names matched without case.
        /// </summary>
        public static object Get(object json, Type type, object target)
        {
            target = target ?? Activator.CreateInstance(type);
            foreach (JProperty property in ((JObject)json).Properties())
            {
                PropertyInfo info = type.GetProperty(property.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (info != null && info.CanWrite)
                {
                    object value = property.Value is JValue jValue ? jValue.Value : property.Value.ToString(Formatting.None);
                    info.SetValue(target, value == null ? null : Util.Convert(value, info.PropertyType));
                }
            }
            return target;
        }

        public static object GetObject(object json, string name)
        {
            return (json as JObject)?[name];
        }

        public static object GetObject(object json, int index)
        {
            return ((JArray)json)[index];
        }

        public static IEnumerable<string> GetPropertyNames(object json)
        {
            return ((JObject)json).Properties().Select(x => x.Name);
        }

        public static int GetCount(object json)
        {
            return ((JArray)json).Count;
        }

        /// <summary>
        /// An array entry that is no JSON object, e.g. a string used as a comment.
        /// </summary>
        public static bool IsComment(object json)
        {
            return !(json is JObject);
        }

        /// <summary>
        /// The property's value as text (numbers too); null when absent.
        /// </summary>
        public static string GetString(object json, string name)
        {
            JToken token = (json as JObject)?[name];
            return token == null || token.Type == JTokenType.Null ? null : token.ToString();
        }

        public static object GetArray(object json, string name)
        {
            return (json as JObject)?[name] as JArray;
        }

        public static string ObjectToString(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
