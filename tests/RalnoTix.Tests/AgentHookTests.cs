using System.IO.Pipes;
using System.Text;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using Xunit;

namespace RalnoTix.Tests;

public class AgentHookTests
{
    // The job: an agent CLI's hook writes one JSON line to the session pipe and the app receives
    // it as a normalized event, as App wires AgentHookPipeServer to AgentHookNormalizer.
    [Fact]
    public async Task HookLineOverThePipeBecomesANormalizedEvent()
    {
        var received = new TaskCompletionSource<AgentHookEvent?>();
        using var server = new AgentHookPipeServer(raw => received.TrySetResult(AgentHookNormalizer.Normalize(raw)));
        using var client = new NamedPipeClientStream(".", $"RalnoTix.AgentHook.{System.Diagnostics.Process.GetCurrentProcess().SessionId}", PipeDirection.Out);
        await client.ConnectAsync(5000);
        var line = """{"agent":"claude","event":"Notification","message":"Allow edit?","cwd":"/work/demo","pid":42}""" + "\n";
        await client.WriteAsync(Encoding.UTF8.GetBytes(line));
        await client.FlushAsync();

        var ev = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.NotNull(ev);
        Assert.Equal(AgentKind.ClaudeCode, ev.Agent);
        Assert.Equal("demo", ev.ProjectName);
        Assert.Equal(42, ev.Pid);
    }

    // The same path from the hook program the installer points agent CLIs at: its JSON from stdin
    // and its parent (the agent, here this test) reach the app.
    [Fact]
    public async Task HookProgramSendsStdinAndItsParentToThePipe()
    {
        var received = new TaskCompletionSource<AgentHookRawPayload>();
        using var server = new AgentHookPipeServer(raw => received.TrySetResult(raw));
        var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "hook", "tally-hook.dll"), "emit", "--agent", "cursor", "--event", "stop" })
            start.ArgumentList.Add(arg);
        using var hook = System.Diagnostics.Process.Start(start)!;
        await hook.StandardInput.WriteAsync("""{"conversation_id":"c1"}""");
        hook.StandardInput.Close();
        Assert.Equal("{}", await hook.StandardOutput.ReadToEndAsync());

        var raw = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(Environment.ProcessId, raw.Pid);
        Assert.Equal("c1", AgentHookNormalizer.Normalize(raw)!.SessionId);
    }

    [Fact]
    public void ClaudeStopThatKeepsRunningIsDroppedAndAnExplicitPhaseWins()
    {
        Assert.Null(AgentHookNormalizer.Normalize(new AgentHookRawPayload { Agent = "claude", Event = "Stop", RawJson = """{"stop_hook_active":true}""" }));
        Assert.NotNull(AgentHookNormalizer.Normalize(new AgentHookRawPayload { Agent = "claude", Event = "Stop", RawJson = """{"stop_hook_active":"true"}""" }));
        Assert.Equal(AgentHookPhase.Completed, AgentHookNormalizer.Normalize(new AgentHookRawPayload { Event = "notification", Phase = "done" })!.Phase);
    }

    // Enabling a hook writes the emit command into the agent's config, and removing it leaves the
    // user's own hooks in place.
    [Fact]
    public void InstallerAddsAndRemovesOnlyItsOwnHook()
    {
        var home = Directory.CreateTempSubdirectory().FullName;
        var installer = new AgentHookInstaller(home, "/opt/tally-hook.exe");
        Assert.Equal(AgentInstallStatus.NotDetected, installer.DetectStatus(AgentKind.ClaudeCode));
        var config = Path.Combine(home, ".claude", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        File.WriteAllText(config, """{"hooks":{"Stop":[{"hooks":[{"type":"command","command":"notify-send done"}]}]},"theme":"dark"}""");

        installer.Install(AgentKind.ClaudeCode);
        Assert.Equal(AgentInstallStatus.Installed, installer.DetectStatus(AgentKind.ClaudeCode));
        Assert.Equal(AgentInstallStatus.NeedsUpdate, new AgentHookInstaller(home, "/new/tally-hook.exe").DetectStatus(AgentKind.ClaudeCode));

        installer.Uninstall(AgentKind.ClaudeCode);
        var text = File.ReadAllText(config);
        Assert.DoesNotContain("tally-hook", text);
        Assert.Contains("notify-send done", text);
        Assert.Contains("dark", text);
    }
}
