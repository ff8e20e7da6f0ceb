/*
 * Wraps the time-tracking HTTP API. It reads the user's profile, the users, tasks and working
 * times and a work-time report, and it posts working-time records one at a time or in batches.
 * Every GET goes through ApiGetCallAsync, which adds the access token held by the local store
 * provider as a query parameter. On HTTP 403 it refreshes the token through IAuthService and
 * retries once, and it updates the shared network-availability flag in AppStateEventHelper. The
 * save methods repeat the same token and 403 handling around their POSTs. Responses become DTOs:
 * each task is expanded into one row per assignee, and batch-save replies are read loosely with
 * JsonDocument so that local ids can be paired with server ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Polly.CircuitBreaker;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Model.Converter;
using TimeTracking.Model.DTO;
using TimeTracking.Services;

namespace TimeTracking.API
{
    public class RennetiaApiWrapper
    {
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Supplies the token refresh that every request runs once after a 403, and the blocking
        /// authorization that GetAccessToken runs when no token is stored.
        /// </summary>
        private readonly IAuthService _authService;
        /// <summary>
        /// Holds the access token. Every request reads it just before sending and reads it again
        /// after RefreshToken, so the retry uses whatever value the refresh left there.
        /// </summary>
        private readonly Providers.LocalStoreSQLiteProvider _localStoreProvider;
        private readonly ILogger<RennetiaApiWrapper> _logger;
        /// <summary>
        /// Receives the network-availability flag. It is set true once any HTTP response arrives,
        /// whatever its status, and false on transport errors, timeouts or an open circuit.
        /// </summary>
        private readonly AppStateEventHelper _appStateEventHelper;
        /// <summary>
        /// Read on each access by the logging-flag properties and by the task filter, so these
        /// values are looked up per call and not cached at construction.
        /// </summary>
        private readonly IConfiguration _configuration;
        private const string drawRoute = "api/draws";
        private const string tasksRoute = "api/tasks";
        private const string usersRoute = "api/users/fetch";
        private const string profileRoute = "api/users/profile";
        /// <summary>
        /// Base route for both save paths; the methods append /save and then the token query.
        /// </summary>
        private const string workTimeRoute = "api/time-tracker";
        /// <summary>
        /// Read side for working times; GetWorkingTimesAsync appends /fetch before adding its own
        /// query parameters.
        /// </summary>
        private const string workTimeReadRoute = "api/working_time";
        private const string workTimeReportRoute = "api/working_time/simple-stats";

        /// <summary>
        /// Used only by GetWorkingTimesAsync. It differs from _jsonSerializerOptions below only in
        /// case-insensitive property matching, so a JSON key that differs from a DTO property only
        /// in letter case still binds.
        /// </summary>
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new TimeOnlyNullableConverter(), new NullableDateTimeConverter() }
        };

        private static readonly Random random = new(42);

        /// <summary>Enable to log full raw GET task JSON (detailed diagnostics).</summary>
        private bool LogRawJsonResponses =>
            _configuration.GetValue("ApiLogging:LogRawJsonResponses", false);

        /// <summary>Enable to log entire JSON response from Get Tasks API</summary>
        private bool LogTasksJsonResponse =>
            _configuration.GetValue("ApiLogging:LogTasksJsonResponse", false);

        /// <summary>Enable to log the entire JSON response from Get Users API</summary>
        private bool LogUsersJsonResponse =>
            _configuration.GetValue("ApiLogging:LogUsersJsonResponse", false);

        /// <summary>
        /// Shared by users, tasks, the report and both save paths. Matching is case-sensitive,
        /// WhenWritingNull drops null properties from serialized save payloads, and the two
        /// converters handle the nullable time and date values.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new TimeOnlyNullableConverter(), new NullableDateTimeConverter() }
        };

        /// <summary>
        /// Expression for projecting WorkingTaskDTO to WorkingTaskBase.
        /// </summary>
        private static readonly Expression<Func<WorkingTaskDTO, WorkingTaskBase>> AsWorkingTask = obj =>
            new WorkingTaskBase()
            {
                TaskId = obj.taskId,
                ProjectCode = obj.projectName,
                RevisionId = obj.revisionId,
                RevisionNumber = obj.revisionNumber,
                TaskName = obj.taskName,
                TaskNumber = obj.taskNumber,
                ParentTaskName = obj.parentTaskName,
                ParentTaskNumber = obj.parentTaskNumber,
                ParentProjectName = obj.parentProjectName,
                TaskType = obj.taskType,
                ParentRevNumber = obj.parentRevNumber,
                IsDelegation = obj.isDelegation.GetValueOrDefault() == 1,
                Category = obj.category,
                ResponsibilityUserCardCode = obj.ResponsibilityUserCardCode,
                ResponsibilityUserId = obj.ResponsibilityUserId ?? 0,
                Department = obj.department,
                Group = obj.group,
                Priority = obj.priorityName,
                Status = obj.status,
                ProjectId = obj.projectId ?? 0,
                ProjectName = obj.projectFullName,
                ProjectNumber = obj.projectName,
                WBS = obj.wbs,
                SystemCreateAt = obj.SystemCreateAt,
                SystemUpdateAt = obj.GetSystemUpdateAt.GetValueOrDefault(),
                LocalUpdateAt = DateTime.Now,
                IsGhostTask = obj.ghostTask.GetValueOrDefault()
            };

        /// <summary>
        /// Expression for projecting API UserProfileDTO type to model UserProfile
        /// </summary>
        private static readonly Expression<Func<UserProfileDTO, UserProfile>> AsUserProfile = obj =>
            new UserProfile()
            {
                UserId = obj.id,
                FirstName = obj.firstName,
                LastName = obj.lastName,
                WorkplaceId = obj.workplaceId ?? 0,
                DepartmentIds = obj.departments != null && obj.departments.Any()
                    ? string.Join(",", obj.departments.Select(d => d.id))
                    : "",
                CardCode = obj.cardCode,
                AvatarUri = obj.avatar,
                GroupId = obj.groupId,
                GroupName = obj.groupName,
                UpdateAt = DateTime.Now,
                Position = obj.position,
                CanWorkWithoutTask = obj.allowRegisterOnGhostTask == 1,
            };

        /// <summary>
        /// Stores the collaborators without checks; no request or token lookup happens until a
        /// public method runs.
        /// </summary>
        public RennetiaApiWrapper(IHttpClientFactory httpClientFactory,
            IAuthService authService,
            Providers.LocalStoreSQLiteProvider localStoreProvider,
            ILogger<RennetiaApiWrapper> logger,
            AppStateEventHelper appStateEventHelper,
            IConfiguration configuration)
        {
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            _authService = authService;
            _localStoreProvider = localStoreProvider;
            _appStateEventHelper = appStateEventHelper;
            _configuration = configuration;
        }

        /// <summary>
        /// Fetches the profile route and deserializes it into the model UserProfile with default
        /// serializer settings, not either options field, so key matching is case-sensitive and the
        /// custom converters are not applied. The result is an empty UserProfile when the body is
        /// blank, the status is not successful (ApiGetCallAsync then yields null), the JSON is a
        /// null literal, or an exception is caught.
        /// </summary>
        public async Task<UserProfile> GetUserProfileAsync()
        {
            UserProfile result = new UserProfile();
            string stringResult = string.Empty;
            try
            {
                // Any failure inside ApiGetCallAsync arrives here as a plain Exception with a
                // fixed message, which the last catch logs.
                stringResult = await ApiGetCallAsync(profileRoute).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    var userProfile = JsonSerializer.Deserialize<UserProfile>(stringResult);
                    result = userProfile ?? new UserProfile();
                }
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Network error fetching user profile - using cached data");
            }
            catch (TaskCanceledException ex)
            {
                _logger.LogWarning(ex, "Timeout fetching user profile - using cached data");
            }
            catch (JsonException ex)
            {
                // Logs at most the first 200 characters of the body. The null-conditional
                // operators keep this line from throwing when nothing was read.
                _logger.LogError(ex, "JSON parse error in GetUserProfileAsync. Raw: " + stringResult?.Substring(0, Math.Min(200, stringResult?.Length ?? 0)));
            }
            catch (Exception ex)
            {
                // Unlike the JSON branch, this logs the whole raw body.
                _logger.LogError(ex, "Unexpected error in GetUserProfileAsync, RawStringResult: " + stringResult);
            }
            // Every path reaches this line, so the caller always receives a non-null profile and
            // this method does not throw.
            return result;
        }

        /// <summary>
        /// Fetches the current user's own working times (own=true) from dateFrom onward, using the
        /// case-insensitive options. With no stored token it returns an empty list at once and,
        /// unlike ApiGetCallAsync, does not try to authorize.
        /// </summary>
        public async Task<List<WorkingTimeDTO>> GetWorkingTimesAsync(DateOnly? dateFrom = null)
        {
            if (string.IsNullOrEmpty(_localStoreProvider.AccessToken))
            {
                _logger.LogWarning("❌ Cannot fetch working times - no access token");
                return new List<WorkingTimeDTO>();
            }

            if (dateFrom == null)
            {
                // Defaults to the first day of the previous month. AddMonths(-1) carries the year
                // back, so a call made anywhere in January yields the first of December of the
                // year before.
                dateFrom = DateOnly.FromDateTime(new DateTime(DateTime.Now.AddMonths(-1).Year, DateTime.Now.AddMonths(-1).Month, 1));
            }

            // The leading '&' is trimmed by the two-argument ApiGetCallAsync, which picks the
            // separator itself. The request becomes
            // api/working_time/fetch?dateFrom=<date>&own=true, and the token is then appended with
            // '&'.
            var additionalParams = $"&dateFrom={dateFrom.Value.ToString("yyyy-MM-dd")}&own=true";

            string stringResult = string.Empty;
            try
            {
                // Written whatever the flag says; with LogRawJsonResponses on, the request is
                // logged a second time below together with the body.
                _logger.LogDebug("GetWorkingTimesAsync request: api/working_time/fetch" + additionalParams);

                stringResult = await ApiGetCallAsync($"{workTimeReadRoute}/fetch", additionalParams).ConfigureAwait(false);

                if (LogRawJsonResponses)
                {
                    _logger.LogDebug("GetWorkingTimesAsync request: api/working_time/fetch" + additionalParams);
                    _logger.LogDebug($"GetWorkingTimesAsync raw response (length: {stringResult?.Length ?? 0}): {stringResult}");
                }

                // A null body (from a non-success status) or a whitespace body falls through to
                // the empty list at the end.
                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    // A JSON null literal deserializes to null, hence the fallback to an empty
                    // list.
                    var items = JsonSerializer.Deserialize<List<WorkingTimeDTO>>(stringResult, options);

                    return items ?? new List<WorkingTimeDTO>();
                }
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, "Network error fetching working times");
            }
            catch (TaskCanceledException ex)
            {
                _logger.LogWarning(ex, "Timeout fetching working times");
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "JSON parse error in GetWorkingTimesAsync. Raw: " + stringResult?.Substring(0, Math.Min(200, stringResult?.Length ?? 0)));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetWorkingTimesAsync, RawStringResult: " + stringResult);
            }
            // Shared exit for blank responses and for every caught exception, so callers get an
            // empty list and never an exception.
            return new List<WorkingTimeDTO>();
        }

        /// <summary>
        /// Retrieve actual users from API.
        /// Returns empty list on network error to indicate API unavailability.
        /// This allows caller to distinguish between network failure and actual empty data.
        /// </summary>
        /// <returns>List of user profiles, or empty list if API unavailable</returns>
        public async Task<List<UserProfileDTO>> GetUsers()
        {
            // Stays empty until deserialization succeeds, so each early return below hands back an
            // empty list.
            List<UserProfileDTO> items = new List<UserProfileDTO>();

            string stringResult = string.Empty;
            try
            {
                // Request failures come back from ApiGetCallAsync as a plain Exception, which the
                // final catch logs and rethrows. A blank body or a JSON parse error is what ends
                // in an empty list here.
                stringResult = await ApiGetCallAsync(usersRoute).ConfigureAwait(false);

                if (LogUsersJsonResponse || LogRawJsonResponses)
                {
                    _logger.LogDebug($"GetUsers raw response (length: {stringResult?.Length ?? 0}): {stringResult}");
                }

                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    // Matching is case-sensitive here, unlike GetWorkingTimesAsync, and a JSON
                    // null literal falls back to an empty list.
                    var users = JsonSerializer.Deserialize<List<UserProfileDTO>>(stringResult, _jsonSerializerOptions);
                    items = users ?? new List<UserProfileDTO>();

                    // Diagnostic: log users without cardCode (common cause for SQLite save failure → division by zero)
                    int usersWithoutCardCode = items.Count(u => u.cardCode == null);
                    // Only a warning: users without a cardCode remain in the returned list.
                    if (usersWithoutCardCode > 0)
                    {
                        _logger.LogWarning($"GetUsers: {usersWithoutCardCode}/{items.Count} users have no cardCode assigned");
                    }

                    _logger.LogDebug($"GetUsers result: {items.Count} users");
                }
                else
                {
                    return items;
                }
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "Network error fetching users - caller will use cached data");
                return items;
            }
            catch (TaskCanceledException ex)
            {
                _logger.LogError(ex, "Timeout fetching users - caller will use cached data");
                return items;
            }
            catch (JsonException ex)
            {
                // Logs at most 200 characters of the body. The list is still empty because the
                // assignment follows the failed Deserialize.
                _logger.LogError(ex, "JSON parse error in GetUsers. Raw: " + stringResult?.Substring(0, Math.Min(200, stringResult?.Length ?? 0)));
                return items;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error on GetUsers, RawStringResult: " + stringResult);
                // Anything not matched above, including the plain Exception that ApiGetCallAsync
                // throws for request failures, is logged and rethrown to the caller.
                throw;
            }

            return items;
        }

        private List<WorkingTaskBase> GenerateSampleWorkingTaskBaseData()
        {
            var sampleWorkingTaskBases = new List<WorkingTaskBase>();
            var sampleUserCardCodes = new[] { 1001, 1003, 1004, 1005 };

            const int projectId = 200;
            const int parentTaskId = 300; // parent task

            for (int i = 1; i <= 30; i++)
            {
                var workingTaskBase = new WorkingTaskBase
                {
                    Id = i,
                    TaskId = i % 5 == 0 ? parentTaskId : i,
                    TaskName = $"Task {i}",
                    TaskNumber = $"T-{i:000}",
                    RevisionId = i,
                    RevisionNumber = $"R-{i:000}",
                    ProjectId = i % 4 == 0 ? projectId : i,
                    ProjectName = $"Project {i}",
                    ProjectNumber = $"P-{i:000}",
                    ProjectCode = $"PRJ-{i:000}",
                    ParentTaskName = i % 2 == 0 ? $"ParentTask {i}" : null,
                    ParentTaskNumber = i % 2 == 0 ? $"PT-{i:000}" : null,
                    ParentProjectName = $"ParentProject {i}",
                    ParentRevNumber = $"PR-{i:000}",
                    Category = "General",
                    IsDelegation = i % 2 == 0,
                    TaskType = i % 3 == 0 ? "Subtask" : "Standard",
                    Status = "Open",
                    Department = "Development",
                    Description = $"Description of task {i}",
                    WBS = $"WBS-{i:000}",
                    Group = $"Group-{i % 5}",
                    Priority = i % 2 == 0 ? "High" : "Low",
                    ProductionCell = $"Cell-{i % 3}",
                    ResponsibilityUserCardCode = $"U-{sampleUserCardCodes[i % sampleUserCardCodes.Length]}",
                    ResponsibilityUserId = sampleUserCardCodes[i % sampleUserCardCodes.Length],
                    LastSyncDateTime = DateTime.Now,
                    LocalCreateAt = DateTime.Now.AddDays(-i),
                    LocalUpdateAt = DateTime.Now.AddHours(-i),
                    SystemCreateAt = DateTime.Now.AddDays(-i * 2),
                    SystemUpdateAt = DateTime.Now.AddHours(-i * 2)
                };

                sampleWorkingTaskBases.Add(workingTaskBase);
            }

            return sampleWorkingTaskBases;
        }

        /// <summary>
        /// Builds one task row from the DTO but takes the assignee id from the argument, so one DTO
        /// can yield a row per person. ResponsibilityUserCardCode still comes from the DTO for
        /// every row. ProjectCode and ProjectNumber both take projectName, while ProjectName takes
        /// projectFullName. A null projectId becomes 0, a missing update time becomes the DateTime
        /// default, and IsDelegation is true only when isDelegation equals 1.
        /// </summary>
        private static WorkingTaskBase CreateWorkingTaskBase(WorkingTaskDTO dto, int responsibilityUserId)
        {
            return new WorkingTaskBase
            {
                TaskId = dto.taskId,
                ProjectCode = dto.projectName,
                RevisionId = dto.revisionId,
                RevisionNumber = dto.revisionNumber,
                TaskName = dto.taskName,
                TaskNumber = dto.taskNumber,
                ParentTaskName = dto.parentTaskName,
                ParentTaskNumber = dto.parentTaskNumber,
                ParentProjectName = dto.parentProjectName,
                TaskType = dto.taskType,
                ParentRevNumber = dto.parentRevNumber,
                IsDelegation = dto.isDelegation.GetValueOrDefault() == 1,
                Category = dto.category,
                ResponsibilityUserCardCode = dto.ResponsibilityUserCardCode,
                ResponsibilityUserId = responsibilityUserId,
                Department = dto.department,
                Group = dto.group,
                Priority = dto.priorityName,
                Status = dto.status,
                ProjectId = dto.projectId ?? 0,
                ProjectName = dto.projectFullName,
                ProjectNumber = dto.projectName,
                WBS = dto.wbs,
                SystemCreateAt = dto.SystemCreateAt,
                SystemUpdateAt = dto.GetSystemUpdateAt.GetValueOrDefault(),
                LocalUpdateAt = DateTime.Now,
                IsGhostTask = dto.ghostTask.GetValueOrDefault(),
            };
        }

        /// <summary>
        /// Expands one DTO into a row for the responsible user plus one row per coworker. With
        /// ResponsibilityUserId 7 and coworkers [7, 9, 12] it returns rows for 7, 9 and 12. With a
        /// null ResponsibilityUserId the primary row uses 0. Only the primary id is filtered out,
        /// so a coworker id listed twice yields two rows.
        /// </summary>
        private static List<WorkingTaskBase> ConvertDtoToWorkingTaskBases(WorkingTaskDTO dto)
        {
            var results = new List<WorkingTaskBase>();
            int primaryUserId = dto.ResponsibilityUserId ?? 0;
            
            // Always add the primary assignee row
            results.Add(CreateWorkingTaskBase(dto, primaryUserId));
            
            // Add a row for each coworker so they can work on the same task
            if (dto.coworkers?.Any() == true)
            {
                foreach (int coworkerId in dto.coworkers)
                {
                    // Keeps the primary assignee from getting a second, identical row when they
                    // also appear among the coworkers.
                    if (coworkerId != primaryUserId)
                    {
                        results.Add(CreateWorkingTaskBase(dto, coworkerId));
                    }
                }
            }
            
            return results;
        }

        /// <summary>
        /// Fetches tasks changed since updateFrom, or since six months back when none is given. It
        /// optionally keeps only configured project ids and flattens each DTO into per-assignee
        /// rows. Blank or non-success responses, HTML error pages and JSON parse errors end in an
        /// empty list. Exceptions thrown by ApiGetCallAsync reach the last catch and are rethrown.
        /// </summary>
        public async Task<List<WorkingTaskBase>> GetAllWorkingTasksAsync(DateTime? updateFrom = null)
        {
            // Declared outside the try so that every catch can convert it. It is assigned only
            // after Deserialize returns, so a parse error leaves it empty.
            List<WorkingTaskDTO> items = new List<WorkingTaskDTO>();
            string stringResult = string.Empty;
            try
            {
                // Only the calendar date of updateFrom is sent. Because the query sits inside the
                // route, ApiGetCallAsync finds the '?' and adds the token as
                // &access_token=<token>.
                var dateParam = updateFrom?.ToString("yyyy-MM-dd") ?? DateTime.Now.AddMonths(-6).ToString("yyyy-MM-dd");
                stringResult = await ApiGetCallAsync($"{tasksRoute}?date={dateParam}").ConfigureAwait(false);

                if (LogTasksJsonResponse || LogRawJsonResponses)
                {
                    _logger.LogDebug($"GetAllWorkingTasksAsync raw response (length: {stringResult?.Length ?? 0}): {stringResult}");
                }

                // API returns HTML error page (starts with '<') instead of JSON — surface as warning, not a crash
                var trimmed = stringResult?.TrimStart();
                // Checked before deserialization, which would otherwise throw a JsonException on
                // the leading '<'. A body that merely has leading whitespace before the '<' is
                // caught as well, thanks to TrimStart.
                if (!string.IsNullOrWhiteSpace(trimmed) && trimmed.StartsWith("<", StringComparison.Ordinal))
                {
                    _logger.LogWarning("GetAllWorkingTasksAsync received non-JSON response from API (likely server error HTML). Payload start: {payloadStart}",
                        trimmed.Substring(0, Math.Min(200, trimmed.Length)));
                    return new List<WorkingTaskBase>();
                }

                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    var tasks = JsonSerializer.Deserialize<List<WorkingTaskDTO>>(stringResult, _jsonSerializerOptions);
                    items = tasks ?? new List<WorkingTaskDTO>();

                    // Client-side project filter — AllowedProjectIds empty = all tasks pass
                    var allowedProjectIds = _configuration.GetSection("TaskFilter:AllowedProjectIds")
                                                          .Get<List<int>>();
                    // Get<List<int>> yields null for a missing section, so a missing or empty list
                    // leaves every task in. When ids are set, tasks without a projectId are
                    // dropped. With [4, 8], tasks on projects 4 and 8 stay, while tasks on project
                    // 5 or with no project go.
                    if (allowedProjectIds != null && allowedProjectIds.Count > 0)
                    {
                        var before = items.Count;
                        items = items
                            .Where(t => t.projectId.HasValue && allowedProjectIds.Contains(t.projectId.Value))
                            .ToList();
                        _logger.LogDebug(
                            $"GetAllWorkingTasksAsync: filtered tasks by AllowedProjectIds {string.Join(",", allowedProjectIds)} — {before} → {items.Count}");
                    }

                    _logger.LogDebug($"GetAllWorkingTasksAsync result: retrieved {items.Count} tasks for date {dateParam}");
                }
                else
                {
                    // Blank body: items is still empty here, so this returns an empty list.
                    return items
                        .SelectMany(ConvertDtoToWorkingTaskBases)
                        .ToList();
                }
            }
            catch (HttpRequestException ex)
            {
                _logger.LogWarning(ex, $"Network error fetching tasks (updateFrom: {updateFrom:yyyy-MM-dd}) - caller will use local cache");
                return items
                    .SelectMany(ConvertDtoToWorkingTaskBases)
                    .ToList();
            }
            catch (TaskCanceledException ex)
            {
                _logger.LogWarning(ex, $"Timeout fetching tasks (updateFrom: {updateFrom:yyyy-MM-dd}) - caller will use local cache");
                return items
                    .SelectMany(ConvertDtoToWorkingTaskBases)
                    .ToList();
            }
            catch (JsonException ex)
            {
                // The parse failure happened before items was assigned, so this conversion returns
                // an empty list.
                _logger.LogError(ex, "JSON parse error in GetAllWorkingTasksAsync. Raw: " + stringResult?.Substring(0, Math.Min(200, stringResult?.Length ?? 0)));
                return items
                    .SelectMany(ConvertDtoToWorkingTaskBases)
                    .ToList();
            }
            catch (Exception ex)
            {
                // Anything else, including the plain Exception that ApiGetCallAsync throws for
                // request failures, is logged and rethrown.
                _logger.LogError(ex, $"Error on GetWorkingTasksAsync, RawStringResult: " + stringResult);
                throw;
            }

            // Expansion runs after the project filter, so coworker rows are produced only for
            // tasks that passed it.
            return items
                .SelectMany(ConvertDtoToWorkingTaskBases)
                .ToList();
        }

        /// <summary>
        /// Reads the simple-stats report and turns each string in workingTimeArray into an int,
        /// keeping the array order. With no stored token it returns an empty list without sending a
        /// request. Any exception, including one caused by a null deserialization result, is logged
        /// and the numbers collected so far are returned.
        /// </summary>
        public async Task<List<int>> GetWorkTimeReportAsync()
        {
            var result = new List<int>();
            if (string.IsNullOrEmpty(_localStoreProvider.AccessToken))
            {
                return result;
            }

            string stringResult = string.Empty;
            try
            {
                stringResult = await ApiGetCallAsync(workTimeReportRoute).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(stringResult))
                {
                    var items = JsonSerializer.Deserialize<WorkTimeReportRouteRootDTO>(stringResult, _jsonSerializerOptions);

                    int workTime = 0;

                    foreach (var wt in items.workingTimeArray)
                    {
                        // TryParse writes 0 on failure, so an unparseable entry still adds 0 and
                        // positions stay aligned with the array: ["30", "x", "15"] becomes [30, 0,
                        // 15].
                        int.TryParse(wt, out workTime);
                        result.Add(workTime);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error on GetWorkTimeReportAsync, RawStringResult: " + stringResult);
            }

            return result;
        }

        /// <summary>
        /// Sends pending working-time rows and returns per-record results. With no stored token it
        /// returns a fresh result without setting Success. A null or empty list counts as success
        /// with no items. Otherwise the rows are sorted by local id and sent in one POST, or as a
        /// STOP POST followed by a START POST when some user and revision pair has both kinds.
        /// </summary>
        public async Task<BatchSaveResultDTO> SaveWorkingTimeBatchAsync(List<WorkTimeDTO.UserWorkingTimeDTO> workTimeList)
        {
            var result = new BatchSaveResultDTO();

            if (string.IsNullOrEmpty(_localStoreProvider.AccessToken))
            {
                _logger.LogWarning("❌ Cannot sync batch - no access token");
                return result;
            }

            if (workTimeList == null || !workTimeList.Any())
            {
                _logger.LogDebug("No work time records to sync");
                result.Success = true;
                return result;
            }

            // Backend can't resolve two OPEN rows or two FINISHED rows for the same user+revision
            // in one batch. When START and STOP rows are mixed in a single POST, the server
            // starts the new record BEFORE closing the old one, causing duplicate OPEN rows.
            // Order-by-id within a POST is not sufficient — split STOP and START into separate
            // POSTs, with STOP first so the open record is closed before a new one is opened.

            workTimeList = workTimeList.OrderBy(w => w.id).ToList();

            // Group by userId+revisionId to detect mixed START/STOP scenarios
            var userRevisionGroups = workTimeList
                .GroupBy(w => new { w.userId, w.revisionId })
                .Where(g => g.Any(x => x.finished == 1) && g.Any(x => x.finished == 0))
                .ToList();

            // Example of a conflict: user 3 on revision 10 with id 4 finished=1 and id 5
            // finished=0 forms a mixed group. A list in which every pair has only starts or only
            // stops goes out in one request.
            if (!userRevisionGroups.Any())
            {
                // No conflicts - send as single batch
                return await SaveWorkingTimeBatchSingleAsync(workTimeList);
            }

            // Conflicts detected - split STOP and START records
            _logger.LogWarning($"⚠️ Mixed START/STOP batch detected for {userRevisionGroups.Count} user+revision groups. Sending STOP first, then START.");

            // The split covers the whole list, not just the mixed groups. Every finished=1 row
            // joins the STOP request and every finished=0 row joins START, so a row with any other
            // finished value is in neither.
            var stopBatch = workTimeList
                .Where(w => w.finished == 1)
                .OrderBy(w => w.id)
                .ToList();

            var startBatch = workTimeList
                .Where(w => w.finished == 0)
                .OrderBy(w => w.id)
                .ToList();

            // Starts true and is ANDed with each sub-result, so one failed request marks the whole
            // batch failed while the items already collected are kept.
            var combined = new BatchSaveResultDTO { Success = true };

            // Send STOP batch first (closes open records)
            if (stopBatch.Any())
            {
                var stopResult = await SaveWorkingTimeBatchSingleAsync(stopBatch);
                combined.Items.AddRange(stopResult.Items);
                combined.Success &= stopResult.Success;
                if (!stopResult.Success)
                {
                    _logger.LogWarning($"⚠️ STOP batch failed, START batch will not be sent in this cycle.");
                    // Returning here means no START row is sent while the STOP that should close
                    // the open record is unconfirmed.
                    return combined;
                }
            }

            // Then send START batch (opens new records)
            if (startBatch.Any())
            {
                var startResult = await SaveWorkingTimeBatchSingleAsync(startBatch);
                combined.Items.AddRange(startResult.Items);
                combined.Success &= startResult.Success;
            }

            return combined;
        }

        /// <summary>
        /// Posts one batch and converts the reply into items. A 2xx or a 422 counts as success and
        /// has its body parsed. Any other status or any caught exception returns a result whose
        /// Success this method never sets.
        /// </summary>
        private async Task<BatchSaveResultDTO> SaveWorkingTimeBatchSingleAsync(List<WorkTimeDTO.UserWorkingTimeDTO> workTimeList)
        {
            var result = new BatchSaveResultDTO();
            HttpClient httpClient = _httpClientFactory.CreateClient("rennetiaApi");

            // Convert to JSON - workTimeList is already List<WorkTimeDTO.UserWorkingTimeDTO>
            var jsonString = JsonSerializer.Serialize(workTimeList, _jsonSerializerOptions);
            _logger.LogInformation($"📤 Sending BATCH to API /time-tracker/save - {workTimeList.Count} records");
            _logger.LogInformation(jsonString);
            // Debug: Log first record details
            if (workTimeList.Any())
            {
                var first = workTimeList.First();
                _logger.LogDebug($"   First: ID={first.id}, RevId={first.revisionId}, UserId={first.userId}, Start={first.startDateTime}, Stop={first.stopDateTime ?? "null"}, Finished={first.finished}");
                if (workTimeList.Count > 1)
                {
                    var last = workTimeList.Last();
                    _logger.LogDebug($"   Last: ID={last.id}, RevId={last.revisionId}, UserId={last.userId}, Start={last.startDateTime}, Stop={last.stopDateTime ?? "null"}, Finished={last.finished}");
                }
            }

            // The same content object is posted again on the 403 retry, so it must stay undisposed
            // until both attempts finish; the using block spans both.
            using (StringContent content = new StringContent(jsonString, Encoding.Default, "application/json"))
            {
                var accessToken = string.Empty;
                try
                {
                    accessToken = _localStoreProvider.AccessToken;
                    // Reads the token straight from the store rather than through GetAccessToken.
                    // SaveWorkingTimeBatchAsync has already returned when no token was stored.
                    HttpResponseMessage response = await httpClient.PostAsync(workTimeRoute + "/save?access_token=" + accessToken, content).ConfigureAwait(false);

                    _logger.LogInformation($"📥 Batch response: HTTP {(int)response.StatusCode} {response.StatusCode}");

                    // Refreshes once and resends. If the retry also fails, its status goes through
                    // the checks below like any other.
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        _logger.LogWarning("🔐 Access forbidden - refreshing token...");
                        await _authService.RefreshToken().ConfigureAwait(false);
                        accessToken = _localStoreProvider.AccessToken;
                        response = await httpClient.PostAsync(workTimeRoute + "/save?access_token=" + accessToken, content).ConfigureAwait(false);
                        _logger.LogInformation($"📥 Response after token refresh: HTTP {(int)response.StatusCode}");
                    }

                    // Successful response means server is reachable
                    SetNetworkAvailable();

                    // Read for every status, so error bodies can be logged and 422 bodies parsed.
                    string json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        result.Items = ParseBatchSaveResponse(json);
                        result.Success = true;
                        _logger.LogInformation($"✅ Batch sync successful: " + json);
                        return result;
                    }

                    // Handle UnprocessableEntity
                    if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
                    {
                        // A 422 reply is parsed and Success is set true, exactly as for a 2xx, so
                        // only the per-item status values mark which records were rejected.
                        result.Items = ParseBatchSaveResponse(json);
                        result.Success = true;
                        _logger.LogWarning("⚠️ UnprocessableEntity (422) - some records may be duplicates: " + json);
                        return result;
                    }

                    _logger.LogError($"❌ Batch sync failed: HTTP {(int)response.StatusCode}");
                    _logger.LogError($"   Response body: {json}");
                    _logger.LogError($"   Records sent: {workTimeList.Count}");

                    // Log first failed record for debugging
                    if (workTimeList.Any())
                    {
                        var firstRec = workTimeList.First();
                        _logger.LogError($"   First record: ID={firstRec.id}, RevId={firstRec.revisionId}");
                    }

                    // Success was never set on this path.
                    return result;
                }
                catch (BrokenCircuitException ex)
                {
                    // Circuit breaker is open - don't spam logs, just record the network problem
                    SetNetworkUnavailable();
                    _logger.LogWarning(ex, $"⚠️ Circuit breaker is OPEN - skipping batch sync (will retry later)");
                    return result;
                }
                catch (HttpRequestException ex)
                {
                    // Transport errors and timeouts clear the network flag; HTTP error statuses
                    // above never do.
                    SetNetworkUnavailable();
                    _logger.LogWarning(ex, $"🌐 Network error during batch sync - will retry later");
                    return result;
                }
                catch (TaskCanceledException ex)
                {
                    SetNetworkUnavailable();
                    _logger.LogWarning(ex, $"⏱️ Timeout during batch sync - will retry later");
                    return result;
                }
                catch (JsonException ex)
                {
                    _logger.LogError(ex, $"📄 JSON serialization error in batch sync");
                    _logger.LogError($"   Attempted to serialize {workTimeList.Count} records");
                    _logger.LogError($"   JSON length: {jsonString?.Length ?? 0} chars");
                    return result;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"❌ Unexpected error during batch sync");
                    _logger.LogError($"   Records: {workTimeList.Count}, JSON length: {jsonString?.Length ?? 0}");

                    if (workTimeList.Any())
                    {
                        var firstRec = workTimeList.First();
                        _logger.LogError($"   First record details: ID={firstRec.id}, RevId={firstRec.revisionId}, UserId={firstRec.userId}");
                    }

                    return result;
                }
            }
        }

        /// <summary>
        /// Parse the batch save response.
        /// Backend returns items of shape: { id: 30119 (the LOCAL id we sent),
        /// workingTimeId: 523 (the SERVER id, may be 0 for in-progress sessions still being
        /// tracked on the server), status: true, error: null }.
        /// 
        /// CRITICAL: the field we call MyLocalId comes from JSON "id" (the local id we sent),
        /// and ServerId comes from JSON "workingTimeId" (what the server assigned).
        /// </summary>
        private List<BatchSaveResultItemDTO> ParseBatchSaveResponse(string response)
        {
            // Returned empty for a blank body, a body that is neither array nor object, or
            // malformed JSON. The parse error is caught here, so callers never see a JsonException
            // from this method.
            var items = new List<BatchSaveResultItemDTO>();

            if (string.IsNullOrWhiteSpace(response))
            {
                _logger.LogWarning($"📄 ParseBatchSaveResponse: empty response");
                return items;
            }

            try
            {
                using (JsonDocument doc = JsonDocument.Parse(response))
                {
                    var root = doc.RootElement;

                    // Handle both array format and object with "data" property
                    JsonElement dataElement = root;
                    // Unwraps {"data": ...}. An object without a data key is treated as the
                    // container itself, so its own properties are read as results.
                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var dataProp))
                    {
                        dataElement = dataProp;
                    }

                    if (dataElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in dataElement.EnumerateArray())
                        {
                            // Array entries that are not objects, such as numbers or strings, are
                            // skipped without a log entry.
                            if (item.ValueKind == JsonValueKind.Object)
                            {
                                items.Add(ParseResultItem(item));
                            }
                        }
                    }
                    else if (dataElement.ValueKind == JsonValueKind.Object)
                    {
                        // Single object result (not array)
                        foreach (var prop in dataElement.EnumerateObject())
                        {
                            // Skip if the value is a string (guid?) rather than object
                            if (prop.Value.ValueKind == JsonValueKind.Object)
                            {
                                var item = ParseResultItem(prop.Value);
                                // Try to set MyLocalId from property name if it's numeric
                                if (!item.MyLocalId.HasValue && int.TryParse(prop.Name, out var numericId))
                                {
                                    item.MyLocalId = numericId;
                                }
                                items.Add(item);
                            }
                        }
                    }
                    else
                    {
                        _logger.LogWarning($"📄 ParseBatchSaveResponse: unexpected data type: {dataElement.ValueKind}");
                    }

                    _logger.LogInformation($"📄 ParseBatchSaveResponse: parsed {items.Count} items, " +
                        $"with ServerId: {items.Count(i => i.ServerId.HasValue)}, " +
                        $"successful: {items.Count(i => i.Success)}");
                }
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, $"📄 JSON parse error in batch response: {response}");
            }

            return items;
        }

        /// <summary>
        /// Reads one result object tolerantly. Ids may be numbers or numeric strings. Success may
        /// be a boolean or a "true"/"false" string under status, success or ok, checked in that
        /// order, and defaults to false. For {"id": "12", "ok": "true"} it yields MyLocalId 12,
        /// ServerId null and Success true.
        /// </summary>
        private BatchSaveResultItemDTO ParseResultItem(JsonElement element)
        {
            var item = new BatchSaveResultItemDTO();

            // "id" in response = our LOCAL id (MyLocalId)
            // "workingTimeId" in response = server-assigned id (ServerId)
            // Do NOT compare the two — they represent different id spaces

            // Local id — try "id" first (local id we sent), then "serverId" as fallback
            var myId = TryGetInt32(element, "id");
            // serverId is read only when id is missing or not an integer, and its value is then
            // stored as the local id, not as ServerId.
            item.MyLocalId = myId ?? TryGetInt32(element, "serverId");

            // Server id — always "workingTimeId" from API response
            item.ServerId = TryGetInt32(element, "workingTimeId");

            // Success status — "status" field is bool
            var status = TryGetBool(element, "status");
            // The chain stops at the first key that holds a usable boolean. A status of "yes"
            // counts as absent and lets success or ok decide.
            item.Success = status ?? TryGetBool(element, "success") ?? TryGetBool(element, "ok") ?? false;

            return item;
        }

        /// <summary>
        /// Accepts a JSON number that fits in Int32 or a string that int.TryParse accepts. A value
        /// of 3.5, a number above Int32.MaxValue, null or an object all give null.
        /// </summary>
        private static int? TryGetInt32(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var val))
            {
                return val;
            }
            if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out val))
            {
                return val;
            }
            return null;
        }

        /// <summary>
        /// Null when the element is not an object or lacks the property, so callers can chain
        /// fallbacks with ??.
        /// </summary>
        private static int? TryGetInt32(JsonElement element, string propertyName)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var prop))
            {
                return TryGetInt32(prop);
            }
            return null;
        }

        /// <summary>
        /// bool.TryParse ignores case and surrounding whitespace, so "True" and " false " both
        /// parse, while 1 or "1" give null.
        /// </summary>
        private static bool? TryGetBool(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.True) return true;
            if (element.ValueKind == JsonValueKind.False) return false;
            if (element.ValueKind == JsonValueKind.String && bool.TryParse(element.GetString(), out var val))
            {
                return val;
            }
            return null;
        }

        private static bool? TryGetBool(JsonElement element, string propertyName)
        {
            if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var prop))
            {
                return TryGetBool(prop);
            }
            return null;
        }

        /// <summary>
        /// Save working times to API
        /// </summary>
        public async Task<bool> SaveWorkingTimeAsync(WorkTime workTime)
        {
            // Returns false without a stored token, before any request is built. Unlike the GET
            // path, no authorization is attempted.
            if (string.IsNullOrEmpty(_localStoreProvider.AccessToken))
            {
                _logger.LogWarning($"❌ Cannot sync WorkTime ID: {workTime.Id} - no access token");
                return false;
            }

            // Skip already finished work times (synced from backend)
            if (workTime.FinishStatus == 69)
            {
                // A record carrying the value that the 422 branch below writes is not sent again.
                // Only its sync time is stamped, and true is returned as though it had been saved.
                workTime.LastSyncDateTime = DateTime.Now;
                _logger.LogDebug($"⏭️ Skipping WorkTime ID: {workTime.Id} - already finished on backend");
                return true;
            }

            HttpClient httpClient = _httpClientFactory.CreateClient("rennetiaApi");

            // Debug: Log what we're actually sending
            var debugWorkTimeDTO = new WorkTimeDTO(workTime);
            // Serialized once with WhenWritingNull, so null fields are omitted; the same string is
            // logged and then posted.
            string debugJson = JsonSerializer.Serialize(debugWorkTimeDTO, _jsonSerializerOptions);
            _logger.LogInformation($"📤 Sending to API /time-tracker/save:");
            _logger.LogInformation($"   JSON: {debugJson}");

            // This content is posted again on the 403 retry, so it stays open until both attempts
            // have run.
            using (StringContent content = new StringContent(debugJson, Encoding.Default, "application/json"))
            {
                var accessToken = string.Empty;
                try
                {
                    _logger.LogDebug($"Syncing WorkTime ID: {workTime.Id}, RevId: {workTime.RevId}, Start: {workTime.IsStartSync}, Stop: {workTime.IsStopSync}");

                    accessToken = _localStoreProvider.AccessToken;
                    HttpResponseMessage response = await httpClient.PostAsync(workTimeRoute + "/save?access_token=" + accessToken, content).ConfigureAwait(false);

                    _logger.LogInformation($"📥 Response from API: HTTP {(int)response.StatusCode} {response.StatusCode}");

                    // One refresh and one resend; a second 403 is judged by the checks below like
                    // any other failure.
                    if (response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        _logger.LogWarning("🔐 Access forbidden - refreshing token...");
                        await _authService.RefreshToken().ConfigureAwait(false);
                        accessToken = _localStoreProvider.AccessToken;

                        // Build request for retry
                        response = await httpClient.PostAsync(workTimeRoute + "/save?access_token=" + accessToken, content).ConfigureAwait(false);
                        _logger.LogInformation($"📥 Response after token refresh: HTTP {(int)response.StatusCode} {response.StatusCode}");
                    }

                    // Successful response means server is reachable
                    SetNetworkAvailable();

                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (response.IsSuccessStatusCode)
                    {
                        _logger.LogInformation($"✅ Server response: " + json);
                    }
                    else
                    {
                        _logger.LogError($"❌ Server error response: " + json);
                    }

                    // Accepted means a 2xx status whose body contains the case-sensitive substring
                    // ok anywhere, or a 422. A 2xx body without "ok", for example one containing
                    // only "OK", falls through to the warning and returns false.
                    if ((response.IsSuccessStatusCode && json.Contains("ok")) || response.StatusCode == HttpStatusCode.UnprocessableEntity)
                    {
                        // Parse response; a 422 indicates the server rejected the record (likely already closed),
                        // so we should mark it as finished locally to avoid rechecking further.
                        var result = JsonSerializer.Deserialize<SaveStatusDTO>(json, _jsonSerializerOptions);

                        // The 422 body is deserialized before this point, so a 422 body that is
                        // not valid JSON throws JsonException, is logged below, and the method
                        // returns false without touching FinishStatus.
                        if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
                        {
                            _logger.LogWarning("⚠️ UnprocessableEntity (422) - marking as finished on backend");
                            // Changes the caller's object; on later calls the early return at the
                            // top of this method skips the record.
                            workTime.FinishStatus = 69;
                        }

                        _logger.LogInformation($"✅ Successfully synced WorkTime ID: {workTime.Id}");
                        return true;
                    }

                    _logger.LogWarning($"❌ Failed to sync WorkTime ID: {workTime.Id} - HTTP {(int)response.StatusCode}: {json}");
                }
                catch (BrokenCircuitException ex)
                {
                    SetNetworkUnavailable();
                    _logger.LogWarning(ex, $"⚠️ Circuit breaker is OPEN - skipping sync for WorkTime ID: {workTime.Id} (will retry later)");
                    return false;
                }
                catch (HttpRequestException ex)
                {
                    SetNetworkUnavailable();
                    _logger.LogWarning(ex, $"🌐 Network error syncing WorkTime ID: {workTime.Id} - will retry later");
                }
                catch (TaskCanceledException ex)
                {
                    SetNetworkUnavailable();
                    _logger.LogWarning(ex, $"⏱️ Timeout syncing WorkTime ID: {workTime.Id} - will retry later");
                }
                catch (JsonException ex)
                {
                    _logger.LogError(ex, $"📄 JSON error syncing WorkTime ID: {workTime.Id}");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"❌ Unexpected error syncing WorkTime ID: {workTime.Id}, RevId: {workTime.RevId}, StartTime: {workTime.StartDateTime}");
                }
            }

            // Reached after a response that was not accepted and after every caught exception
            // except an open circuit, which returns false directly.
            return false;
        }

        /// <summary>
        /// Marks the server as reachable. Callers invoke it once a response of any status has
        /// arrived, including 4xx and 5xx.
        /// </summary>
        private void SetNetworkAvailable()
        {
            _appStateEventHelper.SetNetworkAvailabilityState(true);
        }

        /// <summary>
        /// Called only for transport errors, timeouts and an open circuit, never for HTTP error
        /// statuses or parse errors.
        /// </summary>
        private void SetNetworkUnavailable()
        {
            _appStateEventHelper.SetNetworkAvailabilityState(false);
        }

        private async Task<string> ApiPostCallAsync(string route)
        {
            string stringResult = string.Empty;
            HttpClient httpClient = _httpClientFactory.CreateClient("rennetiaApi");
            var accessToken = string.Empty;
            try
            {
                accessToken = _localStoreProvider.AccessToken;
                HttpResponseMessage response = await httpClient.PostAsync(route + "?access_token=" + accessToken, null).ConfigureAwait(false);

                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    await _authService.RefreshToken().ConfigureAwait(false);
                    accessToken = _localStoreProvider.AccessToken;
                    response = await httpClient.PostAsync(route + "?access_token=" + accessToken, null).ConfigureAwait(false);
                }

                // Successful response means server is reachable
                SetNetworkAvailable();

                if (response.IsSuccessStatusCode)
                {
                    stringResult = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (HttpRequestException ex)
            {
                SetNetworkUnavailable();
                _logger.LogError(ex, $"Error on ApiPostCallAsync with route " + route);
                throw new Exception($"Error on communication with server");
            }
            catch (TaskCanceledException ex)
            {
                SetNetworkUnavailable();
                _logger.LogError(ex, $"Timeout on ApiPostCallAsync with route " + route);
                throw new Exception($"Error on communication with server");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error on ApiPostCallAsync with route " + route);
                throw new Exception($"Error on communication with server");
            }

            return stringResult;
        }

        /// <summary>
        /// Sends an authenticated GET and returns the body for a 2xx status, or null for any other
        /// status, including a 403 that persists after one refresh. The token is appended with '?'
        /// or '&amp;' depending on whether the route already has a query. Every failure is logged
        /// and rethrown as a plain Exception with a fixed message and no inner exception, so
        /// callers cannot tell a network error from a timeout by type.
        /// </summary>
        private async Task<string> ApiGetCallAsync(string route)
        {
            string result = null;
            HttpClient httpClient = _httpClientFactory.CreateClient("rennetiaApi");
            var accessToken = string.Empty;
            try
            {
                // GetAccessToken may block to authorize when no token is stored. The retry below
                // reads the store directly, relying on RefreshToken having written the new token
                // there.
                accessToken = GetAccessToken();
                var fullRoute = route.Contains("?")
                    ? route + "&access_token=" + accessToken
                    : route + "?access_token=" + accessToken;
                HttpResponseMessage response = await httpClient.GetAsync(fullRoute).ConfigureAwait(false);
                // Only one refresh and retry; a second 403 counts as a non-success, and the method
                // returns null.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    await _authService.RefreshToken().ConfigureAwait(false);
                    accessToken = _localStoreProvider.AccessToken;
                    fullRoute = route.Contains("?")
                        ? route + "&access_token=" + accessToken
                        : route + "?access_token=" + accessToken;
                    response = await httpClient.GetAsync(fullRoute).ConfigureAwait(false);
                }

                // Successful response means server is reachable
                SetNetworkAvailable();

                if (response.IsSuccessStatusCode)
                {
                    result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (HttpRequestException ex)
            {
                SetNetworkUnavailable();
                _logger.LogError(ex, $"Error on ApiGetCallAsync with route " + route);
                throw new Exception($"Error on communication with server");
            }
            catch (TaskCanceledException ex)
            {
                SetNetworkUnavailable();
                _logger.LogError(ex, $"Timeout on ApiGetCallAsync with route " + route);
                throw new Exception($"Error on communication with server");
            }
            catch (Exception ex)
            {
                // Also catches exceptions from GetAccessToken or RefreshToken, in which case the
                // network flag is left unchanged.
                _logger.LogError(ex, $"Error on ApiGetCallAsync with route " + route);
                throw new Exception($"Error on communication with server");
            }

            return result;
        }

        /// <summary>
        /// Joins extra query text onto a route: leading '&amp;' characters are trimmed and the
        /// right separator is added. ("a/fetch", "&amp;x=1") gives a/fetch?x=1 and ("a?y=2",
        /// "&amp;x=1") gives a?y=2&amp;x=1, and the other overload then appends the token.
        /// </summary>
        private async Task<string> ApiGetCallAsync(string route, string additionalParams)
        {
            var separator = route.Contains("?") ? "&" : "?";
            var fullRoute = route + separator + additionalParams.TrimStart('&');
            return await ApiGetCallAsync(fullRoute);
        }

        /// <summary>
        /// Returns the stored token, first running ApiAuthorize synchronously when the token is
        /// null or empty. The token is read back from the store afterwards, so it can still be
        /// empty if authorization did not set it. An exception from ApiAuthorize surfaces wrapped
        /// in an AggregateException from Wait.
        /// </summary>
        string GetAccessToken()
        {
            if (string.IsNullOrEmpty(_localStoreProvider.AccessToken))
            {
                // Run off the caller's synchronization context: a Blazor event handler blocked
                // here would otherwise wait forever for the authorization's continuations.
                Task.Run(() => _authService.ApiAuthorize()).Wait();

                return _localStoreProvider.AccessToken;
            }
            return _localStoreProvider.AccessToken;
        }

    }
}
