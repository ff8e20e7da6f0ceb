/*
 * Keeps a local Tasks table in step with a remote task API and exposes the visible subset as
 * WorkingTask lists. The constructor starts a periodic loop and a first full sync. On each tick
 * the loop runs GetTasksAsync and then, when enabled and due, CleanupOldTasksAsync. GetTasksAsync
 * picks a full or incremental date window, fetches from the API and merges the rows into the
 * database by the key (RevisionId, ResponsibilityUserId). It then caches the visible tasks in
 * LastDownloadedWorkingTasks, or builds that cache from local rows if the fetch fails. In-progress
 * WorkTime rows keep tasks visible and shield them from deletion, and each of the two semaphores
 * turns an overlapping sync or cleanup into a skip rather than a wait.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TimeTracking.API;
using TimeTracking.Helpers;
using TimeTracking.Model;

namespace TimeTracking.Services
{
    /// <summary>
    /// Each instance starts its own timer loop and initial sync from the constructor, so every
    /// instance created fetches on its own and keeps doing so until Dispose cancels its loop.
    /// </summary>
    public class TaskService : IDisposable
    {
        /// <summary>
        /// This is the only status that counts as active. IsAtWorkStatus compares it against a
        /// trimmed status, ignoring case.
        /// </summary>
        private const string AtWorkStatus = "At work";
        private readonly ILogger<TaskService> _logger;
        private readonly RennetiaApiWrapper _rennetiaApiWrapper;
        private readonly AppStateEventHelper _appStateService;
        private readonly IConfiguration _configuration;

        /// <summary>
        /// Holds the visible tasks from the last GetTasksAsync that assigned it and stays null
        /// before that. Each sync replaces the whole list rather than changing it, and a skipped
        /// sync returns it as it stands.
        /// </summary>
        public System.Collections.Immutable.ImmutableList<TimeTracking.Model.WorkingTask> LastDownloadedWorkingTasks;
        /// <summary>
        /// This is the periodic loop's task, which Dispose waits on. The constructor's initial sync
        /// task is not stored here.
        /// </summary>
        private Task? _backgroundTask;
        /// <summary>
        /// Only the periodic timer observes this token. GetTasksAsync and the cleanup methods take
        /// no token, so a sync already under way runs on after cancellation.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Taken with a zero timeout, so a second cleanup that arrives while one is running returns
        /// at once instead of queuing.
        /// </summary>
        private readonly SemaphoreSlim _cleanupLock = new(1, 1);
        /// <summary>
        /// Lets one GetTasksAsync run at a time. An overlapping caller gets the cached list rather
        /// than waiting.
        /// </summary>
        private readonly SemaphoreSlim _syncLock = new(1, 1);
        /// <summary>
        /// While true, GetTasksAsync uses the full window even when forceFullSync is false. It is
        /// cleared only after an API fetch succeeds, so a failed first fetch makes the next one
        /// full again.
        /// </summary>
        private bool _isFirstSync = true;
        private DateTime? _lastSuccessfulSync = null;
        /// <summary>
        /// Stays null until a full fetch succeeds. While it is null the periodic loop never forces
        /// a full sync itself and relies on _isFirstSync or an empty table to trigger one.
        /// </summary>
        private DateTime? _lastFullSync = null;
        /// <summary>
        /// MinValue makes the first ShouldRunCleanup check true, so cleanup runs on the first tick
        /// if it is enabled.
        /// </summary>
        private DateTime _lastCleanup = DateTime.MinValue;

        // Configuration properties
        private bool EnableAutoCleanup => _configuration.GetValue<bool>("TaskCleanup:EnableAutoCleanup", true);
        /// <summary>
        /// This and the properties around it read configuration on every access, so a reloaded
        /// value applies at its next use. Finished tasks last updated longer than this many months
        /// ago become deletion candidates.
        /// </summary>
        private int RetentionMonths => _configuration.GetValue<int>("TaskCleanup:RetentionMonths", 2);
        /// <summary>
        /// This is the minimum number of hours between scheduled cleanups, counted from the last
        /// cleanup that finished without an exception.
        /// </summary>
        private int CleanupIntervalHours => _configuration.GetValue<int>("TaskCleanup:CleanupIntervalHours", 24);
        /// <summary>
        /// Serves three purposes: the look-back window of a full sync, the earliest date an
        /// incremental sync may ask from, and the age past which cleanup deletes tasks of any
        /// status.
        /// </summary>
        private int MaxDataAgeMonths => _configuration.GetValue<int>("TaskCleanup:MaxDataAgeMonths", 12);
        /// <summary>
        /// A full sync completed at 08:00 with the default of 12 makes the first tick at or after
        /// 20:00 force a new full sync.
        /// </summary>
        private int FullSyncIntervalHours => _configuration.GetValue<int>("DataSync:FullSyncIntervalHours", 12);

        /// <summary>
        /// The loop's first tick comes one interval after start, so the initial sync normally runs
        /// first. If the two do overlap, _syncLock makes the later call return the cached list.
        /// </summary>
        public TaskService(RennetiaApiWrapper rennetiaApiWrapper, ILogger<TaskService> logger, AppStateEventHelper appStateService, IConfiguration configuration)
        {
            _rennetiaApiWrapper = rennetiaApiWrapper;
            _appStateService = appStateService;
            _logger = logger;
            _configuration = configuration;

            // Start background task
            _backgroundTask = Task.Run(() => StartPeriodicTaskFetchAsync());

            // Initialize - perform initial FULL sync
            _logger.LogInformation("🚀 TaskService starting - initial FULL sync (last {0} months)", MaxDataAgeMonths);
            // The result is discarded and the task is not tracked, so Dispose does not wait for
            // it.
            _ = Task.Run(async () => await GetTasksAsync(forceFullSync: true));
        }

        /// <summary>
        /// Runs until the token is cancelled or an unexpected exception escapes an iteration. The
        /// steps within one iteration run one after another, never in parallel.
        /// </summary>
        private async Task StartPeriodicTaskFetchAsync()
        {
            // PeriodicTimer needs a positive period, so a configured value of zero or below makes
            // the timer constructor throw before the loop starts.
            int intervalMinutes = _configuration.GetValue<int>("DataSync:TaskFetchIntervalMinutes", 5);
            // The timer is disposed when this method returns, which covers both cancellation and
            // error exits.
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(intervalMinutes));
            int checkCount = 0;

            _logger.LogInformation($"TaskService periodic fetch started - interval: {intervalMinutes} minutes");

            try
            {
                // PeriodicTimer keeps at most one pending tick. A sync that runs longer than the
                // interval is followed by a single tick, not a backlog.
                while (await timer.WaitForNextTickAsync(_cts.Token))
                {
                    checkCount++;

                    // Log health status every 1 hour (12 iterations for 5-min interval)
                    if (checkCount % Math.Max(1, 60 / intervalMinutes) == 0)
                    {
                        // Integer division truncates the byte count to whole megabytes, so
                        // 5,500,000 bytes shows as 5 MB.
                        var memoryUsage = GC.GetTotalMemory(false) / 1024 / 1024;
                        _logger.LogInformation($"TaskService health check - Iteration: {checkCount}, Memory: {memoryUsage} MB");
                    }

                    // Check full sync trigger
                    bool forceFullSync = false;
                    // e.g. a last full sync at 08:00 and a tick at 20:03 give 12.05 hours, which
                    // meets the 12-hour default and forces a full sync.
                    if (_lastFullSync.HasValue)
                    {
                        var hoursSinceLastFullSync = (DateTime.Now - _lastFullSync.Value).TotalHours;
                        if (hoursSinceLastFullSync >= FullSyncIntervalHours)
                        {
                            _logger.LogInformation($"⏰ Periodic FULL sync triggered - last full sync was {hoursSinceLastFullSync:F1} hours ago (threshold: {FullSyncIntervalHours}h)");
                            forceFullSync = true;
                        }
                    }

                    // Fetch tasks
                    await GetTasksAsync(forceFullSync: forceFullSync);

                    // Check cleanup (only if enabled)
                    if (EnableAutoCleanup && ShouldRunCleanup())
                    {
                        // Cleanup runs after the sync in the same iteration and is skipped
                        // entirely when EnableAutoCleanup is false.
                        await CleanupOldTasksAsync();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Dispose cancels _cts, and the timer wait surfaces that as this exception, which
                // ends the loop quietly.
                _logger.LogInformation("Task fetch timer cancelled");
            }
            catch (Exception ex)
            {
                // Any other exception that escapes an iteration ends the loop for the rest of the
                // service's life. No further periodic syncs or cleanups happen after it.
                _logger.LogError(ex, "Error in periodic task fetch");
            }
        }

        /// <summary>
        /// With a last cleanup at 10:00 on Monday and the default of 24 hours, this returns true
        /// from 10:00 on Tuesday.
        /// </summary>
        private bool ShouldRunCleanup()
        {
            var hoursSinceLastCleanup = (DateTime.Now - _lastCleanup).TotalHours;
            return hoursSinceLastCleanup >= CleanupIntervalHours;
        }

        /// <summary>
        /// Deletes old finished tasks in four steps. Failures are logged and swallowed, and the
        /// lock is released on every path, including the early return when nothing is found.
        /// </summary>
        private async Task CleanupOldTasksAsync()
        {
            // Wait(0) never blocks: it returns false immediately if another cleanup holds the
            // lock.
            if (!_cleanupLock.Wait(0))
            {
                _logger.LogDebug("Task cleanup already in progress, skipping...");
                return;
            }

            try
            {
                _logger.LogInformation("Starting Task cleanup process...");
                // Each cleanup opens its own Context, separate from the one GetTasksAsync uses.
                using var db = new Context();

                // With the default RetentionMonths of 2, a run on 15 May uses a cutoff of 15
                // March.
                var cutoffDate = DateTime.Now.AddMonths(-RetentionMonths);

                // STEP 1: Get candidates for deletion
                var candidates = await db.Tasks
                    .Where(t => t.SystemUpdateAt < cutoffDate &&
                               (t.Status == "Zakończone" || t.Status == "Zamknięte" ||
                                t.Status == "Finished" || t.Status == "Closed"))
                    .ToListAsync();

                // The cleanup time is recorded even when nothing matched, so the next check is
                // again CleanupIntervalHours away.
                if (!candidates.Any())
                {
                    _logger.LogDebug("No old tasks to clean up");
                    _lastCleanup = DateTime.Now;
                    return;
                }

                // The WorkTime query below collects RevIds from rows that are not in progress and
                // lack a start or a stop sync flag. These count as unsynced work.
                _logger.LogInformation($"Found {candidates.Count} candidate tasks for cleanup");

                // STEP 2: PROTECTION - Check if tasks have unsynced WorkTime
                var revisionIdsWithUnsynced = await db.WorkTime
                    .Where(w => (!w.IsStartSync || !w.IsStopSync) && w.FinishStatus != (int)FinishStatus.InProgress)
                    .Select(w => w.RevId)
                    .Distinct()
                    .ToListAsync();

                // STEP 3: Filter out tasks with unsynced WorkTime
                var tasksToDelete = candidates
                    .Where(t => !revisionIdsWithUnsynced.Contains(t.RevisionId))
                    .ToList();

                // Protection is matched by RevisionId alone. Unsynced work on a revision by any
                // user therefore keeps every user's copy of that revision.
                var protectedCount = candidates.Count - tasksToDelete.Count;

                if (protectedCount > 0)
                {
                    _logger.LogWarning($"Skipped {protectedCount} tasks with unsynced work time records");
                }

                // Nothing is deleted when every candidate is protected, but the steps below still
                // run.
                if (tasksToDelete.Any())
                {
                    _logger.LogInformation($"Deleting {tasksToDelete.Count} old finished tasks");

                    db.Tasks.RemoveRange(tasksToDelete);
                    // This commits the step-two deletions on their own, before the very-old pass
                    // below.
                    await db.SaveChangesAsync();

                    // VACUUM if significant cleanup
                    if (tasksToDelete.Count > 100)
                    {
                        _logger.LogInformation("Running VACUUM to compact database...");
                        // VACUUM rebuilds the database file to reclaim freed space. It runs only
                        // when more than 100 rows were removed in this pass.
                        await db.Database.ExecuteSqlRawAsync("VACUUM;");
                        _logger.LogInformation("VACUUM completed");
                    }

                    _logger.LogInformation($"Successfully deleted {tasksToDelete.Count} old tasks");
                }

                // STEP 4: Extra safety - very old (12+ months) tasks
                var veryOldCutoffDate = DateTime.Now.AddMonths(-MaxDataAgeMonths);
                // This pass ignores status, unsynced work time and running work time, and deletes
                // anything older than MaxDataAgeMonths (12 by default).
                var veryOldTasks = await db.Tasks
                    .Where(t => t.SystemUpdateAt < veryOldCutoffDate)
                    .ToListAsync();

                if (veryOldTasks.Any())
                {
                    // Delete regardless of status for very old tasks
                    _logger.LogWarning($"Found {veryOldTasks.Count} VERY old tasks (>{MaxDataAgeMonths} months) - removing as safety measure");

                    db.Tasks.RemoveRange(veryOldTasks);
                    await db.SaveChangesAsync();
                }

                // Log statistics
                var totalTasks = await db.Tasks.CountAsync();
                // Only the four listed statuses count as finished. The logged Active figure
                // therefore includes every other status, not just "At work".
                var finishedTasks = await db.Tasks.CountAsync(t =>
                    t.Status == "Zakończone" || t.Status == "Zamknięte" ||
                    t.Status == "Finished" || t.Status == "Closed");

                _logger.LogInformation($"Task DB stats - Total: {totalTasks}, Active: {totalTasks - finishedTasks}, Finished: {finishedTasks}");

                // This line is reached only when no step threw. After an error _lastCleanup keeps
                // its old value, so the next tick tries again.
                _lastCleanup = DateTime.Now;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during Task cleanup");
            }
            finally
            {
                // Runs after the early return and after errors alike, so the lock never stays
                // taken.
                _cleanupLock.Release();
            }
        }

        public DateTime? GetCurrentRunningTaskStartTime()
        {
            return DateTime.Now.AddHours(-1);
        }

        /// <summary>
        /// Builds the current user's list straight from the database, without calling the API or
        /// changing LastDownloadedWorkingTasks.
        /// </summary>
        public async Task<List<WorkingTask>> GetTasksForUserAsync()
        {
            // A missing user and a UserId of 0 both count as not logged in and produce an empty
            // list.
            int UserId = _appStateService.User?.UserId ?? 0;
            if (UserId == 0) // Not logged in yet
            {
                return new List<WorkingTask>();
            }

            // Users without this permission never see ghost tasks, and users with it see them
            // after the normal tasks.
            var canWorkWithoutTask = _appStateService.User?.CanWorkWithoutTask ?? false;

            // Written as an expression tree so that Entity Framework can translate the filter into
            // the database query.
            System.Linq.Expressions.Expression<Func<WorkingTaskBase, bool>> predicate = canWorkWithoutTask
                ? (t) => (t.ResponsibilityUserId == UserId)
                : (t) => t.ResponsibilityUserId == UserId && !t.IsGhostTask;

            using var dbContext = new Context();

            // Only the current user's in-progress rows are used, keyed by RevId. When one revision
            // has several such rows, the first row's start time wins, and the grouping avoids a
            // duplicate-key error in ToDictionary.
            var workingTimeLookup = (await dbContext.WorkTime.AsNoTracking()
                .Where(w => w.FinishStatus == (int)FinishStatus.InProgress && w.UserId == UserId)
                .ToListAsync())
                .GroupBy(w => w.RevId)
                .ToDictionary(g => g.Key, g => g.First().StartDateTime);

            var hasActiveWork = workingTimeLookup.Any();

            // A missing configuration section gives an empty list, which turns the project filter
            // off.
            var allowedProjectIds = _configuration.GetSection("TaskFilter:AllowedProjectIds").Get<List<int>>() ?? new List<int>();
            // The filter applies only while nothing is running. With allowed IDs [5, 7] and no
            // active work, only projects 5 and 7 are listed, and with active work every project is
            // listed again.
            var shouldApplyProjectFilter = !hasActiveWork && allowedProjectIds.Count > 0;
            var allowedProjectIdsSet = shouldApplyProjectFilter ? allowedProjectIds.ToHashSet() : new HashSet<int>();

            // Ordering by IsGhostTask puts false before true, so normal tasks come ahead of ghost
            // tasks.
            var userTasks = await dbContext.Tasks.AsNoTracking()
                .Where(predicate)
                .Where(t => !shouldApplyProjectFilter || allowedProjectIdsSet.Contains(t.ProjectId))
                .OrderBy(t => t.IsGhostTask)
                .ToListAsync();

            if (shouldApplyProjectFilter)
            {
                _logger.LogDebug($"GetTasksForUserAsync: task list filtered by AllowedProjectIds ({string.Join(",", allowedProjectIdsSet)}) because there is no active work-time counting");
            }

            // A task is kept if its status is "At work" or the current user has running time on
            // its revision. The start time passed to WorkingTask is that running time's start, or
            // null.
            return userTasks
                .Where(t => ShouldTaskBeVisible(t.Status, workingTimeLookup.ContainsKey(t.RevisionId)))
                .Select(bt => new WorkingTask(bt, workingTimeLookup.TryGetValue(bt.RevisionId, out var startTime) ? startTime : (DateTime?)null))
                .ToList();
        }

        /// <summary>
        /// Same as a timer-triggered full sync. If a sync is already running, this returns the
        /// cached list without forcing anything.
        /// </summary>
        public async Task<ImmutableList<WorkingTask>> ForceFullSyncAsync()
        {
            _logger.LogInformation($"🔄 Force full sync requested - fetching last {MaxDataAgeMonths} months");
            return await GetTasksAsync(forceFullSync: true);
        }

        /// <summary>
        /// Returns the visible task list after a sync, or the cached list if a sync is already
        /// running. API failures fall back to local rows, and database failures keep the previous
        /// cache.
        /// </summary>
        public async Task<ImmutableList<WorkingTask>> GetTasksAsync(bool forceFullSync = false)
        {
            // Prevent concurrent syncs
            if (!await _syncLock.WaitAsync(0))
            {
                _logger.LogDebug("GetTasksAsync already in progress, skipping");
                // Before any sync has assigned the cache, a skipped call returns an empty list
                // rather than null.
                return LastDownloadedWorkingTasks ?? ImmutableList<WorkingTask>.Empty;
            }

            try
            {
                var syncType = forceFullSync ? "FULL" : "incremental";
                _logger.LogInformation($"🔄 RUN GetTasksAsync ({syncType} sync)");

                var tasksToAdd = new List<WorkingTaskBase>();
                List<WorkingTaskBase> apiTasks;

                // One context serves the whole sync, and every change is saved at once near the
                // end.
                using var db = new Context();

                // The snapshot is untracked. Rows from it are attached to the context only when
                // passed to Update or Remove below.
                var localTasks = await db.Tasks.AsNoTracking().ToListAsync().ConfigureAwait(false);
                _logger.LogInformation($"GET LOCAL GetTasksAsync - {localTasks.Count} tasks in DB");

                // Get current running work times
                var currentWorkTimes = new List<WorkTime>();
                // Keyed by (revision, user) across all users, unlike the per-user, revision-only
                // lookup in GetTasksForUserAsync.
                var activeWorkTimeLookup = new Dictionary<(int revisionId, int userId), DateTime>();

                try
                {
                    // This query sits inside the API try block. If it throws, the fallback below
                    // runs with an empty lookup, and only "At work" tasks stay visible.
                    currentWorkTimes = await db.WorkTime
                        .AsNoTracking()
                        .Where(w => w.FinishStatus == (int)FinishStatus.InProgress)
                        .ToListAsync();
                    activeWorkTimeLookup = currentWorkTimes
                        .GroupBy(w => (w.RevId, w.UserId))
                        .ToDictionary(g => g.Key, g => g.First().StartDateTime);

                    _logger.LogInformation($"GET FL GetTasksAsync");

                    // Determine fetch strategy
                    var useFullFetch = forceFullSync || _isFirstSync || !localTasks.Any();

                    // A full fetch is used when it is forced, on the first sync after start, or
                    // when the local table is empty.
                    DateTime? updateFrom;
                    if (useFullFetch)
                    {
                        // With the default of 12 months, a full sync on 15 May asks for tasks
                        // updated since 15 May of the previous year.
                        updateFrom = DateTime.Now.AddMonths(-MaxDataAgeMonths);
                        var syncReason = forceFullSync ? "forced (manual refresh or 12h interval)" :
                                         _isFirstSync ? "first sync after start" : "empty database";
                        _logger.LogInformation($"📦 FULL SYNC - fetching tasks from last {MaxDataAgeMonths} months ({syncReason}): {updateFrom:yyyy-MM-dd HH:mm:ss}");
                    }
                    else
                    {
                        // SAFETY MARGIN: Subtract 10 minutes from max SystemUpdateAt to prevent race condition
                        var maxSystemUpdateAt = localTasks.Max(t => t.SystemUpdateAt);
                        // e.g. a newest local SystemUpdateAt of 10:30 gives an updateFrom of
                        // 10:20.
                        updateFrom = maxSystemUpdateAt.AddMinutes(-10);

                        // Clamp to avoid future timestamps due to API/client clock drift or timezone shifts.
                        var now = DateTime.Now;
                        // A newest local timestamp ahead of this machine's clock would otherwise
                        // ask only for future updates and miss current ones.
                        if (updateFrom > now)
                        {
                            _logger.LogWarning("⚠️ Incremental sync updateFrom ({updateFrom:yyyy-MM-dd HH:mm:ss}) is in the future. Clamping to now to avoid missing updates.", updateFrom);
                            updateFrom = now;
                        }

                        // Always apply MaxDataAgeMonths floor - prevents old stagnant tasks from
                        // inflating updateFrom and causing incremental API queries to miss stalled tasks
                        var floorDate = DateTime.Now.AddMonths(-MaxDataAgeMonths);
                        // e.g. a newest local row from 14 months ago is raised to 12 months ago,
                        // so the request never reaches further back than a full sync would.
                        if (updateFrom < floorDate)
                        {
                            updateFrom = floorDate;
                            _logger.LogInformation($"⚡ Incremental sync limited to {MaxDataAgeMonths} months: {updateFrom:yyyy-MM-dd HH:mm:ss}");
                        }
                        else
                        {
                            _logger.LogInformation($"⚡ Incremental sync - fetching tasks updated after: {updateFrom:yyyy-MM-dd HH:mm:ss} (with 10-minute safety margin)");
                        }
                    }

                    // Any exception from this call or from the WorkTime query above skips the
                    // merge and goes to the cache fallback.
                    apiTasks = await _rennetiaApiWrapper.GetAllWorkingTasksAsync(updateFrom);
                    _logger.LogInformation($"Fetched {apiTasks.Count} tasks from API");

                    // Update sync tracking
                    _lastSuccessfulSync = DateTime.Now;
                    // _lastFullSync and _isFirstSync change only after the fetch succeeds, so a
                    // failed fetch leaves the next sync still full.
                    if (useFullFetch)
                    {
                        _lastFullSync = DateTime.Now;
                        _logger.LogInformation($"✅ FULL SYNC completed - next full sync in {FullSyncIntervalHours} hours");
                    }
                    _isFirstSync = false;
                }
                catch (Exception apiEx)
                {
                    // Backend unavailable - use local cache
                    _logger.LogError(apiEx, "Error fetching tasks from API, using local cache");
                    // Builds the cache from the local snapshot with the same visibility rule as a
                    // normal sync. The database is left untouched and _isFirstSync keeps its
                    // value.
                    LastDownloadedWorkingTasks = localTasks
                        .Where(t => ShouldTaskBeVisible(t.Status, activeWorkTimeLookup.ContainsKey((t.RevisionId, t.ResponsibilityUserId))))
                        .Select(bt => new WorkingTask(bt, activeWorkTimeLookup.TryGetValue((bt.RevisionId, bt.ResponsibilityUserId), out var startTime) ? startTime : (DateTime?)null))
                        .ToImmutableList();
                    return LastDownloadedWorkingTasks;
                }

                // Update database
                try
                {
                    // After this step each key appears at most once in apiTasks, so the seenKeys
                    // check below only guards against repeats the normalization missed.
                    var (normalizedTasks, duplicateApiRowsRemoved) = NormalizeApiTasksForSync(apiTasks);
                    apiTasks = normalizedTasks;
                    if (duplicateApiRowsRemoved > 0)
                    {
                        _logger.LogWarning($"Filtered out {duplicateApiRowsRemoved} duplicate task rows from API payload by key (RevisionId + ResponsibilityUserId)");
                    }

                    // These counters feed only the log lines and do not change what is saved.
                    int newTasks = 0, updatedTasks = 0, skippedTasks = 0, removedTasks = 0, removedMissingCoworkerCopies = 0, preservedNonActiveWithActiveTime = 0, propagatedStatusTasks = 0;

                    // Track keys seen in API response to detect duplicates
                    var seenKeys = new HashSet<(int RevisionId, int ResponsibilityUserId)>();

                    // Track keys that were removed in primary sync loop to avoid duplicate propagation deletes
                    var removedKeysInSyncLoop = new HashSet<(int RevisionId, int ResponsibilityUserId)>();

                    // Each API row is matched to a local row by (RevisionId,
                    // ResponsibilityUserId). Rows whose status is not "At work" are removed
                    // locally unless running time protects them, and "At work" rows are added or
                    // updated.
                    foreach (var task in apiTasks)
                    {
                        var taskKey = (task.RevisionId, task.ResponsibilityUserId);
                        // HashSet.Add returns false for a key it already holds. The set is reused
                        // afterwards as the set of keys the API returned.
                        if (!seenKeys.Add(taskKey))
                        {
                            skippedTasks++;
                            _logger.LogWarning($"⚠️ Duplicate task in API response: RevId={task.RevisionId}, UserId={task.ResponsibilityUserId} - skipping");
                            continue;
                        }

                        // Find existing task by RevisionId AND ResponsibilityUserId
                        var existingTask = localTasks.FirstOrDefault(t =>
                            t.RevisionId == task.RevisionId &&
                            t.ResponsibilityUserId == task.ResponsibilityUserId);

                        // Running time by this same user on this revision keeps the row even when
                        // the API no longer lists it as "At work".
                        bool hasActiveWorkTime = activeWorkTimeLookup.ContainsKey((task.RevisionId, task.ResponsibilityUserId));

                        if (!IsAtWorkStatus(task.Status))
                        {
                            if (hasActiveWorkTime)
                            {
                                preservedNonActiveWithActiveTime++;

                                if (existingTask != null)
                                {
                                    // Only status and timestamps are refreshed on a protected row,
                                    // so the user keeps seeing the running task with its new
                                    // status.
                                    existingTask.Status = task.Status;
                                    existingTask.SystemUpdateAt = task.SystemUpdateAt;
                                    existingTask.LocalUpdateAt = DateTime.Now;
                                    db.Tasks.Update(existingTask);
                                }
                                else if (!tasksToAdd.Any(t => t.RevisionId == task.RevisionId && t.ResponsibilityUserId == task.ResponsibilityUserId))
                                {
                                    // A protected task not yet stored locally is inserted so that
                                    // its running time has a row to attach to.
                                    tasksToAdd.Add(task);
                                    newTasks++;
                                }

                                continue;
                            }

                            if (existingTask != null)
                            {
                                // The removed key is recorded so the propagation loop below does
                                // not remove or update this entity a second time.
                                db.Tasks.Remove(existingTask);
                                removedKeysInSyncLoop.Add((existingTask.RevisionId, existingTask.ResponsibilityUserId));
                                removedTasks++;
                            }
                            else
                            {
                                // A non-active task with no local copy is not stored at all.
                                skippedTasks++;
                            }
                            continue;
                        }

                        // A row is updated when the API copy is newer or its status differs,
                        // ignoring case. Equal timestamps with the same status skip the update.
                        bool needsUpdate = existingTask != null &&
                            (existingTask.SystemUpdateAt < task.SystemUpdateAt ||
                             !string.Equals(existingTask.Status, task.Status, StringComparison.OrdinalIgnoreCase));

                        if (needsUpdate)
                        {
                            // Update all properties including TaskId
                            existingTask!.TaskId = task.TaskId;
                            existingTask.TaskName = task.TaskName;
                            existingTask.TaskNumber = task.TaskNumber;
                            // RevisionId and ResponsibilityUserId were used to find this row, so
                            // these two assignments leave the key unchanged.
                            existingTask.RevisionId = task.RevisionId;
                            existingTask.RevisionNumber = task.RevisionNumber;
                            existingTask.ProjectId = task.ProjectId;
                            existingTask.ProjectName = task.ProjectName;
                            existingTask.ProjectNumber = task.ProjectNumber;
                            existingTask.ProjectCode = task.ProjectCode;
                            existingTask.ParentTaskName = task.ParentTaskName;
                            existingTask.ParentTaskNumber = task.ParentTaskNumber;
                            existingTask.ParentProjectName = task.ParentProjectName;
                            existingTask.ParentRevNumber = task.ParentRevNumber;
                            existingTask.Category = task.Category;
                            existingTask.IsDelegation = task.IsDelegation;
                            existingTask.TaskType = task.TaskType;
                            existingTask.Status = task.Status;
                            existingTask.Department = task.Department;
                            existingTask.Description = task.Description;
                            existingTask.WBS = task.WBS;
                            existingTask.Group = task.Group;
                            existingTask.Priority = task.Priority;
                            existingTask.ProductionCell = task.ProductionCell;
                            existingTask.ResponsibilityUserCardCode = task.ResponsibilityUserCardCode;
                            existingTask.ResponsibilityUserId = task.ResponsibilityUserId;
                            existingTask.SystemUpdateAt = task.SystemUpdateAt;
                            existingTask.LocalUpdateAt = DateTime.Now;
                            // Update attaches the untracked snapshot entity and marks every
                            // property as modified.
                            db.Tasks.Update(existingTask);
                            updatedTasks++;
                            _logger.LogDebug($"Updated task: {existingTask!.TaskNumber} (RevId: {existingTask.RevisionId}, UserId: {existingTask.ResponsibilityUserId})");
                        }
                        else if (existingTask == null)
                        {
                            // New task for this user - check if already in tasksToAdd list to avoid duplicates
                            if (!tasksToAdd.Any(t => t.RevisionId == task.RevisionId && t.ResponsibilityUserId == task.ResponsibilityUserId))
                            {
                                // The Any check guards against adding the same key twice to one
                                // insert batch.
                                tasksToAdd.Add(task);
                                newTasks++;
                                _logger.LogDebug($"New task: {task.TaskNumber} (RevId: {task.RevisionId}, UserId: {task.ResponsibilityUserId})");
                            }
                            else
                            {
                                skippedTasks++;
                                _logger.LogWarning($"⚠️ Task already in queue: RevId {task.RevisionId}, UserId {task.ResponsibilityUserId}");
                            }
                        }
                        else
                        {
                            // Task exists and is up-to-date - skip
                            skippedTasks++;
                            _logger.LogDebug($"Skipped (up-to-date): {task.TaskNumber} (RevId: {task.RevisionId}, UserId: {task.ResponsibilityUserId})");
                        }
                    }

                    // Remove local coworker copies (same RevisionId, different user) that are missing from API payload
                    var syncedRevisionIds = apiTasks.Select(t => t.RevisionId).ToHashSet();
                    // Contains every key the API returned in this pass after normalization.
                    var syncedTaskKeys = seenKeys;
                    // Finds local rows for a revision the API returned, under a user the API did
                    // not list for that revision, with no running time by that user.
                    var localTasksMissingInApiPayload = GetLocalCopiesMissingInApiPayload(
                        localTasks,
                        syncedRevisionIds,
                        syncedTaskKeys,
                        activeWorkTimeLookup);

                    if (localTasksMissingInApiPayload.Any())
                    {
                        // These removals share the pending save with everything else and are
                        // recorded so the propagation loop skips them.
                        db.Tasks.RemoveRange(localTasksMissingInApiPayload);
                        removedKeysInSyncLoop.UnionWith(localTasksMissingInApiPayload.Select(t => (t.RevisionId, t.ResponsibilityUserId)));
                        removedMissingCoworkerCopies = localTasksMissingInApiPayload.Count;
                        _logger.LogInformation($"Removed {removedMissingCoworkerCopies} local coworker copies missing in API payload for synced revisions");
                    }

                    // Propagate status updates to all local coworker copies of the same RevisionId.
                    var apiByRevision = apiTasks
                        .GroupBy(t => t.RevisionId)
                        .ToDictionary(g => g.Key, g => g.OrderByDescending(t => t.SystemUpdateAt).First());

                    // localTasks was read with AsNoTracking, so each Remove or Update here
                    // attaches the entity. A key already removed above is skipped so it is not
                    // handed to the context twice, nor updated back from Deleted.
                    foreach (var localTask in localTasks)
                    {
                        // Keys removed above are skipped, so the same entity is not removed twice
                        // or updated back from Deleted.
                        var localKey = (localTask.RevisionId, localTask.ResponsibilityUserId);
                        if (removedKeysInSyncLoop.Contains(localKey))
                            continue;

                        // apiByRevision holds the newest API row per revision. If users 1 and 2
                        // share revision 40 and user 2's row is newer, user 2's status is copied
                        // to every local copy of revision 40.
                        if (!apiByRevision.TryGetValue(localTask.RevisionId, out var apiTask))
                            continue;

                        var hasActiveWorkTime = activeWorkTimeLookup.ContainsKey(localKey);

                        // A non-active newest status removes every copy of the revision except
                        // copies with running time by their own user.
                        if (!IsAtWorkStatus(apiTask.Status) && !hasActiveWorkTime)
                        {
                            db.Tasks.Remove(localTask);
                            removedKeysInSyncLoop.Add(localKey);
                            removedTasks++;
                            continue;
                        }

                        // Only Status and the two timestamps are propagated, and other fields of
                        // coworker copies stay as they are.
                        var needsPropagation = localTask.SystemUpdateAt < apiTask.SystemUpdateAt ||
                                               !string.Equals(localTask.Status, apiTask.Status, StringComparison.OrdinalIgnoreCase);

                        if (needsPropagation)
                        {
                            localTask.Status = apiTask.Status;
                            localTask.SystemUpdateAt = apiTask.SystemUpdateAt;
                            localTask.LocalUpdateAt = DateTime.Now;
                            db.Tasks.Update(localTask);
                            propagatedStatusTasks++;
                        }
                    }

                    if (tasksToAdd.Any())
                    {
                        // FILTER existing tasks based on (RevisionId, ResponsibilityUserId) matching
                        var allRevisionIds = tasksToAdd.Select(w => w.RevisionId).Distinct().ToList();
                        // This checks the database as last saved, not the untracked snapshot. It
                        // therefore also catches rows inserted elsewhere since localTasks was
                        // read.
                        var existingCompositeKeys = await db.Tasks
                            .Where(t => allRevisionIds.Contains(t.RevisionId))
                            .Select(t => new { t.RevisionId, t.ResponsibilityUserId })
                            .ToListAsync();

                        if (existingCompositeKeys.Any())
                        {
                            _logger.LogWarning($"⚠️ Found {existingCompositeKeys.Count} potential duplicates - filtering in memory");

                            // Build HashSet of existing keys for fast lookup
                            var existingKeys = existingCompositeKeys.Select(e => (e.RevisionId, e.ResponsibilityUserId)).ToHashSet();

                            var originalCount = tasksToAdd.Count;

                            // Filter out duplicates - only add records where (RevisionId, UserId) doesn't exist in DB
                            tasksToAdd = tasksToAdd.Where(t => !existingKeys.Contains((t.RevisionId, t.ResponsibilityUserId))).ToList();

                            var filteredOutCount = originalCount - tasksToAdd.Count;
                            if (filteredOutCount > 0)
                            {
                                _logger.LogWarning($"⚠️ Filtered out {filteredOutCount} duplicate tasks during final check");
                                skippedTasks += filteredOutCount;
                            }
                        }

                        if (tasksToAdd.Any())
                        {
                            // The additions are only queued here and are written by the single
                            // SaveChangesAsync below.
                            await db.Tasks.AddRangeAsync(tasksToAdd);
                            _logger.LogInformation($"Added {tasksToAdd.Count} new task records to database (including cooperation users)");
                        }
                    }

                    // Log statistics
                    if (updatedTasks > 0)
                    {
                        _logger.LogInformation($"Updated {updatedTasks} existing task records");
                    }
                    if (skippedTasks > 0)
                    {
                        _logger.LogInformation($"Skipped {skippedTasks} task records (duplicates or up-to-date)");
                    }
                    if (removedTasks > 0)
                    {
                        _logger.LogInformation($"Removed {removedTasks} non-active task records");
                    }
                    if (removedMissingCoworkerCopies > 0)
                    {
                        _logger.LogInformation($"Removed {removedMissingCoworkerCopies} missing coworker-copy task records");
                    }
                    if (preservedNonActiveWithActiveTime > 0)
                    {
                        _logger.LogInformation($"Preserved {preservedNonActiveWithActiveTime} non-active tasks with active work time");
                    }
                    if (propagatedStatusTasks > 0)
                    {
                        _logger.LogInformation($"Propagated status changes to {propagatedStatusTasks} coworker task copies sharing the same RevisionId");
                    }

                    // All removals, updates and inserts of this pass are committed together. If
                    // this throws, the catch below keeps the previous cache.
                    await db.SaveChangesAsync();
                    _logger.LogInformation($"✅ Sync complete - New: {newTasks}, Updated: {updatedTasks}, PreservedNonActiveWithActiveTime: {preservedNonActiveWithActiveTime}, RemovedNonActive: {removedTasks}, RemovedMissingCoworkerCopies: {removedMissingCoworkerCopies}, Skipped: {skippedTasks}");

                    // Reload from DB to ensure consistency
                    localTasks = await db.Tasks.AsNoTracking().ToListAsync().ConfigureAwait(false);

                    // The cache is rebuilt from the reloaded table using the lookup taken before
                    // the fetch, so work started during the sync does not count yet.
                    LastDownloadedWorkingTasks = localTasks
                        .Where(t => ShouldTaskBeVisible(t.Status, activeWorkTimeLookup.ContainsKey((t.RevisionId, t.ResponsibilityUserId))))
                        .Select(bt => new WorkingTask(bt, activeWorkTimeLookup.TryGetValue((bt.RevisionId, bt.ResponsibilityUserId), out var startTime) ? startTime : (DateTime?)null))
                        .ToImmutableList();
                }
                catch (Exception dbEx)
                {
                    // After a database failure the previous LastDownloadedWorkingTasks is
                    // returned. The sync tracking fields set after the fetch keep their new
                    // values.
                    _logger.LogError(dbEx, "Error updating database with tasks");
                }

                _logger.LogInformation("END RUN GetTasksAsync");
                return LastDownloadedWorkingTasks ?? ImmutableList<WorkingTask>.Empty;
            }
            finally
            {
                // Released after every path, including the API fallback return.
                _syncLock.Release();
            }
        }

        /// <summary>
        /// Acts only on the cached list, not the database, and stops the first running task that
        /// belongs to the current user.
        /// </summary>
        public void StopCurrentRunningTask()
        {
            int UserId = _appStateService.User?.UserId ?? 0;
            // Without a logged-in user UserId is 0, so only tasks whose ResponsibilityUserId is 0
            // could match.
            if (LastDownloadedWorkingTasks?.Any(l => l.IsRunning && l.ResponsibilityUserId == UserId) ?? false)
            {
                LastDownloadedWorkingTasks.First(l => l.IsRunning && l.ResponsibilityUserId == UserId).StopTimeCounting();
            }
        }

        /// <summary>
        /// " at WORK " returns true, while null, an empty string or blank text returns false.
        /// </summary>
        private static bool IsAtWorkStatus(string? status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            return string.Equals(status.Trim(), AtWorkStatus, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A task is shown when it is "At work" or has running time. For example, a "Closed" task
        /// with running time stays visible until that time is stopped.
        /// </summary>
        private static bool ShouldTaskBeVisible(string? status, bool hasActiveWorkTime)
        {
            return IsAtWorkStatus(status) || hasActiveWorkTime;
        }

        /// <summary>
        /// Keeps one row per key: the one with the latest SystemUpdateAt. Among equally recent
        /// rows, ThenBy orders false before true, so a non-"At work" row wins over an "At work"
        /// one.
        /// </summary>
        internal static (List<WorkingTaskBase> NormalizedTasks, int DuplicateRowsRemoved) NormalizeApiTasksForSync(
            List<WorkingTaskBase>? apiTasks)
        {
            // Null or empty input gives an empty list and zero removed rows.
            if (apiTasks == null || apiTasks.Count == 0)
            {
                return (new List<WorkingTaskBase>(), 0);
            }

            var normalizedTasks = apiTasks
                .GroupBy(t => (t.RevisionId, t.ResponsibilityUserId))
                .Select(g => g
                    .OrderByDescending(t => t.SystemUpdateAt)
                    .ThenBy(t => IsAtWorkStatus(t.Status))
                    .First())
                .ToList();

            // e.g. five input rows that share three keys give three normalized rows and a count of
            // 2.
            var duplicateRowsRemoved = apiTasks.Count - normalizedTasks.Count;
            return (normalizedTasks, duplicateRowsRemoved);
        }

        /// <summary>
        /// If the API returned revision 40 only for user 1, local copies of revision 40 for users 2
        /// and 3 are returned unless they have running time. Revisions the API did not return are
        /// never included.
        /// </summary>
        internal static List<WorkingTaskBase> GetLocalCopiesMissingInApiPayload(
            List<WorkingTaskBase> localTasks,
            HashSet<int> apiRevisionIds,
            HashSet<(int RevisionId, int ResponsibilityUserId)> apiTaskKeys,
            Dictionary<(int revisionId, int userId), DateTime> activeWorkTimeLookup)
        {
            return localTasks
                .Where(t =>
                    apiRevisionIds.Contains(t.RevisionId) &&
                    !apiTaskKeys.Contains((t.RevisionId, t.ResponsibilityUserId)) &&
                    !activeWorkTimeLookup.ContainsKey((t.RevisionId, t.ResponsibilityUserId)))
                .ToList();
        }

        /// <summary>
        /// Force manual cleanup of old finished tasks
        /// </summary>
        public async Task<int> ForceCleanupAsync(int? customRetentionMonths = null)
        {
            // This path takes no _cleanupLock, leaves _lastCleanup unchanged and runs neither the
            // very-old pass nor VACUUM.
            _logger.LogInformation("Manual task cleanup triggered");

            try
            {
                // A value of 0 sets the cutoff to now, so every finished, unprotected task is
                // deleted.
                int retentionMonths = customRetentionMonths ?? RetentionMonths;
                using var db = new Context();

                var cutoffDate = DateTime.Now.AddMonths(-retentionMonths);
                var candidates = await db.Tasks
                    .Where(t => t.SystemUpdateAt < cutoffDate &&
                               (t.Status == "Zakończone" || t.Status == "Zamknięte" ||
                                t.Status == "Finished" || t.Status == "Closed"))
                    .ToListAsync();

                // Applies the same unsynced-WorkTime protection as the scheduled cleanup, matched
                // by RevisionId.
                var revisionIdsWithUnsynced = await db.WorkTime
                    .Where(w => (!w.IsStartSync || !w.IsStopSync) && w.FinishStatus != (int)FinishStatus.InProgress)
                    .Select(w => w.RevId)
                    .Distinct()
                    .ToListAsync();

                var tasksToDelete = candidates
                    .Where(t => !revisionIdsWithUnsynced.Contains(t.RevisionId))
                    .ToList();

                if (tasksToDelete.Any())
                {
                    db.Tasks.RemoveRange(tasksToDelete);
                    await db.SaveChangesAsync();

                    _logger.LogInformation($"Manual cleanup deleted {tasksToDelete.Count} tasks");
                    return tasksToDelete.Count;
                }

                return 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during manual task cleanup");
                // Unlike the scheduled cleanup, this rethrows so that the caller sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Stops the periodic loop, waits for it briefly, then disposes the cancellation source and
        /// the cleanup lock.
        /// </summary>
        public void Dispose()
        {
            _logger.LogInformation("TaskService disposing...");
            // Cancelling makes WaitForNextTickAsync throw OperationCanceledException, which ends
            // the loop. The wait that follows is capped at 5 seconds, and the token and lock are
            // disposed only after it.
            _cts.Cancel();

            try
            {
                // Wait with a timeout returns false instead of throwing when time runs out, so a
                // loop still busy after 5 seconds does not block Dispose.
                _backgroundTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error waiting for background task to complete");
            }

            _cts.Dispose();
            _cleanupLock.Dispose();

            _logger.LogInformation("TaskService disposed");
        }
    }
}
