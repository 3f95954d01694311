/*
 * The start of the program. Main picks the mode from the first argument: --service runs the
 * Windows service (ServiceHostWorker), --install-service, --start-service, --restart-service and
 * --uninstall-service are the elevated service commands WindowsServiceManager relaunches itself
 * with (exit code 0 on success), and anything else opens the main window. The window mode builds
 * the engines, the remote host and the pin manager, starts the agent hook pipe, and gives the
 * remote host up when the service installer signals the takeover event.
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
        await window.CheckForUpdatesOnLaunchAsync();
        if (window.CanRunBackground && _settings.Current.AutoStartRemoteHost &&
            WindowsServiceManager.QueryStatus() != RalnoTixServiceStatus.Running)
            _remoteHost.StartHost();
    }

    internal void ShutdownApp()
    {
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
