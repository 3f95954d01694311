/*
 * Builds and drives the main window's shortcut rail and local speech-model settings.
 * RefreshShortcutRail merges pinned shortcuts, running watch tasks and recommendations for open
 * apps into one button per bundle. A click either jumps to an existing task or pins live windows
 * through AddDraftWindow and starts or edits a bot. WriteShortcut persists the shortcut list and
 * redraws the rail. The speech handlers share _installing and _installStatus, and
 * RefreshListenView redraws the controls from them after every change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using RalnoTix.Windows.UI.Styles;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow
{
    async void RefreshShortcutRail()
    {
        // Guards against overlapping refreshes and skips the work while the app is locked or the
        // panel is hidden; the flag is reset in finally.
        if (_loadingShortcuts || !CanUseApp || BotsPanel.Visibility != Visibility.Visible) return;
        _loadingShortcuts = true;
        try
        {
            var applications = await System.Threading.Tasks.Task.Run(() => _shortcutCatalog.BuildAppList(false));
            // Keys are lower-cased bundle IDs, and only the first app entry per bundle is kept.
            var grouped = applications.GroupBy(a => a.BundleId.ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First());
            var tasks = _watchEngine.BotSnapshot().Tasks;
            var available = await System.Threading.Tasks.Task.Run(() => WatchEngine.EnumerateCandidateWindows([])
                .Select(w => w.BundleId).ToHashSet());
            // Order sets priority because DistinctBy keeps the first item per bundle. Pinned
            // shortcuts with an open window come first, then running tasks, then recommended
            // templates for open apps. If a bundle is both pinned and running, the pinned template
            // wins.
            var items = _shortcuts.Where(s => available.Contains(s.Bundle))
                .Select(s => (s.Bundle, s.Recipe.TemplateId))
                .Concat(tasks.Select(t => (t.Bundle, t.Template)))
                .Concat(grouped.Keys.OrderBy(k => k == "codex.exe" ? 0 : 1)
                    .SelectMany(k => BotShortcut.Recommend(k) is { } id && available.Contains(k)
                        ? [(k, id)] : Enumerable.Empty<(string, string)>()))
                .DistinctBy(item => item.Item1).ToArray();
            BotShortcutRail.Children.Clear();
            foreach (var (bundle, templateId) in items)
            {
                var shortcut = _shortcuts.FirstOrDefault(s => s.Bundle == bundle && s.Recipe.TemplateId == templateId);
                var entry = grouped.GetValueOrDefault(bundle);
                if (BotTemplate.Catalog.FirstOrDefault(t => t.Id == templateId) is not { } template) continue;
                var app = bundle == "codex.exe" ? "Codex" : entry?.Name ?? shortcut?.App ?? Path.GetFileNameWithoutExtension(bundle);
                var title = templateId switch { "meeting" => "会议纪要", "interview" => "面试辅助", _ => app };
                var tasksForBundle = tasks.Where(t => t.Bundle == bundle).ToArray();
                // Running tasks decide the status first: it shows paused only if every task is
                // paused. Otherwise it reports whether the app is missing from the app list,
                // unpinned (one-click), or pinned.
                var status = tasksForBundle.Length != 0
                    ? tasksForBundle.All(t => t.Paused) ? "已暂停" : "关注中"
                    : entry == null ? "未打开" : shortcut == null ? "一键关注" : "已固定";
                var face = new StackPanel { Width = 70 };
                // The list pattern matches only a non-empty icon string; otherwise a glyph is
                // shown.
                if (entry?.IconPngB64 is [_, ..] base64)
                    using (var icon = new MemoryStream(Convert.FromBase64String(base64)))
                    {
                        // OnLoad decodes the image now, so the frame stays valid after the stream
                        // is disposed.
                        var frame = BitmapFrame.Create(icon, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                        face.Children.Add(new Image { Source = frame, Height = 30, Width = 30 });
                    }
                else face.Children.Add(new TextBlock { Text = "\uECAA", FontFamily = new("Segoe MDL2 Assets"), FontSize = 25, TextAlignment = TextAlignment.Center });
                face.Children.Add(new TextBlock { Text = title, TextAlignment = TextAlignment.Center, Margin = new(0, 5, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
                face.Children.Add(new TextBlock { Text = status, TextAlignment = TextAlignment.Center, FontSize = 11, Opacity = .75 });
                var button = BotButton(title, null);
                button.Margin = new(0, 3, 0, 3);
                button.Padding = new(2, 8, 2, 8);
                button.Content = face;
                button.ToolTip = $"{app} · {shortcut?.Recipe.Name ?? template.Name}\n{shortcut?.Recipe.DefaultFocus ?? template.Purpose}";
                AutomationProperties.SetName(button, $"{app} · {title} · {status}");
                // Highlights the button only while the bundle has at least one task.
                FluidAttachedProps.SetIsActive(button, tasksForBundle.Length != 0);
                button.Click += (_, _) => UseShortcut(button, bundle, template, false);
                var menu = new ContextMenu();
                // The menu entry always opens the editor (edit = true), even when tasks already
                // exist.
                var create = new MenuItem { Header = tasksForBundle.Length != 0 ? "新建同应用关注…" : "选择窗口或更改要求…" };
                create.Click += (_, _) => UseShortcut(button, bundle, template, true);
                menu.Items.Add(create);
                if (shortcut != null)
                {
                    var remove = new MenuItem { Header = "取消固定并忘记授权" };
                    remove.Click += (_, _) => WriteShortcut(shortcut, remove: true);
                    menu.Items.Add(remove);
                }
                button.ContextMenu = menu;
                BotShortcutRail.Children.Add(button);
            }
        }
        catch (Exception) { BotError.Text = "无法获取运行中的应用，请刷新。"; }
        finally { _loadingShortcuts = false; }
    }

    /// <summary>
    /// Replaces any shortcut with the same bundle and template; unless removing, it puts the entry
    /// first. Memory is updated only after the file write succeeds, so a failed write leaves the
    /// rail unchanged.
    /// </summary>
    void WriteShortcut(BotShortcut entry, bool remove = false)
    {
        try
        {
            var next = _shortcuts.Where(s => s.Bundle != entry.Bundle || s.Recipe.TemplateId != entry.Recipe.TemplateId).ToArray();
            next = remove ? next : next.Prepend(entry).ToArray();
            BotArtifact.Write(_shortcutPath, next);
            _shortcuts = next;
            RefreshShortcutRail();
        }
        catch (Exception e) { BotProblem("无法保存快捷方式：" + e.Message); }
    }

    /// <summary>
    /// Rejects the window if its current key no longer matches the offered one, or if the pinned
    /// session reports a different bundle. Sessions are pinned in the background. Observation-only
    /// sessions are tracked as draft sources, and every session ID is mapped back to its window
    /// key.
    /// </summary>
    PinSession AddDraftWindow(LiveWindow live)
    {
        var current = live.Window;
        if (CurrentWindow(current.BundleId, current.WindowId) != live.Key)
            throw new InvalidOperationException("窗口已变化，请重新选择。");
        var session = _watchEngine.PinWindow(current.WindowId, current.AppName, current.Title, current.BundleId, PinDisplayMode.Background, true);
        if (session.BundleId != current.BundleId)
            throw new InvalidOperationException("窗口已更换应用，请先关闭旧的置顶窗口。");
        if (session.ObservationOnly) _draftSources.Add(session);
        _draftWindows[session.Id] = live.Key; return session;
    }

    void UseShortcut(Button sender, string bundle, BotTemplate template, bool edit)
    {
        if (!CanUseApp) return;
        var activeTasks = _watchEngine.BotSnapshot().Tasks.Where(t => t.Bundle == bundle).ToArray();
        // A plain click on an app that already has tasks never starts another one. It opens the
        // single task directly or offers a menu of them.
        if (!edit && activeTasks.Length != 0)
        {
            if (activeTasks.Length == 1) { SelectConversation(activeTasks[0].Id); return; }
            var menu = new ContextMenu { PlacementTarget = sender };
            foreach (var task in activeTasks)
            {
                var item = new MenuItem { Header = task.Windows, MaxWidth = 420 };
                item.Click += (_, _) => SelectConversation(task.Id);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
            return;
        }
        var windows = LiveWindows(bundle);
        if (windows.Length == 0)
        {
            BotProblem("这个应用没有可用窗口，请先打开它。没有开始关注。");
            return;
        }
        var shortcut = _shortcuts.FirstOrDefault(s => s.Bundle == bundle && s.Recipe.TemplateId == template.Id);
        // Uses the saved recipe if one exists. Otherwise it builds a new profile limited to this
        // bundle, in "local" mode unless editing.
        var profile = shortcut?.Recipe ?? NewProfile(template) with { Apps = [bundle], Mode = edit ? template.Mode : "local" };
        // True only if a saved shortcut accepts the current window keys and the profile's model
        // stamp.
        var matches = shortcut?.Matches(windows.Select(w => w.Key), ModelStamp(profile)) == true;

        try
        {
            ClearDraft();
            _offeredWindows = windows;
            // A matching shortcut pins its saved windows; with no shortcut, only the first live
            // window is pinned. A stale shortcut pins nothing, so the user must choose again in
            // the editor.
            var targets = windows.Where(w => matches ? shortcut!.Selected.Contains(w.Key) : shortcut == null && w == windows[0])
                .Select(AddDraftWindow).ToArray();
            RefreshPinsView(); _target = targets.FirstOrDefault();
            // Starts immediately only for a matching or brand-new shortcut on a plain click. An
            // empty error string means success; any other error falls through to the editor.
            if ((matches || shortcut == null) && !edit)
            {
                var error = _watchEngine.StartBot(profile, targets, profile.DefaultFocus, "");
                if (error.Length == 0) { OpenStartedBot(targets[0]); return; }
                BotProblem(error);
            }
            EditBot(profile);
            _botTargets.Clear(); _botTargets.UnionWith(targets.Select(p => p.Id));
            _botApps.Clear(); _botApps.Add(bundle);
            // Pre-ticks "remember" when the saved choice still matches or the profile is local.
            BotRemember.IsChecked = matches || profile.Local;
            if (shortcut != null && !matches) BotDescription.Text += "\n窗口或模型有变化，请重新选择并确认。";
            RefreshBotTargets();
        }
        catch (Exception e) { ClearDraft(); BotProblem(e.Message); }
    }

    /// <summary>
    /// Index 1 selects SenseVoice; every other index, including -1, falls back to Qwen.
    /// </summary>
    private LocalSpeechModel SelectedModel =>
        ListenModel.SelectedIndex == 1 ? LocalSpeechModel.SenseVoice : LocalSpeechModel.Qwen;

    void OnListenModelChanged(object sender, SelectionChangedEventArgs e)
    {
        // The handler can run before the row element exists; it does nothing in that case.
        if (ListenTermsRow is null) return;
        _installStatus = "";
        // The hotword row is shown only for the Qwen model.
        ListenTermsRow.Visibility = SelectedModel == LocalSpeechModel.Qwen ? Visibility.Visible : Visibility.Collapsed;
        // Writes settings only when the stored model actually changes.
        if (_settings.Current.ListenModel != SelectedModel.Id)
        { _settings.Current.ListenModel = SelectedModel.Id; _settings.Save(); }
        RefreshListenView();
    }

    async void OnInstallListenModel(object sender, RoutedEventArgs e)
    {
        // While an install is running, the same buttons act as cancel.
        if (_installing is not null) { _installing.Cancel(); return; }
        var model = SelectedModel; string? file = null;
        // The import button asks for a local archive; the download path leaves file null.
        if (sender == ListenImport)
        {
            var dialog = new OpenFileDialog { Title = "导入 " + model.Package + ".tar.bz2", Filter = "Sherpa ONNX|*.tar.bz2" };
            if (dialog.ShowDialog(this) != true) return; file = dialog.FileName;
        }
        using var cancellation = new CancellationTokenSource();
        _installing = cancellation; _installStatus = "准备安装模型…"; RefreshListenView();
        var progress = new Progress<string>(text =>
        {
            // Drops progress that arrives after this install has finished or been replaced.
            if (ReferenceEquals(_installing, cancellation)) ListenStatusSummary.Text = text;
        });
        // The install runs on a worker thread. Cancellation and failure each set their own status,
        // and the failure text tells the user how to import the archive manually.
        try
        { await Task.Run(() => model.InstallAsync(file, progress, cancellation.Token)); _installStatus = "模型已就绪。"; }
        catch (OperationCanceledException) { _installStatus = "已取消安装。"; }
        catch (Exception ex) { _installStatus = $"安装失败：{ex.Message} 可从 GitHub 下载 {model.Package}.tar.bz2 后导入。"; }
        finally { _installing = null; RefreshListenView(); }
    }

    void SaveBotTerms(object sender, RoutedEventArgs e)
    { _settings.Current.ListenHotwords = ListenTerms.Text; _settings.Save(); _installStatus = "已保存热词。"; RefreshListenView(); }

    void RefreshListenView()
    {
        // The model picker and hotwords stay locked while the listen engine is busy or an install
        // is running.
        var busy = _installing is not null;
        var ready = SelectedModel.Installed;
        ListenTerms.IsEnabled = ListenModel.IsEnabled = !_listenEngine.Busy && !busy;
        // Download and import stay visible until the model is installed, and also during an
        // install so the download button can serve as cancel.
        ListenDownload.Visibility = ListenImport.Visibility = ready && !busy ? Visibility.Collapsed : Visibility.Visible;
        ListenDownload.Content = busy ? "取消安装" : "下载模型";
        ListenDownload.ToolTip = SelectedModel.DownloadUrl;
        ListenImport.IsEnabled = !busy;
        // A pending status message takes priority over the default ready or not-installed text.
        ListenStatusSummary.Text = !string.IsNullOrEmpty(_installStatus) ? _installStatus :
            ready ? "模型已就绪。" : "请先下载或导入所选模型。";
    }

    /// <summary>
    /// Background work requires the startup update check to be finished and no required update.
    /// </summary>
    public bool CanRunBackground => _startupUpdateCheckComplete && _requiredUpdate is null;

    /// <summary>
    /// Interactive use also waits until the launch update prompt is no longer shown.
    /// </summary>
    public bool CanUseApp => CanRunBackground && !_showLaunchUpdate;

    public event Action? UpdateCheckCompleted;
}
