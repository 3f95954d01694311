/*
 * Turns starting at login on or off through the current user's Run key, pointing it at this
 * executable.
 */
using Microsoft.Win32;

namespace RalnoTix.Windows.Services.Startup;

internal static class LaunchAtStartupManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RalnoTix";

    internal static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue(ValueName, false);
    }
}
