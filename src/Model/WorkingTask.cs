/*
 * Wraps a stored WorkingTaskBase to add live time tracking for display. Finished time accumulates
 * in TotalTimeAmount, while the running segment is measured from startDate to the current local
 * time, and the display strings add the two. Setting IsRunning to false folds the running segment
 * into the total and clears startDate; setting it to true starts a new segment now.
 * SetStartDateAndIsRunning resumes from a known start instead, and the shadow properties read
 * straight through to BaseTask.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TimeTracking.Model
{
    public class WorkingTask
    {
        /// <summary>
        /// Matching against these is exact and case-sensitive, so a TaskType of "subtask" does not
        /// count as a child item.
        /// </summary>
        private readonly List<string> SubTaskTypes = new List<string> { "Subtask", "Ticket" };
        public WorkingTaskBase BaseTask { get; set; }
        public TimeSpan TotalTimeAmount { get; set; } = TimeSpan.Zero;
        private bool isRunning = false;
        /// <summary>
        /// Null means no segment is running; CurrentTimeAmount, StartTimeString and the display
        /// strings all read it.
        /// </summary>
        public DateTime? startDate = null;

        public WorkingTask(WorkingTaskBase baseTask)
        {
            // A null base task is rejected at once, because every shadow property below
            // dereferences BaseTask.
            BaseTask = baseTask ?? throw new ArgumentNullException("baseTask");
        }

        public WorkingTask(WorkingTaskBase baseTask, DateTime? startDateTime)
        {
            BaseTask = baseTask ?? throw new ArgumentNullException("baseTask");
            // With a null start the task stays stopped; with a value it is marked running from
            // that moment, so time already elapsed shows at once.
            SetStartDateAndIsRunning(startDateTime);
        }

        #region [BaseTask shadow properties]
        /// <summary>
        /// Each property reads BaseTask on every access, so changes to the base task show up
        /// without copying, and none can be set here.
        /// </summary>
        public Int32 Id { get => BaseTask.Id; }
        public Int32 TaskId { get => BaseTask.TaskId; }
        public string TaskName { get => BaseTask.TaskName; }
        public string TaskNumber { get => BaseTask.TaskNumber; }
        public Int32 RevisionId { get => BaseTask.RevisionId; }
        public string RevisionNumber { get => BaseTask.RevisionNumber; }
        public Int32 ProjectId { get => BaseTask.ProjectId; }
        public string ProjectName { get => BaseTask.ProjectName; }
        public string ProjectNumber { get => BaseTask.ProjectNumber; }
        public string ProjectCode { get => BaseTask.ProjectCode; }
        public string ParentTaskName { get => BaseTask.ParentTaskName; }
        public string ParentTaskNumber { get => BaseTask.ParentTaskNumber; }
        public string ParentProjectName { get => BaseTask.ParentProjectName; }
        public string ParentRevNumber { get => BaseTask.ParentRevNumber; }
        public string Category { get => BaseTask.Category; }
        public bool IsDelegation { get => BaseTask.IsDelegation; }
        public string TaskType { get => BaseTask.TaskType; }
        public string Status { get => BaseTask.Status; }
        public string Department { get => BaseTask.Department; }
        public string Description { get => BaseTask.Description; }
        public string WBS { get => BaseTask.WBS; }
        public string Group { get => BaseTask.Group; }
        public string Priority { get => BaseTask.Priority; }
        public string ProductionCell { get => BaseTask.ProductionCell; }
        public string ResponsibilityUserCardCode { get => BaseTask.ResponsibilityUserCardCode; }
        public Int32 ResponsibilityUserId { get => BaseTask.ResponsibilityUserId; }
        public DateTime LastSyncDateTime { get => BaseTask.LastSyncDateTime; }
        public DateTime LocalCreateAt { get => BaseTask.LocalCreateAt; }
        public DateTime LocalUpdateAt { get => BaseTask.LocalUpdateAt; }
        public DateTime SystemCreateAt { get => BaseTask.SystemCreateAt; }
        public DateTime SystemUpdateAt { get => BaseTask.SystemUpdateAt; }
        public bool IsGhostTask { get => BaseTask.IsGhostTask; }
        #endregion

        #region new
        public string TaskNumberWithName
        {
            get
            {
                if (IsSubtaskOrTicket)
                {
                    // Subtasks and tickets show their parent's number and name with their own
                    // revision; for example, parent "P-7", revision "B" and parent name "Frame"
                    // give "P-7 B | Frame".
                    return $"{BaseTask.ParentTaskNumber} {BaseTask.RevisionNumber} | {BaseTask.ParentTaskName}";
                }
                else
                {
                    return $"{BaseTask.TaskNumber} {BaseTask.RevisionNumber} | {BaseTask.TaskName}";
                }
            }
        }

        public string TotalTimeAmountString
        {
            get
            {
                // Total plus the running segment as hours:minutes; hours come from truncated
                // TotalHours, so 1 day 2 h 5 min shows "26:05" and seconds are dropped.
                return $"{(int)(TotalTimeAmount + CurrentTimeAmount).TotalHours:d2}:" +
                $"{(TotalTimeAmount + CurrentTimeAmount).Minutes:d2}";
            }
        }

        public string StartTimeString
        {
            get
            {
                // Returns an empty string rather than null when nothing is running, so callers
                // always get text.
                if (startDate.HasValue == false)
                {
                    return string.Empty;
                }
                return startDate.Value.ToString("HH:mm:ss");
            }
        }
        public bool IsSubtask
        {
            get
            {
                // A null TaskType gives false rather than throwing, and string.Equals is ordinal,
                // so case must match.
                return BaseTask.TaskType?.Equals("Subtask") ?? false;
            }
        }
        public bool IsTicket
        {
            get
            {
                return BaseTask.TaskType?.Equals("Ticket") ?? false;
            }
        }

        public string CurrentTimeAmountString
        {
            get
            {
                // Shows only the running segment as hh:mm:ss; for example, 90061 seconds shows
                // "25:01:01".
                return $"{(int)CurrentTimeAmount.TotalHours:d2}:" +
                $"{CurrentTimeAmount.Minutes:d2}:" +
                $"{CurrentTimeAmount.Seconds:d2}";
            }
        }

        public TimeSpan CurrentTimeAmount
        {
            get
            {
                if (startDate.HasValue == false)
                {
                    return TimeSpan.Zero;
                }
                // Uses the local clock, so the value grows on every read while running; a start in
                // the future gives a negative span.
                return DateTime.Now - startDate.Value;
            }
        }

        public bool IsRunning
        {
            get => isRunning;
            set
            {
                // Only a real change starts or stops counting, so setting the same value twice
                // neither restarts the segment nor adds time twice.
                if (value != isRunning)
                {
                    isRunning = value;
                    SetWorkingTimeCounting(value);
                }
            }
        }

        public bool IsSubtaskOrTicket
        {
            get
            {
                // A null TaskType becomes an empty string, which is not in the list, so the result
                // is false.
                return SubTaskTypes.Contains(BaseTask.TaskType ?? string.Empty);
            }
        }
        

        private void SetWorkingTimeCounting(bool isRunning)
        {
            //stop counting and save totalTimeAmount. Than can be saved to DB
            if (!isRunning && startDate.HasValue)
            {
                // The segment must be added before startDate is cleared, because afterwards
                // CurrentTimeAmount would be zero.
                TotalTimeAmount += CurrentTimeAmount;
            }
            // Starting always uses the current time, which discards any earlier start.
            startDate = isRunning ? DateTime.Now : null;
        }

        public void SetStartDateAndIsRunning(DateTime? _startDate)
        {
            // A null start leaves both startDate and isRunning as they were, so a task that is
            // already running stays running.
            if (!_startDate.HasValue)
            {
                return;
            }
            startDate = _startDate;
            // Writes the field directly, bypassing the IsRunning setter, so no new segment starts
            // and no time is added.
            isRunning = true;
        }

        public DateTime? GetStartDateForTimeCounting()
        {
            // Null when no segment is running.
            return startDate;
        }

        #endregion

        public void StopTimeCounting()
        {
            // Adds the running time and clears the start before IsRunning is set; the setter then
            // finds no start date, so nothing is added twice.
            TotalTimeAmount += CurrentTimeAmount;
            startDate = null;
            IsRunning = false;
        }
    }
}
