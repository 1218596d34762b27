using System;
using Microsoft.Win32;

namespace Evrilia.Windows;

/// <summary>
/// Run at logon, per user, without elevating.
///
/// Uses the current user's Run key. The value holds the quoted path of the running executable followed by the
/// autostart argument; it counts as enabled only when it starts with the current executable's quoted path.
/// </summary>
public static class Autostart
{
    public const string Argument = "--autostart";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Evrilia Launcher";

    public static bool Enabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key, a non-string value or an unknown process path all read as disabled.
            // Quoting the path in the prefix means the entry written from a different executable
            // path does not count.
            return key?.GetValue(ValueName) is string v
                && Environment.ProcessPath is { } p
                && v.StartsWith('"' + p + '"', StringComparison.OrdinalIgnoreCase);
        }
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // With no known process path, even a request to enable removes the value.
        if (enabled && Environment.ProcessPath is { } p)
            key.SetValue(ValueName, $"\"{p}\" {Argument}");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
