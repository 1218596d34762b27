using Evrilia.Core.Store;

namespace Evrilia.Launcher.Services;

/// <summary>The store's newer versions of the installed apps that came from it, by app id.</summary>
sealed class AppUpdates(Launcher launcher)
{
    Dictionary<string, StoreUpdate> updates = new(StringComparer.Ordinal);

    public int Count => updates.Count;

    public StoreUpdate? For(string id) => updates.GetValueOrDefault(id);

    /// <summary>Asks the store about every installed app that has an origin.</summary>
    public async Task CheckAsync()
    {
        var installed = launcher.Library.List()
            .Where(app => app.Origin is not null)
            .Select(app => (new StoreInstalled(app.Origin.Repo, app.Origin.RepositoryId, app.Id, app.Manifest.Version), app.Manifest.Target))
            .ToList();
        var answers = await launcher.Store.UpdatesAsync(installed);
        updates = answers.Where(u => u.HasUpdate).DistinctBy(u => u.Id).ToDictionary(u => u.Id, StringComparer.Ordinal);
        launcher.RaiseAppsChanged();
    }

    public void Forget(string id) => updates.Remove(id);

    /// <summary>The mirror changed: what the old one said no longer holds.</summary>
    public void Reset() => updates.Clear();

    /// <summary>Whether the store's version is newer than the installed one.</summary>
    public static bool IsNewer(StoreEvrilia evrilia, string installedVersion) =>
        SemVersion.TryParse(evrilia.Version, out var offered) && SemVersion.TryParse(installedVersion, out var installed)
        && offered.Value > installed.Value;
}
