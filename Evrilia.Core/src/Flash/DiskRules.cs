namespace Evrilia.Core.Flash;

/// <summary>
/// Which disks the program will write to.
/// </summary>
public static class DiskRules
{
    /// <summary>
    /// Above this a card is almost certainly not one.
    /// </summary>
    public const long LargeCard = 256L * 1000 * 1000 * 1000;

    /// <summary>A short reason the disk may not be written, or null.</summary>
    public static string? Refusal(DiskInfo disk, long imageBytes = 0)
    {
        // The system disk is refused before anything else, so that reason wins even when other
        // rules also fail.
        if (disk.HoldsSystem)
            return "holds the system";
        if (disk.Bus is not (DiskBus.Usb or DiskBus.Sd or DiskBus.Mmc))
            return "is not a USB or SD card reader";
        if (!disk.RemovableMedia)
            return "is a fixed disk, not a card";
        // Without a media change count or an arrival time, DiskIdentity.SameAs could not notice a
        // swapped card or a replugged reader.
        if (disk.MediaChangeCount is null)
            return "cannot tell when its card is changed";
        if (disk.ArrivedAt is null)
            return "cannot tell when the reader is plugged in again";
        if (disk.Size <= 0)
            return "has no media";
        if (disk.BytesPerSector is not (512 or 4096))
            return $"has {disk.BytesPerSector}-byte sectors";
        // An imageBytes of zero, the default, never fails this check, so callers that leave it out
        // skip the size test.
        if (imageBytes > disk.Size)
            return "is smaller than the image";
        return null;
    }
}
