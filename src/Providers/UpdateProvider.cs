/*
 * Drives automatic updates on Windows through Electron's AutoUpdater. The constructor wires event
 * handlers and starts an hourly background check, and the handlers record availability, download
 * progress and completion in shared fields and open one message window. Checks go through
 * CheckIfUpdateIsAvailable, which a semaphore limits to one at a time, and a watchdog on each
 * timer tick clears check and download start times older than 5 or 30 minutes. Installing begins
 * with PrepareAndUpdateAsync notifying the app-state helper, and that helper's
 * all-stopped-and-synced event runs RunUpdateProcess, which waits for the download before
 * QuitAndInstall. Dispose cancels the loop and unhooks that event.
 */
using ElectronNET.API.Entities;
using Microsoft.Extensions.Hosting;
using Polly;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Services;

namespace TimeTracking.Providers
{
    /// <summary>
    /// Holds update state shared between the timer loop, the AutoUpdater event handlers and callers
    /// from the UI, with no locking on the fields apart from the check semaphore.
    /// </summary>
    public class UpdateProvider : IDisposable
    {
        private readonly AppStateEventHelper _appStateService;
        private readonly MessageWindowFactory _messageWindowFactory;
        private readonly ILogger<UpdateProvider> _logger;
        private readonly WorkingTimeService _workingTimeService;
        private readonly IAuthService authService;
        /// <summary>
        /// Stays null when the constructor returns early or Electron is not active, which is why
        /// Dispose uses ?. on it.
        /// </summary>
        private Task _updateCheckTask;
        /// <summary>
        /// One token cancels both the initial 15-second delay and every hourly timer wait in
        /// StartPeriodicUpdateCheckAsync.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Per-instance id written into console and log lines so output from different
        /// UpdateProvider instances can be told apart.
        /// </summary>
        private Guid guid = Guid.NewGuid();
        private readonly IConfiguration _config;
        /// <summary>
        /// Set from the byUser argument before each check and cleared by the first
        /// OnUpdateAvailable or OnUpdateNotAvailable, so only a user-started check gets a window
        /// for its result.
        /// </summary>
        private bool checkByUser;
        public static string packagePath;
        /// <summary>
        /// Non-null while a message window is open; OpenUpdateMessageWindow and AppHaveToBeUpdated
        /// open a window only when it is null, and CloseWindow resets it.
        /// </summary>
        private ElectronNET.API.BrowserWindow _updateWindow = null;
        /// <summary>
        /// Last percent reported by OnDownloadProgress; empty means no progress has been seen,
        /// which AppHaveToBeUpdated reads as the download not having started.
        /// </summary>
        private string percent = string.Empty;
        public string CurrentAppVersion { get; set; } = default!;
        public string NewAppVersion { get; set; } = default!;

        // Watchdog: Timeout-Konfiguration
        private readonly int _maxCheckDurationMinutes = 5;
        /// <summary>
        /// Both limits are compared in CheckForStuckOperations, which only runs on the hourly tick,
        /// so a stuck check is noticed at the next tick rather than after exactly 5 minutes.
        /// </summary>
        private readonly int _maxDownloadDurationMinutes = 30;

        // State-Tracking für Watchdog
        private DateTime? _updateCheckStartTime = null;
        /// <summary>
        /// Null means no download is being tracked; OnUpdateAvailable or the first progress event
        /// sets it, and OnUpdateDownloaded, OnError or the watchdog clear it.
        /// </summary>
        private DateTime? _downloadStartTime = null;
        /// <summary>
        /// Single slot taken with WaitAsync(0), so a second concurrent check returns false at once
        /// instead of queuing behind the first.
        /// </summary>
        private readonly SemaphoreSlim _updateLock = new(1, 1);

        public UpdateProvider(
            IConfiguration config,
            ILogger<UpdateProvider> logger,
            WorkingTimeService workingTimeService,
            AppStateEventHelper appStateService,
            MessageWindowFactory messageWindowFactory,
            IAuthService authService)
        {
            _config = config;
            _logger = logger;
            _workingTimeService = workingTimeService;
            _appStateService = appStateService;
            _messageWindowFactory = messageWindowFactory;
            this.authService = authService;
            System.Console.WriteLine($" updater guid {guid}");
            // On other platforms no handlers are wired and no loop starts, but
            // CheckIfUpdateIsAvailable can still be called directly.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                logger.LogInformation("Update feature available only for Windows platform");
                return;
            }
            if (ElectronNET.API.HybridSupport.IsElectronActive)
            {
                InitializeElectronUpdater(logger);
                // Task.Run keeps the 15-second start delay and the hourly loop off the
                // constructor's thread; the task is kept for Dispose to wait on.
                _updateCheckTask = Task.Run(() => StartPeriodicUpdateCheckAsync());
            }
        }

        private void InitializeElectronUpdater(ILogger logger)
        {
            // Not awaited, so CurrentAppVersion stays at its default until the Electron call
            // returns.
            Task.Run(() => GetCurrentAppVersionToLog());
            // With AutoDownload on, a found update downloads without another call, and with
            // install-on-quit off the install happens only through QuitAndInstall in
            // RunUpdateProcess.
            ElectronNET.API.Electron.AutoUpdater.AutoInstallOnAppQuit = false;
            ElectronNET.API.Electron.AutoUpdater.AutoDownload = true;

            // Paired with the unsubscribe in Dispose.
            _appStateService.OnAllStoppedAndSyncToAppUpdate += _appStateService_OnAllStoppedAndSyncToAppUpdate;

            ElectronNET.API.Electron.AutoUpdater.OnError += (message) =>
            {
                System.Console.WriteLine("OnError Error, " + message);
                _logger.LogError("On AutoUpdate Error, " + message);
                // Clearing both start times keeps the watchdog from later treating the failed
                // operation as still running.
                _updateCheckStartTime = null;
                _downloadStartTime = null;
            };

            ElectronNET.API.Electron.AutoUpdater.OnDownloadProgress += (info) =>
            {
                percent = info.Percent;
                _logger.LogInformation($"Download progress: {info.Percent}%, BytesPerSecond: {info.BytesPerSecond}, Transferred: {info.Transferred}/{info.Total}");

                // Download-Start tracken falls noch nicht gesetzt
                if (_downloadStartTime == null)
                {
                    // OnUpdateAvailable normally sets the start first; this fills it in when
                    // progress arrives while it is null, for example after OnError or the watchdog
                    // cleared it.
                    _downloadStartTime = DateTime.Now;
                    _logger.LogInformation("Download started");
                }
            };

            ElectronNET.API.Electron.AutoUpdater.OnUpdateNotAvailable += async (UpdateInfo info) =>
            {
                IsUpdateAvailable = false;
                System.Console.WriteLine("Update checker - no update available: " + info.Version);
                logger.LogInformation("Update checker OnUpdateNotAvailable " + info.Version);
                _updateCheckStartTime = null; // Watchdog: Check abgeschlossen
                // A background check with no update opens nothing; only a user-started check gets
                // the window as feedback.
                if (checkByUser)
                {
                    checkByUser = false;
                    await OpenUpdateMessageWindow().ConfigureAwait(false);
                }
            };

            ElectronNET.API.Electron.AutoUpdater.OnUpdateAvailable += async (UpdateInfo info) =>
            {
                IsUpdateAvailable = true;
                NewAppVersion = info.Version;
                logger.LogInformation("Update available: " + info.Version + ", download will start automatically");
                _updateCheckStartTime = null; // Watchdog: Check abgeschlossen
                // Because AutoDownload is on, the download starts right away, so the 30-minute
                // download limit is counted from this moment.
                _downloadStartTime = DateTime.Now; // Watchdog: Download hat begonnen
                if (checkByUser)
                {
                    checkByUser = false;
                    await OpenUpdateMessageWindow().ConfigureAwait(false);
                }
            };

            ElectronNET.API.Electron.AutoUpdater.OnUpdateDownloaded += async (UpdateInfo info) =>
            {
                // WaitForUpdateDownloadedAsync polls this flag once a second to decide when
                // QuitAndInstall may run.
                IsUpdateDownloaded = true;
                // For example a start at 10:00:00 and completion at 10:02:30 logs 150.0s; if the
                // start was cleared, 0 is logged.
                var downloadDuration = _downloadStartTime != null ? (DateTime.Now - _downloadStartTime.Value).TotalSeconds : 0;
                logger.LogInformation($"Update downloaded successfully! Version: {info.Version}, Duration: {downloadDuration:F1}s");
                _downloadStartTime = null; // Watchdog: Download abgeschlossen
                // Unlike the other two handlers, this opens the window whether or not the user
                // started the check.
                await OpenUpdateMessageWindow().ConfigureAwait(false);
            };
        }

        private async Task StartPeriodicUpdateCheckAsync()
        {
            // The timer is created before the 15-second delay, so the first periodic check falls
            // about one hour after the loop starts.
            using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
            int checkCount = 0;

            try
            {
                _logger.LogInformation("Update checker: waiting 15 seconds before first check...");
                await Task.Delay(TimeSpan.FromSeconds(15), _cts.Token);

                _logger.LogInformation("Update checker: performing initial check...");
                // The initial check runs without a watchdog pass, as no start times can be set
                // yet.
                await CheckIfUpdateIsAvailable();
                checkCount++;

                // Runs until the token is cancelled; an exception escaping a check leaves the loop
                // through the catch below, and no further periodic checks run.
                while (await timer.WaitForNextTickAsync(_cts.Token))
                {
                    checkCount++;

                    // Watchdog: Prüfe auf hängende Operationen
                    CheckForStuckOperations();

                    _logger.LogInformation($"Update checker: performing periodic check #{checkCount}...");
                    await CheckIfUpdateIsAvailable();
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Update checker was cancelled.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in periodic update check loop.");
            }
        }

        /// <summary>
        /// Watchdog: Prüft auf hängende Update-Operationen und setzt sie zurück
        /// </summary>
        private void CheckForStuckOperations()
        {
            // Prüfe auf hängende Update-Prüfung
            if (_updateCheckStartTime != null)
            {
                // For example a check started at 09:00 and still marked at the 10:00 tick gives
                // 60.0 minutes, above the 5-minute limit, so it is cleared.
                var checkDuration = (DateTime.Now - _updateCheckStartTime.Value).TotalMinutes;
                if (checkDuration > _maxCheckDurationMinutes)
                {
                    _logger.LogError($"Update check appears stuck (duration: {checkDuration:F1} min). Resetting state.");
                    _updateCheckStartTime = null;
                    // Resetting both flags makes later checks start from a no-update state.
                    IsUpdateAvailable = false;
                    IsUpdateDownloaded = false;
                }
            }

            // Prüfe auf hängenden Download
            if (_downloadStartTime != null)
            {
                // Same test with the 30-minute limit; a download marked at 09:00 is cleared at the
                // 10:00 tick, but one marked at 09:45 survives until 10:45.
                var downloadDuration = (DateTime.Now - _downloadStartTime.Value).TotalMinutes;
                if (downloadDuration > _maxDownloadDurationMinutes)
                {
                    _logger.LogError($"Update download appears stuck (duration: {downloadDuration:F1} min). Resetting state.");
                    _downloadStartTime = null;
                    IsUpdateAvailable = false;
                    IsUpdateDownloaded = false;
                    // Clearing percent makes AppHaveToBeUpdated treat the download as not started.
                    percent = string.Empty;
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until the logout task finishes, then notifies the app state
        /// and closes any update window.
        /// </summary>
        public void LogOutAndCloseWindow()
        {
            _logger.LogInformation("LogOutAndCloseWindow");
            var logoutTask = authService.Logout();
            _logger.LogInformation("Logout");
            Task.WaitAll(logoutTask);
            _appStateService.NotifyIsUserLoggedOut();
            _logger.LogInformation("Logout after wait");
            CloseWindow();
            _logger.LogInformation("Logout after close");
        }

        /// <summary>
        /// Returns at once when a new version is known and progress has been seen; otherwise runs a
        /// check synchronously and shows the obsolete-version window if there is still no update or
        /// no progress.
        /// </summary>
        private void AppHaveToBeUpdated()
        {
            _logger.LogInformation("AppHaveToBeUpdated");
            // For example NewAppVersion "2.1.0" with percent "42" returns here without checking
            // again.
            if (!string.IsNullOrEmpty(NewAppVersion) && !string.IsNullOrEmpty(percent))
            {
                _logger.LogInformation("AppHaveToBeUpdated 1");
                return;
            }
            _logger.LogInformation($"AppHaveToBeUpdated NewAppVersion {NewAppVersion ?? "null"} , percent {percent ?? "00"}, IsUpdateAvailable {IsUpdateAvailable}");
            // Blocks on the check; if the semaphore is held it returns false at once, and the
            // flags are only updated later by the AutoUpdater events.
            _ = CheckIfUpdateIsAvailable().Result;
            _logger.LogInformation($"AppHaveToBeUpdated 1.2");
            _logger.LogInformation($"AppHaveToBeUpdated NewAppVersion {NewAppVersion ?? "null"} , percent {percent ?? "00"}, IsUpdateAvailable {IsUpdateAvailable}");
            // Shows the obsolete-version window when no update is flagged or no download progress
            // has been seen yet. The _updateWindow check keeps this to a single message window.
            if (!IsUpdateAvailable || string.IsNullOrEmpty(percent))
            {
                _logger.LogInformation("AppHaveToBeUpdated 2");
                if (_updateWindow == null)
                {

                    // The main window is restored first so the message window appears in front of
                    // it.
                    Startup.Window.Restore();
                    _logger.LogInformation("SHOW ObsoleteAppVersionMessage");
                    _updateWindow = _messageWindowFactory.CreateUpdateWindowAsync("ObsoleteAppVersionMessage").Result;
                }
            }
            _logger.LogInformation("AppHaveToBeUpdated 3");
        }

        /// <summary>
        /// Opens the window only when none is open; later calls do nothing until CloseWindow clears
        /// the field.
        /// </summary>
        private async Task OpenUpdateMessageWindow()
        {
            if (_updateWindow == null)
            {
                Startup.Window.Restore();
                _logger.LogInformation("SHOW UpdateMessage window");
                _updateWindow = await _messageWindowFactory.CreateUpdateWindowAsync("UpdateMessage");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether an update is available for the application.
        /// true if an update is available; otherwise, false.
        /// </summary>
        /// <remarks>This property reflects the current update availability state.</remarks>
        public bool IsUpdateAvailable { get; internal set; } = false;
        /// <summary>
        /// Set true only by OnUpdateDownloaded; the watchdog, failed checks and RunUpdateProcess
        /// reset it to false.
        /// </summary>
        public bool IsUpdateDownloaded { get; internal set; } = false;

        /// <summary>
        /// Stores the running app version for later reads and logs it together with the instance
        /// id.
        /// </summary>
        private async Task GetCurrentAppVersionToLog()
        {
            this.CurrentAppVersion = await ElectronNET.API.Electron.App.GetVersionAsync().ConfigureAwait(false);
            _logger.LogInformation($" updater guid {guid}, current version {CurrentAppVersion}");
        }

        /// <summary>
        /// Runs the update process synchronously on the thread that raised the event, so that
        /// thread is held while the download is awaited.
        /// </summary>
        private void _appStateService_OnAllStoppedAndSyncToAppUpdate()
        {
            Console.WriteLine("_appStateService_OnAllStoppedAndSyncToAppUpdate");
            _logger.LogInformation("_appStateService_OnAllStoppedAndSyncToAppUpdate");
            RunUpdateProcess();
        }

        /// <summary>
        /// Returns true when the AutoUpdater call completes without throwing, whether or not an
        /// update exists; availability itself arrives through the OnUpdateAvailable and
        /// OnUpdateNotAvailable handlers.
        /// </summary>
        public async Task<bool> CheckIfUpdateIsAvailable(bool byUser = false)
        {
            // Watchdog: Verhindere parallele Update-Prüfungen
            bool lockAcquired = await _updateLock.WaitAsync(0);
            // A skipped check returns false, the same value as a failed one.
            if (!lockAcquired)
            {
                _logger.LogWarning("Update check already in progress, skipping...");
                return false;
            }

            try
            {
                _logger.LogInformation($"RUN CheckIfUpdateIsAvailable, is by user? {byUser}");

                // On Linux no check is made; availability is cleared and the update window is
                // opened.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    IsUpdateAvailable = false;
                    await OpenUpdateMessageWindow().ConfigureAwait(false);
                    return false;
                }
                // Stored before the call so the event handlers it triggers can see whether the
                // user asked.
                this.checkByUser = byUser;
                Console.WriteLine($" CheckForUpdatesAsync {DateTime.Now.TimeOfDay.ToString()}, updater guid {guid}");

                // Watchdog: Markiere Start der Update-Prüfung
                _updateCheckStartTime = DateTime.Now;

                // Nicht innerhalb eines BD Transaktion ausführem, weil ein Exit den Vorgang abbricht. Gibt auch danach kein Result zurück
                var updateCheckResult = await ElectronNET.API.Electron.AutoUpdater.CheckForUpdatesAsync().ConfigureAwait(false);

                // Watchdog: Prüfung erfolgreich (Update gefunden oder nicht)
                // HINWEIS: _updateCheckStartTime wird hier NICHT zurückgesetzt, sondern in den Event Handlern
                // (siehe OnUpdateAvailable und OnUpdateNotAvailable)

                Console.WriteLine($" CheckForUpdatesAsync Result {updateCheckResult?.UpdateInfo?.Version ?? "error"}, updater guid {guid}");
                _logger.LogInformation($" CheckForUpdatesAsync Result {updateCheckResult?.UpdateInfo?.Version ?? "error or empty"}, updater guid {guid}");
                // True only says the check ran; the event handlers clear _updateCheckStartTime.
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "error during the update check (see OnError event for details)");

                // Watchdog: Reset bei Fehler
                _updateCheckStartTime = null;
                // A thrown check resets both flags so no stale update state survives.
                IsUpdateDownloaded = false;
                IsUpdateAvailable = false;

                return false;
            }
            finally
            {
                // Released in finally so a failed check does not block all later ones.
                _updateLock.Release();
            }
        }

        /// <summary>
        /// Does not install anything; it only calls NotifyAllStoppedAndSync, and the install path
        /// in this class starts from the OnAllStoppedAndSyncToAppUpdate handler.
        /// </summary>
        public async Task PrepareAndUpdateAsync()
        {
            try
            {
                _logger.LogInformation(" Start download " + DateTime.Now.TimeOfDay.ToString());
                Console.WriteLine(" Start download " + DateTime.Now.TimeOfDay.ToString());
                this._appStateService.NotifyAllStoppedAndSync();
            }
            catch (Exception e)
            {
                _logger.LogError("error during the update: " + e.Message, e);
            }
        }

        /// <summary>
        /// Calling it with no window open only logs; clearing the field lets
        /// OpenUpdateMessageWindow open a new window later.
        /// </summary>
        public void CloseWindow()
        {
            _logger.LogInformation("close update msg window");
            if (_updateWindow != null)
            {
                _updateWindow.Destroy();
                _updateWindow = null;
            }
        }

        /// <summary>
        /// Checks without the semaphore, the watchdog start time or checkByUser, and returns true
        /// only when the result carries a version.
        /// </summary>
        public async Task<bool> CheckUpdates()
        {
            try
            {
                Console.WriteLine($" CheckForUpdatesAsync {DateTime.Now.TimeOfDay.ToString()}, updater guid {guid}");
                // Nicht innerhalb eines BD Transaktion ausführem, weil ein Exit den Vorgang abbricht. Gibt auch danach kein Result zurück
                var updateCheckResult = await ElectronNET.API.Electron.AutoUpdater.CheckForUpdatesAsync();
                Console.WriteLine($" CheckForUpdatesAsync Result {updateCheckResult?.UpdateInfo?.Version ?? "error"}, updater guid {guid}");
                _logger.LogInformation($" CheckForUpdatesAsync Result {updateCheckResult?.UpdateInfo?.Version ?? "error or empty"}, updater guid {guid}");
                // A result with a null UpdateInfo throws here and ends in the catch, returning
                // false.
                if (updateCheckResult != null && updateCheckResult.UpdateInfo.Version != null)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                _logger.LogError("error during the update check: " + e.Message, e);
                IsUpdateDownloaded = false;
                IsUpdateAvailable = false;
            }
            return false;
        }

        /// <summary>
        /// Blocks on WaitForUpdateDownloadedAsync for up to its 600-second default before deciding
        /// whether to install.
        /// </summary>
        private void RunUpdateProcess()
        {
            try
            {
                Console.WriteLine(" Start QuitAndInstall");
                _logger.LogInformation("Start QuitAndInstall");
                // Global shortcuts are unregistered before quitting, and stay unregistered if the
                // download never completes.
                ElectronNET.API.Electron.GlobalShortcut.UnregisterAll();

                // WICHTIG: Warten bis Update vollständig heruntergeladen ist
                if (WaitForUpdateDownloadedAsync().Result)
                {
                    // Force Restart
                    ElectronNET.API.Electron.AutoUpdater.QuitAndInstall(false, true);
                }
                else
                {
                    _logger.LogInformation("Update not downloaded");
                    IsUpdateDownloaded = false;
                    IsUpdateAvailable = false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation("error during the update: " + ex.Message);
                _logger.LogError("error during the update: " + ex.Message, ex);
                IsUpdateDownloaded = false;
                IsUpdateAvailable = false;
                // Any exception during the update exits the app with code 0.
                ElectronNET.API.Electron.App.Exit(0);
            }
        }

        // Warten auf Update-Download mit Timeout
        public async Task<bool> WaitForUpdateDownloadedAsync(int timeoutInSeconds = 600)
        {
            // Polls IsUpdateDownloaded once a second instead of awaiting an event.
            _logger.LogInformation($"Waiting for update download (timeout: {timeoutInSeconds}s)...");
            int elapsedSeconds = 0;

            // With a timeout of zero or less the loop never runs and the method returns false
            // without checking the flag.
            while (elapsedSeconds < timeoutInSeconds)
            {
                if (IsUpdateDownloaded)
                {
                    _logger.LogInformation($"Update downloaded successfully after {elapsedSeconds} seconds");
                    return true;
                }

                await Task.Delay(1000);
                // Counts loop passes, so the real wait can run a little past timeoutInSeconds
                // seconds.
                elapsedSeconds++;

                // Alle 30 Sekunden loggen
                if (elapsedSeconds % 30 == 0)
                {
                    // With the 600-second default this logs 20 times, at 30, 60 … 600 seconds.
                    _logger.LogInformation($"Still waiting for update download... ({elapsedSeconds}/{timeoutInSeconds}s, progress: {percent}%)");
                }
            }

            _logger.LogError($"Update download timed out after {timeoutInSeconds} seconds (last progress: {percent}%)");
            return false;
        }

        /// <summary>
        /// Cancels first so the loop can end, then waits for it, and only then disposes the token
        /// source and semaphore it uses.
        /// </summary>
        public void Dispose()
        {
            _logger.LogInformation("UpdateProvider disposing...");

            // CancellationTokenSource stoppen
            _cts.Cancel();
            // Unhooked before waiting so no install can start while the provider is shutting down.
            _appStateService.OnAllStoppedAndSyncToAppUpdate -= _appStateService_OnAllStoppedAndSyncToAppUpdate;

            // Wartet auf PeriodicUpdateCheck
            try
            {
                // The loop catches its own cancellation, so the task normally completes; the wait
                // is capped at 5 seconds.
                _updateCheckTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error waiting for update check task to complete");
            }

            // Disposed after the wait so the loop never touches a disposed token source.
            _cts.Dispose();

            // Semaphore disposen, after the check has released it
            _updateLock.Dispose();

            _logger.LogInformation("UpdateProvider disposed");
        }
    }
}
