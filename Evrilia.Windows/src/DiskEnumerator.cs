/*
 * Lists the machine's disks with their volumes and decides, conservatively, whether each disk
 * holds anything the running Windows needs. List collects every volume once, with the disk numbers
 * its extents sit on and a system flag, then resolves the caller's protected paths to volume GUID
 * paths and describes each disk interface against both. A disk counts as holding the system when
 * one of its volumes is flagged or protected, when its partition table holds Windows system
 * partition types, or when the disk-0 fallback applies. Layout reads that fail or come back
 * malformed are treated as holding the system.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Evrilia.Core.Flash;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Evrilia.Windows;

/// <summary>Enumerates and describes Windows disks.</summary>
public static partial class DiskEnumerator
{
    /// <summary>
    /// Per-disk values that Describe copies one for one into DiskInfo, alongside the device path,
    /// the volume list and the system verdict.
    /// </summary>
    public sealed record DeviceFacts(
        int Number,
        DiskBus Bus,
        bool RemovableMedia,
        string? Vendor,
        string? Product,
        string? Serial,
        long Size,
        int BytesPerSector,
        uint? MediaChangeCount);

    public static IReadOnlyList<DiskInfo> List(IEnumerable<string>? protectedPaths = null)
    {
        // Volumes and protected paths are resolved once per call and shared by every disk, rather
        // than re-queried per disk.
        var volumes = Volumes();
        var protectedVolumes = ProtectedVolumes(protectedPaths ?? []);
        var list = new List<DiskInfo>();
        foreach (var (path, arrived) in DiskInterfaces())
        {
            // Describe returns null when the device cannot be opened or queried, and such disks
            // are left out of the result.
            var info = Describe(path, volumes, protectedVolumes);
            if (info is not null)
                list.Add(info with { ArrivedAt = arrived });
        }
        // Interfaces come back in setup enumeration order, so the list is sorted by disk number.
        list.Sort((a, b) => a.Number.CompareTo(b.Number));
        return list;
    }

    /// <summary>
    /// Re-enumerates every volume on each call. A volume whose extents span several disks is
    /// returned for each of them.
    /// </summary>
    public static IReadOnlyList<DiskVolume> VolumesOf(int number)
        => Volumes().Where(v => v.Disks.Contains(number)).Select(v => v.Volume).ToList();

    private static DiskInfo? Describe(
        string path, List<(DiskVolume Volume, HashSet<int> Disks, bool System)> volumes,
        HashSet<string> protectedVolumes)
    {
        using var handle = Native.OpenForQuery(path);
        if (handle.IsInvalid || Query(handle) is not { } facts) return null;

        // A volume lands in every disk its extents touch, so a spanned volume counts toward each
        // of its disks.
        var mine = volumes.Where(v => v.Disks.Contains(facts.Number)).ToList();
        // The checks run cheapest first: the flags already gathered, then a fresh partition-layout
        // read, which can itself answer true on any read failure.
        var holdsSystem =
            mine.Any(v => v.System || protectedVolumes.Contains(v.Volume.GuidPath))
            || HasSystemPartitions(handle)
            // Disk 0 on an unknown bus with no visible volumes is treated as holding the system.
            || (facts.Bus == DiskBus.Unknown && facts.Size > 0
                && mine.Count == 0 && facts.Number == 0);

        return new DiskInfo
        {
            Number = facts.Number,
            DevicePath = path,
            Size = facts.Size,
            BytesPerSector = facts.BytesPerSector,
            Bus = facts.Bus,
            RemovableMedia = facts.RemovableMedia,
            Vendor = facts.Vendor,
            Product = facts.Product,
            Serial = facts.Serial,
            MediaChangeCount = facts.MediaChangeCount,
            Volumes = [.. mine.Select(v => v.Volume)],
            HoldsSystem = holdsSystem,
        };
    }

    private static readonly Guid EfiSystem = new("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
    private static readonly Guid MicrosoftReserved = new("e3c9e316-0b5c-4db8-817d-f92df00215ae");
    private static readonly Guid WindowsRecovery = new("de94bba4-06d1-4d40-a16a-bfd50179d6ac");

    /// <summary>True when the drive carries anything Windows needs just to be Windows.</summary>
    public static bool HasSystemPartitions(SafeFileHandle disk)
    {
        // The layout has a 48-byte header followed by 144-byte entries. The style sits at offset
        // 0, the entry count at offset 4, and the partition type at offset 32 of each entry.
        const uint GetDriveLayout = 458832;
        // Buffers grow from room for 128 entries (48 + 144 × 128 = 18480 bytes) by doubling up to
        // 4096 entries, which makes six tries. If every try is too small, the method falls through
        // to true.
        for (var entries = 128; entries <= 4096; entries *= 2)
        {
            var buffer = new byte[48 + 144 * entries];
            var returned = Native.Ioctl(disk, GetDriveLayout,
                [], buffer, out var error);
            // Only errors 122 and 234 mean try a larger buffer; any other failure leaves returned
            // below 48 and yields true on the next line.
            if (returned < 0 && (error == 122 || error == 234)) continue;
            if (returned < 48) return true;               // bytes we cannot read mean danger
            var style = BinaryPrimitives.ReadInt32LittleEndian(buffer);
            var count = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(4));
            // The claimed entry count must fit inside the bytes actually returned. A negative
            // count or one that would overrun is treated like an unreadable table.
            if (count < 0 || 48 + (long)count * 144 > returned) return true;

            for (var i = 0; i < count; i++)
            {
                var entry = buffer.AsSpan(48 + i * 144, 144);
                if (style == 1)                           // GPT
                {
                    var typeId = new Guid(entry.Slice(32, 16));
                    if (typeId == EfiSystem || typeId == MicrosoftReserved || typeId == WindowsRecovery)
                        return true;
                }
                else if (style == 0)                      // MBR
                {
                    var type = entry[32];
                    if (type is 0x27 or 0xEF) return true; // recovery, EFI
                }
                else return style != 2;                   // unlabeled: nothing to destroy
            }
            return false;
        }
        return true;                                      // refusing is the safe side
    }

    private static string DescriptorString(byte[] descriptor, int length, int offsetField)
    {
        // The descriptor stores an int32 byte offset at offsetField. An offset of zero, below zero
        // or at or past length means the string is absent.
        var offset = BinaryPrimitives.ReadInt32LittleEndian(descriptor.AsSpan(offsetField));
        if (offset <= 0 || offset >= length) return "";
        // The string runs to the first zero byte, or to length if none. For example, offset 12
        // with a zero at 20 yields bytes 12 to 19, trimmed.
        var end = Array.IndexOf(descriptor, (byte)0, offset, length - offset);
        if (end < 0) end = length;
        return Encoding.ASCII.GetString(descriptor, offset, end - offset).Trim();
    }

    /// <summary>Every disk interface present, with when it arrived when the bus says.</summary>
    private static unsafe List<(string Path, long? Arrived)> DiskInterfaces()
    {
        var list = new List<(string, long?)>();
        // A return of -1 means the device set could not be built, and the result is then an empty
        // list.
        var set = Native.SetupDiGetClassDevs(Native.DiskInterface, 0, 0, 2 | 16);
        if (set == -1) return list;
        try
        {

            for (uint i = 0; ; i++)
            {
                var iface = new Native.DeviceInterfaceData { Size = (uint)sizeof(Native.DeviceInterfaceData) };
                if (!Native.SetupDiEnumDeviceInterfaces(set, 0, Native.DiskInterface, i, ref iface))
                    break;
                // The first call only reports the size needed. Sizes under 8 or over 4096 bytes
                // are skipped, which bounds the allocation.
                Native.SetupDiGetDeviceInterfaceDetail(set, ref iface, null, 0, out var needed, 0);
                if (needed is < 8 or > 4096)
                    continue;

                var buffer = new byte[(int)needed];
                var devInfo = new Native.DevInfoData { Size = (uint)sizeof(Native.DevInfoData) };
                fixed (byte* p = buffer)
                {
                    *(int*)p = 8;                       // detail's cbSize, not the struct's
                    if (!Native.SetupDiGetDeviceInterfaceDetail(set, ref iface, p, needed, out _, (IntPtr)(&devInfo)))
                        continue;

                    // Last-arrival time straight from the bus where it keeps one:
                    // reading time afterwards names the moment our own enumeration ran.
                    long ft = 0;
                    var has = Native.SetupDiGetDeviceProperty(set, ref devInfo, Native.LastArrivalDate,
                        out var type, (byte*)&ft, 8, out _, 0) && type == 16 && ft > 0;
                    // The device path begins 4 bytes into the detail buffer as a zero-terminated
                    // UTF-16 string. The arrival value is kept only when the property call
                    // succeeded, its type is 16 and the value is positive.
                    list.Add((new string((char*)(p + 4)), has ? ft : null));
                }
            }

        }
        finally { Native.SetupDiDestroyDeviceInfoList(set); }
        return list;
    }

    /// <summary>When the device behind this path arrived, where the bus says.</summary>
    public static long? ArrivalOf(string devicePath)
        => DiskInterfaces().FirstOrDefault(d =>
            string.Equals(d.Path, devicePath, StringComparison.OrdinalIgnoreCase)).Arrived;

    private static unsafe List<(DiskVolume Volume, HashSet<int> Disks, bool System)> Volumes()
    {
        // Volume extents come back as an 8-byte header whose first int32 is the count, then
        // 24-byte entries that each begin with a disk number. The buffer leaves room for 32
        // entries.
        const uint VolumeDiskExtents = 5636096;
        const uint GetPartitionInfo = 458824;
        var list = new List<(DiskVolume, HashSet<int>, bool)>();
        var system = SystemLetters();

        var name = stackalloc char[300];
        var label = stackalloc char[261];
        var filesystem = stackalloc char[261];

        // A return of -1 means no volume could be enumerated; otherwise name already holds the
        // first volume, hence the do-while.
        var find = Native.FindFirstVolume(name, 300);
        if (find == -1)
            return list;
        try
        {
            do
            {
                var guid = new string(name);
                var mounts = MountPoints(guid);
                var disks = new HashSet<int>();
                // Only bare drive-letter mounts such as "C:" or "C:\" are matched against the
                // system letters; folder mount points never mark a volume as system.
                var isSystem = mounts.Any(m => m.Length is 2 or 3 && system.Contains(char.ToUpperInvariant(m[0])) && m[1] == ':');

                // The trailing backslash is trimmed before the volume is opened, while GuidPath
                // and the other calls keep it.
                using (var volume = Native.OpenForQuery(guid.TrimEnd('\\')))
                {
                    if (!volume.IsInvalid)
                    {
                        var extents = new byte[8 + 24 * 32];
                        var got = Native.Ioctl(volume, VolumeDiskExtents,
                            [], extents, out var error);
                        if (got >= 8)
                        {
                            var count = BinaryPrimitives.ReadInt32LittleEndian(extents);
                            // Both the reported count and the returned byte count bound the loop,
                            // so a count larger than what arrived stops at the last complete
                            // entry.
                            for (var i = 0; i < count && 8 + (i + 1) * 24 <= got; i++)
                                disks.Add(BinaryPrimitives.ReadInt32LittleEndian(extents.AsSpan(8 + i * 24)));
                        }
                        var layout = new byte[144];
                        // The partition record's first int32 is its style and its type GUID sits
                        // at offset 32. Only GPT volumes are checked, so MBR volumes rely on their
                        // drive letter alone.
                        if (Native.Ioctl(volume, GetPartitionInfo, [], layout, out _) >= 144
                            && BinaryPrimitives.ReadInt32LittleEndian(layout) == 1)  // GPT
                        {
                            var partitionType = new Guid(layout.AsSpan(32, 16));
                            if (partitionType == EfiSystem || partitionType == MicrosoftReserved || partitionType == WindowsRecovery)
                                isSystem = true;
                        }
                    }
                }

                uint? serial = null;
                string? fs = null, vol = null;
                // When volume information cannot be read, the label, file system and serial stay
                // null while the volume is still listed.
                if (Native.GetVolumeInformation(guid, label, 261, out var s, out _, out _, filesystem, 261))
                {
                    serial = s;
                    vol = new string(label);
                    fs = new string(filesystem);
                }

                list.Add((new DiskVolume
                {
                    GuidPath = guid,
                    MountPoint = mounts.FirstOrDefault(m => m.Length == 3 && m[1] == ':'),
                    Label = vol,
                    FileSystem = fs,
                    Serial = serial,
                }, disks, isSystem));
            }
            while (Native.FindNextVolume(find, name, 300));
        }
        finally { Native.FindVolumeClose(find); }
        return list;
    }

    private static unsafe List<string> MountPoints(string guidPath)
    {
        var buffer = stackalloc char[2048];
        if (!Native.GetVolumePathNamesForVolumeName(guidPath, buffer, 2048, out var returned))
            return [];
        // The API fills a zero-separated list of paths. The length is clamped to the buffer, and
        // the empty entries from the terminators are dropped.
        return new string(buffer, 0, (int)Math.Min(returned, 2048))
            .Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private static HashSet<char> SystemLetters()
    {
        var letters = new HashSet<char>();
        // Only paths shaped like "X:..." with an ASCII letter contribute, upper-cased, so UNC or
        // empty values add nothing.
        void Add(string? path) { if (path is { Length: >= 2 } && path[1] == ':'
            && char.IsAsciiLetter(path[0])) letters.Add(char.ToUpperInvariant(path[0])); }

        Add(Environment.GetEnvironmentVariable("SystemDrive"));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.System));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        Add(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        Add(Path.GetTempPath());
        Add(AppContext.BaseDirectory);

        try
        {
            using var memory = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management");
            foreach (var entry in memory?.GetValue("PagingFiles") as string[] ?? [])
            {
                // Paging-file entries that start with "?:" stand for the system drive, so that
                // letter is added in their place.
                if (entry.StartsWith(@"?:", StringComparison.Ordinal))
                    Add(Environment.GetEnvironmentVariable("SystemDrive"));
                else Add(entry);
            }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { }
        return letters;
    }

    private static unsafe HashSet<string> ProtectedVolumes(IEnumerable<string> paths)
    {
        var volumes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mount = stackalloc char[300];
        var guid = stackalloc char[300];
        // Each path maps to the root of its volume and then to that volume's GUID path. Paths that
        // fail either step are silently skipped. The set ignores case when matched against
        // GuidPath.
        foreach (var path in paths)
            if (Native.GetVolumePathName(path, mount, 300)
                && Native.GetVolumeNameForVolumeMountPoint(new string(mount), guid, 300))
                volumes.Add(new string(guid));
        return volumes;
    }

    /// <summary>True on Windows, where this module can run.</summary>
    public static bool Supported => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
}
