// Stand-in for Unity's JsonUtility: public and [SerializeField] fields by exact name, unknown keys
// ignored, missing keys keep the field's default. Not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        /// <summary>
        /// A field whose type is a custom class is taken here even when that class lacks
        /// [Serializable], whereas Unity's JsonUtility skips such fields.
        /// </summary>
        private static IEnumerable<FieldInfo> Fields(Type type) =>
            type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))));

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            try
            {
                using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                return Read(doc.RootElement, type, Activator.CreateInstance(type));
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        private static object Read(JsonElement element, Type type, object existing = null)
        {
            if (element.ValueKind == JsonValueKind.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
            if (type == typeof(bool)) return element.ValueKind == JsonValueKind.True || (element.ValueKind == JsonValueKind.Number && element.GetDouble() != 0);
            if (type.IsEnum) return Enum.ToObject(type, element.GetInt64());
            if (type.IsPrimitive || type == typeof(decimal))
                return Convert.ChangeType(element.ValueKind == JsonValueKind.String ? double.Parse(element.GetString(), CultureInfo.InvariantCulture) : element.GetDouble(), type, CultureInfo.InvariantCulture);
            if (type.IsArray)
                return ToArray(element, type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in element.EnumerateArray()) list.Add(Read(item, type.GetGenericArguments()[0]));
                return list;
            }
            object target = existing ?? Activator.CreateInstance(type);
            if (element.ValueKind != JsonValueKind.Object) return target;
            foreach (var field in Fields(type))
            {
                if (!element.TryGetProperty(field.Name, out var value)) continue;
                field.SetValue(target, Read(value, field.FieldType, field.FieldType.IsValueType ? null : field.GetValue(target)));
            }
            return target;
        }

        private static Array ToArray(JsonElement element, Type elementType)
        {
            var items = element.EnumerateArray().Select(e => Read(e, elementType)).ToArray();
            var array = Array.CreateInstance(elementType, items.Length);
            for (int i = 0; i < items.Length; i++) array.SetValue(items[i], i);
            return array;
        }

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            Write(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object value, bool pretty, int depth)
        {
            switch (value)
            {
                // A null field is written as null here. Unity never writes null for a field of a
                // [Serializable] class and writes an object with default values instead.
                case null: sb.Append("null"); return;
                case string s: sb.Append(JsonSerializer.Serialize(s, new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping })); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                case float f: sb.Append(f.ToString("R", CultureInfo.InvariantCulture)); return;
                case double d: sb.Append(d.ToString("R", CultureInfo.InvariantCulture)); return;
                case Enum e: sb.Append(Convert.ToInt64(e)); return;
                case IFormattable n when value.GetType().IsPrimitive: sb.Append(n.ToString(null, CultureInfo.InvariantCulture)); return;
            }
            string indent = pretty ? "\n" + new string(' ', 4 * (depth + 1)) : "";
            string close = pretty ? "\n" + new string(' ', 4 * depth) : "";
            if (value is IList list)
            {
                sb.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(indent);
                    Write(sb, list[i], pretty, depth + 1);
                }
                sb.Append(list.Count > 0 ? close : "").Append(']');
                return;
            }
            sb.Append('{');
            bool first = true;
            foreach (var field in Fields(value.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append(indent).Append('"').Append(field.Name).Append(pretty ? "\": " : "\":");
                Write(sb, field.GetValue(value), pretty, depth + 1);
            }
            sb.Append(first ? "" : close).Append('}');
        }
    }
}
