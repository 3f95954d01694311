/*
 * Stored bot data and the values that travel with a bot run. BotArtifact is one run's record
 * (Root\<Id>\record.json plus its .jpg frames). Its Write helper also saves profiles.json and
 * shortcuts.json under Root. BotShortcut is one pinned app in the shortcut rail, with the windows
 * and model it was approved for. BotSignals is the per-pin screen state of a live run, and it turns
 * OCR text into keyword, session-row, stall, threshold and region hits. BotLiveDto is what a paired
 * phone sees of the bot on one pin.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalnoTix.Windows.Models;

internal sealed class BotArtifact
{
    /// <summary>
    /// %LocalAppData%\RalnoTix\Bots. Holds one folder per record, named by its Id, plus
    /// profiles.json and shortcuts.json.
    /// </summary>
    internal static string Root { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoTix", "Bots");

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public Guid Id { get; init; } = Guid.NewGuid();
    public string Title { get; init; } = "";
    public string App { get; init; } = "";
    public string Project { get; set; } = "";
    /// <summary>
    /// The profile the run was started from, already made reusable. Null for plain Tally questions.
    /// </summary>
    public BotProfile? Recipe { get; init; }
    public string Focus { get; set; } = "";
    public DateTime Started { get; init; } = DateTime.Now;
    public string Notes { get; set; } = "";
    public string? Answer { get; set; }
    public List<ObservationEvent> Events { get; init; } = [];

    // The members below are internal, so System.Text.Json leaves them out of record.json.
    internal string Folder => Path.Combine(Root, Id.ToString());

    /// <summary>
    /// The answer, else the notes, else the text of the last timeline line, cut to 800 characters.
    /// </summary>
    internal string Excerpt
    {
        get
        {
            var text = !string.IsNullOrWhiteSpace(Answer) ? Answer
                : Notes.Length > 0 ? Notes
                : Events.LastOrDefault(e => e.Role is null)?.Text ?? "";
            text = text.Trim();
            return text.Length > 800 ? text[..800] + "…" : text;
        }
    }

    /// <summary>
    /// The whole record as Markdown. Timeline lines carry the same [#n] numbers the notes cite,
    /// counted over the full event list.
    /// </summary>
    internal string Markdown
    {
        get
        {
            var md = new StringBuilder();
            md.Append("# ").AppendLine(Title.Length > 0 ? Title : App).AppendLine();
            md.Append("- 应用：").AppendLine(App);
            if (Project.Length > 0) md.Append("- 项目：").AppendLine(Project);
            md.Append("- 开始：").AppendLine(Started.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            if (Focus.Length > 0) md.Append("- 关注：").AppendLine(Focus);
            if (!string.IsNullOrWhiteSpace(Answer)) md.AppendLine().AppendLine("## 回答").AppendLine().AppendLine(Answer.Trim());
            if (Notes.Trim().Length > 0) md.AppendLine().AppendLine("## 笔记").AppendLine().AppendLine(Notes.Trim());
            if (Events.Count > 0)
            {
                md.AppendLine().AppendLine("## 时间线").AppendLine();
                for (var i = 0; i < Events.Count; i++)
                {
                    var e = Events[i];
                    md.Append("- [#").Append(i + 1).Append("] ").AppendLine(e.Line.Replace("\n", " "));
                    if (BareImage(e.Image) is { } image) md.Append("  ![](").Append(image).AppendLine(")");
                }
            }
            return md.ToString();
        }
    }

    /// <summary>
    /// The event behind the first valid [#n] reference in a note line, or null when the line cites
    /// none. n counts from 1 over the full event list, so [#3] is Events[2].
    /// </summary>
    internal ObservationEvent? NoteSource(string line)
    {
        foreach (Match m in Regex.Matches(line, @"\[#(\d{1,6})\]"))
            if (int.TryParse(m.Groups[1].Value, out var n) && n >= 1 && n <= Events.Count) return Events[n - 1];
        return null;
    }

    /// <summary>
    /// Writes the Markdown and copies the record's frames into a new subfolder of folder, named
    /// after the title and start time. Errors are thrown to the caller.
    /// </summary>
    internal void Export(string folder)
    {
        var name = $"{(Title.Length > 0 ? Title : App)} {Started:yyyyMMdd-HHmm}";
        name = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        if (name.Length == 0) name = Id.ToString();
        if (name.Length > 80) name = name[..80].Trim();
        var target = Path.Combine(folder, name);
        Directory.CreateDirectory(target);
        foreach (var image in Events.Select(e => BareImage(e.Image)).OfType<string>().Distinct())
        {
            var source = Path.Combine(Folder, image);
            if (File.Exists(source)) File.Copy(source, Path.Combine(target, image), true);
        }
        File.WriteAllText(Path.Combine(target, name + ".md"), Markdown, Encoding.UTF8);
    }

    /// <summary>
    /// Saves value as indented JSON. It writes a temporary file first and then replaces path, so a
    /// failed write leaves the old file intact. Missing folders are created. Errors are thrown to the caller.
    /// </summary>
    internal static void Write<T>(string path, T value)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions), Encoding.UTF8);
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Only bare "*.jpg" names count as record frames. Anything with a folder part is ignored.
    /// </summary>
    private static string? BareImage(string? image) =>
        image is { Length: > 0 } name && Path.GetFileName(name) == name && name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? name : null;
}

/// <summary>
/// One pinned app in the shortcut rail: the recipe to run on Bundle, the exact windows the user
/// approved, and the model stamp the approval was given under.
/// </summary>
internal sealed record BotShortcut(string Bundle, string App, BotProfile Recipe, BotWindowKey[] Selected, string ModelStamp)
{
    private static readonly string[] Coding = ["codex", "cursor", "windsurf", "claude", "code", "code - insiders", "zed", "idea64", "pycharm64", "webstorm64", "rider64", "goland64"];
    private static readonly string[] Build = ["windowsterminal", "wt", "cmd", "powershell", "pwsh", "conhost", "wezterm-gui", "alacritty", "devenv", "msbuild"];
    private static readonly string[] Messages = ["weixin", "wechat", "wxwork", "qq", "dingtalk", "feishu", "lark", "slack", "ms-teams", "teams", "telegram", "discord", "outlook", "olk"];
    private static readonly string[] Meeting = ["zoom", "wemeetapp", "voovmeeting"];
    private static readonly string[] Page = ["chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc"];

    /// <summary>
    /// The template suggested for an app bundle such as "codex.exe": "coding", "build",
    /// "messages", "meeting" or "page". Returns null for other apps and for "window:…" bundles.
    /// </summary>
    internal static string? Recommend(string bundle)
    {
        var name = bundle.Trim().ToLowerInvariant();
        if (name.EndsWith(".exe")) name = name[..^4];
        return Coding.Contains(name) ? "coding"
            : Build.Contains(name) ? "build"
            : Messages.Contains(name) ? "messages"
            : Meeting.Contains(name) ? "meeting"
            : Page.Contains(name) ? "page"
            : null;
    }

    /// <summary>
    /// True only when the model stamp is unchanged and every approved window is still live under
    /// the same key. A restarted process has a new start time, so its key no longer matches.
    /// </summary>
    internal bool Matches(IEnumerable<BotWindowKey> live, string modelStamp)
    {
        var current = live.ToHashSet();
        return modelStamp == ModelStamp && Selected.Length > 0 && Selected.All(current.Contains);
    }
}

/// <summary>
/// Screen state for one pin of a live bot run. It is changed only under the engine lock. Text is
/// still the previous frame's OCR text while Check runs, and the caller stores the new text after it.
/// </summary>
internal sealed class BotSignals
{
    /// <summary>
    /// Seconds without any text change before a "stalled" template reports it.
    /// </summary>
    private const double StallSeconds = 120;

    internal bool Mark;
    internal bool Reading;
    internal string Text = "";
    internal DateTime Changed = DateTime.UtcNow;
    internal bool Stalled;
    internal ulong? Signature;
    internal byte[]? Saved;
    internal byte[]? PreviousGrid;
    /// <summary>
    /// The next AI check waiting for this pin: when it was seen, the text context, and the JPEG
    /// (base64, empty when none).
    /// </summary>
    internal (DateTime At, string Context, string Image)? Pending;
    internal readonly List<string> BufferedDeltas = [];

    private readonly HashSet<string> _unreadRows = new(StringComparer.Ordinal);
    private bool _beyond;

    /// <summary>
    /// Compares a new OCR text against the previous one and returns one line per new hit. Keywords
    /// (the profile's, else the template's terms when it supports "newText", plus any focus keywords)
    /// fire when they appear more often than before. Session rows fire when a row newly shows an unread
    /// dot. "stalled" fires once after StallSeconds without change, "threshold" fires when a number
    /// first crosses the limit, and "regionChange" fires on any text change.
    /// </summary>
    internal List<string> Check(BotProfile profile, string text, Dictionary<string, bool> rows, IEnumerable<string>? focusKeywords)
    {
        var hits = new List<string>();
        var template = profile.Template;
        var terms = (profile.Keywords.Length > 0 ? profile.Keywords : template.Supports("newText") ? template.Terms : [])
            .Concat(focusKeywords ?? []).Select(t => t.Trim()).Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var term in terms)
            if (Occurrences(text, term) > Occurrences(Text, term)) hits.Add($"出现「{term}」");

        if (template.Supports("sessionRows"))
        {
            var unread = rows.Where(r => r.Value).Select(r => r.Key).ToHashSet(StringComparer.Ordinal);
            foreach (var row in unread.Where(r => !_unreadRows.Contains(r))) hits.Add($"会话「{row}」有新消息");
            _unreadRows.Clear(); _unreadRows.UnionWith(unread);
        }

        if (template.Supports("stalled") && !Stalled && Text.Length > 0 && text == Text &&
            (DateTime.UtcNow - Changed).TotalSeconds >= StallSeconds)
        {
            Stalled = true;
            hits.Add($"画面已 {(int)((DateTime.UtcNow - Changed).TotalMinutes)} 分钟没有变化");
        }

        if (template.Supports("threshold") && profile.Threshold is { } limit && double.IsFinite(limit))
        {
            var numbers = Regex.Matches(text.Replace(",", ""), @"-?\d+(?:\.\d+)?")
                .Select(m => double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : double.NaN)
                .Where(double.IsFinite).ToArray();
            double? crossing = profile.Below
                ? numbers.Where(n => n < limit).Select(n => (double?)n).Min()
                : numbers.Where(n => n > limit).Select(n => (double?)n).Max();
            if (crossing is { } value && !_beyond)
                hits.Add($"数值 {value.ToString(CultureInfo.InvariantCulture)} {(profile.Below ? "低于" : "高于")} {limit.ToString(CultureInfo.InvariantCulture)}");
            // Only a numeric reading can reset the crossing, so an unreadable frame never re-arms it.
            if (numbers.Length > 0) _beyond = crossing is not null;
        }

        if (template.Supports("regionChange") && Text.Length > 0 && text.Length > 0 && text != Text)
            hits.Add("关注区域有变化");
        return hits;
    }

    private static readonly string[] OnlyMarkers = ["只提醒", "只通知", "只关注", "只留意", "只要", "只在", "只报", "仅提醒", "仅关注"];
    private static readonly string[] SkipMarkers = ["不用提醒", "不要提醒", "别提醒", "不提醒", "不用通知", "忽略", "不管"];
    private static readonly string[] Tails = ["的时候", "时提醒我", "时通知我", "时告诉我", "提醒我", "通知我", "告诉我", "再说", "时"];

    /// <summary>
    /// Whether a hit fits the user's focus. With no focus everything passes. A clause such as
    /// "忽略警告" refuses hits that name 警告. A clause such as "只提醒报错和失败" keeps only hits that name
    /// one of its words. A hit also counts as named when its quoted 「term」 appears inside such a word.
    /// </summary>
    internal static bool Allows(string focus, string hit)
    {
        if (string.IsNullOrWhiteSpace(focus)) return true;
        var quoted = Regex.Match(hit, "「(.+?)」") is { Success: true } q ? q.Groups[1].Value : "";
        bool Names(string word) => hit.Contains(word, StringComparison.OrdinalIgnoreCase) ||
            (quoted.Length > 0 && word.Contains(quoted, StringComparison.OrdinalIgnoreCase));
        var only = new List<string>();
        foreach (var clause in focus.Split(['，', ',', '；', ';', '。', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (Words(clause, SkipMarkers) is { Length: > 0 } skip && skip.Any(Names)) return false;
            only.AddRange(Words(clause, OnlyMarkers));
        }
        return only.Count == 0 || only.Any(Names);
    }

    /// <summary>
    /// The words after the first marker found in a clause, split on 、/和/或/与/及 and spaces, with
    /// reminder tails such as "时提醒我" dropped. Words shorter than two characters are ignored.
    /// </summary>
    private static string[] Words(string clause, string[] markers)
    {
        foreach (var marker in markers)
        {
            var at = clause.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0) continue;
            var rest = clause[(at + marker.Length)..];
            return Regex.Split(rest, "[、和或与及/ ]+")
                .Select(w => Tails.FirstOrDefault(w.EndsWith) is { } tail ? w[..^tail.Length] : w)
                .Select(w => w.Trim('“', '”', '"', '「', '」', '：', ':')).Where(w => w.Length >= 2).ToArray();
        }
        return [];
    }

    private static int Occurrences(string text, string term)
    {
        var count = 0;
        for (var at = text.IndexOf(term, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = text.IndexOf(term, at + term.Length, StringComparison.OrdinalIgnoreCase)) count++;
        return count;
    }
}

/// <summary>
/// The bot shown to a paired phone for one pin. Id is empty when the phone may not act on it (a
/// finishing run or a finished record). Offers maps a startable profile id to its name, Alerts are
/// the pin's unhandled events, and Setup is the quick-start summary when one can be offered.
/// </summary>
internal sealed record BotLiveDto(
    string Id,
    string Name,
    string Status,
    string Focus,
    string Excerpt,
    bool Paused,
    bool UsesAi,
    bool CanResume,
    Dictionary<string, string> Offers,
    WatchTimelineDto[] Alerts,
    string? Setup,
    bool Live);
