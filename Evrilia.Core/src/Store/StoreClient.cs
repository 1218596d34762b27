using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Evrilia.Core.Packages;

namespace Evrilia.Core.Store;

/// <summary>The installable static file of one evrilia, as the service describes it.</summary>
public sealed record StorePackage
{
    public string File { get; init; } = "";
    public string Target { get; init; } = "";
    public string Tier { get; init; } = "";
    public string Entry { get; init; } = "";

    /// <summary>The archive's size and digest — verified before the file is used.</summary>
    public long? Size { get; init; }
    public string? Sha256 { get; init; }

    /// <summary>Where the archive lies.</summary>
    public Uri? Url { get; init; }
}

/// <summary>A card's button and the action behind it.</summary>
public sealed record StoreControl
{
    public string Button { get; init; } = "";
    public string Action { get; init; } = "";
    public Dictionary<string, string> Actions { get; init; } = new();
}

/// <summary>
/// Talks to the store service. Only JSON and package archives cross this boundary; every archive's
/// size and digest are checked here, because the service is outside the machine's chain of trust.
/// </summary>
public sealed class StoreClient
{
    /// <summary>The official service.</summary>
    public static readonly Uri DefaultApi;

    private HttpClient http;
    private WindowsTarget target;
    private readonly Uri api;

    /// <summary>The service's default address; <c>EVRILIA_STORE_API</c> makes the whole chain
    /// testable against a local instance.</summary>
    static StoreClient()
    {
        var configured = Environment.GetEnvironmentVariable("EVRILIA_STORE_API");
        // A configured address always ends in exactly one '/', so the relative paths below resolve
        // beneath it rather than replacing its last segment.
        DefaultApi = new Uri(configured is { Length: > 0 }
            ? configured.TrimEnd('/') + "/"
            : "https://store-service.example/api/");
    }

    /// <summary>The tier every installation asks for.</summary>
    public const string Tier = "full";

    public WindowsTarget Target => target;

    public StoreClient(HttpClient http, WindowsTarget target, Uri? api = null)
    {
        this.http = http; this.target = target;
        this.api = api ?? DefaultApi;
    }

    /// <summary>The store's start page, limited to what this host can install.</summary>
    public async Task<StoreFeatured> FeaturedAsync(CancellationToken cancellationToken = default)
    {
        var featured = await GetAsync<StoreFeatured>("v1/featured?kind=app", cancellationToken).ConfigureAwait(false);
        // Sections left empty by the filter are dropped; the hero list may become empty.
        return featured with
        {
            Hero = [.. featured.Hero.Where(Runs)],
            Sections = [.. featured.Sections.Select(s => s with { Gizlets = [.. s.Gizlets.Where(Runs)] }).Where(s => s.Gizlets.Count > 0)],
        };
    }

    /// <summary>One page of results, limited to what this host can install.</summary>
    public async Task<StoreSearch> SearchAsync(string query, string? cursor = null, int limit = 24, CancellationToken cancellationToken = default)
    {
        // The limit is passed as given, and the query is trimmed before it is escaped.
        var path = $"v1/gizlets?kind=app&q={Uri.EscapeDataString(query.Trim())}&limit={limit}";
        if (cursor is not null) path += "&cursor=" + Uri.EscapeDataString(cursor);
        var search = await GetAsync<StoreSearch>(path, cancellationToken).ConfigureAwait(false);
        // Filtering happens after paging, so a page may hold fewer than the limit.
        return search with { Gizlets = [.. search.Gizlets.Where(Runs)] };
    }

    public Task<StoreEvrilia> EvriliaAsync(string repo, CancellationToken cancellationToken = default) =>
        GetAsync<StoreEvrilia>("v1/gizlets/" + RepoPath(repo), cancellationToken);

    /// <summary>Whether this installation can use a result: it is an app and carries an archive for one
    /// of this Windows installation's targets.</summary>
    public bool Runs(StoreEvrilia evrilia) => evrilia.Kind == "app" && evrilia.Targets.Any(target.Runs);

    public async Task<StoreInstall> InstallAsync(StoreEvrilia evrilia, CancellationToken cancellationToken = default)
    {
        // The first of this host's triples that the evrilia offers wins, so the order of
        // target.Triples sets the preference.
        var triple = target.Triples.FirstOrDefault(evrilia.Targets.Contains)
            ?? throw new EvriliaException(EvriliaError.StoreNoPackage, evrilia.Repo);
        var install = await GetAsync<StoreInstall>($"v1/gizlets/{RepoPath(evrilia.Repo)}/install?target={Uri.EscapeDataString(triple)}&tier={Tier}", cancellationToken).ConfigureAwait(false);
        // An answer without address, digest and size cannot be downloaded and checked, so it
        // counts as not ready yet.
        if (install.Package is not { Url: not null, Sha256: not null, Size: not null })
            throw new EvriliaException(EvriliaError.StoreNotReady, evrilia.Repo);
        if (install.Kind != "app") throw new EvriliaException(EvriliaError.PackageService, install.Id);
        return install;
    }

    /// <summary>Which of these installed gizlets have a newer version — one question per target and
    /// per 200 gizlets rather than one per evrilia.</summary>
    public async Task<IReadOnlyList<StoreUpdate>> UpdatesAsync(IEnumerable<(StoreInstalled installed, string triple)> installed, CancellationToken cancellationToken = default)
    {
        var results = new List<StoreUpdate>();
        // Grouping by triple keeps one target per request; Chunk then caps each request at 200
        // gizlets, so 450 installs on one target make three requests (200, 200, 50).
        foreach (var group in installed.GroupBy(i => i.triple))
            foreach (var chunk in group.Select(i => i.installed).Chunk(200))
            {
                var request = new { target = group.Key, tier = Tier, gizlets = chunk.Select(evrilia => new { repo = evrilia.Repo, repositoryId = evrilia.RepositoryId, id = evrilia.Id, version = evrilia.Version }) };
                using var response = await http.PostAsJsonAsync(new Uri(api, "v1/updates"), request, JsonFile.Options, cancellationToken).ConfigureAwait(false);
                await EnsureSuccess(response).ConfigureAwait(false);
                var answer = await response.Content.ReadFromJsonAsync<UpdatesAnswer>(JsonFile.Options, cancellationToken).ConfigureAwait(false);
                // A missing body or list adds nothing rather than failing the whole question.
                results.AddRange(answer?.Gizlets ?? []);
            }
        return results;
    }

    private sealed record UpdatesAnswer { public List<StoreUpdate> Gizlets { get; init; } = new(); }

    /// <summary>
    /// Fetches the package into <paramref name="directory"/> and checks what the package promised:
    /// its size and its SHA-256. A mismatch, or any other failure, deletes the file again.
    /// </summary>
    public async Task<string> DownloadAsync(StorePackage package, string directory, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // Nothing is fetched for a package whose address, digest or size is unknown, because the
        // checks below need all three.
        if (package is not { Url: { } source, Sha256: { } sha256, Size: { } size })
            throw new EvriliaException(EvriliaError.StoreNotReady, package.File);
        // A promised size above the largest package PackageReader accepts is refused before any byte
        // is requested.
        if (size > PackageReader.MaxPackageBytes)
            throw new EvriliaException(EvriliaError.PackageTooLarge, $"{size} bytes");
        Directory.CreateDirectory(directory);
        // A fresh random name with CreateNew below means the download never overwrites an existing
        // file, even when two downloads run at once.
        var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".gzl");
        try
        {
            // ResponseHeadersRead streams the body instead of buffering it, so the size cap below
            // applies while bytes arrive.
            using var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            await EnsureSuccess(response).ConfigureAwait(false);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            var buffer = new byte[64 * 1024];
            var received = 0L;
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                received += read;
                // The count is checked before hashing or writing, so a body longer than promised
                // stops as soon as it passes the size and leaves at most one buffer over the limit
                // on disk.
                if (received > size) throw new EvriliaException(EvriliaError.PackageDownloadMismatch, $"more than {size} bytes");
                hash.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                // Progress runs from 0 to 1; a zero size never gets here, since any byte read
                // would exceed it.
                progress?.Report((double)received / size);
            }
            // A short body passes the loop, so the total is compared again once the stream ends.
            if (received != size) throw new EvriliaException(EvriliaError.PackageDownloadMismatch, $"{received} of {size} bytes");
            // Hex case is ignored, so the service may send the digest in upper or lower case.
            if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), sha256, StringComparison.OrdinalIgnoreCase))
                throw new EvriliaException(EvriliaError.PackageDownloadMismatch, "SHA-256");
            return path;
        }
        catch
        {
            // Also runs on cancellation, so no partial or unverified archive is left behind.
            File.Delete(path);
            throw;
        }
    }

    /// <summary>A repository as the service takes it: three safe segments, not <c>.</c> or <c>..</c>.</summary>
    internal static string RepoPath(string repo)
    {
        var parts = repo.Split('/');
        // Exactly three segments starting with github.com; the others allow only ASCII letters,
        // digits, '-', '.', '_' and never "." or "..", so a name cannot move the request to
        // another path on the service.
        if (parts.Length != 3 || parts[0] != "github.com"
            || parts.Skip(1).Any(p => p.Length == 0 || p is "." or ".." || !p.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')))
            throw new EvriliaException(EvriliaError.StoreUnavailable, "not a repository: " + repo);
        // Each segment is escaped but the separators stay, so the service sees a three-segment
        // path.
        return string.Join('/', parts.Select(Uri.EscapeDataString));
    }

    private async Task<T> GetAsync<T>(string path, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        // Only transport failures are translated here; cancellation and JSON errors pass through
        // unchanged.
        try { response = await http.GetAsync(new Uri(api, path), cancellationToken).ConfigureAwait(false); }
        catch (HttpRequestException error) { throw new EvriliaException(EvriliaError.StoreUnavailable, error.Message, error); }
        using (response)
        {
            await EnsureSuccess(response).ConfigureAwait(false);
            // A JSON null body becomes StoreUnavailable rather than a null result.
            return await response.Content.ReadFromJsonAsync<T>(JsonFile.Options, cancellationToken).ConfigureAwait(false)
                ?? throw new EvriliaException(EvriliaError.StoreUnavailable, "empty answer for " + path);
        }
    }

    private static async Task EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode) return;
        // The service's body goes into the exception message, so callers see its own explanation.
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // 404 means no package for this evrilia and 409 means not ready; every other status is
        // treated as the service being unavailable.
        throw response.StatusCode switch
        {
            System.Net.HttpStatusCode.NotFound => new EvriliaException(EvriliaError.StoreNoPackage, body),
            System.Net.HttpStatusCode.Conflict => new EvriliaException(EvriliaError.StoreNotReady, body),
            _ => new EvriliaException(EvriliaError.StoreUnavailable, $"{(int)response.StatusCode}: {body}"),
        };
    }
}
