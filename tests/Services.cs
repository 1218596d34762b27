/*
 * Test helpers. Server hosts the StandIn services on a loopback port the OS picks and serves files
 * that tests write into its temp data folder. TestKey makes ssh-ed25519 keys and SSHSIG-format
 * signatures for the signed manifests and checksum lists used by the other tests.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Evrilia.Core.Signing;
using Evrilia.Services;
using Microsoft.AspNetCore.Builder;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace Evrilia.Tests;

/// <summary>The stand-in services on a free loopback port, serving a data folder of the test's own.</summary>
public sealed class Server : IAsyncLifetime
{
    public TempFolder Temp { get; } = new();
    public string Data => Temp["data"];
    WebApplication? app;

    /// <summary>
    /// Assigned only in InitializeAsync, so it is unusable before xUnit has run that.
    /// </summary>
    public Uri Base { get; private set; } = null!;
    public Uri Api => new(Base, "api/");
    public HttpClient Http { get; } = new();

    /// <summary>
    /// Writes content at path under Data, creating any parent folders, and returns the full path.
    /// </summary>
    public string File(string path, byte[] content)
    {
        var full = Path.Combine(Data, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllBytes(full, content);
        return full;
    }

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Data);
        // Port 0 lets the OS choose a free port, and the bound address is read back from Urls
        // after start.
        app = StandIn.Create(Data, "http://127.0.0.1:0");
        await app.StartAsync();
        // The trailing slash makes relative addresses such as api/ resolve beneath Base instead of
        // replacing its last segment.
        Base = new Uri(app.Urls.First() + "/");
    }

    public async Task DisposeAsync()
    {
        // The app is disposed before the folder it serves is deleted.
        await app!.DisposeAsync();
        Http.Dispose();
        Temp.Dispose();
    }
}

/// <summary>An ssh-ed25519 key that signs as <c>ssh-keygen -Y sign</c> does.</summary>
public sealed class TestKey
{
    readonly Ed25519PrivateKeyParameters key = new(new SecureRandom());
    readonly byte[] blob;

    /// <summary>
    /// blob is the SSH wire-format public key: the length-prefixed algorithm name, then the
    /// length-prefixed 32-byte Ed25519 key.
    /// </summary>
    public TestKey() => blob = [.. Field("ssh-ed25519"u8), .. Field(key.GeneratePublicKey().GetEncoded())];

    /// <summary>The public key's base64, as authorized_keys and the launcher's build setting hold it.</summary>
    public string Base64 => Convert.ToBase64String(blob);
    public SshPublicKey Public => SshPublicKey.Parse("ssh-ed25519 " + Base64);

    public string Sign(byte[] message, string ns)
    {
        // tail holds the namespace, an empty reserved field and the hash name, in the same order
        // in both the signed data and the armored output.
        byte[] tail = [.. Field(Encoding.ASCII.GetBytes(ns)), .. Field([]), .. Field("sha512"u8)];
        // What gets signed is the SSHSIG magic, tail and the SHA-512 digest of the message, not
        // the message itself.
        byte[] signed = [.. "SSHSIG"u8, .. tail, .. Field(SHA512.HashData(message))];
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(signed, 0, signed.Length);
        byte[] signature = [.. Field("ssh-ed25519"u8), .. Field(signer.GenerateSignature())];
        // Armored layout: magic, version 1 as a big-endian four-byte number, public key, tail,
        // then the signature.
        byte[] armored = [.. "SSHSIG"u8, 0, 0, 0, 1, .. Field(blob), .. tail, .. Field(signature)];
        return "-----BEGIN SSH SIGNATURE-----\n" + Convert.ToBase64String(armored, Base64FormattingOptions.InsertLineBreaks)
            + "\n-----END SSH SIGNATURE-----\n";
    }

    /// <summary>
    /// SSH string encoding: a four-byte big-endian length followed by the bytes, so an empty value
    /// becomes four zero bytes.
    /// </summary>
    static byte[] Field(ReadOnlySpan<byte> value)
    {
        var field = new byte[4 + value.Length];
        BinaryPrimitives.WriteInt32BigEndian(field, value.Length);
        value.CopyTo(field.AsSpan(4));
        return field;
    }
}
