/*
 * Serves as the process entry point. With --smoke it loads the core components without a window
 * and reports the result through the exit code. Otherwise only one launcher runs per key: a later
 * start redirects its activation to the first instance and exits. The first instance then starts
 * the WinUI application with a dispatcher-backed synchronization context.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using WinRT;
using Evrilia.Core;
using Evrilia.Core.Library;
using Evrilia.Core.Packages;
using Evrilia.Core.Profiles;
using Evrilia.Core.Signing;
using Evrilia.Launcher.Services;

namespace Evrilia.Launcher;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // WinRT interop must be installed before Windows App SDK is used.
        ComWrappersSupport.InitializeComWrappers();
        // The smoke check runs before the single-instance registration, so it works even while a
        // launcher is already open.
        if (args.Contains("--smoke")) return Smoke();

        // One launcher. A second start hands its activation over and exits.
        var instance = AppInstance.FindOrRegisterForKey("evrilia-launcher");
        if (!instance.IsCurrent)
        {
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            // The redirect is awaited on a thread-pool thread, and Main blocks until the handover
            // completes.
            System.Threading.Tasks.Task.Run(() => instance.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }

        // The using declaration holds the mutex until Main returns, which is after
        // Application.Start ends.
        using var mutex = new Mutex(false, "Local\\EvriliaLauncher");
        // A later start's redirected activation raises Activated here, which brings the existing
        // window forward.
        instance.Activated += (_, _) => App.Current?.BringToFront();
        Application.Start(_ =>
        {
            // Setting this context makes awaits that start on the UI thread continue on the UI
            // thread.
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            GC.KeepAlive(new App(args.Contains("--autostart")));
        });
        return 0;
    }

    private static int Smoke()
    {
        // No window: loads the components and reports through the exit code.
        try
        {
            AppInstance.GetCurrent().GetActivatedEventArgs();
            var layout = DataLayout.Default;
            new AppLibrary(layout, WindowsTarget.Current).List();
            new ProfileStore(layout).List();
            SshPublicKey.Parse(Services.Launcher.UpdateKey);
            // Exit code 0 means everything loaded and the helper exists, 3 means the helper file
            // is missing, and 2 means an exception was thrown and logged.
            return File.Exists(Path.Combine(AppContext.BaseDirectory, FlashSession.HelperName)) ? 0 : 3;
        }
        catch (Exception exception)
        {
            App.Log(exception);
            return 2;
        }
    }
}
