/*
 * Lets System.Text.Json carry ServerDateTime values as plain date-time strings.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TimeTracking.Model.Converter
{
    /// <summary>
    /// Reads the server's date-time text through ServerDateTime.Parse and writes it back as text.
    /// </summary>
    public class ServerDateTimeConverter : JsonConverter<ServerDateTime>
    {
        public override ServerDateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var text = reader.GetString();
            // A JSON null also lands here, because GetString gives null for it, so it reads as a
            // null ServerDateTime, as blank text does.
            return string.IsNullOrWhiteSpace(text) ? null : ServerDateTime.Parse(text);
        }

        public override void Write(Utf8JsonWriter writer, ServerDateTime value, JsonSerializerOptions options)
        {
            // A null ServerLastDateTime is written as DateTime's default, "0001-01-01 00:00:00",
            // not as JSON null.
            writer.WriteStringValue(value.ServerLastDateTime.GetValueOrDefault().ToString("yyyy-MM-dd HH:mm:ss"));
        }
    }
}
