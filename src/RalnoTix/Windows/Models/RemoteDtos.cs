/*
 * Payloads exchanged with the phone through the transport bridge. RemoteAppSummaryDto is one entry
 * of the application list (running or installed only, with an optional PNG icon). LiveWorkspaceDto
 * is the live workspace state of one pin, FollowStatusDto one bot run that can be followed, and
 * WatchAlertPushExt one alert pushed to the phone. IncomingRalnoTixExt is a command coming from the
 * phone.
 */

namespace RalnoTix.Windows.Models;

/// <summary>
/// One application offered to the workspace picker and the phone. IsInstalledOnly marks an app
/// that has no running window and must be launched first; IconPngB64 is null when no icon was
/// found.
/// </summary>
public sealed record RemoteAppSummaryDto
{
    public string BundleId { get; init; } = "";
    public string Name { get; init; } = "";
    public string? IconPngB64 { get; init; }
    public bool IsInstalledOnly { get; init; }
}

/// <summary>
/// Live workspace state of one pin as the phone sees it. Bot is null when the viewer has no
/// control or there is nothing to show. Materials maps a material id to its file name, and
/// Excluded lists the material ids left out of the current task.
/// </summary>
internal sealed class LiveWorkspaceDto
{
    public BotLiveDto? Bot { get; init; }
    public bool Shared { get; init; }
    public bool Agent { get; init; }
    public string TaskName { get; init; } = "";
    public string Trigger { get; init; } = "";
    public string Name { get; init; } = "";
    public bool EndOnly { get; init; }
    public string Prompt { get; init; } = "";
    public string Suggestion { get; init; } = "";
    public string Notes { get; init; } = "";
    public Dictionary<string, string> Materials { get; init; } = [];
    public string[] Excluded { get; init; } = [];
}

/// <summary>
/// One line of a pin's timeline as the phone sees it: Kind is the item kind ("rule" for bot
/// events), TimestampMs is Unix milliseconds and TimeText the local "HH:mm".
/// </summary>
internal sealed class WatchTimelineDto
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public long TimestampMs { get; init; }
    public string TimeText { get; init; } = "";
    public string Headline { get; init; } = "";
    public string Summary { get; init; } = "";
}

/// <summary>
/// A running bot that the phone may follow: its id, the bundle ID of its first window, the app
/// name, the template name, whether it is paused, and whether the phone may ask to share it.
/// </summary>
public sealed record FollowStatusDto(
    string Id,
    string BundleId,
    string App,
    string Template,
    bool Paused,
    bool CanRequest);

/// <summary>
/// A command sent from the phone for one pin. ActionKind names the action ("watch", "agent",
/// "task", "trigger", "material", "once", "bot…" and so on). Question carries the question text or
/// the id argument (task name, trigger name, material id). Every field may be missing.
/// </summary>
public sealed class IncomingRalnoTixExt
{
    public string? PinId { get; init; }
    public string? ActionKind { get; init; }
    public string? Question { get; init; }
    public string? Keyword { get; init; }
    public string? NewName { get; init; }
    public bool? Enabled { get; init; }
}

/// <summary>
/// One alert pushed to the phone. AlertId matches the timeline item it was recorded as, Severity is
/// "info" or "warning", TimestampMs is Unix milliseconds (UTC), and ThumbnailBase64 is the window's
/// JPEG thumbnail when one was attached.
/// </summary>
public sealed class WatchAlertPushExt
{
    public string AlertId { get; init; } = "";
    public string PinId { get; init; } = "";
    public string AppName { get; init; } = "";
    public string BundleId { get; init; } = "";
    public string Headline { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Severity { get; init; } = "info";
    public ulong TimestampMs { get; init; }
    public string? ThumbnailBase64 { get; init; }
}
