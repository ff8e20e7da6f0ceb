using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Model.DB;

namespace TimeTracking.Services;

/// <summary>
/// Background service that monitors scheduled work breaks and automatically stops/restarts workflows.
/// </summary>
public class WorkBreakService : IDisposable
{
  private const string ApiImportTerminalId = "API_IMPORT";
  private readonly AppStateEventHelper _appStateService;
  private readonly ILogger<WorkBreakService> _logger;
  private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
  private readonly SemaphoreSlim _processLock = new(1, 1);
  private readonly CancellationTokenSource _cts = new();
  private Task? _backgroundTask;
  private DateTime _lastTickTime = DateTime.MinValue;

  /// <summary>
  /// Checks if a break day configuration applies to the given API day number.
  /// Day enum: 0=Mon-Fri, 1=Mon, 2=Tue, 3=Wed, 4=Thu, 5=Fri, 6=Sat, 7=Sun, 10=All days.
  /// ApiDayNumber: 1=Mon, 2=Tue, 3=Wed, 4=Thu, 5=Fri, 6=Sat, 7=Sun.
  /// A missing day is treated as Mon-Fri.
  /// </summary>
  internal static bool IsDayApplicable(int? breakDay, int apiDayNumber) =>
    (breakDay ?? 0) switch
    {
      10 => true,                                     // All days
      0  => apiDayNumber is >= 1 and <= 5,            // Mon-Fri
      _  => breakDay == apiDayNumber                  // Specific day
    };

  /// <summary>
  /// How often to check for scheduled breaks (in seconds)
  /// </summary>
  private int CheckIntervalSeconds => _configuration.GetValue<int>("WorkBreak:CheckIntervalSeconds", 30);

  /// <summary>
  /// Whether automatic break processing is enabled
  /// </summary>
  private bool EnableAutoBreaks => _configuration.GetValue<bool>("WorkBreak:EnableAutoBreaks", true);

  public WorkBreakService(
    AppStateEventHelper appStateService,
    ILogger<WorkBreakService> logger,
    Microsoft.Extensions.Configuration.IConfiguration configuration)
  {
    _appStateService = appStateService;
    _logger = logger;
    _configuration = configuration;
  }

  public void Initialize()
  {
    if (!EnableAutoBreaks)
    {
      _logger.LogInformation("🔕 WorkBreakService disabled via configuration");
      return;
    }

    _backgroundTask = Task.Run(() => StartMonitoringAsync());
    _logger.LogInformation("⏰ WorkBreakService started - checking every {Interval}s", CheckIntervalSeconds);
  }

  private async Task StartMonitoringAsync()
  {
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(CheckIntervalSeconds));

    try
    {
      while (await timer.WaitForNextTickAsync(_cts.Token))
      {
        await ProcessScheduledBreaksAsync();
      }
    }
    catch (OperationCanceledException)
    {
      _logger.LogInformation("WorkBreakService monitoring stopped");
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "Error in WorkBreakService monitoring loop");
    }
  }

  /// <summary>
  /// Process all scheduled breaks for all users
  /// </summary>
  public async Task ProcessScheduledBreaksAsync()
  {
    // Zero timeout means a tick that overlaps a still-running one is dropped rather than queued,
    // so ticks never run concurrently and never pile up behind a slow database.
    if (!await _processLock.WaitAsync(0))
    {
      _logger.LogTrace("Break processing already in progress, skipping");
      return;
    }

    try
    {
      var now = DateTime.Now;
      var today = DateOnly.FromDateTime(now);
      var currentTime = TimeOnly.FromDateTime(now);

      // API day: 1=Mon, 2=Tue, 3=Wed, 4=Thu, 5=Fri, 6=Sat, 7=Sun
      var dayOfWeek = (int)now.DayOfWeek; // DayOfWeek: Sun=0, Mon=1, ...
      var apiDayNumber = dayOfWeek == 0 ? 7 : dayOfWeek;

      using var dbContext = new Context();
      var terminalId = _appStateService.TerminalId!;

      // Close orphan break entries (RevId=0, TaskId=0, FinishStatus=0) from past days.
      // This handles: app restart after crash leaving break entries stuck open.
      await CloseStaleBreakEntriesAsync(dbContext, today);

      // Detect sleep/hibernate: if elapsed time since last tick is significantly
      // longer than the timer interval, the PC was likely sleeping.
      var lastTick = _lastTickTime;
      // Updated before any database work, so a tick that throws still counts as the last tick and
      // the next tick does not report a gap.
      _lastTickTime = now;
      var gapDetected = false;
      if (lastTick != DateTime.MinValue)
      {
        var elapsed = now - lastTick;
        // With the default 30 s interval, a gap over 90 s counts as sleep or a stall and triggers
        // the past-day repair below.
        gapDetected = elapsed.TotalSeconds > CheckIntervalSeconds * 3; // More than 3x interval = likely sleep
        if (gapDetected)
        {
          _logger.LogWarning("⏰ Gap detected: {Gap:F0} min since last tick ({LastTick:yyyy-MM-dd HH:mm:ss} → {Now:yyyy-MM-dd HH:mm:ss})",
            elapsed.TotalMinutes, lastTick, now);
        }
      }

      // DateTime.MinValue marks that no tick has run since the service was created, so the first
      // tick after start-up always runs the past-day repair.
      var isFirstTick = lastTick == DateTime.MinValue;

      // On first tick or after long gap, process ALL past-day entries with stuck breaks
      // This handles: app restart after crash, PC sleep overnight, etc.
      if (isFirstTick || gapDetected)
      {
        await ApplyMissedBreaksForPastEntriesAsync(dbContext, today, terminalId);
      }

      // Validity window, start time and positive duration are filtered in the database; the day
      // rule is applied afterwards in memory through IsDayApplicable.
      var allBreaks = await dbContext.UserWorkBreaks.Where(wb =>
        (wb.Start == null || wb.Start <= now) &&
        (wb.End == null || wb.End >= now) &&
        wb.BreakStartTime != null && wb.TimeAmount != null && wb.TimeAmount > 0
      ).ToListAsync().ConfigureAwait(false);

      var applicableBreaks = allBreaks
        .Where(wb => IsDayApplicable(wb.Day, apiDayNumber))
        .ToList();

      if (!applicableBreaks.Any())
      {
        _logger.LogTrace("⏰ No applicable breaks found (allBreaks={Total}, apiDayNumber={ApiDay}, terminal={Terminal})", allBreaks.Count, apiDayNumber, terminalId);
        return;
      }

      // Deduplicate: one break per user per break start time, the longest one wins
      var breaksByUser = GetDeduplicatedBreaksByUser(applicableBreaks);

      _logger.LogTrace("⏰ Processing {Count} applicable breaks for {Users} users (apiDayNumber={ApiDay}, terminal={Terminal})",
        applicableBreaks.Count, breaksByUser.Count, apiDayNumber, terminalId);

      foreach (var (userId, userBreaks) in breaksByUser)
      {
        foreach (var userBreak in userBreaks)
        {
          // Rows whose start time does not parse are skipped silently and never processed.
          if (!TimeOnly.TryParse(userBreak.BreakStartTime, out var breakStartTime))
            continue;

          // TimeAmount is in seconds, so dividing by 60 gives minutes: 1800 s from 12:00 gives an
          // end of 12:30. TimeOnly.AddMinutes wraps past midnight, so a break from 23:50 lasting
          // 1200 s ends at 00:10; such a break is skipped below, as in the past-day repair.
          var breakEndTime = breakStartTime.AddMinutes(userBreak.TimeAmount!.Value / 60.0);
          var breakStartDT = today.ToDateTime(breakStartTime);
          var breakEndDT = today.ToDateTime(breakEndTime);

          await ProcessSingleBreakForUserAsync(
            dbContext, userId, userBreak,
            breakStartDT, breakEndDT, breakStartTime, breakEndTime,
            now, currentTime, today, terminalId);
        }
      }
    }
    catch (Exception ex)
    {
      _logger.LogError(ex, "❌ Error processing scheduled breaks");
    }
    finally
    {
      _processLock.Release();
    }
  }

  /// <summary>
  /// Handle a single break for a user during one tick
  /// </summary>
  private async Task ProcessSingleBreakForUserAsync(
    Context dbContext, int userId, UserWorkBreak userBreak,
    DateTime breakStartDT, DateTime breakEndDT,
    TimeOnly breakStartTime, TimeOnly breakEndTime,
    DateTime now, TimeOnly currentTime, DateOnly today,
    string terminalId)
  {
    // The end is exclusive: at exactly the break end the tick counts as after the break, so
    // closing and restarting happen on the first tick at or past the end.
    var isBreakTime = currentTime >= breakStartTime && currentTime < breakEndTime;
    // This stays true for the rest of the day, so HandleBreakEndAsync runs on every tick after the
    // break; it relies on its existence checks to avoid duplicate break and restart entries. A
    // break that wraps past midnight ends before it starts and is never after.
    var isAfterBreak = currentTime >= breakEndTime && breakEndTime > breakStartTime;

    if (isBreakTime)
      _logger.LogTrace("⏰ User {UserId}: IN break period {Start:HH:mm}-{End:HH:mm} → HandleBreakStart", userId, breakStartTime, breakEndTime);
    else if (isAfterBreak)
      _logger.LogTrace("⏰ User {UserId}: AFTER break period {Start:HH:mm}-{End:HH:mm} → HandleBreakEnd", userId, breakStartTime, breakEndTime);
    else
      _logger.LogTrace("⏰ User {UserId}: BEFORE break {Start:HH:mm}-{End:HH:mm}, currentTime={Time:HH:mm} — skipping", userId, breakStartTime, breakEndTime, currentTime);

    if (isBreakTime)
    {
      await HandleBreakStartAsync(dbContext, userId, breakStartDT, breakEndDT, breakStartTime, breakEndTime, today, terminalId);
    }
    else if (isAfterBreak)
    {
      await HandleBreakEndAsync(dbContext, userId, breakStartDT, breakEndDT, breakStartTime, breakEndTime, today, terminalId);
    }
  }

  /// <summary>
  /// Break period in progress: nothing is done yet, all actions are deferred to the break end.
  /// </summary>
  private Task HandleBreakStartAsync(
    Context dbContext,
    int userId,
    DateTime breakStartDT,
    DateTime breakEndDT,
    TimeOnly breakStartTime,
    TimeOnly breakEndTime,
    DateOnly today,
    string terminalId)
  {
    _logger.LogTrace("⏰ User {UserId}: break period {Start:HH:mm}-{End:HH:mm} in progress — deferring all actions to break end", 
      userId, breakStartTime, breakEndTime);
    return Task.CompletedTask;
  }

  /// <summary>
  /// Handle break period end: create break entry if needed and restart task.
  /// </summary>
  private async Task HandleBreakEndAsync(
    Context dbContext,
    int userId,
    DateTime breakStartDT,
    DateTime breakEndDT,
    TimeOnly breakStartTime,
    TimeOnly breakEndTime,
    DateOnly today,
    string terminalId)
  {
    // Only the terminal that owns the user's session may create break entries and restart tasks
    if (!IsOwnerTerminal(dbContext, userId, today, terminalId))
    {
      _logger.LogTrace("⏭️ Not owner terminal for user {UserId} — skipping ALL break processing. Terminal={Terminal}", userId, terminalId);
      return;
    }

    // The task is stopped back-dated to the break start, not to the current time, so a tick
    // arriving late still records the break at its scheduled time.
    var taskStopTime = breakStartDT;       // Task stops at break START
    var breakEntryStart = breakStartDT;     // Break entry starts at break START
    var breakEntryStop = breakEndDT;        // Break entry stops at break END

    // --- 1. Auto-stop running tasks (at break START time) ---
    // Only stop YOUR OWN tasks — StartTerminalId == this terminal.
    // Do NOT stop tasks from API_IMPORT or other terminals.
    var runningTasks = await dbContext.WorkTime.Where(w =>
      w.UserId == userId &&
      w.FinishStatus == (int)FinishStatus.InProgress && // Still running
      !(w.RevId == 0 && w.TaskId == 0) && // Not break markers
      w.StartDateTime < breakStartDT &&
      w.StartTerminalId != null &&
      w.StartTerminalId != ApiImportTerminalId &&
      w.StartTerminalId != "BREAK_AUTO" &&
      w.StartTerminalId == terminalId
    ).ToListAsync().ConfigureAwait(false);

    var autoStoppedTasks = new List<WorkTime>();
    if (runningTasks.Any())
    {
      foreach (var task in runningTasks)
      {
        // terminalId has already passed IsOwnerTerminal, which rejects blank ids, so the fallback
        // only matters if that check changes.
        StopEntryWithMidnightSplit(dbContext, task, taskStopTime, terminalId ?? "BREAK_AUTO", 11);
        autoStoppedTasks.Add(task);
        _logger.LogInformation("⏸️ Auto-stopped task for break: WorkTimeId={Id}, UserId={User}, RevId={Rev}, TaskId={Task}, StopAt={Stop:HH:mm:ss}, Terminal={Terminal}",
          task.Id, userId, task.RevId, task.TaskId, taskStopTime, terminalId);
      }
      // Saved before the break entry lookups so the stop is persisted even if a later step throws.
      await dbContext.SaveChangesAsync().ConfigureAwait(false);
    }

    // --- 2. Create break entry (idle gap) ---
    // Break entry represents the idle gap: BreakStart → BreakEnd
    // Find open break entry from this break start (any terminal — closing is always correct)
    var openBreakEntry = await dbContext.WorkTime.FirstOrDefaultAsync(w =>
      w.UserId == userId &&
      w.RevId == 0 && w.TaskId == 0 &&
      w.StartDateTime == breakEntryStart &&
      w.FinishStatus == (int)FinishStatus.InProgress
    ).ConfigureAwait(false);

    if (openBreakEntry != null)
    {
      // Update existing open break entry (from another terminal or earlier tick)
      // Close it from ANY terminal — break is over for all, entry must be closed
      openBreakEntry.StopDateTime = breakEntryStop;
      openBreakEntry.StopTerminalId = terminalId ?? "BREAK_AUTO";
      // Duration is taken from the entry's own start, which equals breakEntryStart by the query
      // above; for a 12:00-12:30 break it is 1800.
      openBreakEntry.TimeAmount = (int)(breakEntryStop - openBreakEntry.StartDateTime).TotalSeconds;
      openBreakEntry.FinishStatus = (int)FinishStatus.AutoFinishForBreak;
      openBreakEntry.IsStopSync = false;
      dbContext.WorkTime.Update(openBreakEntry);
      await dbContext.SaveChangesAsync().ConfigureAwait(false);
      _logger.LogInformation("☕ Break entry CLOSED (legacy): UserId={User}, {Start:HH:mm:ss}-{Stop:HH:mm:ss}, Terminal={Terminal}",
        userId, openBreakEntry.StartDateTime, breakEntryStop, terminalId);
    }
    else
    {
      // No open break entry — check if a CLOSED one already exists
      var existingClosedBreak = await dbContext.WorkTime.AnyAsync(w =>
        w.UserId == userId &&
        w.RevId == 0 && w.TaskId == 0 &&
        w.StartDateTime == breakEntryStart
      ).ConfigureAwait(false);

      if (!existingClosedBreak)
      {
        // No break entry at all — create new (closed)
        var meetsConditions = await UserMeetsBreakConditionsAsync(dbContext, userId, today, breakStartDT, terminalId);

        if (meetsConditions)
        {
          await dbContext.WorkTime.AddAsync(new WorkTime
          {
            RevId = 0,
            TaskId = 0,
            UserId = userId,
            CardCode = await GetUserCardCodeAsync(dbContext, userId),
            StartTerminalId = terminalId ?? "BREAK_AUTO",
            StopTerminalId = terminalId ?? "BREAK_AUTO",
            StartDateTime = breakEntryStart,
            StopDateTime = breakEntryStop,
            TimeAmount = (int)(breakEntryStop - breakEntryStart).TotalSeconds,
            FinishStatus = (int)FinishStatus.AutoFinishForBreak,
            IsStartSync = false,
            IsStopSync = false
          }).ConfigureAwait(false);
          await dbContext.SaveChangesAsync().ConfigureAwait(false);
          _logger.LogInformation("☕ Break entry CREATED (closed): UserId={User}, {Start:HH:mm:ss}-{Stop:HH:mm:ss}, Terminal={Terminal}",
            userId, breakEntryStart, breakEntryStop, terminalId);
        }
      }
    }

    // --- 3. Restart task (at break END time) ---
    await TryRestartTaskAfterBreakAsync(
      dbContext, userId, breakStartDT, breakEndDT, today, terminalId, autoStoppedTasks);
  }

  /// <summary>
  /// Returns true only if the current terminal is the workflow-owning terminal for this user.
  /// The owner is the terminal that started the user's most recent task today.
  /// Entries with StartTerminalId == API_IMPORT are imported tasks — never own them.
  /// </summary>
  private bool IsOwnerTerminal(Context dbContext, int userId, DateOnly today, string terminalId)
  {
    // A blank terminal id never owns anything, so every break-end step is skipped for it.
    if (string.IsNullOrWhiteSpace(terminalId))
      return false;

    var todayStart = today.ToDateTime(TimeOnly.MinValue);
    // TimeOnly.MaxValue gives the last tick of the day, so the range covers the whole calendar day
    // inclusively.
    var todayEnd = today.ToDateTime(TimeOnly.MaxValue);

    // Find the user's most recent task start today (the current workflow owner)
    var lastTask = dbContext.WorkTime
      .Where(w => w.UserId == userId &&
                  w.StartDateTime >= todayStart &&
                  w.StartDateTime <= todayEnd &&
                  !(w.RevId == 0 && w.TaskId == 0)) // Exclude break markers
      .OrderByDescending(w => w.StartDateTime)
      .FirstOrDefault();

    if (lastTask == null)
    {
      _logger.LogTrace("🔍 IsOwnerTerminal: userId={UserId}, no tasks today → false", userId);
      return false;
    }

    // A null StartTerminalId is treated like an empty one and never makes a terminal the owner.
    var owner = lastTask.StartTerminalId ?? "";

    // API_IMPORT = imported entry from another system, not owned by any terminal
    // BREAK_AUTO = auto-created by break system (entry never started by a real terminal)
    if (string.IsNullOrEmpty(owner) ||
        string.Equals(owner, ApiImportTerminalId, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(owner, "BREAK_AUTO", StringComparison.OrdinalIgnoreCase))
    {
      _logger.LogTrace("🔍 IsOwnerTerminal: userId={UserId}, StartTerminalId={Owner} → false (not owned by this terminal)", userId, owner);
      return false;
    }

    var result = string.Equals(owner, terminalId, StringComparison.OrdinalIgnoreCase);
    _logger.LogTrace("🔍 IsOwnerTerminal: userId={UserId}, StartTerminalId={Owner}, currentTerminal={Terminal} → {Result}", userId, owner, terminalId, result);
    return result;
  }

  private async Task TryRestartTaskAfterBreakAsync(
    Context dbContext,
    int userId,
    DateTime breakStartDT,
    DateTime breakEndDT,
    DateOnly today,
    string terminalId,
    List<WorkTime> autoStoppedTasks)
  {
    // Only restart if a task was actually auto-stopped by break mechanism.
    // Do NOT restart tasks that were finished by API_IMPORT, normal timeout (FINISHED_AT),
    // or any other mechanism — those should stay stopped.
    if (!autoStoppedTasks.Any())
    {
      _logger.LogTrace("⏭️ User {UserId}: no tasks were auto-stopped by break mechanism — skipping restart", userId);
      return;
    }

    var taskRestartTime = breakEndDT;

    // Check if user is now working again (logged in after break)
    var isWorking = await dbContext.WorkTime.AnyAsync(w =>
      w.UserId == userId &&
      w.FinishStatus == (int)FinishStatus.InProgress &&
      !(w.RevId == 0 && w.TaskId == 0)
    ).ConfigureAwait(false);

    if (isWorking)
    {
      // User is already working — was already restarted by another terminal
      _logger.LogTrace("⏭️ User {UserId} already has a running task — skipping post-break restart", userId);
      return;
    }

    // Check if restart entry already exists (from another terminal or earlier tick)
    var existingRestart = await dbContext.WorkTime.AnyAsync(w =>
      w.UserId == userId &&
      w.StartDateTime == taskRestartTime &&
      !(w.RevId == 0 && w.TaskId == 0)
    ).ConfigureAwait(false);

    if (existingRestart)
    {
      // Restart entry already exists — nothing to do
      return;
    }

    // Restart the task that was auto-stopped by THIS terminal (most recent first)
    var taskToRestart = autoStoppedTasks
      .Where(t => !string.IsNullOrEmpty(t.StartTerminalId) &&
                  !string.Equals(t.StartTerminalId, ApiImportTerminalId, StringComparison.OrdinalIgnoreCase) &&
                  !string.Equals(t.StartTerminalId, "BREAK_AUTO", StringComparison.OrdinalIgnoreCase) &&
                  string.Equals(t.StartTerminalId, terminalId, StringComparison.OrdinalIgnoreCase))
      .OrderByDescending(t => t.StartDateTime)
      .FirstOrDefault();

    if (taskToRestart == null)
    {
      _logger.LogTrace("⏭️ User {UserId}: no auto-stopped task owned by terminal {Terminal} — skipping restart", userId, terminalId);
      return;
    }

    // The restarted entry copies revision, task and card from the stopped one and starts open at
    // the break end.
    var newTask = new WorkTime
    {
      RevId = taskToRestart.RevId,
      TaskId = taskToRestart.TaskId,
      UserId = userId,
      CardCode = taskToRestart.CardCode,
      StartTerminalId = terminalId ?? "BREAK_AUTO",
      StartDateTime = taskRestartTime,
      FinishStatus = (int)FinishStatus.InProgress,
      IsStartSync = false,
      IsStopSync = false
    };

    await dbContext.WorkTime.AddAsync(newTask).ConfigureAwait(false);
    await dbContext.SaveChangesAsync().ConfigureAwait(false);

    _logger.LogInformation("✅ Task RESTARTED after break: UserId={UserId}, RevId={Rev}, TaskId={Task}, StartAt={Start:HH:mm:ss}, Terminal={Terminal}",
      userId, taskToRestart.RevId, taskToRestart.TaskId, taskRestartTime, terminalId);
  }

  private async Task<bool> UserMeetsBreakConditionsAsync(
    Context dbContext,
    int userId,
    DateOnly today,
    DateTime breakStartDT,
    string terminalId)
  {
    // 1. User must have an active task at break start FROM THIS TERMINAL
    var hasActiveTask = await dbContext.WorkTime.AnyAsync(w =>
      w.UserId == userId &&
      !(w.RevId == 0 && w.TaskId == 0) &&
      w.StartTerminalId == terminalId && // Only this terminal's own tasks
      w.StartDateTime < breakStartDT &&
      ((DateTime?)w.StopDateTime == null || w.StopDateTime >= breakStartDT)
    ).ConfigureAwait(false);

    if (!hasActiveTask)
    {
      _logger.LogDebug("⏭️ User {UserId}: no active task at break start {BreakTime:HH:mm} (terminal={Terminal}) — skipping break entry", userId, breakStartDT, terminalId);
      return false;
    }

    // 2. Total tasks work time today BEFORE break start must be > 1 hour (60 min)
    var todayStart = today.ToDateTime(TimeOnly.MinValue);

    var workEntries = await dbContext.WorkTime.Where(w =>
      w.UserId == userId &&
      !(w.RevId == 0 && w.TaskId == 0) &&
      w.StartDateTime >= todayStart &&
      w.StartDateTime < breakStartDT
    ).ToListAsync().ConfigureAwait(false);

    // An entry with no stop time is counted up to the break start; entries spanning the break
    // start count their full length.
    var totalWorkSeconds = workEntries.Sum(e =>
      e.StopDateTime != default ? (long)(e.StopDateTime - e.StartDateTime).TotalSeconds : (long)(breakStartDT - e.StartDateTime).TotalSeconds
    );

    // Strictly more than 3600 s is required, so exactly 60 minutes of work creates no break entry.
    if (totalWorkSeconds <= 3600) // Must be more than 1 hour
    {
      _logger.LogDebug("⏭️ User {UserId}: total work today {Minutes:F0} min ≤ 60 min — skipping break entry", userId, totalWorkSeconds / 60.0);
      return false;
    }

    return true;
  }

  /// <summary>
  /// Close orphan break entries (RevId=0, TaskId=0, FinishStatus=0) from past days.
  /// These are stuck after app crash/restart — they were never closed because
  /// WorkBreakService stopped running during the gap.
  /// </summary>
  private async Task CloseStaleBreakEntriesAsync(Context dbContext, DateOnly today)
  {
    var todayStart = today.ToDateTime(TimeOnly.MinValue);

    // Find break entries (RevId=0, TaskId=0) that are still open and from past days
    var staleBreakEntries = await dbContext.WorkTime
      .Where(w =>
        w.RevId == 0 && w.TaskId == 0 &&
        w.FinishStatus == (int)FinishStatus.InProgress &&
        w.StartDateTime < todayStart)
      .ToListAsync()
      .ConfigureAwait(false);

    if (!staleBreakEntries.Any())
      return;

    // For each stale break entry, find matching UserWorkBreak to get the actual duration
    var allBreakMarkers = await dbContext.UserWorkBreaks.ToListAsync().ConfigureAwait(false);

    foreach (var stale in staleBreakEntries)
    {
      var staleTime = TimeOnly.FromDateTime(stale.StartDateTime);
      // Seconds are dropped on both sides, so a rule at 12:00:30 still matches an entry that
      // started at 12:00:00.
      var breakStartHM = new TimeOnly(staleTime.Hour, staleTime.Minute);

      // Takes the first matching rule for the user with no check on day or validity window, so
      // with duplicates the row order decides the duration.
      var marker = allBreakMarkers.FirstOrDefault(d =>
      {
        if (d.UserId != stale.UserId) return false;
        return TimeOnly.TryParse(d.BreakStartTime, out var markerTime) &&
               new TimeOnly(markerTime.Hour, markerTime.Minute) == breakStartHM;
      });

      if (marker is not null)
      {
        // A matched rule without a TimeAmount closes the entry with a duration of zero, the same
        // as having no match.
        var amount = marker.TimeAmount ?? 0;
        var stopDT = stale.StartDateTime.AddSeconds(amount);
        stale.StopDateTime = stopDT;
        stale.TimeAmount = amount;
      }
      else
      {
        // No matching marker — close with 0 duration
        stale.StopDateTime = stale.StartDateTime;
        stale.TimeAmount = 0;
      }

      stale.FinishStatus = (int)FinishStatus.AutoFinishForBreak;
      stale.IsStopSync = false;
      dbContext.WorkTime.Update(stale);

      _logger.LogWarning("🧹 Closed stale break entry: Id={Id}, UserId={User}, Start={Start:yyyy-MM-dd HH:mm}, Duration={Dur}s",
        stale.Id, stale.UserId, stale.StartDateTime, stale.TimeAmount);
    }

    await dbContext.SaveChangesAsync().ConfigureAwait(false);
  }

  /// <summary>
  /// Get card code for a user from their most recent work entry
  /// </summary>
  private async Task<string> GetUserCardCodeAsync(Context dbContext, int userId)
  {
    var recent = await dbContext.WorkTime
      .Where(w => w.UserId == userId && !string.IsNullOrEmpty(w.CardCode))
      .OrderByDescending(w => w.StartDateTime)
      .FirstOrDefaultAsync()
      .ConfigureAwait(false);

    // Returns an empty string, not null, when the user has no entry with a card code.
    return recent?.CardCode ?? string.Empty;
  }

  /// <summary>
  /// If multiple UserWorkBreak records exist with the same BreakStartTime (from DB merge artifacts),
  /// pick the one with the longest TimeAmount. This prevents breaks from being
  /// processed multiple times. Each user's breaks are ordered by break start time.
  /// </summary>
  private Dictionary<int, List<UserWorkBreak>> GetDeduplicatedBreaksByUser(List<UserWorkBreak> allBreaks)
  {
    var result = new Dictionary<int, List<UserWorkBreak>>();
    var byUser = allBreaks.GroupBy(b => b.UserId);

    foreach (var userGroup in byUser)
    {
      // Group by BreakStartTime and pick the best entry from each group
      var deduped = userGroup
        .GroupBy(b => b.BreakStartTime!)
        .Select(g =>
        {
          // Among duplicates, pick the one with the longest TimeAmount
          return g.OrderByDescending(b => b.TimeAmount ?? 0).First();
        })
        .OrderBy(b => b.BreakStartTime)
        .ToList();

      result[userGroup.Key] = deduped;
    }

    return result;
  }

  /// <summary>
  /// Check if a specific user is currently in a break period
  /// </summary>
  public async Task<(bool IsOnBreak, TimeOnly? BreakEnds)> IsUserInBreakPeriodAsync(int userId)
  {
    var now = DateTime.Now;
    var currentTime = TimeOnly.FromDateTime(now);
    var dayOfWeek = (int)now.DayOfWeek; // DayOfWeek: Sun=0, Mon=1, ...
    var apiDayNumber = dayOfWeek == 0 ? 7 : dayOfWeek;

    using var dbContext = new Context();

    var userBreaks = await dbContext.UserWorkBreaks
      .Where(wb =>
        wb.UserId == userId &&
        (wb.Start == null || wb.Start <= now) &&
        (wb.End == null || wb.End >= now) &&
        wb.BreakStartTime != null &&
        wb.TimeAmount != null &&
        wb.TimeAmount > 0)
      .ToListAsync().ConfigureAwait(false);

    var applicableBreaks = userBreaks.Where(wb => IsDayApplicable(wb.Day, apiDayNumber));

    foreach (var userBreak in applicableBreaks)
    {
      if (!TimeOnly.TryParse(userBreak.BreakStartTime, out var breakStartTime))
        continue;

      var breakEndTime = breakStartTime.AddMinutes(userBreak.TimeAmount!.Value / 60.0);

      // Compares time of day only, so the date of the break is not checked here beyond the
      // validity window above.
      if (currentTime >= breakStartTime && currentTime < breakEndTime)
      {
        _logger.LogDebug("⏸️ User {UserId} is in break period: {Start:HH:mm}-{End:HH:mm}, ends in {Minutes:F0} min", 
          userId, breakStartTime, breakEndTime, (breakEndTime.ToTimeSpan() - currentTime.ToTimeSpan()).TotalMinutes);
        return (true, breakEndTime);
      }
    }

    return (false, null);
  }

  /// <summary>
  /// Adjust requested stop time if user is in a break period.
  /// Returns the break end time if adjustment is needed.
  /// </summary>
  public async Task<(DateTime AdjustedStopTime, TimeOnly? BreakEndsAt)> AdjustStopTimeForBreakAsync(
    int userId, 
    DateTime requestedStopTime)
  {
    // Day rule and validity window are taken from the requested stop time, not the current time,
    // so a back-dated stop is checked against that day's rules.
    var today = DateOnly.FromDateTime(requestedStopTime);
    var requestedTime = TimeOnly.FromDateTime(requestedStopTime);

    var dayOfWeek = (int)requestedStopTime.DayOfWeek; // DayOfWeek: Sun=0, Mon=1, ...
    var apiDayNumber = dayOfWeek == 0 ? 7 : dayOfWeek;

    using var dbContext = new Context();

    var userBreaks = await dbContext.UserWorkBreaks
      .Where(wb =>
        wb.UserId == userId &&
        (wb.Start == null || wb.Start <= requestedStopTime) &&
        (wb.End == null || wb.End >= requestedStopTime) &&
        wb.BreakStartTime != null &&
        wb.TimeAmount != null &&
        wb.TimeAmount > 0)
      .ToListAsync().ConfigureAwait(false);

    var applicableBreaks = userBreaks.Where(wb => IsDayApplicable(wb.Day, apiDayNumber)).ToList();

    foreach (var userBreak in applicableBreaks)
    {
      if (!TimeOnly.TryParse(userBreak.BreakStartTime, out var breakStartTime))
        continue;

      var breakEndTime = breakStartTime.AddMinutes(userBreak.TimeAmount!.Value / 60.0);

      // If requested stop time is within break period, adjust to break start
      if (requestedTime >= breakStartTime && requestedTime < breakEndTime)
      {
        // A stop requested at 12:10 during a 12:00-12:30 break becomes 12:00 of that date, and the
        // break end is returned for the caller.
        var adjustedTime = today.ToDateTime(breakStartTime);
        _logger.LogDebug("⏸️ User {UserId} stopping during break: {Requested:HH:mm} → {Adjusted:HH:mm}", 
          userId, requestedTime, breakStartTime);
        return (adjustedTime, breakEndTime);
      }
    }

    return (requestedStopTime, null);
  }

  /// <summary>
  /// Process missed breaks for all past-day entries where breaks should have been applied.
  /// Handles crash recovery, PC sleep overnight, app restarts.
  /// </summary>
  private async Task ApplyMissedBreaksForPastEntriesAsync(
    Context dbContext,
    DateOnly today,
    string terminalId)
  {
    var todayStart = today.ToDateTime(TimeOnly.MinValue);

    // Find all entries from past days that are still running or have no stop
    var pastEntries = await dbContext.WorkTime
      .Where(w => w.FinishStatus == (int)FinishStatus.InProgress &&
                  !(w.RevId == 0 && w.TaskId == 0) &&
                  w.StartDateTime < todayStart)
      .OrderBy(w => w.StartDateTime)
      .ToListAsync()
      .ConfigureAwait(false);

    if (!pastEntries.Any())
      return;

    _logger.LogInformation("⏰ Found {Count} active entries from past days — checking for missed breaks", pastEntries.Count);

    foreach (var entry in pastEntries)
    {
      var sessionDate = DateOnly.FromDateTime(entry.StartDateTime);
      // Ownership is judged on the entry's start day, not today, using the last task the user
      // started that day.
      if (!IsOwnerTerminal(dbContext, entry.UserId, sessionDate, terminalId))
      {
        _logger.LogTrace("⏭️ Skipping past-day entry Id={Id}, UserId={User} — not owner terminal", entry.Id, entry.UserId);
        continue;
      }

      try
      {
        await ApplyRetroactiveBreaksForEntryAsync(dbContext, entry, terminalId);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "❌ Error applying retroactive breaks for entry Id={Id}, UserId={User}", entry.Id, entry.UserId);
      }
    }

    // Saves all changes from every entry in one call at the end; a failure in one entry is logged
    // and the others still save.
    await dbContext.SaveChangesAsync().ConfigureAwait(false);
  }

  /// <summary>
  /// For a single past-day WorkTime entry, check if any break rules applied during its session,
  /// and split the entry accordingly. Idempotent.
  /// </summary>
  private async Task ApplyRetroactiveBreaksForEntryAsync(
    Context dbContext,
    WorkTime entry,
    string terminalId)
  {
    var sessionDate = entry.StartDateTime.Date;
    var sessionTimeStart = TimeOnly.FromDateTime(entry.StartDateTime);
    var sessionDayStart = sessionDate;
    var sessionDayEnd = sessionDate.AddDays(1).AddSeconds(-1);

    // Skip if split break entries already exist for this user+date
    var existingSplit = await dbContext.WorkTime.AnyAsync(w =>
      w.UserId == entry.UserId &&
      w.RevId == 0 && w.TaskId == 0 &&
      w.StartDateTime >= sessionDayStart &&
      w.StartDateTime <= sessionDayEnd &&
      w.FinishStatus == (int)FinishStatus.AutoFinishForBreak
    ).ConfigureAwait(false);

    if (existingSplit)
    {
      _logger.LogTrace("⏭️ Retroactive breaks already exist for UserId={User}, Date={Date:yyyy-MM-dd} — skipping", entry.UserId, sessionDate);
      return;
    }

    var dayOfWeek = (int)sessionDate.DayOfWeek;
    var apiDayNumber = dayOfWeek == 0 ? 7 : dayOfWeek;
    var now = DateTime.Now;

    var allBreaks = await dbContext.UserWorkBreaks.Where(wb =>
      wb.UserId == entry.UserId &&
      (wb.Start == null || wb.Start <= now) &&
      (wb.End == null || wb.End >= sessionDate) &&
      wb.BreakStartTime != null &&
      wb.TimeAmount != null &&
      wb.TimeAmount > 0
    ).ToListAsync().ConfigureAwait(false);

    var applicableBreaks = allBreaks.Where(wb => IsDayApplicable(wb.Day, apiDayNumber)).ToList();

    if (!applicableBreaks.Any())
      return;

    var sessionDayStartDT = sessionDate;
    var sessionDayEndDT = sessionDate.AddDays(1);
    var userTotalEntries = await dbContext.WorkTime.Where(w =>
      w.UserId == entry.UserId &&
      !(w.RevId == 0 && w.TaskId == 0) &&
      w.StartDateTime >= sessionDayStartDT &&
      w.StartDateTime < sessionDayEndDT
    ).ToListAsync().ConfigureAwait(false);

    // Start is never before the session date because the day is taken from the entry's own start,
    // so this keeps entry.StartDateTime.
    var effectiveStart = entry.StartDateTime < sessionDayStartDT ? sessionDayStartDT : entry.StartDateTime;
    var effectiveEnd = sessionDayEndDT;
    // An open entry is counted up to the following midnight; 08:00 start gives 57600 s.
    var entrySeconds = (long)(effectiveEnd - effectiveStart).TotalSeconds;

    var totalWorkSeconds = userTotalEntries.Sum(e => (e.StopDateTime != default)
      ? (long)(e.StopDateTime - e.StartDateTime).TotalSeconds
      : (long)(sessionDayEndDT - e.StartDateTime).TotalSeconds);

    // Guards against double counting; the entry is normally in the list already because it starts
    // within the day.
    if (!userTotalEntries.Any(e => e.Id == entry.Id))
      totalWorkSeconds += entrySeconds;

    if (totalWorkSeconds <= 3600)
    {
      _logger.LogDebug("⏭️ Retroactive breaks: UserId={User}, Date={Date:yyyy-MM-dd}: total work {Minutes:F0} min ≤ 60 min — skipping break entries",
        entry.UserId, sessionDate, totalWorkSeconds / 60.0);
      return;
    }

    var breaksByTime = applicableBreaks
      .GroupBy(b => b.BreakStartTime!)
      .Select(g => g.OrderByDescending(b => b.TimeAmount ?? 0).First())
      .ToList();

    var validBreaks = new List<(TimeOnly Start, TimeOnly End)>();
    foreach (var b in breaksByTime)
    {
      if (!TimeOnly.TryParse(b.BreakStartTime, out var bs)) continue;
      var be = bs.AddMinutes(b.TimeAmount!.Value / 60.0);
      // Breaks starting at or before the session start are dropped, and so are breaks that wrap
      // past midnight, whose end is at or before their start.
      if (bs <= sessionTimeStart || be <= bs) continue;
      validBreaks.Add((bs, be));
    }

    if (validBreaks.Count == 0) return;

    validBreaks = validBreaks.OrderBy(b => b.Start).ToList();
    var mergedBreaks = new List<(TimeOnly Start, TimeOnly End)> { validBreaks[0] };
    for (var i = 1; i < validBreaks.Count; i++)
    {
      var last = mergedBreaks[^1];
      var curr = validBreaks[i];
      // Overlapping or touching breaks merge: 12:00-12:30 and 12:20-12:45 become 12:00-12:45.
      if (curr.Start <= last.End)
        mergedBreaks[^1] = (last.Start, curr.End > last.End ? curr.End : last.End);
      else
        mergedBreaks.Add(curr);
    }

    _logger.LogInformation("⏰ Retroactive breaks (past-day): UserId={User}, Date={Date:yyyy-MM-dd}, EntryId={Id}: {BreakCount} break(s) to apply",
      entry.UserId, sessionDate, entry.Id, mergedBreaks.Count);

    // --- Split the entry: first segment is original, repurposed ---
    var firstBreak = mergedBreaks[0];
    var firstBreakStart = sessionDate.Add(firstBreak.Start.ToTimeSpan());
    entry.StopDateTime = firstBreakStart;
    // Clamped at zero, though the filter above keeps the first break after the session start.
    entry.TimeAmount = (int)Math.Max(0, (entry.StopDateTime - entry.StartDateTime).TotalSeconds);
    entry.FinishStatus = (int)FinishStatus.AutoFinishForBreak;
    entry.StopTerminalId = terminalId;
    entry.IsStopSync = false;
    dbContext.WorkTime.Update(entry);

    _logger.LogInformation("   Segment 1 (original): {S} → {E} (AutoFinishForBreak)",
      entry.StartDateTime.ToString("HH:mm:ss"), entry.StopDateTime.ToString("HH:mm:ss"));

    // --- Create new segments ---
    var segmentNum = 2;
    // Each merged break yields a break entry, then a work entry up to the next break; after the
    // last break the day is closed and the task reopened at midnight.
    for (var i = 0; i < mergedBreaks.Count; i++)
    {
      var currBreakStart = sessionDate.Add(mergedBreaks[i].Start.ToTimeSpan());
      var currBreakEnd = sessionDate.Add(mergedBreaks[i].End.ToTimeSpan());

      if (currBreakEnd > currBreakStart)
      {
        dbContext.WorkTime.Add(new WorkTime
        {
          RevId = 0,
          TaskId = 0,
          UserId = entry.UserId,
          CardCode = entry.CardCode,
          StartTerminalId = entry.StartTerminalId,
          StopTerminalId = terminalId,
          StartDateTime = currBreakStart,
          StopDateTime = currBreakEnd,
          TimeAmount = (int)(currBreakEnd - currBreakStart).TotalSeconds,
          FinishStatus = (int)FinishStatus.AutoFinishForBreak,
          IsStartSync = false,
          IsStopSync = false
        });

        _logger.LogInformation("   Segment {N} (break): {BS:HH:mm:ss} → {BE:HH:mm:ss}", segmentNum, currBreakStart, currBreakEnd);
        segmentNum++;
      }

      var workStart = currBreakEnd;
      if (i + 1 < mergedBreaks.Count)
      {
        var workEnd = sessionDate.Add(mergedBreaks[i + 1].Start.ToTimeSpan());

        if (workStart < workEnd)
        {
          dbContext.WorkTime.Add(new WorkTime
          {
            RevId = entry.RevId,
            TaskId = entry.TaskId,
            UserId = entry.UserId,
            CardCode = entry.CardCode,
            StartTerminalId = entry.StartTerminalId,
            StopTerminalId = terminalId,
            StartDateTime = workStart,
            StopDateTime = workEnd,
            TimeAmount = (int)(workEnd - workStart).TotalSeconds,
            FinishStatus = (int)FinishStatus.AutoFinishForBreak,
            IsStartSync = false,
            IsStopSync = false
          });

          _logger.LogInformation("   Segment {N}: {WS:HH:mm:ss} → {WE:HH:mm:ss} (AutoFinishForBreak)", segmentNum, workStart, workEnd);
          segmentNum++;
        }
      }
      else
      {
        // Last break: close the rest of the day at midnight
        var dayEnd = sessionDate.AddDays(1).AddSeconds(-1);
        if (workStart < dayEnd)
        {
          dbContext.WorkTime.Add(new WorkTime
          {
            RevId = entry.RevId,
            TaskId = entry.TaskId,
            UserId = entry.UserId,
            CardCode = entry.CardCode,
            StartTerminalId = entry.StartTerminalId,
            StopTerminalId = terminalId,
            StartDateTime = workStart,
            StopDateTime = dayEnd,
            TimeAmount = (int)(dayEnd - workStart).TotalSeconds,
            FinishStatus = (int)FinishStatus.AutoFinishForBreak,
            IsStartSync = false,
            IsStopSync = false
          });

          _logger.LogInformation("   Segment {N}: {WS:HH:mm:ss} → {WE:HH:mm:ss} (closed at midnight)", segmentNum, workStart, dayEnd);
          segmentNum++;
        }

        // Continue the task from the next midnight as NotFinished so the fetcher can detect the missing stop
        var nextDayStart = sessionDate.AddDays(1);
        // Left open on purpose so it shows up as running on the next day and goes through the
        // past-day repair again.
        dbContext.WorkTime.Add(new WorkTime
        {
          RevId = entry.RevId,
          TaskId = entry.TaskId,
          UserId = entry.UserId,
          CardCode = entry.CardCode,
          StartTerminalId = entry.StartTerminalId,
          StartDateTime = nextDayStart,
          FinishStatus = (int)FinishStatus.InProgress,
          IsStartSync = false,
          IsStopSync = false
        });
        _logger.LogInformation("   Segment {N}: {S:yyyy-MM-dd HH:mm:ss} → NotFinished", segmentNum, nextDayStart);
      }
    }
  }

  /// <summary>
  /// Sets StopDateTime and FinishStatus on an entry, then splits at midnight if needed.
  /// All workflow code paths that stop WorkTime entries should use this instead of
  /// setting StopDateTime directly, so entries never span multiple calendar days.
  /// </summary>
  private void StopEntryWithMidnightSplit(Context dbContext, WorkTime entry, DateTime stopTime, string stopTerminalId, int finishStatus)
  {
    entry.StopDateTime = stopTime;
    entry.StopTerminalId = stopTerminalId;
    entry.TimeAmount = (int)(stopTime - entry.StartDateTime).TotalSeconds;
    entry.FinishStatus = finishStatus;
    entry.IsStopSync = false;
    dbContext.WorkTime.Update(entry);

    SplitClosedEntryAtMidnight(dbContext, entry);
  }

  /// <summary>
  /// Splits a closed WorkTime entry at midnight boundaries.
  /// If the entry spans more than one calendar day, the original is shortened
  /// to end at 23:59:59 and additional entries are created for each subsequent day.
  /// This ensures break breakdown logic can find ALL break markers reliably.
  /// </summary>
  private void SplitClosedEntryAtMidnight(Context dbContext, WorkTime entry)
  {
    // default StopDateTime stands for a still-running entry and is never split.
    if (entry.StopDateTime == default || entry.StartDateTime.Date == entry.StopDateTime.Date)
      return; // Same day or still running — nothing to split

    var originalEnd = entry.StopDateTime;
    var status = entry.FinishStatus;

    // Shorten this entry to end at 23:59:59 of its start day
    var dayEnd = entry.StartDateTime.Date.AddDays(1).AddSeconds(-1);
    entry.StopDateTime = dayEnd;
    entry.TimeAmount = (int)(dayEnd - entry.StartDateTime).TotalSeconds;
    entry.IsStopSync = false;
    dbContext.WorkTime.Update(entry);

    _logger.LogInformation("🔪 Midnight split: entry Id={Id} shortened to {Start:yyyy-MM-dd HH:mm:ss} → {End:yyyy-MM-dd HH:mm:ss}",
      entry.Id, entry.StartDateTime, dayEnd);

    // Create segments for subsequent days
    for (var day = entry.StartDateTime.Date.AddDays(1); day.Date <= originalEnd.Date; day = day.AddDays(1))
    {
      var segStart = day;
      // Every segment but the last ends at 23:59:59; the last ends at the original stop time.
      var segEnd = day.Date == originalEnd.Date ? originalEnd : day.Date.AddDays(1).AddSeconds(-1);

      // A stop at exactly midnight would make a zero-length segment, which is skipped.
      if (segEnd <= segStart) continue;

      dbContext.WorkTime.Add(new WorkTime
      {
        RevId = entry.RevId,
        TaskId = entry.TaskId,
        UserId = entry.UserId,
        CardCode = entry.CardCode,
        StartTerminalId = entry.StartTerminalId,
        StopTerminalId = entry.StopTerminalId,
        StartDateTime = segStart,
        StopDateTime = segEnd,
        TimeAmount = (int)(segEnd - segStart).TotalSeconds,
        FinishStatus = status,
        IsStartSync = false,
        IsStopSync = false
      });

      _logger.LogInformation("🔪 Midnight split: new segment {Start:yyyy-MM-dd HH:mm:ss} → {End:yyyy-MM-dd HH:mm:ss}",
        segStart, segEnd);
    }
  }

  public void Dispose()
  {
    _logger.LogInformation("WorkBreakService disposing...");

    _cts.Cancel();

    try
    {
      // Waits at most 5 s for the monitoring loop; the cancellation above ends a pending tick
      // wait, and a tick already running finishes before the token and semaphore are disposed.
      _backgroundTask?.Wait(TimeSpan.FromSeconds(5));
    }
    catch
    {
    }

    _cts.Dispose();
    _processLock.Dispose();

    _logger.LogInformation("WorkBreakService disposed");
  }
}
