namespace Evrilia.Core.Flash;

/// <summary>Trust classification for a local helper artifact on disk.</summary>
public static class HelperTrust
{
    /// <summary>True iff the trust conditions hold. <paramref name="samePublisher"/> must not be
    /// <i>explicitly</i> false. When an expected SHA is known, it must match the file on disk. When
    /// no expected SHA is available, trust holds for an unpackaged run but not for a packaged one.</summary>
    /// <param name="samePublisher">Result of the publisher check; <c>null</c> when it is not known.</param>
    /// <param name="expectedSha256">SHA256 the helper is expected to have, if known.</param>
    /// <param name="actualSha256">SHA256 of the helper file as found on disk.</param>
    /// <param name="packaged">True when the helper is resolved from a packaged context where the embedded
    /// asset was expected to exist; false for an unpackaged dev/CLI run.</param>
    public static bool Allows(bool? samePublisher, string? expectedSha256, string actualSha256, bool packaged)
    {
        // Only an explicit false refuses here; a null result, meaning the publisher check is
        // unknown, falls through to the checksum rules below.
        if (samePublisher == false)
            return false;
        // An empty expected SHA counts the same as null, so only an unpackaged run is trusted
        // without a checksum.
        if (string.IsNullOrEmpty(expectedSha256))
            return !packaged;
        // Case is ignored so that uppercase and lowercase hex forms of the same digest compare
        // equal.
        return string.Equals(expectedSha256, actualSha256, StringComparison.OrdinalIgnoreCase);
    }
}
