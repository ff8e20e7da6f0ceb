/*
 * Supplies Blazor's authentication state from an application state object that is filled from a
 * local SQLite-backed store. Each call to GetAuthenticationStateAsync reloads that store and
 * builds a principal from the logged-in user. If no user is logged in or an error occurs, it
 * returns an anonymous principal. The MarkUser methods update the application state first and then
 * raise NotifyAuthenticationStateChanged with a ready-made state, so subscribers learn of a login
 * or logout without a reload.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;
using TimeTracking.Helpers;
using TimeTracking.Model;

namespace TimeTracking.Providers
{
    public class ApiAuthenticationStateProvider : AuthenticationStateProvider
    {
        private readonly LocalStoreSQLiteProvider _localStoreProvider;
        private readonly AppStateEventHelper _appStateService;
        private readonly ILogger<ApiAuthenticationStateProvider> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _config;

        public ApiAuthenticationStateProvider(LocalStoreSQLiteProvider localStoreProvider, AppStateEventHelper appStateService, 
            ILogger<ApiAuthenticationStateProvider> logger, IConfiguration config,
            IHttpClientFactory httpClientFactory)
        {
            _localStoreProvider = localStoreProvider;
            _appStateService = appStateService;
            _logger = logger;
            _config = config;
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// The store is reloaded on every call, so the result reflects whatever the local store and
        /// app state hold at that moment, not a cached principal.
        /// </summary>
        public override async Task<AuthenticationState> GetAuthenticationStateAsync()
        {
            try
            {
                await _localStoreProvider.LoadData().ConfigureAwait(false);

                // Both the login flag and a non-null user are required; either one missing falls
                // through to the anonymous result.
                if (_appStateService.IsUserLogin && _appStateService.User != null)
                {
                    _logger.LogInformation("✅ User authenticated: " + _appStateService.User.FullName);

                    // A non-empty authentication type such as "apiauth" is what makes
                    // ClaimsIdentity.IsAuthenticated true.
                    var identity = new ClaimsIdentity(new[]
                    {
                        new Claim(ClaimTypes.Name, _appStateService.User.FullName),
                        new Claim(ClaimTypes.NameIdentifier, _appStateService.User.UserId.ToString()),
                        new Claim("CardCode", _appStateService.User.CardCode)
                    }, "apiauth");

                    var user = new ClaimsPrincipal(identity);
                    return new AuthenticationState(user);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a store load error, is logged and then treated as not
                // logged in instead of being rethrown.
                _logger.LogError(ex, "Error on GetAuthenticationStateAsync: " + ex.Message);
            }

            _logger.LogInformation("❌ No authenticated user - returning anonymous");
            // A ClaimsIdentity with no authentication type reports IsAuthenticated as false, which
            // is how Blazor recognizes an anonymous user.
            var anonymousUser = new ClaimsPrincipal(new ClaimsIdentity());
            return new AuthenticationState(anonymousUser);
        }

        /// <summary>
        /// Email-only login: the principal carries just a Name claim, without the NameIdentifier
        /// and CardCode claims that profile-based logins add.
        /// </summary>
        public void MarkUserAsAuthenticated(string email)
        {
            Console.WriteLine("MarkUserAsAuthenticated " + email);
            _logger.LogInformation("MarkUserAsAuthenticated " + email);
            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, email),
            }, "apiauth");

            var user = new ClaimsPrincipal(identity);
            var state = Task.FromResult(new AuthenticationState(user));

            // App state is updated before the change event is raised, and the event carries a
            // completed task built from the identity above.
            _appStateService.NotifyIsUserLogIn(email);
            NotifyAuthenticationStateChanged(state);
        }

        /// <summary>
        /// Builds the same three claims that GetAuthenticationStateAsync builds, so the pushed
        /// state matches what a later reload from the store produces.
        /// </summary>
        public void MarkUserAsAuthenticated(UserProfile profile)
        {
            Console.WriteLine("MarkUserAsAuthenticated " + profile.FullName);
            _logger.LogInformation("MarkUserAsAuthenticated " + profile.FullName);

            var identity = new ClaimsIdentity(new[]
            {
                new Claim(ClaimTypes.Name, profile.FullName),
                new Claim(ClaimTypes.NameIdentifier, profile.UserId.ToString()),
                new Claim("CardCode", profile.CardCode)
                
            }, "apiauth");

            var user = new ClaimsPrincipal(identity);
            var state = Task.FromResult(new AuthenticationState(user));

            _appStateService.NotifyIsUserLogIn(profile);
            NotifyAuthenticationStateChanged(state);
        }

        public void MarkUserAsLoggedOut()
        {
            Console.WriteLine("MarkUserAsLoggedOut");
            _logger.LogInformation("MarkUserAsLoggedOut");

            // An identity with no authentication type gives an unauthenticated principal for
            // subscribers.
            var identity = new ClaimsIdentity();
            var user = new ClaimsPrincipal(identity);
            var state = Task.FromResult(new AuthenticationState(user));

            _appStateService.NotifyIsUserLoggedOut();
            NotifyAuthenticationStateChanged(state);
        }
    }
}
