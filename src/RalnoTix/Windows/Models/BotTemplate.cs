/*
 * Loads the recipe catalogue once, from an embedded JSON resource, when the type is first used,
 * and answers feature queries from each recipe's optional capability list.
 */
using System.Reflection;
using System.Text.Json;

namespace RalnoTix.Windows.Models;

/// <summary>Bot recipes — what to watch and which group it belongs to.</summary>
internal sealed record BotTemplate(
    string Id, string Name, int Group, string Mode, bool Screen, bool Audio,
    string Apps, string Purpose, string Output, string[] Terms, string[]? Capabilities = null)
{
    internal bool Supports(string feature) => Capabilities is { } c && c.Contains(feature);

    /// <summary>
    /// True when Capabilities is null, empty, or lists only these seven features; any other entry
    /// makes it false.
    /// </summary>
    internal bool Compatible => Capabilities is not { } c
        || c.All(static f => f is "sessionRows" or "newText" or "stalled" or "threshold" or "regionChange" or "spokenName" or "notes");

    internal static readonly BotTemplate[] Catalog = Load();

    private static BotTemplate[] Load()
    {
        using var stream = typeof(BotTemplate).Assembly.GetManifestResourceStream("Tally.BotTemplates");
        // Web defaults match JSON names to constructor parameters ignoring case; a missing
        // resource gives a null stream, the call throws, and type initialization fails.
        return JsonSerializer.Deserialize<BotTemplate[]>(stream!, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }

    public override string ToString() => Name;
}
