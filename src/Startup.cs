/*
 * Wires up the kiosk's services and web pipeline, then starts them. ConfigureServices registers
 * the shared singletons, the card readers chosen by the CardReader settings, the API HttpClient
 * and a Quartz job that fires at midnight. Configure hands the terminal id and password to the app
 * state, maps the Blazor endpoints and resolves the main services so they start at once. It then
 * opens the Electron window when running under Electron.
 */
using ElectronNET.API;
using Microsoft.AspNetCore.Components.Authorization;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using TimeTracking.API;
using TimeTracking.Handlers;
using TimeTracking.Helpers;
using TimeTracking.Model;
using TimeTracking.Providers;
using TimeTracking.Scheduler;
using TimeTracking.Service;
using TimeTracking.Services;

namespace TimeTracking
{
    public class Startup
    {
        /// <summary>
        /// The main window, set once Electron has created it.
        /// </summary>
        public static BrowserWindow Window { get; set; }

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddRazorPages();
            services.AddServerSideBlazor();
            services.AddAuthorizationCore();
            services.AddCascadingAuthenticationState();

            // One kiosk, one user at a time: the state and the services are shared singletons.
            services.AddSingleton<AppStateEventHelper>();
            services.AddSingleton<LocalStoreSQLiteProvider>();
            services.AddSingleton<AuthenticationStateProvider, ApiAuthenticationStateProvider>();
            services.AddSingleton<IAuthService, AuthService>();
            services.AddSingleton<RennetiaApiWrapper>();
            services.AddSingleton<TaskService>();
            services.AddSingleton<UserProfileService>();
            services.AddSingleton<WorkingTimeService>();
            services.AddSingleton<WorkBreakService>();
            services.AddSingleton<MessageWindowFactory>();
            services.AddSingleton<StartCountingConfirmationMessageService>();
            services.AddSingleton<MissingTaskMessageService>();
            services.AddSingleton<ClocksDifferenceGuardService>();
            services.AddSingleton<WorkWithoutTimeRegisterGuardService>();
            services.AddSingleton<AppMaintenanceService>();
            services.AddSingleton<UpdateProvider>();
            services.AddSingleton<HotKeyService>();
            services.AddSingleton<NotificationService>();

            // Get returns null when the CardReader section is absent, so the defaults apply. The
            // settings are read once here, while the factory lambda below runs the first time
            // ICardReader is resolved.
            var cardReaderConfig = Configuration.GetSection("CardReader").Get<CardReaderConfig>() ?? new CardReaderConfig();
            // "NFC" is the serial-port reader; "TCP" names a reader that has no address in the
            // settings, so no physical reader is handed in for it.
            services.AddSingleton<ICardReader>(sp => new CompositeCardReader(
                string.Equals(cardReaderConfig.Type, "NFC", StringComparison.OrdinalIgnoreCase)
                    ? new List<ICardReader> { new NfcCardReader(sp.GetRequiredService<ILogger<NfcCardReader>>()) }
                    : new List<ICardReader>(),
                cardReaderConfig.EnableEmulator ? new CardReaderEmulator() : null,
                sp.GetRequiredService<ILogger<CompositeCardReader>>()));

            // IHttpClientFactory needs the handler registered, and as a transient each handler
            // pipeline it builds gets its own instance.
            services.AddTransient<HttpErrorLoggingHandler>();
            // The lambda runs each time a "rennetiaApi" client is created, so a missing ApiUrl
            // makes new Uri throw at that point rather than at startup.
            services.AddHttpClient("rennetiaApi", client => client.BaseAddress = new Uri(Configuration.GetValue<string>("ApiUrl")))
                .AddHttpMessageHandler<HttpErrorLoggingHandler>();

            services.AddSingleton<ISchedulerFactory, StdSchedulerFactory>();
            services.AddSingleton<IJobFactory, SingletonJobFactory>();
            services.AddSingleton<MidnightWorkTimeSwitchService>();
            // Quartz cron fields are seconds, minutes, hours, day of month, month and day of week,
            // so "0 0 0 * * ?" fires every day at 00:00:00.
            services.AddSingleton(new JobSchedule(typeof(MidnightWorkTimeSwitchService), "0 0 0 * * ?"));
            services.AddHostedService<QuartzHostedService>();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            var services = app.ApplicationServices;
            var appState = services.GetRequiredService<AppStateEventHelper>();
            // Set before the services below are resolved, so their constructors already see the
            // values; a missing key gives null.
            appState.SetTerminalId(Configuration.GetValue<string>("TerminalId"));
            appState.SetTerminalPass(Configuration.GetValue<string>("TerminalPass"));

            app.UseStaticFiles();
            app.UseRouting();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapBlazorHub();
                endpoints.MapFallbackToPage("/_Host");
            });

            // The provider migrates the database, so it is created before anything opens a context.
            services.GetRequiredService<LocalStoreSQLiteProvider>();
            // Resolving these singletons here runs their constructors at startup rather than on
            // first use. WorkingTimeService and WorkBreakService are also initialized here, once.
            services.GetRequiredService<UserProfileService>();
            services.GetRequiredService<TaskService>();
            services.GetRequiredService<WorkingTimeService>().Initialize();
            services.GetRequiredService<WorkBreakService>().Initialize();
            services.GetRequiredService<WorkWithoutTimeRegisterGuardService>();
            services.GetRequiredService<AppMaintenanceService>();
            services.GetRequiredService<UpdateProvider>();

            if (HybridSupport.IsElectronActive)
            {
                // Not awaited, so Configure returns and the host can start serving the URL the
                // window loads.
                Task.Run(async () =>
                {
                    Window = await Electron.WindowManager.CreateWindowAsync($"http://localhost:{BridgeSettings.WebPort}/");
                    // Hot keys are registered only after the window exists.
                    services.GetRequiredService<HotKeyService>().RegisterHotKeys();
                });
            }
        }
    }
}
