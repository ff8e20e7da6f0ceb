/*
 * Keeps a local table of work-time records in step with a remote API, and runs the local start and
 * stop actions under one shared write lock. Initialize starts a loop that ticks every 20 seconds.
 * Each tick closes entries left running past midnight, uploads unsynced starts and stops in
 * batches, pulls the server's records back at most every 40 seconds, and from time to time deletes
 * old synced rows. The midnight split, the start and stop actions and the reverse sync all take
 * _dbWriteLock, while _syncLock and _cleanupLock allow only one sync or cleanup run at a time.
 * Dispose cancels the loop and frees the locks.
 */
using Humanizer;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TimeTracking.API;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Model.DTO;
using static TimeTracking.Model.WorkTime;

namespace TimeTracking.Services
{
    /// <summary>
    /// OPTIMIZED background resource time synchronization service with detailed logging
    /// </summary>
    public class WorkingTimeService : IDisposable
    {
        /// <summary>
        /// Used only by the midnight split. A user who already has at least this much work
        /// yesterday gets no restart at midnight.
        /// </summary>
        private const int DailyWorkLimitSeconds = 28800; // 8h
        /// <summary>
        /// Written as StartTerminalId on rows imported from the API. The midnight split restarts an
        /// entry only when StartTerminalId matches this terminal's id, so imported running rows are
        /// closed there without a restart, unless the terminal's own id is this same text.
        /// </summary>
        private const string ApiImportTerminalId = "API_IMPORT";
        /// <summary>
        /// This is the minimum gap between reverse pulls. _lastApiPull is stamped after a pull
        /// finishes, so pulls start at least this long plus the previous pull's duration apart, and
        /// only on a loop tick.
        /// </summary>
        private static readonly TimeSpan ApiPullInterval = TimeSpan.FromSeconds(40);
        private readonly RennetiaApiWrapper _rennetiaApiWrapper;
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<WorkingTimeService> _logger;
        private readonly TaskService _taskService;
        private readonly IConfiguration _configuration;
        private readonly WorkBreakService _workBreakService;
        private DateTime? _lastBackgroundSync;
        /// <summary>
        /// Holds the loop started by Initialize so that Dispose can wait on it. It stays null if
        /// Initialize was never called.
        /// </summary>
        private Task? _backgroundTask;

        // Work time cleanup configuration from appsettings.json
        #region "Internal cleanup & retention properties"
        private bool EnableAutoCleanup => _configuration.GetValue<bool>("WorkTimeCleanup:EnableAutoCleanup", true);
        /// <summary>
        /// These settings are read from configuration on every access rather than cached. When a
        /// key is absent they fall back to enabled, 90 days and 24 hours. RetentionDays sets the
        /// cutoff for deleting synced rows; the separate 365-day sweep in cleanup does not use it.
        /// </summary>
        private int RetentionDays => _configuration.GetValue<int>("WorkTimeCleanup:RetentionDays", 90);
        private int CleanupIntervalHours => _configuration.GetValue<int>("WorkTimeCleanup:CleanupIntervalHours", 24);
        /// <summary>
        /// Both timestamps start at MinValue, so the first cleanup check and the first pull check
        /// pass on the first tick. _lastCleanup moves forward only when a cleanup run completes, so
        /// a failed run is tried again on the next tick.
        /// </summary>
        private DateTime _lastCleanup = DateTime.MinValue;
        private DateTime _lastApiPull = DateTime.MinValue;
        #endregion

        #region Private fields

        /// <summary>
        /// _syncLock and _cleanupLock are only ever tried with a zero timeout. An overlapping sync
        /// or cleanup call therefore returns at once instead of queueing.
        /// </summary>
        readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);
        readonly SemaphoreSlim _cleanupLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Taken by the midnight split, StopAllAndSyncAsync, StartAndStopTaskAsync, StopTaskAsync,
        /// the save in SyncRunningTaskWithWBAsync, and the reverse sync. SemaphoreSlim is not
        /// reentrant, so code holding this lock must not call any of them.
        /// BackgroundTimeSynchronizerAsync reaches the midnight split, which waits on this lock, so
        /// it may only be called after the lock is released.
        /// </summary>
        readonly SemaphoreSlim _dbWriteLock = new SemaphoreSlim(1, 1); // CRITICAL: Single-writer lock for DB operations
        /// <summary>
        /// Cancelled by Dispose. The loop's tick wait then throws OperationCanceledException, which
        /// ends StartAsync.
        /// </summary>
        readonly CancellationTokenSource _cts = new();
        #endregion

        public WorkingTimeService(RennetiaApiWrapper rennetiaApiWrapper, AppStateEventHelper appStateService, ILogger<WorkingTimeService> logger, TaskService taskService, IConfiguration configuration, WorkBreakService workBreakService)
        {
            _rennetiaApiWrapper = rennetiaApiWrapper;
            _appStateService = appStateService;
            _logger = logger;
            _taskService = taskService;
            _configuration = configuration;
            _workBreakService = workBreakService;
        }

        #region Public


        /// <summary>
        /// Starts the loop on the thread pool with a 20-second tick and returns at once. Calling it
        /// again starts a second loop and overwrites the stored task.
        /// </summary>
        public void Initialize()
        {
            _backgroundTask = Task.Run(() => StartAsync(TimeSpan.FromSeconds(20)));
        }

        /// <summary>
        /// Runs until cancelled. Each tick runs one sync pass, then a cleanup when cleanup is
        /// enabled and due. PeriodicTimer fires its first tick one interval after start and merges
        /// ticks that come during a slow pass into one, so work never stacks up. Any exception that
        /// escapes the called methods ends the loop after logging, and nothing restarts it.
        /// </summary>
        public async Task StartAsync(TimeSpan interval)
        {
            using var timer = new PeriodicTimer(interval);
            int iterationCount = 0;

            try
            {
                while (await timer.WaitForNextTickAsync(_cts.Token))
                {
                    iterationCount++;

                    // Log heartbeat every 60 iterations (20 minutes at 20s interval)
                    if (iterationCount % 60 == 0)
                    {
                        // GetTotalMemory(false) reads the managed heap size without forcing a
                        // collection. The two integer divisions truncate it to whole megabytes.
                        var memoryMB = GC.GetTotalMemory(false) / 1024 / 1024;
                        _logger.LogInformation($"WorkingTimeService health check - Iteration: {iterationCount}, Memory: {memoryMB} MB");
                    }

                    await BackgroundTimeSynchronizerAsync();

                    // Automatic cleanup (configurable)
                    if (EnableAutoCleanup && ShouldRunCleanup())
                    {
                        await CleanupOldWorkTimeRecordsAsync();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("Background synchronization task was cancelled.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error in the background synchronization loop.");
            }
        }

        /// <summary>
        /// Determines whether WorkTime cleanup should run based on configured interval.
        /// </summary>
        private bool ShouldRunCleanup()
        {
            // Both sides use local time. Example: with the default of 24 hours and the last
            // cleanup 23.5 hours ago, 23.5 < 24 returns false. The first call after start compares
            // against MinValue and returns true.
            var hoursSinceLastCleanup = (DateTime.Now - _lastCleanup).TotalHours;
            return hoursSinceLastCleanup >= CleanupIntervalHours;
        }

        /// <summary>
        /// OPTIMIZED background resource time synchronization service
        /// </summary>
        public async Task BackgroundTimeSynchronizerAsync()
        {
            // Prevent multiple instances.
            if (!await _syncLock.WaitAsync(0))
            {
                _logger.LogDebug("Sync already in progress, skipping");
                return;
            }

            // One pass closes entries left running past midnight, uploads pending stops and then
            // starts, falls back to single-record uploads after a batch failure, and may then pull
            // server state. All errors are logged and swallowed, and the finally releases
            // _syncLock for the next tick. Because the lock wait has a zero timeout, a call that
            // finds a pass already running returns without syncing and leaves the work to the next
            // tick; the call at the end of StopAllAndSyncAsync is one such call.
            try
            {
                // Runs before the queries so that rows closed or restarted at midnight are seen by
                // this same pass. It takes _dbWriteLock itself and releases it before returning.
                await SplitRunningWorkTimeAtMidnightAsync();

                // The start list holds rows not yet start-synced that began more than 30 seconds
                // ago and lack status 69, oldest first, at most 20. A row finished before its
                // start was uploaded lands in the start list, and reaches the stop list on a later
                // pass once IsStartSync is set. The stop list holds start-synced, finished rows
                // that are not stop-synced, also excluding 69, at most 20 ordered by stop time.
                // Rows stopped by the reverse sync receive 69, so neither list picks them up.
                using var db = new Model.Context();

                // Query unsynced starts
                var unsyncedStarts = db.WorkTime
                    .Where(w => !w.IsStartSync
                            && w.StartDateTime < DateTime.Now.AddSeconds(-30)
                            && w.FinishStatus != 69)
                    .OrderBy(w => w.StartDateTime)
                    .Take(20)
                    .ToList();

                // Separately query stop syncs
                var unsyncedStops = db.WorkTime
                    .Where(w => w.IsStartSync
                            && !w.IsStopSync
                            && w.FinishStatus != (int)FinishStatus.InProgress
                            && w.FinishStatus != 69)
                    .OrderBy(w => w.StopDateTime)
                    .Take(20)
                    .ToList();

                // With nothing to upload, the pass only considers a reverse pull. The same
                // throttled pull also runs at the end of a pass that did upload, so a pull is
                // tried either way once ApiPullInterval has elapsed.
                if (!unsyncedStarts.Any() && !unsyncedStops.Any())
                {
                    if (DateTime.Now - _lastApiPull >= ApiPullInterval)
                    {
                        await SyncActiveWorkTimeFromApiAsync();
                        _lastApiPull = DateTime.Now;
                    }

                    return;
                }

                _logger.LogInformation($"Syncing batch - Starts: {unsyncedStarts.Count}, Stops: {unsyncedStops.Count}");

                // hasAnySuccess decides whether the batch results are saved, and hasAnyFailure
                // triggers the per-record fallback. Both can be true when one batch succeeds and
                // the other fails.
                bool hasAnySuccess = false;
                bool hasAnyFailure = false;

                // SYNC STOPS first (higher priority)
                if (unsyncedStops.Any())
                {
                    // Stops go first. Every row in a successful batch is flagged as synced, even
                    // when ApplyServerIds finds no matching result for it. Only a failed batch
                    // leaves the flags untouched.
                    var userDtosForStops = unsyncedStops.Select(w => new WorkTimeDTO.UserWorkingTimeDTO(w)).ToList();

                    // Success is reported for the batch as a whole. Per-record server ids come
                    // back in Items and are matched to local rows by local id in ApplyServerIds.
                    var batchResultStops = await _rennetiaApiWrapper.SaveWorkingTimeBatchAsync(userDtosForStops);

                    if (batchResultStops.Success)
                    {
                        ApplyServerIds(unsyncedStops, batchResultStops.Items);
                        foreach (var wt in unsyncedStops)
                        {
                            wt.IsStopSync = true;
                            wt.LastSyncDateTime = DateTime.UtcNow;
                        }
                        hasAnySuccess = true;
                        _logger.LogInformation($"✅ STOP batch synced: {unsyncedStops.Count}");
                    }
                    else
                    {
                        hasAnyFailure = true;
                        _logger.LogWarning($"⚠️ STOP batch failed for {unsyncedStops.Count} records");
                    }
                }

                // SYNC STARTS
                if (unsyncedStarts.Any())
                {
                    var userDtosForStarts = unsyncedStarts.Select(w => new WorkTimeDTO.UserWorkingTimeDTO(w)).ToList();

                    var batchResultStarts = await _rennetiaApiWrapper.SaveWorkingTimeBatchAsync(userDtosForStarts);

                    if (batchResultStarts.Success)
                    {
                        ApplyServerIds(unsyncedStarts, batchResultStarts.Items);
                        foreach (var wt in unsyncedStarts)
                        {
                            wt.IsStartSync = true;
                            wt.LastSyncDateTime = DateTime.UtcNow;
                        }
                        hasAnySuccess = true;
                        _logger.LogInformation($"✅ START batch synced: {unsyncedStarts.Count}");
                    }
                    else
                    {
                        hasAnyFailure = true;
                        _logger.LogWarning($"⚠️ START batch failed for {unsyncedStarts.Count} records");
                    }
                }

                // Save successfully synced items
                if (hasAnySuccess)
                {
                    // One save covers both batches. If it throws after the server accepted them,
                    // the catch logs the error and the flags stay unsaved, so those rows are sent
                    // again on a later pass.
                    await db.SaveChangesAsync();

                    // These counts come from the flags in memory, so a failed batch shows zero,
                    // for example Starts 0/20 next to Stops 20/20.
                    var startsSynced = unsyncedStarts.Count(w => w.IsStartSync);
                    var stopsSynced = unsyncedStops.Count(w => w.IsStopSync);
                    _logger.LogInformation($"✅ Batch sync completed - Starts: {startsSynced}/{unsyncedStarts.Count}, Stops: {stopsSynced}/{unsyncedStops.Count}");
                }

                if (hasAnyFailure)
                {
                    _logger.LogWarning($"⚠️ At least one batch failed - falling back to individual sync for pending records");

                    int syncedStartsCount = 0;
                    int syncedStopsCount = 0;

                    // Only rows whose flag is still false are retried, at most five of each kind
                    // per pass. A successful batch leaves its list empty here, so the fallback
                    // retries only the kind that failed.
                    var pendingStops = unsyncedStops.Where(w => !w.IsStopSync).Take(5).ToList();
                    var pendingStarts = unsyncedStarts.Where(w => !w.IsStartSync).Take(5).ToList();

                    foreach (var wt in pendingStops)
                    {
                        var userDtos = new List<WorkTimeDTO.UserWorkingTimeDTO>
                    {
                        new WorkTimeDTO.UserWorkingTimeDTO(wt)
                    };

                        var result = await _rennetiaApiWrapper.SaveWorkingTimeBatchAsync(userDtos);

                        if (result.Success)
                        {
                            // Set IsStopSync = true ONLY if sync successful
                            ApplyServerIds(new List<WorkTime> { wt }, result.Items);
                            wt.IsStopSync = true;
                            // UTC like the other success paths; the reverse sync's dateFrom reads
                            // this field as UTC.
                            wt.LastSyncDateTime = DateTime.UtcNow;
                            syncedStopsCount++;
                            _logger.LogDebug($"✅ Synced STOP for WorkTime ID: {wt.Id}");
                        }
                        else
                        {
                            // Don't set IsStopSync - will retry in next cycle
                            _logger.LogWarning($"❌ Failed to sync STOP for WorkTime ID: {wt.Id} - stopping fallback");
                            // The first failed single upload ends the stop loop and leaves the
                            // rest for later passes. The start loop below still runs and calls the
                            // API again.
                            break; // Stop fallback if API is down
                        }
                    }

                    foreach (var wt in pendingStarts)
                    {
                        var userDtos = new List<WorkTimeDTO.UserWorkingTimeDTO>
                    {
                        new WorkTimeDTO.UserWorkingTimeDTO(wt)
                    };

                        var result = await _rennetiaApiWrapper.SaveWorkingTimeBatchAsync(userDtos);

                        if (result.Success)
                        {
                            // Set IsStartSync = true ONLY if sync successful
                            ApplyServerIds(new List<WorkTime> { wt }, result.Items);
                            wt.IsStartSync = true;
                            wt.LastSyncDateTime = DateTime.UtcNow;
                            syncedStartsCount++;
                            _logger.LogDebug($"✅ Synced START for WorkTime ID: {wt.Id}");
                        }
                        else
                        {
                            // Don't set IsStartSync - will retry in next cycle
                            _logger.LogWarning($"❌ Failed to sync START for WorkTime ID: {wt.Id} - stopping fallback");
                            break; // Stop fallback if API is down
                        }
                    }

                    // Save only successful syncs
                    if (syncedStartsCount > 0 || syncedStopsCount > 0)
                    {
                        // This second save writes only the fallback successes; rows changed by the
                        // batch path were already written by the earlier save.
                        await db.SaveChangesAsync();
                        _logger.LogInformation($"⚠️ Fallback sync completed - Starts: {syncedStartsCount}/{pendingStarts.Count}, Stops: {syncedStopsCount}/{pendingStops.Count}");
                    }
                    else
                    {
                        _logger.LogError($"❌ Fallback sync completely failed - will retry in next cycle");
                    }
                }

                // Running after the uploads means records uploaded in this pass are already on the
                // server when its list is compared with the local rows.
                if (DateTime.Now - _lastApiPull >= ApiPullInterval)
                {
                    await SyncActiveWorkTimeFromApiAsync();
                    _lastApiPull = DateTime.Now;
                }

                return;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in background synchronization");
                return;
            }
            finally
            {
                _syncLock.Release();
                _lastBackgroundSync = DateTime.Now;
            }
        }

        /// <summary>
        /// Closes every in-progress record that began before today's midnight, for all users in the
        /// local table. On the terminal that started it, it restarts one record per user at today's
        /// 00:00:00 when that user worked less than the daily limit yesterday. Placeholder rows
        /// with RevId and TaskId both 0 are left alone. Everything is written in one transaction
        /// under _dbWriteLock. A failure rolls back, is logged and is not rethrown.
        /// </summary>
        private async Task SplitRunningWorkTimeAtMidnightAsync()
        {
            // Example: at 00:10 today, midnight is 00:00 today, yesterday is 00:00 of the previous
            // day, and endOfYesterday is 23:59:59 of the previous day; that window is used for
            // yesterday's worked seconds.
            var now = DateTime.Now;
            var midnight = now.Date;
            var yesterday = midnight.AddDays(-1);
            var endOfYesterday = midnight.AddSeconds(-1);
            // Falls back to the machine name when the app state holds no terminal id.
            // StartTerminalId must equal this value, ignoring case, for a restart.
            var terminalId = _appStateService.TerminalId ?? Environment.MachineName;

            await _dbWriteLock.WaitAsync();
            try
            {
                using var db = new Model.Context();

                var runningFromPreviousDay = await db.WorkTime
                    .Where(w => w.FinishStatus == (int)FinishStatus.InProgress
                                && w.StartDateTime < midnight
                                && !(w.RevId == 0 && w.TaskId == 0))
                    .OrderBy(w => w.StartDateTime)
                    .ToListAsync();

                // Returning inside the try still releases _dbWriteLock through the finally. The
                // range list loaded next comes from the same tracking context, so its running rows
                // are the same instances as above. When a user's hours are summed, they already
                // carry the stop time and status set in phase 1.
                if (!runningFromPreviousDay.Any())
                    return;

                // Limit evaluation to users affected by this cleanup run
                var impactedUserIds = runningFromPreviousDay
                    .Select(w => w.UserId)
                    .Distinct()
                    .ToList();

                // Entries of the impacted users that overlap yesterday or are still running
                var workTimesForRangeChecks = await db.WorkTime
                    .Where(w => impactedUserIds.Contains(w.UserId) &&
                                w.StartDateTime <= endOfYesterday &&
                                (w.FinishStatus == (int)FinishStatus.InProgress || w.StopDateTime >= yesterday))
                    .ToListAsync();

                using var transaction = db.Database.BeginTransaction();
                try
                {
                    int restartedCount = 0;
                    int multiDayCloseCount = 0;
                    // HashSet.Add returns false for a user already restarted in this run. A second
                    // running row of that user is therefore sent to the duplicate warning.
                    var restartedUsers = new HashSet<int>(); // safety guard: one restart per user per cleanup run

                    foreach (var running in runningFromPreviousDay)
                    {
                        // Calculate planned midnight stop for the start day (23:59:59)
                        var previousDayMidnight = running.StartDateTime.Date.AddDays(1);
                        // The stop is one second before the midnight that follows the start day,
                        // not before today's midnight. For a row started two days ago that is
                        // 23:59:59 of its own start day.
                        var stopTimeBeforeBreakAdjustment = previousDayMidnight.AddSeconds(-1);

                        // True only when the start date is before yesterday, meaning at least one
                        // whole day lies between the start and today. Example: a start at 22:00
                        // the day before yesterday gives true; a start at 22:00 yesterday gives
                        // false.
                        var startedOnPreviousDay = running.StartDateTime.Date < yesterday;
                        var hasStartTerminalId = !string.IsNullOrWhiteSpace(running.StartTerminalId);
                        var isOwnerTerminal = hasStartTerminalId && string.Equals(running.StartTerminalId, terminalId, StringComparison.OrdinalIgnoreCase);

                        // PHASE 1: Close broken task and write planned stop time (23:59:59)
                        running.StopDateTime = stopTimeBeforeBreakAdjustment;
                        // In effect the stop terminal is the start terminal when one is set, and
                        // otherwise this terminal.
                        running.StopTerminalId = isOwnerTerminal
                            ? terminalId
                            : (hasStartTerminalId ? running.StartTerminalId : terminalId);
                        // Example: a start at 16:00:00 yesterday with a stop at 23:59:59 gives
                        // 28799 seconds. Math.Max keeps the amount at 0 if the start lies after
                        // the computed stop.
                        running.TimeAmount = (int)Math.Max(0, (running.StopDateTime - running.StartDateTime).TotalSeconds);
                        // Every closed row first gets FinishByCrash. Only a row restarted below is
                        // switched to FinishByUser.
                        running.FinishStatus = (int)FinishStatus.FinishByCrash;
                        running.IsStopSync = false;  // Ensure will be synced in next cycle

                        if (startedOnPreviousDay)
                        {
                            // Multi-day interruption (at least one full day missing since start):
                            // close only, do not restart.
                            multiDayCloseCount++;
                            _logger.LogWarning(
                                "Midnight split: multi-day gap for LocalId={LocalId}, UserId={UserId}, StartDate={StartDate:yyyy-MM-dd}, CurrentDate={CurrentDate:yyyy-MM-dd}. " +
                                "Stopped at {StopDate:yyyy-MM-dd HH:mm:ss} without restart. Breaks delegated to WorkBreakService.",
                                running.Id, running.UserId, running.StartDateTime.Date,
                                midnight, running.StopDateTime);
                            continue;
                        }
                        else if (!hasStartTerminalId)
                        {
                            _logger.LogWarning(
                                "Midnight split: StartTerminalId is empty for LocalId={LocalId}, UserId={UserId}. " +
                                "Entry stopped without restart.",
                                running.Id, running.UserId);
                        }
                        else if (!isOwnerTerminal)
                        {
                            _logger.LogInformation(
                                "Midnight split: stop-only for LocalId={LocalId}, UserId={UserId}, OwnerTerminal={OwnerTerminal}, CurrentTerminal={CurrentTerminal}, ServerId={ServerId}",
                                running.Id, running.UserId, running.StartTerminalId, terminalId, running.ServerId);
                        }
                        else
                        {
                            // Owner terminal -> restart only if user still has remaining daily worktime
                            var workedSecondsBeforeMidnight = CalculateWorkedSecondsForRange(
                                workTimesForRangeChecks.Where(w => w.UserId == running.UserId), yesterday, endOfYesterday);

                            // Worked seconds come from all of the user's rows that overlap
                            // yesterday, this one included with its new stop. Example: a single
                            // row from 16:00:00 gives 28799, under 28800, so it restarts; a row
                            // from 15:00:00 gives 32399 and does not. Rows of the same user that
                            // are still in progress and not yet processed count up to 23:59:59.
                            if (workedSecondsBeforeMidnight < DailyWorkLimitSeconds && restartedUsers.Add(running.UserId))
                            {
                                // Close the current entry
                                running.FinishStatus = (int)FinishStatus.FinishByUser;

                                // Restart only on owner terminal, at exactly midnight
                                var restarted = new WorkTime
                                {
                                    RevId = running.RevId,
                                    TaskId = running.TaskId,
                                    UserId = running.UserId,
                                    CardCode = running.CardCode,
                                    StartTerminalId = running.StartTerminalId,
                                    StartDateTime = midnight,
                                    IsStartSync = false,
                                    IsStopSync = false,
                                    FinishStatus = (int)FinishStatus.InProgress
                                };
                                // The new row has no ServerId and both sync flags false, so the
                                // next upload pass sends it as a start once it is more than 30
                                // seconds old.
                                db.WorkTime.Add(restarted);
                                restartedCount++;
                            }
                            else if (workedSecondsBeforeMidnight >= DailyWorkLimitSeconds)
                            {
                                _logger.LogInformation(
                                    "Midnight split: user {UserId} reached daily limit ({WorkedSeconds}s). Entry stopped without restart.",
                                    running.UserId, workedSecondsBeforeMidnight);
                            }
                            else
                            {
                                _logger.LogWarning(
                                    "Midnight split: duplicate running entries for user {UserId} detected. Only one restart created on owner terminal.",
                                    running.UserId);
                            }
                        }
                    }

                    // One save and commit cover all closes and restarts, and any exception in the
                    // loop rolls the whole set back.
                    await db.SaveChangesAsync();
                    transaction.Commit();

                    _logger.LogInformation(
                        "Midnight split completed: stopped {StoppedCount}, restarted {RestartedCount}, multi-day closed {MultiDayCount}.",
                        runningFromPreviousDay.Count, restartedCount, multiDayCloseCount);
                }
                catch
                {
                    transaction.Rollback();
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Errors from the queries, the loop or the commit end here. They are logged and
                // not rethrown, so the calling sync pass goes on with its uploads.
                _logger.LogError(ex, "Error during midnight split of running work times");
                return;
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }

        /// <summary>Calculates worked seconds within [rangeStart, rangeEnd].</summary>
        private static int CalculateWorkedSecondsForRange(IEnumerable<WorkTime> records, DateTime rangeStart, DateTime rangeEnd)
        {
            // Each record is clipped to the range. Its start becomes the later of its start and
            // rangeStart. Its stop becomes rangeEnd when it is in progress, and otherwise the
            // earlier of its stop and rangeEnd. Records that end before the range, or have no stop
            // set, give stop <= start and add nothing. Example: 22:30–23:15 yesterday adds 2700;
            // 20:00 yesterday to 02:00 today adds 14399, counted up to 23:59:59. Seconds are
            // truncated per record.
            int total = 0;

            foreach (var record in records)
            {
                var start = record.StartDateTime > rangeStart ? record.StartDateTime : rangeStart;
                var stop = record.FinishStatus == (int)FinishStatus.InProgress ? rangeEnd : (record.StopDateTime < rangeEnd ? record.StopDateTime : rangeEnd);

                if (stop > start)
                    total += (int)(stop - start).TotalSeconds;
            }

            return total;
        }

        /// <summary>
        /// Method stops all tasks and syncs immediately, with consistent lock ordering
        /// </summary>
        public async Task StopAllAndSyncAsync()
        {
            // Marks the current user's in-progress rows as FinishByAppUpdate with the current
            // time, then runs a sync pass. With no logged-in user it does nothing at all: no
            // update, no notification and no sync.
            if (_appStateService.User is null)
            {
                return;
            }

            int UserId = _appStateService.User?.UserId ?? 0;

            // CRITICAL: Wait for any sync operations to complete before proceeding
            // This prevents race conditions between sync and local updates
            await _dbWriteLock.WaitAsync();

            // Errors are logged and not rethrown, so callers get no exception. The finally still
            // releases the lock and raises NotifyAllStoppedAndSync whether or not rows were
            // stopped.
            try
            {
                using var db = new Model.Context();
                using var transaction = db.Database.BeginTransaction();

                try
                {
                    bool change = false;

                    // Local update all tasks to finish
                    if (db.WorkTime is not null && db.WorkTime.Any())
                    {
                        _logger.LogInformation($"Force to stop and sync all tasks because of app update");
                        // Only the current user's non-placeholder rows are stopped, so other
                        // users' running rows stay in progress. Unlike StopTaskAsync, the stop
                        // time is not rounded to whole seconds, and no break adjustment is
                        // applied.
                        var workTimeToError = db.WorkTime.Where(w => w.UserId == UserId && w.FinishStatus == (int)FinishStatus.InProgress  && !(w.RevId == 0 && w.TaskId == 0)).ToList();

                        foreach (var item in workTimeToError)
                        {
                            item.FinishStatus = (int)FinishStatus.FinishByAppUpdate;
                            item.StopDateTime = DateTime.Now;
                            item.StopTerminalId = _appStateService.TerminalId;
                            item.TimeAmount = (int)(item.StopDateTime - item.StartDateTime).TotalSeconds;
                            item.IsStopSync = false;
                            change = true;
                        }
                    }

                    _logger.LogInformation($"change {change}");
                    // Stop all running tasks
                    if (change)
                    {
                        await db.SaveChangesAsync();
                    }

                    // The commit also runs when nothing changed, so the transaction is closed
                    // before the lock is released.
                    transaction.Commit();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    _logger.LogError(ex, "Failed to stop all tasks");
                    throw;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in StopAllAndSyncAsync");
            }
            finally
            {
                _dbWriteLock.Release();
                _appStateService.NotifyAllStoppedAndSync();
            }

            // This is called only after _dbWriteLock is released. The pass runs the midnight
            // split, which waits on that lock, so calling it inside the try would wait forever. If
            // the loop is in the middle of a pass, this call returns at once and the stopped rows
            // are uploaded on a later pass.
            await BackgroundTimeSynchronizerAsync().ConfigureAwait(false);
        }


        /// <summary>
        /// Automatic cleanup of old, successfully synchronized WorkTime records
        /// </summary>
        private async Task CleanupOldWorkTimeRecordsAsync()
        {
            // A zero-timeout try, so a second cleanup started while one is running is skipped
            // rather than queued.
            if (!await _cleanupLock.WaitAsync(0))
            {
                _logger.LogDebug("Cleanup already in progress, skipping...");
                return;
            }

            try
            {
                _logger.LogInformation("Starting WorkTime cleanup process...");

                // Deletes rows that are finished, synced in both directions, and stopped before
                // the current time minus RetentionDays. With the default of 90, a row stopped 91
                // days ago is deleted and one stopped 89 days ago is kept. Unsynced rows are kept
                // however old they are, until the 365-day sweep below.
                using var db = new Model.Context();

                // Determine cutoff dates
                var cutoffDate = DateTime.Now.AddDays(-RetentionDays);

                // Find old, successfully synchronized records to remove
                var oldSyncedRecords = await db.WorkTime
                    .Where(w =>
                        // Only completed tasks (stopped)
                        w.IsStartSync == true &&
                        w.IsStopSync == true &&
                        w.FinishStatus != (int)FinishStatus.InProgress &&

                        // Older than retention period
                        w.StopDateTime < cutoffDate
                    )
                    .ToListAsync();

                if (oldSyncedRecords.Any())
                {
                    _logger.LogInformation($"Found {oldSyncedRecords.Count} old synced records to delete");

                    // Remove records
                    db.WorkTime.RemoveRange(oldSyncedRecords);
                    // The deletion is saved before VACUUM, which SQLite cannot run inside a
                    // transaction; no explicit transaction is open here. The 100-row threshold
                    // counts only this first batch.
                    await db.SaveChangesAsync();

                    // SQLite VACUUM optimization (only for large cleanups)
                    if (oldSyncedRecords.Count > 100)
                    {
                        _logger.LogInformation("Running VACUUM to compact database...");
                        await db.Database.ExecuteSqlRawAsync("VACUUM;");
                        _logger.LogInformation("VACUUM completed");
                    }

                    _logger.LogInformation($"Successfully deleted {oldSyncedRecords.Count} old WorkTime records");
                }
                else
                {
                    _logger.LogDebug("No old records to clean up");
                }

                // Additional cleanup: Remove very old records (> 1 year)
                var veryOldCutoffDate = DateTime.Now.AddDays(-365);
                // This sweep deletes by start time alone, including rows that are unsynced or
                // still in progress, and it ignores RetentionDays.
                var veryOldRecords = await db.WorkTime
                    .Where(w => w.StartDateTime < veryOldCutoffDate)
                    .ToListAsync();

                if (veryOldRecords.Any())
                {
                    _logger.LogWarning($"Found {veryOldRecords.Count} VERY old records (>365 days) - removing as safety measure");
                    db.WorkTime.RemoveRange(veryOldRecords);
                    await db.SaveChangesAsync();
                }

                // Statistics after cleanup
                var totalRecords = await db.WorkTime.CountAsync();
                var unsyncedRecords = await db.WorkTime.CountAsync(w => !w.IsStartSync || !w.IsStopSync);
                var activeRecords = await db.WorkTime.CountAsync(w => w.FinishStatus == (int)FinishStatus.InProgress);

                _logger.LogInformation($"WorkTime DB stats - Total: {totalRecords}, Unsynced: {unsyncedRecords}, Active: {activeRecords}");

                // Reached only when every step above succeeded. After an exception _lastCleanup
                // keeps its old value, and the next tick tries again.
                _lastCleanup = DateTime.Now;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during WorkTime cleanup");
            }
            finally
            {
                _cleanupLock.Release();
            }
        }

        /// <summary>
        /// OPTIMIZED dispose method
        /// </summary>
        public void Dispose()
        {
            _logger.LogInformation("WorkingTimeService disposing...");

            // Cancel comes first so that the loop's tick wait ends. StartAsync catches the
            // resulting cancellation, so its task normally completes without faulting and the wait
            // below returns early.
            _cts.Cancel();

            // Wait for background task to complete
            try
            {
                // Waits at most 5 seconds, before the token and locks are disposed. A sync still
                // running past that is left behind.
                _backgroundTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error waiting for background task to complete");
            }

            _cts.Dispose();

            _syncLock?.Dispose();
            _cleanupLock?.Dispose();
            _dbWriteLock?.Dispose();

            _logger.LogInformation("WorkingTimeService disposed");
        }

        #endregion Public

        #region Task activity methods

        /// <summary>
        /// Getting current working Task
        /// </summary>
        public Model.WorkTime GetCurrentWorkingTime()
        {
            using var db = new Model.Context();
            // Returns the newest in-progress row of any user, placeholder rows included, or null
            // when there is none. The context is disposed on return, so the entity is detached and
            // later edits to it are not saved.
            return db.WorkTime
                .Where(w => w.FinishStatus == (int)FinishStatus.InProgress)
                .OrderByDescending(w => w.StartDateTime)
                .FirstOrDefault();
        }

        /// <summary>
        /// Synchronize a running Work Task with a working state
        /// </summary>
        /// <param name="runningWorkTimes"> List of tasks that are currently running (if stay empty then stop all)</param>
        public async Task<bool> SyncRunningTaskWithWBAsync(List<WorkingTask> runningWorkTimes)
        {
            // runningWorkTimes must not be null. The local check counts non-placeholder
            // in-progress rows of every user, but the stop it triggers affects only the logged-in
            // user's rows, because StopTaskAsync filters by user. With no user logged in it stops
            // nothing and still returns false.
            bool anyLocalWorkTimeRunning = false;

            using (var db = new Model.Context())
            {
                // Check whether any task is still running locally
                anyLocalWorkTimeRunning = await db.WorkTime.AnyAsync(w => w.FinishStatus == (int)FinishStatus.InProgress && !(w.RevId == 0 && w.TaskId == 0));
            }

            // If no running tasks from server, but some is running on terminal
            if (runningWorkTimes.Count == 0 && anyLocalWorkTimeRunning)
            {
                _logger.LogDebug("Get tasks from server, any is working, but some was working on local");
                // The taskId of 0 is ignored because all is true.
                await StopTaskAsync(0, FinishStatus.FinishByUser, true);
                return false;
            }

            await _dbWriteLock.WaitAsync();
            try
            {
                using (var db = new Model.Context())
                {
                    await db.SaveChangesAsync();
                }
            }
            finally
            {
                _dbWriteLock.Release();
            }
            return true;
        }

        /// <summary>
        /// Rounds date time to whole seconds method
        /// </summary>
        private static DateTime? GetRoundDateTimeToFullSeconds(DateTime? date = null)
        {
            // Rebuilds the value from its date and clock parts, which drops milliseconds and
            // ticks; the result's Kind is Unspecified. Null or MinValue gives the current time,
            // truncated. Example: 14:05:07.843 becomes 14:05:07.
            if (date == null || date == DateTime.MinValue)
            {
                return new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
            }
            else
            {
                return new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, date.Value.Hour, date.Value.Minute, date.Value.Second);
            }
        }

        /// <summary>
        /// Method starts and stops a new task (at midnight)
        /// </summary>
        public async Task StartAndStopTaskAsync(WorkingTask task, int countedSeconds, bool atMidnight = false)
        {
            // Returns without doing anything when no user is logged in. The break check runs
            // before the lock is taken and throws InvalidOperationException with a user-facing
            // message, so callers must be ready to handle it.
            if (_appStateService.User is null)
            {
                return;
            }

            int UserId = _appStateService.User?.UserId ?? 0;

            // BREAK PROTECTION: Check if user is in break period
            var (isInBreak, breakUntil) = await _workBreakService.IsUserInBreakPeriodAsync(UserId);
            if (isInBreak)
            {
                _logger.LogWarning($"⏸️ Cannot start task - User {UserId} is in break period until {breakUntil:HH:mm}");
                throw new InvalidOperationException($"Nie możesz rozpocząć pracy podczas przerwy. Przerwa kończy się o {breakUntil:HH:mm}");
            }

            // Method takes as start date the same date as stop date
            DateTime? stopDate = DateTime.Now;
            // Stop and start share one instant, so the old row ends in the same second the new one
            // begins, unless the break adjustment moves its stop. Example: at 14:05:07.843 both
            // become 14:05:07, and a row running since 13:00:00 gets TimeAmount 3907.
            DateTime? startDate = DateTime.Now;

            if (atMidnight)
            {
                // The task service's own running task is stopped first. The old rows then end one
                // second before the AtMidnight value, and the new row starts exactly at it.
                _taskService.StopCurrentRunningTask();

                // At midnight team task start at 23:59:59 on past day and new task start at 00:00:00 on new day
                stopDate = DateTime.Now.AtMidnight().AddSeconds(-1);
                startDate = DateTime.Now.AtMidnight();
            }

            stopDate = GetRoundDateTimeToFullSeconds(stopDate);
            startDate = GetRoundDateTimeToFullSeconds(startDate);

            // Create new WorkTime
            var newWorkTime = new WorkTime
            {
                RevId = task.RevisionId,
                TaskId = task.TaskId,
                UserId = _appStateService.User.UserId,
                StartTerminalId = _appStateService.TerminalId,
                CardCode = _appStateService.User.CardCode,
                StartDateTime = startDate.Value,
                IsStartSync = false
            };

            // Wait for sync to complete before local operation
            await _dbWriteLock.WaitAsync();

            // Every error is logged twice, by the inner and the outer catch, and rethrown to the
            // caller. The lock is released in every case.
            try
            {
                using (var db = new Model.Context())
                using (var transaction = db.Database.BeginTransaction())
                {
                    try
                    {
                        // Stop any currently running tasks
                        foreach (var currentTask in db.WorkTime.Where(w => w.UserId == UserId && w.FinishStatus == (int)FinishStatus.InProgress && !(w.RevId == 0 && w.TaskId == 0)))
                        {
                            // BREAK PROTECTION: Adjust stop time if it falls during break window
                            var (adjustedStopDate, breakUntilTime) = await _workBreakService.AdjustStopTimeForBreakAsync(UserId, stopDate.Value);

                            // The break-adjusted stop is computed per row from the same user and
                            // time, so all stopped rows get the same stop. TimeAmount follows the
                            // adjusted stop, not the original time.
                            currentTask.StopDateTime = adjustedStopDate;  // Break-adjusted stop time
                            currentTask.StopTerminalId = _appStateService.TerminalId;
                            currentTask.TimeAmount = (int)(currentTask.StopDateTime - currentTask.StartDateTime).TotalSeconds;
                            currentTask.FinishStatus = (int)FinishStatus.FinishByUser;
                            currentTask.IsStopSync = false;

                            if (breakUntilTime.HasValue)
                            {
                                _logger.LogWarning($"⏸️ Stop time adjusted due to break: {stopDate:HH:mm} → {adjustedStopDate:HH:mm}, break ends at {breakUntilTime:HH:mm}");
                            }
                        }

                        // Save new WorkTime
                        db.Add(newWorkTime);
                        // The stops and the insert are saved together, so a failure leaves the old
                        // row running and adds no new row.
                        await db.SaveChangesAsync();
                        transaction.Commit();

                        _logger.LogInformation($"✅ Started task: RevId={task.RevisionId}, TaskId={task.TaskId}");
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        _logger.LogError(ex, "Failed to start and stop task");
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in StartAndStopTaskAsync");
                throw;
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }

        /// <summary>
        /// Method stops task with specified status
        /// </summary>
        public async Task StopTaskAsync(int taskId, FinishStatus status, bool all = false)
        {
            // Stops the logged-in user's in-progress non-placeholder rows. When all is true it
            // stops every such row; otherwise it stops only rows with the given TaskId. It returns
            // silently when no user is logged in.
            if (_appStateService.User is null)
            {
                return;
            }

            int UserId = _appStateService.User?.UserId ?? 0;
            DateTime? stopDate = GetRoundDateTimeToFullSeconds(DateTime.Now);

            // BREAK PROTECTION: Check if stop falls in break - adjust stop time
            var (adjustedStopDate, breakUntilTime) = await _workBreakService.AdjustStopTimeForBreakAsync(UserId, stopDate.Value);
            // A break end that is not null means the stop fell inside a break. The stop then moves
            // to the adjusted time, and every stopped row gets AutoFinishForBreak instead of the
            // requested status.
            bool stoppingDuringBreak = breakUntilTime.HasValue;
            if (stoppingDuringBreak)
            {
                _logger.LogInformation($"⏸️ User {UserId} stopping during break - adjusted {stopDate:HH:mm} → {adjustedStopDate:HH:mm}");
                stopDate = adjustedStopDate;
            }

            await _dbWriteLock.WaitAsync();

            try
            {
                using (var db = new Model.Context())
                using (var transaction = db.Database.BeginTransaction())
                {
                    try
                    {
                        // Stop specified tasks
                        var query = db.WorkTime.Where(w => w.UserId == UserId && w.FinishStatus == (int)FinishStatus.InProgress && !(w.RevId == 0 && w.TaskId == 0));
                        if (!all)
                        {
                            query = query.Where(w => w.TaskId == taskId);
                        }

                        var tasksToStop = query.ToList();
                        foreach (var task in tasksToStop)
                        {
                            task.StopDateTime = stopDate.Value;
                            task.StopTerminalId = _appStateService.TerminalId;
                            // Example: a start at 09:00:00 and a stop at 09:45:30 give 2730
                            // seconds.
                            task.TimeAmount = (int)(task.StopDateTime - task.StartDateTime).TotalSeconds;
                            // Use AutoFinishForBreak status if stopping during break
                            task.FinishStatus = stoppingDuringBreak ? (int)FinishStatus.AutoFinishForBreak : (int)status;
                            task.IsStopSync = false;
                        }

                        // Saves and commits even when no row matched, and then logs that zero
                        // tasks were stopped.
                        await db.SaveChangesAsync();
                        transaction.Commit();

                        _logger.LogInformation($"✅ Stopped {tasksToStop.Count} task(s){(stoppingDuringBreak ? " (during break, time adjusted)" : "")}");
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        _logger.LogError(ex, "Failed to stop task");
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in StopTaskAsync");
                // Errors are logged and rethrown, so callers such as the synchronous StopTask see
                // a failed stop.
                throw;
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }

        #endregion Task start/stop methods

        #region Synchronous Compatibility Methods

        /// <summary>
        /// Synchronous wrapper for StartAndStopTaskAsync (for legacy code compatibility)
        /// </summary>
        public void StartAndStopTask(WorkingTask task, int countedSeconds, bool atMidnight = false)
        {
            // GetAwaiter().GetResult() blocks the calling thread until the async method ends. It
            // rethrows that method's exception as is, not wrapped in AggregateException.
            StartAndStopTaskAsync(task, countedSeconds, atMidnight).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Synchronous wrapper for StopTaskAsync (for legacy code compatibility)
        /// </summary>
        public void StopTask(int taskId, FinishStatus status, bool all = false)
        {
            // Exceptions from StopTaskAsync, including database failures, reach the caller
            // directly.
            StopTaskAsync(taskId, status, all).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Synchronous wrapper for SyncRunningTaskWithWBAsync (for legacy code compatibility)
        /// </summary>
        public bool SyncRunningTaskWithWB(List<WorkingTask> runningWorkTimes)
        {
            return SyncRunningTaskWithWBAsync(runningWorkTimes).GetAwaiter().GetResult();
        }

        #endregion Synchronous Compatibility Methods

        #region API → local reverse sync (live timer refresh)

        /// <summary>
        /// Applies fields (ServerId, RevId, TaskId, UserId, times, status) from an API WorkingTimeDTO
        /// onto an existing local WorkTime. Returns true if anything changed on the entity.
        /// </summary>
        private bool ApplyApiDataToLocal(WorkTime local, WorkingTimeDTO api, Dictionary<(int RevisionId, int UserId), int> taskIdByRevisionAndUser)
        {
            // Compares the rows field by field and overwrites the local value wherever the server
            // differs. It returns whether any assignment happened. RevId and UserId are always
            // taken from the API. TaskId is taken only when the pair resolves to a nonzero id, and
            // ServerId only for a positive API id.
            bool changed = false;

            // 1) ServerId — always align with server
            if (api.id > 0 && local.ServerId != api.id)
            {
                _logger.LogDebug($"   [{local.Id}] ServerId: {local.ServerId} → {api.id}");
                local.ServerId = api.id;
                changed = true;
            }

            // 2) RevId — align server value
            if (local.RevId != api.revisionId)
            {
                _logger.LogDebug($"   [{local.Id}] RevId: {local.RevId} → {api.revisionId}");
                local.RevId = api.revisionId;
                changed = true;
            }

            // 3) TaskId — resolve from task identity (RevisionId + UserId)
            if (taskIdByRevisionAndUser.TryGetValue((api.revisionId, api.userId), out var resolvedTaskId) && resolvedTaskId != 0 && local.TaskId != resolvedTaskId)
            {
                _logger.LogDebug($"   [{local.Id}] TaskId: {local.TaskId} → {resolvedTaskId}");
                local.TaskId = resolvedTaskId;
                changed = true;
            }

            // 4) UserId — match server
            if (local.UserId != api.userId)
            {
                _logger.LogDebug($"   [{local.Id}] UserId: {local.UserId} → {api.userId}");
                local.UserId = api.userId;
                changed = true;
            }

            // 5) Start/Stop datetime — align with API
            if (TryGetApiStartDateTime(api, out var apiStart))
            {
                // A local start within two seconds of the server's start is kept. Example: local
                // 10:00:00 against API 10:00:02 is left unchanged, but against 10:00:03 it is
                // replaced. The stop check below uses exact equality instead.
                if (Math.Abs((local.StartDateTime - apiStart).TotalSeconds) > 2)
                {
                    _logger.LogDebug($"   [{local.Id}] Start: {local.StartDateTime:HH:mm:ss} → {apiStart:HH:mm:ss}");
                    local.StartDateTime = apiStart;
                    changed = true;
                }
            }

            // Stop data is applied only when the API marks the row finished and its stop text
            // parses. A finished row with no parsable stop keeps its local stop.
            if (api.finished && TryGetApiStopDateTime(api, out var apiStop))
            {
                if (local.StopDateTime != apiStop)
                {
                    _logger.LogDebug($"   [{local.Id}] Stop: {local.StopDateTime:HH:mm:ss} → {apiStop:HH:mm:ss}");
                    local.StopDateTime = apiStop;
                    local.IsStopSync = true;   // server already has it; no need to upload again
                    changed = true;
                }

                // If server says finished but local still thinks InProgress, sync the finish status
                if (local.FinishStatus == (int)FinishStatus.InProgress)
                {
                    // An API status of zero falls back to FinishByUser.
                    local.FinishStatus = api.status != 0 ? api.status : (int)FinishStatus.FinishByUser;
                    changed = true;
                }
            }

            // 6) TimeAmount — take from server if API provides it
            if (api.timeAmount > 0 && local.TimeAmount != api.timeAmount)
            {
                // A zero or negative amount from the API leaves the local amount as it is.
                local.TimeAmount = api.timeAmount;
                changed = true;
            }

            // 7) FinishStatus — if server says unfinished (timer still running) align local.
            // Unless we have a pending stop not yet uploaded — in that case local takes priority to avoid
            // resurrecting a locally finished entry back to InProgress.
            if (!api.finished)
            {
                // A pending stop is a stop time that is set but not yet uploaded. Example: a row
                // stopped locally a few seconds before the pull has IsStopSync false, so the
                // server's still-running copy does not reopen it.
                bool hasPendingStop = local.StopDateTime != default && !local.IsStopSync;
                if (hasPendingStop)
                {
                    _logger.LogDebug($"   [{local.Id}] API says unfinished but local has pending stop (IsStopSync=false, FinishStatus={local.FinishStatus}) — preserving local stop");
                }
                else
                {
                    if (local.FinishStatus != (int)FinishStatus.InProgress)
                    {
                        _logger.LogDebug($"   [{local.Id}] Status: {local.FinishStatus} → {(int)FinishStatus.InProgress} (API unfinished)");
                        local.FinishStatus = (int)FinishStatus.InProgress;
                        changed = true;
                    }

                    if (local.StopDateTime != default)
                    {
                        // API says unfinished, so there should be no stop time.
                        // Clear local stop fields and force upload on next cycle.
                        _logger.LogDebug($"   [{local.Id}] Clearing StopDateTime because API indicates unfinished record");
                        local.StopDateTime = default;
                        local.IsStopSync = false;
                        changed = true;
                    }
                }
            }
            else if (api.status != 0 && local.FinishStatus != api.status)
            {
                // For finished rows, a nonzero API status replaces the local one, including a
                // status set a few lines above.
                _logger.LogDebug($"   [{local.Id}] Status: {local.FinishStatus} → {api.status}");
                local.FinishStatus = api.status;
                changed = true;
            }

            // 8) Mark as synced whenever we applied API edits, so background sync does not upload the start again.
            if (changed)
            {
                // Nothing is flagged when no field changed, so an unchanged row keeps its flags
                // and its LastSyncDateTime.
                local.IsStartSync = true;
                local.LastSyncDateTime = DateTime.UtcNow;
            }

            return changed;
        }

        /// <summary>
        /// Pulls current work times from the API and applies them onto matching local WorkTime rows,
        /// imports rows missing locally and stops local active rows the server no longer has.
        /// </summary>
        private async Task SyncActiveWorkTimeFromApiAsync()
        {
            // Runs in three stages. First it picks the start date. Then it fetches the server list
            // and merges repeated rows. Finally, under _dbWriteLock and one transaction, it
            // removes local duplicates, updates matched rows, imports unknown ones and closes
            // local running rows the server no longer has. A fetch error or an empty list returns
            // before the database is touched. Errors inside the transaction roll it back and are
            // logged, not rethrown.
            _logger.LogInformation($"========================== SyncActiveWorkTimeFromApiAsync  ======================");

            var dateFrom = DateOnly.FromDateTime(DateTime.Now);
            try
            {
                // If the latest local sync happened on an earlier day, query the API from that day
                // to keep cross-day unfinished records visible.
                using var dateCheckContext = new Model.Context();
                // Only rows synced in either direction count. Example: if the latest sync was at
                // 00:30 local time today, subtracting one hour gives 23:30 yesterday, so the query
                // starts yesterday. A latest sync later in the day leaves dateFrom at today.
                var latestLocalActivityUtc = await dateCheckContext.WorkTime
                    .AsNoTracking()
                    .Where(w => (w.IsStartSync || w.IsStopSync) && w.LastSyncDateTime > DateTime.MinValue)
                    .MaxAsync(w => (DateTime?)w.LastSyncDateTime);

                if (latestLocalActivityUtc.HasValue)
                {
                    // LastSyncDateTime is written with UtcNow in this class, so it is converted to
                    // local time here.
                    var localLatestActivityDate = latestLocalActivityUtc.Value.ToLocalTime();
                    var dateFromCandidate = DateOnly.FromDateTime(localLatestActivityDate.AddHours(-1));
                    if (dateFromCandidate < dateFrom)
                    {
                        dateFrom = dateFromCandidate;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to determine reverse sync dateFrom from local DB. Falling back to today.");
            }

            List<WorkingTimeDTO>? apiList;
            try
            {
                apiList = await _rennetiaApiWrapper.GetWorkingTimesAsync(dateFrom);
                _logger.LogInformation("Reverse sync date range starts from {DateFrom:yyyy-MM-dd}", dateFrom);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to fetch working times from API - skipping reverse sync");
                return;
            }

            if (apiList == null || apiList.Count == 0)
            {
                _logger.LogDebug("API returned empty work times list - ignoring (possible API error)");
                return;
            }

            // Collapse duplicated API rows (same user + rev + finished + start) before any matching/duplicate-removal logic.
            var apiWorkTimes = apiList
                .Where(a => a.id > 0 && TryGetApiStartDateTime(a, out _))
                .GroupBy(a => new
                {
                    UserId = a.userId,
                    RevId = a.revisionId,
                    finished = a.finished,
                    Start = TryGetApiStartDateTime(a, out var startDateTime) ? startDateTime : DateTime.MinValue
                })
                .Select(g =>
                {
                    // Rows with an id that is not positive, or a start that does not parse, are
                    // dropped before grouping. Each group keeps the row with the highest id. The
                    // warning fires only for unfinished groups, though finished groups are merged
                    // the same way. A finished row and an unfinished row with the same start stay
                    // separate, because finished is part of the key.
                    if (g.Count() > 1 && !g.Key.finished)
                    {
                        _logger.LogWarning($"⚠️ API duplicate active rows detected for UserId={g.Key.UserId}, RevId={g.Key.RevId}, Start={g.Key.Start:yyyy-MM-dd HH:mm:ss}. Keeping newest id and ignoring {g.Count() - 1} duplicate(s).");
                    }

                    return g
                        .OrderByDescending(x => x.id)
                        .First();
                })
                .ToList();

            // Set of users present in API response - restricts the sync to relevant users only
            // and avoids touching other users/stations whose data is not part of this sync.
            var usersInApiResponse = apiWorkTimes.Select(a => a.userId).Distinct().ToHashSet();

            // Sync window start = dateFrom (matching API request), converted to DateTime at midnight local
            var syncWindowStart = dateFrom.ToDateTime(TimeOnly.MinValue);

            // The window starts at local midnight of dateFrom, the same day sent to the API, so
            // the windowed local rows and the server list cover the same range.
            await _dbWriteLock.WaitAsync();
            try
            {
                using var db = new Model.Context();
                using var dbTransaction = db.Database.BeginTransaction();

                try
                {
                    bool anyChanges = false;

                    // Local rows of the users in the API response within the sync window
                    var windowed = await db.WorkTime
                        .Where(w => usersInApiResponse.Contains(w.UserId)
                                 && w.StartDateTime >= syncWindowStart)
                        .ToListAsync();

                    // Remove local duplicate active rows (same UserId + RevId + StartDateTime)
                    var duplicateActiveGroups = await db.WorkTime
                        .Where(w => w.FinishStatus == (int)FinishStatus.InProgress
                                 && w.IsStartSync
                                 && !(w.RevId == 0 && w.TaskId == 0))
                        .ToListAsync();

                    // This duplicate check covers every user's start-synced running rows, not only
                    // the users in the response. The keeper is chosen by latest LastSyncDateTime,
                    // then by having a ServerId, then by highest local Id. Removals are saved
                    // together with everything else at the end.
                    foreach (var group in duplicateActiveGroups
                                .GroupBy(w => new { w.UserId, w.RevId, w.StartDateTime })
                                .Where(g => g.Count() > 1))
                    {
                        var keeper = group
                            .OrderByDescending(w => w.LastSyncDateTime)
                            .ThenByDescending(w => w.ServerId.HasValue)
                            .ThenByDescending(w => w.Id)
                            .First();

                        foreach (var drop in group.Where(w => w.Id != keeper.Id))
                        {
                            _logger.LogWarning($"   🗑️ Removing local duplicate active: LocalId={drop.Id}, UserId={drop.UserId}, RevId={drop.RevId}, Start={drop.StartDateTime:yyyy-MM-dd HH:mm:ss} (keeping LocalId={keeper.Id})");
                            db.WorkTime.Remove(drop);
                            anyChanges = true;
                        }
                    }

                    // Local InProgress entries already uploaded, with a resolved task
                    var unfinishedLocal = await db.WorkTime
                        .Where(w => w.FinishStatus == (int)FinishStatus.InProgress
                                 && w.IsStartSync
                                 && !(w.RevId == 0 && w.TaskId == 0))
                        .ToListAsync();

                    // Resolve TaskId from (RevisionId, ResponsibilityUserId) identity (UserId is stored in WorkTime).
                    var tasksResolved = await db.Tasks
                        .AsNoTracking()
                        .Where(t => usersInApiResponse.Contains(t.ResponsibilityUserId))
                        .Select(t => new
                        {
                            t.RevisionId,
                            t.ResponsibilityUserId,
                            t.TaskId
                        })
                        .ToListAsync();

                    // ToDictionary throws on a repeated (RevisionId, ResponsibilityUserId) pair,
                    // and the user-profile map below throws on a repeated UserId. Either one rolls
                    // the whole pass back through the catch.
                    var taskIdByRevisionAndUser = tasksResolved.ToDictionary(
                        k => (k.RevisionId, k.ResponsibilityUserId),
                        v => v.TaskId);

                    var userProfiles = await db.UserProfiles
                        .AsNoTracking()
                        .Where(u => usersInApiResponse.Contains(u.UserId))
                        .ToListAsync();

                    var userCardByUserId = userProfiles
                        .ToDictionary(u => u.UserId, u => u.CardCode ?? string.Empty);

                    // Index windowed local rows by ServerId and remove local rows sharing the same ServerId.
                    var localByServerId = new Dictionary<int, WorkTime>();

                    // API rows are matched only by ServerId, so a local row without a ServerId is
                    // never matched here. Among local rows that share a ServerId, the one with the
                    // latest LastSyncDateTime is kept and the others are deleted.
                    foreach (var group in windowed
                                .Where(w => w.ServerId.HasValue)
                                .GroupBy(w => w.ServerId.Value))
                    {
                        var keeper = group
                            .OrderByDescending(w => w.LastSyncDateTime)
                            .First();

                        localByServerId[group.Key] = keeper;

                        foreach (var drop in group.Where(w => w.Id != keeper.Id))
                        {
                            _logger.LogWarning($"   🗑️ Removing duplicate: LocalId={drop.Id}, ServerId={drop.ServerId} (keeping LocalId={keeper.Id})");
                            db.WorkTime.Remove(drop);
                            anyChanges = true;
                        }
                    }

                    // Track which local entries we've matched with API
                    var matchedLocalIds = new HashSet<int>();

                    // Iterate over API records
                    foreach (var api in apiWorkTimes)
                    {
                        // Repeats the filter already applied while merging, and supplies apiStart
                        // for the import below.
                        if (api.id <= 0 || !TryGetApiStartDateTime(api, out var apiStart))
                            continue;

                        // Match local row by ServerId
                        if (localByServerId.TryGetValue(api.id, out var matchedLocal))
                        {
                            // apply all fields from API (only if something changed)
                            if (ApplyApiDataToLocal(matchedLocal, api, taskIdByRevisionAndUser))
                            {
                                anyChanges = true;
                            }
                            // Matched ids are recorded so that phase 2 does not close rows the
                            // server still has.
                            matchedLocalIds.Add(matchedLocal.Id);
                            continue;
                        }

                        {
                            // Backend has record for another terminal
                            var resolvedTaskId = taskIdByRevisionAndUser.TryGetValue((api.revisionId, api.userId), out var tid) ? tid : 0;

                            // A server row with no local match becomes a new local row tagged
                            // ApiImportTerminalId. It is marked start-synced and carries the
                            // server id, so the upload pass does not send it back as a start. A
                            // pair that does not resolve to a task gives TaskId 0.
                            var newWorkTime = new WorkTime
                            {
                                RevId = api.revisionId,
                                TaskId = resolvedTaskId,
                                UserId = api.userId,
                                CardCode = userCardByUserId.TryGetValue(api.userId, out var card) ? card : string.Empty,
                                StartTerminalId = ApiImportTerminalId,
                                StartDateTime = apiStart,
                                IsStartSync = true,
                                FinishStatus = api.finished ? (api.status != 0 ? api.status : (int)FinishStatus.FinishByUser) : (int)FinishStatus.InProgress,
                                ServerId = api.id
                            };

                            // Example: a finished row with start 12:00:00, stop 12:30:00 and
                            // timeAmount 0 gets 1800. A finished row whose stop does not parse
                            // keeps IsStopSync false while its status is already finished, which
                            // puts it in the next upload pass's stop list.
                            if (api.finished && TryGetApiStopDateTime(api, out var apiStopForImport))
                            {
                                newWorkTime.StopDateTime = apiStopForImport;
                                newWorkTime.IsStopSync = true;
                                if (newWorkTime.FinishStatus == (int)FinishStatus.InProgress)
                                {
                                    newWorkTime.FinishStatus = (int)FinishStatus.FinishByUser;
                                }

                                newWorkTime.TimeAmount = api.timeAmount > 0
                                    ? api.timeAmount
                                    : (int)(apiStopForImport - apiStart).TotalSeconds;
                            }
                            else if (api.timeAmount > 0)
                            {
                                newWorkTime.TimeAmount = api.timeAmount;
                            }

                            db.WorkTime.Add(newWorkTime);
                            _logger.LogDebug($"   New record from API: ServerId={api.id}, RevId={api.revisionId}, UserId={api.userId}, finished={api.finished}");
                            anyChanges = true;
                        }
                    }

                    // Phase 2: local active rows that were not matched against the API → stop them.
                    // Restricted to local rows whose UserId came back in the API response (i.e. API is authoritative for them).
                    foreach (var local in unfinishedLocal)
                    {
                        // Only act on users present in the API response; otherwise API has no opinion (other terminals/users not synced).
                        if (!usersInApiResponse.Contains(local.UserId)) continue;

                        // Skip rows already matched
                        if (matchedLocalIds.Contains(local.Id)) continue;

                        // Rows without a ServerId cannot be compared with the server
                        if (local.ServerId == null)
                        {
                            _logger.LogDebug($"   Skipping unmatched active without ServerId: LocalId={local.Id}, UserId={local.UserId}");
                            continue;
                        }

                        // Uses the unrounded current time and status 69; status 69 keeps the row
                        // out of both upload queries, and IsStopSync is set as well. Only
                        // start-synced running rows with a ServerId, whose user is in the
                        // response, reach this point.
                        local.StopDateTime = DateTime.Now;
                        local.StopTerminalId = null;
                        local.TimeAmount = (int)(local.StopDateTime - local.StartDateTime).TotalSeconds;
                        local.FinishStatus = 69;
                        local.IsStopSync = true;  // server already does not contain it; no need to upload
                        _logger.LogDebug($"   Stopping unmatched active: LocalId={local.Id}, ServerId={local.ServerId}, UserId={local.UserId}");
                        anyChanges = true;
                    }

                    // Save if anything changed
                    if (anyChanges)
                    {
                        await db.SaveChangesAsync();
                        _logger.LogInformation("✅ Reverse sync completed - changes applied");
                    }
                    else
                    {
                        _logger.LogDebug("Reverse sync: all users consistent with API");
                    }

                    // Commit runs even when nothing changed, so the transaction is always closed
                    // before the write lock is released. Listeners hear of changes once committed.
                    dbTransaction.Commit();
                    if (anyChanges)
                        _appStateService.NotifyOnWorkTimeCountingChangedOnBackend();
                }
                catch (Exception ex)
                {
                    dbTransaction.Rollback();
                    _logger.LogError(ex, "❌ Error during reverse work time sync");
                }
            }
            finally
            {
                _dbWriteLock.Release();
            }
        }

        private static bool TryGetApiStartDateTime(WorkingTimeDTO dto, out DateTime startDateTime)
        {
            startDateTime = default;
            // Reads the nested dateTime text. A missing startDate or blank text returns false and
            // leaves startDateTime at its default. DateTime.TryParse uses the current culture and
            // converts a text with a UTC offset to local time.
            var dateTimeText = dto.startDate?.dateTime;
            if (string.IsNullOrWhiteSpace(dateTimeText))
            {
                return false;
            }

            return DateTime.TryParse(dateTimeText, out startDateTime);
        }

        private static bool TryGetApiStopDateTime(WorkingTimeDTO dto, out DateTime stopDateTime)
        {
            stopDateTime = default;
            // Follows the same rules as the start parser, applied to the stop date.
            var dateTimeText = dto.stopDate?.dateTime;
            if (string.IsNullOrWhiteSpace(dateTimeText))
            {
                return false;
            }

            return DateTime.TryParse(dateTimeText, out stopDateTime);
        }

        private static bool TryGetDateTimeFromJsonElement(System.Text.Json.JsonElement element, out DateTime dateTime)
        {
            // Accepts a date in one of three forms: a plain string; an object whose dateTime
            // property, or failing that its date property, is a string; or an array, searched
            // recursively, where the first element that parses wins. Numbers, booleans, null and
            // any other shape return false.
            dateTime = default;

            if (element.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return DateTime.TryParse(element.GetString(), out dateTime);
            }

            if (element.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                if (element.TryGetProperty("dateTime", out var dateTimeElement) && dateTimeElement.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(dateTimeElement.GetString(), out dateTime))
                {
                    return true;
                }

                if (element.TryGetProperty("date", out var dateElement) && dateElement.ValueKind == System.Text.Json.JsonValueKind.String && DateTime.TryParse(dateElement.GetString(), out dateTime))
                {
                    return true;
                }
            }

            if (element.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var item in element.EnumerateArray())
                {
                    if (TryGetDateTimeFromJsonElement(item, out dateTime))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion

        /// <summary>
        /// Copies ServerId values from successfully saved API items back to local <see cref="WorkTime"/> rows.
        /// MyLocalId on <see cref="BatchSaveResultItemDTO"/> is the primary key matching key.
        /// </summary>
        private void ApplyServerIds(IReadOnlyList<WorkTime> workTimes, IReadOnlyList<BatchSaveResultItemDTO> results)
        {
            // Null or empty results return without touching any row. Example: for rows with local
            // ids 5 and 6 and a result only for 5, the log shows applied 1 and skipped 1, provided
            // 5's ServerId actually changes.
            if (results == null || results.Count == 0)
            {
                _logger.LogDebug("ApplyServerIds: no results to apply");
                return;
            }

            // Index successful results by MyLocalId for O(1) lookup
            var resultsByLocalId = new Dictionary<int, BatchSaveResultItemDTO>();
            // Results that lack a local id or a server id, or that did not succeed, are ignored.
            // When a local id repeats, the last result for it wins.
            foreach (var r in results)
            {
                if (r.MyLocalId.HasValue && r.Success && r.ServerId.HasValue)
                    resultsByLocalId[r.MyLocalId.Value] = r;
            }

            int updated = 0, skipped = 0;
            foreach (var wt in workTimes)
            {
                if (resultsByLocalId.TryGetValue(wt.Id, out var result))
                {
                    // A row whose ServerId already matches counts as neither applied nor skipped,
                    // so the two counts can add up to less than the total.
                    if (wt.ServerId != result.ServerId)
                    {
                        _logger.LogDebug($"   LocalId={wt.Id} → ServerId={result.ServerId}");
                        wt.ServerId = result.ServerId;
                        updated++;
                    }
                }
                else
                {
                    skipped++;
                    _logger.LogDebug($"   LocalId={wt.Id}: no matching result from API");
                }
            }
            _logger.LogInformation($"📌 ApplyServerIds: applied={updated}, skipped={skipped}, total={workTimes.Count}");
        }
    }
}
