// Stand-in for the Unity engine: JsonUtility, reading and writing the public fields of [Serializable] types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        private static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            var target = Activator.CreateInstance(type, true);
            Fill(target, doc.RootElement);
            return target;
        }

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj);
            return sb.ToString();
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only public fields are kept, so a private field marked [SerializeField] is
                    // neither read nor written here, unlike Unity, which serializes such fields.
                    if (!f.IsPublic || f.IsInitOnly || f.GetCustomAttribute<NonSerializedAttribute>() != null) continue;
                    if (!Supported(f.FieldType)) continue;
                    yield return f;
                }
            }
        }

        private static bool Supported(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t == typeof(decimal)) return true;
            // Nested containers such as a List of Lists or a jagged array pass this check and are
            // read and written here, though Unity's serializer does not handle nested container
            // types.
            if (t.IsArray) return t.GetArrayRank() == 1 && Supported(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Supported(t.GetGenericArguments()[0]);
            if (t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t) || t == typeof(object)) return false;
            return t.GetCustomAttribute<SerializableAttribute>(false) != null;
        }

        private static void Fill(object target, JsonElement element)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (!element.TryGetProperty(f.Name, out var value)) continue;
                try
                {
                    f.SetValue(target, Read(value, f.FieldType, f.GetValue(target)));
                }
                catch (Exception e) when (e is FormatException || e is InvalidOperationException || e is OverflowException)
                {
                }
            }
        }

        private static object Read(JsonElement value, Type type, object existing)
        {
            if (type == typeof(string))
            {
                switch (value.ValueKind)
                {
                    case JsonValueKind.String: return value.GetString();
                    case JsonValueKind.Null: return "";
                    case JsonValueKind.Number: return value.GetRawText();
                    case JsonValueKind.True: return "True";
                    case JsonValueKind.False: return "False";
                    default: return existing;
                }
            }
            if (type == typeof(bool))
            {
                if (value.ValueKind == JsonValueKind.True) return true;
                if (value.ValueKind == JsonValueKind.False) return false;
                if (value.ValueKind == JsonValueKind.Number) return value.GetDouble() != 0;
                return existing;
            }
            if (type.IsEnum)
            {
                if (value.ValueKind == JsonValueKind.Number) return Enum.ToObject(type, value.GetInt64());
                return existing;
            }
            if (type.IsPrimitive || type == typeof(decimal))
            {
                if (value.ValueKind == JsonValueKind.Number) return NumberAs(value, type);
                if (value.ValueKind == JsonValueKind.String && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    return Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
                return existing;
            }
            if (type.IsArray)
            {
                var elementType = type.GetElementType();
                if (value.ValueKind != JsonValueKind.Array) return Array.CreateInstance(elementType, 0);
                var array = Array.CreateInstance(elementType, value.GetArrayLength());
                int i = 0;
                foreach (var item in value.EnumerateArray()) array.SetValue(Read(item, elementType, Default(elementType)), i++);
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var elementType = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                if (value.ValueKind != JsonValueKind.Array) return list;
                foreach (var item in value.EnumerateArray()) list.Add(Read(item, elementType, Default(elementType)));
                return list;
            }
            var nested = Activator.CreateInstance(type, true);
            if (value.ValueKind == JsonValueKind.Object) Fill(nested, value);
            return nested;
        }

        private static object NumberAs(JsonElement value, Type type)
        {
            if (type == typeof(int)) return value.TryGetInt32(out var i) ? i : (int)value.GetDouble();
            if (type == typeof(long)) return value.TryGetInt64(out var l) ? l : (long)value.GetDouble();
            if (type == typeof(float)) return (float)value.GetDouble();
            if (type == typeof(double)) return value.GetDouble();
            if (type == typeof(decimal)) return value.GetDecimal();
            if (type == typeof(uint)) return value.GetUInt32();
            if (type == typeof(ulong)) return value.GetUInt64();
            if (type == typeof(short)) return value.GetInt16();
            if (type == typeof(ushort)) return value.GetUInt16();
            if (type == typeof(byte)) return value.GetByte();
            if (type == typeof(sbyte)) return value.GetSByte();
            if (type == typeof(char)) return (char)value.GetUInt16();
            return Convert.ChangeType(value.GetDouble(), type, CultureInfo.InvariantCulture);
        }

        private static object Default(Type type)
        {
            if (type == typeof(string)) return "";
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private static void WriteObject(StringBuilder sb, object obj)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(obj.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                WriteString(sb, f.Name);
                sb.Append(':');
                WriteValue(sb, f.GetValue(obj), f.FieldType);
            }
            sb.Append('}');
        }

        private static void WriteValue(StringBuilder sb, object value, Type type)
        {
            if (type == typeof(string)) { WriteString(sb, (string)value ?? ""); return; }
            if (type == typeof(bool)) { sb.Append((bool)value ? "true" : "false"); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            if (type == typeof(float)) { sb.Append(((float)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(double)) { sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(char)) { sb.Append((int)(char)value); return; }
            if (type.IsPrimitive || type == typeof(decimal)) { sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); return; }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (value is IEnumerable items)
                {
                    foreach (var item in items)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        WriteValue(sb, item, elementType);
                    }
                }
                sb.Append(']');
                return;
            }
            WriteObject(sb, value ?? Activator.CreateInstance(type, true));
        }

        private static void WriteString(StringBuilder sb, string s)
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
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
