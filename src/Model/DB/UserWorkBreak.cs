using System;

namespace TimeTracking.Model.DB
{
    /// <summary>
    /// A user's work break as synced from the server; TimeAmount is in seconds and BreakStartTime
    /// is "HH:mm".
    /// </summary>
    public class UserWorkBreak
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public int? Day { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public int? TimeAmount { get; set; }
        public string BreakStartTime { get; set; }
        public DateTime LastSyncDateTime { get; set; }
    }
}
