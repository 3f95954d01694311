/*
 * Connects assistant hook events to the watch runs they belong to, loads saved observation records
 * and profiles from disk, and serves snapshots, counters and the alert inbox to the UI and to
 * remote viewers. Hook matching tries three things in order: the process tree, then a visible
 * project title, then a single direct agent app. Inbox and alert changes are written to each
 * record's record.json before in-memory session timelines are updated. A failed write rolls the
 * flag back and sets BotError. Members that read or change _bots, _records, _profiles or _sessions
 * do so under _lock, and SessionsChanged is raised after the lock is released.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

public sealed partial class WatchEngine : IDisposable
{
    /// <summary>
    /// Returns the first non-empty result of the three matching stages. Paused or finishing runs
    /// never match, and pins listed in Missing are always skipped. Pins and Sources are parallel
    /// arrays read by the same index.
    /// </summary>
    private List<(BotRun Bot, PinSession Pin, uint ProcessId)> FindMatchingRunsForHook(AgentHookEvent ev)
    {
        var runs = _bots.Where(b => !b.Paused && !b.Finishing).ToArray();
        if (runs.Length == 0) return new();
        // Builds the hook's process tree and drops non-positive IDs, so Pid 4200 with ancestors
        // [3100, 0, 88] gives {4200, 3100, 88}.
        var tree = new[] { ev.Pid }.Concat(ev.AncestorPids).Where(p => p > 0).Select(p => (uint)p).ToHashSet();
        var exact = new List<(BotRun Bot, PinSession Pin, uint ProcessId)>();
        foreach (var bot in runs)
            for (var idx = 0; idx < bot.Pins.Length; idx++)
            {
                var session = bot.Pins[idx]; if (bot.Missing.Contains(session.Id)) continue;
                // A source ProcessId of 0 never matches, because only positive IDs are accepted.
                var process = bot.Sources[idx].ProcessId; if (process > 0 && tree.Contains(process)) exact.Add((bot, session, process));
            }
        // A process-tree hit wins outright, and one hook can match pins in several runs.
        if (exact.Count > 0) return exact;

        // An official IDE's hook may arrive in the short startup window before
        // UI Automation has processed that IDE's PID.  No other container can
        // be attributed by that PID, so a visible project title attaches the
        // early hook.  There is no blind first-monitor fallback.
        if (ev.ProjectName.Length >= 2)
        {
            var titled = new List<(BotRun Bot, PinSession Pin, uint ProcessId)>();
            // Only runs whose first pin looks like a terminal, editor or agent app are tried. A
            // ProjectName of "api" matches a title like "My-API - editor" because the comparison
            // ignores case.
            foreach (var bot in runs.Where(r => IsLikelyAgentContainer(r.Pins[0].BundleId, r.Pins[0].AppName, ev.Agent)))
                for (var idx = 0; idx < bot.Pins.Length; idx++)
                {
                    var session = bot.Pins[idx]; if (bot.Missing.Contains(session.Id)) continue;
                    if (session.Title.Contains(ev.ProjectName, StringComparison.OrdinalIgnoreCase))
                        titled.Add((bot, session, bot.Sources[idx].ProcessId));
                }
            if (titled.Count > 0) return titled;
        }

        // A direct app process can be the hook's reported PID when the native
        // tool itself is the terminal surface.  It never piggybacks other
        // apps: their process tree is stored in ProcessId and caught above.
        var direct = runs.Where(b => IsDirectAgentApp(b.Pins[0].BundleId, b.Pins[0].AppName, ev.Agent) && b.Pins.Length == 1).ToArray();
        // Exactly one single-pin direct-app run must qualify. With two candidates the result is
        // empty, so an ambiguous hook attaches nowhere.
        return direct.Length == 1 && !direct[0].Missing.Contains(direct[0].Pins[0].Id)
            ? new() { (direct[0], direct[0].Pins[0], direct[0].Sources[0].ProcessId) }
            : new();
    }
    /// <summary>
    /// Lower-cases the bundle ID and app name joined by a space, then checks for the agent's
    /// keywords, so "Cursor.exe" matches Cursor. Agent kinds not listed return false.
    /// </summary>
    private static bool IsDirectAgentApp(string bundleId, string appName, AgentKind agent)
    {
        var text = (bundleId + " " + appName).ToLowerInvariant();
        return agent switch {
            AgentKind.Cursor => text.Contains("cursor"),
            AgentKind.Windsurf => text.Contains("windsurf") || text.Contains("codeium"),
            AgentKind.Codex => text.Contains("codex"),
            AgentKind.ClaudeCode => text.Contains("claude"),
            _ => false
        };
    }
    /// <summary>
    /// Accepts everything IsDirectAgentApp accepts plus common shells and editors. Because this is
    /// a substring check, "code" also matches any text containing it, such as "vscode".
    /// </summary>
    private static bool IsLikelyAgentContainer(string bundleId, string appName, AgentKind agent)
    {
        if (IsDirectAgentApp(bundleId, appName, agent)) return true;
        var text = (bundleId + " " + appName).ToLowerInvariant();
        return new[] {
            "windowsterminal", "wt.exe", "cmd.exe", "powershell", "pwsh", "conhost",
            "wezterm", "alacritty", "code", "cursor", "windsurf", "zed", "codex", "claude", "idea"
        }.Any(text.Contains);
    }
    /// <summary>
    /// If the root folder is missing the method returns before profiles are read. Folders are
    /// skipped when their name is not a Guid or they have no record.json. A record is kept only if
    /// its Id equals its folder name.
    /// </summary>
    private void LoadBots()
    {
        try
        {
            if (!Directory.Exists(BotArtifact.Root)) return;
            // An unreadable profiles file or record is reported and skipped; the rest still loads.
            if (File.Exists(_profilePath))
                try { _profiles = JsonSerializer.Deserialize<BotProfile[]>(File.ReadAllText(_profilePath)) ?? Array.Empty<BotProfile>(); }
                catch (Exception ex) when (ex is JsonException or IOException) { BotError = ex.Message; }
            foreach (var folder in Directory.EnumerateDirectories(BotArtifact.Root))
            {
                var file = Path.Combine(folder, "record.json");
                if (!File.Exists(file) || !Guid.TryParse(Path.GetFileName(folder), out var id)) continue;
                try
                {
                    var record = JsonSerializer.Deserialize<BotArtifact>(File.ReadAllText(file));
                    if (record is not null && record.Id == id) _records.Add(record);
                }
                catch (Exception ex) when (ex is JsonException or IOException) { BotError = "一份笔记无法读取"; }
            }
            // Newest Started first.
            _records.Sort((a, b) => b.Started.CompareTo(a.Started));
        }
        catch (Exception ex) { BotError = ex.Message; }
    }
    /// <summary>
    /// Builds one card per live bot. Each card shows at most the last 16 events that have a role or
    /// a handled state, and ends with the count of unhandled (Handled == false) events. The
    /// profiles array is returned as is, and the records are copied into a new array.
    /// </summary>
    internal (BotProfile[] Profiles, BotCard[] Tasks, BotArtifact[] Records) BotSnapshot()
    {
        lock (_lock)
            return (_profiles, _bots.Select(b => {
                return new BotCard(b.Id, $"{b.Profile.Name} · {b.File.App} · {b.Pins.Length} 窗",
                $"{b.Status} · {(b.Profile.Local ? "仅本地" : $"AI {b.Calls} 次")} {b.Error}",
                b.Paused, b.Finishing, b.Profile.Local, b.Profile.Screen, b.Focus, b.PreviousFocus is not null,
                b.File.Excerpt, b.Pins[0].BundleId, b.Profile.TemplateId, b.Model.Name,
                    string.Join("、", b.Pins.Select(p => p.Title)), b.Partial, b.File.Events.Where(e => e.Role is not null || e.Handled.HasValue).TakeLast(16).ToArray(), b.File.Project,
                    b.Profile.Mode == "realtime", b.Thinking, b.LastQuestion, b.Suggestion, b.Error,
                    string.Join("、", b.TitleChanged.Values.Distinct()), b.File.App,
                    b.File.Events.Count(e => e.Handled == false));
            }).ToArray(), _records.ToArray());
    }
    internal (int Running, int Missing, bool Paused) BotCounts() {
        // Running counts non-paused bots, including finishing ones. Missing is the total of
        // missing pins across all bots.
        lock (_lock) return (_bots.Count(b => !b.Paused), _bots.Sum(b => b.Missing.Count), _bots.Any(b => b.Paused));
    }
    internal FollowStatusDto[] FollowStatuses(HashSet<string> shared)
    { lock (_lock) return _bots.Where(b => !b.Finishing && !shared.Contains(b.Id)).Select(b =>
        new FollowStatusDto(b.Id, b.Pins[0].BundleId, b.File.App, b.Profile.Template.Name, b.Paused,
            _settings.Current.AllowRemoteControl && CanRequestSharing(b))).ToArray(); }
    internal BotAlert[] BotAlerts(bool viewed = false)
    { lock (_lock) return _bots.Select(b => b.File).Concat(_records).SelectMany(r =>
        r.Events.Where(e => e.Handled == viewed).Select(e => new BotAlert(r.Id, r.Title, e)))
        .OrderByDescending(a => a.Item.At).ToArray(); }
    internal void UpdateInbox(HashSet<string> ids, bool clearViewed = false, PinSession? remote = null, string? botId = null)
    {
        lock (_lock)
        {
            // With clearViewed false, pending events become handled (false to true). With
            // clearViewed true, handled events are cleared to null. Remote callers can never
            // clear, and they need remote control enabled and a known session.
            if (remote is not null && (clearViewed || !_settings.Current.AllowRemoteControl || !_sessions.Contains(remote)))
                return;
            var bots = _bots.Select(b => b.File).Concat(_records);
            var allowed = ids;
            if (remote is not null)
            {
                // Bot artifacts are persisted independently: clearing a lived
                // session item must never imply the same bot alert was viewed.
                // Even a bright-entry public marker cannot let another bot's
                // record slip through.  Only the remote viewer's own inbox and
                // this remote's current live public-entry snapshot are valid.
                var shared = _bots.FirstOrDefault(b => b.Id == botId &&
                    !b.Finishing && b.Profile.Share && b.Pins.Contains(remote));
                var visible = remote.Timeline
                    .Where(t => !t.Private && t.BotRecordId is not null && ids.Contains(t.Id))
                    .Select(t => (t.BotRecordId, t.Id)).ToHashSet();
                // For a remote viewer, a requested ID counts only if its event belongs to the
                // remote pin and either sits in the live shared bot's file or sits in a saved
                // record whose matching timeline entry is public. An unknown botId leaves shared
                // null, so only the record path remains.
                allowed = bots.SelectMany(file => file.Events.Where(e =>
                    e.PinId == remote.Id && ids.Contains(e.Id) &&
                    (ReferenceEquals(file, shared?.File) ||
                     (_records.Contains(file) && visible.Contains((file.Id, e.Id))))))
                    .Select(e => e.Id).ToHashSet();
            }
            var changed = new HashSet<string>();
            foreach (var file in bots)
            {
                // Selects only events whose current state fits the operation, so repeating a call
                // with the same IDs changes nothing.
                var events = file.Events.Where(e => e.Handled == clearViewed && allowed.Contains(e.Id)).ToArray();
                if (events.Length == 0) continue;
                foreach (var e in events) e.Handled = clearViewed ? null : true;
                try { BotArtifact.Write(Path.Combine(file.Folder, "record.json"), file); }
                catch (Exception ex) { foreach (var e in events) e.Handled = clearViewed; BotError = ex.Message; continue; }
                changed.UnionWith(events.Select(e => e.Id));
            }
            // Only the permanent alert changed above may consume its bright
            // marker.  A normal recap for the same bot/session has a different
            // ID and is never touched.
            foreach (var s in _sessions.Where(p => remote is null || p == remote))
            {
                // Clearing removes the matching timeline entries. Marking read also clears public
                // non-record entries that the remote viewer listed. The unread count is then
                // recomputed either way.
                if (clearViewed) s.Timeline.RemoveAll(t => changed.Contains(t.Id));
                else foreach (var t in s.Timeline)
                        if (changed.Contains(t.Id) || (remote is not null &&
                                !t.BotRecordId.HasValue && !t.Private && ids.Contains(t.Id)))
                            t.Unread = false;
                s.UnreadAlertCount = s.Timeline.Count(t => t.Unread);
            }
        }
        // Raised outside the lock and raised even when nothing changed.
        SessionsChanged?.Invoke();
    }
    /// <summary>
    /// Looks in live bots first and then in saved records. The guard requires Handled == !done, so
    /// done=true needs a pending event, done=false needs a handled one, and a null state is never
    /// touched.
    /// </summary>
    internal void HandleBotAlert(Guid id, string entry, bool done, PinSession? remote = null)
    {
        lock (_lock)
        {
            var bot = _bots.FirstOrDefault(b => b.File.Id == id);
            var file = bot?.File ?? _records.FirstOrDefault(r => r.Id == id);
            var evt = file?.Events.FirstOrDefault(e => e.Id == entry);
            if (evt is null || evt.Handled != !done) return;
            // A remote viewer may only complete alerts on its own pin, in a live shared bot that
            // contains that pin.
            if (remote is not null && (!done || !_settings.Current.AllowRemoteControl || evt.PinId != remote.Id ||
                bot is null || !bot.Profile.Share || !bot.Pins.Contains(remote) || !_sessions.Contains(remote))) return;
            // Kept so a failed write can restore the flag.
            var old = evt.Handled;
            evt.Handled = done;
            try { BotArtifact.Write(Path.Combine(file!.Folder, "record.json"), file); }
            catch (Exception ex) { evt.Handled = old; BotError = ex.Message; return; }
            // After a successful write, a completed alert tied to a pin is also passed to
            // MarkRead.
            if (done && evt.PinId is not null) MarkRead(evt.PinId, entry, false);
        }
        SessionsChanged?.Invoke();
    }
    internal (string? BotId, string Action, bool CanOpenOriginal, bool Paused, int WindowCount, bool CanMark) BotControl(PinSession pin, string? record = null)
    {
        lock (_lock)
        {
            var bot = record is null ? BotFor(pin.Id) : BotsFor(pin.Id).FirstOrDefault(b => b.Id == record);
            // When no bot is found, Id is null and the action label depends only on whether the
            // pin is listening or watching.
            if (bot is null) return (null, pin.IsListening || pin.IsWatching ? "查看" : "关注", pin.WindowHandle != 0, false, 0, false);
            var count = bot.File.Events.Count(e => e.Handled == false && e.PinId == pin.Id);
            var missing = bot.Missing.Contains(pin.Id);
            var mark = !bot.Paused && !missing && bot.Profile.Screen && bot.Profile.Pictures;
            // The label follows a fixed priority: a missing pin comes first, then pending alerts
            // (3 unhandled on this pin gives "提醒 3"), then frame marking, then "查看".
            // CanOpenOriginal is true only for a visible pin whose source matches.
            return (bot.Id, missing ? "看不到" : count > 0 ? $"提醒 {count}" : mark ? "标记画面" : "查看", !missing && SourceMatches(bot, pin), bot.Paused, bot.Pins.Length, mark);
        }
    }
    internal void MarkBotFrame(PinSession pin) { lock (_lock) {
        // Flags the pin's signal for marking. It does nothing unless the bot is running, screen
        // capture is on and a signal exists for the pin.
        var bot = BotFor(pin.Id); if (bot is not null && !bot.Paused && bot.Profile?.Screen == true && bot.Signals.TryGetValue(pin.Id, out var sig)) sig.Mark = true; } }
    internal void SaveBot(BotProfile profile, bool delete = false)
    {
        lock (_lock)
        {
            // A saved profile moves to the front of the list, and a deleted one is simply left
            // out.
            var rest = _profiles.Where(p => p.Id != profile.Id).ToArray();
            var next = delete ? rest : new[] { profile }.Concat(rest).ToArray();
            // The file is written before the field is assigned, so a failed write leaves _profiles
            // unchanged.
            BotArtifact.Write(_profilePath, next); _profiles = next;
            foreach (var pin in _sessions.Where(p => p.TargetId == profile.Id))
            {
                // Sessions tied to this profile get their rule entries made private and lose any
                // shared-record link to it.
                foreach (var t in pin.Timeline.Where(t => t.Kind == "rule")) t.Private = true;
                if (_sharedRecords.GetValueOrDefault(pin.Id).Bot == profile.Id) _sharedRecords.Remove(pin.Id);
            }
            // Every live bot using this profile is paused and archived, iterating over a copy of
            // the matching bots.
            foreach (var bot in _bots.Where(b => b.Profile.Id == profile.Id).ToArray())
                { PauseBot(bot, "已暂停"); ArchiveBot(bot, false); }
        }
        // Runs after the lock is released.
        RefreshSchedule(); SessionsChanged?.Invoke();
    }
}
