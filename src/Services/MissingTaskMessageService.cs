/*
 * Opens at most one MissingTaskMessage window through MessageWindowFactory, first restoring the
 * main window and storing the task's title and start date on public properties. CloseGuardWindow
 * destroys that window and clears the reference, which lets the next ShowMessage open a new one.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Logging;
using Quartz.Impl.Triggers;
using TimeTracking.Helpers;
using TimeTracking.Model;

namespace TimeTracking.Services {
    public class MissingTaskMessageService : IDisposable {

        private readonly ILogger<MissingTaskMessageService> _logger;
        private readonly MessageWindowFactory _messageWindowFactory;
        private BrowserWindow? _guardWindow;
        private bool _isOpening;
        public string CurrentTaskTitle { get; set; }
        public DateTime CurrentTaskStartDate { get; set; }

        public MissingTaskMessageService(ILogger<MissingTaskMessageService> logger, MessageWindowFactory messageWindowFactory) {
            _logger = logger;
            _logger.LogInformation("MissingTaskMessageService config");
            _messageWindowFactory = messageWindowFactory;
        }

        /// <summary>
        /// Callers cannot await this async void method, so every failure is caught and logged here
        /// instead of propagating.
        /// </summary>
        public async void ShowMessage(WorkingTask task) {
            try {
                // While a window is open or opening, further calls are ignored and the stored task
                // data stays unchanged.
                if (_guardWindow == null && !_isOpening && task != null) {
                    // Restore runs before the task data is read, so it has already happened if
                    // reading the task throws and the catch logs it.
                    Startup.Window.Restore();
                    CurrentTaskStartDate = task.startDate.Value;
                    CurrentTaskTitle = task.TaskNumberWithName;

                    _logger.LogInformation("SHOW MissingTaskMessage window");
                    // Set until the window exists, so a second call meanwhile opens no second window.
                    _isOpening = true;
                    // The flag is cleared even when window creation throws, so a failed attempt
                    // does not block later calls.
                    try {
                        _guardWindow = await _messageWindowFactory.CreateWindowAsync("MissingTaskMessage");
                    } finally {
                        _isOpening = false;
                    }
                }
            } catch (Exception ex) {
                _logger.LogError("Error on show MissingTaskMessage " + ex.Message, ex);
            }
        }


        public void CloseGuardWindow() {
            _logger.LogInformation("close MissingTaskMessage window");

            // With no window open the method only logs, and the stored title and start date are
            // kept either way.
            if (_guardWindow != null) {
                _guardWindow.Destroy();
                if (_guardWindow != null) {
                    _guardWindow = null;
                }
            }
        }

        public void Dispose() {
            CloseGuardWindow();
        }
    }
}
