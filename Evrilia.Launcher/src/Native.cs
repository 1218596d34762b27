using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Evrilia.Launcher;

internal static partial class Native
{
    /// <summary>Brings the window to the foreground, as a second start or the tray icon asks.</summary>
    public static void Focus(IntPtr window) => SetForegroundWindow(window);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(IntPtr window);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static partial bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint processId);
}
