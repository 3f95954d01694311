/*
 * Runs the in-process remote access host over the transport bridge: starts and stops it with the
 * saved PIN and the two connection modes, reads the pairing identity, keeps a short connection log,
 * pauses and resumes access, and links the phone to the watch engine. Watch alerts go out as
 * "watch_alert" extensions, and "watch_command" extensions from the phone reach
 * WatchEngine.UpdateFromMobile; a "watch_state" request is answered with the pin's live workspace,
 * timeline and followable runs, and each new client gets the app list. Control events are JSON
 * objects with a "type" of "connected" (with "device" and "target"), "disconnected" or "ext"
 * (with "kind" and "payload").
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Net.Codecrete.QrCodeGenerator;
using RalnoTix.Windows.Bridge;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

/// <summary>
/// The constructor subscribes to the bridge's status and control events and to the watch engine's
/// alerts. Dispose detaches the alert handler, turns keep-awake off and disposes the bridge.
/// StateChanged fires after every status change and every remote-control or privacy change.
/// </summary>
public sealed class RemoteHostController : IDisposable
{
    /// <summary>
    /// This is the port requested at start and used when diagnosing a target. The port actually
    /// bound is read back into BoundPort.
    /// </summary>
    internal const ushort PreferredPort = 39481;
    /// <summary>
    /// The connection log holds at most this many lines and drops the oldest first.
    /// </summary>
    private const int LogLimit = 200;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for the JSON exchanged with
    /// the phone.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    private readonly SettingsStore _settings;
    private readonly WatchEngine _watch;
    private readonly ListenEngine _listen;
    private readonly RalnoTixTransportBridge _bridge = new();
    private readonly Queue<string> _log = new();
    /// <summary>
    /// While _paused is set, connecting clients are dropped and alerts and watch state are not
    /// sent. _privacy only records the last state sent to the phone.
    /// </summary>
    private bool _connected, _paused, _privacy;
    private string _device = "", _target = "";

    public event Action? StateChanged;

    public RemoteHostController(SettingsStore settings, WatchEngine watch, ListenEngine listen)
    {
        _settings = settings;
        _watch = watch;
        _listen = listen;
        _bridge.StatusChanged += OnStatus;
        _bridge.ControlEventReceived += OnControlEvent;
        _watch.AlertTriggered += OnAlert;
        // A saved keep-awake setting is applied as soon as the controller exists.
        if (settings.Current.KeepAwake) ApplyKeepAwake(true);
    }

    /// <summary>
    /// This is zero while stopped. IsRunning is derived from it, so StopHost resets it.
    /// </summary>
    public ushort BoundPort { get; private set; }
    public string AccessPin { get; private set; } = "";
    public string DeviceId { get; private set; } = "";
    public string DeviceCode { get; private set; } = "";
    public string PairingFingerprint { get; private set; } = "";
    public string StatusText { get; private set; } = "远程主机未启动";
    public bool IsRunning => BoundPort > 0;
    public bool IsClientConnected => _connected;
    public bool IsPrivacyCurtainActive => _privacy;
    /// <summary>
    /// The device code is grouped in threes for display, so "123456789" shows as "123 456 789". The
    /// last group may be shorter.
    /// </summary>
    public string FormattedCode => DeviceCode.Length == 0 ? "—" : string.Join(" ", DeviceCode.Chunk(3).Select(c => new string(c)));
    public RemoteAccessState AccessState => new(_connected, _device, _target, _settings.Current.AllowRemoteControl, _privacy, _paused);

    /// <summary>
    /// Returns the first IPv4 address of any interface that is up and not loopback, or empty when
    /// there is none.
    /// </summary>
    public string LanIp => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "";

    public void StartHost()
    {
        // A saved PIN is reused on every start. A new one is generated and saved only when none is
        // stored.
        if (IsRunning) return;
        var pin = _settings.Current.SavedAccessPin;
        if (pin.Length == 0) pin = SavePin(_bridge.GenerateAccessCode());
        var started = _bridge.StartHost(PreferredPort, pin, _settings.Current.AllowRalnoTixNetwork, _settings.Current.AllowTailscale);
        // A null result means the transport could not start. The status says so and BoundPort
        // stays 0.
        if (started is not { } host)
        {
            SetStatus("远程传输组件不可用");
            return;
        }
        BoundPort = host.BoundPort;
        // The host may report its own PIN, and a differing one is saved so the next start uses it.
        // An empty PIN from the host keeps the requested one.
        AccessPin = host.Pin.Length > 0 ? host.Pin : pin;
        if (AccessPin != pin) SavePin(AccessPin);
        ReadIdentity();
        SetStatus($"远程主机已启动 · 端口 {BoundPort}");
    }

    public void StopHost()
    {
        if (!IsRunning) return;
        _bridge.StopHost();
        BoundPort = 0;
        _connected = false;
        SetStatus("远程主机未启动");
    }

    public void PauseAccess()
    {
        // Pausing keeps the host listening but drops the current client. OnControlEvent
        // disconnects any client that connects while paused.
        _paused = true;
        _bridge.Disconnect();
        _connected = false;
        SetStatus("远程访问已暂停");
    }

    public void ResumeAccess()
    {
        // Resuming starts the host only if it is stopped; otherwise it just restores the running
        // status.
        _paused = false;
        if (IsRunning) SetStatus($"远程主机已启动 · 端口 {BoundPort}");
        else StartHost();
    }

    /// <summary>
    /// A new PIN is saved and, while running, the host restarts so it takes effect.
    /// </summary>
    public void RotatePin()
    {
        // The new PIN is saved even while stopped, so the next start uses it. A running host is
        // restarted because the PIN is passed only at start.
        SavePin(_bridge.GenerateAccessCode());
        if (!IsRunning) return;
        StopHost();
        StartHost();
    }

    /// <summary>
    /// Ends listen and bot sharing with the phone, including a pending share request, and drops the
    /// current client.
    /// </summary>
    public void RevokePhones()
    {
        // ShareFromPhone is called for every pair of known pin and run that FollowStatuses returns
        // for an empty list.
        _listen.StopSharing();
        var runs = _watch.FollowStatuses([]);
        foreach (var pin in _watch.GetSessionsSnapshot())
            foreach (var run in runs) _watch.ShareFromPhone(run.Id, pin);
        _bridge.Disconnect();
        _connected = false;
        SetStatus("已撤销手机授权");
    }

    public void OnRemoteControlChanged()
    {
        // The current setting is sent whether or not a client is connected.
        _bridge.SendRalnoTixExt("remote_control", JsonSerializer.Serialize(new { allowed = _settings.Current.AllowRemoteControl }));
        StateChanged?.Invoke();
    }

    public void SetPrivacyCurtain(bool active)
    {
        _privacy = active;
        _bridge.SendRalnoTixExt("privacy_curtain", JsonSerializer.Serialize(new { active }));
        StateChanged?.Invoke();
    }

    public void SetKeepAwake(bool enabled)
    {
        // The setting is saved before it is applied, so it holds again after a restart through the
        // constructor.
        _settings.Current.KeepAwake = enabled;
        _settings.Save();
        ApplyKeepAwake(enabled);
    }

    public bool StartActiveLinkDiagnosis(Action<string> onProgress, Action<string> onResult) =>
        _bridge.DiagnoseActiveSession(onProgress, onResult);

    /// <summary>
    /// An empty PIN is passed to the bridge as null.
    /// </summary>
    public bool StartTargetLinkDiagnosis(string code, string pin, Action<string> onProgress, Action<string> onResult) =>
        _bridge.DiagnoseTarget(code, PreferredPort, pin.Length > 0 ? pin : null, onProgress, onResult);

    public void CancelLinkDiagnosis() => _bridge.CancelDiagnosis();

    public string[] ConnectionLogSnapshot()
    {
        // The copy is taken under the same lock SetStatus writes with, so later log lines do not
        // change what the caller holds.
        lock (_log) return _log.ToArray();
    }

    public ImageSource GenerateQrBitmap(string payload)
    {
        // Each module becomes a scale-by-scale pixel block inside a four-module border. For
        // example, a 21-module code gives (21 + 8) × 8 = 232 pixels square.
        const int scale = 8, border = 4;
        var qr = QrCode.EncodeText(payload, QrCode.Ecc.Medium);
        var size = (qr.Size + border * 2) * scale;
        var pixels = new byte[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
                pixels[y * size + x] = qr.GetModule(x / scale - border, y / scale - border) ? (byte)0 : (byte)255;
        // There is one byte per Gray8 pixel, so the stride equals the width.
        var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
        // Freezing lets WPF use the image from a thread other than the one that created it.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Empty when no port or PIN is known, or when neither the RalnoTix network nor a Tailscale
    /// address can be offered. The device code rides only with the network mode, and the
    /// Tailscale address only when that mode is on.
    /// </summary>
    public static string BuildPairingUri(string deviceId, string fingerprint, string code, string pin, string lan,
        string tailscaleAddress, ushort port, bool ralnoTixNet, bool tailscaleEnabled)
    {
        var tailscale = tailscaleEnabled && tailscaleAddress.Length > 0;
        // For example, port 0, an empty PIN, or network mode off with no usable Tailscale address
        // all return "".
        if (port == 0 || pin.Length == 0 || (!ralnoTixNet && !tailscale)) return "";
        var query = new List<(string, string)> { ("id", deviceId), ("fp", fingerprint), ("pin", pin), ("port", port.ToString()) };
        if (ralnoTixNet && code.Length > 0) query.Add(("code", code));
        if (lan.Length > 0) query.Add(("lan", lan));
        if (tailscale) query.Add(("ts", tailscaleAddress));
        // Only the values are escaped. The parameters keep this order: id, fp, pin, port, then
        // code, lan and ts when they apply.
        return "ralnotix://pair?" + string.Join("&", query.Select(q => q.Item1 + "=" + Uri.EscapeDataString(q.Item2)));
    }

    /// <summary>
    /// The web client is served by the configured coordinator; no code or no coordinator gives "".
    /// </summary>
    public static string BuildWebDirectUrl(string code, string? pin = null)
    {
        // The trailing slash is trimmed so "/web/" joins with a single slash.
        var coordinator = RalnoTixTransportBridge.LoadNetworkOperations().CoordUrl.TrimEnd('/');
        if (string.IsNullOrEmpty(code) || coordinator.Length == 0) return "";
        return $"{coordinator}/web/?code={Uri.EscapeDataString(code)}" + (string.IsNullOrEmpty(pin) ? "" : "&pin=" + Uri.EscapeDataString(pin));
    }

    private string SavePin(string pin)
    {
        _settings.Current.SavedAccessPin = pin;
        _settings.Save();
        return pin;
    }

    private void ReadIdentity()
    {
        // A null identity leaves the previous values in place. Malformed JSON is ignored, and
        // missing fields become empty strings.
        var json = _bridge.GetIdentityJson();
        if (json is null) return;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            string Read(string name) => root.TryGetProperty(name, out var value) ? value.GetString() ?? "" : "";
            DeviceId = Read("device_id");
            DeviceCode = Read("device_code");
            PairingFingerprint = Read("fingerprint");
        }
        catch (JsonException) { }
    }

    private void OnStatus(string message) => SetStatus(message);

    private void SetStatus(string message)
    {
        StatusText = message;
        lock (_log)
        {
            // Each log line is prefixed with the local time as HH:mm:ss.
            _log.Enqueue($"{DateTime.Now:HH:mm:ss} {message}");
            while (_log.Count > LogLimit) _log.Dequeue();
        }
        StateChanged?.Invoke();
    }

    private void OnControlEvent(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Values that are not strings read as empty, so an event without a string "type"
            // matches no case.
            string Read(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
            switch (Read("type"))
            {
                // While paused, a connecting client is dropped before any connected state is
                // recorded.
                case "connected" when _paused:
                    _bridge.Disconnect();
                    break;
                case "connected":
                    (_connected, _device, _target) = (true, Read("device"), Read("target"));
                    SetStatus($"已连接 · {_device}");
                    // Only running apps are sent, since includeInstalled is false, serialized with
                    // web naming.
                    _bridge.SendAppListJson(JsonSerializer.Serialize(new HostAppLibraryCatalog().BuildAppList(false), WebJson));
                    break;
                // A request without "pinId" in its payload passes null, which sends nothing.
                case "ext" when Read("kind") == "watch_state" && root.TryGetProperty("payload", out var request):
                    SendWatchState(request.TryGetProperty("pinId", out var id) ? id.GetString() : null);
                    break;
                case "disconnected":
                    _connected = false;
                    SetStatus("连接已断开");
                    break;
                case "ext" when Read("kind") == "watch_command" && root.TryGetProperty("payload", out var payload):
                    var command = payload.Deserialize<IncomingRalnoTixExt>(WebJson);
                    // The command is applied only when it names a pin the watch engine knows.
                    if (command?.PinId is { } pinId && _watch.FindSession(pinId) is { } pin)
                        _watch.UpdateFromMobile(pin, command);
                    break;
            }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// What the phone sees of one pin: its live workspace, the timeline without private entries,
    /// and the runs it may follow while remote control is allowed.
    /// </summary>
    private void SendWatchState(string? pinId)
    {
        // Nothing is sent for a null or unknown pin or while paused.
        if (pinId is null || _paused || _watch.FindSession(pinId) is not { } pin) return;
        // With remote control off, LiveState is told so and the follow list is sent empty.
        var control = _settings.Current.AllowRemoteControl;
        _bridge.SendRalnoTixExt("watch_state", JsonSerializer.Serialize(new
        {
            pinId,
            live = _watch.LiveState(pin, control),
            timeline = _watch.Timeline(pinId, remote: true),
            follow = control ? _watch.FollowStatuses([]) : []
        }, WebJson));
    }

    private void OnAlert(PinSession pin, WatchAlertPushExt alert)
    {
        // Alerts are dropped, not queued, while no client is connected or access is paused.
        if (_connected && !_paused)
            _bridge.SendRalnoTixExt("watch_alert", JsonSerializer.Serialize(alert, WebJson));
    }

    private static void ApplyKeepAwake(bool enabled)
    {
        // Continuous alone clears earlier requests. Combined with SystemRequired and
        // DisplayRequired, it keeps the system and display awake until changed. Windows ties the
        // request to the calling thread.
        const uint Continuous = 0x80000000, SystemRequired = 0x1, DisplayRequired = 0x2;
        // If the API cannot be found, the call is skipped and keep-awake has no effect.
        try { SetThreadExecutionState(enabled ? Continuous | SystemRequired | DisplayRequired : Continuous); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    public void Dispose()
    {
        // The alert handler is detached first, so no alert reaches a disposed bridge through this
        // object.
        _watch.AlertTriggered -= OnAlert;
        ApplyKeepAwake(false);
        _bridge.Dispose();
    }
}
