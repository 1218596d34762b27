using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

/// <summary>
/// P/Invoke methods for WinRTRegFree.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    ///   Use Windows App SDK, e.g. call this function first if app is unpackaged.
    /// </summary>
    [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
