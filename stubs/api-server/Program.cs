// Stand-in for the time-tracking API server that the kiosk syncs with (the real server can't be
// had here). It serves exactly the routes the program calls, on the data in data.json; working
// times saved to it live in memory until it stops. Start: dotnet run --project stubs/api-server
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var workingTimes = new List<StoredWorkingTime>();
const int TokenSeconds = 3600;
const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss";

// Tokens are signed rather than stored, so they stay valid across a restart of the stand-in:
// account, kind, expiry, a random part and the signature.
var tokenKey = Encoding.UTF8.GetBytes((string)data["clientSecret"]!);
string Sign(string body) => Convert.ToHexString(HMACSHA256.HashData(tokenKey, Encoding.UTF8.GetBytes(body)));
string NewToken(string account, string kind, DateTime expires)
{
    var body = $"{Convert.ToBase64String(Encoding.UTF8.GetBytes(account))}.{kind}.{expires.Ticks}.{Convert.ToHexString(RandomNumberGenerator.GetBytes(8))}";
    return body + "." + Sign(body);
}
string? AccountOfToken(string token, string kind)
{
    var parts = token.Split('.');
    if (parts.Length != 5 || parts[1] != kind || !long.TryParse(parts[2], out var ticks) || new DateTime(ticks) <= DateTime.Now)
        return null;
    return Sign(string.Join('.', parts[..4])) == parts[4] ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])) : null;
}

IResult TokenError(string description) => Results.Json(new { error = "invalid_grant", error_description = description }, statusCode: 400);

app.MapPost("/oauth/v2/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["client_id"] != (string?)data["clientId"] || form["client_secret"] != (string?)data["clientSecret"])
        return TokenError("Invalid client credentials");

    string? account;
    if (form["grant_type"] == "password")
    {
        account = data["accounts"]!.AsArray()
            .FirstOrDefault(a => (string?)a!["username"] == form["username"] && (string?)a!["password"] == form["password"])?["username"]?.GetValue<string>();
        if (account == null)
            return TokenError("Invalid username and password combination");
    }
    else if (form["grant_type"] == "refresh_token")
    {
        account = AccountOfToken(form["refresh_token"].ToString(), "refresh");
        if (account == null)
            return TokenError("Invalid refresh token");
    }
    else
        return TokenError("Unsupported grant type");

    var accessToken = NewToken(account, "access", DateTime.Now.AddSeconds(TokenSeconds));
    var refreshToken = NewToken(account, "refresh", DateTime.Now.AddDays(30));
    return Results.Json(new { access_token = accessToken, expires_in = TokenSeconds, token_type = "bearer", scope = (string?)null, refresh_token = refreshToken });
});

// Every api route takes the access token in the query; an unknown or expired one answers 403.
string? AccountOf(HttpRequest request) => AccountOfToken(request.Query["access_token"].ToString(), "access");

app.MapGet("/api/users/fetch", (HttpRequest request) =>
{
    if (AccountOf(request) == null)
        return Results.StatusCode(403);
    var users = data["users"]!.DeepClone().AsArray();
    foreach (var user in users)
        user!["avatar"] = $"{request.Scheme}://{request.Host}/avatars/{(string?)user["avatar"]}";
    return Results.Text(users.ToJsonString(), "application/json");
});

app.MapGet("/avatars/{file}", (string file) =>
{
    var path = Path.Combine(AppContext.BaseDirectory, "avatars", Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
});

app.MapGet("/api/tasks", (HttpRequest request, string date) =>
{
    if (AccountOf(request) == null)
        return Results.StatusCode(403);
    var from = DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    var changed = data["tasks"]!.AsArray()
        .Where(t => new[] { (string?)t!["SystemUpdateAt"], (string?)t["TaskUpdateAt"] }
            .Any(d => d != null && DateTime.Parse(d, CultureInfo.InvariantCulture).Date >= from))
        .Select(t => t!.DeepClone());
    return Results.Text(new JsonArray(changed.ToArray()).ToJsonString(), "application/json");
});

app.MapPost("/api/time-tracker/save", async (HttpRequest request) =>
{
    var account = AccountOf(request);
    if (account == null)
        return Results.StatusCode(403);
    var records = await JsonSerializer.DeserializeAsync<List<SavedRecord>>(request.Body) ?? new();
    var answer = new List<object>();
    lock (workingTimes)
    {
        foreach (var record in records)
        {
            var start = DateTime.Parse(record.startDateTime, CultureInfo.InvariantCulture);
            var stored = record.workingTimeId is > 0
                ? workingTimes.FirstOrDefault(w => w.Id == record.workingTimeId)
                : workingTimes.FirstOrDefault(w => !w.Finished && w.UserId == record.userId && w.RevisionId == record.revisionId && w.Start == start);
            if (stored == null)
            {
                stored = new StoredWorkingTime { Id = workingTimes.Count + 1, Account = account };
                workingTimes.Add(stored);
            }
            stored.UserId = record.userId;
            stored.RevisionId = record.revisionId;
            stored.Start = start;
            stored.Stop = record.stopDateTime == null ? null : DateTime.Parse(record.stopDateTime, CultureInfo.InvariantCulture);
            stored.TimeAmount = record.timeAmount ?? 0;
            stored.Finished = record.finished == 1;
            answer.Add(new { id = record.id, workingTimeId = stored.Id, status = true });
        }
    }
    return Results.Json(answer);
});

app.MapGet("/api/working_time/fetch", (HttpRequest request, string dateFrom) =>
{
    var account = AccountOf(request);
    if (account == null)
        return Results.StatusCode(403);
    var from = DateTime.ParseExact(dateFrom, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    lock (workingTimes)
        return Results.Json(workingTimes
            .Where(w => w.Account == account && w.Start >= from)
            .Select(w => new
            {
                id = w.Id,
                userId = w.UserId,
                revisionId = w.RevisionId,
                finished = w.Finished,
                status = 0,
                timeAmount = w.TimeAmount,
                startDate = new { dateTime = w.Start.ToString(DateTimeFormat) },
                stopDate = w.Stop == null ? null : new { dateTime = w.Stop.Value.ToString(DateTimeFormat) }
            }).ToList());
});

app.Run(app.Configuration["urls"] ?? "http://localhost:5181");

record SavedRecord(int id, int userId, int revisionId, string startDateTime, string? stopDateTime, int? timeAmount, int finished, int? workingTimeId);

class StoredWorkingTime
{
    public int Id { get; set; }
    public string Account { get; set; } = "";
    public int UserId { get; set; }
    public int RevisionId { get; set; }
    public DateTime Start { get; set; }
    public DateTime? Stop { get; set; }
    public int TimeAmount { get; set; }
    public bool Finished { get; set; }
}
