/*
 * Lists running windows grouped into one card per application, plus cards for installed apps that
 * are not running, and turns a choice into a pin session through WatchEngine and PinWindowManager.
 * RefreshCandidates loads window and catalog data off the UI thread, then ApplyFilterAndBuildGrid
 * rebuilds every card from that data, the search text, the keyboard selection and the Ctrl
 * multi-selection. The shared counter _generation is bumped on each refresh, launch and hide, and
 * every awaited step compares against it so that stale results are dropped. Picking a card, a
 * batch action, a launch or a quick-look button all end in PinCandidate.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalnoTix.Windows.Bridge;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;

namespace RalnoTix.Windows.UI.Windows;

/// <summary>
/// 统一工作区：按应用聚合正在运行的窗口，每个应用一张卡片。
/// 多选操作（Ctrl+点击）保留作为批量 Pin 的手段。
/// </summary>
public partial class VisualWindowPickerWindow : Window
{
    private readonly WatchEngine _watchEngine;
    private readonly PinWindowManager _pinManager;
    private readonly HostAppLibraryCatalog _catalog = new();
    /// <summary>
    /// Icon cache keyed by bundle ID, ignoring case. It is filled lazily by AppTile and emptied
    /// when the window hides.
    /// </summary>
    private readonly Dictionary<string, System.Windows.Media.Imaging.BitmapSource?> _icons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Bundle IDs chosen with Ctrl+click. When it is non-empty, the batch bar replaces the shortcut
    /// hint bar.
    /// </summary>
    private readonly HashSet<string> _multiSelected = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Incremented by each refresh, launch and hide. An async continuation goes on only while its
    /// captured value still equals this field.
    /// </summary>
    private int _generation;
    private List<RemoteAppSummaryDto> _apps = [];
    private List<CandidateWindowInfo> _allCandidates = [];
    /// <summary>
    /// One representative window per application, in card order. _selection indexes into this list
    /// and into CardsWrap.Children.
    /// </summary>
    private List<CandidateWindowInfo> _filtered = [];
    private int _selection;

    /// <summary>
    /// Row stride for the Up and Down keys, so moving up or down jumps by five cards.
    /// </summary>
    private const int Columns = 5;

    public VisualWindowPickerWindow(WatchEngine watchEngine, PinWindowManager pinManager)
    {
        _watchEngine = watchEngine;
        _pinManager = pinManager;
        InitializeComponent();
        Installed.Header = L10nService.Instance.Get("workspace.installed", "其他已安装应用");

        SourceInitialized += (_, _) => DwmThemeHelper.ApplyWindowTheme(this, true);
        // The window refreshes on every activation, not only on first show, so the card list
        // reflects windows opened or closed meanwhile.
        Activated += (_, _) =>
        {
            RefreshCandidates();
            SearchBox.Focus();
        };
        // Hiding resets all per-showing state. The bump to _generation cancels in-flight
        // refreshes, launches and polls. SearchBox.Clear raises TextChanged, which rebuilds from
        // the lists already emptied here.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) return;
            _generation++;
            _multiSelected.Clear();
            _apps.Clear();
            _allCandidates.Clear();
            _icons.Clear();
            SearchBox.Clear();
            CardsWrap.Children.Clear();
            InstalledWrap.Children.Clear();
            ClosePreview();
            // Cleared so that a callback set for one showing is not invoked after a later showing.
            OnPicked = null;
        };
    }

    internal Action<PinSession>? OnPicked { get; set; }

    public async void RefreshCandidates()
    {
        var generation = ++_generation;
        // Window handles of the current sessions are passed to the enumeration.
        var pinned = _watchEngine.GetSessionsSnapshot().Select(static s => s.WindowHandle).ToList();
        var candidates = await Task.Run(() => WatchEngine.EnumerateCandidateWindows(pinned));
        if (!IsVisible || generation != _generation) return;
        _allCandidates = candidates;
        // 保留多选状态里仍然存在的项
        _multiSelected.IntersectWith(candidates.Select(static w => w.BundleId));
        // A catalog failure is only logged: the grid is still built, using the previously loaded
        // _apps list.
        try
        {
            var apps = await Task.Run(() => _catalog.BuildAppList(true, null));
            if (!IsVisible || generation != _generation) return;
            _apps = apps;
        }
        catch (Exception ex) { Trace.TraceWarning("App catalog: {0}", ex.Message); }
        if (IsVisible && generation == _generation) ApplyFilterAndBuildGrid();
    }

    // ─── 聚合与过滤 ───

    private void ApplyFilterAndBuildGrid()
    {
        var q = SearchBox.Text.Trim();
        // 每个应用一个卡片，优先代表其已监控的窗口。搜索命中时一起匹配应用名、标题、Bundle ID
        _filtered = _allCandidates
            .GroupBy(static w => w.BundleId, StringComparer.OrdinalIgnoreCase)
            .Where(g => q.Length == 0 || g.Any(w => w.AppName.Contains(q, StringComparison.OrdinalIgnoreCase)
                || w.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                || w.BundleId.Contains(q, StringComparison.OrdinalIgnoreCase)))
            .Select(static g => g.FirstOrDefault(w => w.AlreadyPinned) ?? g.First())
            .ToList();
        // Keeps the selection in range after filtering. For example, an index of 9 becomes 6 when
        // seven apps remain, and becomes 0 when the list is empty.
        _selection = Math.Clamp(_selection, 0, Math.Max(0, _filtered.Count - 1));

        // 第一级：应用卡片
        CardsWrap.Children.Clear();
        foreach (var item in _filtered)
        {
            // Counts all windows of the app, not only matching ones. For example, a pinned app
            // with 3 windows shows "已监控 · 3 个窗口".
            var count = _allCandidates.Count(w => w.BundleId.Equals(item.BundleId, StringComparison.OrdinalIgnoreCase));
            var detail = item.AlreadyPinned ? L10nService.Instance.Get("workspace.pinned", "已监控") : "";
            if (count > 1) detail = (detail.Length > 0 ? detail + " · " : "") + $"{count} 个窗口";
            var button = AppTile(item.BundleId, item.AppName, detail, item == _filtered[_selection]);
            button.Click += (_, _) =>
            {
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    // Toggles membership: Add returns false when the ID is already present, so it
                    // is removed instead.
                    if (!_multiSelected.Add(item.BundleId)) _multiSelected.Remove(item.BundleId);
                    ApplyFilterAndBuildGrid();
                }
                else PinCandidate(item, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? PinDisplayMode.Clothesline : _pinManager.DefaultDisplayMode);
            };
            CardsWrap.Children.Add(button);
        }

        // 已安装（其他可监控）→ 一级卡片，用应用 Bundle ID 做 key
        InstalledWrap.Children.Clear();
        // Installed-only apps are filtered by name alone. Clicking one launches the app rather
        // than pinning an existing window.
        foreach (var app in _apps.Where(a => a.IsInstalledOnly && (q.Length == 0 || a.Name.Contains(q, StringComparison.OrdinalIgnoreCase))))
        {
            var button = AppTile(app.BundleId, app.Name, L10nService.Instance.Get("workspace.launch", "打开并监控"), false);
            button.Click += async (_, _) => await LaunchAndPin(app);
            InstalledWrap.Children.Add(button);
        }
        Installed.Visibility = InstalledWrap.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The installed section opens by itself only while a search is active.
        Installed.IsExpanded = q.Length > 0;
        AppCount.Text = $"{_filtered.Count} 个应用";

        var n = _multiSelected.Count;
        BatchBar.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShortcutsHintBar.Visibility = n > 0 ? Visibility.Collapsed : Visibility.Visible;
        BatchCountLabel.Text = $"已选中 {n} 个应用";
    }

    /// <summary>应用卡片：大图标 + 名称 + 说明，选中或多选时用主按钮样式。</summary>
    private System.Windows.Controls.Button AppTile(string key, string name, string detail, bool selected)
    {
        // Only successful decodes are cached. An app without icon data is looked up again on every
        // rebuild, so its icon appears once _apps supplies it.
        if (!_icons.TryGetValue(key, out var icon))
        {
            var b64 = _apps.FirstOrDefault(a => a.BundleId.Equals(key, StringComparison.OrdinalIgnoreCase))?.IconPngB64;
            if (!string.IsNullOrEmpty(b64))
            {
                using var stream = new MemoryStream(Convert.FromBase64String(b64));
                // OnLoad reads the whole stream now, so the bitmap stays valid after the using
                // block disposes it. Freeze makes it immutable and shareable.
                icon = System.Windows.Media.Imaging.BitmapFrame.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                icon.Freeze();
                _icons[key] = icon;
            }
        }
        var stack = new StackPanel { Width = 124 };
        if (icon != null) stack.Children.Add(new System.Windows.Controls.Image { Source = icon, Height = 44, Width = 44 });
        else stack.Children.Add(new System.Windows.Controls.TextBlock { Text = "\uECAA", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 32, Height = 44, TextAlignment = System.Windows.TextAlignment.Center });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = name, TextAlignment = System.Windows.TextAlignment.Center, FontSize = 14, Margin = new Thickness(0, 7, 0, 2), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = detail, TextAlignment = System.Windows.TextAlignment.Center, FontSize = 11, Opacity = 0.78 });

        return new System.Windows.Controls.Button
        {
            Content = stack,
            Width = 148,
            Height = 114,
            Margin = new Thickness(4),
            ToolTip = name,
            Style = (Style)FindResource(selected || _multiSelected.Contains(key) ? "FluidPrimaryButtonStyle" : "FluidGhostButtonStyle")
        };
    }

    /// <summary>未运行应用：启动并等待其窗口出现后自动监控。</summary>
    private async Task LaunchAndPin(RemoteAppSummaryDto app)
    {
        // Taking a new generation makes any pending refresh discard its results, so the grid is
        // not rebuilt during the wait.
        var generation = ++_generation;
        var launched = await Task.Run(() => _catalog.PerformActionAsync(0, app.BundleId, 0u, 0u));
        // Polls up to 20 times at 350 ms, about 7 seconds, and stops early once the window hides,
        // a refresh runs or another launch starts. If the launch reports failure, the loop is
        // skipped and the message is shown at once.
        for (var attempt = 0; launched && generation == _generation && attempt < 20; attempt++)
        {
            await Task.Delay(350);
            // An empty handle list is passed here, and the first window whose bundle ID matches
            // the app is pinned.
            var candidates = await Task.Run(() => WatchEngine.EnumerateCandidateWindows(Array.Empty<ulong>()));
            if (generation != _generation) return;
            var match = candidates.FirstOrDefault(w =>
                w.BundleId.Equals(app.BundleId, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                PinCandidate(match, _pinManager.DefaultDisplayMode);
                return;
            }
        }
        if (generation == _generation) AppCount.Text = L10nService.Instance.Get("remote.window_unavailable", "暂无可用窗口");
    }

    /// <summary>
    /// With batch set, the session is shown but the window stays open and OnPicked is not raised.
    /// RunBatch hides once at the end.
    /// </summary>
    private void PinCandidate(CandidateWindowInfo item, PinDisplayMode mode, bool batch = false)
    {
        // 同一应用的钉住/挂起两种模式互斥：已有的会话就地切换模式，不复制
        var session = _watchEngine.GetSessionsSnapshot()
            .FirstOrDefault(s => s.DisplayMode != PinDisplayMode.Background
                && s.BundleId.Equals(item.BundleId, StringComparison.OrdinalIgnoreCase)
                && s.WorkspaceStatus != "窗口已关闭")
            ?? _watchEngine.PinWindow(item.WindowId, item.AppName, item.Title, item.BundleId,
                PinDisplayMode.Floating, false);
        // The mode is applied here. A new session is always created as Floating first, and an
        // existing one is switched to the requested mode in place.
        _pinManager.ShowSession(session, mode);
        if (batch) return;
        OnPicked?.Invoke(session);
        Hide();
    }

    private void RunBatch(PinDisplayMode mode)
    {
        // One call per selected app, using the app's first window in enumeration order rather than
        // the pinned-first representative shown on the card.
        foreach (var item in _allCandidates
                     .Where(w => _multiSelected.Contains(w.BundleId))
                     .DistinctBy(w => w.BundleId, StringComparer.OrdinalIgnoreCase))
            PinCandidate(item, mode, true);
        Hide();
    }

    // ─── 事件 ───

    private void OnSearchTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // A new query always starts selection at the first card.
        _selection = 0;
        ApplyFilterAndBuildGrid();
    }

    private void OnRefreshClicked(object sender, RoutedEventArgs e) => RefreshCandidates();

    private void OnClearSelectionClicked(object sender, RoutedEventArgs e)
    {
        _multiSelected.Clear();
        ApplyFilterAndBuildGrid();
    }

    private void OnBatchPinClicked(object sender, RoutedEventArgs e) => RunBatch(PinDisplayMode.Floating);

    private void OnBatchHangClicked(object sender, RoutedEventArgs e) => RunBatch(PinDisplayMode.Clothesline);

    private void ClosePreview()
    {
        // Dropping the image reference lets the captured frame be released while the overlay is
        // hidden.
        QuickLookImage.Source = null;
        QuickLookOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>点击预览遮罩时关闭预览。</summary>
    private void OnDismissQuickLook(object sender, MouseButtonEventArgs e) => ClosePreview();

    private void OnQuickLookPinClicked(object sender, RoutedEventArgs e)
    {
        if (_filtered.Count == 0) return;
        // Acts on the card that has keyboard selection, which is the one Space previewed.
        PinCandidate(_filtered[_selection], PinDisplayMode.Floating);
    }

    private void OnQuickLookHangClicked(object sender, RoutedEventArgs e)
    {
        if (_filtered.Count == 0) return;
        PinCandidate(_filtered[_selection], PinDisplayMode.Clothesline);
    }

    /// <summary>窗口级快捷键：方向键移动选择，Enter 钉住，Space 快速预览实时缩略图，Esc 先关预览再关窗。</summary>
    private async void OnWindowPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Escape closes in two stages: an open preview first, then the window.
        if (e.Key == Key.Escape)
        {
            if (QuickLookOverlay.IsVisible) ClosePreview();
            else Hide();
            e.Handled = true;
            return;
        }
        if (_filtered.Count == 0) return;
        var step = e.Key switch { Key.Left => -1, Key.Right => 1, Key.Up => -Columns, Key.Down => Columns, _ => 0 };
        if (step != 0)
        {
            ClosePreview();
            // Wraps around in both directions. For example, with 7 cards at index 0, Left gives (0
            // − 1 + 7) % 7 = 6. At index 1, Up gives (1 − 5 + 7) % 7 = 3.
            _selection = (_selection + step % _filtered.Count + _filtered.Count) % _filtered.Count;
            // The rebuild recreates the cards with the new highlight. Cards are added in _filtered
            // order, so the same index finds the new card to scroll to.
            ApplyFilterAndBuildGrid();
            ((FrameworkElement)CardsWrap.Children[_selection]).BringIntoView();
        }
        else if (e.Key == Key.Enter)
            PinCandidate(_filtered[_selection], Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? PinDisplayMode.Clothesline : _pinManager.DefaultDisplayMode);
        else if (e.Key == Key.Space && SearchBox.Text.Length == 0)
        {
            // Space previews only while the search box is empty. It is marked handled before
            // awaiting so that it does not type into the box.
            e.Handled = true;
            if (QuickLookOverlay.IsVisible) { ClosePreview(); return; }
            var item = _filtered[_selection];
            QuickLookTitle.Text = item.AppName + " · " + item.Title;
            QuickLookOverlay.Visibility = Visibility.Visible;
            var frame = await Task.Run(() => CapturePreview(item.WindowId));
            // 截图期间用户可能已关闭预览或切换了选择
            if (QuickLookOverlay.IsVisible && _filtered.ElementAtOrDefault(_selection) == item)
                QuickLookImage.Source = frame;
        }
        else return;
        e.Handled = true;
    }

    private static System.Windows.Media.Imaging.BitmapSource? CapturePreview(ulong hwnd)
    {
        try
        {
            // The buffer is sized for a 1920×1080 frame at 4 bytes per pixel. The bridge reports
            // the real width and height, and each row is read as w × 4 bytes of Bgr32.
            var buf = GC.AllocateUninitializedArray<byte>(1920 * 1080 * 4, false);
            ulong reserved = 0;
            if (WinMediaBridge.CaptureWindow(hwnd, ref buf, out var w, out var h, ref reserved) != 0) return null;
            var s = System.Windows.Media.Imaging.BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, buf, w * 4);
            // This runs on a worker thread, so the bitmap is frozen to allow the UI thread to use
            // it. A nonzero bridge result or any exception yields no preview.
            s.Freeze();
            return s;
        }
        catch { return null; }
    }
}
