/*
 * Carries hook events as immutable records, keeps a mutable snapshot for each session, and holds
 * the hook options; a snapshot's two ID fields are fixed at creation, while its phase, text and
 * match fields change in place.
 */
namespace RalnoTix.Windows.Models;

internal sealed record AgentHookEvent(
    Guid Id,
    AgentKind Agent,
    AgentHookPhase Phase,
    string RawEvent,
    string SessionId,
    string Cwd,
    string ProjectName,
    string Headline,
    string Detail,
    string Command,
    int Pid,
    int[] AncestorPids,
    ulong TimestampMs)
{
    /// <summary>
    /// Detail is dropped when it is blank or Headline already contains it, ignoring case, so
    /// Headline "Waiting for input" with Detail "INPUT" gives "[name] Waiting for input" without
    /// the repeat.
    /// </summary>
    internal string SummaryText =>
        string.IsNullOrWhiteSpace(Detail) || Headline.Contains(Detail, StringComparison.OrdinalIgnoreCase)
            ? $"[{Agent.DisplayName()}] {Headline}"
            : $"[{Agent.DisplayName()}] {Headline} · {Detail}";
}

internal sealed class AgentSessionSnapshot
{
    internal string Id { get; init; } = "";

    internal string SessionId { get; init; } = "";

    internal AgentKind Agent { get; set; }

    internal AgentHookPhase Phase { get; set; }

    internal string Cwd { get; set; } = "";

    internal string ProjectName { get; set; } = "";

    internal string Headline { get; set; } = "";

    internal string Detail { get; set; } = "";

    /// <summary>
    /// Starts at the time the instance is created, not at the minimum date, unless it is set.
    /// </summary>
    internal DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;

    internal string? MatchedPinId { get; set; }

    internal ulong? MatchedWindowHandle { get; set; }

    internal uint? MatchedPid { get; set; }

    internal DateTime? LastAlertAtUtc { get; set; }
}

public sealed class AgentHookConfig
{
    public bool Enabled { get; set; } = true;

    public bool NotifyOnCompletion { get; set; } = true;

    public bool AutoWatchUnpinnedSessions { get; set; }

    public bool AlwaysDispatchExternalPush { get; set; }

    public bool BotExternalPushEnabled { get; set; }

    public ExternalPushLinkMode ExternalPushLinkMode { get; set; }

    public List<string> MutedDirectories { get; set; } = [];

    /// <summary>
    /// By default hooks and completion notices are on, the other switches are off, and presence
    /// waits 45 seconds.
    /// </summary>
    public int PresenceAwaySeconds { get; set; } = 45;
}
