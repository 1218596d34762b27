using System.Buffers.Binary;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Evrilia.Core.Signing;

/// <summary>
/// An ssh-ed25519 public key, parsed from its own blob. Only the first key on the line is taken;
/// comments may surround it.
/// </summary>
public sealed class SshPublicKey
{
    private SshPublicKey(byte[] blob, byte[] key)
    {
        Blob = blob;
        Key = key;
    }

    internal byte[] Blob { get; }
    internal byte[] Key { get; }

    /// <summary>Parses one ssh-ed25519 public-key line: "ssh-ed25519 AAAA…". Comments may follow.</summary>
    public static SshPublicKey Parse(string text)
    {
        var fields = text.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        // Only the first "ssh-ed25519" token counts, so a line holding two keys yields the first
        // and any text before it is skipped.
        var at = Array.IndexOf(fields, "ssh-ed25519");
        if (at < 0 || at + 1 >= fields.Length)
            throw new FormatException("Not an ssh-ed25519 public key");
        var blob = Convert.FromBase64String(fields[at + 1]);
        var reader = new SshReader(blob);
        if (reader.String() != "ssh-ed25519")
            throw new FormatException("Not an ssh-ed25519 public key");
        var key = reader.Bytes();
        // An ed25519 public key is exactly 32 bytes, and trailing data after it in the blob is
        // refused rather than ignored.
        if (key.Length != 32 || !reader.AtEnd)
            throw new FormatException("Not an ssh-ed25519 public key");
        return new SshPublicKey(blob, key);
    }
}

/// <summary>
/// Verification of an ssh-ed25519 signature over a message the caller already holds — ssh-keygen's
/// "sshsig" armor, which is one PEM block; every whitespace character is dropped before the base64 decodes.
/// </summary>
public static class SshSignature
{
    /// <summary>
    /// Whether <paramref name="armored"/> is namespace <paramref name="ns"/>'s signature by
    /// <paramref name="trusted"/> over <paramref name="message"/>. Anything ill-formed is false.
    /// </summary>
    public static bool Verify(ReadOnlySpan<byte> message, string armored, SshPublicKey trusted, string ns)
    {
        try
        {
            var blob = Dearmor(armored);
            if (!blob.AsSpan().StartsWith(Magic)) return false;
            var reader = new SshReader(blob, Magic.Length);
            if (reader.UInt32() != 1) return false;                // sshsig is at protocol version 1
            var publicKey = reader.Bytes();
            var signedNamespace = reader.String();
            var reserved = reader.Bytes();                         // reserved — part of the signed block all the same
            var hashName = reader.String();
            var digest = reader.Bytes();
            // The embedded key must match the trusted blob byte for byte, so a valid signature by
            // any other key is false before any crypto runs.
            if (!reader.AtEnd || !publicKey.AsSpan().SequenceEqual(trusted.Blob) || signedNamespace != ns) return false;
            // The hash choice only selects what the message is condensed to before signing —
            // never a choice between two signature schemes, so exactly one body is checked and
            // any other hash name is refused outright.
            var condensed = hashName switch
            {
                "sha512" => SHA512.HashData(message),
                "sha256" => SHA256.HashData(message),
                _ => null,
            };
            if (condensed is null) return false;
            var sigReader = new SshReader(digest);
            if (sigReader.String() != "ssh-ed25519") return false;   // the trusted key is ed25519 — anything else was another's
            var raw = sigReader.Bytes();
            if (raw.Length != 64 || !sigReader.AtEnd) return false;

            // The signed bytes are the signature container minus the signature itself: not the
            // message, not the outer blob, not the base64 text — each differs by a byte that changes the result.
            using var body = new MemoryStream();
            body.Write(Magic);
            WriteString(body, System.Text.Encoding.ASCII.GetBytes(ns));
            WriteString(body, reserved);
            WriteString(body, System.Text.Encoding.ASCII.GetBytes(hashName));
            WriteString(body, condensed);
            var signed = body.ToArray();
            var verifier = new Ed25519Signer();
            // The second argument is the offset into trusted.Key, which Parse has already held to
            // 32 bytes.
            verifier.Init(false, new Ed25519PublicKeyParameters(trusted.Key, 0));
            verifier.BlockUpdate(signed, 0, signed.Length);
            return verifier.VerifySignature(raw);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException)
        {
            return false;                                          // too short to read, not quite base64 — none of that is ours
        }
    }

    private static byte[] Dearmor(string armored)
    {
        var from = armored.IndexOf("-----BEGIN SSH SIGNATURE-----", StringComparison.Ordinal);
        var to = armored.IndexOf("-----END SSH SIGNATURE-----", StringComparison.Ordinal);
        // A missing END marker or one before BEGIN is refused, so a reversed or cut armor never
        // reaches the decoder.
        if (from < 0 || to < from) throw new FormatException("Not an SSH signature");
        // Every whitespace character, not just the line breaks.
        return Convert.FromBase64String(string.Concat(
            armored[(from + "-----BEGIN SSH SIGNATURE-----".Length)..to].Where(c => !char.IsWhiteSpace(c))));
    }

    private static void WriteString(Stream stream, ReadOnlySpan<byte> value)
    {
        Span<byte> length = stackalloc byte[4];
        // The length goes first as four big-endian bytes: a 6-byte value writes 00 00 00 06 and
        // then the value.
        BinaryPrimitives.WriteUInt32BigEndian(length, (uint)value.Length);
        stream.Write(length);
        stream.Write(value);
    }

    private static readonly byte[] Magic = "SSHSIG"u8.ToArray();    // sshsig's magic preamble, fixed by the format
}

/// <summary>
/// Big-endian length-prefixed fields, as ssh's encodings use them. A truncated field throws
/// <see cref="FormatException"/> — the caller treats every such blob as a signature that verifies not.
/// </summary>
internal sealed class SshReader(byte[] data, int position = 0)
{
    /// <summary>
    /// True only when every byte has been consumed; callers use it to refuse trailing data.
    /// </summary>
    public bool AtEnd => position == data.Length;

    public uint UInt32()
    {
        if (data.Length - position < 4) throw new FormatException("Truncated");
        var value = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(position));
        position += 4;
        return value;                                              // read as unsigned — the same 32 bits, unchecked, cannot go negative
    }

    public byte[] Bytes()
    {
        var length = UInt32();
        // Compared as unsigned against what remains, so a length near 4 GB throws here instead of
        // overflowing the int cast below.
        if (length > data.Length - position) throw new FormatException("Truncated");
        var value = data.AsSpan(position, (int)length).ToArray();
        position += (int)length;
        return value;
    }

    public string String() => System.Text.Encoding.ASCII.GetString(Bytes());      // every ssh string in a signature or public key is ASCII
}
