/*
 * Tests UpdateChecker against signed update manifests served by the shared local server. Publish
 * writes an installer and an update.json envelope holding the manifest JSON as a string plus an
 * SSH signature over its UTF-8 bytes. The checker is built with a current version, the x64
 * architecture and key.Public. CheckAsync checks the signature and the version, and DownloadAsync
 * checks the installer hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Evrilia.Core;
using Evrilia.Core.Updates;

namespace Evrilia.Tests;

public sealed class UpdateTests(Server server) : IClassFixture<Server>
{
    readonly TestKey key = new();
    readonly byte[] installer = RandomNumberGenerator.GetBytes(100_000);

    /// <summary>Publishes version 2.0.0 with an installer for x64, its manifest signed by <paramref name="signer"/>.</summary>
    Uri Publish(string folder, TestKey signer, string? sha256 = null)
    {
        // The installer is written under releases/v2.0.0 below folder, while the manifest names
        // only the file.
        server.File($"{folder}/releases/v2.0.0/evrilia-setup-2.0.0.exe", installer);
        // A given sha256 replaces the real hash inside the signed manifest, so the signature still
        // passes but the download must fail.
        var manifest = JsonSerializer.Serialize(new UpdateManifest
        {
            Schema = 1, Name = UpdateManifest.Product, Version = "2.0.0", Tag = "v2.0.0",
            Notes = new() { ["en"] = "Faster." },
            Installers = new() { ["x64"] = new UpdateInstaller
            {
                Path = "evrilia-setup-2.0.0.exe", Size = installer.Length,
                Sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(installer)),
            } },
        }, JsonFile.Options);
        // The signature covers the exact serialized string, so the manifest is embedded as text
        // rather than as an object.
        var envelope = new { Manifest = manifest, Signature = signer.Sign(Encoding.UTF8.GetBytes(manifest), UpdateManifest.Namespace) };
        server.File($"{folder}/update.json", JsonSerializer.SerializeToUtf8Bytes(envelope, JsonFile.Options));
        return new Uri(server.Base, $"{folder}/update.json");
    }

    UpdateChecker Checker(Uri manifest, string current = "1.0.0") =>
        new(server.Http, SemVersion.TryParse(current, out var v) ? v.Value : default, "x64", key.Public, manifest);

    [Fact]
    public async Task ANewerSignedReleaseIsDownloadedAndVerified()
    {
        var checker = Checker(Publish("windows", key));
        var update = await checker.CheckAsync();

        Assert.NotNull(update);
        Assert.Equal("2.0.0", update.Version.ToString());
        // Notes has only en, and asking for ja returns the en text.
        Assert.Equal("Faster.", update.Manifest.NotesIn("ja"));
        using var temp = new TempFolder();
        var path = await checker.DownloadAsync(update, temp.Path);
        Assert.Equal(installer, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task UpdatesAreRefusedUnlessSignedNewerAndMatching()
    {
        Assert.Equal(EvriliaError.SignatureInvalid,
            (await Assert.ThrowsAsync<EvriliaException>(() => Checker(Publish("forged", new TestKey())).CheckAsync())).Error);

        // A release at the current version yields null rather than an update.
        Assert.Null(await Checker(Publish("same", key), current: "2.0.0").CheckAsync());

        // Content that is not JSON gives UpdateBadManifest.
        server.File("garbled/update.json", "<html>"u8.ToArray());
        Assert.Equal(EvriliaError.UpdateBadManifest,
            (await Assert.ThrowsAsync<EvriliaException>(() => Checker(new Uri(server.Base, "garbled/update.json")).CheckAsync())).Error);

        var mismatched = Checker(Publish("mismatch", key, sha256: new string('a', 64)));
        var update = await mismatched.CheckAsync();
        using var temp = new TempFolder();
        Assert.Equal(EvriliaError.UpdateDownloadMismatch,
            (await Assert.ThrowsAsync<EvriliaException>(() => mismatched.DownloadAsync(update!, temp.Path))).Error);
        // Nothing stays in the target folder after a hash mismatch.
        Assert.Empty(Directory.GetFiles(temp.Path));
    }
}
