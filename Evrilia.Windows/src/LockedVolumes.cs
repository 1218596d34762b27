using System.ComponentModel;
using System.Runtime.InteropServices;

using Evrilia.Core.Flash;

using Microsoft.Win32.SafeHandles;

namespace Evrilia.Windows;

/// <summary>
/// Every volume on the target exclusively locked and dismounted until disposed — one refused
/// volume throws and releases the ones already taken. Retries while the volume is busy, until
/// the timeout runs out.
/// </summary>
public sealed class LockedVolumes : IDisposable
{
    private readonly List<SafeFileHandle> handles = [];

    public static LockedVolumes Lock(IEnumerable<DiskVolume> volumes, TimeSpan timeout)
    {
        var locked = new LockedVolumes();
        try
        {
            foreach (var volume in volumes)
            {
                // open the volume itself, not its root directory
                var handle = Native.CreateFile(volume.GuidPath.TrimEnd('\\'),
                    Native.GENERIC_READ | Native.GENERIC_WRITE, Native.FILE_SHARE_READ | Native.FILE_SHARE_WRITE, 0,
                    Native.OPEN_EXISTING, 0, 0);
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError(), volume.GuidPath);
                // Added before locking, so a failure further on still has this handle closed by
                // the catch.
                locked.handles.Add(handle);

                // The timeout runs separately for each volume, so the total wait can reach the
                // timeout times the volume count.
                var deadline = DateTime.UtcNow + timeout;
                // The call is repeated every 250 ms until the lock is granted, and the last error
                // is kept for the exception.
                while (Native.Ioctl(handle, Native.FSCTL_LOCK_VOLUME, default, default, out var error) < 0)
                {
                    if (DateTime.UtcNow > deadline) throw new Win32Exception(error, (volume.MountPoint ?? volume.GuidPath) + " is in use");
                    Thread.Sleep(250);
                }
                // Dismounting after the lock has been taken means no new handles can open the
                // volume between the two steps.
                Native.IoctlOrThrow(handle, Native.FSCTL_DISMOUNT_VOLUME);
            }
            return locked;
        }
        catch
        {
            locked.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        foreach (var handle in handles)
        {
            // The unlock result is ignored, so releasing the remaining handles continues even if
            // one unlock fails; calling Dispose again does nothing, because the list has been
            // cleared.
            Native.Ioctl(handle, Native.FSCTL_UNLOCK_VOLUME, default, default, out _);
            handle.Dispose();
        }
        handles.Clear();
    }
}
