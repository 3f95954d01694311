/*
 * Describes a watcher bot built on a catalog template. PhoneQuickStart picks a template, builds a
 * screen-only shared profile and returns it only when Ready accepts it, and ReusableCopy clears
 * per-use bindings.
 */
namespace RalnoTix.Windows.Models;

internal sealed record BotProfile(string TemplateId, string Name, string Purpose, string Mode, bool Screen, bool Audio)
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = Name;
    public string Purpose { get; set; } = Purpose;
    public string Mode { get; set; } = Mode;
    public bool Screen { get; set; } = Screen;
    public bool Audio { get; set; } = Audio;
    public string DefaultFocus { get; init; } = "";
    public string Model { get; set; } = "";
    public string Keyword { get; set; } = "";
    public string Skill { get; set; } = "";
    public string[] Apps { get; set; } = [];
    public string[] Documents { get; set; } = [];
    public bool Pictures { get; set; }
    public bool Mic { get; set; }
    public bool Notify { get; set; } = true;
    public bool Share { get; set; }
    public double? Threshold { get; set; }
    public bool Below { get; set; }
    public BotArea Area { get; set; } = new(0, 0, 1, 1);
    /// <summary>
    /// Throws unless exactly one catalog entry has this TemplateId.
    /// </summary>
    internal BotTemplate Template => BotTemplate.Catalog.Single(t => t.Id == TemplateId);
    internal static BotProfile? PhoneQuickStart(string bundle, string keyword = "")
    {
        var preset = BotShortcut.Recommend(bundle); var word = keyword.Trim();
        // A typed keyword, or a preset outside the four listed, switches to the page template with
        // custom keywords.
        var custom = word.Length > 0 || preset is not ("coding" or "build" or "messages" or "page");
        var t = BotTemplate.Catalog.FirstOrDefault(t => t.Id == (custom ? "page" : preset));
        // Rejects an empty bundle, a trimmed keyword over 180 characters, and any template that is
        // not local and screen-only.
        if (bundle.Length == 0 || word.Length > 180 || t is null || t.Mode != "local" || !t.Screen || t.Audio) return null;
        // A custom bot without a typed keyword gets a built-in default list, while a preset bot
        // keeps Keyword empty.
        var bot = new BotProfile(t.Id, custom ? "关键词提醒" : t.Name, t.Purpose, t.Mode, true, false)
        { Apps = [bundle], Share = true, Keyword = custom && word.Length == 0 ? "连接失败,已断开,异常,错误,超时,Failed,Disconnected,Error" : word };
        return bot.Ready && (!custom || bot.Keywords.Length > 0) ? bot : null;
    }
    internal string PhoneSummary
    {
        get { var terms = Keywords.Length > 0 ? Keywords : Template.Terms; return Name + " · " + string.Join("、", terms.Take(4)) + (terms.Length > 4 ? "…" : ""); }
    }
    internal bool Local => Mode == "local"; internal bool Notes => Pictures || Template.Supports("notes");
    /// <summary>
    /// Splits on ASCII comma, full-width comma or newline, trimming and dropping blanks, so "a, ,b"
    /// gives two keywords.
    /// </summary>
    internal string[] Keywords => Keyword.Split([',', '，', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    internal BotProfile ReusableCopy() => this with
    {
        Id = Guid.NewGuid().ToString(), Share = false, Mic = false,
        Apps = [], Documents = [], Skill = "", Area = new(0, 0, 1, 1)
    };
    /// <summary>
    /// Any runs first, so Template, which uses Single, is reached only when a compatible match
    /// exists.
    /// </summary>
    internal bool Ready => BotTemplate.Catalog.Any(t => t.Id == TemplateId && t.Compatible) &&
        Name.Trim().Length > 0 && (Screen || Audio) &&
        (!Template.Supports("threshold") || (Screen && Threshold is { } threshold && double.IsFinite(threshold))) &&
        (!Template.Supports("spokenName") || (Audio && Keywords.Length > 0));
    public override string ToString() => Name;
}
