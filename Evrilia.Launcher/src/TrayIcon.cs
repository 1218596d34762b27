using System.Runtime.InteropServices;
using H.NotifyIcon.Core;

namespace Evrilia.Launcher;

/// <summary>The launcher's icon in the notification area; clicking it brings the window back.</summary>
internal sealed partial class TrayIcon : IDisposable
{
    private readonly H.NotifyIcon.Core.TrayIcon icon;
    private readonly nint handle;

    /// <param name="window">the window the icon stands for; the icon's messages go to a window of H.NotifyIcon's own</param>
    public TrayIcon(IntPtr window, Action activate)
    {
        // 1 is IMAGE_ICON; 0x50 is LR_LOADFROMFILE | LR_DEFAULTSIZE.
        handle = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", "evrilia.ico"), 1, 0, 0, 0x50);
        icon = new H.NotifyIcon.Core.TrayIcon(H.NotifyIcon.Core.TrayIcon.CreateUniqueGuidForProcessPath("Evrilia Launcher")) { ToolTip = Strings.AppName, Icon = handle };
        icon.Create();
        icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent is MouseEvent.IconLeftMouseUp or MouseEvent.IconDoubleClick) activate();
        };
    }

    public void Dispose()
    {
        icon.Dispose();
        if (handle != 0) DestroyIcon(handle);
    }

    [LibraryImport("user32.dll", EntryPoint = "LoadImageW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint LoadImage(nint instance, string name, uint type, int width, int height, uint flags);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DestroyIcon(nint icon);
}
