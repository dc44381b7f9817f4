// Stand-in of UnityEngine.JsonUtility: JSON of the fields Unity serializes (public and [SerializeField] fields, arrays, lists, nested [Serializable] classes and structs, enums as numbers); no properties or dictionaries; fields missing from the JSON keep their values.
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static partial class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                SkipValidation = true
            }))
                WriteObject(writer, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (type.IsAbstract || type.IsGenericTypeDefinition || typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var target = Serialization.New(type);
            Read(json, target);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            Read(json, objectToOverwrite);
        }

        static void Read(string json, object target)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                ReadObject(document.RootElement, target, 0);
            }
        }

        static void ReadObject(JsonElement element, object target, int depth)
        {
            foreach (var field in Serialization.Fields(target.GetType()))
                if (element.TryGetProperty(field.Name, out var value) && TryRead(value, field.FieldType, field.GetValue(target), depth, out var result))
                    field.SetValue(target, result);
        }

        /// <summary>
        /// One JSON value as a value of the field's type; false (the field is left alone) for null
        /// or for a value of another kind.
        /// </summary>
        static bool TryRead(JsonElement value, Type type, object current, int depth, out object result)
        {
            result = null;
            switch (value.ValueKind)
            {
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return false;
                case JsonValueKind.String:
                    if (type == typeof(string)) result = value.GetString();
                    else if (type.IsEnum && Enum.TryParse(type, value.GetString(), true, out var named)) result = named;
                    return result != null;
                case JsonValueKind.True:
                case JsonValueKind.False:
                    if (type != typeof(bool)) return false;
                    result = value.GetBoolean();
                    return true;
                case JsonValueKind.Number:
                    return TryNumber(value, type, out result);
                case JsonValueKind.Array:
                    var elementType = Serialization.ElementType(type);
                    if (elementType == null) return false;
                    var items = new ArrayList();
                    foreach (var item in value.EnumerateArray())
                        items.Add(TryRead(item, elementType, null, depth + 1, out var read) ? read
                            : Serialization.IsSerializableObject(elementType) && !elementType.IsValueType ? Serialization.New(elementType)
                            : elementType.IsValueType ? Activator.CreateInstance(elementType) : null);
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(elementType, items.Count);
                        items.CopyTo(array);
                        result = array;
                    }
                    else
                    {
                        var list = (IList)Activator.CreateInstance(type);
                        foreach (var item in items) list.Add(item);
                        result = list;
                    }
                    return true;
                case JsonValueKind.Object:
                    if (!Serialization.IsSerializableObject(type) || depth >= MaxDepth) return false;
                    var target = current ?? Serialization.New(type);
                    ReadObject(value, target, depth + 1);
                    result = target;
                    return true;
                default:
                    return false;
            }
        }

        static bool TryNumber(JsonElement value, Type type, out object result)
        {
            result = null;
            var numeric = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            if (numeric == typeof(float)) result = (float)value.GetDouble();
            else if (numeric == typeof(double)) result = value.GetDouble();
            else if (numeric == typeof(ulong))
                result = value.TryGetUInt64(out var big) ? big : (ulong)Math.Max(0, Math.Truncate(value.GetDouble()));
            else if (numeric == typeof(long) || numeric == typeof(int) || numeric == typeof(uint) || numeric == typeof(short)
                || numeric == typeof(ushort) || numeric == typeof(byte) || numeric == typeof(sbyte) || numeric == typeof(char))
            {
                long whole = value.TryGetInt64(out var exact) ? exact : (long)Math.Truncate(value.GetDouble());
                try { result = numeric == typeof(char) ? (object)checked((char)whole) : Convert.ChangeType(whole, numeric); }
                catch (OverflowException) { return false; }
            }
            else return false;
            if (type.IsEnum) result = Enum.ToObject(type, result);
            return true;
        }

        static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            writer.WriteStartObject();
            if (depth <= MaxDepth)
                foreach (var field in Serialization.Fields(type))
                {
                    writer.WritePropertyName(field.Name);
                    WriteValue(writer, field.GetValue(obj), field.FieldType, depth + 1);
                }
            writer.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string)) { writer.WriteStringValue((string)value ?? ""); return; }
            if (type == typeof(bool)) { writer.WriteBooleanValue((bool)value); return; }
            if (type == typeof(float) || type == typeof(double))
            {
                double number = Convert.ToDouble(value);
                if (double.IsFinite(number))
                {
                    if (type == typeof(float)) writer.WriteNumberValue((float)value);
                    else writer.WriteNumberValue(number);
                }
                else writer.WriteRawValue(double.IsNaN(number) ? "NaN" : number > 0 ? "Infinity" : "-Infinity", true);
                return;
            }
            if (type == typeof(ulong)) { writer.WriteNumberValue((ulong)value); return; }
            if (type.IsEnum || type.IsPrimitive) { writer.WriteNumberValue(Convert.ToInt64(value)); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                // A reference to an engine object is written as its instance id, as Unity does.
                writer.WriteStartObject();
                writer.WriteNumber("instanceID", value is Object o && o ? o.GetInstanceID() : 0);
                writer.WriteEndObject();
                return;
            }
            var elementType = Serialization.ElementType(type);
            if (elementType != null)
            {
                writer.WriteStartArray();
                if (value != null)
                    foreach (var item in (IEnumerable)value) WriteValue(writer, item, elementType, depth);
                writer.WriteEndArray();
                return;
            }
            // Unity's serializer has no null object: a missing one is written with its defaults.
            WriteObject(writer, value ?? Serialization.New(type), type, depth);
        }
    }
}
