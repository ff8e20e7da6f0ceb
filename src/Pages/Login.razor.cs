/*
 * A login screen for signing in with an NFC card, drawn by hand in BuildRenderTree. A card UID
 * from the reader is placed in the login model and sent to the auth service, and a successful
 * login navigates to the root page. The screen also offers a reader reset button and a manual
 * three-step data sync that shows its progress in an overlay; the user can cancel the sync, and
 * losing the network cancels it too. A live clock and an offline badge are also shown. All screen
 * state lives in private fields that BuildRenderTree reads, and code on reader events, timers and
 * background work re-renders through InvokeAsync(StateHasChanged). OnInitialized subscribes to the
 * reader and network events and the first render starts the clock, and Dispose undoes both and
 * cancels every token source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Threading;
using TimeTracking.Helpers;
using TimeTracking.Services;
using TimeTracking.Model;

namespace TimeTracking.Pages
{
    [Route("/login")]
    public class Login : ComponentBase, IDisposable
    {
        // Zmienna prywatna dla kontroli widoczności błędów
        private bool ShowErrors = false;

        /// <summary>
        /// Its Email property holds the scanned card UID, not an address: HandleCardRead writes the
        /// UID here, and it is cleared after a failed login and before a reader reset.
        /// </summary>
        private LoginModel loginModel = new LoginModel();

        /// <summary>
        /// Text of the error box, shown only while ShowErrors is true; reader errors, failed
        /// logins, reset failures and sync failures all write it.
        /// </summary>
        private string Error = "";

        [Inject]
        private AppStateEventHelper appStateEventHelper { get; set; }

        [Inject]
        private WorkingTimeService WorkingTimeService { get; set; }

        [Inject]
        private TaskService TaskService { get; set; }

        [Inject]
        private UserProfileService UserProfileService { get; set; }

        [Inject]
        private ILogger<Login> Logger { get; set; }

        /// <summary>
        /// Source of the OnCardRead, OnError and OnReset events and of the
        /// Reset/StartListening/StopListening calls on the serial port.
        /// </summary>
        [Inject]
        private ICardReader CardReader { get; set; }

        [Inject]
        private NavigationManager NavigationManager { get; set; }

        [Inject]
        private IAuthService AuthService { get; set; }

        /// <summary>
        /// Starts with the "active" modifier, but OnInitialized drops it before the first render;
        /// HandleLogin adds it only for the length of a login attempt.
        /// </summary>
        private string cardIconContainerClass = "card-icon-container active";
        /// <summary>
        /// Status line inside the sync overlay, updated as each step starts and when the sync ends.
        /// </summary>
        private string syncMessage = "";
        /// <summary>
        /// Footer message from the last sync action; SetLastSyncActionMessageAsync sets it and a
        /// 10-second timer clears it, and the footer shows it only when it is not blank.
        /// </summary>
        private string lastSyncActionMessage = "";
        /// <summary>
        /// True from the start of a reader reset until OnReset arrives, the reset fails, or the
        /// 5-second fallback clears it; while true, both footer buttons are disabled.
        /// </summary>
        private bool isResetting = false;
        /// <summary>
        /// Counts reset attempts so that a reset's 5-second fallback can tell whether a newer reset
        /// has begun since.
        /// </summary>
        private int resetCount;
        /// <summary>
        /// Guards against overlapping syncs and makes card reads and logins be ignored while a sync
        /// runs; it also decides whether the overlay is drawn.
        /// </summary>
        private bool isManualSyncInProgress = false;
        /// <summary>
        /// Set once the user presses cancel, so the cancel button disables itself and reads
        /// "Przerywanie..." until the sync ends.
        /// </summary>
        private bool isManualSyncCancelRequested = false;
        /// <summary>
        /// Token for the current manual sync; RefreshData and its finally block replace it with a
        /// fresh one, so a cancel only affects the run it was issued for.
        /// </summary>
        private System.Threading.CancellationTokenSource syncCts = new();
        /// <summary>
        /// Holds the pending hide timer of the footer message; each new message cancels and
        /// replaces it.
        /// </summary>
        private System.Threading.CancellationTokenSource actionMessageHideCts = new();
        /// <summary>
        /// Stops the once-a-second clock loop; OnAfterRenderAsync creates a new one on the first
        /// render and Dispose cancels it.
        /// </summary>
        private System.Threading.CancellationTokenSource clockCts = new();
        /// <summary>
        /// Fixed culture for the date and time text, so the clock reads the same whatever the
        /// host's culture is.
        /// </summary>
        private readonly CultureInfo polishCulture = CultureInfo.GetCultureInfo("pl-PL");
        private string formattedDate = string.Empty;
        private string formattedTime = string.Empty;

        /// <summary>
        /// The order of this list is the order in which the overlay lists the steps, and each Key
        /// must equal the stepKey that RefreshData passes to RunSyncStepAsync, because SetStepState
        /// finds steps by Key.
        /// </summary>
        private readonly List<SyncStep> syncSteps = new()
        {
            new SyncStep { Key = "users", Name = "Użytkownicy" },
            new SyncStep { Key = "tasks", Name = "Zadania" },
            new SyncStep { Key = "working-times", Name = "Czasy pracy" }
        };

        /// <summary>
        /// One row of the sync overlay; State is reset to Pending at the start of each sync and
        /// changed as its step runs.
        /// </summary>
        private sealed class SyncStep
        {
            public string Key { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public SyncStepState State { get; set; } = SyncStepState.Pending;
        }

        /// <summary>
        /// Life cycle of a sync step; GetSyncStepStateText and GetSyncStepCssClass turn each value
        /// into the label and CSS class of its row.
        /// </summary>
        private enum SyncStepState
        {
            Pending,
            InProgress,
            Completed,
            Failed,
            Canceled
        }

        /// <summary>
        /// Sequence numbers are fixed per call site, which lets the renderer match elements between
        /// renders; inside the step loop every item reuses 24–32, so rows are matched by their
        /// position.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Both the reset and refresh buttons use this, so neither can start while a reset or a
            // sync is running.
            var controlsDisabled = isResetting || isManualSyncInProgress;

            // Fixed markup that shows where to hold the card, with a polite live region for screen
            // readers.
            builder.AddMarkupContent(0, "<div class=\"nfc-reader-position-indicator\" role=\"status\" aria-live=\"polite\" title=\"Przylóż karte w tym miejscu\" aria-label=\"Przylóż karte w tym miejscu\"><svg width=\"100%\" height=\"100%\" viewBox=\"0 0 100 100\" aria-hidden=\"true\"><g fill=\"none\" stroke=\"currentColor\" stroke-linecap=\"butt\" stroke-linejoin=\"miter\"><path d=\"M16 28 Q50 3 84 28\" stroke-width=\"9\"></path>\r\n            <path d=\"M27 40 Q50 20 73 40\" stroke-width=\"8\"></path>\r\n            <path d=\"M37 52 Q50 40 63 52\" stroke-width=\"7\"></path></g>\r\n        <text x=\"50\" y=\"92\" text-anchor=\"middle\" fill=\"currentColor\" font-size=\"44\" font-weight=\"500\" font-family=\"Trebuchet MS, Arial, sans-serif\">NFC</text></svg></div>\r\n\r\n");

            // Główna część ekranu: ikona karty, błędy i okno synchronizacji
            builder.OpenElement(1, "div");
            // The card icon box below takes cardIconContainerClass, so a login attempt shows up as
            // the "active" style.
            builder.AddAttribute(2, "class", "body-container");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "login-card-view");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", cardIconContainerClass);
            builder.AddMarkupContent(7, "<div class=\"icon-bg\"><svg width=\"100%\" height=\"100%\" viewBox=\"0 0 945 415\"><path d=\"M126.69,373.183C35.908,282.181 35.908,132.663 126.69,41.66L85.323,0C-28.441,113.799 -28.441,301.045 85.323,414.843L126.69,373.183ZM818.213,41.66C908.995,132.663 908.995,282.181 818.213,373.183L859.58,414.843C973.345,301.045 973.345,113.799 859.58,0L818.213,41.66ZM167.764,83.027C134.722,116.032 116.137,160.866 116.137,207.568C116.137,254.27 134.722,299.105 167.764,332.109L209.424,290.742C187.307,268.728 174.859,238.775 174.859,207.568C174.859,176.362 187.307,146.409 209.424,124.394L167.764,83.027ZM777.139,331.816C810.181,298.811 828.767,253.977 828.767,207.275C828.767,160.573 810.181,115.739 777.139,82.734L735.479,124.101C757.597,146.116 770.044,176.069 770.044,207.275C770.044,238.482 757.597,268.434 735.479,290.449L777.139,331.816Z\"></path></svg></div>\r\n            ");
            builder.AddMarkupContent(8, "<div class=\"icon-card\"><svg width=\"100%\" height=\"100%\" viewBox=\"0 0 386 289\"><g><g transform=\"matrix(9.62726,0,0,9.62726,-115.527,-182.918)\"><path d=\"M52,45C52,47.209 50.209,49 48,49L16,49C13.791,49 12,47.209 12,45L12,25C12,22.791 13.791,21 16,21L48,21C50.209,21 52,22.791 52,25L52,45Z\"></path></g>\r\n                        <g transform=\"matrix(9.62726,0,0,9.62726,-115.527,-182.918)\"><path d=\"M52,43C52,45.209 50.209,47 48,47L16,47C13.791,47 12,45.209 12,43L12,23C12,20.791 13.791,19 16,19L48,19C50.209,19 52,20.791 52,23L52,43Z\"></path></g>\r\n                        <path d=\"M150.952,201.319L157.34,203.344C156.361,206.906 154.732,209.551 152.454,211.28C150.176,213.009 147.286,213.873 143.784,213.873C139.451,213.873 135.889,212.393 133.099,209.432C130.309,206.472 128.914,202.424 128.914,197.289C128.914,191.858 130.316,187.64 133.121,184.634C135.926,181.629 139.614,180.127 144.185,180.127C148.177,180.127 151.419,181.307 153.912,183.666C155.396,185.061 156.509,187.065 157.251,189.676L150.729,191.235C150.343,189.543 149.538,188.207 148.314,187.228C147.09,186.248 145.602,185.759 143.851,185.759C141.432,185.759 139.469,186.627 137.963,188.363C136.457,190.099 135.703,192.912 135.703,196.8C135.703,200.925 136.445,203.864 137.929,205.615C139.414,207.366 141.343,208.242 143.717,208.242C145.468,208.242 146.975,207.685 148.236,206.572C149.497,205.459 150.403,203.708 150.952,201.319ZM228.818,180.683L240.861,180.683C243.577,180.683 245.647,180.891 247.072,181.307C248.986,181.87 250.626,182.872 251.991,184.312C253.357,185.751 254.395,187.513 255.108,189.599C255.82,191.684 256.176,194.255 256.176,197.312C256.176,199.998 255.842,202.313 255.175,204.257C254.358,206.631 253.193,208.553 251.68,210.022C250.537,211.135 248.994,212.004 247.05,212.627C245.595,213.087 243.651,213.317 241.217,213.317L228.818,213.317L228.818,180.683ZM195.94,213.317L195.94,180.683L209.808,180.683C213.296,180.683 215.829,180.976 217.41,181.563C218.99,182.149 220.256,183.191 221.205,184.69C222.155,186.189 222.63,187.903 222.63,189.832C222.63,192.281 221.91,194.303 220.471,195.898C219.031,197.494 216.879,198.499 214.015,198.914C215.44,199.746 216.616,200.658 217.544,201.652C218.471,202.647 219.721,204.413 221.294,206.95L225.279,213.317L217.399,213.317L212.635,206.216C210.943,203.678 209.786,202.079 209.163,201.419C208.539,200.758 207.879,200.306 207.181,200.061C206.484,199.816 205.378,199.694 203.865,199.694L202.529,199.694L202.529,213.317L195.94,213.317ZM192.423,213.317L185.255,213.317L182.406,205.904L169.361,205.904L166.668,213.317L159.678,213.317L172.388,180.683L179.356,180.683L192.423,213.317ZM235.407,186.204L235.407,207.819L240.327,207.819C242.167,207.819 243.495,207.715 244.312,207.507C245.38,207.24 246.267,206.787 246.972,206.149C247.677,205.511 248.252,204.461 248.697,202.999C249.142,201.537 249.365,199.545 249.365,197.022C249.365,194.5 249.142,192.563 248.697,191.212C248.252,189.862 247.628,188.808 246.827,188.051C246.026,187.295 245.009,186.783 243.777,186.515C242.857,186.308 241.054,186.204 238.368,186.204L235.407,186.204ZM180.291,200.406L175.794,188.296L171.387,200.406L180.291,200.406ZM202.529,194.485L207.404,194.485C210.565,194.485 212.539,194.351 213.325,194.084C214.112,193.817 214.728,193.357 215.173,192.704C215.618,192.051 215.841,191.235 215.841,190.255C215.841,189.157 215.548,188.27 214.961,187.595C214.375,186.92 213.548,186.493 212.479,186.315C211.945,186.241 210.342,186.204 207.671,186.204L202.529,186.204L202.529,194.485ZM180.302,160.486L186.713,159.863C187.099,162.015 187.882,163.595 189.061,164.604C190.241,165.614 191.833,166.118 193.836,166.118C195.958,166.118 197.557,165.669 198.633,164.771C199.709,163.874 200.247,162.824 200.247,161.622C200.247,160.85 200.021,160.193 199.568,159.652C199.116,159.11 198.325,158.639 197.198,158.238C196.426,157.971 194.667,157.496 191.922,156.813C188.39,155.938 185.912,154.862 184.487,153.586C182.484,151.79 181.482,149.601 181.482,147.019C181.482,145.357 181.953,143.802 182.895,142.355C183.838,140.908 185.196,139.806 186.969,139.05C188.742,138.293 190.883,137.914 193.391,137.914C197.487,137.914 200.57,138.812 202.64,140.608C204.71,142.403 205.797,144.8 205.901,147.798L199.312,148.087C199.03,146.41 198.426,145.205 197.498,144.47C196.571,143.735 195.179,143.368 193.324,143.368C191.41,143.368 189.911,143.761 188.828,144.548C188.13,145.052 187.781,145.728 187.781,146.574C187.781,147.345 188.108,148.006 188.761,148.555C189.592,149.252 191.61,149.979 194.816,150.736C198.021,151.493 200.392,152.276 201.928,153.085C203.464,153.894 204.666,154.999 205.534,156.402C206.402,157.804 206.836,159.537 206.836,161.599C206.836,163.469 206.317,165.22 205.278,166.853C204.239,168.485 202.77,169.698 200.871,170.492C198.971,171.286 196.604,171.683 193.769,171.683C189.644,171.683 186.476,170.73 184.264,168.823C182.053,166.916 180.732,164.137 180.302,160.486ZM149.004,138.471L155.593,138.471L155.593,156.146C155.593,158.95 155.675,160.768 155.838,161.599C156.12,162.935 156.791,164.007 157.852,164.816C158.914,165.625 160.364,166.029 162.204,166.029C164.074,166.029 165.484,165.647 166.434,164.883C167.384,164.118 167.955,163.18 168.148,162.067C168.341,160.954 168.437,159.106 168.437,156.524L168.437,138.471L175.026,138.471L175.026,155.611C175.026,159.529 174.848,162.297 174.492,163.914C174.136,165.532 173.479,166.897 172.522,168.01C171.565,169.123 170.285,170.01 168.682,170.67C167.079,171.331 164.987,171.661 162.405,171.661C159.288,171.661 156.925,171.301 155.315,170.581C153.705,169.862 152.432,168.927 151.497,167.777C150.562,166.626 149.946,165.421 149.65,164.159C149.219,162.289 149.004,159.529 149.004,155.878L149.004,138.471ZM212.379,171.104L212.379,138.471L236.576,138.471L236.576,143.991L218.968,143.991L218.968,151.226L235.352,151.226L235.352,156.724L218.968,156.724L218.968,165.606L237.199,165.606L237.199,171.104L212.379,171.104Z\"></path>\r\n                        <g transform=\"matrix(1.00742,0,0,1,-838.202,-882.371)\"><rect x=\"832.368\" y=\"934.178\" width=\"381.936\" height=\"53.259\"></rect></g></g></svg></div>");
            builder.CloseElement();
            builder.CloseElement();

            // The error box is drawn only while ShowErrors is true; the Error text is kept even
            // after it is hidden.
            if (ShowErrors)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "error-message");
                builder.AddContent(11, Error);
                builder.CloseElement();
            }

            // The overlay exists only during a manual sync and is rebuilt on each render from
            // syncMessage and the state of each step.
            if (isManualSyncInProgress)
            {
                builder.OpenElement(12, "div");
                builder.AddAttribute(13, "class", "login-sync-overlay");
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "login-sync-dialog");
                builder.AddMarkupContent(16, "<div class=\"login-sync-spinner\" aria-hidden=\"true\"></div>\r\n                ");
                builder.AddMarkupContent(17, "<div class=\"login-sync-title\">Trwa aktualizacja danych</div>\r\n                ");

                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "login-sync-message");
                builder.AddContent(20, syncMessage);
                builder.CloseElement();
                builder.AddMarkupContent(21, "\r\n\r\n                ");

                builder.OpenElement(22, "ul");
                builder.AddAttribute(23, "class", "login-sync-steps");
                // Each row's CSS class and label are worked out from the step's current State, so
                // changing State and re-rendering is enough to update the list.
                foreach (var step in syncSteps)
                {
                    builder.OpenElement(24, "li");
                    builder.AddAttribute(25, "class", GetSyncStepCssClass(step.State));

                    builder.OpenElement(26, "span");
                    builder.AddAttribute(27, "class", "sync-step-name");
                    builder.AddContent(28, step.Name);
                    builder.CloseElement();
                    builder.AddMarkupContent(29, "\r\n                            ");

                    builder.OpenElement(30, "span");
                    builder.AddAttribute(31, "class", "sync-step-state");
                    builder.AddContent(32, GetSyncStepStateText(step.State));
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(33, "\r\n\r\n                ");

                // Cancel goes through CancelManualSync, which only asks for cancellation; the
                // overlay stays open until RefreshData's finally block clears
                // isManualSyncInProgress.
                builder.OpenElement(34, "button");
                builder.AddAttribute(35, "class", "btn login-sync-cancel-button");
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelManualSync));
                // Disabled after the first press so that repeated clicks do not issue more cancel
                // requests.
                builder.AddAttribute(37, "disabled", isManualSyncCancelRequested);
                builder.AddContent(38, isManualSyncCancelRequested ? "Przerywanie..." : "Przerwij");
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n\r\n");

            // Stopka: przyciski, status sieci, zegar i logo
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "footer-container");

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "left-column");

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "login-action-buttons");

            // The reset button is disabled while controlsDisabled is true, and ResetCardReader
            // also refuses to start a second reset.
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "class", "btn card-button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetCardReader));
            builder.AddAttribute(50, "disabled", controlsDisabled);
            builder.AddAttribute(51, "title", "Reset czytnika kart");
            builder.AddMarkupContent(52, "<svg width=\"100%\" height=\"100%\" viewBox=\"0 0 157 138\"><g><path d=\"M54.175,40.865L53.803,52.175C53.733,54.313 54.909,56.298 56.818,57.264L79.871,68.921C79.871,68.921 81.326,100.152 81.326,100.152C81.391,101.542 81.98,102.855 82.975,103.828L94.273,114.874L49.356,136.529C42.269,139.773 33.893,136.656 30.649,129.569L1.283,65.4C-1.96,58.313 1.156,49.937 8.244,46.693L51.845,26.74L54.175,40.865ZM65.421,33.563L68.888,15.535L118.699,0.591C126.169,-1.634 134.03,2.618 136.255,10.088L156.402,77.72C158.627,85.19 154.375,93.051 146.905,95.276L111.274,106.628L111.295,106.667L104.811,109.793L92.213,97.477C92.213,97.477 90.71,65.205 90.71,65.205C90.617,63.225 89.466,61.447 87.697,60.553L64.912,49.03L65.421,33.563Z\"></path>\r\n                        <path d=\"M53.749,52.596L54.012,46.629L3.426,69.779L11.549,87.529L66.754,62.265L60.819,59.272L56.96,57.44L55.135,56.102L54.057,54.321L53.749,52.596ZM136.36,10.635L65.871,31.69L65.499,33.552L64.879,48.926L69.216,51.063L141.947,29.339L136.36,10.635Z\"></path></g></svg>");
            builder.CloseElement();
            builder.AddMarkupContent(53, "\r\n\r\n            ");

            // Refresh starts on pointer release (onpointerup), not on a click, and goes through
            // StartManualRefresh into RefreshData.
            builder.OpenElement(54, "button");
            builder.AddAttribute(55, "class", "btn card-button refresh-button");
            builder.AddAttribute(56, "type", "button");
            builder.AddAttribute(57, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, StartManualRefresh));
            builder.AddAttribute(58, "disabled", controlsDisabled);
            builder.AddAttribute(59, "title", "Odśwież dane");
            builder.AddMarkupContent(60, "<svg width=\"100%\" height=\"100%\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><g><path fill=\"currentColor\" d=\"M12 4a8 8 0 0 1 7.04 4.2l-1.72 1A6 6 0 0 0 12 6a6 6 0 0 0-5.58 3.8L9 12H3V6l1.93 1.93A8 8 0 0 1 12 4z\"></path>\r\n                        <path fill=\"currentColor\" d=\"M21 12v6l-1.93-1.93A8 8 0 0 1 4.96 15.8l1.72-1A6 6 0 0 0 12 18a6 6 0 0 0 5.58-3.8L15 12h6z\"></path></g></svg>");
            builder.CloseElement();

            // The offline badge follows appStateEventHelper.IsNetworkAvailable and is redrawn when
            // OnNetworkAvailabilityChanged asks for a render.
            if (!appStateEventHelper.IsNetworkAvailable)
            {
                builder.AddMarkupContent(61, "<div class=\"network-status-offline\" role=\"status\" aria-live=\"polite\" title=\"Brak sieci\"><svg width=\"100%\" height=\"100%\" viewBox=\"0 0 24 24\" aria-hidden=\"true\"><g fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M5.7 9.7a10 10 0 0 1 12.6 0\"></path>\r\n                            <path d=\"M8.9 12.9a5.5 5.5 0 0 1 6.2 0\"></path>\r\n                            <path d=\"M12 17.3h.01\"></path>\r\n                            <path d=\"M3 3l18 18\"></path></g></svg>\r\n                    <span>Brak sieci</span></div>");
            }

            builder.CloseElement();

            // A blank message hides the element, which is how the 10-second hide timer removes it.
            if (!string.IsNullOrWhiteSpace(lastSyncActionMessage))
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "login-sync-inline-message");
                builder.AddContent(64, lastSyncActionMessage);
                builder.CloseElement();
            }

            // Shows the date and time strings that UpdateClockFields fills in; the clock loop
            // refreshes them every second.
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "timer-container");
            builder.AddAttribute(67, "role", "status");
            builder.AddAttribute(68, "aria-live", "polite");
            builder.AddAttribute(69, "aria-label", "Aktualna data i godzina");

            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "date");
            builder.AddContent(72, formattedDate);
            builder.CloseElement();
            builder.AddMarkupContent(73, "\r\n            ");

            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "time");
            builder.AddContent(76, formattedTime);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(77, "\r\n\r\n    ");
            // Static logo column on the right side of the footer.
            builder.AddMarkupContent(78, "<div class=\"right-column\"><div class=\"logo-container\"><img src=\"images/rennetia-logo.png\" alt></div></div>");
            builder.CloseElement();
        }

        /// <summary>
        /// Runs before the first render and sets up the login screen's starting state, its event
        /// subscriptions and a background reader reset.
        /// </summary>
        protected override void OnInitialized()
        {
            // Removes the "active" modifier from the field's starting value, so the card icon
            // starts out idle.
            cardIconContainerClass = $"card-icon-container";

            loginModel.Email = "";

            // Fills the clock fields now, so the first render shows a date and time before the
            // clock loop's first tick a second later.
            UpdateClockFields();

            base.OnInitialized();

            // Each of these subscriptions is removed in Dispose; without that, the reader and the
            // helper would keep calling into a disposed component.
            CardReader.OnCardRead += HandleCardRead;
            CardReader.OnError += HandleCardReaderError;
            CardReader.OnReset += HandleCardReaderReset;
            appStateEventHelper.OnNetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

            // AUTO-RESET NA STARCIE - wyczysci blokaday z poprzedniego uruchomienia
            // Uruchom asynchronicznie aby nie blokować UI
            Logger.LogInformation("🔄 Auto-reset czytnika przy inicjalizacji Login...");
            // Runs on a thread-pool thread, so the sleeps and the serial-port work do not hold up
            // initialization; the task is not awaited, and its failures are only logged.
            _ = Task.Run(() =>
            {
                try
                {
                    // Krótkie opóźnienie aby UI się zdążyło załadować
                    System.Threading.Thread.Sleep(100);

                    // Spróbuj automatycznego resetu
                    CardReader.Reset("COM1", 115200);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "❌ Auto-reset failed");
                    // Fallback: spróbuj normalnego StartListening
                    try
                    {
                        // If Reset throws, the code falls back to stopping the listener, waiting
                        // 200 ms and starting it again on the same port and rate.
                        CardReader.StopListening();
                        System.Threading.Thread.Sleep(200);
                        CardReader.StartListening("COM1", 115200);
                    }
                    catch (Exception fallbackEx)
                    {
                        Logger.LogError(fallbackEx, "❌ Fallback StartListening failed");
                    }
                }
            });

            Logger.LogInformation("✅ Login.razor initialized - waiting for NFC card...");
        }

        /// <summary>
        /// Only the first render starts the clock, so later renders do not start more loops.
        /// </summary>
        protected override Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                // This replaces the token source made by the field initializer; Dispose cancels
                // whichever instance is current at that time.
                clockCts = new CancellationTokenSource();
                _ = RunClockLoopAsync(clockCts.Token);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Ticks once a second until the token is canceled; WaitForNextTickAsync then throws
        /// OperationCanceledException, which is caught so that the loop ends quietly.
        /// </summary>
        private async Task RunClockLoopAsync(CancellationToken token)
        {
            try
            {
                // The using disposes the timer when the loop ends, whether by cancellation or by
                // any other exit.
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

                // A tick that was missed while a render was still running is reported once, so the
                // loop never falls behind by more than one tick.
                while (await timer.WaitForNextTickAsync(token))
                {
                    UpdateClockFields();
                    // The loop does not run inside a UI event, so InvokeAsync puts the re-render
                    // on the component's dispatcher.
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Rebuilds both clock strings from the current local time in the pl-PL culture.
        /// </summary>
        private void UpdateClockFields()
        {
            var now = DateTime.Now;
            // ToTitleCase capitalises the first letter of each word, so the culture's weekday and
            // month names start with a capital letter while the numbers stay as they are.
            formattedDate = polishCulture.TextInfo.ToTitleCase(now.ToString("dddd, dd MMMM yyyy", polishCulture));
            formattedTime = now.ToString("HH:mm:ss", polishCulture);
        }

        // Obsługa odczytu karty
        private void HandleCardRead(string cardUID)
        {
            // A card read during a manual sync is dropped, not queued; the user has to hold the
            // card to the reader again once the sync has ended.
            if (isManualSyncInProgress)
            {
                Logger.LogInformation("Card read ignored because manual sync is in progress");
                return;
            }

            // The reader may raise this event on any thread, so the model update and login run
            // through InvokeAsync on the component's dispatcher; the returned task is discarded.
            _ = InvokeAsync(async () =>
            {
                Logger.LogInformation("🔵 Card read: {CardUID}", cardUID);
                // The UID is passed to AuthService in the Email property; HandleLogin reads it
                // from there.
                loginModel.Email = cardUID;
                await HandleLogin();
            });
        }

        // Obsługa błędów czytnika
        private async void HandleCardReaderError(string errorMessage)
        {
            // An async void event handler: the reader gets no task to wait for, and the 5-second
            // hide below runs after the handler has returned.
            await InvokeAsync(async () =>
            {
                // Sprawdź, czy to błąd portu niedostępnego
                if (errorMessage.Contains("Could not find file") || errorMessage.Contains("nie istnieje"))
                {
                    // This message is chosen when the reader's error text contains either of the
                    // two missing-file or missing-port phrases checked above.
                    Error = $"⚠️ Czytnik kart nie jest podłączony. Sprawdź połączenie USB.";
                }
                else if (errorMessage.Contains("używany"))
                {
                    // Chosen when the text contains "używany", which the reader reports when the
                    // port is already in use.
                    Error = $"⚠️ Czytnik jest zajęty. Zamknij inne programy używające portu COM.";
                }
                else
                {
                    // Any other error shows the reader's own message after a generic prefix.
                    Error = $"⚠️ Problem z czytnikiem: {errorMessage}";
                }

                // The box is shown at once, and the render just below is needed because this runs
                // outside a UI event.
                ShowErrors = true;
                Logger.LogError("❌ CardReader error: {ErrorMessage}", errorMessage);
                StateHasChanged();

                // Ukryj błąd po 5 sekundach; a newer message shown meanwhile stays on screen.
                var shownError = Error;
                // Example: error A at 0 s and error B at 3 s; at 5 s the first handler sees Error
                // == B, not A, and leaves the box shown, and at 8 s the second handler hides it.
                await Task.Delay(5000);
                // The comparison uses the exact text, so a repeat of the same error within 5
                // seconds is hidden at the first one's deadline.
                if (Error == shownError)
                    ShowErrors = false;
                StateHasChanged();
            });
        }

        // Called when CardReader successfully resets
        private void HandleCardReaderReset()
        {
            // Raised by the reader when a reset has finished; it ends the isResetting state early,
            // before the 5-second fallback in ResetCardReader.
            _ = InvokeAsync(() =>
            {
                // Setting this to false enables the reset and refresh buttons again on the next
                // render.
                isResetting = false;
                Logger.LogInformation("✅ Czytnik NFC zresetowany pomyślnie!");
                StateHasChanged();
            });
        }

        // Called when user clicks Reset Button
        private async Task ResetCardReader()
        {
            // Together with the disabled button, this guard allows only one reset at a time.
            if (isResetting) return; // Prevent multiple simultaneous resets

            isResetting = true;
            // This call's own number; the fallback below acts only if no newer reset has taken
            // this number's place.
            var reset = ++resetCount;
            // Old errors and a half-entered card UID are cleared so that the screen starts clean
            // after the reset.
            ShowErrors = false;
            loginModel.Email = "";
            StateHasChanged();

            Logger.LogInformation("🔄 Użytkownik zainicjował reset czytnika NFC...");

            // Reset w osobnym wątku, aby UI nie blokował się
            await Task.Run(() =>
            {
                try
                {
                    // Reset blocks inside Task.Run, and success is reported through the OnReset
                    // event rather than by returning.
                    CardReader.Reset("COM1", 115200);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "❌ Błąd podczas resetu czytnika");
                    // The catch runs on a thread-pool thread, so the error display and the
                    // clearing of isResetting go through InvokeAsync.
                    _ = InvokeAsync(() =>
                    {
                        Error = $"Błąd resetu czytnika: {ex.Message}";
                        ShowErrors = true;
                        isResetting = false;
                        StateHasChanged();
                    });
                }
            });

            // Fallback: jeśli nie otrzyma OnReset event w 5 sekund, ustaw flag na false
            await Task.Delay(5000);
            // Covers a reader that never raises OnReset. Without this, both buttons would stay
            // disabled for good. If the event arrived in time, the flag is already false and
            // nothing happens here, nor when a later reset has begun since.
            if (isResetting && reset == resetCount)
            {
                // Example: reset 1 at 0 s, OnReset at 1 s, reset 2 at 2 s makes resetCount 2; at 5
                // s reset 1 sees 1 ≠ 2 and does nothing, and reset 2 decides on its own at 7 s.
                Logger.LogWarning("⚠️ OnReset event nie został wywołany w ciągu 5 sekund");
                isResetting = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        // Obsługa logowania
        private async Task HandleLogin()
        {
            // A login that reaches this point during a sync is skipped, in addition to the guard
            // in HandleCardRead.
            if (isManualSyncInProgress)
            {
                return;
            }

            Logger.LogInformation("🔑 Attempting login...");
            ShowErrors = false;
            // Shows the card icon in its active style for the length of the login call.
            cardIconContainerClass = $"card-icon-container active";
            await InvokeAsync(StateHasChanged);

            // A non-null result counts as success; null is treated as an unknown card.
            var result = await AuthService.Login(loginModel);

            // A short pause after the auth call, so the active style stays visible for at least
            // 250 ms before the page changes.
            await Task.Delay(250);

            if (result != null)
            {
                Logger.LogInformation("✅ Login successful for: {Email}", loginModel.Email);
                // forceLoad and replace are both false, so the app navigates to "/" without a full
                // reload and adds a history entry.
                NavigationManager.NavigateTo("/", false, false);
            }
            else
            {
                Logger.LogWarning("❌ Login failed for: {Email}", loginModel.Email);
                // On failure the UID is cleared so that the next card read starts from an empty
                // model.
                ShowErrors = true;
                Error = "Nieprawidłowy numer karty. Spróbuj ponownie.";
                loginModel.Email = "";
            }

            // The icon goes back to idle after both outcomes; after a successful navigation this
            // render only affects a component that is about to leave the page.
            cardIconContainerClass = $"card-icon-container";
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Runs the three sync steps in order (users, tasks, working times) and stops at the first
        /// one that fails or is canceled. The outcome is reported in the overlay, the footer
        /// message and, for errors, the error box.
        /// </summary>
        private async Task RefreshData()
        {
            Logger.LogInformation("RefreshData invoked from login UI");

            // Re-entry guard; the refresh button is also disabled during a sync, but this covers
            // calls that get past it.
            if (isManualSyncInProgress)
            {
                return;
            }

            // Setting this first makes card reads and logins ignored, and brings up the overlay on
            // the next render.
            isManualSyncInProgress = true;
            isManualSyncCancelRequested = false;
            ShowErrors = false;
            Error = "";
            syncMessage = "Przygotowanie synchronizacji...";
            // All step rows go back to Pending, so the overlay does not show results from the
            // previous run.
            ResetSyncSteps();

            // A fresh token source for this run, so any cancel from an earlier run cannot cancel
            // it.
            syncCts.Dispose();
            syncCts = new CancellationTokenSource();

            // The footer message is set before the try, so it appears even if the first step fails
            // at once.
            await SetLastSyncActionMessageAsync("Rozpoczynam aktualizację...");

            await InvokeAsync(StateHasChanged);

            try
            {
                // Set when the users step fails while the network is up; the run then carries on
                // with local users and ends as a partial success.
                var usersSyncFailedButContinued = false;

                await RunSyncStepAsync("users", "Aktualizacja użytkowników...", async () =>
                {
                    // This call is given no token, so a cancel during this step only takes effect
                    // after the call returns, when RunSyncStepAsync checks the token.
                    var usersSynced = await UserProfileService.GetUsersFromServer();
                    if (!usersSynced)
                    {
                        // A false result while offline is turned into a cancellation, so the catch
                        // below reports it as a network error rather than a user cancel.
                        if (!appStateEventHelper.IsNetworkAvailable)
                        {
                            // The exception carries syncCts.Token; the catch block below does not
                            // look at the token, only at the network state.
                            throw new OperationCanceledException(syncCts.Token);
                        }

                        // With the network up, the step still counts as Completed, and the partial
                        // result is reported once all steps have finished.
                        usersSyncFailedButContinued = true;
                        Logger.LogWarning("Users sync returned false while network is available. Continuing manual sync using cached users.");
                    }
                }, syncCts.Token);

                // RunSyncStepAsync checks the token before this step, so a cancel requested during
                // the users step stops the run here.
                await RunSyncStepAsync("tasks", "Aktualizacja zadań...", async () =>
                {
                    // WaitAsync limits the wait to 90 seconds, which ends in a TimeoutException,
                    // and ends it earlier with OperationCanceledException when syncCts is
                    // canceled.
                    await TaskService
                        .GetTasksAsync(true)
                        .WaitAsync(TimeSpan.FromSeconds(90), syncCts.Token);
                }, syncCts.Token);

                // Working-time sync runs last, after the users and tasks steps have finished.
                await RunSyncStepAsync("working-times", "Aktualizacja czasów pracy...", async () =>
                {
                    await WorkingTimeService
                        .BackgroundTimeSynchronizerAsync()
                        .WaitAsync(TimeSpan.FromSeconds(90), syncCts.Token);
                }, syncCts.Token);

                // The three steps have all finished here; the partial flag only changes the
                // wording of the footer message and the log level.
                if (usersSyncFailedButContinued)
                {
                    syncMessage = "Synchronizacja zakończona częściowo.";
                    await SetLastSyncActionMessageAsync("⚠️ Użytkownicy nie zostali odświeżeni, użyto danych lokalnych.");
                    Logger.LogWarning("Manual sync on login screen completed partially (users refresh failed, continued with cached users)");
                }
                else
                {
                    syncMessage = "Synchronizacja zakończona.";
                    await SetLastSyncActionMessageAsync("Aktualizacja zakończona pomyślnie.");
                    Logger.LogInformation("Manual sync on login screen completed successfully");
                }

                // The 600 ms pause keeps the overlay open so its final step states can be seen
                // before the finally block closes it.
                await Task.Delay(600);
            }
            catch (OperationCanceledException)
            {
                // Rows still Pending or InProgress become Canceled; the step that was running has
                // already been marked Canceled by RunSyncStepAsync.
                MarkPendingStepsAsCanceled();
                syncMessage = "Synchronizacja została przerwana.";

                // The network state at this moment decides the wording, so a user cancel made
                // while offline is reported as a network error.
                if (!appStateEventHelper.IsNetworkAvailable)
                {
                    await SetLastSyncActionMessageAsync("❌ Błąd sieci. Sprawdź połączenie i spróbuj ponownie.");
                    Logger.LogWarning("Manual sync on login screen was canceled due to network error");
                }
                else
                {
                    await SetLastSyncActionMessageAsync("Aktualizacja przerwana przez użytkownika.");
                    Logger.LogInformation("Manual sync on login screen was canceled by user");
                }

                await Task.Delay(600);
            }
            catch (TimeoutException ex)
            {
                // Timeouts get their own error text; the overlay closes without the 600 ms pause,
                // and later steps stay Pending in the step list.
                ShowErrors = true;
                Error = "Synchronizacja została przerwana z powodu problemów z siecią (timeout). Spróbuj ponownie.";
                syncMessage = "Synchronizacja zakończona z błędem.";
                await SetLastSyncActionMessageAsync("Aktualizacja nie powiodła się (timeout).");
                // RunSyncStepAsync has already set the failing step to Failed, so this only
                // changes a step that is still InProgress.
                MarkInProgressStepAsFailed();
                Logger.LogWarning(ex, "Manual sync timed out on login screen");
            }
            catch (Exception ex)
            {
                // Any other failure from a step ends up here, after RunSyncStepAsync has marked
                // that step Failed and rethrown.
                ShowErrors = true;
                Error = "Nie udało się zakończyć synchronizacji. Sprawdź połączenie i spróbuj ponownie.";
                syncMessage = "Synchronizacja zakończona z błędem.";
                await SetLastSyncActionMessageAsync("Aktualizacja nie powiodła się.");
                MarkInProgressStepAsFailed();
                Logger.LogWarning(ex, "Manual sync failed on login screen");
            }
            finally
            {
                // Clearing the flags closes the overlay and enables the buttons again on the
                // render below; this runs after every outcome.
                isManualSyncInProgress = false;
                isManualSyncCancelRequested = false;
                syncCts.Dispose();
                // Replaced again so that a network-loss cancel after the run ends cannot reach the
                // next run.
                syncCts = new CancellationTokenSource();
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Adapter that fits RefreshData to the pointer-event callback; the event arguments are not
        /// used.
        /// </summary>
        private async Task StartManualRefresh(PointerEventArgs _)
        {
            await RefreshData();
        }

        /// <summary>
        /// Runs whenever the helper reports a change in network availability; it may cancel a
        /// running sync and always asks for a re-render.
        /// </summary>
        private void OnNetworkAvailabilityChanged()
        {
            // Cancels only when the network is lost while a sync is running; getting the network
            // back does not restart a sync.
            if (!appStateEventHelper.IsNetworkAvailable && isManualSyncInProgress)
            {
                Logger.LogError("🌐 Network unavailable detected during manual sync - aborting");
                syncCts.Cancel();
            }

            // Re-rendering updates the offline badge; the call is not awaited, since the event may
            // come from any thread.
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Shows a footer message for 10 seconds, replacing any earlier one and its pending hide
        /// timer.
        /// </summary>
        private async Task SetLastSyncActionMessageAsync(string message)
        {
            // Cancelling first stops the earlier timer, so it cannot clear this new message.
            // Example: a message at 0 s and another at 4 s means the first timer stops and the
            // second clears at 14 s.
            actionMessageHideCts.Cancel();
            actionMessageHideCts.Dispose();

            lastSyncActionMessage = message;
            // Each message gets its own token source, kept in the field so that the next call can
            // cancel it.
            var cts = new CancellationTokenSource();
            actionMessageHideCts = cts;

            await InvokeAsync(StateHasChanged);
            // Not awaited, so the caller goes on while the 10-second timer runs.
            _ = HideLastSyncActionMessageAfterDelayAsync(cts.Token);
        }

        /// <summary>
        /// Clears the footer message after 10 seconds unless a newer message has cancelled this
        /// token first.
        /// </summary>
        private async Task HideLastSyncActionMessageAfterDelayAsync(CancellationToken token)
        {
            try
            {
                // A cancel during the delay throws OperationCanceledException, which the catch
                // below ignores, so a cancelled timer leaves the message as it is.
                await Task.Delay(TimeSpan.FromSeconds(10), token);
                if (!token.IsCancellationRequested)
                {
                    lastSyncActionMessage = string.Empty;
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Runs one sync step and keeps its row's state in step with the result: InProgress while
        /// it runs, then Completed, Canceled or Failed. Any exception is rethrown to RefreshData.
        /// </summary>
        private async Task RunSyncStepAsync(
            string stepKey,
            string stageMessage,
            Func<Task> action,
            System.Threading.CancellationToken token)
        {
            // If cancellation was already asked for, the step is not started and its row stays
            // Pending, to be marked Canceled by RefreshData's catch.
            token.ThrowIfCancellationRequested();

            SetStepState(stepKey, SyncStepState.InProgress);
            syncMessage = stageMessage;
            await InvokeAsync(StateHasChanged);

            try
            {
                // Whether a running action stops on cancel depends on the action itself; this
                // method only checks the token before and after it.
                await action();
                // This check catches a cancel made while the action was running, so a step that
                // finished after the cancel is marked Canceled rather than Completed.
                token.ThrowIfCancellationRequested();

                SetStepState(stepKey, SyncStepState.Completed);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is caught before the general catch so that it is marked Canceled,
                // not Failed.
                SetStepState(stepKey, SyncStepState.Canceled);
                throw;
            }
            catch
            {
                // The bare catch marks the step Failed for every other exception, timeouts
                // included, and then rethrows.
                SetStepState(stepKey, SyncStepState.Failed);
                throw;
            }
            finally
            {
                // Re-renders after every outcome, so the row's final state appears before the
                // exception reaches RefreshData.
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Asks the running sync to stop; the stop takes effect at the next token check or at the
        /// next wait that observes the token.
        /// </summary>
        private void CancelManualSync()
        {
            if (!isManualSyncInProgress)
            {
                return;
            }

            // Set before the cancel, so the button text and the message change on the render that
            // follows the click.
            isManualSyncCancelRequested = true;
            syncMessage = "Przerywanie... kończenie bieżącego kroku.";
            // Cancel has no effect once the run has ended, because finally has already put a new,
            // untouched source in syncCts.
            syncCts.Cancel();
            Logger.LogInformation("User requested manual sync cancellation on login screen");
        }

        /// <summary>
        /// Puts every step row back to Pending before a new run.
        /// </summary>
        private void ResetSyncSteps()
        {
            foreach (var step in syncSteps)
            {
                step.State = SyncStepState.Pending;
            }
        }

        /// <summary>
        /// Finds a row by its Key; an unknown key changes nothing and raises no error.
        /// </summary>
        private void SetStepState(string stepKey, SyncStepState state)
        {
            var step = syncSteps.FirstOrDefault(x => x.Key == stepKey);
            // With three rows in the list, a missing key simply returns here.
            if (step == null)
            {
                return;
            }

            step.State = state;
        }

        /// <summary>
        /// Used when a run is canceled, so that rows which did not finish show "przerwane" and not
        /// "oczekuje".
        /// </summary>
        private void MarkPendingStepsAsCanceled()
        {
            // Completed and Failed rows keep their state; only Pending and InProgress rows change.
            foreach (var step in syncSteps.Where(s => s.State == SyncStepState.Pending || s.State == SyncStepState.InProgress))
            {
                step.State = SyncStepState.Canceled;
            }
        }

        /// <summary>
        /// Marks the first InProgress row, if there is one, as Failed; with no such row it does
        /// nothing.
        /// </summary>
        private void MarkInProgressStepAsFailed()
        {
            var step = syncSteps.FirstOrDefault(s => s.State == SyncStepState.InProgress);
            if (step != null)
            {
                step.State = SyncStepState.Failed;
            }
        }

        /// <summary>
        /// Polish status label for a row; any value not listed falls back to the Pending text.
        /// </summary>
        private static string GetSyncStepStateText(SyncStepState state)
        {
            return state switch
            {
                SyncStepState.Pending => "oczekuje",
                SyncStepState.InProgress => "trwa",
                SyncStepState.Completed => "gotowe",
                SyncStepState.Failed => "błąd",
                SyncStepState.Canceled => "przerwane",
                _ => "oczekuje"
            };
        }

        /// <summary>
        /// CSS class for a row; Pending and any unlisted value get the plain "sync-step" class.
        /// </summary>
        private static string GetSyncStepCssClass(SyncStepState state)
        {
            return state switch
            {
                SyncStepState.InProgress => "sync-step in-progress",
                SyncStepState.Completed => "sync-step completed",
                SyncStepState.Failed => "sync-step failed",
                SyncStepState.Canceled => "sync-step canceled",
                _ => "sync-step"
            };
        }

        /// <summary>
        /// Unsubscribes from the reader and network events, stops the reader and cancels every
        /// timer and sync, so no callback re-renders this component after it is gone.
        /// </summary>
        public void Dispose()
        {
            Logger.LogInformation("🔴 Login.razor disposing...");

            // Unsubscribe from events
            CardReader.OnCardRead -= HandleCardRead;
            CardReader.OnError -= HandleCardReaderError;
            CardReader.OnReset -= HandleCardReaderReset;
            appStateEventHelper.OnNetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;

            // Stop listening for card reads
            CardReader.StopListening();
            // Cancelling here ends a running sync's waits, the clock loop and any pending footer
            // hide timer before their sources are disposed.
            syncCts.Cancel();
            syncCts.Dispose();
            actionMessageHideCts.Cancel();
            actionMessageHideCts.Dispose();
            clockCts.Cancel();
            clockCts.Dispose();

            Logger.LogInformation("✅ Login.razor disposed");
        }
    }
}
