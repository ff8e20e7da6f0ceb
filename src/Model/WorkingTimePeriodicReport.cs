using System;

namespace TimeTracking.Model
{
    /// <summary>
    /// Time total for one report period, with an optional base for the month and a running part.
    /// </summary>
    public class WorkingTimePeriodicReport
    {
        public string Header { get; set; }
        public TimeSpan TimeAmount { get; set; }//not running time.
        public string TimeAmountString
        {

            get
            {
                // A sign is shown only when a month base is set; base -2 h with 1 h 30 min worked
                // gives "-00:30".
                var pom = MonthBaseTime + (TimeAmount + CurrentTimeAmount);
                var znak = "";
                if (MonthBaseTime.Ticks != 0) { znak = pom.Ticks < 0 ? "-" : "+"; }

                // The sign is set apart so that negative hours and minutes both print without a
                // minus of their own.
                znak += $"{Math.Abs((int)pom.TotalHours):d2}";
                return $"{znak}:{Math.Abs(pom.Minutes):d2}";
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

        private bool isRuning = false;
        public bool IsRunning
        {
            get => isRuning;
            set
            {
                if (value != isRuning)
                {
                    isRuning = value;
                }
            }
        }

        private DateTime? startDate = null;

        /// <summary>
        /// A null start stops the report; the start is cleared before the running time is added.
        /// </summary>
        public void SetStartDate(DateTime? _startDate)
        {
            IsRunning = _startDate.HasValue;
            startDate = IsRunning ? _startDate : null;
            if (!IsRunning)
            {
                TimeAmount += CurrentTimeAmount;
            }
        }

        public void ResetStartDate()
        {
            // Moves a running start to now, without adding the time elapsed so far to TimeAmount.
            startDate = startDate.HasValue ? DateTime.Now : null;
        }
    }
}
