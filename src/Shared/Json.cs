using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SoundReplacer.Shared
{
    /// <summary>
    /// JSON для config.json и catalog.json поверх System.Text.Json: объекты читаются в
    /// <c>Dictionary&lt;string, object&gt;</c>, массивы в <c>List&lt;object&gt;</c>, числа в double.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Returns false with a one-based line and position when the text is malformed. Null input
        /// is parsed as empty text, which also fails. Only JsonException is caught, so any other
        /// exception reaches the caller.
        /// </summary>
        public static bool TryParse(string json, out object value, out string error)
        {
            value = null;
            error = null;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json ?? string.Empty))
                    value = Convert(document.RootElement);
                return true;
            }
            catch (JsonException e)
            {
                error = string.Format(CultureInfo.InvariantCulture, "некорректный JSON: строка {0}, позиция {1}",
                    (e.LineNumber ?? 0) + 1, (e.BytePositionInLine ?? 0) + 1);
                return false;
            }
        }

        public static Dictionary<string, object> AsObject(object value)
        {
            return value as Dictionary<string, object>;
        }

        public static List<object> AsArray(object value)
        {
            return value as List<object>;
        }

        /// <summary>
        /// A null object, a missing key and a JSON null all give null.
        /// </summary>
        public static object Get(Dictionary<string, object> obj, string key)
        {
            object value;
            return obj != null && obj.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>Целое число; дробное, вне диапазона int или иного типа даёт <paramref name="fallback"/>.</summary>
        public static int GetInt(Dictionary<string, object> obj, string key, int fallback)
        {
            object value = Get(obj, key);
            // Numbers always arrive as double. So 3.0 gives 3, while 3.5, 1e10 (above
            // int.MaxValue) and the string "3" all give the fallback.
            if (value is double && (double)value == Math.Floor((double)value) && (double)value >= int.MinValue && (double)value <= int.MaxValue)
                return (int)(double)value;
            return fallback;
        }

        public static bool GetBool(Dictionary<string, object> obj, string key, bool fallback)
        {
            object value = Get(obj, key);
            return value is bool ? (bool)value : fallback;
        }

        public static double GetDouble(Dictionary<string, object> obj, string key, double fallback)
        {
            object value = Get(obj, key);
            // Any JSON number passes, whole or not; a quoted "1.5" is a string and gives the
            // fallback.
            return value is double ? (double)value : fallback;
        }

        public static string GetString(Dictionary<string, object> obj, string key, string fallback)
        {
            // A number or bool under the key gives the fallback, not its text.
            return Get(obj, key) as string ?? fallback;
        }

        public static string Serialize(object value, bool pretty)
        {
            var options = new JsonWriterOptions { Indented = pretty, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, options))
                    Write(writer, value);
                // The writer's using block ends before ToArray because disposing the writer
                // flushes its buffered bytes into the stream; reading the stream earlier could
                // return a partial array.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static object Convert(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    // Keys are compared ordinally, so "Enabled" and "enabled" are separate
                    // entries. When a key repeats, the indexer keeps the later value.
                    var obj = new Dictionary<string, object>(StringComparer.Ordinal);
                    foreach (JsonProperty property in element.EnumerateObject())
                        obj[property.Name] = Convert(property.Value);
                    return obj;
                case JsonValueKind.Array:
                    var list = new List<object>();
                    foreach (JsonElement item in element.EnumerateArray())
                        list.Add(Convert(item));
                    return list;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    // Integers above 2^53 lose precision as doubles.
                    return element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    // JSON null lands here and becomes a null entry.
                    return null;
            }
        }

        private static void Write(Utf8JsonWriter writer, object value)
        {
            // Any other type, such as long or an array, throws ArgumentException. Utf8JsonWriter
            // also throws ArgumentException for NaN or infinite float and double values, since
            // JSON has no literal for them.
            if (value == null) writer.WriteNullValue();
            else if (value is string) writer.WriteStringValue((string)value);
            else if (value is bool) writer.WriteBooleanValue((bool)value);
            else if (value is int) writer.WriteNumberValue((int)value);
            else if (value is float) writer.WriteNumberValue((float)value);
            else if (value is double) writer.WriteNumberValue((double)value);
            else if (value is Dictionary<string, object>)
            {
                writer.WriteStartObject();
                foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)value)
                {
                    writer.WritePropertyName(pair.Key);
                    Write(writer, pair.Value);
                }
                writer.WriteEndObject();
            }
            else if (value is List<object>)
            {
                writer.WriteStartArray();
                foreach (object item in (List<object>)value)
                    Write(writer, item);
                writer.WriteEndArray();
            }
            else throw new ArgumentException("тип не поддерживается в JSON: " + value.GetType().Name);
        }
    }
}
