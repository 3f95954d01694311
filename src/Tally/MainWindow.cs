/*
 * Builds the main window: a sidebar of navigation buttons, one per page, with the licence label
 * and status footer, and a content area with a title, filter dropdowns and a scroll viewer that
 * shows one page at a time. Checking a navigation button calls Show, which moves that page into
 * the scroll viewer and replays the last LiveData into it. OnData stores each new LiveData,
 * updates the status line, the network dropdown and the licence label, and passes the data to the
 * open page only while the window is visible. Licensing limits navigation: Go sends every request
 * to the licence page without a full licence, and ShowLicence disables the other buttons. Closing
 * hides the window unless Quitting is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Mint.Client;
using Tally.Core;
using Tally.Ui;

namespace Tally;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Pages and their navigation buttons share the same keys; AddPage fills both dictionaries
    /// together.
    /// </summary>
    readonly Dictionary<string, PageBase> _pages = new();
    readonly Dictionary<string, RadioButton> _nav = new();
    /// <summary>
    /// Horizontal scrolling is disabled, so a page gets the viewport's width instead of growing
    /// sideways.
    /// </summary>
    readonly ScrollViewer _scroll = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(26, 0, 14, 0),
    };

    readonly TextBlock _title = Kit.T(size: 22, semibold: true);
    /// <summary>
    /// Shows "Starting…" until the first OnData call replaces it.
    /// </summary>
    readonly TextBlock _status = Kit.T("Starting…", 12, Kit.Dim, wrap: true);
    /// <summary>
    /// Grey until OnData sets it to Good or Watch.
    /// </summary>
    readonly Ellipse _statusDot = Kit.Dot(Kit.Grey, 9);

    readonly Dropdown _network = new();
    readonly Dropdown _scope = new();
    /// <summary>
    /// Holds both dropdowns and is collapsed for pages whose Filtered is false.
    /// </summary>
    readonly StackPanel _filters = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Joined id and label of every network last seen, e.g. "1Home|2Office", so the dropdown is
    /// rebuilt only when that list changes.
    /// </summary>
    string _networkList = "";
    PageBase? _current;
    /// <summary>
    /// Latest data, replayed into a page when it is shown or when the licence changes.
    /// </summary>
    LiveData? _last;
    /// <summary>
    /// While false, closing the window only hides it.
    /// </summary>
    public bool Quitting;
    readonly TextBlock _licence = Kit.T("", 12, Kit.Dim, semibold: true);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// Pages must be added before the nav panel is filled, because that loop reads _nav; checking a
    /// button at the end triggers the first Show.
    /// </summary>
    public MainWindow()
    {
        Title = "Tally";
        Width = 1180;
        Height = 800;
        MinWidth = 980;
        MinHeight = 600;
        Background = Kit.Bg;
        FontFamily = new FontFamily("Segoe UI");
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        AddPage("Overview", "\uE80F", new OverviewPage());
        AddPage("Apps", "\uE71D", new AppsPage());
        AddPage("Live", "\uE9D9", new LivePage());
        AddPage("Plans", "\uE9D2", new PlanPage());
        AddPage("Settings", "\uE713", new SettingsPage());
        AddPage("Licence", "\uE8D7", new LicencePage());

        // a page may open another one
        Kit.Navigate = Go;

        var side = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(22, 22, 0, 22) };
        side.Children.Add(Logo());
        var name = Kit.T("Tally", 19, semibold: true);
        name.Margin = new Thickness(11, 0, 0, 0);
        name.VerticalAlignment = VerticalAlignment.Center;
        side.Children.Add(name);
        var nav = new StackPanel();
        foreach (var r in _nav.Values) nav.Children.Add(r);

        var footer = new DockPanel { Margin = new Thickness(22, 12, 14, 18) };
        _statusDot.VerticalAlignment = VerticalAlignment.Top;
        _statusDot.Margin = new Thickness(0, 4, 9, 0);
        DockPanel.SetDock(_statusDot, Dock.Left);
        footer.Children.Add(_statusDot);
        footer.Children.Add(_status);

        _licence.Margin = new Thickness(22, 0, 14, 0);
        _licence.Cursor = Cursors.Hand;
        _licence.MouseLeftButtonUp += (_, _) => Go("Licence");
        // Subscribe first, then call once so the label is set before any change arrives.
        Licensing.Changed += ShowLicence;
        ShowLicence();

        // The last child, the nav list, fills the space left between the header and the two
        // bottom-docked items; the licence label sits just above the footer.
        var sidebar = new DockPanel { Background = Kit.Side };
        DockPanel.SetDock(side, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(_licence, Dock.Bottom);
        sidebar.Children.Add(side);
        sidebar.Children.Add(footer);
        sidebar.Children.Add(_licence);
        sidebar.Children.Add(nav);

        // Scope values are 0, 1 and -1; the current View.Scope is preselected.
        _scope.SetItems([("Internet only", 0), ("Local network only", 1), ("Internet and local", -1)], View.Scope);
        // Only the "All networks" entry (id 0) exists until OnData delivers a network list.
        _network.SetItems([("All networks", 0)], 0);
        _network.Margin = new Thickness(0, 0, 8, 0);
        // Either picker sends both current values to View, whose Changed event then refilters the
        // open page.
        _network.Picked += _ => View.Set(_network.Value, _scope.Value);
        _scope.Picked += _ => View.Set(_network.Value, _scope.Value);
        View.Changed += () => _current?.Refilter();
        _filters.Children.Add(_network);
        _filters.Children.Add(_scope);

        var head = new DockPanel { Margin = new Thickness(26, 20, 26, 14) };
        DockPanel.SetDock(_filters, Dock.Right);
        head.Children.Add(_filters);
        _title.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(_title);

        var content = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        content.Children.Add(head);
        content.Children.Add(_scroll);

        var root = new Grid { Background = Kit.Bg };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(212) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        // A one-pixel border on the right edge of the sidebar column acts as the divider.
        var line = new Border { Width = 1, Background = Kit.Line, HorizontalAlignment = HorizontalAlignment.Right };
        root.Children.Add(sidebar);
        root.Children.Add(line);
        Grid.SetColumn(content, 1);
        root.Children.Add(content);
        Content = root;

        ((RadioButton)_nav[Licensing.Full ? "Overview" : "Licence"]).IsChecked = true;

        // The window handle TitleBar needs only exists once the source is initialised; a theme
        // change runs it again.
        SourceInitialized += (_, _) => TitleBar();
        Kit.ThemeChanged += TitleBar;
        Closing += (_, e) =>
        {
            if (Quitting) return;
            e.Cancel = true;
            Hide();
        };
        // If extracting the icon fails, the window keeps its default icon.
        try
        {
            using var ico = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
            if (ico is not null)
                Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    ico.Handle, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }
        catch { }
    }

    static UIElement Logo()
    {
        var img = new System.Windows.Controls.Image
        {
            Width = 28,
            Height = 28,
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
        };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }

    /// <summary>
    /// Colour: Dim while checking, Accent when the licence allows use, Watch otherwise; "  ›" is
    /// appended when it does not. During construction _current is still null, so no redirect
    /// happens there.
    /// </summary>
    void ShowLicence()
    {
        var s = Licensing.Status;
        _licence.Text = Licensing.ShortLabel(s) + (s.CanRun ? "" : "  ›");
        _licence.Foreground = s.State == LicenceState.Checking ? Kit.Dim : s.CanRun ? Kit.Accent : Kit.Watch;
        foreach (var (key, btn) in _nav)
        {
            if (key == "Licence") continue;
            btn.IsEnabled = s.CanRun;
            btn.Opacity = s.CanRun ? 1 : 0.35;
        }
        // when the licence stops allowing use, the open page gives way to the licence page
        if (!s.CanRun && _current is not null && _current != _pages["Licence"]) Go("Licence");
        if (_last is not null && IsVisible) _current?.Update(_last);
    }

    public IEnumerable<string> PageKeys => _pages.Keys;

    /// <summary>
    /// An unknown key does nothing.
    /// </summary>
    public void Go(string key)
    {
        // without a full licence only the licence page is reachable
        if (!Licensing.Full) key = "Licence";
        _nav.TryGetValue(key, out var b);
        if (b is null) return;
        // Setting IsChecked on a button that is already checked raises no Checked event, so Show
        // is called directly in that case.
        if (b.IsChecked == true) Show(key);
        else b.IsChecked = true;
    }

    void Show(string key)
    {
        _current = _pages[key];
        _title.Text = _current.Title;
        // Each page gets a fresh Border; a WPF element can have only one parent, hence the detach
        // below.
        var slot = new Border { Padding = new Thickness(0, 0, 12, 26) };
        _scroll.ScrollToTop();
        _filters.Visibility = _current.Filtered ? Visibility.Visible : Visibility.Collapsed;
        // a page still held by an old slot has to leave it before it lands in this one
        if (_current.Parent is Border old) old.Child = null;
        slot.Child = _current;
        _scroll.Content = slot;
        _current.Shown();
        // Without this, a newly shown page would stay empty until the next data arrives.
        if (_last is not null) _current.Update(_last);
    }

    public void OnData(LiveData d)
    {
        _last = d;
        var s = d.Snap;
        // Green only while counting with a full licence. The status texts are checked in order:
        // for example, a full licence with recording, tracing and Mode "service" gives "Counting
        // in the background".
        _statusDot.Fill = d.Counting && Licensing.Full ? Kit.Good : Kit.Watch;
        _status.Text =
            !Licensing.Full ? "Stopped: needs a licence"
            : !d.Recording ? "Not counting: the recorder is not running"
            : !s.Tracing ? "Not counting yet"
            : s.Mode == "service" ? "Counting in the background"
            : "Counting while Tally is open";

        // the network list is kept current even while the window is hidden
        var nets = string.Join("|", d.Nets.Select(n => n.Id + n.Label));
        if (nets != _networkList)
        {
            _networkList = nets;
            // The chosen network is kept if it is still listed; if, say, id 2 disappears, the
            // selection falls back to 0.
            var keep = d.Nets.Any(n => n.Id == View.Net) ? View.Net : 0;
            var items = new List<(string, int)> { ("All networks", 0) };
            items.AddRange(d.Nets.Select(n => (n.Label, n.Id)));
            _network.SetItems(items, keep);
            View.Set(keep, View.Scope);
        }

        // a licence change is shown even while the window is hidden
        var label = Licensing.ShortLabel(Licensing.Status);
        // StartsWith allows for the "  ›" suffix; ShowLicence refreshes the open page itself, so
        // this path returns early to avoid a second update.
        if (!_licence.Text.StartsWith(label))
        {
            ShowLicence();
            return;
        }

        // Data for a hidden window is still kept in _last, so the page catches up when it is
        // shown.
        if (!IsVisible) return;
        _current?.Update(d);
    }

    void TitleBar()
    {
        try
        {
            // Before SourceInitialized the handle is zero and nothing is done.
            var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (h == IntPtr.Zero) return;
            var dark = Kit.IsDark ? 1 : 0;
            // Attribute 20 is tried first; only if that call returns nonzero is 19 tried with the
            // same value. Any exception is ignored.
            if (DwmSetWindowAttribute(h, 20, ref dark, 4) != 0)
                DwmSetWindowAttribute(h, 19, ref dark, 4);
        }
        catch { }
    }

    /// <summary>A left-nav page, switched between with its tile.</summary>
    void AddPage(string key, string glyph, PageBase page)
    {
        _pages[key] = page;
        // The shared GroupName keeps only one button checked at a time; the glyph goes into Tag.
        var b = new RadioButton { Content = page.Title, Tag = glyph, Style = (Style)Application.Current.FindResource("Nav"), GroupName = "Nav" };
        b.Checked += (_, _) => Show(key);
        _nav[key] = b;
    }
}
