/*
 * Holds a screen region as left, top, width and height values.
 */
namespace RalnoTix.Windows.Models;

internal record BotArea(double Left, double Top, double Width, double Height);

/// <summary>A live window as owned right now: the pid with its start time, so a reused pid gives another key.</summary>
internal sealed record BotWindowKey(string BundleId, ulong WindowHandle, uint ProcessId, long StartedUtcTicks);
