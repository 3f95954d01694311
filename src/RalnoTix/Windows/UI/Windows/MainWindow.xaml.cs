/*
 * Runs the bot conversation pane. Each entry point (new conversation, library, records, selecting
 * a conversation) first calls ResetQuestion and ClearDraft, so any question in flight is cancelled
 * and the draft is emptied before the view switches to the bots section. AskOnly sends one
 * question to the watch engine on a worker thread, guarded by the single shared cancellation
 * source in _asking, and refreshes the lists when it ends. RefreshConversationList rebuilds the
 * sidebar only when a fingerprint of its inputs changes. It groups by project itself and hands app
 * grouping to another builder. Rows can be dragged onto project groups, which moves the
 * conversation through the engine and reapplies its snapshot.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.UI.Controls;
using RalnoTix.Windows.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RalnoTix.Windows.UI.Styles;
using Microsoft.Win32;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow : Window
{
  /// <summary>
  /// The drag payload format, shared by the row drag sources in EnableConversationDrag and the
  /// DragOver and Drop handlers of the project groups, so both ends must use this same string.
  /// </summary>
  const string ConversationFormat = "Tally.Conversation";
  /// <summary>
  /// Null means no conversation is shown. RefreshConversationList clears it when the id is no
  /// longer among the tasks.
  /// </summary>
  string? _selectedConversation;
  BotArtifact? _chat;
  /// <summary>
  /// Non-null while a question is in flight. AskOnly refuses to start another until this is
  /// cleared.
  /// </summary>
  CancellationTokenSource? _asking;

  Window? _cue;
  string? _cueId;
  TextBlock? _cueQuestion;
  TextBlock? _cueAnswer;
  Button? _cuePause;

  BotProfile? _botDraft;
  BotProfile? _preset;
  PinSession? _target;
  WatchEngine.BotAlert? _lastHandled;
  Point? _botDrag;
  BotProfile[]? _savedProfiles;
  bool _botModeManual;
  bool _syncingBotMode;
  bool _loadingShortcuts;
  Window? _runningApps;
  CancellationTokenSource? _installing;
  readonly SettingsStore _settings;
  readonly DpapiSecretStore _secrets;
  readonly WatchEngine _watchEngine;
  readonly ListenEngine _listenEngine;
  readonly RemoteHostController _remoteHost;
  readonly PinWindowManager _pinManager;
  VisualWindowPickerWindow? _visualPicker;
  UpdateReleaseInfo _pendingUpdate;
  bool _isUpdating;
  bool _qrModeWeb;
  UpdateReleaseInfo _requiredUpdate;
  bool _showLaunchUpdate;
  bool _startupUpdateCheckComplete;
  bool _hasRenderedContent;
  string? _gateStatus;
  int _candidateRefreshRunning;
  string? _lastQrPayloadRendered;
  RemoteAccessWindow? _accessWindow;
  RemoteAccessState _serviceAccess;
  bool _accessChangePending;
  int _accessRevision;
  ServicePairingState _servicePairing;
  bool _servicePairingLoading;
  bool _connectionModesSaving;
  int _versionClicks;
  long _lastVersionClick;
  Action<bool>? _themeHandler;
  Action? _sessionsChangedHandler;
  Action? _listenChangedHandler;
  Action? _remoteChangedHandler;
  Action? _wormStatsHandler;
  PropertyChangedEventHandler? _l10nChangedHandler;
  DateTime _nextLicenseRefresh;
  bool _licenseLoading;
  bool _licenseReady;
  bool _licenseBound;

  void ResetQuestion()
  {
    // Cancelling and then nulling means a pending AskOnly finds a different source in its finally
    // block, so it will not clear a newer question's source.
    _asking?.Cancel(); _asking = null; _chat = null;
    BotAnswer.Text = ""; BotQuestionOnly.IsChecked = false; BotProject.Text = "";
  }

  async Task AskOnly(string question)
  {
    // A second call while a question is running returns without doing anything.
    if (_asking != null) return;
    BotError.Text = ""; BotAnswer.Text = "Tally 正在查询。"; BotWelcome.Visibility = Visibility.Collapsed;
    var cancellation = new CancellationTokenSource(); _asking = cancellation;
    try
    {
      // The token goes to both Task.Run and AskAgent, so a cancel before the work starts skips it,
      // and a cancel during the work reaches the engine.
      var chat = await Task.Run(() => _watchEngine.AskAgent(new AgentBrief(question, BotProject.Text), PopulatedAgent(), cancellation.Token), cancellation.Token);
      // A reset while the engine finished drops the answer, so it never lands in a fresh
      // conversation.
      cancellation.Token.ThrowIfCancellationRequested();
      _chat = chat;
      // A null answer shows a fixed fallback text instead of a blank pane.
      BotAnswer.Text = _chat.Answer ?? "没有回答。";
    }
    catch (Exception stale) when (stale is OperationCanceledException || cancellation.IsCancellationRequested) { }
    catch (Exception exception) { BotError.Text = exception.Message; BotAnswer.Text = $"置顶 · {question}\n该问题无法查询：{exception.Message}"; }
    finally { if (ReferenceEquals(_asking, cancellation)) _asking = null; RefreshBots(); }
  }

  void ClearDraft()
  {
    _offeredWindows = []; _draftWindows.Clear(); _botTargets.Clear();
    CloseBotEditor(this, new());
  }

  void NewBotConversation(object sender, RoutedEventArgs e)
  {
    // After the reset, dropping the selection, preset and target leaves a blank conversation with
    // the goal box focused.
    ResetQuestion(); ClearDraft(); _selectedConversation = null; _preset = null; _target = null;
    BotArchive.Visibility = BotAttention.Visibility = Visibility.Collapsed;
    MentionBot.Content = "@ Bot"; BotCollection.IsExpanded = false;
    SwitchSection("bots"); BotWorkspace.ScrollToTop(); BotGoal.Focus();
  }

  void ShowBotLibrary(object sender, RoutedEventArgs e)
  {
    // Starts from a fresh conversation, then expands and reveals the bot collection.
    NewBotConversation(sender, e); BotCollection.IsExpanded = true; BotCollection.BringIntoView();
  }

  void ShowBotRecords(object sender, RoutedEventArgs e)
  {
    NewBotConversation(sender, e);
    // The records view takes the place of the welcome panel.
    BotArchive.Visibility = Visibility.Visible; BotWelcome.Visibility = Visibility.Collapsed;
    BotWorkspace.ScrollToTop();
  }

  void ToggleBotInbox(object sender, RoutedEventArgs e)
  {
    BotAttention.Visibility = BotAttention.Visibility == Visibility.Visible
      ? Visibility.Collapsed : Visibility.Visible;
    BotWorkspace.ScrollToTop();
  }

  void BotGoalKeyDown(object sender, KeyEventArgs e)
  {
    // Enter with any modifier held is left to the control.
    if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
    e.Handled = true;
    // Plain Enter is always consumed, but it only asks for a recommendation when no draft is open.
    if (_botDraft == null) RecommendBot(sender, e);
  }

  void SelectConversation(string id)
  {
    ResetQuestion(); ClearDraft(); _selectedConversation = id;
    BotAttention.Visibility = BotArchive.Visibility = Visibility.Collapsed;
    SwitchSection("bots"); BotWorkspace.ScrollToTop();
  }

  void OpenStartedBot(PinSession first)
  {
    // A control without an id opens nothing.
    var id = _watchEngine.BotControl(first).BotId; if (id == null) return;
    SelectConversation(id);
    // A keep‑watching task has no assistance button on its card, so show it in place.
    if (_watchEngine.BotSnapshot().Tasks.Any(t => t.Id == id && t.Realtime)) ShowAssistance(id);
  }

  /// <summary>Writes a lightly formatted answer: fenced code, headings,
  /// bullets, bold and inline code.</summary>
  static void RenderAnswer(TextBlock target, string source)
  {
    target.Inlines.Clear();
    var inCode = false;
    foreach (var line in source.Split('\n'))
    {
      // Fence lines only toggle code mode and are never rendered. An unclosed fence leaves every
      // later line in code mode.
      if (line.StartsWith("```")) { inCode = !inCode; continue; }
      // A break goes before each rendered line except the first, so skipped fence lines add no
      // blank lines.
      if (target.Inlines.Count != 0) target.Inlines.Add(new LineBreak());
      if (inCode)
      {
        target.Inlines.Add(new Run(line) { FontFamily = new FontFamily("Consolas") });
        continue;
      }
      // One to six hashes plus a space mark a heading, and every run of that line is bold: "##
      // Plan" renders as a bold "Plan".
      var heading = Regex.Match(line, "^#{1,6} (.+)");
      // Otherwise a leading "- " or "* " becomes "• ".
      var text = heading.Success ? heading.Groups[1].Value : Regex.Replace(line, "^[-*] ", "• ");
      // The capture group keeps the delimiters in the split output: "a **b** c" gives "a ",
      // "**b**", " c".
      foreach (var piece in Regex.Split(text, @"(\*\*[^*]+\*\*|`[^`]+`)"))
      {
        // The length checks keep the slices valid: bold needs at least four characters for
        // piece[2..^2], and a lone backtick is not treated as code.
        var bold = piece.Length >= 4 && piece.StartsWith("**") && piece.EndsWith("**");
        var code = piece.Length > 1 && piece.StartsWith('`') && piece.EndsWith('`');
        var run = new Run(bold ? piece[2..^2] : code ? piece[1..^1] : piece);
        if (bold || heading.Success) run.FontWeight = FontWeights.Bold;
        if (code) run.FontFamily = new FontFamily("Consolas");
        target.Inlines.Add(run);
      }
    }
  }

  void EnableConversationDrag(FrameworkElement row, string id)
  {
    // Each row gets its own origin, shared by its two handlers.
    Point? origin = null;
    row.PreviewMouseLeftButtonDown += (_, e) => origin = e.GetPosition(row);
    row.PreviewMouseMove += (_, e) =>
    {
      if (origin is not { } begin || e.LeftButton != MouseButtonState.Pressed) return;
      // A drag begins only once the pointer has moved the system minimum drag distance with the
      // button still down.
      if ((e.GetPosition(row) - begin).Length < SystemParameters.MinimumVerticalDragDistance) return;
      // Cleared before the blocking DoDragDrop, so the next drag needs a fresh press.
      origin = null;
      DragDrop.DoDragDrop(row, new DataObject(ConversationFormat, id), DragDropEffects.Move);
    };
  }
  /// <summary>Follows the user's choice of organisation. Selection belongs to
  /// the conversation, not to the current grouping mode.</summary>
  void RefreshConversationList(WatchEngine.BotCard[] tasks, BotArtifact[] records, int alerts)
  {
    // Only task ids count here. When the selected task disappears, the records view is shown in
    // its place.
    if (_selectedConversation != null &&
        !tasks.Any(t => t.Id == _selectedConversation))
    {
      _selectedConversation = null; BotArchive.Visibility = Visibility.Visible;
    }
    // The welcome panel shows only when there is no draft, nothing is selected and the records
    // view is hidden.
    if (_botDraft == null) BotWelcome.Visibility = _selectedConversation == null &&
      BotArchive.Visibility != Visibility.Visible
      ? Visibility.Visible : Visibility.Collapsed;
    BotInboxButton.Content = $"提醒 · {alerts}";
    if (alerts == 0 && _lastHandled == null) BotAttention.Visibility = Visibility.Collapsed;

    // The left shortcut column tracks the task list.
    var railKey = string.Join(";", tasks.Select(t => $"{t.Id}:{t.Paused}"));
    if (_railKey != railKey) { _railKey = railKey; RefreshShortcutRail(); }

    var groupMode = _settings.Current.BotSidebarGroupMode;
    var collapsed = string.Join(",", _foldedAppGroups.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
    // The fingerprint covers the grouping mode, the sorted folded groups, the rail key, the
    // selection, and each task's app, project and unread count. For records it counts events whose
    // Handled is false. Any change to these rebuilds the list.
    var key = $"{(int)groupMode}:{collapsed}:{railKey}:{_selectedConversation}:{string.Join(";", tasks.Select(t => $"{t.Id}:{t.App}:{t.Project}:{t.UnreadCount}"))}|{string.Join(";", records.Select(r => $"{r.Id}:{r.App}:{r.Project}:{r.Events.Count(e => e.Handled == false)}"))}";

    // This runs before the early return, so the visible task card always follows the selection.
    foreach (var (id, view) in _taskCards) view.Card.Visibility =
      id == _selectedConversation ? Visibility.Visible : Visibility.Collapsed;

    // An unchanged fingerprint leaves the existing rows in place.
    if (_conversationKey == key) return;
    _conversationKey = key;

    BotConversations.Children.Clear();

    // Compact two-item header toggle.
    var grip = new Grid { Margin = new Thickness(0, 2, 0, 6) };
    grip.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
    grip.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
    grip.Children.Add(Mode("按 App", BotSidebarGroupMode.ByApp, 0));
    grip.Children.Add(Mode("按项目", BotSidebarGroupMode.ByProject, 1));
    BotConversations.Children.Add(grip);

    // App grouping keeps only the mode header built here.
    if (groupMode == BotSidebarGroupMode.ByApp) { BuildAppGroupedConversationList(tasks, records); return; }

    // Non-empty project names from tasks and records, de-duplicated, with "" appended last so
    // standalone conversations come at the end. For example, tasks "A" and "" with records "B" and
    // "A" yield A, B, "".
    var projects = tasks.Select(t => t.Project)
      .Concat(records.Select(r => r.Project))
      .Where(p => p.Length > 0).Distinct().Append("");
    foreach (var project in projects)
    {
      var group = new StackPanel { AllowDrop = true, Background = Brushes.Transparent };
      group.Children.Add(BotText(project.Length == 0 ? "独立对话" : project, 12));
      group.DragOver += (_, e) =>
      {
        // Only payloads in the conversation format may be dropped.
        e.Effects = e.Data.GetDataPresent(ConversationFormat)
          ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
      };
      group.Drop += (_, e) =>
      {
        // Moves the conversation to this group's project, where "" means standalone, then
        // reapplies the engine snapshot so the list reflects the move.
        if (e.Data.GetData(ConversationFormat) is not string id) return;
        _watchEngine.MoveBotConversation(id, project);
        RefreshBots();
      };

      AddConversationRows(group, tasks.Where(t => t.Project == project), records.Where(r => r.Project == project));
      BotConversations.Children.Add(group);
    }

    FrameworkElement Mode(string title, BotSidebarGroupMode mode, int column)
    {
      var button = new Button
      {
        Content = title, Height = 30, Margin = column == 0 ? new(0, 0, 5, 0) : new(5, 0, 0, 0),
        ToolTip = null
      };
      Grid.SetColumn(button, column);
      // Highlights the mode that is currently active.
      if (groupMode == mode) button.Style = (Style)FindResource("PrimaryButton");
      button.Click += (_, _) =>
      {
        _settings.Current.BotSidebarGroupMode = mode; _settings.Save();
        // Force the rebuild on next refresh.
        _conversationKey = null;
        RefreshBots();
      };
      button.Focusable = false;
      return button;
    }
  }

  /// <summary>
  /// One button per task, then one per saved record, each selectable and draggable to a group.
  /// </summary>
  void AddConversationRows(Panel group, IEnumerable<WatchEngine.BotCard> tasks, IEnumerable<BotArtifact> records)
  {
    foreach (var t in tasks)
    {
      // Without a focus, the title text before the first '·' is used: "Watch · Chrome" shows as
      // "Watch".
      var focusTitle = t.Focus.Length == 0 ? t.Title.Split('·')[0].Trim() : t.Focus;
      var open = BotButton((t.Paused ? "Ⅱ 已暂停  " : "● 关注中  ") + focusTitle,
        () => SelectConversation(t.Id));
      open.ToolTip = t.Title + " · " + t.Windows;
      EnableConversationDrag(open, t.Id);
      FluidAttachedProps.SetIsActive(open, t.Id == _selectedConversation);
      group.Children.Add(open);
    }
    foreach (var r in records)
    {
      // Record ids are turned into strings so selection and the drag payload use the same form
      // as task ids.
      var lead = BotButton(r.Title, () => SelectConversation(r.Id.ToString()));
      EnableConversationDrag(lead, r.Id.ToString());
      group.Children.Add(lead);
    }
  }
}
