/*
 * The verdict the alert prompt asks the model for: a JSON object with shouldAlert, confidence,
 * category, headline, evidence and reason. Parse takes the first {...} in the reply, so a fenced or
 * prefixed answer still reads, and returns null when there is no valid object.
 */
using System.Text.Json;

namespace RalnoTix.Windows.Models;

internal sealed record BotAIDecision(bool ShouldAlert, double Confidence, string Category, string Headline, string Evidence, string Reason)
{
    internal string DisplayMessage => Evidence.Length > 0 ? $"{Headline} · {Evidence}" : Headline;

    internal static BotAIDecision? Parse(string reply)
    {
        var start = reply.IndexOf('{');
        var end = reply.LastIndexOf('}');
        if (start < 0 || end <= start) return null;
        try
        {
            return JsonSerializer.Deserialize<BotAIDecision>(reply[start..(end + 1)], new JsonSerializerOptions(JsonSerializerDefaults.Web)) is { Headline: not null } d
                ? d with { Evidence = d.Evidence ?? "", Reason = d.Reason ?? "", Category = d.Category ?? "none" } : null;
        }
        catch (JsonException) { return null; }
    }
}
