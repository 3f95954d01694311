/*
 * Main-window code-behind that ties the settings controls, the pins list and the candidate-window
 * list to the watch engine, listen engine, remote host and pin manager. The constructor stores the
 * services, binds two observable collections, and subscribes stored handlers that queue their work
 * on the dispatcher. It then fills the controls from saved settings and refreshes each view, and
 * Closed detaches those same handlers. Most refreshes run only while the window is shown and not
 * minimized, and pins are synced in place by Id rather than rebuilt. Candidate windows are
 * enumerated on a worker thread behind an interlocked flag, and the licence buttons all funnel
 * into RequestLicenseAsync with an action word.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RalnoTix.Windows.Bridge;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using RalnoTix.Windows.UI.Controls;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow : Window
{
    private string _conversationKey = "";
    /// <summary>
    /// Group names compare ordinally and ignore case, so "Code" and "code" count as one folded
    /// group.
    /// </summary>
    private readonly HashSet<string> _foldedAppGroups = new(StringComparer.OrdinalIgnoreCase);
    private LiveWindow[] _offeredWindows = Array.Empty<LiveWindow>();
    private readonly HashSet<PinSession> _draftSources = new();
    private readonly HashSet<string> _botApps = new();
    private readonly HashSet<string> _botTargets = new();
    private string[] _botDocuments = Array.Empty<string>();
    private BotArea _botArea = new(0, 0, 1, 1);
    private string _windowKey = "", _recordKey = "", _alertKey = "";
    /// <summary>
    /// Keeps every control of one task card under a single key, so one lookup reaches the card, its
    /// labels, buttons, action panel and status input together.
    /// </summary>
    private readonly Dictionary<string, (Border Card, TextBlock Value, TextBlock Answer, Button Pause, Button Fresh, WrapPanel Actions, TextBox Input)> _taskCards = new();
    private readonly HostAppLibraryCatalog _shortcutCatalog = new();
    /// <summary>
    /// Built once at construction by joining BotArtifact.Root with the file name.
    /// </summary>
    private readonly string _shortcutPath = Path.Combine(BotArtifact.Root, "shortcuts.json");
    private BotShortcut[] _shortcuts = Array.Empty<BotShortcut>();
    private string _railKey = "";
    private readonly Dictionary<string, BotWindowKey> _draftWindows = new();
    private string _runningKey = "";
    private readonly HashSet<string> _hiddenApps = new();
    private string _installStatus = "";
    /// <summary>
    /// Bound as ItemsSource in the constructor and only edited in place afterwards, so the list
    /// control follows each Add and Remove without rebinding.
    /// </summary>
    private readonly ObservableCollection<PinSession> _activePins = new();
    private readonly ObservableCollection<CandidateWindowInfo> _candidateWindows = new();
    /// <summary>
    /// Starts true and is cleared by the finally block of PopulateInitialControls, so it turns
    /// false even when filling a control throws.
    /// </summary>
    private bool _initializingControls = true;
    /// <summary>
    /// Each one-second tick awaits RefreshPairingDetailsAsync, and Closed stops the timer.
    /// </summary>
    private readonly DispatcherTimer _pairingRefreshTimer = new() { Interval = TimeSpan.FromSeconds(1) };

    public MainWindow(
        SettingsStore settings,
        DpapiSecretStore secrets,
        WatchEngine watchEngine,
        ListenEngine listenEngine,
        RemoteHostController remoteHost,
        PinWindowManager pinManager)
    {
        // Must run first: the named controls used below do not exist until the XAML has loaded.
        InitializeComponent();
        _settings = settings;
        _secrets = secrets;
        _watchEngine = watchEngine;
        _listenEngine = listenEngine;
        _remoteHost = remoteHost;
        _pinManager = pinManager;

        ActivePinsList.ItemsSource = _activePins;
        CandidateWindowsList.ItemsSource = _candidateWindows;

        // Stored in a field so Closed can remove this exact delegate. BeginInvoke queues the work
        // on the UI thread without blocking the engine that raised the event. The assistance
        // window and running apps refresh every time, but the pins view refreshes only while the
        // window is shown.
        _sessionsChangedHandler = () =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshAssistanceWindow();
                RefreshRunningApps();
                if (IsVisible && WindowState != WindowState.Minimized)
                    RefreshPinsView();
            }));
        };
        _listenChangedHandler = () =>
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsVisible && WindowState != WindowState.Minimized)
                    RefreshListenView();
            }));
        };
        // These follow the same pattern: each is kept for unsubscribing and hops to the dispatcher
        // before touching UI.
        _remoteChangedHandler = () => Dispatcher.BeginInvoke(new Action(RefreshRemoteView));
        _wormStatsHandler = () => Dispatcher.BeginInvoke(new Action(RefreshWormStatsUi));
        _l10nChangedHandler = (_, _) => Dispatcher.BeginInvoke(new Action(RefreshLocalizedLabels));

        watchEngine.SessionsChanged += _sessionsChangedHandler;
        watchEngine.PinClosed += OnPinClosed;
        listenEngine.StateChanged += _listenChangedHandler;
        remoteHost.StateChanged += _remoteChangedHandler;
        pinManager.WormStatsChanged += _wormStatsHandler;
        L10nService.Instance.PropertyChanged += _l10nChangedHandler;
        // The async lambda is never unsubscribed, but the timer is stopped on Closed so it stops
        // firing.
        _pairingRefreshTimer.Tick += async (_, _) => await RefreshPairingDetailsAsync();
        RemotePanel.IsVisibleChanged += (_, _) => SyncPairingRefresh();

        // Controls are filled before any view refresh, so the refreshes read controls that already
        // hold the saved values.
        PopulateInitialControls();
        SyncPairingRefresh();
        ListenTerms.Text = _settings.Current.ListenHotwords;
        // SenseVoice maps to index 1, and any other saved model id falls back to index 0.
        ListenModel.SelectedIndex = _settings.Current.ListenModel == LocalSpeechModel.SenseVoice.Id ? 1 : 0;
        RefreshPinsView();
        InitializeBots();
        SwitchSection("bots");
        LinkDiagnosticsPanel.Bind(remoteHost);
        RefreshRemoteView();
        RefreshListenView();

        // SourceInitialized is the first point where the window has a native handle, which the DWM
        // theme call needs.
        SourceInitialized += (_, _) => DwmThemeHelper.ApplyWindowTheme(this, ThemeService.Instance.IsCurrentlyDark);
        _themeHandler = (bool isDark) =>
        {
            Dispatcher.BeginInvoke(new Action(() => DwmThemeHelper.ApplyWindowTheme(this, isDark)));
        };
        ThemeService.Instance.ThemeApplied += _themeHandler;
        LaunchIntro.Finished += RefreshUpdateGate;
        // Intro playback waits for the first render, and this flag records that it has happened.
        ContentRendered += (_, _) =>
        {
            _hasRenderedContent = true;
            RefreshLaunchIntro();
        };
        StateChanged += (_, _) =>
        {
            RefreshLaunchIntro();
            SyncPairingRefresh();
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                RefreshPinsView();
                RefreshListenView();
                RefreshRemoteView();
            }
        };
        // The required-update record is loaded before the first gate check, so the gate reflects
        // it from the start.
        _requiredUpdate = UpdateService.LoadRequiredUpdate();
        RefreshUpdateGate();
        IsVisibleChanged += (_, _) =>
        {
            RefreshLaunchIntro();
            if (IsVisible)
            {
                RefreshPinsView();
                RefreshListenView();
                RefreshRemoteView();
                RefreshUpdateGate();
            }
        };
        // Teardown mirrors the subscriptions above, and each stored handler is null-checked before
        // removal. The visual picker is closed and cleared so it cannot outlive the main window.
        Closed += (_, _) =>
        {
            LaunchIntro.ResetWhileHidden();
            _pairingRefreshTimer.Stop();
            _accessWindow?.Hide();
            _accessWindow?.Close();
            // Removing a method group works because a newly created delegate for the same target
            // and method compares equal to the one added.
            watchEngine.PinClosed -= OnPinClosed;
            if (_sessionsChangedHandler is not null) watchEngine.SessionsChanged -= _sessionsChangedHandler;
            if (_listenChangedHandler is not null) listenEngine.StateChanged -= _listenChangedHandler;
            if (_remoteChangedHandler is not null) remoteHost.StateChanged -= _remoteChangedHandler;
            if (_wormStatsHandler is not null) pinManager.WormStatsChanged -= _wormStatsHandler;
            if (_l10nChangedHandler is not null) L10nService.Instance.PropertyChanged -= _l10nChangedHandler;
            if (_themeHandler is not null)
            {
                ThemeService.Instance.ThemeApplied -= _themeHandler;
                _themeHandler = null;
            }
            _visualPicker?.Close();
            _visualPicker = null;
        };
    }

    /// <summary>窗口可见且已渲染后播放启动介绍；隐藏或最小化时重置。</summary>
    private void RefreshLaunchIntro()
    {
        // Hiding or minimizing resets the intro, so it plays again the next time the window is
        // shown.
        if (!IsVisible || WindowState == WindowState.Minimized) { LaunchIntro.ResetWhileHidden(); return; }
        if (!_hasRenderedContent) return;
        // Playback is deferred to Loaded priority and the visibility test is repeated, because the
        // window may be hidden or minimized before the queued action runs.
        Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(() =>
            {
                if (IsVisible && WindowState != WindowState.Minimized) LaunchIntro.Play();
            }));
    }

    /// <summary>新建会话并直接打开窗口选择。</summary>
    public void TriggerQuickPinPicker()
    {
        if (!CanUseApp) return;

        // Reuses the click handlers directly, passing this window and fresh event args in place of
        // a real button click.
        NewBotConversation(this, new RoutedEventArgs());

        PickBotWindow(BotPickButton, new RoutedEventArgs());
    }

    /// <summary>打开或刷新可视化窗口选择器。</summary>
    public void OpenVisualPicker()
    {
        if (!CanUseApp) return;
        // The picker is created lazily and reused across calls until Closed disposes of it.
        _visualPicker ??= new VisualWindowPickerWindow(_watchEngine, _pinManager);
        // The candidate list is refreshed only when the picker is already active, and Show and
        // Activate bring it forward either way.
        if (_visualPicker.IsActive) _visualPicker.RefreshCandidates();
        _visualPicker.Show();
        _visualPicker.Activate();
    }

    /// <summary>切换到设置页。</summary>
    public void NavigateToSettings() => SwitchSection("settings");

    /// <summary>不弹出选择器，直接钉住前台窗口。</summary>
    public void PinForegroundWindowQuick()
    {
        try
        {
            var fg = WinMediaBridge.dp_win_get_foreground_hwnd();
            // A zero handle means no foreground window was reported, so there is nothing to pin.
            if (fg == 0) return;
            // An empty exclusion list means no handle is filtered out. When the window is missing
            // from the list, fixed fallback names are used instead.
            var info = WatchEngine.EnumerateCandidateWindows(Array.Empty<ulong>()).FirstOrDefault(w => w.WindowId == fg);
            // The window is always pinned in floating mode, and the new session is then opened as
            // a floating window.
            var session = _watchEngine.PinWindow(fg, info?.AppName ?? "Window", info?.Title ?? "Active Window", info?.BundleId ?? "app", PinDisplayMode.Floating, false);
            OpenFloatingWindowFor(session);
        }
        catch { }
    }

    private void PopulateInitialControls()
    {
        _initializingControls = true;
        try
        {
            // Light maps to "light" and Dark to "dark", while any other mode selects the "system"
            // item.
            SelectComboTag(AppearanceCombo, _settings.Current.AppearanceMode switch
            {
                AppAppearanceMode.Light => "light",
                AppAppearanceMode.Dark => "dark",
                _ => "system"
            });
            SelectComboTag(LanguageCombo, _settings.Current.LanguageCode);
            SelectComboTag(UpdateChannelCombo, _settings.Current.UpdateChannel);
            SidebarVersionText.Text = "v" + UpdateService.GetCurrentVersion();
            CurrentVersionLabel.Text = L10nService.Instance.Format("update.current_version", UpdateService.GetCurrentVersion());
            SelectComboTag(WatchPaceCombo, _settings.Current.WatchPace switch
            {
                WatchPacePreset.Realtime => "realtime",
                WatchPacePreset.PowerSaver => "powerSaver",
                _ => "balanced"
            });
            HideNotificationDetailsCheck.IsChecked = _settings.Current.HideNotificationDetails;
            PauseAllWatchAlertsCheck.IsChecked = _settings.Current.WatchAlertsPaused;
            NotifyOnCompletionCheck.IsChecked = _settings.Current.AgentHooks.NotifyOnCompletion;
            AutoWatchUnpinnedCheck.IsChecked = _settings.Current.AgentHooks.AutoWatchUnpinnedSessions;
            BotExternalPushCheck.IsChecked = _settings.Current.AgentHooks.BotExternalPushEnabled;
            AlwaysExternalPushCheck.IsChecked = _settings.Current.AgentHooks.AlwaysDispatchExternalPush;
            // The seconds value becomes the tag string, so 300 looks for an item tagged "300".
            // When no item has that tag, SelectComboTag falls back to the first item.
            SelectComboTag(PresenceAwayCombo, _settings.Current.AgentHooks.PresenceAwaySeconds.ToString());
            SelectComboTag(WebhookProviderCombo, _settings.Current.WebhookProvider switch
            {
                WebhookProviderKind.Feishu => "feishu",
                WebhookProviderKind.WeCom => "wecom",
                WebhookProviderKind.Bark => "bark",
                WebhookProviderKind.Telegram => "telegram",
                WebhookProviderKind.Ntfy => "ntfy",
                WebhookProviderKind.GenericJson => "generic",
                _ => "disabled"
            });
            SelectComboTag(ExternalLinkModeCombo, _settings.Current.AgentHooks.ExternalPushLinkMode switch
            {
                ExternalPushLinkMode.AppScheme => "appScheme",
                ExternalPushLinkMode.Disabled => "disabled",
                _ => "webRemote"
            });
            WebhookUrlBox.Text = _settings.Current.WebhookUrl;
            WebhookChatIdBox.Text = _settings.Current.WebhookTelegramChatId;
            RefreshAgentHookRows();
            LaunchAtLoginCheck.IsChecked = _settings.Current.LaunchAtLogin;
            AutoStartRemoteHostCheck.IsChecked = _settings.Current.AutoStartRemoteHost;
            ClotheslineAlwaysVisibleCheck.IsChecked = _settings.Current.ClotheslineAlwaysVisible;
            SelectComboTag(WormPatrolPaceCombo, _settings.Current.CapsuleWormPatrolPace switch
            {
                CapsuleWormPatrolPace.Off => "off",
                CapsuleWormPatrolPace.Playful => "playful",
                CapsuleWormPatrolPace.Continuous => "continuous",
                _ => "calm"
            });
            SelectComboTag(WormTrackModeCombo, _settings.Current.CapsuleWormTrackMode == CapsuleWormTrackMode.FourEdgeLoop
                ? "fourEdge"
                : "threeEdge");
            WormEatAppsCheck.IsChecked = _settings.Current.CapsuleWormEatApps;
            RefreshWormStatsUi();
            RefreshServiceStatusUi();
            AllowRemoteControlCheck.IsChecked = _settings.Current.AllowRemoteControl;
            RalnoTixNetworkCheck.IsChecked = _settings.Current.AllowRalnoTixNetwork;
            TailscaleCheck.IsChecked = _settings.Current.AllowTailscale;
            KeepAwakeCheck.IsChecked = _settings.Current.KeepAwake;
            // The two named channels map to indexes 1 and 2, and any other channel name selects
            // index 0.
            AiProvider.SelectedIndex = _settings.Current.Ai.ChannelName switch { "Anthropic" => 1, "Ollama" => 2, _ => 0 };
            AiBaseUrlBox.Text = _settings.Current.Ai.BaseUrl;
            AiModelNameBox.Text = _settings.Current.Ai.ModelName;
            // The API key comes from the secret store rather than from the settings object.
            AiApiKeyBox.Password = _secrets.GetSecret("ai_api_key");
        }
        finally
        {
            _initializingControls = false;
        }
    }

    /// <summary>
    /// Selects the first item whose Tag text matches, ignoring case. If nothing matches it picks
    /// index 0, and an empty combo is left unchanged.
    /// </summary>
    private static void SelectComboTag(ComboBox combo, string tag)
    {
        foreach (ComboBoxItem item in combo.Items)
        {
            if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }

        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Re-sets the texts built in code, which do not follow a language change on their own.
    /// </summary>
    private void RefreshLocalizedLabels()
    {
        UpdateQrModeHint();
        SidebarVersionText.Text = "v" + UpdateService.GetCurrentVersion();
        CurrentVersionLabel.Text = L10nService.Instance.Format("update.current_version", UpdateService.GetCurrentVersion());
        LinkDiagnosticsPanel.RefreshLocalizedText();
        RefreshServiceStatusUi();
    }

    private void OnPinClosed(string id) => Dispatcher.BeginInvoke(new Action(() =>
    {
        // While the window is shown, the list is left to RefreshPinsView, which runs on
        // SessionsChanged. While it is hidden, the closed pin is dropped here directly.
        if (IsVisible && WindowState != WindowState.Minimized) return;
        var pin = _activePins.FirstOrDefault(s => s.Id == id);
        if (pin is not null) _activePins.Remove(pin);
    }));

    private void RefreshPinsView()
    {
        var sessions = _watchEngine.GetSessionsSnapshot();
        PinsEmptyHint.Visibility = sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // 增量同步，不重建 ItemsSource
        var liveIds = new HashSet<string>(sessions.Select(s => s.Id), StringComparer.Ordinal);
        // Walking backwards keeps RemoveAt from shifting the indexes of items not yet visited.
        for (var i = _activePins.Count - 1; i >= 0; i--)
        {
            if (!liveIds.Contains(_activePins[i].Id)) _activePins.RemoveAt(i);
        }

        foreach (var session in sessions)
        {
            if (!_activePins.Any(existing => existing.Id == session.Id)) _activePins.Add(session);
        }

        // The target is cleared when its session object is no longer in the list, so it never
        // points at a removed pin.
        if (_target is not null && !_activePins.Contains(_target)) _target = null;

        // Bots 面板可见时刷新助手视图
        if (BotsPanel.IsVisible) RefreshBots();
    }

    private Task RefreshCandidateWindowsAsync()
    {
        // The flag moves from 0 to 1 only when it was 0. A call made while a refresh is running
        // returns a completed task and does no work.
        if (Interlocked.CompareExchange(ref _candidateRefreshRunning, 1, 0) != 0)
            return Task.CompletedTask;

        return Task.Run(() =>
        {
            try
            {
                // 排除已钉住的窗口句柄
                var pinnedHandles = _watchEngine.GetSessionsSnapshot()
                    .Select(s => s.WindowHandle).ToList();
                var candidates = WatchEngine.EnumerateCandidateWindows(pinnedHandles);
                // The collection is bound to a control, so it is changed only on the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _candidateWindows.Clear();
                    foreach (var c in candidates) _candidateWindows.Add(c);
                }));
            }
            catch { }
            finally
            {
                // Cleared in finally so a failed enumeration does not block later refreshes. The
                // flag can reset before the queued UI update has run.
                Interlocked.Exchange(ref _candidateRefreshRunning, 0);
            }
        });
    }

    private void OnLicenseCodeChanged(object sender, RoutedEventArgs e)
    {
        // Submit is enabled only when _licenseReady is set and the code box holds non-blank text.
        if (LicenseSubmit is not null)
            LicenseSubmit.IsEnabled = _licenseReady && !string.IsNullOrWhiteSpace(LicenseCode.Password);
    }

    private async void OnLicenseRefresh(object sender, RoutedEventArgs e) => await RequestLicenseAsync("refresh", "");
    /// <summary>
    /// A bound licence sends "redeem" and an unbound one sends "activate". The code is trimmed
    /// first.
    /// </summary>
    private async void OnLicenseSubmit(object sender, RoutedEventArgs e) => await RequestLicenseAsync(_licenseBound ? "redeem" : "activate", LicenseCode.Password.Trim());

    private async void OnLicenseUnbind(object sender, RoutedEventArgs e)
    {
        // Any answer other than Yes cancels without a request.
        if (MessageBox.Show(this, L10nService.Instance["license.confirm"], Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await RequestLicenseAsync("deactivate", "");
    }

    /// <summary>
    /// Shell execute opens the page in the default browser.
    /// </summary>
    private void OnLicenseShop(object sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("https://shop.example/#pricing") { UseShellExecute = true });
}
