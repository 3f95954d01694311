using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using RalnoTix.Windows.Bridge;
using RalnoTix.Windows.Services;
using RalnoTix.Windows.Services.Diagnostics;
using Xunit;

namespace RalnoTix.Tests;

// The bridge against the transport stand-in (stubs/transport), built beside the tests. Its data
// folder is the temporary one PlatformTests points the user's data folder at.
public class TransportTests
{
    static TransportTests() => RuntimeHelpers.RunClassConstructor(typeof(PlatformTests).TypeHandle);

    // The host listens on a real port with a new six-digit PIN or the given one and reports its
    // state; with no phone connected only video frames are taken. The identity made on the first
    // run is read back by a second bridge, and access codes are random.
    [Fact]
    public void HostListensWithAPinAndTheIdentityIsKept()
    {
        using var bridge = new RalnoTixTransportBridge("test");
        var statuses = new List<string>();
        bridge.StatusChanged += statuses.Add;
        Assert.True(bridge.IsNativeAvailable);
        var (port, pin) = bridge.StartHost(0, null, false, false)!.Value;
        Assert.Matches("^[0-9]{6}$", pin);
        using (var client = new TcpClient()) client.Connect(IPAddress.Loopback, port);
        Assert.Contains(statuses, s => s.Contains(port.ToString()));
        Assert.False(bridge.SendRalnoTixExt("watch_alert", "{}"));
        Assert.True(bridge.VideoEncodeBudget(1) is (true, > 0));
        Assert.True(bridge.SendVideoFrame(1, 0, 1, 0, 2, 2, [0, 0, 1], 3));
        bridge.StopHost();
        Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        Assert.Equal("654321", bridge.StartHost(0, "654321", false, false)!.Value.Pin);

        using var second = new RalnoTixTransportBridge("test");
        var identity = JsonDocument.Parse(bridge.GetIdentityJson()!).RootElement;
        Assert.Matches("^[0-9]{9}$", identity.GetProperty("device_code").GetString());
        Assert.Equal(bridge.GetIdentityJson(), second.GetIdentityJson());
        Assert.Matches("^[0-9]{6}$", bridge.GenerateAccessCode());
        Assert.Matches("^[A-Z0-9]{8}$", bridge.GenerateAccessCode(true));
        Assert.NotEqual(bridge.GenerateAccessCode(true), bridge.GenerateAccessCode(true));
    }

    // The licence server refuses every code and the unbinding and reports the free tier, no update
    // is offered, and endpoint overrides are checked before they are kept.
    [Fact]
    public async Task LicenceCodesAreRefusedAndNoUpdateIsOffered()
    {
        using var bridge = new RalnoTixTransportBridge("test");
        JsonElement Licence(string action, string code) =>
            JsonDocument.Parse(RalnoTixTransportBridge.RequestRemoteLicense(action, code)!).RootElement;
        Assert.Equal("invalid_code", Licence("activate", "ANY-KEY").GetProperty("error").GetString());
        Assert.Equal("invalid_code", Licence("redeem", "ANY-KEY").GetProperty("error").GetString());
        Assert.False(Licence("deactivate", "").TryGetProperty("kind", out _));
        var status = Licence("refresh", "");
        Assert.Equal("FREE", status.GetProperty("kind").GetString());
        Assert.False(status.GetProperty("bound").GetBoolean());
        var update = await UpdateService.CheckForUpdatesAsync("stable", true);
        Assert.True(update is { IsSuccess: true, Release: null });
        Assert.Equal("", RalnoTixTransportBridge.GetTailscaleAddress());

        var settings = new NetworkOperationsSettings("https://coord.example", "https://relay.example", "key");
        Assert.NotEqual(0, RalnoTixTransportBridge.CheckNetworkOperations(settings with { RelayUrl = "relay" }));
        Assert.Equal(0, RalnoTixTransportBridge.SaveNetworkOperations(settings));
        Assert.Equal(settings, RalnoTixTransportBridge.LoadNetworkOperations());
    }

    // A target is checked by connecting to it from this machine: a local listener is a good LAN
    // path, a closed port a critical failure; with no phone there is no live session to check.
    [Fact]
    public async Task DiagnosisConnectsToTheTarget()
    {
        using var bridge = new RalnoTixTransportBridge("test");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var target = $"{IPAddress.Loopback}:{((IPEndPoint)listener.LocalEndpoint).Port}";
        var steps = new List<string>();
        async Task<LinkDiagReport> Diagnose(Func<Action<string>, bool> start)
        {
            var result = new TaskCompletionSource<string>();
            Assert.True(start(json => result.TrySetResult(json)));
            return JsonSerializer.Deserialize<LinkDiagReport>(await result.Task.WaitAsync(TimeSpan.FromSeconds(30)))!;
        }

        var good = await Diagnose(done => bridge.DiagnoseTarget(target, 39481, "123456", steps.Add, done));
        Assert.True(good.Ok);
        Assert.Equal("lan", good.LinkMode);
        Assert.Contains(LinkDiagnosticsService.Evaluate(good).Items, i => i.CategoryKey == "path" && i.Level == DiagHealthLevel.Good);
        Assert.Equal(["path", "handshake", "latency", "summary"], steps);
        listener.Stop();
        var refused = await Diagnose(done => bridge.DiagnoseTarget(target, 39481, null, _ => { }, done));
        Assert.False(refused.Ok);
        Assert.NotEmpty(refused.Error);
        Assert.Equal(DiagHealthLevel.Critical, LinkDiagnosticsService.Evaluate(refused).OverallLevel);
        var live = await Diagnose(done => bridge.DiagnoseActiveSession(_ => { }, done));
        Assert.False(live.Ok);
    }
}
