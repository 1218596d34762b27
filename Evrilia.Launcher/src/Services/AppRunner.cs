using System.ComponentModel;
using System.Diagnostics;

namespace Evrilia.Launcher.Services;

/// <summary>The apps this launcher started, or found running from their entry, until they exit.</summary>
sealed class AppRunner(Launcher launcher)
{
    readonly Dictionary<string, Process> running = new(StringComparer.Ordinal);
    readonly Lock gate = new();

    public bool IsRunning(string id)
    {
        lock (gate) return running.ContainsKey(id);
    }

    public bool AnyRunning
    {
        get { lock (gate) return running.Count > 0; }
    }

    /// <summary>Starts the app in the active profile; an app already running is not started twice.</summary>
    public void Start(InstalledApp app)
    {
        if (IsRunning(app.Id)) return;
        var profile = launcher.Profile.Id;
        var start = AppLaunch.StartInfo(app, profile, launcher.Profiles.SaveDirectory(profile, app.Id), Strings.Language);
        Watch(app.Id, Process.Start(start) ?? throw new InvalidOperationException(app.EntryPath));
    }

    /// <summary>Finds the apps still running from an earlier launcher, so they count as running again.</summary>
    public void Rediscover()
    {
        var found = false;
        foreach (var app in launcher.Library.List())
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(app.EntryPath)))
            {
                string? path;
                try { path = process.MainModule?.FileName; }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException) { path = null; }
                if (string.Equals(path, app.EntryPath, StringComparison.OrdinalIgnoreCase) && !IsRunning(app.Id))
                {
                    Watch(app.Id, process);
                    found = true;
                }
                else process.Dispose();
            }
        if (found) launcher.RaiseAppsChanged();
    }

    void Watch(string id, Process process)
    {
        lock (gate) running[id] = process;
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) =>
        {
            lock (gate) running.Remove(id);
            process.Dispose();
            launcher.RaiseAppsChanged();
        };
    }
}
