/*
 * Shows the auto-update screen. It is either an "up to date" message with an OK button that closes
 * the window, or a progress bar that follows the download and then switches to an installing
 * message. OnInitialized reads the current and new versions from UpdateProvider, picks which view
 * to render, and subscribes to the Electron auto-updater's progress and downloaded events. Those
 * events, and an update the provider already reports as downloaded, all lead to RunUpdate.
 * RunUpdate uses the updateStarted flag to ignore repeat calls. Dispose removes both event
 * handlers.
 */
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using TimeTracking.Providers;

namespace TimeTracking.Pages
{
    // Typ náš komponent a nastavíme jí URL cestu
    [Route("/UpdateMessage")]
    public class UpdateMessage : ComponentBase, IDisposable
    {
        // Injekce služby
        [Inject]
        private UpdateProvider updateProvider { get; set; }
        bool UpdateButtonEnable { get; set; } = true;
        string transferred { get; set; } = string.Empty;
        string bytesPerSecond { get; set; } = string.Empty;
        string progress { get; set; } = string.Empty;
        string total { get; set; } = string.Empty;

        private bool IsCurrentVersionUpToDate;

        /// <summary>
        /// Renders one of two layouts, chosen by IsCurrentVersionUpToDate. Each branch uses its own
        /// fixed range of sequence numbers (0–21 and 22–50), so Blazor's diffing can match elements
        /// between renders.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // IsCurrentVersionUpToDate is set only in OnInitialized, so a component stays in the
            // layout it first chose.
            if (IsCurrentVersionUpToDate)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "rennetia-timetraking-app-modal");
                __builder.OpenElement(2, "div");
                __builder.AddAttribute(3, "class", "text");
                __builder.AddMarkupContent(4, "<div class=\"logo\"><img src=\"images/logo.png\" alt style=\"width: 40vw;\"></div>\r\n            ");
                __builder.OpenElement(5, "div");
                __builder.AddAttribute(6, "class", "text");
                __builder.AddMarkupContent(7, "<div class=\"task\"><div class=\"number\">Your application is up to date.</div></div>\r\n                ");
                __builder.OpenElement(8, "div");
                __builder.AddAttribute(9, "class", "buttons");
                __builder.OpenElement(10, "div");
                __builder.AddAttribute(11, "class", "col center");
                __builder.OpenElement(12, "button");
                __builder.AddAttribute(13, "class", "btn");
                __builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseWindow));
                __builder.AddContent(15, "OK");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(16, "\r\n                <br>\r\n                ");
                __builder.OpenElement(17, "div");
                __builder.AddAttribute(18, "class", "time");
                __builder.AddMarkupContent(19, "\r\n                    Current app version: ");
                __builder.OpenElement(20, "span");
                __builder.AddContent(21, currentVersion);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "class", "rennetia-timetraking-app-modal");
                __builder.OpenElement(24, "div");
                __builder.AddAttribute(25, "class", "text");
                __builder.AddMarkupContent(26, "<div class=\"logo\" style=\"margin: 20px;\"><img src=\"images/logo.png\" alt style=\"width: 40vw;\"></div>");
                // Below 100 the download is still running. Once percent reaches 100, from a
                // progress event, the downloaded event or an already-finished download, the text
                // switches to the installing message.
                if (percent < 100)
                {
                    __builder.AddMarkupContent(27, "<div class=\"task\"><div class=\"number\">\"Update download in progress...\"</div></div>\r\n                ");
                    __builder.AddMarkupContent(28, "<div class=\"time\"><div>The update will be installed after download.</div>\r\n                    <div>During the update your work tracking <br>will be stopped and saved.</div></div>");
                }
                else
                {
                    __builder.AddMarkupContent(29, "<div class=\"task\"><div class=\"number\">\"Installation in progress...\"</div></div>\r\n                ");
                    __builder.AddMarkupContent(30, "<div class=\"time\"><div>The application will restart automatically once the update is complete.</div></div>");
                }
                __builder.AddMarkupContent(31, "<br>\r\n            ");
                __builder.OpenElement(32, "div");
                __builder.OpenElement(33, "div");
                __builder.AddAttribute(34, "style", "width: 100%; background-color: #e0e0e0; border-radius: 8px; height: 24px; margin-bottom: 10px;");
                __builder.OpenElement(35, "div");
                // The inner bar's CSS width is the integer percent. For example, percent 42 gives
                // "width: 42%", and the 0.3s transition animates each change between progress
                // events.
                __builder.AddAttribute(36, "style", "height: 100%; background-color: #4caf50; width: " + percent.ToString() + "%; border-radius: 8px; transition: width 0.3s;");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(37, "\r\n                ");
                __builder.OpenElement(38, "div");
                __builder.AddAttribute(39, "style", "text-align: center; font-size: 0.9em; color: #555;");
                __builder.AddContent(40, percent);
                __builder.AddMarkupContent(41, "%\r\n                ");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(42, "\r\n            <br>\r\n            ");
                __builder.OpenElement(43, "div");
                __builder.AddAttribute(44, "class", "time");
                __builder.AddMarkupContent(45, "\r\n                Current app version: ");
                __builder.OpenElement(46, "span");
                __builder.AddContent(47, currentVersion);
                __builder.CloseElement();
                __builder.AddMarkupContent(48, "<br> New app version: ");
                __builder.OpenElement(49, "span");
                // newVersion is never null or empty in this branch, because either of those makes
                // IsCurrentVersionUpToDate true and selects the other layout.
                __builder.AddContent(50, newVersion);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }

        }

        private string currentVersion { get; set; }
        private string newVersion { get; set; }
        /// <summary>
        /// Starts at 0 and is raised by progress events. Once it is 100 it stays there, because the
        /// progress handler ignores new values from then on.
        /// </summary>
        private int percent { get; set; }
        /// <summary>
        /// Set by the first RunUpdate call and never cleared, so later calls return immediately.
        /// </summary>
        private bool updateStarted;
        private Action<UpdateInfo> onUpdateDownloaded;
        private Action<ProgressInfo> onDownloadProgress;
        protected override void OnInitialized()
        {
            UpdateButtonEnable = false;
            currentVersion = updateProvider.CurrentAppVersion;
            newVersion = updateProvider.NewAppVersion;
            // With current "1.2.0", a new version of "1.2.0", null or "" counts as up to date. A
            // new version of "1.3.0" shows the update view.
            IsCurrentVersionUpToDate = string.IsNullOrEmpty(newVersion) || currentVersion == newVersion;
            // The handlers are kept so Dispose can unsubscribe them when the page closes.
            Electron.AutoUpdater.OnUpdateDownloaded += onUpdateDownloaded = async info =>
            {
                // InvokeAsync runs the state change and StateHasChanged on the component's
                // dispatcher, whatever thread raised the auto-updater event.
                await InvokeAsync(async () =>
                {
                    percent = 100;
                    StateHasChanged();
                    // The three-second delay leaves the installing message on screen before
                    // RunUpdate hands off to the provider.
                    await Task.Delay(3000);
                    RunUpdate();
                });
            };
            Electron.AutoUpdater.OnDownloadProgress += onDownloadProgress = async info =>
            {
                await InvokeAsync(() =>
                {
                    // info.Percent is a string. It is parsed with the invariant culture so "42.5"
                    // reads the same under any system locale, then the cast truncates it: 42.5
                    // becomes 42 and 99.9 becomes 99. A value that fails to parse leaves percent
                    // unchanged.
                    if (percent < 100 && double.TryParse(info.Percent, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var val))
                    {
                        percent = (int)val;
                        StateHasChanged();
                    }
                    // A progress value of exactly 100 starts the install directly, without waiting
                    // for the downloaded event. That event also calls RunUpdate, which runs once.
                    if (percent == 100)
                    {
                        RunUpdate();
                    }
                });
            };
            base.OnInitialized();
            // When the provider already reports the download as finished, the page goes straight
            // to 100 percent and starts the install with the longer five-second wait, without
            // depending on the event handlers.
            if (updateProvider.IsUpdateDownloaded)
            {
                percent = 100;
                // OnInitialized is synchronous, so this rerender is only queued on the dispatcher
                // and not awaited.
                InvokeAsync(() =>
                {
                    StateHasChanged();
                });
                // Task.Run moves RunUpdate out of the initialization call, so OnInitialized
                // returns and the first render happens while the delay runs.
                Task.Run(async () =>
                {
                    await RunUpdate(true);
                });
            }
        }
        private void CloseWindow()
        {
            // Closing is delegated entirely to UpdateProvider.
            updateProvider.CloseWindow();
        }
        private async Task RunUpdate(bool wait = false)
        {
            // Later progress and downloaded events find the install already started.
            if (updateStarted)
                return;
            updateStarted = true;
            // Rerenders before any delay, so the screen reflects the latest percent while waiting.
            await InvokeAsync(() =>
            {
                StateHasChanged();
            });
            // wait is true only on the already-downloaded path in OnInitialized, which adds five
            // seconds before the hand-off.
            if (wait)
                await Task.Delay(5000);
            // Installation is left to UpdateProvider.PrepareAndUpdateAsync. updateStarted stays
            // true afterwards, so any later progress or downloaded events do nothing.
            await updateProvider.PrepareAndUpdateAsync();
        }

        public void Dispose()
        {
            // Removal needs the same delegate instances that were added in OnInitialized. A new
            // lambda would not match, and the old handlers would stay attached to the static
            // auto-updater.
            Electron.AutoUpdater.OnUpdateDownloaded -= onUpdateDownloaded;
            Electron.AutoUpdater.OnDownloadProgress -= onDownloadProgress;
        }
    }
}
