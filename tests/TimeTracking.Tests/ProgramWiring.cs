/*
 * Builds the program's service container the way the app does. It loads appsettings.json, lays a
 * test's in-memory settings over it, and runs Startup.ConfigureServices. The named API client is
 * then pointed at a handler that answers per route and records every request. The constructor also
 * stores the configured terminal credentials in app state and empties the data tables, so each
 * test starts with no rows. Every test shares the database that new Context() opens, which is why
 * parallel test runs are turned off for the assembly.
 */
using System.Net;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Providers;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TimeTracking.Tests;

/// <summary>
/// The program's services as Startup registers them, with its appsettings.json, an emptied
/// database and a test handler in place of the API server.
/// </summary>
public sealed class ProgramWiring : IDisposable
{
    public TestApiHandler Api { get; } = new();
    public ServiceProvider Services { get; }
    public AppStateEventHelper AppState => Get<AppStateEventHelper>();

    public ProgramWiring(Dictionary<string, string?>? settings = null)
    {
        // Later sources win, so a test's settings override the same keys from appsettings.json.
        var config = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))
            .AddInMemoryCollection(settings ?? new())
            .Build();
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(config);
        services.AddLogging();
        // Supplies a hosting environment outside a web host; it reports Production and roots both
        // paths at the test output folder.
        services.AddSingleton<Microsoft.AspNetCore.Hosting.IWebHostEnvironment>(new HostEnvironment());
        new Startup(config).ConfigureServices(services);
        // Makes the named client send through Api, so requests are answered in process by the
        // routes a test sets.
        services.AddHttpClient("rennetiaApi").ConfigurePrimaryHttpMessageHandler(() => Api);
        Services = services.BuildServiceProvider();

        // Terminal id and password are read from configuration and set before any test step runs.
        AppState.SetTerminalId(config.GetValue<string>("TerminalId"));
        AppState.SetTerminalPass(config.GetValue<string>("TerminalPass"));
        // Resolving the store provider comes before the deletes below; the start test expects no
        // pending migrations once the constructor returns.
        Get<LocalStoreSQLiteProvider>();
        using var db = new Context();
        // WorkTimeSync and DBVersion are not in this list, so their rows are left as they are.
        foreach (var table in new[] { "WorkTime", "Tasks", "UserProfiles", "UserWorkBreaks", "LoginResults", "CardLogs" })
            db.Database.ExecuteSqlRaw("DELETE FROM " + table);
    }

    /// <summary>
    /// Throws if the type is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Writes the profile straight through a new Context; putting userId in the last name keeps
    /// each added user's name distinct.
    /// </summary>
    public static UserProfile AddUser(int userId, string cardCode)
    {
        using var db = new Context();
        var user = new UserProfile { UserId = userId, FirstName = "Jan", LastName = "Kowalski" + userId, CardCode = cardCode, UpdateAt = DateTime.Now };
        db.UserProfiles.Add(user);
        db.SaveChanges();
        return user;
    }

    /// <summary>
    /// Disposes the container and the disposable services it created; database rows remain until
    /// the next wiring empties them.
    /// </summary>
    public void Dispose() => Services.Dispose();

    private sealed class HostEnvironment : Microsoft.AspNetCore.Hosting.IWebHostEnvironment
    {
        public string ApplicationName { get; set; } = "TimeTracking";
        public string EnvironmentName { get; set; } = "Production";
        public string ContentRootPath { get; set; } = AppContext.BaseDirectory;
        public string WebRootPath { get; set; } = AppContext.BaseDirectory;
        public Microsoft.Extensions.FileProviders.IFileProvider ContentRootFileProvider { get; set; } = new Microsoft.Extensions.FileProviders.NullFileProvider();
        public Microsoft.Extensions.FileProviders.IFileProvider WebRootFileProvider { get; set; } = new Microsoft.Extensions.FileProviders.NullFileProvider();
    }
}

/// <summary>
/// Answers the API client's requests from routes set by each test and records every request.
/// Unset routes answer 404.
/// </summary>
public sealed class TestApiHandler : HttpMessageHandler
{
    /// <summary>
    /// Keyed by path without its leading slash; setting the same path again replaces its answer.
    /// </summary>
    private readonly Dictionary<string, Func<HttpRequestMessage, string, HttpResponseMessage>> _routes = new();
    /// <summary>
    /// Filled under a lock because requests may arrive concurrently; Query keeps the URI query
    /// string, including its leading '?'.
    /// </summary>
    public List<(string Path, string Query, string Body)> Requests { get; } = new();

    public void On(string path, Func<HttpRequestMessage, string, HttpResponseMessage> answer) => _routes[path] = answer;

    public void OnJson(string path, string json) => On(path, (_, _) => Json(json));

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public IEnumerable<string> BodiesOf(string path) => Requests.Where(r => r.Path == path).Select(r => r.Body);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before routing so both the answer function and Requests see it; a
        // request with no content records an empty string.
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        // Only the leading slash is removed and the query is not part of the match, so routes are
        // written as "api/tasks".
        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        lock (Requests)
            Requests.Add((path, request.RequestUri.Query, body));
        // Paths with no route get 404 Not Found, so a test need not set endpoints it does not care
        // about.
        return _routes.TryGetValue(path, out var answer) ? answer(request, body) : new HttpResponseMessage(HttpStatusCode.NotFound);
    }
}
