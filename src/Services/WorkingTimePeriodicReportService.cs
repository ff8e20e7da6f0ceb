using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TimeTracking.API;
using TimeTracking.Model;
using TimeTracking.Services;

namespace TimeTracking.Services
{
    /// <summary>
    /// Service for managing working time periodic reports, providing access to progress and recent task information from
    /// the Rennetia API.
    /// </summary>
    /// <remarks>Use this service to retrieve lists of work time intervals, such as 'Hours today' and 'This
    /// week', with up-to-date start dates based on currently running tasks. The service is designed for scenarios where
    /// work time reporting and monitoring are required, enabling timely access to aggregated work time data for display
    /// or further processing.</remarks>
    public class WorkingTimePeriodicReportService
    {
        private readonly RennetiaApiWrapper _rennetiaApiWrapper;
        private readonly TaskService _taskService;

        // keep the original guide list shape (5 entries: Today, This week, 1 week ago, placeholder, Hours left)
        // when the API returns 6 items, its empty placeholder value is removed
        private List<WorkingTimePeriodicReport> WorkingTimePeriodicReport = new List<WorkingTimePeriodicReport>
            {
                new WorkingTimePeriodicReport { Header = "Hours today" },
                new WorkingTimePeriodicReport { Header = "This week" },
                new WorkingTimePeriodicReport { Header = "1 week ago" },
                new WorkingTimePeriodicReport { Header = "" },                     // placeholder
                new WorkingTimePeriodicReport { Header = "Hours left" },
            };

        public WorkingTimePeriodicReportService(RennetiaApiWrapper rennetiaApiWrapper, TaskService taskService)
        {
            _rennetiaApiWrapper = rennetiaApiWrapper;
            _taskService = taskService;
        }

        /// <summary>
        /// Fills the cached report only when the API shape matches five entries; otherwise it
        /// leaves the report untouched.
        /// </summary>
        public async Task<List<WorkingTimePeriodicReport>> GetWorkingTimePeriodicReportAsync()
        {
            // Values are in seconds, as shown by the TimeSpan.FromSeconds conversions below.
            var workTimes = await _rennetiaApiWrapper.GetWorkTimeReportAsync().ConfigureAwait(false);

            // Map API mapping:
            // [20095, 11930, 36099, 0, 11930, 31430]
            // 0 Today
            // 1 This week
            // 2 1 week ago
            // 3 placeholder -> REMOVE (only if exists and we have 6 entries)
            // 4 (2 week ago)
            // 5 Hours left

            var rows = workTimes;

            // remove placeholder only when we actually have the 6-item shape (because final guide is 5 items)
            if (rows.Count == 6 && rows[3] == 0)
            {
                // Removing index 3 shifts the later values down by one, so "2 week ago" lands at 3
                // and "Hours left" at 4. This lines up both lists at five entries.
                rows.RemoveAt(3);
            }

            // maintain a pointer while assigning
            int i = 0;

            // ensure the actual guide we intend to fill matches the API assumptions
            if (rows.Count == WorkingTimePeriodicReport.Count)
            {
                // The start time is read once so that all five rows carry the same start date.
                var startTime = _taskService.GetCurrentRunningTaskStartTime();

                // 0 -> Hours today
                WorkingTimePeriodicReport[i].TimeAmount = TimeSpan.FromSeconds(rows[i]);  // assign, then increment
                // Post-increment: the start date is set on the current entry before i moves to the
                // next one.
                WorkingTimePeriodicReport[i++].SetStartDate(startTime);

                // 1 -> This week
                WorkingTimePeriodicReport[i].TimeAmount = TimeSpan.FromSeconds(rows[i]);
                WorkingTimePeriodicReport[i++].SetStartDate(startTime);

                // 2 -> 1 week ago
                WorkingTimePeriodicReport[i].TimeAmount = TimeSpan.FromSeconds(rows[i]);
                WorkingTimePeriodicReport[i++].SetStartDate(startTime);

                // 3 -> original 4 (2 week ago)
                WorkingTimePeriodicReport[i].TimeAmount = TimeSpan.FromSeconds(rows[i]);
                WorkingTimePeriodicReport[i++].SetStartDate(startTime);

                // 5 -> Hours left → MonthBaseTime is negative
                WorkingTimePeriodicReport[i].TimeAmount = TimeSpan.FromSeconds(rows[i - 1]);
                // Hours left is stored negated. With the sample array, after the placeholder is
                // removed, rows[4] is 31430, so MonthBaseTime becomes -31430 seconds.
                WorkingTimePeriodicReport[i].MonthBaseTime = TimeSpan.FromSeconds(rows[i] * -1);  // negative
                WorkingTimePeriodicReport[i++].SetStartDate(startTime);
            }

            // The same list instance is returned on every call, and its entries are overwritten in
            // place. If the row count did not match, the values from the previous call, or the
            // initial empty entries, are returned unchanged.
            return WorkingTimePeriodicReport;
        }


    }
}
