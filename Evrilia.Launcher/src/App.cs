/*
 * Acts as the application object: it is created with an autostart flag, builds the Launcher
 * service and main window once launched, and then starts update checks in the background. It also
 * keeps a log file shared through static methods. Log and ReadLog take the same lock, so one call
 * finishes before the other starts. The log is moved aside once it passes 1 MiB, and reading
 * returns only its tail.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;

namespace Evrilia.Launcher;

public sealed partial class App : Application
{
    private static readonly object LogLock = new();

    private readonly bool autostart;

    public App(bool autostart)
    {
        this.autostart = autostart;
        // Current is assigned before anything else, so that code reached from here can already use
        // App.Current.
        Current = this;
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            Log(e.Exception);
            // Marking the exception handled keeps the process running after it has been logged,
            // instead of letting it terminate.
            e.Handled = true;
        };
    }

    public static App Current { get; private set; } = null!;

    internal MainWindow Window { get; private set; } = null!;
    internal Services.Launcher Launcher { get; private set; } = null!;

    private static string LogPath =>
        Path.Combine(Core.DataLayout.Default.Device, "launcher.log");

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Launcher = new Services.Launcher();
        Log($"Evrilia Launcher {Services.Launcher.Version} on Windows {Environment.OSVersion.Version} ({Services.Launcher.Architecture}).");
        Window = new MainWindow(Launcher);
        Window.Show(autostart);
        Launcher.Updates.Start();
        // The task is discarded because CheckAppUpdatesAsync catches and logs its own exceptions.
        _ = CheckAppUpdatesAsync();
    }

    private async System.Threading.Tasks.Task CheckAppUpdatesAsync()
    {
        try { await Launcher.AppUpdates.CheckAsync(); }
        catch (Exception exception) { Log(exception); }
    }

    /// <summary>
    /// Window is null until OnLaunched runs, hence the null check. TryEnqueue moves Show onto the
    /// window's own dispatcher thread, whichever thread the caller is on.
    /// </summary>
    public void BringToFront() => Window?.DispatcherQueue.TryEnqueue(() => Window.Show(false));

    public static void Log(Exception exception) => Log(exception.ToString());

    public static void Log(string message)
    {
        lock (LogLock)
        {
            try
            {
                var path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Once the file exceeds 1,048,576 bytes it replaces any earlier launcher.log.old,
                // so at most the current file and one older file exist.
                if (File.Exists(path) && new FileInfo(path).Length > 1024 * 1024) File.Move(path, path + ".old", true);
                File.AppendAllText(path, DateTimeOffset.Now.ToString("O") + " " + message + "\n");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // logging must never crash the app
            }
        }
    }

    public static string ReadLog()
    {
        lock (LogLock)
        {
            try
            {
                using var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // With a 300 KiB log, reading starts at 172 KiB and returns the last 128 KiB minus
                // its first partial line. A smaller file is read from offset 0.
                var position = Math.Max(0, stream.Length - 128 * 1024);
                stream.Position = position;
                using var reader = new StreamReader(stream);
                if (position > 0) reader.ReadLine();   // the first line may be cut in half
                return reader.ReadToEnd();
            }
            catch (FileNotFoundException) { return ""; }
            catch (DirectoryNotFoundException) { return ""; }
        }
    }
}
