/*
 * One break entry deserialized from JSON; every field is nullable, and the date and time fields
 * are read by custom converters instead of the default parsing.
 */
using System;
using System.Text.Json.Serialization;
using TimeTracking.Model.Converter;

namespace TimeTracking.Model
{
    public class WorkBreak
    {
        public int? day { get; set; }
        [JsonConverter(typeof(NullableDateTimeConverter))]
        public DateTime? start { get; set; }
        [JsonConverter(typeof(NullableDateTimeConverter))]
        public DateTime? end { get; set; }
        public int? timeAmount { get; set; }
        [JsonConverter(typeof(TimeOnlyNullableConverter))]
        public TimeOnly? breakStartTime { get; set; }
    }
}
