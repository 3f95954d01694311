/*
 * Owns one FloatingPinWindow per shown pin and the clothesline: a strip along the bottom of the
 * work area where hung pins sit side by side in the order of their ClotheslinePositionT. Floating
 * pins keep the place the user drags them to; dropping one on the bottom strip hangs it. Frames
 * and session changes from the WatchEngine are passed on to the windows, and a closed pin closes
 * its window. The capsule worm runs on the same work area: a click-through overlay draws its body
 * from each Step frame, it wakes after the pace's idle delay, dashes to a pin on an alert, eats
 * the hung pins when that is allowed, and its high score and eaten count go into the settings.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using RalnoTix.Windows.Bridge;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace RalnoTix.Windows.UI.Windows;

public sealed class PinWindowManager
{
    const double StripHeight = 150;
    readonly SettingsStore _settings;
    readonly WatchEngine _engine;
    readonly Dictionary<string, FloatingPinWindow> _windows = new();
    readonly CapsuleWormEngine _worm;
    readonly DispatcherTimer _wormTimer = new() { Interval = TimeSpan.FromMilliseconds(33) };
    readonly Canvas _wormCanvas = new();
    readonly Window _wormOverlay;
    bool _clotheslineShown;
    double _idleWake;

    public event Action? WormStatsChanged;

    public PinWindowManager(SettingsStore settings, WatchEngine engine)
    {
        _settings = settings;
        _engine = engine;
        _clotheslineShown = settings.Current.ClotheslineAlwaysVisible;
        _worm = new CapsuleWormEngine(WormConfig());
        _idleWake = _worm.NextRandomIdleWakeDelay() ?? double.MaxValue;
        _wormOverlay = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowInTaskbar = false, ShowActivated = false, IsHitTestVisible = false,
            Left = SystemParameters.WorkArea.Left, Top = SystemParameters.WorkArea.Top,
            Width = SystemParameters.WorkArea.Width, Height = SystemParameters.WorkArea.Height,
            Content = _wormCanvas,
        };
        _wormTimer.Tick += (_, _) => StepWorm(_wormTimer.Interval.TotalSeconds);
        var dispatcher = Application.Current.Dispatcher;
        engine.RawFrameAvailable += (id, bgra, width, height) => dispatcher.BeginInvoke(() =>
        {
            if (_windows.TryGetValue(id, out var window)) window.UpdateRawFrame(bgra, width, height);
        });
        engine.SessionsChanged += () => dispatcher.BeginInvoke(() =>
        {
            foreach (var (id, window) in _windows)
                if (engine.FindSession(id) is { } session) window.UpdateSession(session);
        });
        engine.PinClosed += id => dispatcher.BeginInvoke(() =>
        {
            if (_windows.Remove(id, out var window)) window.Close();
            LayoutClothesline();
        });
        engine.AlertTriggered += (pin, alert) => dispatcher.BeginInvoke(() =>
        {
            // Where the alert goes depends on whether the user is at the pinned window, away or
            // locked out; the webhook needs the bot push setting and a configured channel.
            var settings = _settings.Current;
            var route = AlertPresenceRouter.Route(new PresenceSnapshot(
                WinMediaBridge.dp_win_is_secure_desktop_active() != 0, WatchEngine.IdleSeconds(),
                WinMediaBridge.dp_win_get_foreground_hwnd() == pin.WindowHandle, false,
                settings.AgentHooks.PresenceAwaySeconds, settings.AgentHooks.AlwaysDispatchExternalPush, settings.WatchAlertsPaused),
                settings.AllowRemoteControl, settings.AgentHooks.BotExternalPushEnabled && settings.WebhookProvider != WebhookProviderKind.Disabled);
            if (route.UpdateCapsuleAndDock && settings.CapsuleWormAlertDash) _worm.TriggerAlertDash(pin.Id, Track(), Targets());
            if (route.DispatchExternalWebhook && WebhookDispatcher.BuildRequest(settings.WebhookProvider, settings.WebhookUrl, settings.WebhookTelegramChatId,
                    alert.Headline, alert.Summary, alert.AppName, alert.Severity, engine.MakeExternalRemoteUrl(pin.Id), settings.HideNotificationDetails) is { } request)
                _ = WebhookDispatcher.SendAsync(request).ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        });
        ApplyClotheslineSettings();
    }

    public PinDisplayMode DefaultDisplayMode =>
        _settings.Current.DefaultNewPinTarget == NewPinTarget.Floating ? PinDisplayMode.Floating : PinDisplayMode.Clothesline;

    public bool IsSnakeGameActive => _worm.IsSnakeGameActive;

    public void ShowSession(PinSession session) => ShowSession(session, DefaultDisplayMode);

    /// <summary>
    /// Shows the pin in the given mode, or in its current mode when mode is null. Background pins
    /// have no window.
    /// </summary>
    public void ShowSession(PinSession session, PinDisplayMode? mode)
    {
        session.DisplayMode = mode ?? session.DisplayMode;
        if (session.DisplayMode == PinDisplayMode.Background) return;
        if (!_windows.TryGetValue(session.Id, out var window))
        {
            window = new FloatingPinWindow(session, _engine);
            window.ClosePinRequested += ClosePin;
            window.HangToClotheslineRequested += id => { if (_engine.FindSession(id) is { } s) ShowSession(s, PinDisplayMode.Clothesline); };
            window.DragPositionChanged += OnDragged;
            window.OriginalRequested += () => ActivateOriginal(session);
            window.FollowRequested += () => { Application.Current.MainWindow?.Show(); Application.Current.MainWindow?.Activate(); };
            window.WindowSelected += (candidate, detach) => OnWindowSelected(session, candidate, detach);
            _windows[session.Id] = window;
        }
        if (session.DisplayMode == PinDisplayMode.Clothesline)
        {
            session.ClotheslinePositionT ??= 1;
            LayoutClothesline();
        }
        else
        {
            window.Show();
            window.Activate();
        }
    }

    public void ClosePin(string pinId) => _engine.ClosePin(pinId);

    public void ShowAllFloating()
    {
        foreach (var window in Floating()) window.Show();
    }

    public void HideAllFloating()
    {
        foreach (var window in Floating()) window.Hide();
    }

    public void ToggleClothesline()
    {
        _clotheslineShown = !_clotheslineShown;
        LayoutClothesline();
        ApplyClotheslineSettings();
    }

    /// <summary>
    /// Reads the worm's settings again; the worm and its overlay run only while the clothesline
    /// is shown and the pace is not Off, or while a snake game is on.
    /// </summary>
    public void ApplyClotheslineSettings()
    {
        _worm.UpdateConfig(WormConfig());
        var run = _clotheslineShown && (_settings.Current.CapsuleWormPatrolPace != CapsuleWormPatrolPace.Off || _worm.IsSnakeGameActive);
        if (run) { _wormOverlay.Show(); _wormTimer.Start(); }
        else { _wormTimer.Stop(); _wormOverlay.Hide(); }
    }

    public void TriggerWormEatRound()
    {
        if (!_clotheslineShown) ToggleClothesline();
        _worm.TriggerPatrolOrEatRound(Track(), Targets(), preferEating: _settings.Current.CapsuleWormEatApps);
    }

    public void ToggleSnakeGame()
    {
        if (_worm.IsSnakeGameActive) _worm.StopSnakeGame(Track());
        else
        {
            if (!_clotheslineShown) ToggleClothesline();
            _worm.StartSnakeGame(Track(), Targets());
        }
        ApplyClotheslineSettings();
    }

    /// <summary>
    /// Brings the pin's original window to the front. Only when it is confirmed in front is the
    /// bot alert moved to history.
    /// </summary>
    public bool OpenBotSource(PinSession pin, string record, string itemId)
    {
        if (!ActivateOriginal(pin) || !Guid.TryParse(record, out var id)) return false;
        _engine.HandleBotAlert(id, itemId, true);
        return true;
    }

    IEnumerable<FloatingPinWindow> Floating() =>
        _windows.Where(p => _engine.FindSession(p.Key)?.DisplayMode == PinDisplayMode.Floating).Select(p => p.Value).ToArray();

    /// <summary>
    /// Hung pins sit side by side along the bottom of the work area, in the order of their
    /// ClotheslinePositionT, each in an equal share of the width.
    /// </summary>
    void LayoutClothesline()
    {
        var area = SystemParameters.WorkArea;
        var hung = _windows.Select(p => (Window: p.Value, Session: _engine.FindSession(p.Key)))
            .Where(p => p.Session?.DisplayMode == PinDisplayMode.Clothesline)
            .OrderBy(p => p.Session!.ClotheslinePositionT).ToArray();
        var width = hung.Length == 0 ? 0 : Math.Min(240, area.Width / hung.Length);
        for (var i = 0; i < hung.Length; i++)
        {
            var (window, session) = hung[i];
            session!.ClotheslinePositionT = (i + 0.5) / hung.Length;
            window.Width = width - 8;
            window.Height = StripHeight - 8;
            window.Left = area.Left + area.Width / 2 - width * hung.Length / 2 + i * width + 4;
            window.Top = area.Bottom - StripHeight + 4;
            if (_clotheslineShown) window.Show(); else window.Hide();
        }
    }

    /// <summary>
    /// A floating pin released over the bottom strip is hung at the place it was dropped; a hung
    /// pin dragged out of the strip becomes floating.
    /// </summary>
    void OnDragged(string pinId, WpfPoint cursor, WpfRect bounds, bool active)
    {
        if (active || _engine.FindSession(pinId) is not { } session) return;
        var area = SystemParameters.WorkArea;
        var onStrip = cursor.Y >= area.Bottom - StripHeight;
        if (onStrip)
        {
            session.ClotheslinePositionT = (cursor.X - area.Left) / area.Width;
            ShowSession(session, PinDisplayMode.Clothesline);
        }
        else if (session.DisplayMode == PinDisplayMode.Clothesline)
        {
            session.DisplayMode = PinDisplayMode.Floating;
            LayoutClothesline();
        }
    }

    /// <summary>
    /// Detaching pins the chosen window beside this one; otherwise the chosen window replaces this
    /// pin in the same mode.
    /// </summary>
    void OnWindowSelected(PinSession session, CandidateWindowInfo candidate, bool detach)
    {
        var mode = session.DisplayMode;
        if (!detach) ClosePin(session.Id);
        ShowSession(_engine.PinWindow(candidate.WindowId, candidate.AppName, candidate.Title, candidate.BundleId), detach ? PinDisplayMode.Floating : mode);
    }

    static bool ActivateOriginal(PinSession pin)
    {
        var handle = (nint)pin.WindowHandle;
        if (handle == 0) return false;
        if (IsIconic(handle)) ShowWindow(handle, 9);
        SetForegroundWindow(handle);
        return WinMediaBridge.dp_win_get_foreground_hwnd() == pin.WindowHandle;
    }

    CapsuleWormConfig WormConfig() => new()
    {
        TrackMode = _settings.Current.CapsuleWormTrackMode,
        PatrolPace = _settings.Current.CapsuleWormPatrolPace,
        EatWatchedAppsEnabled = _settings.Current.CapsuleWormEatApps,
        AlertDashEnabled = _settings.Current.CapsuleWormAlertDash,
        MiniGameHighScore = _settings.Current.CapsuleWormHighScore,
        LifetimeEatenCount = _settings.Current.CapsuleWormLifetimeEaten,
    };

    CapsulePerimeterTrack Track()
    {
        var area = SystemParameters.WorkArea;
        return new CapsulePerimeterTrack(new WormRect(area.X, area.Y, area.Width, area.Height), _settings.Current.CapsuleWormTrackMode);
    }

    List<WormAppTarget> Targets() => _windows
        .Where(p => p.Value.IsVisible && _engine.FindSession(p.Key) is not null)
        .Select(p => (Window: p.Value, Session: _engine.FindSession(p.Key)!))
        .Select(p => new WormAppTarget(p.Session.Id, p.Session.Title, new WormRect(p.Window.Left, p.Window.Top, p.Window.Width, p.Window.Height),
            p.Session.UnreadAlertCount > 0, p.Session.Analyzing))
        .ToList();

    void StepWorm(double dt)
    {
        var track = Track();
        var targets = Targets();
        if (_worm.Phase == WormPhase.Resting && (_idleWake -= dt) <= 0)
        {
            _worm.TriggerPatrolOrEatRound(track, targets, preferEating: _settings.Current.CapsuleWormEatApps);
            _idleWake = _worm.NextRandomIdleWakeDelay() ?? double.MaxValue;
        }
        var area = SystemParameters.WorkArea;
        var cursor = System.Windows.Forms.Cursor.Position;
        var frame = _worm.Step(dt, track, targets, new WormStepInput(new WormPoint(cursor.X, cursor.Y)));
        _wormCanvas.Children.Clear();
        void Draw(FrameworkElement element, double left, double top)
        {
            Canvas.SetLeft(element, left - area.Left);
            Canvas.SetTop(element, top - area.Top);
            _wormCanvas.Children.Add(element);
        }
        void Dot(WormPoint center, double radius, Brush fill) =>
            Draw(new Ellipse { Width = radius * 2, Height = radius * 2, Fill = fill }, center.X - radius, center.Y - radius);
        foreach (var segment in frame.Segments)
            Dot(segment.Center, segment.Radius, segment.Index == 0 ? Brushes.MediumSeaGreen : Brushes.LightGreen);
        // The snake game's food, super fruit (at the track beside its pin) and score box.
        if (frame.MiniGame is { } game)
        {
            foreach (var food in game.Foods)
                Dot(food.ScreenPoint, 7, food.Kind switch { WormFoodKind.Star => Brushes.Gold, WormFoodKind.Hazard => Brushes.Crimson, _ => Brushes.Orange });
            if (targets.FirstOrDefault(t => t.Id == game.SuperFruitPinId) is { } fruit)
                Dot(track.Sample(track.Project(new WormPoint(fruit.ScreenRect.MidX, fruit.ScreenRect.MidY)).S).Point, 11, Brushes.MediumOrchid);
            var hud = game.HudScreenFrame;
            Draw(new TextBlock
            {
                Text = $"{game.Score}  ×{game.Combo}  ★{game.HighScore}", Width = hud.Width, Height = hud.Height,
                Background = Brushes.Black, Foreground = Brushes.White, TextAlignment = TextAlignment.Center,
            }, hud.Left, hud.Top);
        }
        var config = _worm.Config;
        if (config.MiniGameHighScore != _settings.Current.CapsuleWormHighScore || config.LifetimeEatenCount != _settings.Current.CapsuleWormLifetimeEaten)
        {
            _settings.Current.CapsuleWormHighScore = config.MiniGameHighScore;
            _settings.Current.CapsuleWormLifetimeEaten = config.LifetimeEatenCount;
            _settings.Save();
            WormStatsChanged?.Invoke();
        }
    }

    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    static extern bool IsIconic(nint hwnd);
}
