/*
 * Restarts the Electron desktop app by itself once it has run for a configured number of days. The
 * constructor records the start time. When auto-restart is enabled and Electron is active, it also
 * starts a background loop that wakes every 30 minutes. Each tick checks uptime first, then the
 * night window, then whether work time is counting, and relaunches only when all three allow it.
 * Dispose cancels the shared token source, waits briefly for the loop and then disposes the
 * source.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;

namespace TimeTracking.Services;

public class AppMaintenanceService : IDisposable
{
    #region Dependency

    private readonly ILogger<AppMaintenanceService> _logger;
    private readonly AppStateEventHelper _appStateService;
    private readonly IConfiguration _config;

    #endregion Dependency

    #region Settings from appsettings.json

    /// <summary>
    /// Settings are read from configuration on every access, so a reloaded value takes effect at
    /// the next tick; the defaults are 5 days, a 1 to 4 window and restart enabled.
    /// </summary>
    private int RestartAfterDays => _config.GetValue<int>("AppMaintenance:RestartAfterDays", 5);
    private int MaintenanceWindowStart => _config.GetValue<int>("AppMaintenance:MaintenanceWindowStart", 1); // 1 AM
    /// <summary>
    /// The window is a plain same-day range with an exclusive end: with 1 and 4, hours 1, 2 and 3
    /// match and hour 4 does not, so Start must be below End.
    /// </summary>
    private int MaintenanceWindowEnd => _config.GetValue<int>("AppMaintenance:MaintenanceWindowEnd", 4);     // 4 AM
    private bool EnableAutoRestart => _config.GetValue<bool>("AppMaintenance:EnableAutoRestart", true);

    #endregion Settings from appsettings.json

    #region Properties

    public DateTime AppStartTime { get; }
    public TimeSpan Uptime => DateTime.Now - AppStartTime;
    /// <summary>
    /// The cast truncates, so 4 days 23 hours counts as 4 and the restart waits for whole
    /// RestartAfterDays days.
    /// </summary>
    public int DaysSinceStart => (int)Uptime.TotalDays;

    #endregion Properties

    #region Private

    /// <summary>
    /// Shared by the monitor loop and Dispose; cancelling it is the only way the loop ends
    /// normally.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Stays null when the monitor is not started, which is why Dispose waits on it through a
    /// null-conditional call.
    /// </summary>
    private Task _maintenanceTask;

    #endregion Private

    #region Constructor

    public AppMaintenanceService(
        ILogger<AppMaintenanceService> logger,
        AppStateEventHelper appStateService,
        IConfiguration config)
    {
        _logger = logger;
        _appStateService = appStateService;
        _config = config;
        AppStartTime = DateTime.Now;

        _logger.LogInformation(
            $"AppMaintenanceService started. " +
            $"Start time: {AppStartTime:yyyy-MM-dd HH:mm:ss}, " +
            $"AutoRestart: {EnableAutoRestart}, " +
            $"RestartAfter: {RestartAfterDays}d, " +
            $"Window: {MaintenanceWindowStart:D2}:00-{MaintenanceWindowEnd:D2}:00");

        // Spustit maintenance monitor pouze pokud je povoleno restart a běží pod Electron
        if (EnableAutoRestart && HybridSupport.IsElectronActive)
        {
            // Running the loop on the thread pool keeps the constructor from blocking on the
            // endless wait.
            _maintenanceTask = Task.Run(async () => await StartMaintenanceMonitorAsync());
        }
    }

    #endregion Constructor

    #region Maintenance Monitor

    private async Task StartMaintenanceMonitorAsync()
    {
        // The first tick comes 30 minutes after start, not immediately.
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(30)); // Kontrola každých 30 minut

        try
        {
            _logger.LogInformation("Maintenance monitor started (checking every 30 min)");

            // Cancelling the token makes this wait throw OperationCanceledException, which ends
            // the loop through the catch below.
            while (await timer.WaitForNextTickAsync(_cts.Token))
            {
                CheckForScheduledRestart();
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Maintenance monitor cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in maintenance monitor");
        }
    }

    private void CheckForScheduledRestart()
    {
        try
        {
            // Uptime is checked first, so the clock and work-state checks run only once the day
            // threshold is reached.
            var uptime = DaysSinceStart;

            // Kontrola, zda uplynul nastavený počet dní
            if (uptime < RestartAfterDays)
            {
                return; // Zatím není čas na restart
            }

            var currentHour = DateTime.Now.Hour;
            var inMaintenanceWindow = currentHour >= MaintenanceWindowStart && currentHour < MaintenanceWindowEnd;

            if (!inMaintenanceWindow)
            {
                // Log pouze kolem půlnoci (aby nebyl spam)
                if (currentHour == 0 && DateTime.Now.Minute < 30)
                {
                    _logger.LogInformation(
                        $"App running for {uptime} days. " +
                        $"Waiting for maintenance window ({MaintenanceWindowStart:D2}:00-{MaintenanceWindowEnd:D2}:00) to restart.");
                }
                return; // Čekáme na noční okno
            }

            // CHECK: User logged in + working time counting → postpone restart
            if (_appStateService.IsWorkTimeCounting)
            {
                _logger.LogWarning(
                    $"Scheduled restart postponed - user is currently working. " +
                    $"Will retry in 30 minutes. (Uptime: {uptime}d)");
                return; // Skip this cycle, will retry in 30 min
            }

            // Ready to restart - all conditions met
            _logger.LogWarning(
                $"⚠️ PERFORMING SCHEDULED RESTART ⚠️ " +
                $"Uptime: {uptime} days, Time: {DateTime.Now:HH:mm}");

            PerformElectronRestart();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for scheduled restart");
        }
    }

    /// <summary>
    /// Restart Electron app
    /// </summary>
    private void PerformElectronRestart()
    {
        try
        {
            _logger.LogInformation("Initiating Electron app restart...");
            Thread.Sleep(3000);
            // Force to restart

            if (HybridSupport.IsElectronActive)
            {
                _logger.LogInformation("Calling Electron.App.Relaunch()...");
                // Relaunch only registers a new instance to start when this one quits, so the Exit
                // call after it is what actually ends the process.
                Electron.App.Relaunch(new RelaunchOptions());
                Electron.App.Exit(0);
            }
            else
            {
                _logger.LogWarning("Electron not active, using Environment.Exit");
                Environment.Exit(0);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error performing Electron restart, forcing exit");
            // This exit does not relaunch, so the app stays closed after a failed Electron call.
            Environment.Exit(0); // Fallback
        }
    }

    #endregion Maintenance Monitor

    #region Public Methods

    public string GetTelemetryInfo()
    {
        // Counts managed heap bytes without forcing a collection; integer division truncates, so
        // 52,428,800 bytes reports 50.
        var memoryMB = GC.GetTotalMemory(false) / 1024 / 1024;
        var uptime = Uptime;

        return $"Uptime: {uptime.Days}d {uptime.Hours}h {uptime.Minutes}m, " +
               $"Memory: {memoryMB} MB, " +
               $"User: {(_appStateService.IsUserLogin ? "Logged" : "NotLogged")}, " +
               $"Working: {(_appStateService.IsWorkTimeCounting ? "Yes" : "No")}, " +
               $"RestartScheduled: {(DaysSinceStart >= RestartAfterDays ? "Yes" : "No")}";
    }

    public void Dispose()
    {
        _logger.LogInformation("AppMaintenanceService disposing...");
        // Cancelling first makes the pending timer wait return, so the loop can finish inside the
        // wait below.
        _cts.Cancel();

        try
        {
            // If the loop has not ended within three seconds, disposal goes on without it.
            _maintenanceTask?.Wait(TimeSpan.FromSeconds(3));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error waiting for maintenance task");
        }

        _cts.Dispose();

        _logger.LogInformation("AppMaintenanceService disposed");
    }

    #endregion Public Methods
}
