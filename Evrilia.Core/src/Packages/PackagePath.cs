namespace Evrilia.Core.Packages;

/// <summary>
/// The names inside a package, which become files on Windows: a name must be a relative path that
/// Windows creates as written, inside the app's own folder.
/// </summary>
public static class PackagePath
{
    private static readonly string[] Devices =
        ["CON", "PRN", "AUX", "NUL", .. Enumerable.Range(1, 9).SelectMany(n => new[] { $"COM{n}", $"LPT{n}" })];

    public static bool IsValid(string name) =>
        name.Length > 0 && name.Split('/').All(IsValidSegment);

    private static bool IsValidSegment(string segment) =>
        segment.Length > 0 && segment is not ("." or "..")
        // Windows drops a trailing dot or space, so the file would not carry the name listed.
        && segment[^1] is not ('.' or ' ')
        && !segment.Any(c => c < 0x20 || c is '\\' or ':' or '<' or '>' or '"' or '|' or '?' or '*')
        && !Devices.Contains(segment.Split('.')[0].TrimEnd(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Names that land on one file on Windows, which ignores case, share a key.</summary>
    public static string CollisionKey(string name) => name.ToUpperInvariant();

    /// <summary>The full path of <paramref name="name"/> under <paramref name="directory"/>, never outside it.</summary>
    public static string Resolve(string directory, string name)
    {
        var root = Path.GetFullPath(directory);
        var path = Path.GetFullPath(Path.Combine(root, name));
        if (!IsValid(name) || !path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new EvriliaException(EvriliaError.PackageBadPath, name);
        return path;
    }
}
