namespace TimeTracking.Services
{
    /// <summary>
    /// A working-time record as the API's fetch route returns it.
    /// </summary>
    public class WorkingTimeDTO
    {
        public int id { get; set; }
        public int userId { get; set; }
        public int revisionId { get; set; }
        public bool finished { get; set; }
        public int status { get; set; }
        public int timeAmount { get; set; }
        public ApiDateTime startDate { get; set; }
        public ApiDateTime stopDate { get; set; }

        public class ApiDateTime
        {
            public string dateTime { get; set; }
        }
    }

    /// <summary>
    /// Answer of a single work-time save.
    /// </summary>
    public class SaveStatusDTO
    {
    }
}
