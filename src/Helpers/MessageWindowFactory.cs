/*
 * Opens Electron windows that load a page from the app's own local web port. The windows share
 * options that keep them on top and block closing, maximizing, minimizing and full screen. Both
 * public methods also set Movable to false, so they produce identical windows.
 */
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ElectronNET.API;
using ElectronNET.API.Entities;

namespace TimeTracking.Helpers;

public class MessageWindowFactory
{
    /// <summary>
    /// The icon depends on the OS: favicon.ico on Windows and icon.png elsewhere, both under
    /// wwwroot in the current directory.
    /// </summary>
    private BrowserWindowOptions GetWindowOptions()
    {
        return new BrowserWindowOptions
        {
            AlwaysOnTop = true,
            Closable = false,
            Fullscreenable = false,
            Maximizable = false,
            SkipTaskbar = false,
            Minimizable = false,
            AutoHideMenuBar = true,
            Icon = System.IO.Path.Combine(
                Directory.GetCurrentDirectory(),
                "wwwroot",
                RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "favicon.ico" : "icon.png")
        };
    }
    public Task<BrowserWindow> CreateUpdateWindowAsync(string messagePageFileName)
    {
        var opt = GetWindowOptions();
        opt.Movable = false;
        return Electron.WindowManager.CreateWindowAsync(opt, $"http://localhost:{BridgeSettings.WebPort}/{messagePageFileName}");
    }
    public Task<BrowserWindow> CreateWindowAsync(string messagePageFileName)
    {
        var opt = GetWindowOptions();
        opt.Movable = false;
        return Electron.WindowManager.CreateWindowAsync(opt, $"http://localhost:{BridgeSettings.WebPort}/{messagePageFileName}");
    }
}
