namespace Evrilia.Core;

/// <summary>A semantic version, MAJOR.MINOR.PATCH with an optional pre-release; build metadata is
/// dropped, since it does not take part in the order.</summary>
public readonly record struct SemVersion(int Major, int Minor, int Patch, string Prerelease = "")
    : IComparable<SemVersion>
{
    public static bool TryParse(string? text, out SemVersion? version)
    {
        version = null;
        if (string.IsNullOrEmpty(text)) return false;
        var core = text.Split('+')[0];
        var dash = core.IndexOf('-');
        var prerelease = dash < 0 ? "" : core[(dash + 1)..];
        var parts = (dash < 0 ? core : core[..dash]).Split('.');
        if (parts.Length != 3 || !parts.All(Number) || (dash >= 0 && !prerelease.Split('.').All(Identifier)))
            return false;
        version = new SemVersion(int.Parse(parts[0]), int.Parse(parts[1]), int.Parse(parts[2]), prerelease);
        return true;
    }

    // No leading zeroes, as semver asks, and small enough for an int.
    private static bool Number(string part) =>
        part.Length is > 0 and < 10 && part.All(char.IsAsciiDigit) && (part == "0" || part[0] != '0');

    private static bool Identifier(string part) =>
        part.Length > 0 && part.All(c => char.IsAsciiLetterOrDigit(c) || c == '-');

    public int CompareTo(SemVersion other)
    {
        var order = (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
        // default(SemVersion) has no pre-release string at all.
        var (left, right) = (Prerelease ?? "", other.Prerelease ?? "");
        if (order != 0 || left == right) return order;
        // A release ranks above any of its pre-releases.
        if (left.Length == 0) return 1;
        if (right.Length == 0) return -1;
        var mine = left.Split('.');
        var theirs = right.Split('.');
        for (var i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
        {
            var numeric = (long.TryParse(mine[i], out var a), long.TryParse(theirs[i], out var b));
            order = numeric switch
            {
                (true, true) => a.CompareTo(b),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(mine[i], theirs[i]),
            };
            if (order != 0) return order;
        }
        return mine.Length.CompareTo(theirs.Length);
    }

    public static bool operator <(SemVersion left, SemVersion right) => left.CompareTo(right) < 0;
    public static bool operator >(SemVersion left, SemVersion right) => left.CompareTo(right) > 0;
    public static bool operator <=(SemVersion left, SemVersion right) => left.CompareTo(right) <= 0;
    public static bool operator >=(SemVersion left, SemVersion right) => left.CompareTo(right) >= 0;

    public override string ToString() =>
        string.IsNullOrEmpty(Prerelease) ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{Prerelease}";
}
