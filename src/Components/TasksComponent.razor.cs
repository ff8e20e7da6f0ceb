/*
 * Loads the current user's work tasks and shows one of four screens: a break notice, a timer for a
 * single task, a list of tasks, or a short alert. It also signs the user out automatically through
 * background countdown loops driven by PeriodicTimer. OnInitializedAsync picks the path once the
 * tasks arrive. A break starts the logout countdown, a task left running since login starts a
 * countdown that stops it, a single idle task is started at once, and a longer list starts an idle
 * watcher. The loops share timeToStopInSeconds, the countdown strings and _isCountdownActive, and
 * each one ends when its own CancellationTokenSource is cancelled. LogOut cancels all three
 * sources, resets the screen flags and navigates to /login.
 */
using Microsoft.AspNetCore.Components;
using System.Net.Mime;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Services;

namespace TimeTracking.Components
{
    /// <summary>
    /// Implements IAsyncDisposable so the timer loops and the break-sync subscription are shut down
    /// when the component leaves the page.
    /// </summary>
    public class TasksComponent : ComponentBase, IAsyncDisposable
    {
        [Inject] private IConfiguration Configuration { get; set; }
        [Inject] private NavigationManager NavigationManager { get; set; }
        [Inject] private StartCountingConfirmationMessageService startService { get; set; }
        [Inject] private MissingTaskMessageService missingTaskMessageService { get; set; }
        [Inject] private AppStateEventHelper appStateEventHelper { get; set; }
        [Inject] private WorkBreakService workBreakService { get; set; }
        [Inject] private WorkingTimeService workingTimeService { get; set; }
        [Inject] private TaskService taskService { get; set; }

        private string Filter { get; set; }
        /// <summary>
        /// Each read calls IsUserInBreakNow again, so this flag and _breakEndTime come from
        /// separate calls and always reflect the current moment rather than a cached value.
        /// </summary>
        private bool _isInBreak => appStateEventHelper.IsUserInBreakNow().Item1;
        private TimeOnly? _breakEndTime => appStateEventHelper.IsUserInBreakNow().Item2;
        private string taskListClassName { get; set; } = "task-list";
        private string tooltipClassName { get; set; } = "tooltip-absolute";
        private string refreshButtonClassName { get; set; } = "refresh-btn";
        private string timeToStop { get; set; } = string.Empty;
        private string timeToGetOut { get; set; } = string.Empty;
        private bool hasAnyTask;
        private bool showAlertMsg;
        private bool hasOneTask;
        private bool tasksHasLoaded;
        private WorkingTask runningTask;
        /// <summary>
        /// Stays null until OnInitializedAsync assigns it. After a task is started it is narrowed
        /// to that single task.
        /// </summary>
        List<WorkingTask> taskList;
        bool runningAfterLogin;
        /// <summary>
        /// A single counter shared by the logout loop and both stop loops. OnInitializedAsync and
        /// each restart reset it to _countdownSeconds.
        /// </summary>
        private int timeToStopInSeconds = 3; // Initial value for countdown
        private bool timeHasStarted = false;
        private PeriodicTimer? _stopTimer;
        private PeriodicTimer? _logoutTimer;
        private CancellationTokenSource? _stopCts;
        private CancellationTokenSource? _logoutCts;
        private Task? _stopTimerTask;
        private Task? _logoutTimerTask;
        private int _idleTimeoutSeconds; // Will be loaded from config
        private int _countdownSeconds;    // Will be loaded from config
        /// <summary>
        /// Measured against by the idle checker. OnInitializedAsync resets it just before the
        /// checker starts, so construction time does not count as idle time.
        /// </summary>
        private DateTime _lastActivityTime = DateTime.Now;
        private PeriodicTimer? _idleCheckTimer;
        private CancellationTokenSource? _idleCheckCts;
        /// <summary>
        /// Set while the logout countdown runs. It keeps the idle checker from restarting the
        /// countdown on every poll, and OnUserActivity uses it to decide whether there is a
        /// countdown to cancel.
        /// </summary>
        private bool _isCountdownActive;

        /// <summary>
        /// The root div is always rendered so its activity handlers stay attached. Inside it only
        /// one branch renders, checked in order: the alert, nothing until the tasks have loaded,
        /// the no-tasks notice, the break screen, the single-task view, then the list.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "body-container");
            // All six input events map to the same parameterless handler, so the event arguments
            // are ignored and any of these inputs counts as activity.
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(2, "onmousemove", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(OnUserActivity)));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(3, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, new System.Action(OnUserActivity)));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(4, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(OnUserActivity)));
            __builder.AddAttribute<System.EventArgs>(5, "onscroll", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.EventArgs>(this, new System.Action(OnUserActivity)));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.WheelEventArgs>(6, "onwheel", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.WheelEventArgs>(this, new System.Action(OnUserActivity)));
            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(7, "ontouchstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.TouchEventArgs>(this, new System.Action(OnUserActivity)));
            // The alert wins over every other screen while StartTaskProcedure holds the flag,
            // which it does for 2 or 3 seconds.
            if (showAlertMsg)
            {
                __builder.AddMarkupContent(8, "<div class=\"alert-container success\">Zadanie zostało zatrzymane</div>");

            }
            else if (!showAlertMsg && tasksHasLoaded)
            {
                
                // LogOut clears both tasksHasLoaded and hasAnyTask, so after logout this block
                // renders nothing at all.
                if (hasAnyTask == false)
                {
                    __builder.AddMarkupContent(9, "<div class=\"alert-container\">Brak zadań</div>");
                }
                else if (_isInBreak)
                {
                    // User is in break — show break screen only, no task list or timer
                    __builder.OpenElement(10, "div");
                    __builder.AddAttribute(11, "class", "alert-container");
                    __builder.AddMarkupContent(12, "☕ Trwa przerwa — ");
                    // Computed at render time, so the remaining time only advances when something
                    // re-renders, such as the logout loop's tick each second or OnBreaksSynced.
                    __builder.AddContent(13, GetRemainingBreakTime());
                    __builder.CloseElement();
                    __builder.AddMarkupContent(14, "\r\n                ");
                    __builder.OpenElement(15, "div");
                    __builder.AddAttribute(16, "class", "buttons-container");
                    __builder.OpenElement(17, "button");
                    __builder.AddAttribute(18, "class", "btn start");
                    // The exit button calls LogOut directly. timeToGetOut shows "(n)" while the
                    // logout countdown runs and is empty otherwise.
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(19, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(LogOut)));
                    __builder.AddMarkupContent(20, "WYJDŹ ");
                    __builder.AddContent(21, timeToGetOut);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (hasOneTask)
                {
                    __builder.OpenElement(22, "div");
                    __builder.AddAttribute(23, "class", "mian-timer-container");
                    __builder.OpenElement(24, "div");
                    __builder.AddAttribute(25, "class", "timer");
                    // Read on each render. The shown elapsed time moves because the stop loops
                    // call StateHasChanged every second.
                    __builder.AddContent(26, runningTask.CurrentTimeAmountString);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(27, "\r\n                    ");
                    __builder.OpenElement(28, "div");
                    __builder.AddAttribute(29, "class", "start-time");
                    __builder.AddContent(30, "Start: ");
                    __builder.AddContent(31, runningTask.StartTimeString);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.OpenElement(32, "div");
                    __builder.AddAttribute(33, "class", "selected-task");
                    __builder.OpenElement(34, "div");
                    __builder.AddAttribute(35, "class", "task-container");
                    __builder.OpenElement(36, "div");
                    __builder.AddAttribute(37, "class", "project-name");
                    __builder.AddContent(38, runningTask.ProjectCode);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(39, "\r\n                        ");
                    __builder.OpenElement(40, "div");
                    __builder.AddAttribute(41, "class", "task-short-name");
                    __builder.AddContent(42, runningTask.TaskNumber);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(43, "\r\n                        ");
                    __builder.OpenElement(44, "div");
                    __builder.AddAttribute(45, "class", "task-name");
                    __builder.AddContent(46, runningTask.TaskName);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.OpenElement(47, "div");
                    __builder.AddAttribute(48, "class", "buttons-container");
                    // Three states. If the task was started in this session, the button only logs
                    // out. If it was already running at login, the stop button shows the stop
                    // countdown. If it is not running, the button starts it.
                    if (runningTask.IsRunning && timeHasStarted)
                    {
                        __builder.OpenElement(49, "button");
                        __builder.AddAttribute(50, "class", "btn start");
                        __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(51, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(LogOut)));
                        __builder.AddMarkupContent(52, "PRACA ROZPOCZĘTA");
                        __builder.CloseElement();
                    }
                    else
                    {
                        if (runningTask.IsRunning)
                        {
                            __builder.OpenElement(53, "button");
                            __builder.AddAttribute(54, "class", "btn stop");
                            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(55, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(StopTask)));
                            __builder.AddMarkupContent(56, "\r\n                            PRACA ZAKOŃCZONA ");
                            __builder.AddContent(57, timeToStop);
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(58, "button");
                            __builder.AddAttribute(59, "class", "btn stop");
                            __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(StartTask)));
                            __builder.AddMarkupContent(61, "\r\n                            START\r\n                        ");
                            __builder.CloseElement();
                        }
                    }
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(62, "div");
                    __builder.AddAttribute(63, "class", "tasks-list-container");
                    // Each TaskComponent reports its task id back through StartPressed and
                    // StopPressed, which reach the same procedures as the single-task buttons.
                    foreach (var task in GetFilteredTasks())
                    {
                        __builder.OpenComponent<TimeTracking.Components.Subcomponents.TaskComponent>(64);
                        __builder.AddComponentParameter(65, "task", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<TimeTracking.Model.WorkingTask>(task));
                        __builder.AddComponentParameter(66, "StartPressed", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<int?>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int?>(this, new System.Func<int?, System.Threading.Tasks.Task>(StartTaskProcedure))));
                        __builder.AddComponentParameter(67, "StopPressed", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<EventCallback<int?>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<int?>(this, new System.Func<int?, System.Threading.Tasks.Task>(StopTaskProcedure))));
                        __builder.CloseComponent();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(68, "\r\n                ");
                    __builder.OpenElement(69, "div");
                    __builder.AddAttribute(70, "class", "buttons-container");
                    __builder.OpenElement(71, "button");
                    __builder.AddAttribute(72, "class", "btn start");
                    __builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(73, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Func<System.Threading.Tasks.Task>(LogOut)));
                    __builder.AddMarkupContent(74, "WYJDŹ ");
                    __builder.AddContent(75, timeToGetOut);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }

            __builder.CloseElement();
        }
        /// <summary>
        /// The order matters here. The config values are read before any timer uses them, the first
        /// render happens before the load, and the path chosen after the load decides which single
        /// loop is started and whether the method returns early.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {

            // Load idle and countdown timeouts from appsettings
            _idleTimeoutSeconds = Configuration.GetValue<int>("AutoLogout:IdleTimeoutSeconds", 2);
            _countdownSeconds = Configuration.GetValue<int>("AutoLogout:CountdownSeconds", 10);
            // Aligning the counter with the countdown lets a stop loop's first tick see equality
            // with _countdownSeconds and show the loader.
            timeToStopInSeconds = _countdownSeconds;

            Console.WriteLine($"📋 AutoLogout config: Idle={_idleTimeoutSeconds}s, Countdown={_countdownSeconds}s");
            hasAnyTask = false;
            timeHasStarted = false;
            hasOneTask = false;
            tasksHasLoaded = false;
            showAlertMsg = false;
            timeToStop = string.Empty;
            timeToGetOut = string.Empty;
            // An empty placeholder so that code reading runningTask has an object to use until the
            // load finishes.
            runningTask = new WorkingTask(new WorkingTaskBase());
            await base.OnInitializedAsync();
            Console.WriteLine("OnInitializedAsync  TasksComponent.razor");

            // Because tasksHasLoaded is still false, this render shows only the empty root div.
            await InvokeAsync(StateHasChanged);
            try
            {
                // A null result and a thrown exception both end in an empty list, which later
                // leads to the no-tasks path and LogOutAfterDelay.
                taskList = await taskService.GetTasksForUserAsync();

                if (taskList == null)
                {
                    taskList = new List<WorkingTask>();
                    Console.WriteLine("ERROR: taskList is null, initialized empty list");
                }

                // Only call methods if taskList was successfully retrieved
                runningTask = taskList?.FirstOrDefault(t => t.IsRunning) ?? new WorkingTask(new WorkingTaskBase());


                if (taskList?.Any(t => t.IsRunning) ?? false)
                {
                    // Runs on the thread pool and is not awaited, so the screen does not wait for
                    // the sync and any failure is not observed here.
                    _ = Task.Run(async () => await workingTimeService.SyncRunningTaskWithWBAsync(taskList.Where(t => t.IsRunning).ToList()));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ERROR loading tasks: {ex.Message}");
                taskList = new List<WorkingTask>();
                runningTask = new WorkingTask(new WorkingTaskBase());
            }

            tasksHasLoaded = true;
            // Publishes whether work time is counting once the load is settled, including the
            // empty placeholder's state after a failed load.
            appStateEventHelper.SetIsWorkTimeCountingState(runningTask.IsRunning, ForceToNotify: true);
            hasAnyTask = taskList?.Any() ?? false;
            // On the break path the method returns before the subscription at the end, so
            // OnBreaksSynced is subscribed exactly once on this path and on the normal path alike.
            if (hasAnyTask &&  _isInBreak)
            {
                hasOneTask = taskList.Count == 1 || runningTask?.IsRunning == true;

                appStateEventHelper.OnWorkBreaksSynced += OnBreaksSynced;

                // Start the countdown at once for the break already running
                _isCountdownActive = true;
                timeToStopInSeconds = _countdownSeconds;
                // Not awaited. The countdown runs on its own, and after about _countdownSeconds it
                // ends in LogOut unless the break screen's exit button comes first.
                _ = StartLogoutTimer();
                return;
            }
            // A task still running from an earlier session gets the stop countdown. The early
            // return means neither the idle checker nor the break-sync subscription is set up on
            // this path.
            runningAfterLogin = runningTask.IsRunning;
            if (runningAfterLogin)
            {
                hasOneTask = runningTask.IsRunning || taskList.Count == 1;
                _ = StartTimerToStopAfterLogin();
                return;
            }
            else
            {
                // A lone task that is not running is started without user input. Setting
                // timeHasStarted first makes the single-task view show the work-started button.
                if (taskList.Count == 1 && !runningTask.IsRunning)
                {
                    timeHasStarted = true;
                    hasOneTask = runningTask.IsRunning || taskList.Count == 1;
                    await StartTaskProcedure(taskList.First().TaskId);
                }
                else
                {
                    hasOneTask = runningTask.IsRunning || taskList.Count == 1;
                }
            }
            // With no tasks, the no-tasks notice stays up for _countdownSeconds before logout, for
            // example 10 000 ms with the default of 10.
            if (tasksHasLoaded && hasAnyTask == false)
            {
                System.Console.WriteLine("if(tasksHasLoaded && hasAnyTask == false)");
                await LogOutAfterDelay();
            }
            else
            {
                // FilterTasks only triggers a re-render. The ordering itself happens in
                // GetFilteredTasks during rendering.
                await FilterTasks();
            }

            // Only the list screen watches for idleness. The single-task screen relies on its stop
            // countdown instead.
            if (tasksHasLoaded && hasAnyTask && !hasOneTask)
            {
                timeToStopInSeconds = _countdownSeconds;
                _lastActivityTime = DateTime.Now;
                _ = StartIdleChecker();
            }

            appStateEventHelper.OnWorkBreaksSynced += OnBreaksSynced;
            
        }

        /// <summary>
        /// Raised by the app-state helper after breaks are synced. InvokeAsync runs the re-render
        /// on the component's dispatcher, whichever thread raised the event.
        /// </summary>
        private void OnBreaksSynced()
        {
            _ = InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }

        /// <summary>
        /// Polls every 500 ms. A break that starts while the list is shown starts the logout
        /// countdown at once. Otherwise, _idleTimeoutSeconds without input starts it. For example,
        /// with an idle timeout of 2 and the last activity at 0.0 s, the first poll at or after 2.0
        /// s starts the countdown. The loop keeps running during the countdown, so after
        /// OnUserActivity cancels it, another idle period starts it again.
        /// </summary>
        private async Task StartIdleChecker()
        {
            // Cancels any earlier checker so that only one loop polls at a time, and disposes its
            // token source and timer.
            _idleCheckCts?.Cancel();
            _idleCheckCts?.Dispose();
            _idleCheckTimer?.Dispose();
            _idleCheckCts = new CancellationTokenSource();
            _idleCheckTimer = new PeriodicTimer(TimeSpan.FromMilliseconds(500));
            try
            {
                while (await _idleCheckTimer.WaitForNextTickAsync(_idleCheckCts.Token))
                {
                    if (_isInBreak && !_isCountdownActive)
                    {
                        // Break started — start countdown immediately, no waiting for idle timeout
                        Console.WriteLine("☕ Break detected on task screen — starting immediate logout countdown");
                        _isCountdownActive = true;
                        timeToStopInSeconds = _countdownSeconds;
                        // Not awaited. StartLogoutTimer runs synchronously up to its first tick
                        // wait and then returns, leaving its loop running in the background.
                        StartLogoutTimer();
                        await InvokeAsync(() => { StateHasChanged(); });
                    }
                    else
                    {
                        var timeSinceLastActivity = (DateTime.Now - _lastActivityTime).TotalSeconds;

                        if (timeSinceLastActivity >= _idleTimeoutSeconds && !_isCountdownActive)
                        {
                            Console.WriteLine($"💤 User idle for {timeSinceLastActivity:F1}s - starting countdown");
                            _isCountdownActive = true;
                            timeToStopInSeconds = _countdownSeconds;
                            StartLogoutTimer();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Idle checker cancelled");
            }
        }

        /// <summary>
        /// Always records the time, which resets the idle clock. During a break the countdown is
        /// left running, so input cannot prevent the break logout.
        /// </summary>
        private void OnUserActivity()
        {
            _lastActivityTime = DateTime.Now;
            if (_isInBreak) return;
            if (_isCountdownActive)
            {
                Console.WriteLine("👆 User activity detected - stopping countdown");
                // Cancelling makes the loop's pending wait throw OperationCanceledException. The
                // loop's catch block then clears _isCountdownActive as well.
                _logoutCts?.Cancel();
                _isCountdownActive = false;
                timeToGetOut = string.Empty;
                // Called directly, not through InvokeAsync. This is the event handler's own
                // context, so the cleared countdown text shows at once.
                StateHasChanged();
            }
        }
        /// <summary>
        /// Ticks once a second and logs out when the counter has reached 1. With a countdown of 10,
        /// ticks 1 to 9 show "(9)" down to "(1)", and tick 10 finds the counter at 1 and calls
        /// LogOut, so logout comes about 10 seconds after the start.
        /// </summary>
        private async Task StartLogoutTimer()
        {
            // Cancelling the previous source ends any earlier countdown loop, so two loops never
            // decrement the shared counter together. Its token source and timer are disposed.
            _logoutCts?.Cancel();
            _logoutCts?.Dispose();
            _logoutTimer?.Dispose();
            _logoutCts = new CancellationTokenSource();
            _logoutTimer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                while (await _logoutTimer.WaitForNextTickAsync(_logoutCts.Token))
                {
                    Console.WriteLine("timeToGetOut " + timeToGetOut);
                    if (timeToStopInSeconds <= 1)
                    {
                        timeToGetOut = string.Empty;
                        _isCountdownActive = false;
                        await InvokeAsync(() => { StateHasChanged(); });
                        // LogOut cancels this loop's own token. The break below leaves the loop
                        // before it waits on that token again.
                        await LogOut();
                        break;
                    }
                    else
                    {
                        // The decrement inside the interpolation both lowers the shared counter
                        // and shows the new value, so 10 becomes "(9)".
                        timeToGetOut = $"({timeToStopInSeconds -= 1})";
                    }
                    await InvokeAsync(() => { StateHasChanged(); });
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Logout timer cancelled");
                _isCountdownActive = false;
            }
        }

        /// <summary>
        /// Every source is cancelled before any is disposed, so each loop's pending wait ends
        /// through its cancellation catch. Stored loop tasks are then awaited and their exceptions
        /// swallowed, so disposal does not fail on a cancelled loop.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            timeHasStarted = false;
            _stopCts?.Cancel();
            _logoutCts?.Cancel();

            _idleCheckCts?.Cancel();
            appStateEventHelper.OnWorkBreaksSynced -= OnBreaksSynced;

            _stopCts?.Dispose();
            _logoutCts?.Dispose();
            _idleCheckCts?.Dispose();
            _stopTimer?.Dispose();
            _logoutTimer?.Dispose();
            _idleCheckTimer?.Dispose();

            if (_stopTimerTask != null)
            {
                try { await _stopTimerTask; } catch { }
            }
            if (_logoutTimerTask != null)
            {
                try { await _logoutTimerTask; } catch { }
            }

                // Hides the loader in case a stop loop had shown it when the component went away.
                appStateEventHelper.HideLoader();
        }

        private async Task FilterTasks()
        {
            await InvokeAsync(() =>
            {
                StateHasChanged();
            });
        }
        /// <summary>
        /// Ordering descending by a bool puts running tasks (true) first. OrderByDescending is
        /// stable, so the other tasks keep their loaded order.
        /// </summary>
        private IOrderedEnumerable<WorkingTask> GetFilteredTasks()
        {
            return taskList.OrderByDescending(t => t.IsRunning);

        }
        private async Task StopTask()
        {
            await StopTaskProcedure(0);
        }
        /// <summary>
        /// An id of 0 or null means the current running task, and the method does nothing if there
        /// is none. A stop always ends in LogOut, so both the single-task stop button and a list
        /// entry's stop sign the user out.
        /// </summary>
        protected async Task StopTaskProcedure(int? startedId)
        {
            if (startedId.GetValueOrDefault() == 0)
            {
                if (runningTask is not null && runningTask.TaskId > 0)
                {
                    startedId = runningTask.TaskId;
                }
                else
                {
                    return;
                }
            }
            // First throws InvalidOperationException if the id is not in taskList.
            var stopped = taskList.First(t => t.TaskId == startedId);
            var currentAmount = (int)stopped.CurrentTimeAmount.TotalSeconds;
            // The local flag is cleared before the service call, so the screen treats the task as
            // stopped even while the request is still pending.
            stopped.IsRunning = false;
            await workingTimeService.StopTaskAsync((int)startedId, Services.FinishStatus.FinishByUser);
            appStateEventHelper.SetIsWorkTimeCountingState(false);
            Console.WriteLine("StopTaskProcedure" );
            await LogOut();
                        Console.WriteLine("StopTaskProcedure LogOutAfterDelay");

        }

        private async Task StartTask()
        {
            await StartTaskProcedure(0);
        }
        /// <summary>
        /// A break with a known end time blocks the start and shows the alert for 2 seconds. A
        /// break with no end time passes this check, and the catch below handles a start that the
        /// service rejects.
        /// </summary>
        protected async Task StartTaskProcedure(int? startedId)
        {
            // Check if the user is in a break
            if (_isInBreak)
            {
                if (_breakEndTime.HasValue)
                {
                    Console.WriteLine($"⏸️ Cannot start task - user is in break until {_breakEndTime.Value:HH:mm}");
                    // Show alert
                    showAlertMsg = true;
                    await InvokeAsync(() => { StateHasChanged(); });
                    await Task.Delay(2000);
                    showAlertMsg = false;
                    await InvokeAsync(() => { StateHasChanged(); });

                    return;
                }
            }
            // The countdowns are cancelled and the counter reset before the id is resolved, so the
            // stop loop started at the end counts from the full value.
            timeHasStarted = true;
            _stopCts?.Cancel();
            _logoutCts?.Cancel();
            _idleCheckCts?.Cancel();
            _isCountdownActive = false;
            appStateEventHelper.HideLoader();
            timeToStopInSeconds = _countdownSeconds;
            if (startedId.GetValueOrDefault() == 0)
            {
                if (runningTask is not null && runningTask.TaskId > 0)
                {
                    startedId = runningTask.TaskId;
                }
                else
                {
                    return;
                }
            }
            // First throws InvalidOperationException if the id is not in taskList.
            var started = taskList.First(t => t.TaskId == startedId);
            var currentAmount = 0;
            // Every running task is cleared so that only one runs at a time. currentAmount keeps
            // the elapsed seconds of the last one cleared and is passed to the service with the
            // new task.
            var tasksWithRunningState = taskList.Where(t => t.IsRunning).ToList();
            foreach (var task in tasksWithRunningState)
            {
                task.IsRunning = false;
                currentAmount = (int)task.CurrentTimeAmount.TotalSeconds;
            }
            // started is set running after the loop, so choosing the task that is already running
            // leaves it running.
            started.IsRunning = true;
            runningTask = started;
            try
            {
                // The service receives the new task together with the elapsed seconds of the task
                // that was cleared last, or 0 if none was running.
                await workingTimeService.StartAndStopTaskAsync(started, currentAmount);
                appStateEventHelper.SetIsWorkTimeCountingState(true);
            }
            catch (InvalidOperationException ex)
            {
                // User is in break - don't start task
                Console.WriteLine($"❌ Cannot start task: {ex.Message}");
                // The started task's flag is set back, and tasks cleared in the loop above run on.
                started.IsRunning = false;  // Revert the running state
                foreach (var task in tasksWithRunningState.Where(t => t != started))
                    task.IsRunning = true;
                // Falls back to the previous runningTask when no other task had been running.
                runningTask = tasksWithRunningState.FirstOrDefault(t => t != started) ?? runningTask;

                // Show error to user
                showAlertMsg = true;
                await InvokeAsync(() => { StateHasChanged(); });
                await Task.Delay(3000);
                showAlertMsg = false;
                await InvokeAsync(() => { StateHasChanged(); });

                // The list's idle checker, cancelled above, starts again so the idle logout still
                // comes.
                if (!hasOneTask)
                    _ = StartIdleChecker();
                return;  // Exit without doing anything else
            }
           
            // Narrowing the list to the started task keeps the list screen from returning and lets
            // StopTaskProcedure find the task by id.
            taskList = taskList.Where(t => t.TaskId == startedId).ToList();

            runningAfterLogin = false;
            hasOneTask = true;
            await InvokeAsync(() =>
            {
                StateHasChanged();
            });
            // Stored so that DisposeAsync can await the loop.
            _stopTimerTask = StartStopTimerAfterStart();
            
        }
        /// <summary>
        /// With a countdown of 10, the first tick still sees 10, shows the loader and sets "(9)".
        /// Tick 10 sets "(0)", and tick 11 finds 0, hides the loader and logs out, about 11 seconds
        /// after the start. Pressing the work-started button before that calls LogOut, which
        /// cancels this loop.
        /// </summary>
        private async Task StartStopTimerAfterStart()
        {
            _stopCts?.Cancel();
            _stopCts = new CancellationTokenSource();
            _stopTimer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                while (await _stopTimer.WaitForNextTickAsync(_stopCts.Token))
                {
                    Console.WriteLine("timeToStop " + timeToStop);
                    // True only on the first tick, before any decrement, so the loader is shown
                    // once per countdown.
                    if (timeToStopInSeconds == _countdownSeconds)
                    {
                        appStateEventHelper.ShowLoader();
                    }
                    if (timeToStopInSeconds <= 0)
                    {
                        appStateEventHelper.HideLoader();
                        timeToStop = string.Empty;
                        await InvokeAsync(() => { StateHasChanged(); });
                        await LogOut();
                        break;
                    }
                    else
                    {
                        timeToStop = $"({timeToStopInSeconds -= 1})";
                    }
                    await InvokeAsync(() => { StateHasChanged(); });
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Stop timer cancelled");
            }

        }
        /// <summary>
        /// The first re-render shows the no-tasks notice, because hasAnyTask is false on this path.
        /// The wait uses Task.Delay with no token, so nothing can cut it short.
        /// </summary>
        protected async Task LogOutAfterDelay()
        {
            appStateEventHelper.HideLoader();
            await InvokeAsync(() => { StateHasChanged(); });
            appStateEventHelper.ShowLoader();
            System.Console.WriteLine($"{_countdownSeconds * 1000}");
            await Task.Delay(_countdownSeconds * 1000);
            System.Console.WriteLine("HideLoader");
            appStateEventHelper.HideLoader();
            System.Console.WriteLine("LogOut");
            await LogOut();
           
        }

        /// <summary>
        /// Cancels every loop and then clears the flags. Because tasksHasLoaded is false, any
        /// render before navigation shows only the empty root div. The counter is reset so a later
        /// countdown starts full.
        /// </summary>
        protected async Task LogOut()
        {
            Console.WriteLine("LogOut");
            _stopCts?.Cancel();
            _logoutCts?.Cancel();
            _idleCheckCts?.Cancel();
            appStateEventHelper.HideLoader();
            appStateEventHelper.NotifyIsUserLoggedOut();

            hasAnyTask = false;
            hasOneTask = false;
            tasksHasLoaded = false;
            timeToGetOut = string.Empty;
            timeHasStarted = false;
            timeToStopInSeconds = _countdownSeconds;
            NavigationManager.NavigateTo("/login");

            // Awaits a completed task only so the method can stay async and plug into the
            // Func<Task> callbacks.
            await Task.CompletedTask;
        }
        /// <summary>
        /// Counts down like StartStopTimerAfterStart, but at zero it stops the running task first.
        /// StopTask already ends in LogOut, so LogOut is reached twice, and the second call repeats
        /// the cancellation and navigation. Pressing the stop button during the countdown takes the
        /// same path and cancels this loop through LogOut.
        /// </summary>
        private async Task StartTimerToStopAfterLogin()
        {
            _stopCts?.Cancel();
            _stopCts = new CancellationTokenSource();
            _stopTimer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                while (await _stopTimer.WaitForNextTickAsync(_stopCts.Token))
                {
                    Console.WriteLine("timeToStop " + timeToStop);
                    if (timeToStopInSeconds == _countdownSeconds)
                    {
                        appStateEventHelper.ShowLoader();
                    }
                    if (timeToStopInSeconds <= 0)
                    {
                        appStateEventHelper.HideLoader();
                        timeToStop = string.Empty;
                        await InvokeAsync(() => { StateHasChanged(); });
                        await StopTask();
                        await LogOut();
                        break;
                    }
                    else
                    {
                        timeToStop = $"({timeToStopInSeconds -= 1})";
                    }
                    await InvokeAsync(() => { StateHasChanged(); });
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("Timer to stop after login cancelled");
            }
        }

        /// <summary>
        /// Returns an empty string when the break has no end time. Subtracting times of day gives a
        /// negative span once the end has passed, and the same happens across midnight. For
        /// example, an end at 00:10 and a current time of 23:50 counts as ended.
        /// </summary>
        private string GetRemainingBreakTime()
        {
            var (isOnBreak, breakEnd) = appStateEventHelper.IsUserInBreakNow();
            if (!breakEnd.HasValue) return "";
            var now = TimeOnly.FromDateTime(DateTime.Now);
            var remaining = breakEnd.Value.ToTimeSpan() - now.ToTimeSpan();
            if (remaining.TotalMinutes < 0) return "zakończona";
            // For example, an end of 14:30 and a current time of 13:15:20 leave 1:14:40, shown as
            // "1h 14min". 5 min 30 s shows as "5 min", and 30 s shows as "30 sek".
            if (remaining.TotalHours >= 1) return $"{(int)remaining.TotalHours}h {remaining.Minutes}min";
            if (remaining.TotalMinutes >= 1) return $"{(int)remaining.TotalMinutes} min";
            return $"{remaining.Seconds} sek";
        }

        }

}
