using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using Evrilia.Core;
using Evrilia.Core.Library;
using Evrilia.Core.Packages;
using Evrilia.Core.Profiles;
using Evrilia.Core.Store;
using Evrilia.Core.Updates;

namespace Evrilia.Launcher.Services;

using System.Runtime.InteropServices;

/// <summary>
/// The state shared by every screen: where the data lives, which profile
/// is active and whose settings it has.
/// </summary>
sealed class Launcher
{
    public Launcher()
    {
        Layout = DataLayout.Default;
        // Creating the device folder up front lets the stores built below assume it exists.
        Directory.CreateDirectory(Layout.Device);
        Http = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            // Long enough to keep a connection to the mirror between
            // installs, short enough to forget one if the network changed.
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        })
        {
            // Large enough for an app, not unlimited: a server that never
            // closes the connection must not hold a download forever.
            Timeout = TimeSpan.FromMinutes(30),
        };
        // Identify only by fixed facts the launcher already knows: version,
        // operating system family and architecture.
        Http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"EvriliaLauncher/{Version} (Windows; {Target.Preferred})");
        Library = new AppLibrary(Layout, Target);
        // Cleaning runs before anything else reads the library.
        Library.Clean();
        Profiles = new ProfileStore(Layout);
        Mirror = new StoreMirror(Layout);
        MirrorDomain = Mirror.Api.Host;
        Store = new StoreClient(Http, Target, Mirror.Api);
        Runner = new AppRunner(this);
        // Started in the background and not awaited, so the constructor does not wait for running
        // apps to be found again.
        _ = Task.Run(Runner.Rediscover);
        AppUpdates = new(this);
        // FlashSession reads Http and Layout, so it has to be built after them.
        Flash = new(this);
        Updates = new(this);
        Profile = Profiles.Current(Strings.DefaultProfileName);
        Settings = Profiles.Settings(Profile.Id);
        // Profile and settings are read last, after the profile store exists, so the language is
        // set before any screen is built.
        Strings.Use(Settings.Language);
    }

    /// <summary>The ed25519 public key that signs updates, in SSH text form.</summary>
    public static string UpdateKey { get; } = typeof(Launcher).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "EvriliaTestUpdateKey") is { Value.Length: > 0 } key
        ? "ssh-ed25519 " + key.Value
        : UpdateManifest.TrustedKey;

    public static bool Packaged { get; } = typeof(Launcher).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Any(a => a.Key == "EvriliaPackaged" && a.Value == "true");

    /// <summary>
    /// Build-time only: lets a store build check unsigned releases from its
    /// own mirror. Absent from the public packaged build.
    /// </summary>
    public static bool AllowsUnsignedUpdates { get; } = typeof(Launcher).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Any(a => a.Key == "EvriliaUnsignedUpdates" && a.Value == "true");

    /// <summary>
    /// Null when the metadata is missing or empty. HelperTrust.Allows receives it together with
    /// Packaged.
    /// </summary>
    public static string? HelperSha256 { get; } = typeof(Launcher).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "EvriliaHelperSha256") is { Value.Length: > 0 } digest ? digest.Value : null;

    /// <summary>Version, shown in About and used to say what a release replaces.</summary>
    public static SemVersion Version { get; } = SemVersion.TryParse(
        typeof(Launcher).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0], out var v) ? v.Value : new(0, 0, 0);

    /// <summary>
    /// What this process runs as, which is what an app is built for. An
    /// emulated x64 process is x64.
    /// </summary>
    public static string Architecture =>
        RuntimeInformation.ProcessArchitecture is System.Runtime.InteropServices.Architecture.Arm64 ? "arm64" : "x64";

    public WindowsTarget Target { get; } = WindowsTarget.Current;

    public DataLayout Layout { get; }
    public HttpClient Http { get; }
    public AppLibrary Library { get; }
    public ProfileStore Profiles { get; }
    public StoreClient Store { get; private set; }
    StoreMirror Mirror { get; }

    /// <summary>Which mirror apps come from.</summary>
    public string MirrorDomain { get; private set; }

    internal sealed class StoreDownload(string repo, string name)
    {
        public string Repo { get; } = repo;
        public string Name { get; } = name;
        public double? Fraction { get; set; }
        public bool Installing { get; set; }
        public CancellationTokenSource Cancellation { get; } = new();
        public bool Cancelling => Cancellation.IsCancellationRequested;
    }

    /// <summary>
    /// Keyed by repo, so one repo has at most one download at a time.
    /// </summary>
    readonly Dictionary<string, StoreDownload> downloads = new(StringComparer.Ordinal);

    public IEnumerable<StoreDownload> StoreDownloads => downloads.Values;

    public event EventHandler? StoreDownloadsChanged;
    public AppRunner Runner { get; }
    public AppUpdates AppUpdates { get; }
    public FlashSession Flash { get; }
    public LauncherUpdates Updates { get; }

    public Profile Profile { get; private set; }
    public ProfileSettings Settings { get; private set; }

    public event EventHandler? ProfileChanged;
    public event EventHandler? AppsChanged;

    /// <summary>The app rows changed; the pages that draw them should redraw.</summary>
    public void RaiseAppsChanged() => AppsChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Switches profile and reloads everything the user sees.</summary>
    public void SwitchProfile(string id)
    {
        // Switching is refused while any app runs.
        if (Runner.AnyRunning) { throw new InvalidOperationException(Strings.CloseAppsFirst); }
        Profiles.Switch(id);
        this.ReloadProfile();
    }

    /// <summary>Re-reads the active profile from disk, e.g. after a restore.</summary>
    public void ReloadProfile()
    {
        Profile = Profiles.Current(Strings.DefaultProfileName);
        Settings = Profiles.Settings(Profile.Id);
        Strings.Use(Settings.Language);
        ProfileChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Changes and saves the active profile's settings.</summary>
    public void ChangeSettings(
        Func<ProfileSettings, ProfileSettings> change, bool rebuild)
    {
        // The change is applied to the settings read from disk, not to the cached copy, and the
        // result is saved before the language is applied.
        Settings = change(Profiles.Settings(Profile.Id));
        Profiles.SaveSettings(Profile.Id, Settings);
        Strings.Use(Settings.Language);
        // rebuild chooses which event fires. ProfileChanged rebuilds the pages; AppsChanged only
        // redraws the rows.
        if (rebuild) { ProfileChanged?.Invoke(this, EventArgs.Empty); }
        else { AppsChanged?.Invoke(this, EventArgs.Empty); }
    }

    public bool IsFavorite(string id) => Settings.Favorites.Contains(id);

    public void ToggleFavorite(string id) => ChangeSettings(
        s => s with
        {
            Favorites = s.Favorites.Contains(id)
                ? [.. s.Favorites.Where(f => f != id)]
                : [.. s.Favorites, id],
        }, rebuild: false);

    /// <summary>Installs and tells the user interface the app list changed.</summary>
    public async Task<InstalledApp> InstallAsync(
        string packagePath, AppOrigin? origin,
        CancellationToken cancellationToken = default)
    {
        var installed = await Task.Run(
            () => Library.Install(packagePath, origin, Runner.IsRunning, cancellationToken),
            cancellationToken);
        // Any update result kept for this id no longer applies after the install.
        this.AppUpdates.Forget(installed.Id);
        this.RaiseAppsChanged();
        return installed;
    }

    /// <summary>
    /// Chooses where store apps come from. Does nothing while a store
    /// download runs, because swapping its http client mid-call is not defensible.
    /// </summary>
    public void SetStoreMirror(string domain)
    {
        // The call is silently ignored while a download runs, so the caller cannot tell whether
        // the mirror changed.
        if (downloads.Count > 0) { return; }
        Mirror.Save(domain);
        MirrorDomain = Mirror.Api.Host;
        Store = new StoreClient(Http, Target, Mirror.Api);
        this.AppUpdates.Reset();
        this.RaiseAppsChanged();
    }

    /// <summary>Stops a store download without marking the app failed.</summary>
    public void CancelStoreDownload(string repo)
    {
        if (downloads.TryGetValue(repo, out var task)
            && !task.Installing && !task.Cancelling)
        {
            task.Cancellation.Cancel();
            StoreDownloadsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Downloads from the store and installs, removing the temporary file.</summary>
    public Task<InstalledApp> InstallFromStoreAsync(StoreEvrilia evrilia) =>
        StoreDownloadAsync(evrilia.Repo, evrilia.NameIn(Strings.Language),
            async (store, token) =>
            {
                var install = await store.InstallAsync(evrilia, token);
                return (install.Package, new AppOrigin(
                    install.Repo, install.RepositoryId, install.Tag));
            });

    /// <summary>Downloads a known package from the store and installs it with the given origin.</summary>
    public Task<InstalledApp> InstallFromStoreAsync(
        StorePackage package, AppOrigin origin, string name) =>
        StoreDownloadAsync(origin.Repo, name, (_, _) => Task.FromResult((package, origin)));

    async Task<InstalledApp> StoreDownloadAsync(
        string repo, string name,
        Func<StoreClient, CancellationToken, Task<(StorePackage, AppOrigin)>> request)
    {
        // A second request for the same repo is reported as cancelled, not as a failure.
        if (downloads.ContainsKey(repo)) { throw new OperationCanceledException(); }
        // The client is captured once, so a mirror change cannot swap it in the middle of this
        // download.
        var store = Store;
        var task = new StoreDownload(repo, name);
        downloads.Add(repo, task);
        StoreDownloadsChanged?.Invoke(this, EventArgs.Empty);
        var token = task.Cancellation.Token;
        try
        {
            var (package, origin) = await request(store, token);
            // Progress can arrive once per chunk. The card repaints only for a
            // visible whole-percent change, not for every network chunk.
            var progress = new Progress<double>(value =>
            {
                if (task.Installing || task.Cancelling
                    || !downloads.TryGetValue(repo, out var current) || current != task) { return; }
                // Value is floored to whole percent. For example, 0.4567 becomes 0.45.
                var percent = Math.Floor(value * 100) / 100;
                if (task.Fraction == percent) { return; }
                task.Fraction = percent;
                StoreDownloadsChanged?.Invoke(this, EventArgs.Empty);
            });
            var file = await store.DownloadAsync(package, Layout.Downloads, progress, token);
            try
            {
                // Stop at the last point a cancel is still harmless:
                // once installing starts, it runs to the end.
                token.ThrowIfCancellationRequested();
                task.Installing = true;
                StoreDownloadsChanged?.Invoke(this, EventArgs.Empty);
                return await InstallAsync(file, origin);
            }
            finally
            {
                // The downloaded file is deleted whether the install succeeds or fails.
                File.Delete(file);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Rethrown with this download's token, so callers can tell a user cancel apart from
            // other cancellations.
            throw new OperationCanceledException(token);
        }
        finally
        {
            downloads.Remove(repo);
            // The source is disposed only after the entry is removed, so CancelStoreDownload can
            // no longer reach it.
            task.Cancellation.Dispose();
            StoreDownloadsChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task UninstallAsync(string id)
    {
        await Task.Run(() => Library.Uninstall(id, Runner.IsRunning));
        this.AppUpdates.Forget(id);
        this.RaiseAppsChanged();
    }

    public static void OpenInExplorer(string path) =>
        Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{path}\"")
        { UseShellExecute = false });

    public static void OpenUrl(Uri url)
    {
        // Only http and https URLs are opened. Any other scheme is ignored without error.
        if (url.Scheme is "https" or "http")
        {
            Process.Start(new System.Diagnostics.ProcessStartInfo(url.ToString()) { UseShellExecute = true });
        }
    }
}
