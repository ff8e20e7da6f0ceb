/*
 * Exercises the scheduled jobs and the task screen with the program's wiring. LoggedInWithOneTask
 * stores user 101 with one task and logs in by card. The midnight switch job and the break service
 * run directly against WorkTime rows seeded through Context. The task screen is rendered by an
 * HtmlRenderer in a service scope whose navigation manager works without a browser circuit.
 * Auto-logout timings come from settings shortened to one second, and the render is kept open long
 * enough for them to run.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using TimeTracking.Components;
using TimeTracking.Model;
using TimeTracking.Model.DB;
using TimeTracking.Services;

namespace TimeTracking.Tests;

public class TaskScreenAndMidnightTests
{
    /// <summary>
    /// Settings passed here override appsettings.json; the auto-logout tests use them to shorten
    /// timers.
    /// </summary>
    private static async Task<ProgramWiring> LoggedInWithOneTask(Dictionary<string, string?>? settings = null)
    {
        var wiring = new ProgramWiring(settings);
        ProgramWiring.AddUser(101, "04A1B2C3D4");
        using (var db = new Context())
        {
            db.Tasks.Add(new WorkingTaskBase { TaskId = 5001, RevisionId = 9001, ResponsibilityUserId = 101, TaskName = "Montaż", TaskNumber = "Z-5001", Status = "At work", SystemUpdateAt = DateTime.Now });
            db.SaveChanges();
        }
        await wiring.Get<IAuthService>().Login(new LoginModel { Email = "04A1B2C3D4" });
        return wiring;
    }

    /// <summary>
    /// Ordered by Id, so index 0 is the earliest inserted row.
    /// </summary>
    private static WorkTime[] WorkTimes()
    {
        using var db = new Context();
        return db.WorkTime.OrderBy(w => w.Id).ToArray();
    }

    [Fact]
    public async Task MidnightJob_SwitchesLoggedInUsersRunningTaskOverMidnight()
    {
        using var wiring = await LoggedInWithOneTask();
        // Called through IJob as a scheduler would call it; each call here passes a null context.
        var job = (IJob)wiring.Get<MidnightWorkTimeSwitchService>();
        using (var db = new Context())
        {
            // Started two hours before today's midnight and still running.
            db.WorkTime.Add(new WorkTime { UserId = 101, RevId = 9001, TaskId = 5001, StartDateTime = DateTime.Today.AddHours(-2), StartTerminalId = "TERMINAL-01" });
            db.SaveChanges();
        }

        await job.Execute(null!);

        var workTimes = WorkTimes();
        Assert.Equal(2, workTimes.Length);
        // The old row is closed one second before midnight as finished by user, and a new row for
        // the same task starts at midnight in progress.
        Assert.Equal((DateTime.Today.AddSeconds(-1), (int)FinishStatus.FinishByUser), (workTimes[0].StopDateTime, workTimes[0].FinishStatus));
        Assert.Equal((DateTime.Today, 5001, (int)FinishStatus.InProgress), (workTimes[1].StartDateTime, workTimes[1].TaskId, workTimes[1].FinishStatus));

        // After logout the job leaves work times alone, so the count stays at two.
        wiring.AppState.NotifyIsUserLoggedOut();
        await job.Execute(null!);
        Assert.Equal(2, WorkTimes().Length);

        // The midnight switch stops the listed running task's counting, which counts it once.
        var listed = new WorkingTask(new WorkingTaskBase(), DateTime.Now.AddMinutes(-10));
        listed.StopTimeCounting();
        // Started 10 minutes back and stopped once, the rounded total is 10 minutes.
        Assert.Equal(10, Math.Round(listed.TotalTimeAmount.TotalMinutes));
    }

    [Fact]
    public async Task WorkBreakJob_StopsRunningTaskAtBreakStart_AndRestartsItAtBreakEnd()
    {
        using var wiring = new ProgramWiring();
        var now = DateTime.Now;
        // Now truncated to whole seconds, minus two minutes, so it matches a BreakStartTime stored
        // as HH:mm:ss.
        var breakStart = now.Date.Add(new TimeSpan(now.Hour, now.Minute, now.Second)).AddMinutes(-2);
        using (var db = new Context())
        {
            // A 60 s break for user 101 that began two minutes ago and ended one minute ago; the
            // work time started a minute before the break.
            db.UserWorkBreaks.Add(new UserWorkBreak { UserId = 101, Day = 10, BreakStartTime = breakStart.ToString("HH:mm:ss"), TimeAmount = 60 });
            db.WorkTime.Add(new WorkTime { UserId = 101, RevId = 9001, TaskId = 5001, StartDateTime = breakStart.AddMinutes(-1), StartTerminalId = "TERMINAL-01" });
            // A break that starts in a minute and wraps past midnight to end half an hour ago.
            db.UserWorkBreaks.Add(new UserWorkBreak { UserId = 102, Day = 10, BreakStartTime = now.AddMinutes(1).ToString("HH:mm:ss"), TimeAmount = (24 * 60 - 31) * 60 });
            db.WorkTime.Add(new WorkTime { UserId = 102, RevId = 9002, TaskId = 5002, StartDateTime = breakStart.AddMinutes(-1), StartTerminalId = "TERMINAL-01" });
            db.SaveChanges();
        }

        // One pass handles both users' breaks.
        await wiring.Get<WorkBreakService>().ProcessScheduledBreaksAsync();

        var tasks = WorkTimes().Where(w => w.TaskId == 5001).ToArray();
        Assert.Equal(2, tasks.Length);
        // The stop falls at break start, and the restart at break start plus 60 s.
        Assert.Equal((breakStart, (int)FinishStatus.AutoFinishForBreak), (tasks[0].StopDateTime, tasks[0].FinishStatus));
        Assert.Equal((breakStart.AddMinutes(1), (int)FinishStatus.InProgress), (tasks[1].StartDateTime, tasks[1].FinishStatus));
        // User 102's row stays in progress: its break begins a minute from now, and wrapping past
        // midnight must not make it current.
        Assert.Equal((int)FinishStatus.InProgress, Assert.Single(WorkTimes(), w => w.UserId == 102).FinishStatus);

        // The break screen's check: a user with no cached breaks is not taken for the one logged in.
        wiring.AppState.UpdateAllUsersBreaksCache(new() { [101] = new() { new UserWorkBreak { UserId = 101, Day = 10, BreakStartTime = breakStart.ToString("HH:mm:ss"), TimeAmount = 600 } } });
        wiring.AppState.LoadUserBreaksFromCache(101);
        // 102 has no cache entry, so its check must not fall back to the breaks loaded for the
        // logged-in user 101.
        Assert.Equal((true, false), (wiring.AppState.IsUserInBreakNow(101).IsInBreak, wiring.AppState.IsUserInBreakNow(102).IsInBreak));
    }

    [Fact]
    public async Task TaskScreen_StartSetsWorkTimeCounting_AndStopAtEndOfCountdownAfterLoginClearsIt()
    {
        // A one-second countdown fits within the 3 s that the second render stays open.
        using var wiring = await LoggedInWithOneTask(new() { ["AutoLogout:CountdownSeconds"] = "1" });
        var notifications = 0;
        wiring.AppState.OnIsWorkTimeCountingChanged += () => notifications++;

        // Rendering for the logged-in user is expected to start the task's work time and raise the
        // counting event twice.
        await RenderTaskScreen(wiring);
        Assert.True(wiring.AppState.IsWorkTimeCounting);
        Assert.Equal(2, notifications);
        Assert.Equal(FinishStatus.InProgress, (FinishStatus)Assert.Single(WorkTimes()).FinishStatus);

        await wiring.Get<IAuthService>().Login(new LoginModel { Email = "04A1B2C3D4" });
        // Logging in again by the same card, then keeping the screen open 3 s, lets the 1 s
        // countdown end; this must stop the running row as finished by user and clear counting.
        await RenderTaskScreen(wiring, TimeSpan.FromSeconds(3));
        Assert.False(wiring.AppState.IsWorkTimeCounting);
        Assert.Equal(FinishStatus.FinishByUser, (FinishStatus)Assert.Single(WorkTimes()).FinishStatus);
    }

    [Fact]
    public async Task TaskList_StartRefusedForABreakOnlyTheDatabaseKnows_StillLogsOutWhenIdle()
    {
        // With both idle timeout and countdown at one second, the 4 s render is enough for the
        // logout to happen.
        using var wiring = await LoggedInWithOneTask(new() { ["AutoLogout:IdleTimeoutSeconds"] = "1", ["AutoLogout:CountdownSeconds"] = "1" });
        using (var db = new Context())
        {
            db.Tasks.Add(new WorkingTaskBase { TaskId = 5002, RevisionId = 9002, ResponsibilityUserId = 101, TaskName = "Spawanie", TaskNumber = "Z-5002", Status = "At work", SystemUpdateAt = DateTime.Now });
            // This break is stored only in the database; it began 30 s ago and lasts 120 s, so it
            // is under way when START is pressed.
            db.UserWorkBreaks.Add(new UserWorkBreak { UserId = 101, Day = 10, BreakStartTime = DateTime.Now.AddSeconds(-30).ToString("HH:mm:ss"), TimeAmount = 120 });
            db.SaveChanges();
        }

        // Pressing START for task 5001 must be refused because of the stored break, so no work
        // time is written.
        await RenderTaskScreen(wiring, TimeSpan.FromSeconds(4), startTaskId: 5001);

        Assert.Empty(WorkTimes());
        Assert.False(wiring.AppState.IsUserLogin);
    }

    private static async Task RenderTaskScreen(ProgramWiring wiring, TimeSpan? keepOpen = null, int? startTaskId = null)
    {
        // A fresh scope gives the page its own scoped services and is disposed when this method
        // returns.
        using var scope = wiring.Services.CreateScope();
        var provider = new ScreenServices(scope.ServiceProvider);
        await using var renderer = new HtmlRenderer(provider, provider.GetRequiredService<ILoggerFactory>());
        // Rendering and the START call both go through the renderer's dispatcher, which is where
        // component work has to run.
        await renderer.Dispatcher.InvokeAsync(() => renderer.RenderComponentAsync<TaskScreen>());
        if (startTaskId != null)
            await renderer.Dispatcher.InvokeAsync(() => TaskScreen.Last!.Start(startTaskId.Value));
        // Keeps the scope and renderer alive so timers the page started can fire before disposal.
        await Task.Delay(keepOpen ?? TimeSpan.Zero);
    }

    /// <summary>The task screen, with its task list's START press open to a test.</summary>
    private sealed class TaskScreen : TasksComponent
    {
        /// <summary>
        /// Set on each construction so the test can reach the instance the renderer created.
        /// </summary>
        public static TaskScreen? Last;

        public TaskScreen() => Last = this;

        /// <summary>
        /// Exposes the protected START procedure.
        /// </summary>
        public Task Start(int taskId) => StartTaskProcedure(taskId);
    }

    /// <summary>
    /// The program's services with a navigation manager that a page rendered outside a circuit
    /// can use.
    /// </summary>
    private sealed class ScreenServices(IServiceProvider inner) : IServiceProvider
    {
        private readonly NavigationManager _navigation = new TestNavigationManager();

        /// <summary>
        /// Every other service comes from the scope's provider.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(NavigationManager) ? _navigation : inner.GetService(serviceType);
    }

    private sealed class TestNavigationManager : NavigationManager
    {
        public TestNavigationManager() => Initialize("http://localhost/", "http://localhost/");

        /// <summary>
        /// Navigation only updates Uri, so a redirect from the page has no browser to reach.
        /// </summary>
        protected override void NavigateToCore(string uri, NavigationOptions options) => Uri = ToAbsoluteUri(uri).ToString();
    }
}
