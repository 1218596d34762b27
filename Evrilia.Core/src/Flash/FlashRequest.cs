using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrilia.Core.Flash;

/// <summary>
/// The whole of what an elevated copy needs to write one disk, and nothing
/// else.
/// </summary>
/// <remarks>
/// Passed as unpadded, URL-safe base64 of its JSON, and checked again on
/// decoding.
/// </remarks>
public sealed record FlashRequest
{
    /// <summary>
    /// Which of these fields are present at all. A request whose schema does
    /// not match what it asks for is refused.
    /// </summary>
    public int Schema { get; init; } = 1;
    /// <summary>
    /// The card was recorded when it was chosen, so the elevated side can compare it with the disk
    /// it finds before writing.
    /// </summary>
    public DiskIdentity Disk { get; init; } = new();

    public string ImagePath { get; init; } = "";
    public long ImageSize { get; init; }
    public string ImageSha256 { get; init; } = "";

    /// <summary>
    /// Schema 2.
    /// </summary>
    public bool KeepData { get; init; }

    /// <summary>
    /// The pipe progress and the finished answer travel on. Its name is
    /// checked on decoding.
    /// </summary>
    public string Pipe { get; init; } = "";
    public string Language { get; init; } = "en";

    /// <summary>
    /// Padding is stripped and + and / are replaced, so the request passes as a single command-line
    /// token. Decode undoes both steps.
    /// </summary>
    public string Encode() =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(this, FlashJson.Default.FlashRequest))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static FlashRequest Decode(string text)
    {
        if (text.Length > 16000)
            throw new FormatException("Request too long");
        string b64 = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding. For example, a length of 10 gets two '=' added, and a multiple of
        // 4 gets none.
        b64 += new string('=', (4 - b64.Length % 4) % 4);
        FlashRequest r = JsonSerializer.Deserialize(Convert.FromBase64String(b64),
            FlashJson.Default.FlashRequest) ?? throw new FormatException("Empty request");
        // KeepData true must come with schema 2 and false with schema 1. Any other pairing is
        // refused.
        if (r.Schema != (r.KeepData ? 2 : 1))
            throw new FormatException($"Request schema {r.Schema}");
        if (r.ImageSha256.Length != 64 || !r.ImageSha256.All(Uri.IsHexDigit))
            throw new FormatException("Bad image hash");
        // The pipe name must be at most 64 characters of ASCII letters, digits and dashes,
        // starting with the fixed prefix, so the request cannot name some other pipe.
        if (!r.Pipe.StartsWith("evrilia-flash-", StringComparison.Ordinal)
            || r.Pipe.Length > 64
            || !r.Pipe.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            throw new FormatException("Bad pipe name");
        return r;
    }
}
