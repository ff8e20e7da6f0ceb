/*
 * Keeps a local database copy of the server's user list, stores each user's avatar as a file under
 * an images folder, and serves the current user's name and avatar. The constructor starts one
 * immediate sync and a periodic loop, and both run GetUsersFromServer. That method upserts users
 * on a single EF context and stages work-break changes through SyncUserWorkBreaksAsync on the same
 * context. It saves once, then hands every stored break to the app-state helper as a per-user
 * cache. The current user's profile loads lazily from the local store, or else by a blocking API
 * call, and Dispose cancels the loop.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using TimeTracking.API;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Model.DB;
using TimeTracking.Providers;

namespace TimeTracking.Services
{
    /// <summary>
    /// Implements IDisposable because it owns the cancellation source and the background loop
    /// started in the constructor, and both must be stopped when the container disposes the
    /// service.
    /// </summary>
    public class UserProfileService : IDisposable
    {
        private readonly LocalStoreSQLiteProvider _localStoreProvider;
        private readonly RennetiaApiWrapper _rennetiaApiWrapper;
        /// <summary>
        /// Cached current-user profile, filled on the first read of the UserProfile property and
        /// reused after that.
        /// </summary>
        private UserProfile? _userProfile;
        private readonly IConfiguration _config;
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<UserProfileService> _logger;
        /// <summary>
        /// One token source cancels both the initial 30-second delay and the timer wait in the
        /// periodic loop, so a single Cancel in Dispose ends the loop at either point.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Only the periodic loop is kept here; the immediate sync started in the constructor is
        /// not tracked and Dispose does not wait for it.
        /// </summary>
        private Task? _backgroundTask;
        /// <summary>
        /// Set only at the end of a sync that received users and finished its save and cache
        /// rebuild; a failed or empty sync leaves the previous value in place.
        /// </summary>
        private DateTime? _lastSuccessfulSync;
        /// <summary>
        /// Raised when the full-sync threshold is exceeded or a full sync is forced, and cleared
        /// after each successful sync.
        /// </summary>
        private bool _isFirstSync = true;
        /// <summary>
        /// Static, so the resolved images folder is shared by every instance and computed at most
        /// once per process unless the first computation is repeated by concurrent callers.
        /// </summary>
        private static string? _imagesPath;

        public UserProfileService(
            LocalStoreSQLiteProvider localStoreProvider,
            RennetiaApiWrapper rennetiaApiWrapper,
            IConfiguration config,
            AppStateEventHelper appStateService,
            ILogger<UserProfileService> logger)
        {
            _localStoreProvider = localStoreProvider;
            _rennetiaApiWrapper = rennetiaApiWrapper;
            _config = config;
            _appStateService = appStateService;
            _logger = logger;

            // Work starts as soon as the service is constructed; the loop runs on the thread pool
            // so the constructor returns immediately.
            _backgroundTask = Task.Run(() => StartPeriodicUserFetchAsync());
            // Fire-and-forget first sync, so users are fetched without waiting for the loop's
            // delay and first timer tick; its result and any exception are not observed here.
            _ = Task.Run(async () => await GetUsersFromServer());
        }

        /// <summary>
        /// Resolves the folder where avatar files are written and read, creating it if absent, and
        /// caches the result in the static field; every avatar helper below builds its file paths
        /// from this value.
        /// </summary>
        private string GetImagesPath()
        {
            // A cached path short-circuits the directory creation and write test on every later
            // call.
            if (_imagesPath != null)
            {
                _logger.LogDebug("🔄 Using cached wwwroot path: {Path}", _imagesPath);
                return _imagesPath;
            }

            try
            {
                var binPath = AppContext.BaseDirectory;
                _logger.LogInformation("🔍 AppContext.BaseDirectory: {BinPath}", binPath);
                
                var currentDir = Directory.GetCurrentDirectory();
                _logger.LogInformation("🔍 Directory.GetCurrentDirectory(): {CurrentDir}", currentDir);

                // The folder is placed under the application's base directory, not the working
                // directory, so it does not depend on where the process was launched.
                var imagesPath = Path.Combine(binPath, "wwwroot", "images");
                
                _logger.LogInformation("🔍 Calculated images path: {ImagesPath}", imagesPath);
                _logger.LogInformation("🔍 Directory exists: {Exists}", Directory.Exists(imagesPath));

                if (!Directory.Exists(imagesPath))
                {
                    _logger.LogWarning("⚠️ Images folder doesn't exist, creating: {ImagesPath}", imagesPath);
                    Directory.CreateDirectory(imagesPath);
                    _logger.LogInformation("✅ Images folder created successfully");
                }
                
                // Verify write permissions
                try
                {
                    // The write test creates and deletes a marker file; a failure is only logged,
                    // and the path is still cached and returned below.
                    var testFile = Path.Combine(imagesPath, ".write_test");
                    File.WriteAllText(testFile, "test");
                    File.Delete(testFile);
                    _logger.LogInformation("✅ Write permissions verified for images path");
                }
                catch (Exception permEx)
                {
                    _logger.LogError(permEx, "❌ NO WRITE PERMISSIONS to images path: {Path}", imagesPath);
                }
                
                // Cached after the checks, so a folder that later becomes unwritable is not
                // detected again.
                _imagesPath = imagesPath;
                _logger.LogInformation("✅ Images path set to: {Path}", _imagesPath);
                return _imagesPath;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Error getting images path");
                // If creating the folder or reading the base directory throws, the path is rebuilt
                // from the current working directory and cached without creating it or testing
                // writes.
                var fallbackPath = Path.Combine(Directory.GetCurrentDirectory(), "wwwroot", "images");
                _logger.LogWarning("⚠️ Using fallback path: {FallbackPath}", fallbackPath);
                _imagesPath = fallbackPath;
                return _imagesPath;
            }
        }

        /// <summary>
        /// Runs GetUsersFromServer on a fixed interval until the token is cancelled; a
        /// non-cancellation exception is logged and also ends the loop, so no further periodic
        /// syncs happen afterwards.
        /// </summary>
        private async Task StartPeriodicUserFetchAsync()
        {
            // Interval in minutes from configuration, 30 when the key is missing; the same value
            // drives the health-log frequency below.
            var intervalMinutes = _config.GetValue<int>("DataSync:UserProfileFetchIntervalMinutes", 30);
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(intervalMinutes));
            int syncCount = 0;

            _logger.LogInformation("User sync service started - interval: {Interval} minutes", intervalMinutes);

            try
            {
                // First run after 30 seconds
                _logger.LogInformation("User sync: waiting 30 seconds before first periodic check...");
                // The 30-second delay is cancellable through the shared token, so disposing during
                // startup ends the loop without any sync.
                await Task.Delay(TimeSpan.FromSeconds(30), _cts.Token);

                // Log health check every ~60 minutes of operation
                var syncsPerHour = Math.Max(1, 60 / intervalMinutes);

                // Health logging uses syncsPerHour = max(1, 60 / interval) with integer division:
                // interval 30 gives 2, so every second tick logs; interval 90 gives 0, raised to
                // 1, so every tick logs.
                while (await timer.WaitForNextTickAsync(_cts.Token))
                {
                    syncCount++;
                    
                    // Log heartbeat and health check every full hour
                    if (syncCount % syncsPerHour == 0)
                    {
                        // Managed heap size in whole megabytes, read without forcing a collection
                        // so the check does not pause the process.
                        var memoryMB = GC.GetTotalMemory(false) / 1024 / 1024;
                        _logger.LogInformation(
                            "UserProfileService health check - Iteration: {Count}, Memory: {Memory} MB",
                            syncCount,
                            memoryMB);
                    }

                    _logger.LogInformation("User sync: performing periodic sync #{Count}...", syncCount);
                    await GetUsersFromServer();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal way out of the loop, triggered by Dispose, and is
                // logged as information rather than an error.
                _logger.LogInformation("User sync timer cancelled");
            }
            catch (Exception ex)
            {
                // Any other exception stops the loop for good; GetUsersFromServer catches its own
                // exceptions, so this mainly covers failures in the timer or delay.
                _logger.LogError(ex, "Error in periodic user sync");
            }
        }

        /// <summary>
        /// Returns true only when the server returned at least one user and the save, cache rebuild
        /// and counts all completed; any exception is logged and turns into false, leaving the
        /// last-success time unchanged.
        /// </summary>
        public async Task<bool> GetUsersFromServer()
        {
            try
            {
                _logger.LogInformation("🔄 Starting user synchronization from server...");

                // Check if first sync or forced full sync needed
                var forceFullSyncHours = _config.GetValue<int>("DataSync:ForceFullSyncAfterHours", 24);
                
                if (_lastSuccessfulSync.HasValue)
                {
                    // Example: a last success 25.5 hours ago against the default threshold of 24
                    // gives 25.5 >= 24, so the full-sync flag is raised before fetching.
                    var hoursSinceSync = (DateTime.Now - _lastSuccessfulSync.Value).TotalHours;
                    if (hoursSinceSync >= forceFullSyncHours)
                    {
                        _logger.LogWarning(
                            "Last successful user sync was {Hours:F1} hours ago. Forcing full sync ({Threshold}h threshold exceeded).",
                            hoursSinceSync,
                            forceFullSyncHours);
                        _isFirstSync = true;
                    }
                }

                _logger.LogInformation("🔄 Starting user call GetUsers");
                // ConfigureAwait(false) lets the rest of the sync continue on a pool thread, since
                // nothing after it needs the caller's context.
                var userDtoList = await _rennetiaApiWrapper.GetUsers().ConfigureAwait(false);
                _logger.LogInformation("🔄 Starting user , receive {Count} users", userDtoList?.Count);

                // A null or empty list is treated as a failed sync: the local table, break cache
                // and last-success time are all left as they are.
                if (userDtoList != null && userDtoList.Count > 0)
                {
                    _logger.LogInformation("📥 Received {Count} users from server", userDtoList.Count);

                    // One context for the whole run, so user rows, avatar repairs and break
                    // changes from every user are saved together in one SaveChanges call.
                    using var dbContext = new Context();
                    // The local table is loaded once and matched in memory by UserId, so each
                    // server user costs a list scan rather than a query.
                    var localDbList = await dbContext.UserProfiles.ToListAsync().ConfigureAwait(false);
                    
                    _logger.LogInformation("📊 Found {Count} users in local database", localDbList.Count);

                    var wasChange = false;
                    int updatedCount = 0;
                    int newCount = 0;
                    int avatarsDownloaded = 0;
                    int avatarsFailed = 0;
                    int workBreaksSynced = 0;

                    foreach (var userDto in userDtoList)
                    {
                        // Department ids are joined with commas, e.g. departments 3 and 7 give
                        // "3,7", and none gives an empty string; a missing workplace id becomes 0,
                        // and only allowRegisterOnGhostTask equal to 1 sets CanWorkWithoutTask.
                        var user = new UserProfile
                        {
                            UserId = userDto.id,
                            FirstName = userDto.firstName,
                            LastName = userDto.lastName,
                            WorkplaceId = userDto.workplaceId.GetValueOrDefault(),
                            DepartmentIds = userDto.departments != null && userDto.departments.Any()
                                ? string.Join(",", userDto.departments.Select(d => d.id))
                                : "",
                            CardCode = userDto.cardCode,
                            AvatarUri = userDto.avatar,  // Store the URI from server
                            GroupId = userDto.groupId,
                            GroupName = userDto.groupName,
                            UpdateAt = DateTime.Now,
                            Position = userDto.position,
                            CanWorkWithoutTask = userDto.allowRegisterOnGhostTask == 1
                        };

                        // Users are matched on the server's UserId, not on the local Id key; local
                        // rows with no server counterpart are neither changed nor removed.
                        var dbUser = localDbList
                            .FirstOrDefault(u => u.UserId == user.UserId);

                        _logger.LogDebug(
                            "👤 Processing user: {UserName} (UserId: {UserId})", 
                            user.FullName, 
                            user.UserId);
                        _logger.LogDebug(
                            "   AvatarUri from server: {AvatarUri}", 
                            user.AvatarUri ?? "NULL");
                        if (dbUser != null)
                        {
                            _logger.LogDebug(
                                "   Local user found - AvatarPath: {LocalPath}, AvatarUri: {LocalUri}", 
                                dbUser.AvatarPath ?? "NULL", 
                                dbUser.AvatarUri ?? "NULL");
                        }


                        // The incoming UpdateAt is DateTime.Now, so this holds whenever the stored
                        // stamp is earlier than the current clock, and an existing user is then
                        // rewritten with server data on each sync.
                        if (dbUser != null && dbUser.UpdateAt < user.UpdateAt)
                        {
                            _logger.LogInformation("🔄 Updating user: {Name}", dbUser.FullName);

                            dbUser.UpdateAt = user.UpdateAt;
                            dbUser.FirstName = user.FirstName;
                            dbUser.LastName = user.LastName;
                            dbUser.GroupName = user.GroupName;
                            dbUser.CardCode = user.CardCode;
                            dbUser.WorkplaceId = user.WorkplaceId;
                            dbUser.DepartmentIds = user.DepartmentIds;

                            // The avatar is reset when the URI differs, ignoring case, a missing
                            // local URI included.
                            if (!string.Equals(dbUser.AvatarUri, user.AvatarUri, StringComparison.InvariantCultureIgnoreCase))
                            {
                                _logger.LogInformation("🖼️ Avatar URI changed for {Name}", dbUser.FullName);
                                // Clearing the path forces the download check below to fetch the
                                // new image, even if the old file still exists.
                                dbUser.AvatarPath = null;
                                dbUser.AvatarUri = user.AvatarUri;
                            }


                            dbUser.GroupId = user.GroupId;
                            dbUser.DayWorkingTimeNorm = user.DayWorkingTimeNorm;
                            dbUser.Position = user.Position;
                            dbUser.CanWorkWithoutTask = user.CanWorkWithoutTask;

                            // Download avatar if needed
                            if (string.IsNullOrEmpty(dbUser.AvatarPath) || !AvatarFileExists(dbUser.AvatarPath))
                            {
                                // A download is tried only when the local file is missing or
                                // unknown and a URI exists; a failed download leaves AvatarPath
                                // empty, so the next sync tries again.
                                if (!string.IsNullOrEmpty(dbUser.AvatarUri))
                                {
                                    var avatarFileName = DownloadUserAvatar(dbUser);
                                    if (!string.IsNullOrEmpty(avatarFileName))
                                    {
                                        dbUser.AvatarPath = avatarFileName;
                                        avatarsDownloaded++;
                                    }
                                    else
                                    {
                                        avatarsFailed++;
                                    }
                                }
                            }

                            // The user is marked updated whether or not the avatar download
                            // succeeded, so avatar failures do not block field updates.
                            dbContext.UserProfiles.Update(dbUser);
                            wasChange = true;
                            updatedCount++;
                        }
                        else if (dbUser != null)
                        {
                            // This branch runs only when the stored stamp is not earlier than now;
                            // it repairs a missing avatar file and saves only if the download
                            // succeeds.
                            if ((string.IsNullOrEmpty(dbUser.AvatarPath) || !AvatarFileExists(dbUser.AvatarPath)) 
                                && !string.IsNullOrEmpty(dbUser.AvatarUri))
                            {
                                var avatarFileName = DownloadUserAvatar(dbUser);
                                if (!string.IsNullOrEmpty(avatarFileName))
                                {
                                    dbUser.AvatarPath = avatarFileName;
                                    dbContext.UserProfiles.Update(dbUser);
                                    wasChange = true;
                                    updatedCount++;
                                    avatarsDownloaded++;
                                }
                                else
                                {
                                    avatarsFailed++;
                                }
                            }
                        }
                        else if (dbUser == null)
                        {
                            _logger.LogInformation("➕ Adding new user: {Name}", user.FullName);

                            // Key reset to the default so the new row is inserted as a new entity
                            // rather than bound to an existing key.
                            user.Id = 0;

                            if (!string.IsNullOrEmpty(user.AvatarUri))
                            {
                                var avatarFileName = DownloadUserAvatar(user);
                                if (!string.IsNullOrEmpty(avatarFileName))
                                {
                                    user.AvatarPath = avatarFileName;
                                    avatarsDownloaded++;
                                }
                                else
                                {
                                    avatarsFailed++;
                                }
                            }

                            // Added to the context only; the insert happens in the single save
                            // after the loop.
                            await dbContext.UserProfiles.AddAsync(user).ConfigureAwait(false);
                            wasChange = true;
                            newCount++;
                        }

                        // ========================================
                        // 🆕 SYNC WORK BREAKS FROM API
                        // ========================================
                        // An empty break set removes the user's stored breaks.
                        if (userDto.workBreaks != null)
                        {
                            // Break changes are staged on the same context and saved with the
                            // users. The returned count covers additions, updates and deletions.
                            var syncedCount = await SyncUserWorkBreaksAsync(
                                dbContext,
                                userDto.id,
                                userDto.workBreaks)
                                .ConfigureAwait(false);
                            
                            // Break counts are summed across users for the log, and any non-zero
                            // count alone is enough to trigger the save.
                            workBreaksSynced += syncedCount;
                            if (syncedCount > 0)
                            {
                                wasChange = true;
                            }
                        }
                    }

                    // Nothing is written unless a user was added or updated, an avatar was
                    // repaired, or breaks were added, updated or removed.
                    if (wasChange)
                    {
                        // Returns the number of rows written across users and breaks, used only in
                        // the log line.
                        int affectedRows = await dbContext.SaveChangesAsync().ConfigureAwait(false);
                        _logger.LogInformation(
                            "✅ Users synchronized - New: {New}, Updated: {Updated}, Avatars: ✅{AvatarsOk} ❌{AvatarsFailed}, WorkBreaks: {BreaksSynced}, DB rows affected: {Rows}",
                            newCount,
                            updatedCount,
                            avatarsDownloaded,
                            avatarsFailed,
                            workBreaksSynced,
                            affectedRows);
                    }
                    else
                    {
                        _logger.LogInformation("⏭️ No changes needed");
                    }

                    // ========================================
                    // BUILD WORK BREAKS CACHE
                    // ========================================
                    var allBreaksCache = new Dictionary<int, List<UserWorkBreak>>();
                    // The cache is rebuilt from every stored break after the save, so it reflects
                    // the database and includes breaks for users not in this server response.
                    var allDbBreaks = await dbContext.UserWorkBreaks.ToListAsync().ConfigureAwait(false);
                    foreach (var group in allDbBreaks.GroupBy(b => b.UserId))
                    {
                        allBreaksCache[group.Key] = group.ToList();
                    }
                    
                    // Runs even when nothing was saved, so the app-state cache is refreshed on
                    // every successful sync.
                    _appStateService.UpdateAllUsersBreaksCache(allBreaksCache);
                    // Overwrites the per-run change count with the total number of cached breaks,
                    // so the next log reports stored breaks, not changes.
                    workBreaksSynced = allBreaksCache.Values.Sum(v => v.Count);
                    _logger.LogInformation("📅 Synced {Synced} work breaks for {Users} users", 
                        workBreaksSynced, 
                        allBreaksCache.Count);

                    // ========================================
                    // Success tracking
                    // ========================================
                    _lastSuccessfulSync = DateTime.Now;
                    _isFirstSync = false;

                    // These two counts are extra queries made only for logging; an exception here
                    // still makes the method return false.
                    var userCount = await dbContext.UserProfiles.CountAsync();
                    _logger.LogInformation("📊 Total users in DB: {Count}", userCount);
                    
                    var breakCount = await dbContext.UserWorkBreaks.CountAsync();
                    _logger.LogInformation("📊 Total WorkBreaks in DB: {Count}", breakCount);

                    return true;
                }
                else
                {
                    // An empty response does not clear local users; the caller sees false and the
                    // last-success time is not advanced.
                    _logger.LogWarning("⚠️ No users received from server");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Returning false instead of rethrowing keeps the periodic loop running after a
                // failed sync.
                _logger.LogError(ex, "❌ Error in GetUsersFromServer: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Synchronizuje WorkBreaks pro jednoho uživatele s API extended-sync
        /// </summary>
        private async Task<int> SyncUserWorkBreaksAsync(
            Context dbContext, 
            int userId, 
            Dictionary<int, List<WorkBreak>> workBreaksDict)
        {
            // Reconciles one user's stored breaks with the server set, staging adds, updates and
            // deletes on the caller's context without saving; the returned count tells the caller
            // whether a save is needed.
            try
            {
                // Načti existující WorkBreaks z DB pro tohoto uživatele
                var existingBreaks = await dbContext.UserWorkBreaks
                    .Where(wb => wb.UserId == userId)
                    .ToListAsync()
                    .ConfigureAwait(false);

                int addedCount = 0;
                int updatedCount = 0;
                int deletedCount = 0;
                // One timestamp is shared by every break added or updated in this call, so they
                // carry the same sync time.
                DateTime now = DateTime.Now;

                // Sbírej unikátní klíče pro API breaky
                var apiBreakKeys = new HashSet<(int userId, int? day, string? breakStartTime)>();

                // Zpracuj breaky z API pro každý den
                foreach (var (day, workBreakList) in workBreaksDict)
                {
                    // A day with a null or empty list adds no keys, so any stored breaks for that
                    // day are deleted below.
                    if (workBreakList == null || !workBreakList.Any())
                        continue;

                    // Each break is identified by (user, day, start as "HH:mm"); for example a
                    // start of 9:30 becomes "09:30" and seconds are dropped, while a missing start
                    // gives a null key part that still matches stored null starts.
                    foreach (var breakDto in workBreakList)
                    {
                        // Konvertuj TimeOnly? na string pro uložení do DB
                        var breakStartTimeStr = breakDto.breakStartTime?.ToString("HH:mm");
                        
                        // KLÍČ: (UserId, Day, BreakStartTime) - unikátní identifikace breaku
                        apiBreakKeys.Add((userId, breakDto.day, breakStartTimeStr));

                        // Hledej existující záznam přímo podle klíče (UserId, Day, BreakStartTime)
                        var existingBreak = existingBreaks
                            .FirstOrDefault(eb => 
                                eb.UserId == userId && 
                                eb.Day == breakDto.day && 
                                eb.BreakStartTime == breakStartTimeStr);

                        // A matched break is written only if start, end or amount differ, so
                        // unchanged breaks keep their old sync time and are not counted.
                        if (existingBreak != null)
                        {
                            // Update pokud se změnil
                            if (existingBreak.Start != breakDto.start || 
                                existingBreak.End != breakDto.end ||
                                existingBreak.TimeAmount != breakDto.timeAmount)
                            {
                                // Only these three values and the sync time are refreshed; day and
                                // start form the key and stay as they are.
                                existingBreak.Start = breakDto.start;
                                existingBreak.End = breakDto.end;
                                existingBreak.TimeAmount = breakDto.timeAmount;
                                existingBreak.LastSyncDateTime = now;

                                dbContext.UserWorkBreaks.Update(existingBreak);
                                updatedCount++;
                            }
                        }
                        else
                        {
                            // Přidej nový záznam s Day přímo z API
                            var newWorkBreak = new UserWorkBreak
                            {
                                UserId = userId,
                                Day = breakDto.day,
                                Start = breakDto.start,
                                End = breakDto.end,
                                TimeAmount = breakDto.timeAmount,
                                BreakStartTime = breakStartTimeStr,
                                LastSyncDateTime = now
                            };

                            // New rows are only staged; they are not returned by this method's own
                            // existing-break query until the caller saves.
                            await dbContext.UserWorkBreaks.AddAsync(newWorkBreak).ConfigureAwait(false);
                            addedCount++;
                        }
                    }
                }

                // Smažu záznamy v DB, které nejsou v API
                var breaksToDelete = existingBreaks
                    .Where(eb => !apiBreakKeys.Contains((eb.UserId, eb.Day, eb.BreakStartTime)))
                    .ToList();

                // Example: stored breaks at "12:00" and "15:00" on day 1, while the server sends
                // only "12:00", means "15:00" is not in the key set and is removed, giving a count
                // of 1.
                if (breaksToDelete.Any())
                {
                    dbContext.UserWorkBreaks.RemoveRange(breaksToDelete);
                    deletedCount = breaksToDelete.Count;
                }

                // Logged at debug level only when something changed, so quiet syncs produce no
                // per-user break lines.
                if (addedCount > 0 || updatedCount > 0 || deletedCount > 0)
                {
                    _logger.LogDebug(
                        "🔄 WorkBreaks for UserId {UserId}: ➕{Added} 🔄{Updated} 🗑️{Deleted}", 
                        userId, 
                        addedCount, 
                        updatedCount,
                        deletedCount);
                }

                // Deletions count too, so a run that only removes breaks is still saved.
                return addedCount + updatedCount + deletedCount;
            }
            catch (Exception ex)
            {
                // A failure returns 0, but any changes staged before the failure stay on the
                // shared context and are saved if another change triggers the caller's save.
                _logger.LogError(ex, "❌ Error syncing WorkBreaks for UserId: {UserId}", userId);
                return 0;
            }
        }

        /// <summary>
        /// AvatarPath is stored relative to the images folder, so existence is checked against the
        /// resolved folder; an empty path counts as missing.
        /// </summary>
        private bool AvatarFileExists(string avatarPath)
        {
            if (string.IsNullOrEmpty(avatarPath))
                return false;

            // Resolving the folder here may create it and run the write test on the first call.
            var fullPath = Path.Combine(GetImagesPath(), avatarPath);
            var exists = File.Exists(fullPath);
            
            if (!exists)
            {
                _logger.LogDebug("🔍 Avatar file missing: {Path}", fullPath);
            }
            
            return exists;
        }

        /// <summary>
        /// Vynutí kompletní synchronizaci bez ohledu na čas poslední synchronizace
        /// </summary>
        public async Task<bool> ForceFullSyncAsync()
        {
            _logger.LogInformation("🔥 Force full user sync requested");
            // Raising the flag before running the sync is the only difference from a normal sync;
            // the result is the sync's own true or false.
            _isFirstSync = true;
            return await GetUsersFromServer();
        }

        /// <summary>
        /// Lazy accessor: the cached field is used when set, otherwise GetUserProfile loads and
        /// caches it.
        /// </summary>
        private UserProfile UserProfile
        {
            get
            {
                // Reading this property can block on a network call the first time it is used.
                return _userProfile ?? GetUserProfile();
            }
        }

        /// <summary>
        /// Loads the current user's profile from the local store and, only when that is empty, from
        /// the API, then writes the API result back to the store so later runs skip the call.
        /// </summary>
        private UserProfile GetUserProfile()
        {
            _logger.LogInformation("Get user profile");
            _userProfile = _localStoreProvider.UserProfile;

            if (_userProfile == null)
            {
                // The asynchronous API call is waited on synchronously here because the property
                // that calls this method cannot be awaited.
                _userProfile = _rennetiaApiWrapper.GetUserProfileAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                _logger.LogInformation("User profile downloaded from API");
                // Persisting the downloaded profile means the API is queried only when the local
                // store has no profile.
                _localStoreProvider.SetUserProfile(_userProfile);
            }
            _logger.LogInformation("📊 Current user profile: {Name}", _userProfile?.FullName ?? "NULL");
            _logger.LogInformation("   AvatarPath: {Path}", _userProfile?.AvatarPath ?? "NULL");
            _logger.LogInformation("   AvatarUri: {Uri}", _userProfile?.AvatarUri ?? "NULL");
            return _userProfile;
        }

        /// <summary>
        /// Picks the avatar file to show: the stored path if that file exists, else userAvatar.jpg,
        /// else userAvatar.png, else emptyAvatar.jpg; the out value is non-null on every return,
        /// and false means only the empty placeholder was found.
        /// </summary>
        private bool CheckAvatarFilePath(out string? avatarFileName, string? userAvatarPath)
        {
            var localPath = GetImagesPath();

            _logger.LogInformation("🔍 CheckAvatarFilePath called");
            _logger.LogInformation("   localPath: {Path}", localPath);
            _logger.LogInformation("   userAvatarPath: {AvatarPath}", userAvatarPath ?? "NULL");
            
            if (!string.IsNullOrEmpty(userAvatarPath))
            {
                var fullPath = Path.Combine(localPath, userAvatarPath);
                _logger.LogInformation("   Checking full path: {FullPath}", fullPath);
                _logger.LogInformation("   File.Exists: {Exists}", File.Exists(fullPath));
                
                // Only an existing file is accepted; if reading its info throws, the method
                // continues to the fallbacks.
                if (File.Exists(fullPath))
                {
                    try
                    {
                        var fileInfo = new FileInfo(fullPath);
                        _logger.LogInformation(
                            "✅ Found avatar: {Path} (Size: {Size} bytes, Created: {Created})", 
                            userAvatarPath, 
                            fileInfo.Length,
                            fileInfo.CreationTime);
                        // The relative stored path is returned, not the full path, so callers can
                        // use it relative to the images folder.
                        avatarFileName = userAvatarPath;
                        return true;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "❌ Error reading avatar file info: {Path}", fullPath);
                    }
                }
                else
                {
                    // On a miss the folder contents are listed in the log to show which avatar
                    // files are actually present.
                    _logger.LogWarning("❌ Avatar not found at: {Path}", fullPath);
                    
                    // List files in directory
                    try
                    {
                        if (Directory.Exists(localPath))
                        {
                            var files = Directory.GetFiles(localPath);
                            _logger.LogInformation("   Files in images directory ({Count}):", files.Length);
                            foreach (var file in files)
                            {
                                _logger.LogInformation("     - {File}", Path.GetFileName(file));
                            }
                        }
                        else
                        {
                            _logger.LogWarning("   Images directory doesn't exist: {Path}", localPath);
                        }
                    }
                    catch (Exception dirEx)
                    {
                        _logger.LogError(dirEx, "   Error listing files in: {Path}", localPath);
                    }
                }
            }

            _logger.LogInformation("🔍 Checking fallback avatars...");
            avatarFileName = null;
            
            // Fallbacks are fixed file names in the same folder, checked JPG first, so a JPG wins
            // when both exist.
            var jpgPath = Path.Combine(localPath, "userAvatar.jpg");
            _logger.LogInformation("   Checking: {Path}", jpgPath);
            if (File.Exists(jpgPath))
            {
                avatarFileName = "userAvatar.jpg";
                _logger.LogInformation("✅ Using fallback JPG");
                return true;
            }

            var pngPath = Path.Combine(localPath, "userAvatar.png");
            _logger.LogInformation("   Checking: {Path}", pngPath);
            if (File.Exists(pngPath))
            {
                avatarFileName = "userAvatar.png";
                _logger.LogInformation("✅ Using fallback PNG");
                return true;
            }

            // The placeholder name is returned with false, and this method does not check that the
            // file exists.
            avatarFileName = "emptyAvatar.jpg";
            _logger.LogWarning("⚠️ Using default empty avatar: {Avatar}", avatarFileName);
            return false;
        }

        /// <summary>
        /// Returns the current user's avatar URI with escape sequences removed, or null when the
        /// profile has none.
        /// </summary>
        private string? GetAvatarURL()
        {
            var profile = UserProfile;
            if (!string.IsNullOrEmpty(profile.AvatarUri))
            {
                // Regex.Unescape turns sequences like a backslash before a slash into the plain
                // character, so an escaped URI becomes usable as a URL.
                var avatarUri = Regex.Unescape(profile.AvatarUri);
                _logger.LogDebug("🔗 GetAvatarURL returning: {Uri}", avatarUri);
                return avatarUri;
            }
            _logger.LogDebug("🔗 GetAvatarURL returning NULL");
            return null;
        }

        /// <summary>
        /// Stáhne avatar z API a uloží ho do wwwroot/images.
        /// Vrací název souboru pro uložení do DB
        /// </summary>
        private string? DownloadUserAvatar(UserProfile? up = null)
        {
            // Starts empty, so a missing URI returns an empty name, the same value callers treat
            // as a failed download.
            string fileName = "";
            if (up == null)
            {
                // With no argument the current user's profile is used, which may trigger the lazy
                // load.
                up = UserProfile;
            }

            _logger.LogInformation("📥 DownloadUserAvatar called for: {Name}", up.FullName);
            _logger.LogInformation("   AvatarUri: {Uri}", up.AvatarUri ?? "NULL");

            if (!string.IsNullOrEmpty(up.AvatarUri))
            {
                // The unescaped URI is used both for the download and for choosing the local file
                // name.
                var avatarUri = Regex.Unescape(up.AvatarUri);
                
                string[] avatarUriSplit = avatarUri.Split("/");
                // The file name is the text after the last slash, e.g. a URI ending in
                // "/avatars/42.png" gives "42.png", so users whose URIs share a final segment
                // write to the same file.
                fileName = avatarUriSplit[avatarUriSplit.Length - 1];

                var localPath = Path.Combine(GetImagesPath(), fileName);

                _logger.LogInformation("📥 Downloading avatar for {Name}", up.FullName);
                _logger.LogInformation("   URL: {Url}", avatarUri);
                _logger.LogInformation("   Filename: {File}", fileName);
                _logger.LogInformation("   Target path: {Path}", localPath);

                // Any existing file with that name is removed before downloading; if deletion
                // fails, the download still tries to overwrite it.
                if (File.Exists(localPath))
                {
                    try
                    {
                        var fileInfo = new FileInfo(localPath);
                        _logger.LogInformation(
                            "🗑️ Deleting old avatar (Size: {Size} bytes)",
                            fileInfo.Length);
                        // Deleting first means a failed download leaves no stale image under this
                        // name, and the caller records the failure.
                        File.Delete(localPath);
                        _logger.LogInformation("✅ Old avatar deleted");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "⚠️ Could not delete old avatar: {Error}", ex.Message);
                    }
                }

                try
                {
                    _logger.LogInformation("🌐 Starting WebClient download...");
                    
                    // The download is synchronous, so the sync loop waits for each avatar in turn.
                    using var client = new WebClient();
                    client.DownloadFile(new Uri(avatarUri), localPath);

                    _logger.LogInformation("✅ WebClient download completed");

                    // Success is confirmed by checking the file on disk rather than trusting the
                    // call alone.
                    if (File.Exists(localPath))
                    {
                        var fileInfo = new FileInfo(localPath);
                        _logger.LogInformation(
                            "✅ Avatar saved successfully:");
                        _logger.LogInformation("   Filename: {File}", fileName);
                        _logger.LogInformation("   Size: {Size} bytes", fileInfo.Length);
                        _logger.LogInformation("   Full path: {Path}", localPath);
                        _logger.LogInformation("   Created: {Time}", fileInfo.CreationTime);
                        
                        return fileName;
                    }
                    else
                    {
                        _logger.LogError("❌ Avatar file not created at: {Path}", localPath);
                        _logger.LogError("   File.Exists returned false after download");
                        // Every failure path returns an empty string, never null, and callers test
                        // for that with IsNullOrEmpty.
                        return "";
                    }
                }
                catch (WebException webEx)
                {
                    _logger.LogError(webEx, "❌ WebException downloading avatar");
                    _logger.LogError("   Status: {Status}", webEx.Status);
                    _logger.LogError("   Message: {Message}", webEx.Message);
                    if (webEx.Response != null)
                    {
                        _logger.LogError("   Response: {Response}", webEx.Response);
                    }
                    // Network failures are logged with their status and response and reported as
                    // an empty name instead of being rethrown, so one bad avatar does not stop the
                    // user sync.
                    return "";
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "❌ Exception downloading avatar");
                    _logger.LogError("   Type: {Type}", ex.GetType().Name);
                    _logger.LogError("   Message: {Message}", ex.Message);
                    _logger.LogError("   StackTrace: {StackTrace}", ex.StackTrace);
                    return "";
                }
            }

            _logger.LogWarning("⚠️ Cannot download avatar - AvatarUri is null or empty");
            // Reached only when the URI is null or empty, returning the initial empty name.
            return fileName;
        }

        /// <summary>
        /// Vrací název souboru/URL pro zobrazení avataru.
        /// avatarPath je cesta k avataru uložená v DB, relativní k adresáři images
        /// </summary>
        public string? GetAvatarFileName(string avatarPath)
        {
            _logger.LogInformation("🎯 GetAvatarFileName called with: {Path}", avatarPath ?? "NULL");
            
            string? avatarFileName = null;
            // A stored or fallback file on disk is preferred over any remote URL.
            if (CheckAvatarFilePath(out avatarFileName, avatarPath))
            {
                _logger.LogInformation("✅ GetAvatarFileName returning: {File}", avatarFileName);
                return avatarFileName;
            }

            // Na Linuxu používej URL z API
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // On Linux the current user's remote URL replaces the empty placeholder; the URL
                // comes from the current profile, not from avatarPath, and if it is null the
                // placeholder name is returned.
                var avatarUrl = GetAvatarURL();
                _logger.LogInformation("🐧 Linux platform - returning URL: {Url}", avatarUrl ?? avatarFileName);
                return avatarUrl ?? avatarFileName;
            }

            // On other platforms the same check runs again, so the result is normally
            // "emptyAvatar.jpg" unless a file appeared in between.
            CheckAvatarFilePath(out avatarFileName, avatarPath);
            _logger.LogInformation("🎯 GetAvatarFileName final result: {File}", avatarFileName ?? "NULL");
            return avatarFileName;
        }

        /// <summary>
        /// Reading the name may load the current profile from the store or, failing that, from the
        /// API.
        /// </summary>
        public string GetFullName()
        {
            return UserProfile.FullName;
        }

        public void Dispose()
        {
            _logger.LogInformation("UserProfileService disposing...");
            
            // Cancelling first wakes the loop from its delay or timer wait so it can exit.
            _cts.Cancel();

            try
            {
                // Waits up to five seconds; if the loop has not finished by then, disposal
                // continues anyway, and errors from the wait are only logged.
                _backgroundTask?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error waiting for user sync task to complete");
            }

            // Disposed after the wait so the loop does not touch a disposed token while it is
            // still running inside that window.
            _cts.Dispose();

            _logger.LogInformation("UserProfileService disposed");
        }
    }
}
