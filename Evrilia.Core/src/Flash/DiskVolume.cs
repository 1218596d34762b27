/*
 * Describes one volume found on a disk by its path, mount point, label, filesystem and optional
 * serial.
 */
namespace Evrilia.Core.Flash;

public sealed record DiskVolume
{
    /// <summary>
    /// The volume's GUID path, <c>\\?\Volume{...}</c>.
    /// </summary>
    public string GuidPath { get; init; } = "";

    public string MountPoint { get; init; } = "";
    public string Label { get; init; } = "";
    public string FileSystem { get; init; } = "";
    public uint? Serial { get; init; }
}
