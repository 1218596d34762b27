/*
 * Exercises OS image publishing and verification against the shared local server fixture. Each
 * test publishes a gzipped random image into its own folder, along with a SHA256SUMS list, a
 * signature over that list and a latest.json pointer. It then drives OsImages through LatestAsync
 * and DownloadAsync, or through LocalAsync for files already on disk. The fixture is shared by the
 * whole class, so distinct folder names keep each test's files apart.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Evrilia.Core;
using Evrilia.Core.Flash;

namespace Evrilia.Tests;

public sealed class ImageTests(Server server) : IClassFixture<Server>
{
    readonly TestKey key = new();
    /// <summary>
    /// Random bytes, made fresh for every test, since xUnit builds a new class instance per test.
    /// </summary>
    readonly byte[] image = RandomNumberGenerator.GetBytes(300_000);
    /// <summary>
    /// A Progress with no handler, passed where reports are required but never examined.
    /// </summary>
    readonly Progress<(string Text, double Fraction)> quiet = new();

    /// <summary>
    /// The GZipStream must be disposed before ToArray so its trailer reaches output, which is why
    /// its using block closes before the return.
    /// </summary>
    static byte[] Gzip(byte[] data)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest)) gzip.Write(data);
        return output.ToArray();
    }

    /// <summary>Publishes a release whose checksums are signed by <paramref name="signer"/>.</summary>
    OsImages Publish(string folder, TestKey signer, byte[]? served = null)
    {
        // Only the served image bytes change when served is given. The checksum and its signature
        // still come from the genuine gzip, so a different served file must fail the checksum, not
        // the signature.
        var gz = Gzip(image);
        server.File($"{folder}/evrilia-os-1.0.img.gz", served ?? gz);
        var sums = Encoding.UTF8.GetBytes($"{Convert.ToHexStringLower(SHA256.HashData(gz))}  evrilia-os-1.0.img.gz\n");
        server.File($"{folder}/SHA256SUMS", sums);
        // The checksum list is signed, not the image. A signer other than key makes the OsImages
        // below, built with key.Public, reject the signature.
        server.File($"{folder}/SHA256SUMS.sig", Encoding.ASCII.GetBytes(signer.Sign(sums, OsImages.Namespace)));
        server.File($"{folder}/latest.json", Encoding.UTF8.GetBytes(
            $$"""{"tag":"v1.0","image":"evrilia-os-1.0.img.gz","checksums":"SHA256SUMS","image_bytes":{{gz.Length}}}"""));
        // The download folder is the fixture's temp path joined with folder, which the tampered
        // test inspects afterwards.
        return new OsImages(server.Http, key.Public, Path.Combine(server.Temp.Path, folder), new Uri(server.Base, $"{folder}/latest.json"));
    }

    [Fact]
    public async Task TheOfficialImageIsCheckedAndUnpacked()
    {
        var images = Publish("os", key);
        var release = await images.LatestAsync(default);
        Assert.Equal("v1.0", release.Tag);
        Assert.Equal(new Uri(server.Base, "os/evrilia-os-1.0.img.gz"), release.Image);

        var card = await images.DownloadAsync(release, quiet, default);
        // Size and Sha256 describe the unpacked image, not the downloaded gzip, and a signed
        // release counts as Official.
        Assert.Equal((image.Length, Convert.ToHexStringLower(SHA256.HashData(image)), true, "v1.0"), (card.Size, card.Sha256, card.Official, card.Tag));
        Assert.Equal(image, File.ReadAllBytes(card.Path));
    }

    [Fact]
    public async Task AnImageIsRefusedUnlessItsSignedChecksumMatches()
    {
        var forged = Publish("forged", new TestKey());
        Assert.Equal(EvriliaError.SignatureInvalid, (await Assert.ThrowsAsync<EvriliaException>(async () =>
            await forged.DownloadAsync(await forged.LatestAsync(default), quiet, default))).Error);

        // Appending one byte yields a gzip that differs from the one listed in SHA256SUMS.
        var tampered = Publish("tampered", key, served: Gzip([.. image, 1]));
        Assert.Equal(EvriliaError.ImageBadChecksum, (await Assert.ThrowsAsync<EvriliaException>(async () =>
            await tampered.DownloadAsync(await tampered.LatestAsync(default), quiet, default))).Error);
        // A failed checksum leaves no file behind in the download folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(server.Temp.Path, "tampered")));
    }

    [Fact]
    public async Task ALocalImageOrItsGzipIsTakenAsItIs()
    {
        using var temp = new TempFolder();
        // No release address is given, so only local files are involved.
        var images = new OsImages(server.Http, key.Public, temp["images"]);
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(image));
        File.WriteAllBytes(temp["mine.img"], image);
        File.WriteAllBytes(temp["mine.img.gz"], Gzip(image));

        // An uncompressed image is used in place at its own path and is not official.
        var plain = await images.LocalAsync(temp["mine.img"], quiet, default);
        Assert.Equal((temp["mine.img"], image.Length, sha256, false), (plain.Path, plain.Size, plain.Sha256, plain.Official));
        // A gzip is unpacked into the images folder under its name without .gz, and its hash
        // matches the plain image's.
        var unpacked = await images.LocalAsync(temp["mine.img.gz"], quiet, default);
        Assert.Equal((Path.Combine(temp["images"], "mine.img"), image.Length, sha256), (unpacked.Path, unpacked.Size, unpacked.Sha256));
    }
}
