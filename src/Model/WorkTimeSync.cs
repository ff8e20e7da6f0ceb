/*
 * A work-time record with sync bookkeeping: it has the same identity, terminals and
 * second-truncated times as WorkTime, and adds whether it was synced, when it was last synced, and
 * any error from a failed attempt. Unlike in WorkTime, IsStopped here is a stored property set
 * separately from FinishStatus.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TimeTracking.Model
{
    public class WorkTimeSync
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
                // The same truncation as in WorkTime applies: 08:15:30.999 is stored as 08:15:30.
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
        public bool IsSynced { get; set; }
        /// <summary>
        /// It is Count time.
        /// In time of working on task this should be false (0). When need to stop working than this should be true (1).
        /// </summary>
        public bool IsStopped { get; internal set; } = false;
        public DateTime LastSyncDateTime { get; internal set; }
        public int FinishStatus { get; internal set; } = 0;
        /// <summary>
        /// HasErrorDuringSync and ErrorMsgOnSync together record a failed attempt; the message is
        /// capped at 512 characters.
        /// </summary>
        public bool HasErrorDuringSync { get; set; } = false;
        [MaxLength(512)]
        public string ErrorMsgOnSync { get; set; }
    }
}
