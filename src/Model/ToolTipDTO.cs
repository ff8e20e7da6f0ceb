/*
 * Carries one task's project code, revision, task name, subtask and category text for display.
 */
namespace TimeTracking.Model
{
    public class ToolTipDTO
    {
        public string ProjectCode { get; set; }
        public string RevisionNumber { get; set; }
        public string TaskName { get; set; }
        public string SubTask { get; set; }
        public string Category { get; set; }
    }
}
