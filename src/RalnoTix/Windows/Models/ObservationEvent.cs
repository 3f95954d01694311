/*
 * Records one observed event, and Line renders it as hours:minutes:seconds, source, an ideographic
 * space and text.
 */
namespace RalnoTix.Windows.Models;

internal record ObservationEvent(DateTime At, string Source, string Text, string? Image = null)
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string? PinId { get; init; }
    public string? Role { get; init; }
    public bool? Handled { get; set; }
    internal string Line => $"{At:HH:mm:ss} · {Source}\u3000{Text}";
}
