using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;
using Quartz;
using TimeTracking.Helpers;

namespace TimeTracking.Services {
    /// <summary>
    /// Quartz will not run two instances of this job at the same time.
    /// </summary>
    [DisallowConcurrentExecution]
    public class MidnigthWorkTimeSchitchService : IJob {
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<MidnigthWorkTimeSchitchService> _logger;
        private readonly TaskService _taskService;
        private readonly WorkingTimeService _workingTimeService;
         
        public string CurrentTaskTitle { get; set; }
        public DateTime CurrentTaskStartDate { get; set; }
        public bool IsDelegation { get; set; }

        public MidnigthWorkTimeSchitchService(AppStateEventHelper appStateService, ILogger<MidnigthWorkTimeSchitchService> logger, 
            TaskService taskService, WorkingTimeService workingTimeService) {
            _appStateService = appStateService;
            _logger = logger;
              _taskService = taskService;
            _logger.LogInformation("MidnigthWorkTimeSchitchService config");

            _workingTimeService = workingTimeService;
        }

        /// <summary>
        /// Implemented explicitly, so it is reachable only through IJob, which is how the scheduler
        /// calls it.
        /// </summary>
        Task IJob.Execute(IJobExecutionContext context) {
            _logger.LogInformation("Run ContractorExporter JOB");
            return GuardMidnigthWorkingTime();
        }

        /// <summary>
        /// Switches the logged-in user's running task over midnight: it is stopped at 23:59:59 and
        /// started again at 00:00:00. Returns whether a task was switched.
        /// </summary>
        async Task<bool> GuardMidnigthWorkingTime() {
            if (!_appStateService.IsUserLogin || _appStateService.User == null) {
                return false;
            }
            var runningTask = (await _taskService.GetTasksForUserAsync()).FirstOrDefault(t => t.IsRunning);
            if (runningTask == null) {
                return false;
            }
            _logger.LogInformation($"Midnight switch of task {runningTask.TaskId} for user {_appStateService.User.UserId}");
            await _workingTimeService.StartAndStopTaskAsync(runningTask, (int)runningTask.CurrentTimeAmount.TotalSeconds, atMidnight: true);
            return true;
        }

    
    

    
        public void Dispose() {
        }
    }
}
