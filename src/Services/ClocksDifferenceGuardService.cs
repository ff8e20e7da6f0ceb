/*
 * Arms a one-shot timer while a logged-in user is not counting work time, and stops it in every
 * other state. The work-time-counting change handler decides on the timer. CloseGuardWindow clears
 * the shown task data, destroys the guard window if one is open, and then restarts the countdown.
 * Dispose closes the window first and only then stops and disposes the timer.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;
using timers = System.Timers;

namespace TimeTracking.Services {
    public class ClocksDifferenceGuardService : IDisposable {

        /// <summary>
        /// With AutoReset false the timer elapses once per Start, so each re-arm needs an explicit
        /// Stop and Start.
        /// </summary>
        private readonly timers.Timer _timer = new timers.Timer { AutoReset = false };
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<ClocksDifferenceGuardService> _logger;
        private readonly WorkingTimeService _workingTimeService;
         
        private readonly AuthenticationStateProvider _apiAuthenticationStateProvider;
        private readonly TaskService _taskService;
        public string CurrentTaskTitle { get; set; }
        public DateTime? CurrentTaskStartDate { get; set; }
        public bool HasWorkTimeFinished { get; set; }
        /// <summary>
        /// Non-null while a guard window is open; CloseGuardWindow destroys it and clears the
        /// reference.
        /// </summary>
        private BrowserWindow _guardWindow;
        private bool inprocess;
        private readonly double timerTime;

        public ClocksDifferenceGuardService(AppStateEventHelper appStateService, ILogger<ClocksDifferenceGuardService> logger, WorkingTimeService workingTimeService, TaskService taskService) {
            _appStateService = appStateService;
            _logger = logger;
            _workingTimeService = workingTimeService;
            _taskService = taskService;
            Console.WriteLine("ClocksDifferenceGuardService C O N S T R U C T O R");
        }

        private void _appStateService_OnChangedDateTimeAlert() {
            // Blocks the calling thread until FireWindow's task completes.
            FireWindow().Wait();
        }

        private bool IsUserLogIn => _appStateService.IsUserLogin;

        private void AppStateService_OnIsWorkTimeCountingChanged() {
            if (IsUserLogIn && !_appStateService.IsWorkTimeCounting) {
                _logger.LogInformation("Start ClocksDifferenceGuardService timer");
                _timer.Enabled = true;
                _timer.Interval = timerTime;
                // Stop then Start begins a fresh countdown of the full interval even when the
                // timer was already running.
                _timer.Stop();
                _timer.Start();
            } else {
                _logger.LogInformation("STOP ClocksDifferenceGuardService timer");

                _timer.Enabled = false;
                _timer.Stop();
            }
        }


        
        private async Task FireWindow() {
        }

        public void CloseGuardWindow() {
            _logger.LogInformation("close ClocksDifferenceGuardService window");

            if (_guardWindow != null) {
                HasWorkTimeFinished = false;
                CurrentTaskStartDate = null;
                CurrentTaskTitle = string.Empty;

                _guardWindow.Destroy();
                if (_guardWindow != null) {
                    _guardWindow = null;
                }
            }
            // The timer is re-armed whether or not a window was open, so every close starts a new
            // countdown.
            _timer.Stop();
            _timer.Start();
        }

        public void Dispose() {
            CloseGuardWindow();
            // CloseGuardWindow has just restarted the timer, so it is stopped again before
            // disposal.
            _timer.Stop();
            _timer.Dispose();
        }

     
    }
}
