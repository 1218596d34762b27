using System.Buffers.Binary;
using Evrilia.Core.Flash;
using Microsoft.Win32.SafeHandles;

namespace Evrilia.Windows;

public static partial class DiskEnumerator
{
    /// <summary>What the disk says of itself; null when it cannot be asked.</summary>
    public static DeviceFacts? Query(SafeFileHandle disk)
    {
        Span<byte> number = stackalloc byte[12];
        if (Native.Ioctl(disk, Native.IOCTL_STORAGE_GET_DEVICE_NUMBER, default, number, out _) < 12)
            return null;

        // STORAGE_PROPERTY_QUERY for StorageDeviceProperty, PropertyStandardQuery.
        var descriptor = new byte[1024];
        var length = Native.Ioctl(disk, Native.IOCTL_STORAGE_QUERY_PROPERTY, stackalloc byte[12], descriptor, out _);
        if (length < 36)
            return null;
        var bus = BinaryPrimitives.ReadInt32LittleEndian(descriptor.AsSpan(28)) switch
        {
            7 => DiskBus.Usb,
            12 => DiskBus.Sd,
            13 => DiskBus.Mmc,
            _ => DiskBus.Unknown,
        };

        // No media answers no geometry: the disk is listed with no size.
        Span<byte> geometry = stackalloc byte[256];
        var hasGeometry = Native.Ioctl(disk, Native.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, default, geometry, out _) >= 32;

        Span<byte> changes = stackalloc byte[4];
        var counted = Native.Ioctl(disk, Native.IOCTL_STORAGE_CHECK_VERIFY2, default, changes, out _) >= 4;

        return new DeviceFacts(
            BinaryPrimitives.ReadInt32LittleEndian(number[4..]),
            bus,
            descriptor[10] != 0,
            DescriptorString(descriptor, length, 12),
            DescriptorString(descriptor, length, 16),
            DescriptorString(descriptor, length, 24),
            hasGeometry ? BinaryPrimitives.ReadInt64LittleEndian(geometry[24..]) : 0,
            hasGeometry ? BinaryPrimitives.ReadInt32LittleEndian(geometry[20..]) : 512,
            counted ? BinaryPrimitives.ReadUInt32LittleEndian(changes) : null);
    }
}
