/*
 * One top-level window in the JSON list the window-media bridge writes for dp_win_list_windows.
 */
namespace RalnoTix.Windows.Services;

internal sealed class NativeWindowJsonItem
{
    public ulong WindowId { get; set; }
    public string BundleId { get; set; } = "";
    public string AppName { get; set; } = "";
    public string Title { get; set; } = "";
}
