/*
 * Starts the kiosk as an ASP.NET Core web host, configured by Startup and run inside Electron.
 */
using ElectronNET.API;

namespace TimeTracking
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // Reads the arguments Electron.NET starts the process with, so the web host
                    // can join it.
                    webBuilder.UseElectron(args);
                    // Serves the framework's blazor.server.js from the build output in every
                    // environment.
                    webBuilder.UseStaticWebAssets();
                    webBuilder.UseStartup<Startup>();
                });
    }
}
