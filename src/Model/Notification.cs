/*
 * Project and task identifiers for a notice; TaskNumberWithName renders number, then " | ", then
 * name, such as "42 | Paint".
 */
using Microsoft.EntityFrameworkCore;

namespace TimeTracking.Model
{
    public class Notification
    {
        public int Id { get; set; }
        public string ProjectCode { get; set; }
        public string TaskName { get; set; }
        public string TaskNumber { get; set; }
        public string TaskNumberWithName { get { return $"{TaskNumber} | {TaskName}"; } }
    }
}
