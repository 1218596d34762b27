using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Evrilia.Core.Flash;

/// <summary>
/// What a disk is, reduced to the facts that say whether it is the same card.
/// </summary>
/// <remarks>
/// Two disks at the same number are still different until everything else about
/// them matches as well: the reader, the card's serial, how often its media has
/// changed, when the reader arrived, and the volumes on it.
/// </remarks>
public sealed record DiskIdentity
{
    public int Number { get; init; }
    public string DevicePath { get; init; } = "";
    public long Size { get; init; }
    public DiskBus Bus { get; init; }
    public string Vendor { get; init; } = "";
    public string Product { get; init; } = "";
    public string Serial { get; init; } = "";
    /// <summary>
    /// Null means the disk did not report a count. SameAs then matches only another null, and
    /// DiskRules refuses such a disk outright.
    /// </summary>
    public uint? MediaChangeCount { get; init; }
    public long? ArrivedAt { get; init; }
    /// <summary>
    /// Kept as a flattened, sorted list so that SameAs can compare it item by item.
    /// </summary>
    public IReadOnlyList<string> Volumes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Volumes are flattened to "guid path|serial" strings and sorted ordinally, so two reads of
    /// the same card compare equal whatever order the system listed them in. A volume with no
    /// serial keeps only the path and the bar.
    /// </summary>
    public static DiskIdentity Of(DiskInfo disk) =>
        new()
        {
            Number = disk.Number,
            DevicePath = disk.DevicePath,
            Size = disk.Size,
            Bus = disk.Bus,
            Vendor = disk.Vendor,
            Product = disk.Product,
            Serial = disk.Serial,
            MediaChangeCount = disk.MediaChangeCount,
            ArrivedAt = disk.ArrivedAt,
            Volumes = disk.Volumes
                .Select(v => v.GuidPath + "|" + v.Serial?.ToString("x8", CultureInfo.InvariantCulture))
                .Order(StringComparer.Ordinal)
                .ToList()
        };

    /// <summary>
    /// True when the disk is the one that was asked about. A count the disk
    /// stopped reporting counts as a difference.
    /// </summary>
    public bool SameAs(DiskIdentity other) =>
        Number == other.Number
        && string.Equals(DevicePath, other.DevicePath, StringComparison.OrdinalIgnoreCase)
        && Size == other.Size
        && Bus == other.Bus
        && Vendor == other.Vendor
        && Product == other.Product
        && Serial == other.Serial
        && MediaChangeCount == other.MediaChangeCount
        && ArrivedAt == other.ArrivedAt
        && Volumes.SequenceEqual(other.Volumes, StringComparer.OrdinalIgnoreCase);
}
