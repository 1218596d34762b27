using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Evrilia.Core.Signing;

namespace Evrilia.Core.Updates;

/// <summary>
/// The launcher's own update manifest, signed under its own namespace.
/// </summary>
public sealed record UpdateManifest
{
    /// <summary>The release stream this manifest must name.</summary>
    public const string Product = "evrilia-windows";

    /// <summary>The signature namespace of the manifest.</summary>
    public const string Namespace = "evrilia-windows-update";

    /// <summary>The key the signature must come from.</summary>
    public const string TrustedKey =
        "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIOufi6KcTEdzzFcJKebLnrIPheleBWHLSz+6wrmqIB2F evrilia-windows-update";

    /// <summary>What this document is. A reader that meets anything else stops rather than guessing.</summary>
    public int Schema { get; init; }

    /// <summary>Always <see cref="Product"/>.</summary>
    public string Name { get; init; } = "";

    /// <summary>The version this manifest offers.</summary>
    public string Version { get; init; } = "";

    /// <summary>Always <c>v</c> followed by <see cref="Version"/>; the release is found under this tag.</summary>
    public string Tag { get; init; } = "";

    /// <summary>The full hex id the release was built from.</summary>
    public string Commit { get; init; } = "";

    /// <summary>When the release was published.</summary>
    public DateTimeOffset PublishedAt { get; init; }

    /// <summary>Release notes per UI language. A language the manifest does not declare falls
    /// back to English.</summary>
    public Dictionary<string, string> Notes { get; init; } = [];

    /// <summary>One installer per architecture this version is published for. An architecture the
    /// release does not cover is not an update (the machine stays on whatever it has).</summary>
    public Dictionary<string, UpdateInstaller> Installers { get; init; } = [];

    /// <summary>The notes for the launcher's language, falling back to English.</summary>
    public string NotesIn(string language)
        => Notes.TryGetValue(language, out var n) ? n : Notes.GetValueOrDefault("en", "");
}

/// <summary>
/// Where the update manifest lives and how the launcher decides it is newer, downloads the
/// installer it names, and makes sure what it downloaded is what the manifest describes.
/// </summary>
public sealed partial class UpdateChecker
{
    /// <summary>The default manifest address; <c>EVRILIA_UPDATE_URL</c> overrides it, for instance
    /// to point development at a local copy.</summary>
    public static readonly Uri DefaultManifest = new(
        Environment.GetEnvironmentVariable("EVRILIA_UPDATE_URL") is { Length: > 0 } url
            ? url : "https://evrilia.example/assets/windows/update.json");

    /// <summary>The transport envelope around the signed manifest body.</summary>
    internal sealed record Envelope
    {
        public string? Manifest { get; init; }
        public string? Signature { get; init; }
    }

    private HttpClient http;
    private SemVersion current;
    private string architecture;
    private SshPublicKey trusted;
    private readonly Uri manifestUrl;

    public UpdateChecker(HttpClient http, SemVersion current, string architecture,
                         SshPublicKey trusted, Uri? manifestUrl = null)
    {
        this.http = http;
        this.current = current;
        this.architecture = architecture;
        this.trusted = trusted;
        this.manifestUrl = manifestUrl ?? DefaultManifest;
    }

    /// <summary>
    /// A release asset name: one path component, nothing a URL or the filesystem reads as
    /// structure. The manifest is signed and the signer is trusted, but a component that
    /// reinterprets the directory would enlarge the blast radius of any future signer mistake
    /// for no gain.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._+-]{0,199}$")]
    private static partial Regex FileName();

    /// <summary>The version this running launcher is.</summary>
    public SemVersion Current => current;

    /// <summary>
    /// Fetches and verifies the signed manifest, asking caches on the way for a fresh copy.
    /// </summary>
    /// <returns>The update for this machine's architecture when it is newer and the manifest
    /// names a launcher installer, <c>null</c> otherwise.</returns>
    public async Task<LauncherUpdate?> CheckAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, manifestUrl);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        request.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-success status is reported as a bad manifest, so the caller sees one error kind
        // for an unreachable or unreadable manifest.
        if (!response.IsSuccessStatusCode)
            throw new EvriliaException(EvriliaError.UpdateBadManifest,
                $"{(int)response.StatusCode} from {manifestUrl}");

        Envelope? envelope;
        try
        {
            envelope = await response.Content
                .ReadFromJsonAsync<Envelope>(JsonFile.Options, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (JsonException e)
        {
            throw new EvriliaException(EvriliaError.UpdateBadManifest, e.Message, e);
        }
        // The final request URI is used in error text when one is present, so a failure names the
        // address the response came from after any redirects.
        return Accept(envelope, response.RequestMessage?.RequestUri ?? manifestUrl);
    }

    /// <summary>The verification half of <see cref="CheckAsync"/>, separated so the signature and
    /// manifest-rule checks can be exercised without a server.</summary>
    internal LauncherUpdate? Accept(Envelope? envelope, Uri from)
    {
        // The envelope, its body or its signature being missing all count as a bad manifest, and
        // no signature check is attempted.
        if (envelope?.Manifest is not { } body || envelope.Signature is not { } signature)
            throw new EvriliaException(EvriliaError.UpdateBadManifest, "no manifest or signature");
        // The signature covers the exact UTF-8 bytes of the body string, so verification happens
        // before parsing, and any field read later comes from signed text.
        if (!SshSignature.Verify(Encoding.UTF8.GetBytes(body), signature, trusted, UpdateManifest.Namespace))
            throw new EvriliaException(EvriliaError.SignatureInvalid, from.ToString());

        UpdateManifest manifest;
        try
        {
            // A body of the JSON literal null deserializes to null and is turned into the same
            // bad-manifest error as malformed JSON.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(body, JsonFile.Options)
                       ?? throw new JsonException("null");
        }
        catch (JsonException e)
        {
            throw new EvriliaException(EvriliaError.UpdateBadManifest, e.Message, e);
        }

        // Only schema 1 is understood; any other value, or a manifest for a different product, is
        // rejected rather than read.
        if (manifest.Schema != 1 || manifest.Name != UpdateManifest.Product)
            throw new EvriliaException(EvriliaError.UpdateBadManifest,
                $"schema {manifest.Schema} of {manifest.Name}");
        // The tag must be exactly "v" plus the version; for example version 2.1.0 needs tag
        // "v2.1.0", because the tag becomes a segment of the download address.
        if (!SemVersion.TryParse(manifest.Version, out var version)
            || manifest.Tag != "v" + manifest.Version)
            throw new EvriliaException(EvriliaError.UpdateBadManifest,
                "version " + manifest.Version + ", tag " + manifest.Tag);
        // An equal or older version is not an update, so it returns null instead of throwing.
        if (version.Value <= current)
            return null;
        if (!manifest.Installers.TryGetValue(architecture, out var installer))
            return null;

        // Done here too, because the download path is built before the installer ever runs: a
        // hostile document must not address a file outside the release's own directory.
        if (!FileName().IsMatch(installer.Path) || installer.Path.Contains("..", StringComparison.Ordinal)
            || installer.Sha256.Length != 64
            || !installer.Sha256.All(Uri.IsHexDigit) || installer.Size <= 0)
            throw new EvriliaException(EvriliaError.UpdateBadManifest, "installer " + installer.Path);

        // The address is relative to the manifest URL, so for a manifest at
        // ".../windows/update.json", tag "v2.1.0" and path "setup.exe", this gives
        // ".../windows/releases/v2.1.0/setup.exe".
        Uri installerUrl = new(manifestUrl,
            $"releases/{manifest.Tag}/{installer.Path}");
        return new(manifest, version.Value, installer, installerUrl);
    }

    /// <summary>
    /// Downloads the installer, resuming what a previous run left behind and verifying the whole
    /// file against the manifest before handing back its path. Returns the existing path when a
    /// past run already got this installer fully right.
    /// </summary>
    public async Task<string> DownloadAsync(LauncherUpdate update, string directory,
                                            IProgress<double>? progress = null,
                                            CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(directory);
        string final = Path.Combine(directory, update.Installer.Path);
        string partial = final + ".partial";

        // A file already at the final path is reused only if it still matches; otherwise it is
        // deleted so it cannot be handed back unverified.
        if (File.Exists(final))
        {
            if (await MatchesAsync(final, update.Installer, cancellationToken).ConfigureAwait(false))
                return final;
            File.Delete(final);
        }

        long have = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A partial longer than the manifest's size can never verify, so it is discarded and the
        // download starts over rather than resuming past the end.
        if (have > update.Installer.Size)
        {
            File.Delete(partial);
            have = 0;
        }
        if (have < update.Installer.Size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, update.InstallerUrl);
            // A Range request is sent only when a partial exists, asking for bytes from the
            // current length to the end.
            if (have > 0)
                request.Headers.Range = new RangeHeaderValue(have, null);
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                                                      cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new EvriliaException(EvriliaError.UpdateDownloadMismatch,
                    $"{(int)response.StatusCode} from {update.InstallerUrl}");

            // A server allowed to ignore a request for Range must be believed: appending to a
            // partial whose server ignored the offset would hash as something else entirely.
            bool resumed = have > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent;
            // Append only when the server answered 206 to a ranged request; any other success
            // carries the whole file, so the partial is truncated and the count restarts at zero.
            await using var output = new FileStream(partial,
                resumed ? FileMode.Append : FileMode.Create,
                FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
            if (!resumed)
                have = 0;
            await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken)
                                                     .ConfigureAwait(false);
            byte[] buffer = new byte[64 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The byte count is checked before each write, so a response longer than the
                // manifest size stops as soon as it passes that size and never writes the excess.
                have += read;
                if (have > update.Installer.Size)
                    throw new EvriliaException(EvriliaError.UpdateDownloadMismatch, "too long");
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                // Progress is the fraction of the manifest size, from 0 to 1; a resumed download
                // starts above 0.
                progress?.Report((double)have / update.Installer.Size);
            }
        }

        // The file is verified whole even after a resume, because bytes left by an earlier run are
        // covered only by this final hash and length check.
        if (!await MatchesAsync(partial, update.Installer, cancellationToken).ConfigureAwait(false))
        {
            File.Delete(partial);
            throw new EvriliaException(EvriliaError.UpdateDownloadMismatch, update.Installer.Path);
        }
        // The installer takes its final name only after it has verified, so a file under that name
        // has passed the check once, although it is still checked again on the next run.
        File.Move(partial, final, overwrite: true);
        return final;
    }

    /// <summary>Whether a file on disk is exactly what the manifest describes: its integrity hash
    /// and its length.</summary>
    public static async Task<bool> MatchesAsync(string path, UpdateInstaller installer,
                                                CancellationToken cancellationToken = default)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                                              64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        return await MatchesAsync(file, installer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The stream form of the same check.</summary>
    public static async Task<bool> MatchesAsync(Stream file, UpdateInstaller installer,
                                                CancellationToken cancellationToken = default)
    {
        // Length is compared before hashing, so a file of the wrong size is rejected without
        // reading it.
        if (file.Length != installer.Size)
            return false;
        byte[] hash = await SHA256.HashDataAsync(file, cancellationToken).ConfigureAwait(false);
        // The hex comparison ignores case, so a manifest may state the hash in upper or lower
        // case.
        return string.Equals(Convert.ToHexStringLower(hash), installer.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// A manifest accepted as genuine and as a later version: the installer to fetch, everything
/// verification needs, and the address it is fetched from (manifest <c>releases/</c> plus tag
/// plus path, every part verified above).
/// </summary>
public sealed record LauncherUpdate(
    UpdateManifest Manifest, SemVersion Version, UpdateInstaller Installer, Uri InstallerUrl);
