// Stand-in for the store service, the launcher's update manifest and installers and the Evrilia OS
// release files, which cannot be had here; Program.cs beside it tells how it is run.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evrilia.Core;
using Evrilia.Core.Packages;
using Evrilia.Core.Store;

namespace Evrilia.Services;

/// <summary>The store API as StoreClient calls it, computed from the packages in the data folder,
/// and the data folder's files served as they are.</summary>
public static class StandIn
{
    public static WebApplication Create(string data, string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var root = Path.GetFullPath(data);
        var store = Path.Combine(root, "store");

        app.MapGet("/api/v1/featured", (HttpRequest request) =>
        {
            var catalog = Catalog.Read(store, request);
            var featured = JsonFile.Read<FeaturedFile>(Path.Combine(store, "featured.json")) ?? new FeaturedFile();
            List<StoreEvrilia> Pick(List<string> repos) => [.. repos.Where(catalog.ContainsKey).Select(r => catalog[r].Item)];
            return Json(new StoreFeatured
            {
                Hero = Pick(featured.Hero),
                Sections = [.. featured.Sections.Select(s => new StoreSection { Id = s.Id, Title = s.Title, Layout = s.Layout, Gizlets = Pick(s.Gizlets) })],
            });
        });

        app.MapGet("/api/v1/gizlets", (HttpRequest request, string kind, string? q, int? limit, string? cursor) =>
        {
            var query = q?.Trim() ?? "";
            var found = Catalog.Read(store, request).Values.Select(r => r.Item)
                .Where(i => i.Kind == kind && (query.Length == 0 || new[] { i.Name, i.Id, i.Description }
                    .Any(text => text.Contains(query, StringComparison.OrdinalIgnoreCase))))
                .ToList();
            var from = int.TryParse(cursor, out var offset) ? offset : 0;
            var size = limit ?? 24;
            return Json(new StoreSearch
            {
                Gizlets = [.. found.Skip(from).Take(size)],
                NextCursor = from + size < found.Count ? (from + size).ToString() : null,
            });
        });

        app.MapGet("/api/v1/gizlets/{**path}", (HttpRequest request, string path, string? target) =>
        {
            var install = path.EndsWith("/install", StringComparison.Ordinal);
            var repo = install ? path[..^"/install".Length] : path;
            if (!Catalog.Read(store, request).TryGetValue(repo, out var entry)) return Results.NotFound(repo);
            if (!install) return Json(entry.Item);
            return entry.Newest(target ?? "") is { } package ? Json(entry.Install(package)) : Results.NotFound(target);
        });

        app.MapPost("/api/v1/updates", async (HttpRequest request) =>
        {
            var question = await JsonSerializer.DeserializeAsync<UpdatesQuestion>(request.Body, JsonFile.Options) ?? new UpdatesQuestion();
            var catalog = Catalog.Read(store, request);
            return Json(new
            {
                Gizlets = question.Gizlets.Select(installed =>
                {
                    var newest = catalog.GetValueOrDefault(installed.Repo)?.Newest(question.Target);
                    var offer = newest is null ? null : catalog[installed.Repo].Install(newest);
                    var newer = offer is not null && offer.Id == installed.Id && SemVersion.TryParse(offer.Version, out var offered)
                        && SemVersion.TryParse(installed.Version, out var current) && offered > current;
                    return new StoreUpdate
                    {
                        Repo = installed.Repo,
                        RepositoryId = offer?.RepositoryId,
                        Id = installed.Id,
                        Installed = installed.Version,
                        Status = newest is null ? "unknown" : newer ? "update" : "current",
                        Version = offer?.Version,
                        Tag = offer?.Tag,
                        Package = newer ? offer!.Package : null,
                    };
                }).ToList(),
            });
        });

        app.MapFallback("{**path}", (HttpContext context) =>
        {
            var path = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(context.Request.Path.Value ?? "").TrimStart('/')));
            return path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(path)
                ? Results.File(path, "application/octet-stream", enableRangeProcessing: true)
                : Results.NotFound();
        });
        return app;
    }

    private static IResult Json<T>(T value) => Results.Json(value, JsonFile.Options);

    private sealed record FeaturedFile
    {
        public List<string> Hero { get; init; } = [];
        public List<SectionFile> Sections { get; init; } = [];
    }

    private sealed record SectionFile(string Id, string Title, string Layout, List<string> Gizlets);

    private sealed record UpdatesQuestion
    {
        public string Target { get; init; } = "";
        public List<StoreInstalled> Gizlets { get; init; } = [];
    }
}

/// <summary>One package file of the catalog, read through the core library's own manifest.</summary>
internal sealed record Package(PackageManifest Manifest, string Description, string File, string Url, long Size, string Sha256);

/// <summary>One repository of the catalog and its packages.</summary>
internal sealed record Repository(string Repo, long Id, List<Package> Packages)
{
    public Package Latest => Packages.MaxBy(Version)!;

    public Package? Newest(string target) => Packages.Where(p => p.Manifest.Target == target).MaxBy(Version);

    // PackageManifest.Parse has already refused a version that does not parse.
    private static SemVersion Version(Package package) =>
        SemVersion.TryParse(package.Manifest.Version, out var version) ? version.Value : default;

    public StoreEvrilia Item => new()
    {
        Repo = Repo,
        Id = Latest.Manifest.Id,
        Name = Latest.Manifest.Name,
        Names = Latest.Manifest.Names,
        Description = Latest.Description,
        Kind = Latest.Manifest.Kind,
        Color = Latest.Manifest.Color ?? "",
        Version = Latest.Manifest.Version,
        Tag = "v" + Latest.Manifest.Version,
        Targets = [.. Packages.Select(p => p.Manifest.Target).Distinct()],
        Tiers = [StoreClient.Tier],
        Owner = Repo.Split('/')[1],
        GithubUrl = new Uri("https://" + Repo),
    };

    public StoreInstall Install(Package package) => new()
    {
        Repo = Repo,
        RepositoryId = Id,
        Id = package.Manifest.Id,
        Name = package.Manifest.Name,
        Kind = package.Manifest.Kind,
        Version = package.Manifest.Version,
        Tag = "v" + package.Manifest.Version,
        Package = new StorePackage
        {
            File = package.File,
            Target = package.Manifest.Target,
            Tier = StoreClient.Tier,
            Entry = package.Manifest.Entry,
            Size = package.Size,
            Sha256 = package.Sha256,
            Url = new Uri(package.Url),
        },
    };
}

internal static class Catalog
{
    /// <summary>Every repository under <paramref name="store"/>, read afresh so files dropped in count at once.</summary>
    public static Dictionary<string, Repository> Read(string store, HttpRequest request)
    {
        var site = $"{request.Scheme}://{request.Host}/";
        IEnumerable<string> packages = Directory.Exists(store)
            ? Directory.EnumerateFiles(store, "*.gzl", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            : [];
        return packages
            .GroupBy(file => Path.GetRelativePath(store, Path.GetDirectoryName(file)!).Replace('\\', '/'))
            .Where(group => group.Key.Split('/').Length == 3)
            .ToDictionary(group => group.Key, group => new Repository(group.Key,
                BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(group.Key))) & long.MaxValue,
                [.. group.Select(file => Load(file, site + "store/" + group.Key + "/" + Uri.EscapeDataString(Path.GetFileName(file))))]));
    }

    private static Package Load(string file, string url)
    {
        byte[] manifest;
        using (var zip = ZipFile.OpenRead(file))
        using (var entry = (zip.GetEntry("manifest.json") ?? throw new InvalidDataException(file)).Open())
        using (var bytes = new MemoryStream())
        {
            entry.CopyTo(bytes);
            manifest = bytes.ToArray();
        }
        var description = JsonDocument.Parse(manifest).RootElement.TryGetProperty("description", out var text) ? text.GetString() ?? "" : "";
        using var stream = File.OpenRead(file);
        return new Package(PackageManifest.Parse(manifest), description, Path.GetFileName(file), url, stream.Length,
            Convert.ToHexStringLower(SHA256.HashData(stream)));
    }
}
