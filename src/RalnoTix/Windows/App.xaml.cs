/*
 * The start of the program. Main picks the mode from the first argument: --service runs the
 * Windows service (ServiceHostWorker), --install-service, --start-service, --restart-service and
 * --uninstall-service are the elevated service commands WindowsServiceManager relaunches itself
 * with (exit code 0 on success), and anything else opens the main window. The window mode builds
 * the engines, the remote host and the pin manager, starts the agent hook pipe, and gives the
 * remote host up when the service installer signals the takeover event. Closing the window only
 * hides it; the notification-area icon opens it again, pins windows, opens settings and quits.
 */
using System.ServiceProcess;
using System.Windows;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using RalnoTix.Windows.Services.Service;
using RalnoTix.Windows.UI.Windows;

namespace RalnoTix.Windows;

public partial class App : Application
{
    SettingsStore? _settings;
    WatchEngine? _watchEngine;
    ListenEngine? _listenEngine;
    RemoteHostController? _remoteHost;
    PinWindowManager? _pinManager;
    AgentHookPipeServer? _hookServer;
    EventWaitHandle? _takeover;
    System.Windows.Forms.NotifyIcon? _tray;

    internal string? SyncedHookBinaryPath => _hookServer?.SyncedBinaryPath;

    [STAThread]
    public static int Main(string[] args)
    {
        var verb = args.FirstOrDefault() ?? "";
        if (verb == "--service")
        {
            ServiceBase.Run(new HostService());
            return 0;
        }
        Func<CancellationToken, Task<(bool ok, string message)>>? command = verb switch
        {
            "--install-service" => WindowsServiceManager.InstallAsync,
            "--start-service" => WindowsServiceManager.StartAsync,
            "--restart-service" => WindowsServiceManager.RestartAsync,
            "--uninstall-service" => WindowsServiceManager.UninstallAsync,
            _ => null,
        };
        if (command is not null) return command(CancellationToken.None).GetAwaiter().GetResult().ok ? 0 : 1;
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _settings = new SettingsStore();
        ThemeService.Instance.Apply(_settings.Current.AppearanceMode, _settings.Current.ThemePreset);
        L10nService.Instance.SetLanguageCode(_settings.Current.LanguageCode);
        var secrets = new DpapiSecretStore();
        _watchEngine = new WatchEngine(_settings, secrets);
        _listenEngine = new ListenEngine(_settings, secrets);
        _watchEngine.BindListen(_listenEngine);
        _watchEngine.PinClosed += _listenEngine.ForgetClosedPin;
        _remoteHost = new RemoteHostController(_settings, _watchEngine, _listenEngine);
        _pinManager = new PinWindowManager(_settings, _watchEngine);
        var engine = _watchEngine;
        _hookServer = new AgentHookPipeServer(raw =>
        {
            if (AgentHookNormalizer.Normalize(raw) is { } hook) engine.HandleAgentHook(hook);
        });
        _takeover = new EventWaitHandle(false, EventResetMode.AutoReset, ServicePathsAndConfig.TakeoverEventName);
        var remoteHost = _remoteHost;
        ThreadPool.RegisterWaitForSingleObject(_takeover, (_, _) => Dispatcher.BeginInvoke(remoteHost.StopHost), null, Timeout.Infinite, false);

        var window = new MainWindow(_settings, secrets, _watchEngine, _listenEngine, _remoteHost, _pinManager);
        MainWindow = window;
        window.Show();
        Tray(window);
        await window.CheckForUpdatesOnLaunchAsync();
        if (window.CanRunBackground && _settings.Current.AutoStartRemoteHost &&
            WindowsServiceManager.QueryStatus() != RalnoTixServiceStatus.Running)
            _remoteHost.StartHost();
    }

    void Tray(MainWindow window)
    {
        void Open()
        {
            window.Show();
            window.Activate();
            window.RevealWorkspace();
        }
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("打开 Tally", null, (_, _) => Open());
        menu.Items.Add("钉住前台窗口", null, (_, _) => window.PinForegroundWindowQuick());
        menu.Items.Add("选择窗口…", null, (_, _) => { Open(); window.TriggerQuickPinPicker(); });
        menu.Items.Add("设置", null, (_, _) => { Open(); window.NavigateToSettings(); });
        menu.Items.Add("退出", null, (_, _) => ShutdownApp());
        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? System.Drawing.SystemIcons.Application,
            Text = "Tally",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => Open();
    }

    internal void ShutdownApp()
    {
        if (_tray != null) _tray.Visible = false;
        _hookServer?.Dispose();
        _remoteHost?.Dispose();
        _listenEngine?.Dispose();
        _watchEngine?.Dispose();
        _settings?.Flush();
        Shutdown();
    }

    /// <summary>
    /// The Windows service: the worker runs from OnStart to OnStop.
    /// </summary>
    sealed class HostService : ServiceBase
    {
        readonly ServiceHostWorker _worker = new();

        public HostService() => ServiceName = ServicePathsAndConfig.ServiceName;

        protected override void OnStart(string[] args) => _worker.Start();

        protected override void OnStop() => _worker.Dispose();
    }
}
