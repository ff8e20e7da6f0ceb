/*
 * Opens at most one StartCountingConfirmationMessage window through MessageWindowFactory, first
 * restoring the main window and storing the task's title, its start date and the current user
 * login on public properties. ShowMessage completes once the window is created and returns true in
 * every case, including after a logged error. CloseGuardWindow destroys the window and clears the
 * reference so the next call can open another.
 */
using ElectronNET.API.Entities;
using ElectronNET.API;
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;
using TimeTracking.Model;

namespace TimeTracking.Services {
    public class StartCountingConfirmationMessageService : IDisposable {

        private readonly ILogger<StartCountingConfirmationMessageService> _logger;
        private readonly MessageWindowFactory _messageWindowFactory;
        private BrowserWindow? _infoWindow;
        private bool _isOpening;
        public string CurrentTaskTitle { get; set; }
        public string UserName { get; set; }
        public DateTime CurrentTaskStartDate { get; set; }

        public StartCountingConfirmationMessageService(ILogger<StartCountingConfirmationMessageService> logger, 
            MessageWindowFactory messageWindowFactory, AppStateEventHelper appStateService) {
            _logger = logger;
            _logger.LogInformation("StartCountingConfirmationMessageService config");
            _messageWindowFactory = messageWindowFactory;
            _appStateService = appStateService;
        }

        /// <summary>
        /// Assigned only in the constructor, even though it is declared after it.
        /// </summary>
        private readonly AppStateEventHelper _appStateService;

        public async Task<bool> ShowMessage(WorkingTask task) {
            try {
                // A null task or a window open or opening makes the call a no-op that still
                // returns true.
                if (_infoWindow == null && !_isOpening && task != null) {
                    Startup.Window.Restore();
                  
                    CurrentTaskStartDate = task.startDate.Value;
                    CurrentTaskTitle = task.TaskNumberWithName;
                    // The login is read once per opened window and is not refreshed while that
                    // window stays open.
                    UserName = _appStateService.UserLogin;

                    _logger.LogInformation("SHOW StartCountingConfirmationMessageService window");
                    // Set until the window exists, so a second call meanwhile opens no second window.
                    _isOpening = true;
                    // The flag is cleared even when creation throws, so a failed attempt does not
                    // block later calls.
                    try {
                        _infoWindow = await _messageWindowFactory.CreateWindowAsync("StartCountingConfirmationMessage");
                    } finally {
                        _isOpening = false;
                    }
                }
            } catch (Exception ex) {
                // The error is logged and swallowed, and control falls through to return true.
                _logger.LogError("Error on show StartCountingConfirmationMessageService " + ex.Message, ex);
            }
          
            return true;
        }


        public void CloseGuardWindow() {
            _logger.LogInformation("close StartCountingConfirmationMessageService window");

            // With no window open only the log line runs, and the stored title, user name and
            // start date stay set.
            if (_infoWindow != null) {
                _infoWindow.Destroy();
                if (_infoWindow != null) {
                    _infoWindow = null;
                }
            }
        }

        public void Dispose() {
            CloseGuardWindow();
        }
    }
}
