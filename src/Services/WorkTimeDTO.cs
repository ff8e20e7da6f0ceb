using TimeTracking.Model;

namespace TimeTracking.Services;

/// <summary>
/// Request body that wraps one working time record in a working_time object.
/// </summary>
public class WorkTimeDTO
{
    public WorkTimeDTO() { }

    /// <summary>
    /// Obaleni konstruktoru s mozmou vyjimkou
    /// </summary>
    public WorkTimeDTO(WorkTime workTime) : this()
    {
        // Times are sent as local time with no offset.
        working_time = new Working_Time()
        {
            revision = workTime.RevId,
            timeAmount = workTime.TimeAmount,
            startDateTime = workTime.StartDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
            stopDateTime = workTime.StopDateTime > DateTime.MinValue ? workTime.StopDateTime.ToString("yyyy-MM-dd HH:mm:ss") : null,
            countedSeconds = workTime.CountedSeconds > 0 ? workTime.CountedSeconds : null,
            delegation = null,       // set if delegation
            manual = null,
            finished = workTime.IsStopped ? 1 : 0,  // need to be set on update
            status = workTime.FinishStatus  // need to be set on update
        };
    }

    /// <summary>
    /// Structure openapi
    /// working_time  (working_time.revision   x   working_time.timeAmount -od do  nebo  working_time.countedSeconds?)
    /// </summary>
    public Working_Time working_time { get; set; }

    public class Working_Time
    {
        /// <summary>
        /// required
        ///Type: integer
        /// </summary>
        public int revision { get; set; }

        /// <summary>
        /// required
        /// Type: integer
        /// </summary>
        public int timeAmount { get; set; }

        /// <summary>
        /// required
        /// Type: string
        /// Format: date-time
        /// </summary>
        public string startDateTime { get; set; }

        /// <summary>
        /// required
        /// Type: string
        /// Format: date-time
        /// </summary>
        public string stopDateTime { get; set; }

        /// <summary>
        /// required
        /// Type: integer
        /// </summary>
        public int? countedSeconds { get; set; }

        /// <summary>
        /// required
        /// Type: integer  nullable
        /// </summary>
        public int? delegation { get; set; }

        /// <summary>
        /// required
        /// Type: integer   nullable
        /// </summary>
        public int? manual { get; set; }

        /// <summary>
        /// required
        /// Type: integer   empty = not finished
        /// </summary>
        public int finished { get; set; }

        /// <summary>
        /// required
        /// Type: integer
        /// state code from idmState
        /// </summary>
        public int status { get; set; }
    }

    /// <summary>
    /// Flat view of a working time record, with its local and server ids.
    /// </summary>
    public class UserWorkingTimeDTO
    {
        public UserWorkingTimeDTO(WorkTime workTime)
        {
            id = workTime.Id;
            userId = workTime.UserId;
            revisionId = workTime.RevId;
            startDateTime = workTime.StartDateTime.ToString("yyyy-MM-dd HH:mm:ss");
            // Unlike WorkTimeDTO, the stop time is sent only when it is later than the start; an
            // equal or earlier stop gives null.
            stopDateTime = workTime.StopDateTime > workTime.StartDateTime ? workTime.StopDateTime.ToString("yyyy-MM-dd HH:mm:ss") : null;
            startTerminalId = workTime.StartTerminalId;
            stopTerminalId = workTime.StopTerminalId;
            timeAmount = workTime.GetTimeAmount();
            workingTimeId = workTime.ServerId;
            _finishStatus = workTime.FinishStatus;
        }

        public int id { get; set; }
        public int userId { get; set; }
        public int revisionId { get; set; }
        public string startDateTime { get; set; }
        public string stopDateTime { get; set; }
        public int? timeAmount { get; set; }
        public string startTerminalId { get; set; }
        public string stopTerminalId { get; set; }
        /// <summary>
        /// This is not a public property, so the status reaches the output only through finished.
        /// </summary>
        private readonly int _finishStatus;

        public int finished
        {
            get
            {
                // Any non-zero FinishStatus gives 1, so the exact status code is lost here.
                return _finishStatus != 0 ? 1 : 0;
            }
        }  // required
        public int? workingTimeId { get; set; }
    }
}
