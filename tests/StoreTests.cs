/*
 * Tests StoreClient browsing, downloading and update checks against the local server, which serves
 * packages and a featured list written under store/ in the fixture's data folder. Packages are
 * filed by repository as id-version-target.gzl. Star has two versions, and arm has only an aarch64
 * build, so arm exercises filtering for the x64 Windows target the client is created with.
 * Downloaded packages then go through AppLibrary to check the origin it records.
 */
using System.Runtime.InteropServices;
using Evrilia.Core;
using Evrilia.Core.Library;
using Evrilia.Core.Packages;
using Evrilia.Core.Store;

namespace Evrilia.Tests;

public sealed class StoreTests : IClassFixture<Server>
{
    readonly Server server;
    readonly StoreClient store;

    /// <summary>
    /// xUnit creates the class for every test, so this publishing runs again each time into the
    /// shared fixture folder, writing the same paths.
    /// </summary>
    public StoreTests(Server server)
    {
        this.server = server;
        store = new StoreClient(server.Http, new WindowsTarget(Architecture.X64), server.Api);
        Publish("star", "star-runner", "1.0.0");
        Publish("star", "star-runner", "1.2.0");
        Publish("moon", "moon-lander", "2.0.0");
        Publish("arm", "arm-only", "1.0.0", "aarch64-pc-windows-msvc");
        // Both the hero list and the sections name arm, which has no x64 build. The section
        // holding only arm is expected to disappear from the results.
        server.File("store/featured.json", """
            {"hero":["github.com/evrilia/arm","github.com/evrilia/star"],
             "sections":[{"id":"new","title":"New","layout":"row","gizlets":["github.com/evrilia/moon","github.com/evrilia/arm"]},
                         {"id":"arm","title":"Arm","layout":"row","gizlets":["github.com/evrilia/arm"]}]}
            """u8.ToArray());
    }

    /// <summary>
    /// The display name is the id with hyphens turned into spaces, so moon-lander becomes moon
    /// lander, which EvriliaAsync later returns as Name.
    /// </summary>
    void Publish(string repo, string id, string version, string target = "x86_64-pc-windows-msvc") =>
        Gzl.Write(Path.Combine(server.Data, "store/github.com/evrilia", repo, $"{id}-{version}-{target}.gzl"),
            Gzl.Manifest(id, version, target, name: id.Replace('-', ' ')));

    [Fact]
    public async Task BrowsingShowsWhatThisMachineRuns()
    {
        var featured = await store.FeaturedAsync();
        // arm is dropped from the hero list, and star appears at its newest version, 1.2.0.
        Assert.Equal(["star-runner"], featured.Hero.Select(i => i.Id));
        Assert.Equal("1.2.0", featured.Hero[0].Version);
        var section = Assert.Single(featured.Sections);
        Assert.Equal(["moon-lander"], section.Gizlets.Select(i => i.Id));

        // With limit 2, the first page carries a cursor and the second does not. Together they
        // hold exactly moon-lander and star-runner, and Order removes any reliance on their order.
        var first = await store.SearchAsync("", limit: 2);
        Assert.NotNull(first.NextCursor);
        var second = await store.SearchAsync("", first.NextCursor, limit: 2);
        Assert.Null(second.NextCursor);
        Assert.Equal(["moon-lander", "star-runner"], first.Gizlets.Concat(second.Gizlets).Select(i => i.Id).Order());
        // A query about star matches only star-runner.
        Assert.Equal(["star-runner"], (await store.SearchAsync("about star")).Gizlets.Select(i => i.Id));

        var item = await store.EvriliaAsync("github.com/evrilia/moon");
        Assert.Equal("moon lander", item.Name);
        // An unknown repository raises StoreNoPackage.
        Assert.Equal(EvriliaError.StoreNoPackage, (await Assert.ThrowsAsync<EvriliaException>(() => store.EvriliaAsync("github.com/evrilia/none"))).Error);
    }

    [Fact]
    public async Task InstallingFromTheStoreRecordsTheRepository()
    {
        using var temp = new TempFolder();
        var library = new AppLibrary(new DataLayout(temp["data"]), store.Target);
        // InstallAsync resolves the repository to its newest version, 1.2.0.
        var install = await store.InstallAsync(await store.EvriliaAsync("github.com/evrilia/star"));
        Assert.Equal("1.2.0", install.Version);

        var fractions = new List<double>();
        // Progress is collected through Inline, and the last reported fraction must be 1.0.
        var file = await store.DownloadAsync(install.Package, temp["downloads"], new Inline<double>(fractions.Add));
        Assert.Equal(1.0, fractions[^1]);
        // The origin carries the repo, repository id and tag from the install answer, and Find
        // later reports that repo.
        var app = library.Install(file, new AppOrigin(install.Repo, install.RepositoryId, install.Tag), _ => false);

        Assert.Equal("github.com/evrilia/star", library.Find(app.Id)!.Origin.Repo);
        Assert.Equal("1.2.0", app.Manifest.Version);
    }

    [Fact]
    public async Task StoreRefusesBadDownloadsAndAnotherRepositorysApp()
    {
        using var temp = new TempFolder();
        var install = await store.InstallAsync(await store.EvriliaAsync("github.com/evrilia/star"));
        // with copies the package record, changing only the expected hash, so the real download
        // cannot match it.
        var forged = install.Package with { Sha256 = new string('0', 64) };
        Assert.Equal(EvriliaError.PackageDownloadMismatch,
            (await Assert.ThrowsAsync<EvriliaException>(() => store.DownloadAsync(forged, temp["downloads"]))).Error);
        // The mismatched download leaves no file in the downloads folder.
        Assert.Empty(Directory.GetFiles(temp["downloads"]));

        var library = new AppLibrary(new DataLayout(temp["data"]), store.Target);
        var file = await store.DownloadAsync(install.Package, temp["downloads"]);
        library.Install(file, new AppOrigin(install.Repo, install.RepositoryId, install.Tag), _ => false);
        // Installing the same app id again with an origin naming a different repo and repository
        // id is refused.
        Assert.Equal(EvriliaError.AppOtherRepository, Assert.Throws<EvriliaException>(() =>
            library.Install(file, new AppOrigin("github.com/other/star", install.RepositoryId + 1, "v1.2.0"), _ => false)).Error);
    }

    [Fact]
    public async Task UpdatesAreFoundForOlderVersionsOnly()
    {
        var star = await store.InstallAsync(await store.EvriliaAsync("github.com/evrilia/star"));
        var moon = await store.InstallAsync(await store.EvriliaAsync("github.com/evrilia/moon"));
        // Each entry pairs an installed record with its target. Star is at 1.0.0, behind 1.2.0,
        // and moon is already at 2.0.0.
        var updates = await store.UpdatesAsync([
            (new StoreInstalled(star.Repo, star.RepositoryId, "star-runner", "1.0.0"), "x86_64-pc-windows-msvc"),
            (new StoreInstalled(moon.Repo, moon.RepositoryId, "moon-lander", "2.0.0"), "x86_64-pc-windows-msvc"),
        ]);
        // Exactly one entry reports an update, and it is star at 1.2.0.
        var update = Assert.Single(updates, u => u.HasUpdate);
        Assert.Equal(("star-runner", "1.2.0"), (update.Id, update.Version));
        Assert.DoesNotContain(updates, u => u.Id == "moon-lander" && u.HasUpdate);
    }
}
