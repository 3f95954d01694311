/*
 * Builds the text a bot sends the model about a screen change: the lines that are new since the
 * last read, and a context of the recent additions and the current text cut to a limit.
 */
namespace RalnoTix.Windows.Models;

internal static class BotObservationContext
{
    internal static string ExtractAddedLines(string previous, string current)
    {
        var old = previous.Split('\n').Select(l => l.Trim()).ToHashSet();
        return string.Join("\n", current.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !old.Contains(l)));
    }

    internal static string Build(string previous, string current, IEnumerable<string> added, int limit)
    {
        var text = $"最新变化：\n{string.Join("\n", added)}\n当前画面文字：\n{current}";
        return text[..Math.Min(limit, text.Length)];
    }
}
