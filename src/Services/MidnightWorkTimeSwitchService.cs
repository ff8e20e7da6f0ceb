/*
 * Quartz job that finds the logged-in user's running task and passes it to
 * WorkingTimeService.StartAndStopTaskAsync, together with its elapsed whole seconds and the
 * midnight flag.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;
using Quartz;
using TimeTracking.Helpers;

namespace TimeTracking.Services {
    /// <summary>
    /// Quartz will not run two instances of this job definition at the same time.
    /// </summary>
    [DisallowConcurrentExecution]
    public class MidnightWorkTimeSwitchService : IJob {
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<MidnightWorkTimeSwitchService> _logger;
        private readonly TaskService _taskService;
        private readonly WorkingTimeService _workingTimeService;
         
        public string CurrentTaskTitle { get; set; }
        public DateTime CurrentTaskStartDate { get; set; }
        public bool IsDelegation { get; set; }

        public MidnightWorkTimeSwitchService(AppStateEventHelper appStateService, ILogger<MidnightWorkTimeSwitchService> logger, 
            TaskService taskService, WorkingTimeService workingTimeService) {
            _appStateService = appStateService;
            _logger = logger;
              _taskService = taskService;
            _logger.LogInformation("MidnightWorkTimeSwitchService config");

            _workingTimeService = workingTimeService;
        }

        /// <summary>
        /// Explicit interface implementation, reached only through IJob; the bool result is dropped
        /// by returning the Task&lt;bool&gt; as a plain Task.
        /// </summary>
        Task IJob.Execute(IJobExecutionContext context) {
            _logger.LogInformation("Run ContractorExporter JOB");
            return GuardMidnightWorkingTime();
        }

        /// <summary>
        /// Switches the logged-in user's running task over midnight: it is stopped at 23:59:59 and
        /// started again at 00:00:00. Returns whether a task was switched.
        /// </summary>
        async Task<bool> GuardMidnightWorkingTime() {
            // Without a login or a user object nothing is switched and the method reports false.
            if (!_appStateService.IsUserLogin || _appStateService.User == null) {
                return false;
            }
            // Only the first running task in the list is switched, and any other running tasks are
            // left as they are.
            var runningTask = (await _taskService.GetTasksForUserAsync()).FirstOrDefault(t => t.IsRunning);
            if (runningTask == null) {
                return false;
            }
            _logger.LogInformation($"Midnight switch of task {runningTask.TaskId} for user {_appStateService.User.UserId}");
            // The int cast truncates elapsed time to whole seconds, so 3725.9 s becomes 3725.
            await _workingTimeService.StartAndStopTaskAsync(runningTask, (int)runningTask.CurrentTimeAmount.TotalSeconds, atMidnight: true);
            return true;
        }

    
    

    
        public void Dispose() {
        }
    }
}
