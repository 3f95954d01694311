/*
 * Builds and refreshes the main window's per-task cards, loads saved shortcuts, turns live windows
 * into verified keys, and keeps a small topmost side panel of running tasks. UpdateBotCard creates
 * a card once per task id, caches its changing controls in _taskCards, and on every call rewrites
 * only the state-dependent parts. Button handlers route engine calls through CommitBot and then
 * re-render through UpdateBotCard or UpdateBotList. RefreshRunningApps rebuilds the side panel
 * only when a key built from the work area and each task's pause and finish state changes.
 */
using RalnoTix.Windows;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow
{
    void UpdateBotCard(WatchEngine.BotCard task)
    {
        var id = task.Id;
        // The creation branch runs once per task id; later calls skip it and only update the
        // controls stored in the tuple at the end of the branch.
        if (!_taskCards.TryGetValue(id, out var ui))
        {
            var panel = new StackPanel();
            panel.Children.Add(BotText(task.Title, 17));
            var border = new Border { CornerRadius = new CornerRadius(12), Child = panel, Margin = new Thickness(0, 6, 0, 6), Padding = new Thickness(14) };
            border.SetResourceReference(Border.BackgroundProperty, "DpSurfaceBrush");
            var value = BotText("");
            panel.Children.Add(value);
            var commands = new WrapPanel();
            panel.Children.Add(commands);
            var pause = BotButton("暂停", null);
            commands.Children.Add(pause);
            // One button serves for both pause and resume; its label and Tag are set further down
            // from task.Paused on every update.
            pause.Click += (_, _) => CommitBot(() =>
            {
                if (_watchEngine.PauseBot(id)) UpdateBotCard(task);
            });
            var fresh = BotButton("继续关注当前页", () => CommitBot(() =>
            {
                if (_watchEngine.StartFreshBot(id)) UpdateBotCard(task);
            }));
            // Hidden until the task reports a non-empty TitleChanged; the update section toggles
            // it.
            fresh.Visibility = Visibility.Collapsed; commands.Children.Add(fresh);
            commands.Children.Add(BotButton("结束", () => CommitBot(() =>
            {
                // FinishBot takes no id, so a windowed task must be selected first; if selection
                // fails, nothing is finished.
                if (task.Windowed && !_watchEngine.SelectBot(id)) return;
                _watchEngine.FinishBot(); RefreshBots();
            })));
            commands.Children.Add(BotButton("删除对话…", () => DeleteConversation(id)));
            if (task.Realtime) commands.Children.Add(BotButton("实时浮窗", () => CommitBot(() =>
            {
                // The realtime panel also acts on the selected task, so it opens only after a
                // successful selection.
                if (!_watchEngine.SelectBot(id)) return;
                ShowAssistance(id);
            })));
            var answer = BotText("");
            panel.Children.Add(answer);
            var input = new TextBox { ToolTip = "提问或更新要求", Padding = new Thickness(6), Margin = new Thickness(0, 6, 0, 2) };
            panel.Children.Add(input);
            var actions = new WrapPanel();
            panel.Children.Add(actions);
            // Enter is always marked handled, so the box never receives it; the question is sent
            // unless Shift is the exact modifier set, which means Ctrl+Shift+Enter still sends.
            input.KeyDown += (_, e) =>
            {
                if (e.Key != System.Windows.Input.Key.Return) return;
                e.Handled = true;
                if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.Shift) AskBotTask(id);
            };
            var mention = BotButton("@ Bot", null);
            // The Tag carries the input box so the shared OpenBotMentions handler knows which box
            // to fill.
            mention.Tag = input; mention.Click += OpenBotMentions; actions.Children.Add(mention);
            // The box is cleared only when AskBot returns true, so a rejected question stays
            // editable.
            actions.Children.Add(BotButton("提问", () => CommitBot(() => { if (_watchEngine.AskBot(id, input.Text)) { input.Text = ""; RefreshBots(); } })));
            actions.Children.Add(BotText(task.Model + " · 仅引用对话记录与笔记", 11));
            actions.Children.Add(BotButton("更新要求", () => AskBotTask(id)));
            // Only screen tasks get this button, and clicks are ignored while the task is paused.
            if (task.Screen) actions.Children.Add(BotButton("标记画面", () => CommitBot(() => { if (!task.Paused && _watchEngine.MarkBotMoment(id)) RefreshBots(); })));
            // Must stay the last child of actions, because the update section toggles Children[^1]
            // from task.Undo.
            actions.Children.Add(BotButton("撤销修改", () => CommitBot(() => { if (_watchEngine.UndoBot(id)) RefreshBots(); })));
            BotTasks.Children.Add(border);
            _taskCards[id] = ui = (border, value, answer, pause, fresh, actions, input);
        }
        ui.Pause.Tag = task.Paused ? "botResume" : "botPause"; ui.Pause.Content = task.Paused ? "继续" : "暂停";
        // Disabled while the task is finishing, so a pause cannot interleave with the finish.
        ui.Pause.IsEnabled = !task.Finishing;
        ui.Fresh.Visibility = task.TitleChanged.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Example: TitleChanged "Docs", Status "ok", Focus "p2" gives "标题已变更(Docs) · ok   p2".
        ui.Value.Text = (task.TitleChanged.Length > 0 ? $"标题已变更({task.TitleChanged}) · " : "") + task.Status + "   " + task.Focus;
        // Empty parts are dropped before joining. Partial text wins over the thinking placeholder.
        // Windows "A" with empty Result and Partial and Thinking true renders "A\n\n正在分析…".
        RenderAnswer(ui.Answer, string.Join("\n\n", new[] { task.Windows, task.Result, task.Partial.Length > 0 ? task.Partial : (task.Thinking ? "正在分析…" : "") }.Where(v => v.Length > 0)));
        // Pausing hides both the input box and the entire actions row.
        ui.Input.Visibility = ui.Actions.Visibility = task.Paused ? Visibility.Collapsed : Visibility.Visible;
        ui.Actions.Children[^1].Visibility = task.Undo ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Restores saved launch shortcuts and refreshes the shortcut rail when the window
    /// activates or an update check completes.</summary>
    void InitializeShortcuts()
    {
        // On a read or parse failure _shortcuts keeps its previous value; a JSON null becomes an
        // empty array.
        try
        {
            if (File.Exists(_shortcutPath))
                _shortcuts = JsonSerializer.Deserialize<BotShortcut[]>(File.ReadAllText(_shortcutPath)) ?? [];
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            BotProblem("读取快捷方式失败，请重新选择窗口。");
        }
        // These handlers are added on each call, so the method must run once or the rail refreshes
        // repeatedly.
        Activated += (_, _) => RefreshShortcutRail();
        UpdateCheckCompleted += RefreshShortcutRail;
    }

    /// <summary>Binds one task to the exact resources its model sees.</summary>
    string ModelStamp(BotProfile profile)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(PiModel.From(_settings.Current.Ai, profile.Model))));

    /// <summary>Uses only live window and process facts; title history never makes a PID valid.</summary>
    static BotWindowKey? CurrentWindow(string bundle, ulong handle)
    {
        try
        {
            // Resolves the process id that owns the handle.
            var pid = ApplicationAudio.Process(handle);
            // Re-check the occupant at this exact instant so a stale enumeration never binds a new task.
            if (!HostAppLibraryCatalog.MatchesWindow((uint)handle, pid, bundle)) return null;
            // The process start time, in UTC ticks, is stored with the pid so a later process
            // reusing the same pid yields a different key.
            using var process = Process.GetProcessById((int)pid);
            return new(bundle, handle, pid, process.StartTime.ToUniversalTime().Ticks);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>Eligible live windows of one bundle; never parses title slugs.</summary>
    static LiveWindow[] LiveWindows(string bundle)
        => WatchEngine.EnumerateCandidateWindows([])
            .Where(w => w.BundleId == bundle
                && WatchEngine.BotEligible(new() { WindowHandle = w.WindowId, BundleId = w.BundleId, AppName = w.AppName, Title = w.Title }))
            .Select(w => CurrentWindow(w.BundleId, w.WindowId) is { } key ? new LiveWindow(w, key) : null)
            .OfType<LiveWindow>().DistinctBy(w => w.Key).ToArray();

    /// <summary>Keeps follow-on tasks present without pressure; collapsed cards are reopenable.</summary>
    void RefreshRunningApps()
    {
        // Clearing _runningKey forces a full rebuild the next time the app becomes usable.
        if (!CanUseApp) { _runningApps?.Hide(); _runningKey = ""; return; }
        var tasks = _watchEngine.BotSnapshot().Tasks;
        // Drops hidden ids that are no longer in the snapshot, so the set never grows with ended
        // tasks.
        _hiddenApps.IntersectWith(tasks.Select(t => t.Id));
        // All returns true on an empty list, so having no tasks also hides the panel.
        if (tasks.All(t => _hiddenApps.Contains(t.Id))) { _runningApps?.Hide(); _runningKey = ""; return; }
        var area = SystemParameters.WorkArea;
        // Example key "…:t1:False:False;t2:True:False". Titles and windows are not part of the
        // key, so changes to them alone do not rebuild the panel.
        var key = area + ":" + string.Join(";", tasks.Select(t => $"{t.Id}:{t.Paused}:{t.Finishing}"));
        if (_runningKey == key) return;
        _runningKey = key;
        // One stable panel at the main screen's edge: select to jump to a conversation;
        // 收起 hides the panel.
        if (_runningApps is null)
        {
            // Created lazily; the Closed handler nulls it so a closed panel is rebuilt on the next
            // refresh.
            _runningApps = new()
            {
                Title = "Tally · 关注", Topmost = true, ShowInTaskbar = false, ShowActivated = false,
                WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Width = 86,
            };
            _runningApps.SetResourceReference(Control.BackgroundProperty, "DpSurfaceBrush");
            _runningApps.Closed += (_, _) => { _runningApps = null; _runningKey = ""; };
        }
        var list = new StackPanel { Margin = new Thickness(4) };
        foreach (var task in tasks)
        {
            // Label each task by the part of its title after the first '·'.
            var name = task.Title.Split('·').ElementAtOrDefault(1)?.Trim() ?? task.Bundle;
            var pick = BotButton(name, () =>
            {
                // Restores and activates the main window before jumping, even from hidden or
                // minimized.
                if (!IsVisible) Show();
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                SelectConversation(task.Id);
            });
            pick.Content = new TextBlock
            {
                Text = name + "\n" + (task.Finishing ? "整理中" : task.Paused ? "已暂停" : "● 关注中"),
                TextAlignment = TextAlignment.Center, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 66,
            };
            pick.ToolTip = task.Title + " · " + task.Windows;
            pick.Padding = new Thickness(3); pick.Height = 46; list.Children.Add(pick);
        }
        // Collapsing hides only the ids present now; a new task fails the All check and brings the
        // panel back.
        list.Children.Add(BotButton("收起", () => { _hiddenApps.UnionWith(tasks.Select(t => t.Id)); RefreshRunningApps(); }));
        // 58 plus 54 per task, capped at 440 and at the work area minus 20. Three tasks give 220;
        // eight give 490, capped to 440.
        _runningApps.Height = Math.Min(Math.Min(area.Height - 20, 440), 58 + 54 * tasks.Length);
        // Pinned 6 px inside the right edge of the work area and centered vertically.
        _runningApps.Left = area.Right - _runningApps.Width - 6; _runningApps.Top = area.Top + (area.Height - _runningApps.Height) / 2;
        _runningApps.Content = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        if (!_runningApps.IsVisible) _runningApps.Show();
    }

    /// <summary>Refreshes the shortcut rail.</summary>
    void ReloadShortcuts(object? sender, RoutedEventArgs e) => RefreshShortcutRail();
}
