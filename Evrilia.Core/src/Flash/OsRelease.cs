/*
 * Immutable records describing a tagged release's download links and a hashed local card image.
 */
namespace Evrilia.Core.Flash;

public sealed record OsRelease(string Tag, Uri Image, Uri Checksums, string? ImageSha256 = null, long? ImageBytes = null);

public sealed record CardImage(string Path, long Size, string Sha256, bool Official, string Tag);
