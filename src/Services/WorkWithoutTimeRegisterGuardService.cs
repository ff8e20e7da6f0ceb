using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Timers;
using TimeTracking.Helpers;
using TimeTracking.Model;

namespace TimeTracking.Services
{
    public class WorkWithoutTimeRegisterGuardService : IDisposable
    {
        private ElectronNET.API.BrowserWindow _guardWindow;
        readonly private AppStateEventHelper _appStateService;
        readonly ILogger<WorkWithoutTimeRegisterGuardService> _logger;
        readonly MessageWindowFactory _messageWindowFactory;
        readonly double timerTime;
        private System.Timers.Timer _timer = new System.Timers.Timer { AutoReset = false };

        public WorkWithoutTimeRegisterGuardService(AppStateEventHelper appStateService, ILogger<WorkWithoutTimeRegisterGuardService> logger, MessageWindowFactory messageWindowFactory)
        {
            _appStateService = appStateService;
            _logger = logger;
            timerTime = 300000; // set by default to 5 min.
#if !DEBUG
            timerTime = 45 * 60 * 1000; // 45 min.
#endif
            _logger.LogInformation("WorkWithoutTimeRegisterGuardService config");
            _timer.Elapsed += GuardWindowTimerElapsed;
            _timer.Interval = timerTime;
            _appStateService.OnIsWorkTimeCountingChanged += AppStateService_OnIsWorkTimeCountingChanged;
            AppStateService_OnIsWorkTimeCountingChanged();
            _messageWindowFactory = messageWindowFactory;
        }

        private bool IsUserLogIn { get => _appStateService.IsUserLogin; }

        private void AppStateService_OnIsWorkTimeCountingChanged()
        {
            if (IsUserLogIn && !_appStateService.IsWorkTimeCounting)
            {
                _logger.LogInformation("Start WorkWithoutTimeRegisterGuardService timer");
                _timer.Enabled = true;
                //restart timer, if counting was stopped previously.
                _timer.Interval = timerTime;
                _timer.Stop();
                _timer.Start();
            }
            else
            {
                _logger.LogInformation("STOP WorkWithoutTimeRegisterGuardService timer");
                _timer.Enabled = false;
                _timer.Stop();
            }
        }

        private async void GuardWindowTimerElapsed(object sender, ElapsedEventArgs e)
        {
            _timer.Stop();
            if (_appStateService.IsWorkTimeCounting || !IsUserLogIn)
            {
                return;
            }

            if (_guardWindow == null)
            {
                Startup.Window.Restore();//window firstly should be restored. Because if created in minimized status it won't be restored.
                _logger.LogInformation("SHOW WorkWithoutTimeRegisterGuardService window");
                _guardWindow = await _messageWindowFactory.CreateWindowAsync("WorkWithoutTimeRegisterGuard");
            }

            _timer.Start();
        }

        public void CloseGuardWindow()
        {
            _logger.LogInformation("close WorkWithoutTimeRegisterGuardService window");
            if (_guardWindow != null)
            {
                _guardWindow.Destroy();
                if (_guardWindow != null)
                {
                    _guardWindow = null;
                }
            }

            if (_timer != null)
            {
                _timer.Stop();
                _timer.Start();
            }
        }

        public void Dispose()
        {
            CloseGuardWindow();
            _timer.Stop();
            _timer.Dispose();// properly disposed when application is closed
        }
    }
}
