namespace Evrilia.Core.Flash;

public sealed record DiskInfo
{
    public int Number { get; init; }

    public string DevicePath { get; init; } = "";
    public long Size { get; init; }
    /// <summary>
    /// Defaults to 512 when the device reports no sector size.
    /// </summary>
    public int BytesPerSector { get; init; } = 512;
    public DiskBus Bus { get; init; }
    public bool RemovableMedia { get; init; }

    /// <summary>The reader's name as the device reports it, empty when it reports nothing.</summary>
    public string Vendor { get; init; } = "";

    public string Product { get; init; } = "";

    /// <summary>The serial the device reports.</summary>
    public string Serial { get; init; } = "";

    /// <summary>The device's media change count; null where the device cannot count.</summary>
    public uint? MediaChangeCount { get; init; }

    /// <summary>When the card was noticed; null where that is not known.</summary>
    public long? ArrivedAt { get; init; }

    public IReadOnlyList<DiskVolume> Volumes { get; init; } = [];

    /// <summary>True when the system volume is on this disk.</summary>
    public bool HoldsSystem { get; init; }

    /// <summary>
    /// Vendor and product joined with a space, leaving out blank parts; empty when both are blank.
    /// </summary>
    public string Reader =>
        string.Join(' ', new[] { Vendor, Product }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();

    /// <summary>
    /// Only labelled volumes are listed; unlabelled ones are left out.
    /// </summary>
    public string VolumeNames => string.Join(", ", Volumes.Select(v => v.Label).Where(l => !string.IsNullOrWhiteSpace(l)));

    /// <summary>
    /// A card counts as already set up when any volume is labelled GIZLETBOOT, in any letter case.
    /// </summary>
    public bool HasEvriliaOs => Volumes.Any(v => string.Equals(v.Label, "GIZLETBOOT", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A card carrying one of the stock volume labels.
    /// </summary>
    public bool LooksLikeStockCard => Volumes.Any(
        v => string.Equals(v.Label, "ROMS", StringComparison.OrdinalIgnoreCase)
          || string.Equals(v.Label, "EASYROMS", StringComparison.OrdinalIgnoreCase));
}
