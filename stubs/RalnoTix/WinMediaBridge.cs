/*
 * Stand-in for the native window-media bridge (window list, foreground window, capture, secure
 * desktop, Ctrl+Alt+Del). The native library is not available here, so this reports no windows,
 * no foreground window and a failed capture, which the callers already treat as "nothing to show".
 */
namespace RalnoTix.Windows.Bridge;

internal static class WinMediaBridge
{
    /// <summary>Writes the window list as UTF-8 JSON into the buffer; returns the byte count (0: none).</summary>
    public static int dp_win_list_windows(byte[] buffer, int capacity) => 0;

    public static ulong dp_win_get_foreground_hwnd() => 0;

    public static int dp_win_is_secure_desktop_active() => 0;

    /// <summary>Nonzero: the secure attention sequence was not sent.</summary>
    public static int dp_win_send_sas() => -1;

    /// <summary>0: captured, 1: unchanged since <paramref name="hash"/>, other: failed.</summary>
    public static int CaptureWindow(ulong hwnd, ref byte[] buffer, out int width, out int height, ref ulong hash)
    {
        width = 0;
        height = 0;
        return -1;
    }
}
