using System;
using System.Text.Json.Serialization;
using TimeTracking.Model.Converter;

namespace TimeTracking.Model
{
    /// <summary>
    /// Parsed from JSON through the custom converter, not by default property mapping.
    /// </summary>
    [JsonConverter(typeof(ServerDateTimeConverter))]
    /// <summary>
    /// This is used for parsing DateTime from server. 
    /// </summary>
    public class ServerDateTime
    {
        #region [Properties]
        /// <summary>
        /// Server time that was downloaded last time.
        /// </summary>
        public DateTime? ServerLastDateTime { get; private set; }
        /// <summary>
        /// Internal time, when was downloaded server date time.
        /// </summary>
        public DateTime? DownloadedAt { get; private set; }
        /// <summary>
        /// TimeOffset between last downloaded server time and internal app time.
        /// </summary>
        public TimeSpan TimeOffset { get; private set; }
        /// <summary>
        /// TimeOffset in seconds
        /// </summary>
        public double TimeDiff { get; private set; }
        #endregion

        /// <summary>
        /// OK init
        /// </summary>
        /// <param name="_serverDateTime"></param>
        public ServerDateTime(DateTime _serverDateTime)
        {
            ServerLastDateTime = _serverDateTime;
            // Offset is server time minus local time at download, so local time plus the offset
            // gives server time; if the server is 30 s ahead, TimeDiff is 30.
            DownloadedAt = DateTime.Now;
            TimeOffset = ServerLastDateTime.Value - DownloadedAt.Value;
            TimeDiff = TimeOffset.TotalSeconds;
        }
        /// <summary>
        /// Try convert string to server
        /// </summary>
        /// <param name="_serverDateTime"></param>
        public ServerDateTime(string _serverDateTime)
        {
            // Uses the current culture and throws FormatException on unreadable text.
            ServerLastDateTime = DateTime.Parse(_serverDateTime);
            DownloadedAt = DateTime.Now;
            TimeOffset = ServerLastDateTime.Value - DownloadedAt.Value;
            TimeDiff = TimeOffset.TotalSeconds;
        }

        #region [Operators and methods]

        public static ServerDateTime Parse(string input)
        {
            return new ServerDateTime(input);
        }
        public bool IsEmpty
        {
            // True when no value is set or the value is DateTime.MinValue.
            get => ServerLastDateTime.HasValue ? ServerLastDateTime.GetValueOrDefault() == DateTime.MinValue : true;
        }

        //Own ToString()
        public override string ToString()
        {
            // The download-time format holds literal spaces, so it prints like "2024 - 01 - 02 10:
            // 05: 07".
            return $"Server time: {ServerLastDateTime.GetValueOrDefault().ToString("yyyy-MM-dd HH:mm:ss")}, " +
                $"download at {DownloadedAt.GetValueOrDefault().ToString("yyyy - MM - dd HH: mm: ss")}, " +
                $"offset [sec]: {TimeDiff}";
        }

        #endregion
    }
}
