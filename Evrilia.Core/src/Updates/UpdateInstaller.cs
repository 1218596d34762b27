namespace Evrilia.Core.Updates;

/// <summary>One installer the update manifest names: its file in the release, its SHA-256 and size.</summary>
public sealed record UpdateInstaller
{
    public string Path { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long Size { get; init; }
}
