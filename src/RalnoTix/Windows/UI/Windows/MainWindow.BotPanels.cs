/*
 * Manages the assistant editor and its list views. It saves or deletes a bot profile, and lets the
 * user attach up to six reference files. It previews the first targeted pin's thumbnail and lets
 * the user drag a watch area stored as fractions of that preview. RefreshBots polls WatchEngine
 * for profiles, tasks, alerts and records. It rebuilds each panel only when a string key built
 * from its data changes. Alert actions record the last handled alert in _lastHandled, so a single
 * "mark unread" button can undo it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using static RalnoTix.Windows.Services.WatchEngine;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Validation is skipped when deleting, so a half-filled profile can still be removed. After
    /// the engine accepts the change, every shortcut whose recipe id matches the profile is
    /// rewritten. Any exception from saving is shown through BotProblem and leaves the editor open.
    /// </summary>
    void StoreBot(bool delete)
    {
        var profile = BotValues();
        if (!delete && !profile.Ready) { BotProblem("请填写名称、选择画面或声音，并检查点名称呼或阈值"); return; }
        if (delete && MessageBox.Show(this, "删除助手并结束其任务？", "Tally", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        try
        {
            _watchEngine.SaveBot(profile, delete);
            foreach (var shortcut in _shortcuts.Where(s => s.Recipe.Id == profile.Id).ToArray()) WriteShortcut(shortcut, true);
            CloseBotEditor(this, new());
        }
        catch (Exception ex) { BotProblem(ex.Message); }
    }

    void PickBotDocuments(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "文本资料 (*.md;*.txt;*.csv)|*.md;*.txt;*.csv" };
        // Only the first six selected files are kept; extra selections are silently dropped.
        if (dialog.ShowDialog(this) == true) SetBotDocuments(dialog.FileNames.Take(6).ToArray());
    }

    void ClearBotDocuments(object sender, RoutedEventArgs e) => SetBotDocuments([]);

    void SetBotDocuments(string[] files)
    {
        _botDocuments = files;
        // The label shows bare file names joined by " · ", while _botDocuments keeps the full
        // paths.
        BotFiles.Text = string.Join(" · ", files.Select(Path.GetFileName));
    }

    void PreviewBotWindow(object sender, RoutedEventArgs e) => ShowBotPreview();

    /// <summary>
    /// Clearing the image and zeroing the size first means the preview collapses when no targeted
    /// pin has a thumbnail.
    /// </summary>
    void ShowBotPreview()
    {
        BotImage.Source = null;
        BotPreview.Width = BotPreview.Height = 0;
        // The thumbnail comes from the first active pin whose id is in _botTargets.
        var image = _activePins.FirstOrDefault(p => _botTargets.Contains(p.Id))?.LastThumbnailBase64;
        if (image is not { Length: > 0 }) return;
        using var stream = new MemoryStream(Convert.FromBase64String(image));
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole stream during EndInit, which is required because the
        // MemoryStream is disposed when the method returns.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        // The scale fits the image inside 420×220 and keeps its aspect ratio. For example, a
        // 1920×1080 thumbnail gives min(0.219, 0.204) = 0.204, so the preview is about 391×220.
        double scale = Math.Min(420.0 / bitmap.PixelWidth, 220.0 / bitmap.PixelHeight);
        BotPreview.Width = bitmap.PixelWidth * scale;
        BotPreview.Height = bitmap.PixelHeight * scale;
        BotImage.Source = bitmap;
        DrawBotBox();
    }

    /// <summary>
    /// _botArea holds fractions of the preview from 0 to 1. Multiplying by the current preview size
    /// keeps the box correct after the preview is rescaled.
    /// </summary>
    void DrawBotBox()
    {
        Canvas.SetLeft(BotBox, _botArea.Left * BotPreview.Width);
        Canvas.SetTop(BotBox, _botArea.Top * BotPreview.Height);
        BotBox.Width = _botArea.Width * BotPreview.Width;
        BotBox.Height = _botArea.Height * BotPreview.Height;
    }

    void ResetBotArea(object sender, RoutedEventArgs e)
    {
        _botArea = new(0, 0, 1, 1);
        DrawBotBox();
    }

    /// <summary>
    /// Capturing the mouse keeps move and release events arriving when the pointer leaves the
    /// preview, so the drag can still finish.
    /// </summary>
    void BotDragStart(object sender, MouseButtonEventArgs e)
    {
        _botDrag = e.GetPosition(BotPreview);
        BotPreview.CaptureMouse();
    }

    void BotDragEnd(object sender, MouseButtonEventArgs e)
    {
        // The release point is applied before the drag start is cleared, because BotDragMove
        // ignores events once _botDrag is null.
        BotDragMove(sender, e);
        _botDrag = null;
        BotPreview.ReleaseMouseCapture();
    }

    void BotDragMove(object sender, MouseEventArgs e)
    {
        if (_botDrag is not { } start) return;
        // Building a Rect from two corners normalises any drag direction, and intersecting with
        // the preview clips the box to the image.
        var visible = Rect.Intersect(new(start, e.GetPosition(BotPreview)), new(0, 0, BotPreview.Width, BotPreview.Height));
        // Selections under 8 pixels are ignored, so a plain click keeps the previous area.
        if (visible.Width < 8 || visible.Height < 8) return;
        // For example, on a 400×200 preview, a drag from (100,50) to (300,150) stores (0.25, 0.25,
        // 0.5, 0.5).
        _botArea = new(visible.X / BotPreview.Width, visible.Y / BotPreview.Height, visible.Width / BotPreview.Width, visible.Height / BotPreview.Height);
        DrawBotBox();
    }

    void RefreshBots()
    {
        var (profiles, tasks, records) = _watchEngine.BotSnapshot();
        BotError.Text = _watchEngine.BotError;
        var visible = string.Join(",", _activePins.Select(p => p.Id));
        // Targets are refreshed only while a draft is being edited and the set of active pin ids
        // has changed.
        if (_windowKey != visible && _botDraft is not null) RefreshBotTargets();
        _windowKey = visible;
        // The saved-profile buttons are rebuilt only when the engine returns a different profiles
        // value.
        if (_savedProfiles != profiles)
        {
            _savedProfiles = profiles;
            BotSaved.Children.Clear();
            foreach (var profile in profiles)
            {
                BotSaved.Children.Add(BotButton(profile.Name + " · 编辑", () => EditBot(profile)));
            }
        }
        var pending = _watchEngine.BotAlerts(false);
        var viewed = _watchEngine.BotAlerts(true);
        // The key records, for each pending alert, whether its source control can be reopened. It
        // also records the last handled alert and the viewed ids. Any change that alters which
        // buttons should appear therefore forces a rebuild.
        string alerts = string.Join(",", pending.Select(a => a.Item.Id + ":" + a.Item.PinId + ":" + (_activePins.FirstOrDefault(p => p.Id == a.Item.PinId) is { } alertPin && _watchEngine.BotControl(alertPin, a.Record.ToString()).CanOpenOriginal && _watchEngine.BotControl(alertPin, a.Record.ToString()).BotId == a.Record.ToString()))) + ":" + _lastHandled?.Item.Id + ":" + string.Join(",", viewed.Select(a => a.Item.Id));
        if (_alertKey != alerts)
        {
            BotAttention.Children.Clear();
            _alertKey = alerts;
            if (pending.Length != 0) BotAttention.Children.Add(BotText($"{pending.Length} 条新提醒", 17));
            var actions = new WrapPanel();
            if (pending.Length != 0) actions.Children.Add(BotButton("全部已读", () => _watchEngine.UpdateInbox(pending.Select(a => a.Item.Id).ToHashSet(), false)));
            if (viewed.Length != 0) actions.Children.Add(BotButton($"清空已读 ({viewed.Length})", () => { _lastHandled = null; _watchEngine.UpdateInbox(viewed.Select(a => a.Item.Id).ToHashSet(), true); }));
            if (actions.Children.Count > 0) BotAttention.Children.Add(actions);
            var last = _lastHandled;
            // The captured last handled alert is passed back to the engine as not handled, and
            // _lastHandled is cleared so this button disappears.
            if (last is not null) BotAttention.Children.Add(BotButton("标为未读", () => { _lastHandled = null; _watchEngine.HandleBotAlert(last.Record, last.Item.Id, false); }));
            foreach (var alert in pending)
            {
                var alertActions = new WrapPanel();
                var alertPin = _activePins.FirstOrDefault(p => p.Id == alert.Item.PinId);
                // "Open original window" is offered only when BotControl reports the control as
                // available and its first item equals the alert's record string. Otherwise the
                // alert can only be moved to history.
                if (alertPin is not null && _watchEngine.BotControl(alertPin, alert.Record.ToString()) is { CanOpenOriginal: true, BotId: var botId } && botId == alert.Record.ToString())
                {
                    alertActions.Children.Add(BotButton("打开原窗", () =>
                    {
                        // _lastHandled is set only when switching back succeeds, so a failed
                        // attempt leaves the alert pending.
                        if (_pinManager.OpenBotSource(alertPin, alert.Record.ToString(), alert.Item.Id)) _lastHandled = alert;
                        else BotProblem("没有确认切回原窗，提醒已保留。");
                    }));
                }
                else alertActions.Children.Add(BotButton("移到历史", () => { _lastHandled = alert; _watchEngine.HandleBotAlert(alert.Record, alert.Item.Id, true); }));
                BotAttention.Children.Add(BotText(alert.Title + " · " + alert.Item.Line, 14));
                BotAttention.Children.Add(alertActions);
            }
        }
        // Cards for tasks the engine no longer reports are removed before the remaining tasks
        // update or add theirs.
        foreach (var id in _taskCards.Keys.Except(tasks.Select(t => t.Id)).ToList())
        {
            BotTasks.Children.Remove(_taskCards[id].Card);
            _taskCards.Remove(id);
        }
        foreach (var task in tasks) UpdateBotCard(task);
        RefreshConversationList(tasks, records, pending.Length);
        // The record list is rebuilt only when the count, the newest record id or the search text
        // changes. An edit to an existing record with the same first id does not refresh it.
        string recordKey = $"{records.Length}:{records.FirstOrDefault()?.Id}:{BotSearch.Text}";
        if (_recordKey == recordKey) return;
        _recordKey = recordKey;
        BotRecords.Children.Clear();
        var selectedProject = BotProject.Text;
        // Replacing ItemsSource can reset the combo box text, so the user's typed project is saved
        // first and restored after.
        BotProject.ItemsSource = tasks.Select(t => t.Project).Concat(records.Select(r => r.Project)).Where(p => p.Length > 0).Distinct().ToArray();
        BotProject.Text = selectedProject;
        foreach (var record in records.Where(r => BotSearch.Text.Length == 0 || r.Markdown.Contains(BotSearch.Text, StringComparison.OrdinalIgnoreCase)))
        {
            var body = new StackPanel();
            var actions = new WrapPanel();
            body.Children.Add(actions);
            // Follow-up questions are offered only for Tally records without a recipe. The button
            // reopens the conversation with that record as _chat and shows its excerpt.
            if (record.Recipe is null && record.App == "Tally") actions.Children.Add(BotButton("继续提问", () =>
            {
                NewBotConversation(this, new RoutedEventArgs());
                _chat = record;
                BotProject.Text = record.Project;
                BotQuestionOnly.IsChecked = true;
                RenderAnswer(BotAnswer, record.Excerpt);
            }));
            // The recipe is reused as a copy, with its default focus taken from this record.
            if (record.Recipe is { } usedRecipe) actions.Children.Add(BotButton("再用一次", () => EditBot(usedRecipe.ReusableCopy() with { DefaultFocus = record.Focus })));
            actions.Children.Add(BotButton("导出 Markdown 与图片", () =>
            {
                var folder = new Microsoft.Win32.OpenFolderDialog();
                if (folder.ShowDialog(this) == true) record.Export(folder.FolderName);
            }));
            actions.Children.Add(BotButton("删除", () =>
            {
                if (MessageBox.Show(this, "删除这份记录和附件？", "Tally", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
                if (_chat == record) ResetQuestion();
                _watchEngine.DeleteBotRecord(record);
                // _lastHandled is cleared if it refers to the deleted record, so "mark unread"
                // never points at a removed record.
                if (_lastHandled?.Record == record.Id) _lastHandled = null;
            }));
            var row = new Expander { Header = $"{record.Project}  {record.Title} · {record.App} · {record.Started:g}", Content = body, Tag = record, Margin = new(0, 8, 0, 0) };
            // The details are built lazily on first expand. Child 0 is always the actions panel,
            // so more than one child means the details are already present.
            row.Expanded += (_, _) =>
            {
                if (body.Children.Count > 1) return;
                // Each event's text block is keyed by event id, which lets note lines that name a
                // source event scroll to it. Duplicate event ids would make ToDictionary throw.
                var frames = record.Events.ToDictionary(item => item.Id, item => BotText(item.Line, 14));
                if (record.Notes.Split('\n', StringSplitOptions.RemoveEmptyEntries) is { } noteLines)
                    foreach (var line in noteLines)
                    {
                        var source = record.NoteSource(line);
                        if (source is not null) body.Children.Add(BotButton(line, () => frames[source.Id].BringIntoView()));
                        else body.Children.Add(BotText(line, 14));
                    }
                foreach (var item in record.Events.OrderBy(e => e.At))
                {
                    body.Children.Add(frames[item.Id]);
                    // Only bare file names ending in .jpg are joined with the record folder. Names
                    // with directory parts or other extensions are skipped.
                    if (item.Image is not { } name || Path.GetFileName(name) != name || !name.EndsWith(".jpg")) continue;
                    var path = Path.Combine(record.Folder, name);
                    if (!File.Exists(path)) continue;
                    // Images are decoded at 580 pixels wide and read fully on load. A decode
                    // failure shows a placeholder line instead of breaking the list.
                    try { var evidence = new BitmapImage(); evidence.BeginInit(); evidence.CacheOption = BitmapCacheOption.OnLoad; evidence.UriSource = new(path); evidence.DecodePixelWidth = 580; evidence.EndInit(); body.Children.Add(new System.Windows.Controls.Image { Source = evidence, MaxWidth = 580 }); }
                    catch (Exception) { body.Children.Add(BotText("图片无法读取", 14)); }
                }
            };
            // Collapsing drops everything after the actions panel, so the next expand rebuilds the
            // details from the record.
            row.Collapsed += (_, _) => body.Children.RemoveRange(1, body.Children.Count - 1);
            BotRecords.Children.Add(row);
        }
    }

    /// <summary>
    /// The IsLoaded check keeps text changes made during window setup from triggering a refresh.
    /// </summary>
    void SearchBots(object sender, TextChangedEventArgs e) { if (IsLoaded) RefreshBots(); }
}
