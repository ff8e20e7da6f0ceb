/*
 * One line of a periodic time report: a header, time already counted, an optional base offset, and
 * a running segment timed from a start date. TimeAmountString adds all three; SetStartDate starts
 * or ends the running segment, and ResetStartDate restarts it at the current time.
 */
using System;

namespace TimeTracking.Model
{
    public class WorkingTimePeriodicReport
    {
        public string Header { get; set; }
        public TimeSpan TimeAmount { get; set; }//not running time.
        public string TimeAmountString
        {

            get
            {
                var total = MonthBaseTime + (TimeAmount + CurrentTimeAmount);
                var sign = "";
                // A sign is shown only when a base time is set; for example, a base of -8 h with 6
                // h 30 min worked gives total -1:30 and prints "-01:30".
                if (MonthBaseTime.Ticks != 0) { sign = total.Ticks < 0 ? "-" : "+"; }

                // Hours and minutes are printed as absolute values, because the sign is already in
                // front.
                sign += $"{Math.Abs((int)total.TotalHours):d2}";
                return $"{sign}:{Math.Abs(total.Minutes):d2}";
            }
        }

        public TimeSpan MonthBaseTime { get; set; }

        public TimeSpan CurrentTimeAmount
        {
            get
            {
                if (startDate.HasValue == false)
                {
                    return TimeSpan.Zero;
                }
                return DateTime.Now - startDate.Value;
            }
        }

        private bool isRunning = false;
        public bool IsRunning
        {
            get => isRunning;
            set
            {
                if (value != isRunning)
                {
                    isRunning = value;
                }
            }
        }

        private DateTime? startDate = null;

        public void SetStartDate(DateTime? _startDate)
        {
            // A non-null start marks the line running from that time; a null start marks it
            // stopped and clears startDate.
            IsRunning = _startDate.HasValue;
            startDate = IsRunning ? _startDate : null;
            if (!IsRunning)
            {
                TimeAmount += CurrentTimeAmount;
            }
        }

        public void ResetStartDate()
        {
            // Only a running segment is restarted; time since the old start is dropped, not added
            // to TimeAmount.
            startDate = startDate.HasValue ? DateTime.Now : null;
        }
    }
}
