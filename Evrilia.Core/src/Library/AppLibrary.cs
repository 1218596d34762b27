using System.IO;
using System.Linq;
using Evrilia.Core.Packages;

namespace Evrilia.Core.Library;

/// <summary>
/// The apps installed on the card. A directory is valid when it has a readable
/// manifest; anything else is ignored rather than reported, so a crashed
/// install or a stray folder can never break the console we are feeding.
/// </summary>
public sealed class AppLibrary
{
    private DataLayout layout;
    private WindowsTarget target;

    // Install, Uninstall and List rearrange directories, and those directories
    // are also how the console learns which apps are installed. One lock held
    // across the whole rearrangement is the only way an interleaved call keeps
    // seeing all of the directories or none of them.
    private readonly Lock gate;

    public AppLibrary(DataLayout layout, WindowsTarget target)
    {
        this.layout = layout;
        this.target = target;
        gate = new Lock();
    }

    /// <summary>Installed apps, sorted by name. Directories that do not parse are skipped.</summary>
    public IReadOnlyList<InstalledApp> List()
    {
        using var lease = gate.EnterScope();
        var origins = ReadOrigins();
        var apps = new List<InstalledApp>();
        // A missing apps directory reads as an empty library, not an error.
        if (!Directory.Exists(layout.Apps)) return apps;

        foreach (var directory in Directory.EnumerateDirectories(layout.Apps))
        {
            var id = Path.GetFileName(directory);
            if (id.StartsWith('.')) continue;                       // staging, trash
            var app = Load(directory, origins);
            // A manifest whose id differs from its folder name is treated as not installed, so a
            // renamed folder cannot pose as another app.
            if (app != null && app.Id == id) apps.Add(app);         // the folder name is the id
        }
        apps.Sort((a, b) => StringComparer.CurrentCultureIgnoreCase.Compare(a.Manifest.Name, b.Manifest.Name));
        return apps;
    }

    public InstalledApp? Find(string id)
    {
        // An invalid id returns null before it is combined into a path.
        if (!PackageManifest.IsValidId(id)) return null;        // before it becomes a path
        using var lease = gate.EnterScope();
        var directory = layout.App(id);
        return Directory.Exists(directory) && Load(directory, ReadOrigins()) is { Id: var found } installed && found == id
            ? installed
            : null;
    }

    /// <summary>
    /// Verifies, then puts <paramref name="packagePath"/> in place of the app it
    /// names. An app of the same id that was installed from a <em>different</em>
    /// repository is refused.
    ///
    /// Extraction happens in a staging directory first, and only a complete tree
    /// replaces the old one: a crash or a bad package cannot leave half an app.
    /// </summary>
    public InstalledApp Install(string packagePath, AppOrigin? origin, Func<string, bool> isRunning,
        CancellationToken cancellationToken = default)
    {
        // Staging lives under the apps directory, so the final Directory.Move stays on one volume
        // and List skips it by its leading dot.
        var staging = Path.Combine(layout.Apps, ".staging", Guid.NewGuid().ToString("N"));
        try
        {
            // Throws for every malformed package before anything is written.
            var id = PackageReader.Unpack(packagePath, staging, target, cancellationToken).Manifest.Id;

            using var lease = gate.EnterScope();
            var origins = ReadOrigins();
            // The repository check applies only when an origin is given and the app directory
            // still exists; a stale origin entry for a removed app does not block a reinstall.
            if (origin != null && origins.TryGetValue(id, out var installed)
                && installed.RepositoryId != origin.RepositoryId
                && Directory.Exists(layout.App(id)))
                throw new EvriliaException(EvriliaError.AppOtherRepository,
                    $"{id} was installed from {installed.Repo}");

            if (isRunning(id))
                throw new EvriliaException(EvriliaError.AppRunning, id);

            var destination = layout.App(id);
            string? parked = null;
            if (Directory.Exists(destination))
            {
                parked = Path.Combine(layout.Apps, ".trash", Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.GetDirectoryName(parked)!);
                // The old tree is renamed aside rather than deleted, so it can be restored if the
                // new tree fails to move in.
                try { Directory.Move(destination, parked); }
                catch (IOException exception)
                {
                    // A failed rename usually means a file in the app is still open, so it is
                    // reported as the app running.
                    throw new EvriliaException(EvriliaError.AppRunning, $"{id}: {exception.Message}", exception);
                }
            }

            try { Directory.Move(staging, destination); }
            catch
            {
                // Restores the previous app before rethrowing, so a failed install leaves the old
                // version in place.
                if (parked != null) Directory.Move(parked, destination);
                throw;
            }

            // A null origin clears any recorded repository, so the app no longer counts as coming
            // from one.
            if (origin is null) origins.Remove(id);
            else origins[id] = origin;
            WriteOrigins(origins);
            // The old tree is deleted only after the origins file is written; a leftover is swept
            // by Clean.
            if (parked != null) TryDelete(parked);

            return Load(destination, origins)
                ?? throw new EvriliaException(EvriliaError.PackageBadManifest, id);
        }
        finally
        {
            // Runs on every path; after a successful install the staging directory no longer
            // exists and this does nothing.
            TryDelete(staging);
        }
    }

    /// <summary>
    /// Removes the app directory and its origin.
    /// </summary>
    public void Uninstall(string id, Func<string, bool> isRunning)
    {
        using var lease = gate.EnterScope();
        var directory = layout.App(id);
        if (!Directory.Exists(directory))
            throw new EvriliaException(EvriliaError.AppNotInstalled, id);
        if (isRunning(id))
            throw new EvriliaException(EvriliaError.AppRunning, id);

        // Move it aside first: if something still has a file open, the rename
        // fails and the app stays intact.
        var trash = Path.Combine(layout.Apps, ".trash", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(trash)!);
        try { Directory.Move(directory, trash); }
        catch (IOException exception)
        {
            throw new EvriliaException(EvriliaError.AppRunning, $"{id}: {exception.Message}", exception);
        }

        var origins = ReadOrigins();
        // The origins file is rewritten only when an entry was actually removed.
        if (origins.Remove(id)) WriteOrigins(origins);
        TryDelete(trash);
    }

    /// <summary>Removes staging and trash directories left by an interrupted session.</summary>
    public void Clean()
    {
        using var lease = gate.EnterScope();
        TryDelete(Path.Combine(layout.Apps, ".staging"));
        TryDelete(Path.Combine(layout.Apps, ".trash"));
    }

    private static InstalledApp? Load(string directory, IReadOnlyDictionary<string, AppOrigin> origins)
    {
        try
        {
            var bytes = File.ReadAllBytes(Path.Combine(directory, "manifest.json"));
            var manifest = PackageManifest.Parse(bytes);
            return new InstalledApp(manifest, directory, origins.GetValueOrDefault(manifest.Id));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or EvriliaException)
        {
            return null;    // not an app directory
        }
    }

    private Dictionary<string, AppOrigin> ReadOrigins()
        => JsonFile.Read<Dictionary<string, AppOrigin>>(layout.Origins) is { } all
            ? new Dictionary<string, AppOrigin>(all.Where(pair => PackageManifest.IsValidId(pair.Key)), StringComparer.Ordinal)
            : new Dictionary<string, AppOrigin>(StringComparer.Ordinal);

    private void WriteOrigins(Dictionary<string, AppOrigin> origins)
        => JsonFile.Write(layout.Origins, origins);

    /// <summary>Best effort: a leftover here is swept next startup by <see cref="Clean"/>.</summary>
    private static void TryDelete(string directory)
    {
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }
}
