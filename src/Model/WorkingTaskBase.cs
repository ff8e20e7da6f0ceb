/*
 * Stored row for a task in the Tasks table: the task's identity with its revision and project,
 * parent data for subtasks and tickets, classification fields, the responsible user, and local and
 * system timestamps. Every text column has a maximum length, from 32 up to 4000 for Description.
 * WorkingTask wraps a row of this type and reads these values through to it.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace TimeTracking.Model
{
    /// <summary>
    /// Id = startTimeRecordId
    /// TimeAmount = totalWorkingTime
    /// StartDateTime = taskStartTime
    /// </summary>
    public class WorkingTaskBase
    {
        /// <summary>
        /// The key is declared both by this attribute and in Context.OnModelCreating.
        /// </summary>
        [Key]
        public Int32 Id { get; set; }
        public Int32 TaskId { get; set; }
        [MaxLength(256)]
        public string TaskName { get; set; }
        [MaxLength(64)]
        public string TaskNumber { get; set; }
        public Int32 RevisionId { get; set; }
        [MaxLength(32)]
        public string RevisionNumber { get; set; }
        public Int32 ProjectId { get; set; }
        [MaxLength(512)]
        public string ProjectName { get; set; }
        [MaxLength(64)]
        public string ProjectNumber { get; set; }
        [MaxLength(32)]
        public string ProjectCode { get; set; }
        /// <summary>
        /// is used only for subtask or ticket
        /// </summary>
        [MaxLength(256)]
        public string ParentTaskName { get; set; }
        /// <summary>
        /// Together with ParentTaskName, WorkingTask uses this as the displayed title for subtasks
        /// and tickets.
        /// </summary>
        [MaxLength(64)]
        public string ParentTaskNumber { get; set; }
        [MaxLength(512)]
        public string ParentProjectName { get; set; }
        [MaxLength(32)]
        public string ParentRevNumber { get; set; }
        [MaxLength(64)]
        public string Category { get; set; }
        public bool IsDelegation { get; set; }
        /// <summary>
        /// WorkingTask compares this exactly with "Subtask" and "Ticket" to choose between parent
        /// and own fields.
        /// </summary>
        [MaxLength(32)]
        public string TaskType { get; set; }
        [MaxLength(64)]
        public string Status { get; set; }
        [MaxLength(128)]
        public string Department { get; set; }
        [MaxLength(4000)]
        public string Description { get; set; }
        [MaxLength(64)]
        public string WBS { get; set; }
        [MaxLength(64)]
        public string Group { get; set; }
        [MaxLength(64)]
        public string Priority { get; set; }
        [MaxLength(64)]
        public string ProductionCell { get; set; }
        [MaxLength(64)]
        public string ResponsibilityUserCardCode { get; set; }
        public Int32 ResponsibilityUserId { get; set; }
        public bool IsGhostTask { get; set; }
        /// <summary>
        /// The setter is internal, so only code in this assembly can record the last sync time.
        /// </summary>
        public DateTime LastSyncDateTime { get; internal set; }
        public DateTime LocalCreateAt { get; set; }
        public DateTime LocalUpdateAt { get; set; }
        public DateTime SystemCreateAt { get; set; }
        public DateTime SystemUpdateAt { get; set; }
    }
}
