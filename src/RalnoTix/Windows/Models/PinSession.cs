/*
 * Mutable per-window state models. CandidateWindowInfo describes a window that can be offered for
 * pinning. WatchRuleConfig holds the rule toggles, and WatchTimelineItem is one alert entry. Each
 * PinSession owns one rule config and a timeline list, plus its watch, reply, speech, material and
 * thumbnail state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalnoTix.Windows.Services;

namespace RalnoTix.Windows.Models;

public sealed class CandidateWindowInfo
{
    public ulong WindowId { get; set; }
    public string BundleId { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool AlreadyPinned { get; set; }
}

public sealed class WatchRuleConfig
{
    /// <summary>
    /// Error-anomaly and awaiting-confirmation rules start enabled. The other three toggles start
    /// disabled.
    /// </summary>
    public bool ErrorAnomalyEnabled { get; set; } = true;
    public bool AwaitingConfirmationEnabled { get; set; } = true;
    public bool NumericOrKeywordEnabled { get; set; }
    public bool IdleCompletionEnabled { get; set; }
    public bool AiVisionEnabled { get; set; }
    public string Keyword { get; set; } = string.Empty;
    public string AiPrompt { get; set; } = string.Empty;
    public string StrategyPreset { get; set; } = "agentSupervisor";

    /// <summary>
    /// Only the five toggles count. For example, a non-empty Keyword with NumericOrKeywordEnabled
    /// false still yields false.
    /// </summary>
    public bool HasAnyActiveRule =>
        ErrorAnomalyEnabled || AwaitingConfirmationEnabled ||
        NumericOrKeywordEnabled || IdleCompletionEnabled || AiVisionEnabled;
}

public sealed class WatchTimelineItem
{
    /// <summary>
    /// Each instance gets a new GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Kind { get; set; } = "rule";
    /// <summary>
    /// The local time is captured when the item is constructed, not when the event was observed. An
    /// item created at 14:07 shows "14:07".
    /// </summary>
    public string TimeText { get; set; } = DateTime.Now.ToString("HH:mm");
    public string Headline { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public string? ImageBase64 { get; set; }
    public string? Evidence { get; set; }
    public string Severity { get; set; } = "info";

    internal string? Activity { get; init; }
    internal DateTime? ObservedAtUtc { get; init; }
    internal bool Unread { get; set; }
    internal bool Private { get; set; }
    internal bool UsesSpeech { get; set; }
    internal bool Isolated { get; set; }
    internal string? BotProfileId { get; init; }
    internal Guid? BotRecordId { get; init; }
}

public sealed class PinSession
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public ulong WindowHandle { get; set; }
    public string BundleId { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Focus { get; set; } = "";
    /// <summary>
    /// Starts at the session's creation time in UTC.
    /// </summary>
    public DateTime LastMotionAtUtc { get; set; } = DateTime.UtcNow;
    public bool IsWatching { get; set; }
    public bool FocusPaused { get; set; }
    public string? PreviousFocus { get; set; }
    public bool Analyzing { get; set; }
    public bool Replying { get; set; }
    internal int Revision;
    internal int ReplyId;
    internal bool CheckPending;
    public string StateLabel { get; set; } = "Watching";
    public string WorkspaceStatus { get; set; } = "";
    public string LastConclusion { get; set; } = "";
    internal DateTime LastCheck;
    internal bool Dirty;
    /// <summary>
    /// Both flags start true.
    /// </summary>
    internal bool FirstFrame = true, FirstSpeech = true;
    /// <summary>
    /// LiveTask and ReplyTrigger start with non-empty labels. The other strings start empty.
    /// </summary>
    internal string Speech = "", FinalSpeech = "", LiveTask = "仅转写", ReplyTrigger = "手动接话", CallName = "", Notes = "", Suggestion = "";
    internal DateTime? WorkspaceStartedAt;
    internal bool FinalSpeechPrivate, CompletionReported;
    internal int SuggestionId, Misses;
    internal bool Reading;
    internal ulong LastReadHash;
    internal string LastQuestion = "", LastMatch = "";
    internal DateTime LastQuestionAt;
    /// <summary>
    /// Starts as an empty array, not null.
    /// </summary>
    internal string[] Materials = Array.Empty<string>();
    internal Dictionary<string, string> MaterialIds = new();
    internal HashSet<string> Excluded = new();
    /// <summary>
    /// Builds a new array on each read from MaterialIds values whose keys are not in Excluded, in
    /// dictionary enumeration order. For example, {a:X, b:Y} with b excluded gives [X].
    /// </summary>
    internal string[] ActiveMaterials =>
        MaterialIds.Where(p => !Excluded.Contains(p.Key)).Select(p => p.Value).ToArray();
    internal bool AgentSelected;
    internal bool EndOnly;
    internal string? ListenConflict;
    internal string? ReferenceId;
    internal string? TargetId;
    internal DateTime FrameConfirmedAt;
    internal bool ObservationOnly { get; set; }
    public bool IsListening { get; set; }
    public int UnreadAlertCount { get; set; }

    // Snapshot for thumbnails
    public string? LastThumbnailBase64 { get; set; }
    public int ThumbWidth { get; set; }
    public int ThumbHeight { get; set; }
    public ulong LastFrameHash { get; set; }
    public PinDisplayMode DisplayMode { get; set; }

    public double? ClotheslinePositionT { get; set; }

    // Watch rule configuration (per-pin)
    public WatchRuleConfig WatchRule { get; set; } = new();
    /// <summary>
    /// The list reference is fixed, but its contents can be changed.
    /// </summary>
    public List<WatchTimelineItem> Timeline { get; } = new();
}
