/*
 * Small building blocks of the bot page: text and button factories, the problem label, new
 * profiles from a template, starting the draft, asking a task, the list grouped by app, the
 * realtime assistance window and the update button.
 */
using System.Windows;
using System.Windows.Controls;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using RalnoTix.Windows.UI.Styles;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow
{
    private string _dockBundleId = "";

    private static TextBlock BotText(string text, double size = 13) =>
        new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };

    private static Button BotButton(string title, Action? click)
    {
        var button = new Button { Content = title, Margin = new Thickness(0, 2, 6, 2), Padding = new Thickness(8, 3, 8, 3) };
        if (click is not null) button.Click += (_, _) => click();
        return button;
    }

    private void BotProblem(string message) => BotError.Text = message;

    /// <summary>
    /// Runs a card action, shows its failure as a problem and redraws the bot page.
    /// </summary>
    private void CommitBot(Action action)
    {
        try { action(); }
        catch (Exception ex) { BotProblem(ex.Message); }
        RefreshBots();
    }

    private void DeleteConversation(string id)
    {
        if (_watchEngine.FindBotRecord(id) is not { } record ||
            MessageBox.Show(this, "删除这段对话、记录和附件？", "Tally", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        CommitBot(() => _watchEngine.DeleteBotRecord(record));
    }

    private static BotProfile NewProfile(BotTemplate template) =>
        new(template.Id, template.Name, template.Purpose, template.Mode, template.Screen, template.Audio);

    private PiModel PopulatedAgent() => PiModel.From(_settings.Current.Ai);

    /// <summary>
    /// Starts the open draft on the chosen windows; a profile that uses AI needs the consent box.
    /// </summary>
    private void StartBot(object sender, RoutedEventArgs e)
    {
        if (_botDraft is null) return;
        var profile = BotValues();
        if (!profile.Ready) { BotProblem("请填写名称、选择画面或声音，并检查点名称呼或阈值"); return; }
        if (!profile.Local && BotConsent.IsChecked != true) { BotProblem("请先确认同意把画面与文字发送给 AI 模型。"); return; }
        var targets = _activePins.Where(p => _botTargets.Contains(p.Id)).ToArray();
        var error = _watchEngine.StartBot(profile, targets, profile.DefaultFocus, BotProject.Text.Trim());
        if (error.Length > 0) { BotProblem(error); return; }
        ClearDraft();
        OpenStartedBot(targets[0]);
        RefreshBots();
    }

    /// <summary>
    /// Sends the card's text: a line ending in a question mark is asked, anything else becomes the
    /// task's new focus.
    /// </summary>
    private void AskBotTask(string id)
    {
        if (!_taskCards.TryGetValue(id, out var ui) || ui.Input.Text.Trim() is not { Length: > 0 } text) return;
        _watchEngine.BotAction(id, text.EndsWith('?') || text.EndsWith('？') ? "botAsk" : "botFocus", text);
        ui.Input.Text = "";
        RefreshBots();
    }

    private void NavigateToBots(string pinId)
    {
        var id = _watchEngine.BotSnapshot().Tasks.FirstOrDefault(t => _activePins.Any(p => p.Id == pinId && t.Windows.Contains(p.Title)))?.Id;
        if (id is not null) SelectConversation(id);
        else SwitchSection("bots");
    }

    /// <summary>
    /// One folding group per app, tasks first and then records.
    /// </summary>
    private void BuildAppGroupedConversationList(WatchEngine.BotCard[] tasks, BotArtifact[] records)
    {
        foreach (var app in tasks.Select(t => t.App).Concat(records.Select(r => r.App)).Distinct())
        {
            var folded = _foldedAppGroups.Contains(app);
            BotConversations.Children.Add(BotButton((folded ? "▸ " : "▾ ") + (app.Length == 0 ? "其他" : app), () =>
            {
                if (!_foldedAppGroups.Remove(app)) _foldedAppGroups.Add(app);
                _conversationKey = null;
                RefreshBots();
            }));
            if (folded) continue;
            AddConversationRows(BotConversations, tasks.Where(t => t.App == app), records.Where(r => r.App == app));
        }
    }

    /// <summary>
    /// The cue window: a small topmost window that follows one realtime task's latest question and
    /// suggestion, with a button to pause or resume it.
    /// </summary>
    private void ShowAssistance(string id)
    {
        _cueId = id;
        if (_cue is null)
        {
            _cueQuestion = BotText("", 14);
            _cueAnswer = BotText("");
            _cuePause = BotButton("暂停", () => { if (_cueId is { } cue) _watchEngine.PauseBot(cue); RefreshAssistanceWindow(); });
            _cue = new Window { Title = "实时辅助", Width = 360, SizeToContent = SizeToContent.Height, Topmost = true, Owner = this };
            _cue.Content = new StackPanel { Margin = new Thickness(12), Children = { _cueQuestion, _cueAnswer, _cuePause } };
            _cue.Closed += (_, _) => _cue = null;
        }
        _cue.Show();
        RefreshAssistanceWindow();
    }

    private void RefreshAssistanceWindow()
    {
        if (_cue is null || _cueId is null) return;
        var task = _watchEngine.BotSnapshot().Tasks.FirstOrDefault(t => t.Id == _cueId);
        if (task is null) { _cue.Close(); return; }
        _cueQuestion!.Text = task.LastQuestion;
        _cueAnswer!.Text = task.Suggestion.Length > 0 ? task.Suggestion : task.Partial;
        _cuePause!.Content = task.Paused ? "继续" : "暂停";
    }

    private void OnDownloadInstallUpdateClicked(object sender, RoutedEventArgs e) =>
        UpdateService.OpenReleasesPage((_requiredUpdate ?? _pendingUpdate)?.HtmlUrl);
}
