/*
 * Plain property bags for a working task and a list of tasks paired with a server time. The only
 * computed member, GetSystemUpdateAt, returns the later of the two update timestamps, falling back
 * to whichever one is set.
 */
using System;
using TimeTracking.Model;

namespace TimeTracking.Services
{
    public class WorkingTaskDTO
    {
        public int taskId { get; set; }
        public string taskNumber { get; set; }
        public string taskName { get; set; }
        /// <summary>
        /// Nullable but defaulted to 0, so it is null only when set to null explicitly.
        /// </summary>
        public int? isDelegation { get; set; } = 0;
        public int revisionId { get; set; }
        public string revisionNumber { get; set; }
        public string projectName { get; set; }
        public string projectFullName { get; set; }
        /// <summary>
        /// Nullable but defaulted to 0, so it is null only when set to null explicitly.
        /// </summary>
        public int? projectId { get; set; } = 0;
        public object? projectSubName { get; set; }
        public object? workingTime { get; set; }
        public string parentTaskName { get; set; }
        public string parentTaskNumber { get; set; }
        public string parentProjectName { get; set; }
        public string parentRevNumber { get; set; }
        public string taskType { get; set; }
        public string category { get; set; }
        public string type { get; set; }
        public string department { get; set; }
        public string group { get; set; }
        public string wbs { get; set; }
        public string? priorityName { get; set; }
        public object priorityColor { get; set; }
        public object priorityArrangement { get; set; }
        public string? ResponsibilityUserCardCode { get; set; }
        public int? ResponsibilityUserId { get; set; }
        public string status { get; set; } = null!;
        public bool statusFinish { get; set; }
        public string? description { get; set; }
        public DateTime SystemCreateAt { get; set; }
        public DateTime? SystemUpdateAt { get; set; }
        public DateTime? TaskUpdateAt { get; set; }
        /// <summary>
        /// Picks the later timestamp: System 10:00 and Task 09:00 give 10:00, System 08:00 and Task
        /// 09:00 give 09:00, a null TaskUpdateAt gives SystemUpdateAt, and both null give null.
        /// </summary>
        public DateTime? GetSystemUpdateAt => SystemUpdateAt != null && TaskUpdateAt != null && SystemUpdateAt.Value > TaskUpdateAt.Value ? SystemUpdateAt : TaskUpdateAt ?? SystemUpdateAt;
        /// <summary>
        /// Starts as an empty list, so reading it needs no null check unless it is set to null.
        /// </summary>
        public List<int> coworkers { get; set; } = new List<int> { };
        public bool? ghostTask { get; set; } = false;
    }

    /// <summary>
    /// Groups the task list with a ServerDateTime value.
    /// </summary>
    public class WorkingTaskDTORoot
    {
        public List<WorkingTaskDTO> tasks { get; set; }
        public ServerDateTime ServerDateTime { get; set; }
    }
}
