/*
 * Shows a topmost preview of one watched window, fed either by a saved base64 thumbnail that
 * UpdateSession restores or by raw BGRA frames that UpdateRawFrame writes into one reused bitmap.
 * Choosing a window, following, showing the original, closing, hanging and dragging are only
 * raised as events for a subscriber to handle, while the follow-bot controls call the WatchEngine
 * directly. Dragging sets _isDragging around DragMove, so LocationChanged reports positions only
 * for user drags that moved more than 5 units. The More menu is rebuilt on each click and fills in
 * window snapshots asynchronously while it stays open. Static helpers create a transparent,
 * click-through image window and animate it from one rectangle to another.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfTextTrimming = System.Windows.TextTrimming;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;

namespace RalnoTix.Windows.UI.Windows;

/// <summary>A lightweight, draggable, topmost thumbnail for one watch session.</summary>
public partial class FloatingPinWindow : Window
{
    /// <summary>
    /// Fixed at construction: UpdateSession can be given another session object, but OnMore and
    /// OnFollow keep using this one.
    /// </summary>
    private readonly PinSession _session;
    private readonly WatchEngine _engine;
    /// <summary>
    /// Kept so Closed can unsubscribe from the singleton ThemeService, which would otherwise keep
    /// referencing this window after it closes.
    /// </summary>
    private Action<bool>? _themeHandler;
    /// <summary>
    /// Null until the first raw frame; while null, UpdateSession may still restore the saved
    /// thumbnail.
    /// </summary>
    private WriteableBitmap? _frameBitmap;
    private bool _isDragging;
    private WpfPoint _dragStartOrigin;
    /// <summary>
    /// Latches true once the drag moved more than 5 units from _dragStartOrigin and stays true
    /// until the next drag starts.
    /// </summary>
    private bool _didMove;
    public string PinId { get; }

    internal event Action<CandidateWindowInfo, bool>? WindowSelected;
    internal event Action? FollowRequested;
    internal event Action? OriginalRequested;
    private void OnOriginal(object sender, RoutedEventArgs e) => OriginalRequested?.Invoke();

    private void OnFollow(object sender, RoutedEventArgs e)
    {
        // When the state's action label is the same one the More menu uses for MarkBotFrame, this
        // button marks a frame instead of raising FollowRequested.
        if (_engine.BotControl(_session).Action == "标记画面") { _engine.MarkBotFrame(_session); return; }
        FollowRequested?.Invoke();
    }

    public event Action<string>? ClosePinRequested;
    public event Action<string>? HangToClotheslineRequested;

    /// <summary>Reports pointer movement while dragging so Home can expand the
    /// single clothesline strip without lifecycle switching between windows.</summary>
    public event Action<string, WpfPoint, WpfRect, bool>? DragPositionChanged;

    public FloatingPinWindow(PinSession session, WatchEngine engine)
    {
        InitializeComponent();
        _session = session;
        _engine = engine;
        PinId = session.Id;
        // Must follow the field assignments, because UpdateSession calls _engine.BotControl.
        UpdateSession(session);
        PreviewImage.MouseLeftButtonDown += (_, e) =>
        {
            // Handled stops the event from bubbling to the Grid's OnHeaderDrag, so the second
            // click does not start a drag.
            if (e.ClickCount == 2) { e.Handled = true; OriginalRequested?.Invoke(); }
        };
        SourceInitialized += (_, _) => DwmThemeHelper.ApplyWindowTheme(this, ThemeService.Instance.IsCurrentlyDark);
        SourceInitialized += (_, _) => DwmThemeHelper.ApplyFloatingOverlayAttributes(this, true, false);
        LocationChanged += (_, _) =>
        {
            if (!_isDragging) return;
            // The distance is the sum of the horizontal and vertical offsets: starting at
            // (100,100) and now at (103,104) gives 3+4=7 > 5, and the |= keeps it true afterwards.
            _didMove |= Math.Abs(Left - _dragStartOrigin.X) + Math.Abs(Top - _dragStartOrigin.Y) > 5;
            if (_didMove) PublishDragPosition(true);
        };
        // BeginInvoke queues the change onto this window's dispatcher, so the handler works on
        // whichever thread raises ThemeApplied.
        _themeHandler = isDark => Dispatcher.BeginInvoke(() => DwmThemeHelper.ApplyWindowTheme(this, isDark));
        ThemeService.Instance.ThemeApplied += _themeHandler;
        Closed += (_, _) =>
        {
            if (_themeHandler is not null) { ThemeService.Instance.ThemeApplied -= _themeHandler; _themeHandler = null; }
            ClearFrame();
        };
    }

    private void OnMore(object sender, RoutedEventArgs e)
    {
        // A new menu is built on every click; storing it in More.ContextMenu lets the async
        // thumbnail loop detect that a newer menu replaced it.
        var menu = new ContextMenu { PlacementTarget = More };
        More.ContextMenu = menu;
        var state = _engine.BotControl(_session);
        // Pause, resume, finish and mark items appear only when a bot is attached; the captured id
        // drives BotAction.
        if (state.BotId is { } id)
        {
            // When this window is designated as the current follow target, the
            // single Follow button carries the selection/start action. More keeps
            // requirement editing and window management for an already chosen target.
            void AddItem(string title, Action action)
            {
                var menuItem = new MenuItem { Header = title };
                menuItem.Click += (_, _) => action();
                menu.Items.Add(menuItem);
            }
            AddItem("查看或修改要求", () => FollowRequested?.Invoke());
            if (state.CanMark) AddItem("标记画面", () => _engine.MarkBotFrame(_session));
            // The label and the action are both fixed from Paused when the menu is built, so they
            // do not update while it stays open.
            AddItem($"{(state.Paused ? "继续" : "暂停")} · {state.WindowCount} 窗", () =>
                _engine.BotAction(id, state.Paused ? "botResume" : "botPause"));
            AddItem($"结束关注 · {state.WindowCount} 窗", () => _engine.BotAction(id, "botFinish"));
        }
        else { var pick = new MenuItem { Header = "选择 Bot 与关注范围…" }; pick.Click += (_, _) => FollowRequested?.Invoke(); menu.Items.Add(pick); }
        // Only windows with the same BundleId, ignoring case, are listed; with one or none, no
        // switch list is added and the menu opens at once.
        var windows = WatchEngine.EnumerateCandidateWindows([]).Where(w => w.BundleId.Equals(_session.BundleId, StringComparison.OrdinalIgnoreCase)).ToList();
        if (windows.Count <= 1) { menu.IsOpen = true; return; }
        menu.Items.Add(new Separator());
        // Window i's item sits at Items[offset + i], which the thumbnail loop relies on; with no
        // bot, offset is 2 (one item plus a separator).
        var offset = menu.Items.Count;
        var detach = new MenuItem { Header = L10nService.Instance.Get("workspace.detach", "单独在桌面预览") };
        foreach (var window in windows)
        {
            // The current window is checked but gets no click handler and no detach entry; the
            // other windows raise WindowSelected with false to switch in place, or with true from
            // the detach submenu.
            var selected = window.WindowId == _session.WindowHandle;
            var item = new MenuItem { Header = window.Title, IsChecked = selected };
            menu.Items.Add(item);
            if (!selected)
            {
                item.Click += (_, _) => WindowSelected?.Invoke(window, false);
                var detachItem = new MenuItem { Header = window.Title };
                detachItem.Click += (_, _) => WindowSelected?.Invoke(window, true);
                detach.Items.Add(detachItem);
            }
        }
        menu.Items.Add(new Separator()); menu.Items.Add(detach);
        // Capture the targets' compact snapshots while the menu is open instead of
        // spending time on every Pin.
        menu.Opened += async (_, _) =>
        {
            // One buffer is passed by ref to each WindowPreview call, which may replace it.
            byte[] bgra = [];
            // At most 12 snapshots are taken, one at a time, and the loop stops as soon as the
            // menu closes.
            for (var i = 0; i < Math.Min(windows.Count, 12) && menu.IsOpen; i++)
            {
                var id = (uint)windows[i].WindowId;
                var preview = await Task.Run(() => WatchEngine.WindowPreview(id, 0, _session.BundleId, ref bgra));
                // Checked after each await, so a loop belonging to a closed or replaced menu never
                // edits it.
                if (!menu.IsOpen || More.ContextMenu != menu) return;
                if (preview is not null)
                {
                    using var stream = new System.IO.MemoryStream(Convert.FromBase64String(preview));
                    // OnLoad reads the whole stream now, so disposing it at the end of the block
                    // is fine.
                    var image = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    var row = new StackPanel { Orientation = Orientation.Horizontal };
                    row.Children.Add(new Image { Source = image, Width = 72, Height = 46, Stretch = Stretch.Uniform });
                    row.Children.Add(new TextBlock { Text = windows[i].Title, Margin = new Thickness(8, 0, 0, 0), MaxWidth = 300, TextTrimming = WpfTextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                    ((MenuItem)menu.Items[offset + i]).Header = row;
                }
            }
        };
        // Opened last, so the Opened handler above is already attached.
        menu.IsOpen = true;
    }

    /// <summary>Releases the previous window's bitmap when the pin switches windows
    /// or fails to find a replacement.</summary>
    public void ClearFrame()
    {
        // A null bitmap makes the next UpdateRawFrame allocate a fresh one and lets UpdateSession
        // restore the saved thumbnail again.
        _frameBitmap = null;
        PreviewImage.Source = null;
    }

    public void UpdateSession(PinSession session)
    {
        var state = _engine.BotControl(session);
        Follow.Content = state.Action;
        // Tag becomes "attention" for labels that start with the reminder prefix or equal the
        // not-visible label, and null otherwise.
        Follow.Tag = state.Action.StartsWith("提醒") || state.Action == "看不到" ? "attention" : null;
        Original.IsEnabled = state.CanOpenOriginal;
        // Hidden, not Collapsed, so the dot keeps its space in the header; it shows while
        // watching, listening or running an unpaused bot.
        LiveDot.Visibility = session.IsWatching || session.IsListening || (state.BotId is not null && !state.Paused)
            ? Visibility.Visible : Visibility.Hidden;
        TitleLabel.Text = session.AppName + " — " + session.Title;
        // Restore the last frame only if no live frame arrived yet (e.g. on re-show).
        if (_frameBitmap is null && !string.IsNullOrEmpty(session.LastThumbnailBase64))
        {
            // Decode failures are swallowed and leave the current Source as it was.
            try
            {
                using var stream = new System.IO.MemoryStream(Convert.FromBase64String(session.LastThumbnailBase64));
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // OnLoad lets the stream be disposed after EndInit, and Freeze makes the image
                // immutable.
                image.Freeze();
                PreviewImage.Source = image;
            }
            catch { }
        }
    }

    /// <summary>Writes a live BGRA frame into a reused WriteableBitmap - no encode,
    /// no decode, no allocation per frame.</summary>
    public void UpdateRawFrame(byte[] bgra, int width, int height)
    {
        // Rejects empty sizes and short buffers: a 320x200 frame needs at least 256000 bytes.
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4) return;
        // The bitmap is reallocated only when the frame size changes; otherwise the same one is
        // rewritten in place.
        if (_frameBitmap is null || _frameBitmap.PixelWidth != width || _frameBitmap.PixelHeight != height)
        {
            // Bgr32 ignores every fourth byte, so alpha in the source has no effect.
            _frameBitmap = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null);
            PreviewImage.Source = _frameBitmap;
        }
        // The stride is 4 bytes per pixel, e.g. 1280 for a width of 320.
        _frameBitmap.WritePixels(new Int32Rect(0, 0, width, height), bgra, width * 4, 0);
    }

    private void OnHeaderDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton != System.Windows.Input.MouseButton.Left || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            return;
        _isDragging = true;
        _didMove = false;
        _dragStartOrigin = new WpfPoint(Left, Top);
        try
        {
            // DragMove blocks until the button is released and throws if the button is no longer
            // pressed; the finally always clears the flag and, if the window moved, publishes a
            // final position with active false.
            DragMove();
        }
        catch { }
        finally
        {
            _isDragging = false;
            if (_didMove) PublishDragPosition(false);
        }
    }

    private void OnMinimizeToClotheslineClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        HangToClotheslineRequested?.Invoke(PinId);
    }

    private void PublishDragPosition(bool active)
    {
        // PointToScreen returns device pixels; TransformFromDevice converts them back to the units
        // Left and Top use, falling back to identity when the window has no presentation source.
        var cursor = PointToScreen(System.Windows.Input.Mouse.GetPosition(this));
        var transform = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
        DragPositionChanged?.Invoke(PinId, transform.Transform(cursor), new WpfRect(Left, Top, Width, Height), active);
    }

    public static Window CreateTransferWindow(ImageSource image, WpfRect from)
    {
        // Borderless, transparent, never activated and ignoring hit tests, so it cannot take focus
        // or clicks while in flight.
        var flight = new Window
        {
            Left = from.Left, Top = from.Top, Width = from.Width, Height = from.Height,
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true, Background = Brushes.Transparent,
            ShowInTaskbar = false, ShowActivated = false, Topmost = true, IsHitTestVisible = false,
            Content = new Image { Source = image, Stretch = Stretch.Fill }
        };
        flight.SourceInitialized += (_, _) => DwmThemeHelper.ApplyFloatingOverlayAttributes(flight, true, true);
        return flight;
    }

    public static void AnimateTransfer(Window flight, WpfRect destination, Action completed)
    {
        flight.Show();
        var duration = TimeSpan.FromMilliseconds(250);
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        flight.BeginAnimation(LeftProperty, new DoubleAnimation(destination.Left, duration) { EasingFunction = easing });
        flight.BeginAnimation(TopProperty, new DoubleAnimation(destination.Top, duration) { EasingFunction = easing });
        flight.BeginAnimation(WidthProperty, new DoubleAnimation(destination.Width, duration) { EasingFunction = easing });
        flight.BeginAnimation(HeightProperty, new DoubleAnimation(destination.Height, duration) { EasingFunction = easing });
        // All five animations share 250 ms, so opacity's Completed marks the end of the whole
        // move; destinations 20 units wide or less fade to 0.15.
        var opacity = new DoubleAnimation(destination.Width <= 20 ? 0.15 : 1, duration);
        opacity.Completed += (_, _) => completed();
        flight.BeginAnimation(OpacityProperty, opacity);
    }

    /// <summary>
    /// Returns whatever the preview shows: the live bitmap, the restored thumbnail, or null.
    /// </summary>
    public ImageSource? TransferImage => PreviewImage.Source;

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        // Subscribers are told before Close runs the Closed handler that unsubscribes theming and
        // clears the frame.
        ClosePinRequested?.Invoke(PinId);
        Close();
    }
}
