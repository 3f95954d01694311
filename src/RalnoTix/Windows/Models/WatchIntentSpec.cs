/*
 * Reads a watch focus written in plain words: quoted terms become keywords for local checks, a
 * focus with no quoted term needs the model to understand it, region and page bots and focus on
 * the picture let a visual change reach the model, and a focus about the present state alerts on
 * the first read.
 */
using System.Text.RegularExpressions;

namespace RalnoTix.Windows.Models;

internal sealed record WatchIntentSpec(string[] ExtractedKeywords, bool WantsSemanticAI, bool VisualChangeTriggersAI, bool AlertOnInitialState)
{
    internal static WatchIntentSpec Compile(string focus, string templateId, string purpose)
    {
        focus = focus.Trim();
        var keywords = Regex.Matches(focus, "[「“\"『]([^」”\"』]{1,40})[」”\"』]").Select(m => m.Groups[1].Value.Trim()).Where(k => k.Length > 0).Distinct().ToArray();
        return new WatchIntentSpec(
            keywords,
            focus.Length > 0 && keywords.Length == 0,
            templateId is "region" or "page" || new[] { "画面", "图", "变化" }.Any(focus.Contains),
            new[] { "现在", "当前", "已经" }.Any(focus.Contains));
    }
}
