/*
 * Turns the server's date-time text into a DateTime? and back.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TimeTracking.Model.Converter
{
    /// <summary>
    /// DateTime? from the server's text; null or empty text gives null.
    /// </summary>
    public class NullableDateTimeConverter : JsonConverter<DateTime?>
    {
        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;
            var text = reader.GetString();
            // DateTime.Parse follows the current culture and throws FormatException on text it
            // can't read.
            return string.IsNullOrWhiteSpace(text) ? null : DateTime.Parse(text);
        }

        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            // Writes whole seconds only, so a fraction such as .250 seconds and the DateTime's
            // Kind are lost.
            if (value.HasValue)
                writer.WriteStringValue(value.Value.ToString("yyyy-MM-dd HH:mm:ss"));
            else
                writer.WriteNullValue();
        }
    }
}
