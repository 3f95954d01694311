/*
 * A transcript line with its speaker, text, finality and elapsed seconds. Each instance gets a new
 * GUID as its Id.
 */
namespace RalnoTix.Windows.Models;

public sealed record ListenTranscriptEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Speaker { get; set; } = "Remote";
    public string Text { get; set; } = string.Empty;
    public bool IsFinal { get; set; } = true;
    public double ElapsedSeconds { get; set; }
}
