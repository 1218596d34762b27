/*
 * Gives sector-level reads and writes on a physical disk that bypass the system cache, so each
 * write goes straight to the device. Open checks the path, opens the device and takes the disk's
 * size and sector size from its drive geometry. Read and Write check that offset and length are
 * whole sectors inside the disk, then pass every transfer through one aligned native buffer, a
 * chunk at a time. Since all calls share that buffer, an instance handles one transfer at a time.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

using Evrilia.Core.Flash;

using Microsoft.Win32.SafeHandles;

namespace Evrilia.Windows;

/// <summary>Physical disk opened through FILE_FLAG_NO_BUFFERING and FILE_FLAG_WRITE_THROUGH. The
/// buffer is sector-aligned and one chunk long, reused for every read and write — the kernel
/// requires aligned user buffers for unbuffered access.</summary>
public sealed unsafe class RawDisk : IBlockDevice
{
    public long Length { get; }
    public int SectorSize { get; }
    public SafeFileHandle Handle => handle;

    /// <summary>
    /// 4 &lt;&lt; 20 is 4,194,304 bytes, so a 10 MiB write goes out as chunks of 4, 4 and 2 MiB.
    /// </summary>
    private const int BufferBytes = 4 << 20;

    private readonly SafeFileHandle handle;
    private byte* buffer;

    private RawDisk(SafeFileHandle handle, long length, int sectorSize)
    {
        this.handle = handle;
        Length = length;
        SectorSize = sectorSize;
        // The 4096-byte alignment is a multiple of both 512- and 4096-byte sectors.
        buffer = (byte*)NativeMemory.AlignedAlloc(BufferBytes, 4096);
    }

    public static RawDisk Open(string devicePath)
    {
        if (!devicePath.StartsWith(@"\\?\", StringComparison.Ordinal))
            throw new ArgumentException("Not a device interface path", nameof(devicePath));
        var handle = Native.CreateFile(devicePath,
            Native.GENERIC_READ | Native.GENERIC_WRITE, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE, 0,
            Native.OPEN_EXISTING, Native.FILE_FLAG_NO_BUFFERING | Native.FILE_FLAG_WRITE_THROUGH, 0);
        if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError());

        Span<byte> geometry = stackalloc byte[256];
        int error;
        // The fields read below end at byte 32, so a shorter reply, or a negative error result,
        // closes the handle and throws.
        if (Native.Ioctl(handle, Native.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, default, geometry, out error) < 32)
        {
            handle.Dispose();
            throw new Win32Exception(error);
        }
        // In DISK_GEOMETRY_EX, BytesPerSector sits at offset 20 and DiskSize at offset 24.
        return new RawDisk(handle, BinaryPrimitives.ReadInt64LittleEndian(geometry[24..]), BinaryPrimitives.ReadInt32LittleEndian(geometry[20..]));
    }

    public void Write(long offset, ReadOnlySpan<byte> data)
    {
        Check(offset, data.Length);
        for (var done = 0; done < data.Length;)
        {
            var count = Math.Min(BufferBytes, data.Length - done);
            // Only the first count bytes of the buffer are used, so the last chunk may be smaller
            // than the buffer.
            data.Slice(done, count).CopyTo(new Span<byte>(buffer, count));
            RandomAccess.Write(handle, new ReadOnlySpan<byte>(buffer, count), offset + done);
            done += count;
        }
    }

    public void Read(long offset, Span<byte> data)
    {
        Check(offset, data.Length);
        for (var done = 0; done < data.Length;)
        {
            var count = Math.Min(BufferBytes, data.Length - done);
            var read = RandomAccess.Read(handle, new Span<byte>(buffer, count), offset + done);
            // A short read is not retried; it throws instead.
            if (read != count)
                throw new IOException($"Read {read} of {count} bytes at {offset + done}");
            new ReadOnlySpan<byte>(buffer, count).CopyTo(data.Slice(done, count));
            done += count;
        }
    }

    public void Flush()
    {
        if (!Native.FlushFileBuffers(handle))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
    }

    /// <summary>Ask the kernel to re-read the disk's properties and partition layout.</summary>
    public void UpdateProperties() => Native.IoctlOrThrow(handle, Native.IOCTL_DISK_UPDATE_PROPERTIES);

    /// <summary>The media change count reported by the driver; null when the driver does
    /// not report it.</summary>
    public uint? MediaChangeCount()
    {
        Span<byte> output = stackalloc byte[4];
        var transferred = Native.Ioctl(handle, Native.IOCTL_STORAGE_CHECK_VERIFY2, default, output, out _);
        // A negative error result also falls below 4 and gives null.
        return transferred < 4 ? null : BinaryPrimitives.ReadUInt32LittleEndian(output);
    }

    private void Check(long offset, int length)
    {
        // A zero length at a sector-aligned offset passes, and the copy loops then do nothing.
        if (offset < 0 || offset % SectorSize != 0 || length % SectorSize != 0 || offset + length > Length)
            throw new ArgumentOutOfRangeException(nameof(offset), $"{length} bytes at {offset} on a {Length}-byte disk of {SectorSize}-byte sectors");
    }

    public void Dispose()
    {
        handle.Dispose();
        NativeMemory.AlignedFree(buffer);
        // A second Dispose frees null, which does nothing.
        buffer = null;
    }
}
