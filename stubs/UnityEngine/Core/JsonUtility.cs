// Stand-in for the Unity engine: JsonUtility with Unity's field rules. Serialized are the public and
// [SerializeField] fields (not static, readonly or [NonSerialized]) of primitive, string, enum (as a
// number), [Serializable] class/struct, array and List<T> types. Properties and dictionaries are not.
// A UnityEngine.Object reference is written as its name; an asset that Resources reads from JSON
// gets for such a name the placeholder asset of that type (Resources.Placeholder).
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
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint ? 0 : -1);
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                    // A T derived from UnityEngine.Object is created with Activator and filled
                    // here, whereas Unity's FromJson accepts only plain classes and structs and
                    // throws for MonoBehaviour or ScriptableObject types.
                    return (T)ReadObject(doc.RootElement, typeof(T), false);
                }
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        /// <summary>Sets an asset's fields from its JSON, where a name in an Object field names a placeholder asset.</summary>
        internal static void FromJsonOverwriteAsset(string json, object asset)
        {
            using (JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true }))
                Overwrite(doc.RootElement, asset, true);
        }

        static FieldInfo[] Fields(Type type)
        {
            if (s_Fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            fields = chain.SelectMany(t => t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .OrderBy(f => f.MetadataToken))
                .Where(f => (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Supported(f.FieldType))
                .ToArray();
            s_Fields[type] = fields;
            return fields;
        }

        static bool Supported(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t)) return true;
            Type element = ElementType(t);
            if (element != null) return ElementType(element) == null && Supported(element);
            return IsSerializableClass(t);
        }

        static bool IsSerializableClass(Type t) =>
            t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !typeof(Object).IsAssignableFrom(t)
            && !typeof(IEnumerable).IsAssignableFrom(t) && t.Namespace != "System" && t.Namespace?.StartsWith("System.") != true;

        /// <summary>The element type of T[] or List&lt;T&gt;; null for anything else.</summary>
        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        static void NewLine(StringBuilder sb, int indent)
        {
            if (indent < 0) return;
            sb.Append('\n').Append(' ', indent * 4);
        }

        static void WriteObject(StringBuilder sb, object obj, int indent, int depth = 0)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, indent < 0 ? -1 : indent + 1);
                WriteString(sb, f.Name);
                sb.Append(indent < 0 ? ":" : ": ");
                WriteValue(sb, f.GetValue(obj), f.FieldType, indent < 0 ? -1 : indent + 1, depth);
            }
            if (!first) NewLine(sb, indent);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object value, Type type, int indent, int depth)
        {
            if (type == typeof(string)) WriteString(sb, (string)value ?? "");
            else if (typeof(Object).IsAssignableFrom(type)) WriteString(sb, value is Object o && o ? o.name : "");
            else if (type == typeof(bool)) sb.Append((bool)value ? "true" : "false");
            else if (type.IsEnum) sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            else if (type.IsPrimitive) sb.Append(Convert.ToString(value is char ch ? (int)ch : value, CultureInfo.InvariantCulture));
            else if (ElementType(type) is Type element)
            {
                sb.Append('[');
                int n = 0;
                if (value != null)
                    foreach (object item in (IEnumerable)value)
                    {
                        if (n++ > 0) sb.Append(',');
                        NewLine(sb, indent < 0 ? -1 : indent + 1);
                        WriteValue(sb, item, element, indent < 0 ? -1 : indent + 1, depth);
                    }
                if (n > 0) NewLine(sb, indent);
                sb.Append(']');
            }
            else if (depth >= 10) sb.Append("{}");
            else WriteObject(sb, value ?? Activator.CreateInstance(type, true), indent, depth + 1);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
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

        static object ReadObject(JsonElement e, Type type, bool assets) => Overwrite(e, Activator.CreateInstance(type, true), assets);

        static object Overwrite(JsonElement e, object obj, bool assets)
        {
            foreach (FieldInfo f in Fields(obj.GetType()))
                if (e.TryGetProperty(f.Name, out JsonElement v) && TryRead(v, f.FieldType, assets, out object value))
                    f.SetValue(obj, value);
            return obj;
        }

        /// <summary>Reads a value of the given type; a JSON value of another kind leaves the field as it was.</summary>
        static bool TryRead(JsonElement e, Type type, bool assets, out object value)
        {
            value = null;
            switch (e.ValueKind)
            {
                case JsonValueKind.String:
                    if (assets && typeof(Object).IsAssignableFrom(type))
                    {
                        value = Resources.Placeholder(type, e.GetString());
                        return true;
                    }
                    if (type != typeof(string)) return false;
                    value = e.GetString();
                    return true;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (type != typeof(bool)) return false;
                    value = e.GetBoolean();
                    return true;
                case JsonValueKind.Number:
                    if (type.IsEnum) value = Enum.ToObject(type, e.TryGetInt64(out long l) ? l : (long)e.GetDouble());
                    else if (type == typeof(float) || type == typeof(double)) value = Convert.ChangeType(e.GetDouble(), type, CultureInfo.InvariantCulture);
                    else if (type == typeof(char)) value = (char)e.GetInt32();
                    else if (type.IsPrimitive && type != typeof(bool))
                        value = Convert.ChangeType(e.TryGetInt64(out long n) ? n : (long)e.GetDouble(), type, CultureInfo.InvariantCulture);
                    else if (type == typeof(string)) value = e.GetRawText();
                    else return false;
                    return true;
                case JsonValueKind.Array:
                    Type element = ElementType(type);
                    if (element == null) return false;
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                    foreach (JsonElement item in e.EnumerateArray())
                        list.Add(TryRead(item, element, assets, out object v) ? v : Default(element));
                    if (type.IsArray)
                    {
                        Array array = Array.CreateInstance(element, list.Count);
                        list.CopyTo(array, 0);
                        value = array;
                    }
                    else value = list;
                    return true;
                case JsonValueKind.Object:
                    if (type.IsPrimitive || type == typeof(string) || ElementType(type) != null || typeof(Object).IsAssignableFrom(type)) return false;
                    value = ReadObject(e, type, assets);
                    return true;
                default:
                    return false;
            }
        }

        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : null;
    }
}
