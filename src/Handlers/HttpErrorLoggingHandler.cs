/*
 * Wraps each outgoing HTTP request, logs failures and reports whether the network can be reached
 * to the shared AppStateEventHelper. Any response that arrives, even one with an error status,
 * marks the network as available. An HttpRequestException, or a timeout not caused by the caller's
 * token, marks it unavailable. Every exception is logged and rethrown, so callers still see the
 * original failure.
 */
using Microsoft.Extensions.Logging;
using TimeTracking.Helpers;

namespace TimeTracking.Handlers
{
    public class HttpErrorLoggingHandler : DelegatingHandler
    {
        private readonly ILogger<HttpErrorLoggingHandler> _logger;
        private readonly AppStateEventHelper _appStateEventHelper;

        public HttpErrorLoggingHandler(ILogger<HttpErrorLoggingHandler> logger, AppStateEventHelper appStateEventHelper)
        {
            _logger = logger;
            _appStateEventHelper = appStateEventHelper;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try
            {
                var response = await base.SendAsync(request, cancellationToken);

                // Network check Success
                _appStateEventHelper.SetNetworkAvailabilityState(true);

                // A non-success status is only logged, and the response goes back to the caller
                // unchanged.
                if (!response.IsSuccessStatusCode)
                {

                    _logger.LogError(
                        "HTTP {Method} {Uri} failed with status {StatusCode}",
                        request.Method,
                        request.RequestUri,
                        (int)response.StatusCode);
                }

                return response;
            }
            catch (HttpRequestException ex)
            {
                // Network check Error
                _appStateEventHelper.SetNetworkAvailabilityState(false);
                _logger.LogError(ex,
                    "HTTP {Method} {Uri} failed with exception: {Message}",
                    request.Method,
                    request.RequestUri,
                    ex.Message);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
            catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // Network check Error
                _appStateEventHelper.SetNetworkAvailabilityState(false);
                // This is reached only when the caller's token was not cancelled, so a
                // TaskCanceledException here is treated as a timeout rather than a deliberate
                // cancel.
                _logger.LogError(ex,
                    "HTTP {Method} {Uri} timed out: {Message}",
                    request.Method,
                    request.RequestUri,
                    ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions, including a cancel by the caller, are logged without changing
                // the network state.
                _logger.LogError(ex,
                    "HTTP {Method} {Uri} failed with exception: {Message}",
                    request.Method,
                    request.RequestUri,
                    ex.Message);
                throw;
            }
        }
    }
}
