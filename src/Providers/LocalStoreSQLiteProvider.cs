/*
 * Keeps a local database copy of the login result, user profiles, tasks and card logins, using EF
 * Core through `Context`. The constructor applies migrations and subscribes `LoadData` to the
 * login event, which then refills the in-memory caches. Each operation opens its own short-lived
 * `Context` and disposes it afterwards. Reads and writes of the cached login go through
 * `_loginLock`, so a lazy load and `SetLoginResult` cannot interleave.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TimeTracking.Model;
using TimeTracking.Helpers;

namespace TimeTracking.Providers
{
    public class LocalStoreSQLiteProvider
    {
        /// <summary>
        /// Both caches stay null until a `LoadData` call has finished, and they are replaced as a
        /// whole on each reload.
        /// </summary>
        private List<UserProfile> _userProfiles;
        private List<WorkingTaskBase> _workingTasks;
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<LocalStoreSQLiteProvider> _logger;
        private IConfiguration _config;

        private object lockObj;

        /// <summary>
        /// Set to true once the constructor's migration step has run.
        /// </summary>
        public bool IsReady { get; set; }

        public LocalStoreSQLiteProvider(AppStateEventHelper appStateService, ILogger<LocalStoreSQLiteProvider> logger,
            IConfiguration config)
        {
            _logger = logger;
            // `_logger` is assigned on the line above because `CheckForDBImport` logs through it.
            CheckForDBImport();
            _appStateService = appStateService;
            // Every login event reloads all caches; the task `LoadData` returns is not awaited
            // here, so its failures only surface through its own logging.
            _appStateService.OnUserLogIn += () => { LoadData(); };
            _config = config; 
   
            IsReady = true;
        }

        public void CheckForDBImport()
        {
            using (Context db = new Context())
            {
                // EF Core's `Migrate` applies any pending migrations and creates the database if
                // it does not exist yet.
                db.Database.Migrate();

                db.Database.CloseConnection();
                _logger.LogInformation($"DB is ready, path {db.ConnectionString}!");
            }
            IsReady = true;
        }

        public async Task LoadData()
        {
            try
            {
                using(Context db = new Context())
                {
                    // Each read uses a short-lived context, so entities are loaded without
                    // tracking. Only the first stored login is used, which matches SetLoginResult
                    // keeping one row.
                    // Read and cached under the login lock, so a login set meanwhile is not
                    // overwritten with an older row.
                    lock (_loginLock)
                        _loginResult = db.LoginResults.AsNoTracking().FirstOrDefault();
                    // With `ConfigureAwait(false)`, the code after each await may continue on a
                    // thread-pool thread rather than the caller's context.
                    _userProfiles = await db.UserProfiles.AsNoTracking().ToListAsync().ConfigureAwait(false);
                    _workingTasks = await db.Tasks.AsNoTracking().ToListAsync().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so each cache keeps whatever it held or was
                // assigned before the failure.
                _logger.LogError(e, "Error on LocalStoreSQLiteProvider.LoadData, msg: " + e.Message);
            }
        }

        public void CleanData()
        {
            try
            {
                // Only the cached login is cleared and its database row stays, so the next
                // `LoginResult` read loads it again.
                _loginResult = null;
                Console.WriteLine("Clear data");
                using (var db = new Context())
                {
                    // `RemoveRange` over the set loads every profile and deletes them all on
                    // `SaveChanges`; tasks, card logs and login rows are left in place.
                    db.UserProfiles.RemoveRange(db.UserProfiles);
                    db.SaveChanges();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error on LocalStoreSQLiteProvider.CleanData, msg: " + e.Message);
            }
        }

        public string AccessToken
        {
            // Yields null when no login is stored, because `LoginResult` is then null.
            get { return LoginResult?.access_token; }
        }

        private readonly object _loginLock = new object();

        private LoginResult _loginResult;

        public LoginResult LoginResult
        {
             get
            {
                lock (_loginLock)
                {
                    // This is a lazy load. If the table is empty, the field stays null and every
                    // later read queries the database again.
                    if (_loginResult == null)
                    {
                        using (var db = new Context())
                        {
                            _loginResult = db.LoginResults.AsNoTracking().FirstOrDefault();
                        }
                    }

                        return _loginResult;
                }
            }
            
        }

        public async Task LogCardAuth(CardLogin cardLogin)
        {
            try
            {
                using (var db = new Context())
                {
                    _logger.LogWarning("add");
                    // Each call inserts a new row. Any failure is logged and not rethrown.
                    await db.CardLogs.AddAsync(cardLogin);
                    await db.SaveChangesAsync();
                    _logger.LogWarning("SaveChanges done");
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error on LocalStoreSQLiteProvider.LogCardAuth, loginResult: {cardLogin}, msg: {e.Message}");
            }
        }
        public void SetLoginResult(LoginResult loginResult)
        {
            lock (_loginLock)
            {
                // The cache is set before the database write, and exceptions from the write are
                // not caught here.
                _loginResult = loginResult;
                using (var db = new Context())
                {
                    // All existing rows are removed and the new one is added in a single
                    // `SaveChanges`, so the table keeps only this login.
                    db.LoginResults.RemoveRange(db.LoginResults);
                    db.LoginResults.Add(loginResult);
                    db.SaveChanges();
                }
            }
        }

        public UserProfile UserProfile { get { return new UserProfile(); } }
        /// <summary>
        /// Returns the cached list itself; it is null before the first `LoadData` and does not
        /// reflect `SetUserProfile` until the next reload.
        /// </summary>
        public List<UserProfile> UserProfiles { get { return _userProfiles; } }

        public void SetUserProfile(UserProfile userProfile)
        {
            try
            {
                using (var db = new Context())
                {
                    // Ищем существующий профиль по UserId
                    var existingProfile = db.UserProfiles.FirstOrDefault(u => u.UserId == userProfile.UserId);

                    // The profile found above is tracked by this context, so the field copies
                    // below are what `SaveChanges` writes.
                    if (existingProfile != null)
                    {
                        // Обновляем существующий
                        _logger.LogInformation($"Updating existing UserProfile: UserId={userProfile.UserId}, CardCode={userProfile.CardCode}");

                        existingProfile.FirstName = userProfile.FirstName;
                        existingProfile.LastName = userProfile.LastName;
                        existingProfile.WorkplaceId = userProfile.WorkplaceId;
                        existingProfile.DepartmentIds = userProfile.DepartmentIds;
                        existingProfile.CardCode = userProfile.CardCode;
                        existingProfile.AvatarUri = userProfile.AvatarUri;
                        existingProfile.GroupId = userProfile.GroupId;
                        existingProfile.GroupName = userProfile.GroupName;
                        existingProfile.Position = userProfile.Position;
                        // The update time comes from the local clock, not from the passed profile.
                        existingProfile.UpdateAt = DateTime.Now;
                        existingProfile.CanWorkWithoutTask = userProfile.CanWorkWithoutTask;

                        // Обновляем в базе
                        db.UserProfiles.Update(existingProfile);
                    }
                    else
                    {
                        // Добавляем новый
                        _logger.LogInformation($"Adding new UserProfile: UserId={userProfile.UserId}, CardCode={userProfile.CardCode}");
                        // The passed object is inserted as given, including its own update time.
                        db.UserProfiles.Add(userProfile);
                    }

                    db.SaveChanges();
                    _logger.LogDebug("SaveChanges done");
                }
            }
            catch (Exception e)
            {
                // Failures are logged with only the `UserId` and are not rethrown to the caller.
                _logger.LogError(e, $"Error on SetUserProfile, userProfile: {userProfile?.UserId}");
            }
        }
    }
}
