/*
 * Gets and refreshes OAuth tokens for the terminal and signs users in by card code against the
 * local database. ApiAuthorize and RefreshToken build a form body with GetTokenContent and post it
 * through CallOauth. Successful results are saved in the SQLite-backed store, whose stored refresh
 * token feeds the next refresh. Login looks up a local user profile and marks the injected
 * provider, cast to ApiAuthenticationStateProvider, as authenticated. A failed refresh logs the
 * user out, and a semaphore with a five-second cooldown limits refreshes to one at a time.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Providers;

namespace TimeTracking.Services;

public class AuthService : IAuthService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly AuthenticationStateProvider _authenticationStateProvider;
    private readonly LocalStoreSQLiteProvider _localStorage;
    private AppStateEventHelper _appStateEventHelper;
    private readonly ILogger<AuthService> _logger;
    private readonly IConfiguration _config;
    /// <summary>
    /// Set when a refresh attempt starts, whether or not it succeeds; it drives the five-second
    /// cooldown.
    /// </summary>
    private DateTime? _lastRefreshAttempt = null;
    /// <summary>
    /// An initial and maximum count of one makes this a mutual-exclusion lock that can be awaited.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public AuthService(IHttpClientFactory httpClientFactory,
        AuthenticationStateProvider authenticationStateProvider,
        LocalStoreSQLiteProvider localStorage,
        IConfiguration config,
        ILogger<AuthService> logger,
        AppStateEventHelper appStateEventHelper)
    {
        _httpClientFactory = httpClientFactory;
        _authenticationStateProvider = authenticationStateProvider;
        _localStorage = localStorage;
        _config = config;
        _logger = logger;
        _appStateEventHelper = appStateEventHelper;
    }

    public async Task<LoginResult> ApiAuthorize()
    {
        // Uses the password grant with the terminal's own id and password from the app state.
        LoginResult loginResult = await CallOauth(GetTokenContent(_appStateEventHelper.TerminalId, _appStateEventHelper.TerminalPass)).ConfigureAwait(false);
        if (loginResult?.Successful == true)
        {
            _logger.LogInformation("SetLoginResult");
            _localStorage.SetLoginResult(loginResult);
        }
        else if (loginResult == null)
        {
            // Null from CallOauth means an exception or a status other than 200 or 400, so the
            // caller gets a failed result instead of null.
            loginResult = new LoginResult()
            {
                Successful = false,
                error_description = "Error with connection to server"
            };
        }

        return loginResult;
    }

    public async Task<CardLogin> Login(LoginModel loginModel)
    {
        // Each call opens its own context, which is disposed when the block ends.
        using (var db = new Model.Context())
        {
            // The card code arrives in the Email field and is matched against CardCode; the query
            // is read-only, hence no tracking.
            UserProfile userProfile = db.UserProfiles.AsNoTracking().FirstOrDefault(u => u.CardCode.Equals(loginModel.Email));   // Only for admin or for lead
            if (userProfile != null)
            {
                ((ApiAuthenticationStateProvider)_authenticationStateProvider).MarkUserAsAuthenticated(loginModel.Email);

                var cardLogin = new CardLogin()
                {
                    CardCode = userProfile.CardCode,
                    LoginAt = DateTime.Now,
                    Successful = true,
                    TerminalId = _appStateEventHelper.TerminalId
                };

                _logger.LogInformation("SetLoginResult");
                _localStorage.LogCardAuth(cardLogin);

                ((ApiAuthenticationStateProvider)_authenticationStateProvider).MarkUserAsAuthenticated(userProfile);
                _appStateEventHelper.LoadUserBreaksFromCache(userProfile.UserId);
                // The returned object carries only the card code, not the logged CardLogin built
                // above.
                return new CardLogin() { CardCode = loginModel.Email };
            }
            else
                return null;
        }
    }

    /// <summary>
    /// Example: if an attempt started at 10:00:00, a call at 10:00:03 returns at once and a call at
    /// 10:00:06 goes ahead.
    /// </summary>
    public async Task RefreshToken()
    {
        // Cooldown check to prevent request storms
        if (_lastRefreshAttempt.HasValue &&
            (DateTime.Now - _lastRefreshAttempt.Value).TotalSeconds < 5)
        {
            _logger.LogDebug("Token refresh skipped - recent refresh attempt");
            return;
        }

        // Thread-safety: Use SemaphoreSlim to ensure only one refresh at a time
        await _refreshLock.WaitAsync();
        try
        {
            // Double-check cooldown after acquiring lock (another thread might have refreshed)
            if (_lastRefreshAttempt.HasValue &&
                (DateTime.Now - _lastRefreshAttempt.Value).TotalSeconds < 5)
            {
                return;
            }

            // The timestamp is stamped before the network call, so callers queued on the lock see
            // the cooldown and return without a second request.
            _lastRefreshAttempt = DateTime.Now;
            _logger.LogInformation("RefreshToken");

            LoginResult loginResult = _localStorage.LoginResult;
            // The e-mail is kept from the stored result and copied onto the new one, since the new
            // result replaces it in storage.
            string userEmail = loginResult.user_email;
            loginResult = await CallOauth(GetTokenContent(refreshToken: loginResult.refresh_token)).ConfigureAwait(false);

            if (loginResult?.Successful == true)
            {
                loginResult.user_email = userEmail;
                _localStorage.SetLoginResult(loginResult);
                _logger.LogInformation("SetLoginResult with refresh Token");
                // The terminal's own token carries no user e-mail; a claim of null would throw
                // and lose the retry that follows the refresh.
                if (loginResult.user_email != null)
                    ((ApiAuthenticationStateProvider)_authenticationStateProvider).MarkUserAsAuthenticated(loginResult.user_email);
            }
            else
            {
                // Any failure, a network error included, logs the user out.
                await Logout().ConfigureAwait(false);
            }
        }
        finally
        {
            // Releasing in finally keeps the lock usable even if storage or logout throws.
            _refreshLock.Release();
        }
    }

    public async Task Logout()
    {
        await Task.Run(() =>
        {
            ((ApiAuthenticationStateProvider)_authenticationStateProvider).MarkUserAsLoggedOut();
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// grant_type is password unless a non-empty refresh token is given; client_id and
    /// client_secret come from top-level configuration keys.
    /// </summary>
    private FormUrlEncodedContent GetTokenContent(string userLogin = null, string userPassword = null, string refreshToken = null)
    {
        var content = new Dictionary<string, string>
        {
            { "grant_type", string.IsNullOrEmpty(refreshToken) ? "password" : "refresh_token"},
            { "client_secret", _config.GetValue<string>("client_secret") },
            { "client_id", _config.GetValue<string>("client_id") }
        };
        // Username and password are sent only when no refresh token is passed; otherwise only the
        // refresh token is added.
        if (refreshToken == null)
        {
            content.Add("username", userLogin);
            content.Add("password", userPassword);
        }
        else
        {
            content.Add("refresh_token", refreshToken);
        }
        return new FormUrlEncodedContent(content);
    }

    private async Task<LoginResult> CallOauth(FormUrlEncodedContent encodedContent)
    {
        // The factory returns a new HttpClient on each call, so the timeout set here affects only
        // this request.
        var httpClient = _httpClientFactory.CreateClient("rennetiaApi");
        httpClient.Timeout = TimeSpan.FromSeconds(15);        // important it is PER REQUEST
        HttpResponseMessage response = null;
        try
        {
            _logger.LogDebug("CallOauth request");
            response = await httpClient.PostAsync("oauth/v2/token", encodedContent).ConfigureAwait(false);

            // Both 200 and 400 bodies are parsed, so a rejected login still returns the server's
            // error fields; any other status falls through to null.
            if (response.StatusCode is System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.BadRequest)
            {
                string serverResult = await response.Content.ReadAsStringAsync();
                _logger.LogDebug($"CallOauth response: {response.StatusCode}");

                LoginResult loginResult = JsonSerializer.Deserialize<LoginResult>(serverResult, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    loginResult.Successful = true;
                    // Example: expires_in 3600 received at 10:00 gives ExpireOn 11:00 local time.
                    loginResult.ExpireOn = DateTime.Now.AddSeconds(loginResult.expires_in);
                }
                else
                {
                    loginResult.Successful = false;
                    _logger.LogError("Error on CallOauth, msg: " + response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), response);
                }
                return loginResult;
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error on CallOauth, msg: " + e.Message, response);
        }

        // A timeout throws and is caught above, so it also ends here with null.
        return null;
    }
}
