/*
 * One listening session (a pin's or the standalone one): its transcript, its copilot cards and
 * the mode it runs in. Copied with `with` for snapshots.
 */
namespace RalnoTix.Windows.Models;

public sealed record ListenSessionModel
{
    public string PinId { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public bool IsStandalone { get; set; }
    public bool IsListening { get; set; }
    public bool MicEnabled { get; set; }
    public DateTime? StartedAtUtc { get; set; }
    public string ActiveModeId { get; set; } = string.Empty;
    public string ActiveModeName { get; set; } = string.Empty;
    public List<ListenTranscriptEntry> Entries { get; set; } = new();
    public List<ListenCopilotCard> Cards { get; set; } = new();
}

/// <summary>An answer the copilot gives on the transcript; streaming until the answer arrives.</summary>
public sealed record ListenCopilotCard
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string QuestionSummary { get; set; } = string.Empty;
    public string MarkdownAnswer { get; set; } = string.Empty;
    public bool IsStreaming { get; set; }
}
