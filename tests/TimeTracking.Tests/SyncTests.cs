/*
 * Runs the background synchronizers against the test API handler and checks both the requests sent
 * and the rows left behind. Each test starts from a stored successful login result, so calls have
 * an access token. WorkTime rows are seeded directly through Context. A test then runs a sync pass
 * itself or waits for the pass that resolving a service is expected to start. Covered are the
 * work-time upload, user and break download with a token refresh after 403, task download with
 * coworker copies and removals, and the import of server work times.
 */
using System.Net;
using System.Text.Json;
using TimeTracking.Model;
using TimeTracking.Providers;
using TimeTracking.Services;

namespace TimeTracking.Tests;

public class SyncTests
{
    /// <summary>
    /// The stored refresh token refresh-1 is what the token refresh request is later expected to
    /// carry.
    /// </summary>
    private static ProgramWiring WiringWithToken(string accessToken = "token-1")
    {
        var wiring = new ProgramWiring();
        wiring.Get<LocalStoreSQLiteProvider>().SetLoginResult(new LoginResult { Successful = true, access_token = accessToken, refresh_token = "refresh-1", expires_in = 3600 });
        return wiring;
    }

    /// <summary>
    /// TaskId is RevId + 1000, so revision 9001 gets task 10001; a row with a non-zero finish
    /// status stops 30 s after its start.
    /// </summary>
    private static WorkTime AddWorkTime(int userId, int revId, DateTime start, int finishStatus = 0, bool isStartSync = false, int? serverId = null)
    {
        using var db = new Context();
        var workTime = new WorkTime { UserId = userId, RevId = revId, TaskId = revId + 1000, StartDateTime = start, StartTerminalId = "TERMINAL-01", IsStartSync = isStartSync, FinishStatus = finishStatus, ServerId = serverId };
        if (finishStatus != 0)
            workTime.StopDateTime = start.AddSeconds(30);
        db.WorkTime.Add(workTime);
        db.SaveChanges();
        return workTime;
    }

    /// <summary>
    /// Polls up to 200 × 50 ms = 10 s, then asserts, so a timeout fails with the condition still
    /// false.
    /// </summary>
    private static async Task WaitUntil(Func<bool> condition)
    {
        for (int i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Builds one task item as the server sends it; taskId is revisionId + 1000, and updatedAt
    /// fills both update fields that the next download's date parameter is expected to follow.
    /// </summary>
    private static string TaskJson(int revisionId, int userId, string status, string updatedAt, string name = "Montaż", int[]? coworkers = null) => JsonSerializer.Serialize(new
    {
        taskId = revisionId + 1000, taskNumber = "Z-" + revisionId, taskName = name, revisionId, projectName = "P-1", projectId = 1,
        ResponsibilityUserId = userId, status, SystemCreateAt = "2026-01-01T08:00:00", SystemUpdateAt = updatedAt, TaskUpdateAt = updatedAt,
        coworkers = coworkers ?? Array.Empty<int>()
    });

    [Fact]
    public async Task BackgroundUpload_SendsStopBeforeStartForMixedBatch_MarksRowsSyncedAndKeepsServerIds()
    {
        using var wiring = WiringWithToken();
        var start = DateTime.Now.AddMinutes(-3);
        var stopped = AddWorkTime(101, 9001, start, finishStatus: (int)FinishStatus.FinishByUser);
        var running = AddWorkTime(101, 9001, start.AddMinutes(1));
        // Echoes each posted id with workingTimeId = 500 + id and status true, so each server id
        // can be traced to its row.
        wiring.Api.On("api/time-tracker/save", (_, body) => TestApiHandler.Json(JsonSerializer.Serialize(
            JsonDocument.Parse(body).RootElement.EnumerateArray().Select(r => new { id = r.GetProperty("id").GetInt32(), workingTimeId = 500 + r.GetProperty("id").GetInt32(), status = true }))));

        await wiring.Get<WorkingTimeService>().BackgroundTimeSynchronizerAsync();

        var posts = wiring.Api.BodiesOf("api/time-tracker/save").Select(b => JsonDocument.Parse(b).RootElement).ToList();
        // The mixed batch must go out as two posts: the stopped row (finished 1) first, then the
        // running row (finished 0).
        Assert.Equal(2, posts.Count);
        Assert.Equal(new[] { (stopped.Id, 1) }, posts[0].EnumerateArray().Select(r => (r.GetProperty("id").GetInt32(), r.GetProperty("finished").GetInt32())));
        Assert.Equal(new[] { (running.Id, 0) }, posts[1].EnumerateArray().Select(r => (r.GetProperty("id").GetInt32(), r.GetProperty("finished").GetInt32())));
        using var db = new Context();
        // Every row ends up start-synced, and the running row keeps the server id from the reply;
        // a row with id 2 would get 502.
        Assert.All(db.WorkTime.ToList(), w => Assert.True(w.IsStartSync));
        Assert.Equal(500 + running.Id, db.WorkTime.Single(w => w.Id == running.Id).ServerId);
    }

    [Fact]
    public async Task UserSync_StoresUsersAndBreaks_AfterRefreshingATokenThatGot403()
    {
        using var wiring = WiringWithToken("expired");
        // Any token other than fresh gets 403 from users/fetch, so the user list only arrives
        // after a refresh.
        wiring.Api.OnJson("oauth/v2/token", """{"access_token":"fresh","expires_in":3600,"refresh_token":"refresh-2"}""");
        wiring.Api.On("api/users/fetch", (request, _) => request.RequestUri!.Query.Contains("access_token=fresh")
            ? TestApiHandler.Json("""[{"id":101,"firstName":"Jan","lastName":"Nowak","cardCode":"04A1","departments":[{"id":3,"name":"M"}],"workBreaks":{"10":[{"day":10,"start":"2024-01-01 00:00:00","end":null,"timeAmount":900,"breakStartTime":"12:00"}]}},{"id":102,"firstName":"Anna","lastName":"Lis","cardCode":"04B2","workBreaks":{}}]""")
            : new HttpResponseMessage(HttpStatusCode.Forbidden));

        // Resolving the service is expected to start a user sync; the wait ends once two profiles
        // are stored.
        wiring.Get<UserProfileService>();
        await WaitUntil(() => { using var db = new Context(); return db.UserProfiles.Count() == 2; });

        // Exactly one refresh request, with a form body naming grant_type refresh_token and the
        // stored refresh token.
        Assert.Single(wiring.Api.BodiesOf("oauth/v2/token"), b => b.Contains("grant_type=refresh_token") && b.Contains("refresh_token=refresh-1"));
        Assert.Equal("fresh", wiring.Get<LocalStoreSQLiteProvider>().AccessToken);
        using var check = new Context();
        // Departments are stored as a string of ids; one department with id 3 gives "3".
        Assert.Equal("3", check.UserProfiles.Single(u => u.UserId == 101).DepartmentIds);
        var workBreak = Assert.Single(check.UserWorkBreaks);
        // The break under key 10 is stored with its day, start time and 900 s amount, and is also
        // cached in app state under user 101.
        Assert.Equal((101, 10, "12:00", 900), (workBreak.UserId, workBreak.Day!.Value, workBreak.BreakStartTime, workBreak.TimeAmount!.Value));
        Assert.Single(wiring.AppState.AllUsersBreaksCache[101]);

        // The next sync changes the workplace, departments and avatar and removes every break.
        wiring.Api.OnJson("api/users/fetch", """[{"id":101,"firstName":"Jan","lastName":"Nowak","cardCode":"04A1","workplaceId":9,"departments":[{"id":5,"name":"S"}],"avatar":"http://localhost:1/jan.png","workBreaks":{}}]""");
        // GetUsersFromServer returns true here; the empty workBreaks object must delete 101's
        // stored break and drop its cache key, while the new workplace, departments and avatar
        // overwrite the profile.
        Assert.True(await wiring.Get<UserProfileService>().GetUsersFromServer());

        using var next = new Context();
        var user = next.UserProfiles.Single(u => u.UserId == 101);
        Assert.Equal((9, "5", "http://localhost:1/jan.png"), (user.WorkplaceId, user.DepartmentIds, user.AvatarUri));
        Assert.Empty(next.UserWorkBreaks);
        Assert.False(wiring.AppState.AllUsersBreaksCache.ContainsKey(101));
    }

    [Fact]
    public async Task TaskSync_AddsCoworkerRows_UpdatesAndRemovesFinishedTasks_KeepingOnesWithRunningWorkTime()
    {
        using var wiring = WiringWithToken();
        // Revision 1 lists coworker 102, so it is expected as two rows, one per responsible user.
        var tasks = "[" + string.Join(",", TaskJson(1, 101, "At work", "2026-12-01 08:00:00", coworkers: new[] { 102 }),
            TaskJson(2, 101, "At work", "2026-12-01 08:00:00"), TaskJson(3, 101, "At work", "2026-12-01 08:00:00")) + "]";
        wiring.Api.On("api/tasks", (_, _) => TestApiHandler.Json(tasks));
        var taskService = wiring.Get<TaskService>();
        // Resolving the service is expected to start a download; LastDownloadedWorkingTasks
        // turning non-null marks the first pass as done.
        await WaitUntil(() => taskService.LastDownloadedWorkingTasks != null);
        using (var db = new Context())
            Assert.Equal(new[] { (1, 101), (1, 102), (2, 101), (3, 101) }, db.Tasks.Select(t => new { t.RevisionId, t.ResponsibilityUserId }).ToList().Select(t => (t.RevisionId, t.ResponsibilityUserId)).OrderBy(t => t));

        // A running, start-synced work time on revision 3 must keep that task even after the
        // server marks it Zakończone.
        AddWorkTime(101, 3, DateTime.Now, isStartSync: true);
        tasks = "[" + string.Join(",", TaskJson(1, 101, "At work", "2026-12-02 08:00:00", "Montaż ramy", new[] { 102 }),
            TaskJson(2, 101, "Zakończone", "2026-12-02 08:00:00"), TaskJson(3, 101, "Zakończone", "2026-12-02 08:00:00")) + "]";
        await taskService.GetTasksAsync();

        // The second request carries date=2026-12-01, the newest update time from the first
        // download.
        Assert.Contains("date=2026-12-01", wiring.Api.Requests.Last(r => r.Path == "api/tasks").Query);
        using var check = new Context();
        var rows = check.Tasks.ToList();
        // Revision 2 is finished with nothing running and is removed; revision 3 stays with its
        // new status, and both copies of revision 1 take the new name.
        Assert.Equal(new[] { (1, 101), (1, 102), (3, 101) }, rows.Select(t => (t.RevisionId, t.ResponsibilityUserId)).OrderBy(t => t));
        Assert.All(rows.Where(t => t.RevisionId == 1), t => Assert.Equal("Montaż ramy", t.TaskName));
        Assert.Equal("Zakończone", rows.Single(t => t.RevisionId == 3).Status);

        // A newer revision 1 without its coworker removes the coworker's copy.
        tasks = "[" + TaskJson(1, 101, "At work", "2026-12-03 08:00:00", "Montaż ramy") + "]";
        await taskService.GetTasksAsync();
        using var last = new Context();
        Assert.Equal(new[] { 101 }, last.Tasks.Where(t => t.RevisionId == 1).Select(t => t.ResponsibilityUserId).ToArray());
    }

    [Fact]
    public async Task ReverseSync_ImportsMissingRecord_AndStopsRunningRecordTheServerNoLongerHas()
    {
        using var wiring = WiringWithToken();
        var today = DateTime.Today;
        // A running row already synced as server id 77, which the fetch below leaves out.
        var gone = AddWorkTime(101, 9001, DateTime.Now.AddMinutes(-1), isStartSync: true, serverId: 77);
        int? statusSeenByListener = null;
        // The listener reads through a fresh context, so it only sees the new status if it was
        // saved before the event fired.
        wiring.AppState.OnWorkTimeCountingChangedOnBackend += () => { using var read = new Context(); statusSeenByListener = read.WorkTime.Single(w => w.Id == gone.Id).FinishStatus; };
        // The server returns one finished record, id 88, from 00:10 to 00:55 today, which the
        // local store does not have.
        wiring.Api.OnJson("api/working_time/fetch", $$$"""[{"id":88,"userId":101,"revisionId":9002,"finished":true,"status":0,"timeAmount":0,"startDate":{"dateTime":"{{{today:yyyy-MM-dd}}} 00:10:00"},"stopDate":{"dateTime":"{{{today:yyyy-MM-dd}}} 00:55:00"}}]""");

        await wiring.Get<WorkingTimeService>().BackgroundTimeSynchronizerAsync();

        using var db = new Context();
        var imported = db.WorkTime.Single(w => w.ServerId == 88);
        // Imported rows get terminal API_IMPORT and are marked stop-synced; 00:10 to 00:55 is 45
        // min, giving TimeAmount 2700 s.
        Assert.Equal(("API_IMPORT", (int)FinishStatus.FinishByUser, 2700, true), (imported.StartTerminalId, imported.FinishStatus, imported.TimeAmount, imported.IsStopSync));
        // The running row the server no longer lists is stopped with status 69, and the listener
        // saw that same value.
        Assert.Equal(69, db.WorkTime.Single(w => w.Id == gone.Id).FinishStatus);
        Assert.Equal(69, statusSeenByListener);
    }
}
