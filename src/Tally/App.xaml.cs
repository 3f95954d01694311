using System.Windows;
using System.Windows.Threading;
using Tally.Core;
using Tally.Ui;
using Forms = System.Windows.Forms;

namespace Tally;

/// <summary>The window process: opens the history, counts in-process when the service is not
/// running, feeds the window once a second, and keeps the notification-area icon that shows the
/// speed and delivers the recorder's alerts.</summary>
public partial class App : Application
{
    /// <summary>The history, shared by every page.</summary>
    public static Db Data { get; private set; } = null!;

    MainWindow _window = null!;
    Forms.NotifyIcon? _tray;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly CancellationTokenSource _stop = new();
    Dictionary<int, AppRow> _apps = new();
    List<NetRow> _nets = new();
    long _netsAt, _lastTs;
    readonly List<(long Ts, double Down, double Up)> _speed = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Data = new Db();
        Kit.ApplyTheme(Data.LoadSettings().Theme);
        SettingsPage.AutostartFirstRun();

        // Without a fresh snapshot from the service, this process counts while it is open.
        if (Data.GetState<Snapshot>("live") is not { } s || Fmt.Now - s.Ts > 10)
            new Thread(() => new Recorder("window").Run(_stop.Token)) { IsBackground = true, Name = "Tally recorder" }.Start();

        _window = new MainWindow();
        MainWindow = _window;
        Tray();
        if (!e.Args.Contains("--tray")) _window.Show();
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        Tick();
    }

    void Tray()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Tally", null, (_, _) => Open());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "Tally",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => Open();
    }

    void Open()
    {
        _window.Show();
        _window.Activate();
    }

    void Tick()
    {
        var now = Fmt.Now;
        var snap = Data.GetState<Snapshot>("live");
        // The recorder writes a snapshot every two seconds; one older than ten means it has stopped.
        bool recording = snap != null && now - snap.Ts <= 10;
        if (recording && snap!.Ts != _lastTs)
        {
            _lastTs = snap.Ts;
            _speed.Add((snap.Ts, snap.Down, snap.Up));
        }
        _speed.RemoveAll(p => p.Ts < now - 300);
        if (snap != null && snap.Apps.Any(a => !_apps.ContainsKey(a.Id))) _apps = Data.Apps();
        if (now - _netsAt >= 30 || snap != null && _nets.All(n => n.Id != snap.Net))
        {
            _netsAt = now;
            _nets = Data.Networks();
        }

        _window.OnData(new LiveData
        {
            Snap = snap,
            Cfg = Data.LoadSettings(),
            Apps = _apps,
            Nets = _nets,
            Recording = recording,
            Now = now,
            SpeedTs = [.. _speed.Select(p => p.Ts)],
            SpeedDown = [.. _speed.Select(p => p.Down)],
            SpeedUp = [.. _speed.Select(p => p.Up)],
        });

        if (_tray == null) return;
        var tip = recording && snap!.Tracing ? $"Tally: ↓ {Fmt.Rate(snap.Down)}  ↑ {Fmt.Rate(snap.Up)}" : "Tally: not counting";
        _tray.Text = tip.Length > 63 ? tip[..63] : tip;
        foreach (var a in Data.TakeUnshownAlerts())
            _tray.ShowBalloonTip(8000, a.Title, a.Message, a.Severity >= 2 ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info);
    }

    void Quit()
    {
        _window.Quitting = true;
        _window.Close();
        _stop.Cancel();
        if (_tray != null) _tray.Visible = false;
        Shutdown();
    }

    /// <summary>Closes for real, so the installer that was just started can replace the files.</summary>
    public static void QuitForUpdate() => ((App)Current).Quit();
}
