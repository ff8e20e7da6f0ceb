/*
 * Lets System.Text.Json read and write optional times of day as text.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TimeTracking.Model.Converter
{
    /// <summary>
    /// TimeOnly? from "HH:mm" or "HH:mm:ss"; null or empty text gives null.
    /// </summary>
    public class TimeOnlyNullableConverter : JsonConverter<TimeOnly?>
    {
        /// <summary>
        /// Tried in this order; "HH" takes two digits, 00 to 23.
        /// </summary>
        private static readonly string[] Formats = { "HH:mm", "HH:mm:ss" };

        public override TimeOnly? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;
            var text = reader.GetString();
            // Only these two forms are accepted, so "9:30" or "09:30 " throws FormatException.
            return string.IsNullOrWhiteSpace(text) ? null : TimeOnly.ParseExact(text, Formats, CultureInfo.InvariantCulture);
        }

        public override void Write(Utf8JsonWriter writer, TimeOnly? value, JsonSerializerOptions options)
        {
            // Seconds are always written, so "09:30" read in goes back out as "09:30:00".
            if (value.HasValue)
                writer.WriteStringValue(value.Value.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            else
                writer.WriteNullValue();
        }
    }
}
