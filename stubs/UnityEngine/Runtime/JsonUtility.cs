// Stands in for part of the Unity engine: JsonUtility, which serializes public and [SerializeField] fields
// (nested [Serializable] classes, arrays and lists; enums as numbers) the way Unity's serializer does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return string.Empty;
            }
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                WriteObject(writer, obj, obj.GetType(), 0);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json)
        {
            object result = FromJson(json, typeof(T));
            return result == null ? default : (T)result;
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            // This stub creates any type, including ones that derive from UnityEngine.Object.
            // Unity's FromJson throws for MonoBehaviour and ScriptableObject types and fills them
            // only through FromJsonOverwrite, which this stub lacks.
            object target = CreateInstance(type);
            ReadInto(json, target);
            return target;
        }

        private static void ReadInto(string json, object target)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, exception);
            }
            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new ArgumentException("JSON must represent an object type.");
                }
                ReadObject(document.RootElement, target, 0);
            }
        }

        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, FieldInfo[]> FieldCache =
            new System.Collections.Concurrent.ConcurrentDictionary<Type, FieldInfo[]>();

        private static FieldInfo[] SerializedFields(Type type)
        {
            return FieldCache.GetOrAdd(type, key => new List<FieldInfo>(FindSerializedFields(key)).ToArray());
        }

        private static IEnumerable<FieldInfo> FindSerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (Type current = type; current != null && current != typeof(object) && current != typeof(ValueType); current = current.BaseType)
            {
                chain.Insert(0, current);
            }
            foreach (Type current in chain)
            {
                foreach (FieldInfo field in current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute), false))
                    {
                        continue;
                    }
                    if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false))
                    {
                        continue;
                    }
                    if (!IsSerializableType(field.FieldType))
                    {
                        continue;
                    }
                    yield return field;
                }
            }
        }

        private static bool IsSerializableType(Type type)
        {
            if (IsScalar(type))
            {
                return true;
            }
            Type element = ElementType(type);
            if (element != null)
            {
                return ElementType(element) == null && IsSerializableType(element);
            }
            return IsSerializableComposite(type);
        }

        private static bool IsScalar(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string);
        }

        private static bool IsSerializableComposite(Type type)
        {
            if (type.IsAbstract || type.IsInterface || type.IsGenericTypeDefinition || type.IsPointer)
            {
                return false;
            }
            if (type.Assembly == typeof(JsonUtility).Assembly && type.IsValueType)
            {
                return true;
            }
            if (typeof(Delegate).IsAssignableFrom(type) || typeof(IDictionary).IsAssignableFrom(type))
            {
                return false;
            }
            // Fields holding a UnityEngine.Object are left out here, whereas Unity's JsonUtility
            // writes such references as an object carrying an instanceID.
            return type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(type);
        }

        private static Type ElementType(Type type)
        {
            if (type.IsArray && type.GetArrayRank() == 1)
            {
                return type.GetElementType();
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                return type.GetGenericArguments()[0];
            }
            return null;
        }

        private static object CreateInstance(Type type)
        {
            if (type == typeof(string))
            {
                return string.Empty;
            }
            return Activator.CreateInstance(type, true);
        }

        private static void WriteObject(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            writer.WriteStartObject();
            if (depth <= MaxDepth)
            {
                foreach (FieldInfo field in SerializedFields(type))
                {
                    writer.WritePropertyName(field.Name);
                    WriteValue(writer, field.GetValue(value), field.FieldType, depth + 1);
                }
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? string.Empty);
                return;
            }
            if (type.IsEnum)
            {
                writer.WriteRawValue(Convert.ToInt64(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
                return;
            }
            if (type.IsPrimitive)
            {
                WritePrimitive(writer, value, type);
                return;
            }
            Type element = ElementType(type);
            if (element != null)
            {
                writer.WriteStartArray();
                if (value is IEnumerable items && depth <= MaxDepth)
                {
                    foreach (object item in items)
                    {
                        WriteValue(writer, item, element, depth + 1);
                    }
                }
                writer.WriteEndArray();
                return;
            }
            // Unity has no null for nested classes: a missing one is written with its defaults.
            if (value == null && depth <= MaxDepth)
            {
                value = CreateInstance(type);
            }
            if (value == null)
            {
                writer.WriteStartObject();
                writer.WriteEndObject();
                return;
            }
            WriteObject(writer, value, type, depth);
        }

        private static void WritePrimitive(Utf8JsonWriter writer, object value, Type type)
        {
            switch (value)
            {
                case bool b:
                    writer.WriteBooleanValue(b);
                    break;
                case float f:
                    writer.WriteRawValue(FormatFloat(f.ToString("R", CultureInfo.InvariantCulture)));
                    break;
                case double d:
                    writer.WriteRawValue(FormatFloat(d.ToString("R", CultureInfo.InvariantCulture)));
                    break;
                case char c:
                    writer.WriteNumberValue(c);
                    break;
                default:
                    writer.WriteRawValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }

        private static string FormatFloat(string text)
        {
            // JSON has no NaN or infinity; Unity's writer gives numbers the reader can take back.
            if (text == "NaN" || text.Contains("∞") || text.Contains("Infinity"))
            {
                return "0";
            }
            return text;
        }

        private static void ReadObject(JsonElement element, object target, int depth)
        {
            Type type = target.GetType();
            foreach (FieldInfo field in SerializedFields(type))
            {
                if (!element.TryGetProperty(field.Name, out JsonElement property))
                {
                    continue;
                }
                if (TryRead(property, field.FieldType, field.GetValue(target), depth + 1, out object value))
                {
                    field.SetValue(target, value);
                }
            }
        }

        private static bool TryRead(JsonElement element, Type type, object existing, int depth, out object value)
        {
            value = null;
            if (depth > MaxDepth + 1)
            {
                return false;
            }
            if (type == typeof(string))
            {
                switch (element.ValueKind)
                {
                    case JsonValueKind.String:
                        value = element.GetString();
                        return true;
                    case JsonValueKind.Number:
                        value = element.GetRawText();
                        return true;
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        value = element.GetRawText();
                        return true;
                    default:
                        return false;
                }
            }
            if (type.IsEnum)
            {
                if (element.ValueKind == JsonValueKind.Number && TryReadNumber(element, Enum.GetUnderlyingType(type), out object number))
                {
                    value = Enum.ToObject(type, number);
                    return true;
                }
                return false;
            }
            if (type == typeof(bool))
            {
                if (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False)
                {
                    value = element.GetBoolean();
                    return true;
                }
                if (element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out double flag))
                {
                    value = flag != 0d;
                    return true;
                }
                return false;
            }
            if (type.IsPrimitive)
            {
                if (element.ValueKind == JsonValueKind.Number)
                {
                    return TryReadNumber(element, type, out value);
                }
                if (element.ValueKind == JsonValueKind.String && double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
                {
                    value = ConvertNumber(parsed, type);
                    return value != null;
                }
                return false;
            }
            Type elementType = ElementType(type);
            if (elementType != null)
            {
                if (element.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }
                var items = new List<object>();
                foreach (JsonElement item in element.EnumerateArray())
                {
                    if (TryRead(item, elementType, null, depth + 1, out object read))
                    {
                        items.Add(read);
                    }
                    else
                    {
                        items.Add(elementType == typeof(string) ? string.Empty : IsSerializableComposite(elementType) || elementType.IsValueType ? CreateInstance(elementType) : null);
                    }
                }
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(elementType, items.Count);
                    for (int i = 0; i < items.Count; i++)
                    {
                        array.SetValue(items[i], i);
                    }
                    value = array;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (object item in items)
                    {
                        list.Add(item);
                    }
                    value = list;
                }
                return true;
            }
            if (element.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            object target = existing ?? CreateInstance(type);
            ReadObject(element, target, depth);
            value = target;
            return true;
        }

        private static bool TryReadNumber(JsonElement element, Type type, out object value)
        {
            value = null;
            if (type == typeof(float) || type == typeof(double))
            {
                if (!element.TryGetDouble(out double d))
                {
                    return false;
                }
                value = type == typeof(float) ? (object)(float)d : d;
                return true;
            }
            if (element.TryGetInt64(out long whole))
            {
                value = ConvertNumber(whole, type);
                return value != null;
            }
            if (type == typeof(ulong) && element.TryGetUInt64(out ulong big))
            {
                value = big;
                return true;
            }
            if (element.TryGetDouble(out double fractional))
            {
                value = ConvertNumber(Math.Truncate(fractional), type);
                return value != null;
            }
            return false;
        }

        private static object ConvertNumber(double number, Type type)
        {
            try
            {
                if (type == typeof(float))
                {
                    return (float)number;
                }
                if (type == typeof(double))
                {
                    return number;
                }
                return Convert.ChangeType(Math.Truncate(number), type, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                return null;
            }
            catch (InvalidCastException)
            {
                return null;
            }
        }

        private static object ConvertNumber(long number, Type type)
        {
            try
            {
                if (type == typeof(char))
                {
                    return (char)number;
                }
                return Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }
            catch (OverflowException)
            {
                return null;
            }
            catch (InvalidCastException)
            {
                return null;
            }
        }
    }
}
