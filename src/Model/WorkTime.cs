/*
 * A stored work-time record that links a user, card, task and revision with its start and stop
 * terminals and times. Both times are cut to whole seconds when assigned, so stored values never
 * carry fractions of a second. IsStopped is computed from FinishStatus and has no column.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TimeTracking.Model
{
    public class WorkTime
    {
        [Key]
        public Int32 Id { get; set; }
        public Int32 RevId { get; set; }
        public Int32 TaskId { get; set; }
        public Int32 UserId { get; set; }
        [MaxLength(64)]
        public string CardCode { get; set; }
        [MaxLength(64)]
        public string StartTerminalId { get; set; }
        [MaxLength(64)]
        public string StopTerminalId { get; set; }

        private DateTime startDate;
        private DateTime stopDate;

        public DateTime StartDateTime
        {
            get
            {
                return startDate;
            }
            set
            {
                // Subtracting Ticks modulo TicksPerSecond drops the sub-second part, so
                // 10:00:05.750 becomes 10:00:05.000; AddTicks keeps the DateTime Kind.
                startDate = value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));
            }
        }
        public DateTime StopDateTime
        {
            get
            {
                return stopDate;
            }
            set
            {
                stopDate = value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));
            }
        }
        public int TimeAmount { get; set; }
        public int CountedSeconds { get; set; }

        /// <summary>
        /// Returns TimeAmount widened to int?, so the result is never null.
        /// </summary>
        public int? GetTimeAmount()
        {
            return TimeAmount;
        }
        public bool IsStartSync { get; set; }
        public bool IsStopSync { get; set; }
        public DateTime LastSyncDateTime { get; internal set; }
        /// <summary>
        /// Zero means the record is still counting; any other value makes IsStopped true.
        /// </summary>
        public int FinishStatus { get; internal set; } = 0;
        /// <summary>
        /// It is Count time.
        /// In time of working on task this should be false (0). When need to stop working than this should be true (1).
        /// </summary>
        [NotMapped]
        public bool IsStopped { get { return FinishStatus != 0; } }
        public Int32? ServerId { get; set; }
    }
}
