/*
 * tally-hook: `tally-hook emit --agent <id> [--event E] [--phase P] [--title T] [--message M]`.
 * Reads the hook's JSON from standard input when there is any and sends one AgentHookRawPayload
 * line, with this process's parent chain, to the RalnoTix pipe of the current session. Agents that
 * expect JSON on stdout get "{}". It always exits 0, so an app that is not running never blocks
 * the agent.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using RalnoTix.Windows.Models;

if (args.FirstOrDefault() != "emit")
{
    Console.Error.WriteLine("usage: tally-hook emit --agent <id> [--event E] [--phase P] [--title T] [--message M]");
    return 0;
}
string? Option(string name) => Array.IndexOf(args, "--" + name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
var agent = Option("agent") ?? "custom";
var raw = Console.IsInputRedirected ? Console.In.ReadToEnd() : null;
var ancestors = new List<int>();
for (var pid = Ancestry.ParentOf(Environment.ProcessId); pid > 0 && ancestors.Count < 12 && !ancestors.Contains(pid); pid = Ancestry.ParentOf(pid)) ancestors.Add(pid);
var payload = new AgentHookRawPayload
{
    Agent = agent, Event = Option("event") ?? "", Phase = Option("phase"), Title = Option("title"), Message = Option("message"),
    RawJson = string.IsNullOrWhiteSpace(raw) ? null : raw, Cwd = Environment.CurrentDirectory,
    Pid = ancestors.FirstOrDefault(), AncestorPids = ancestors.Skip(1).ToArray(),
    TimestampMs = (ulong)DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
};
try
{
    using var pipe = new NamedPipeClientStream(".", $"RalnoTix.AgentHook.{Process.GetCurrentProcess().SessionId}", PipeDirection.Out, PipeOptions.CurrentUserOnly);
    pipe.Connect(1500);
    using var writer = new StreamWriter(pipe);
    writer.WriteLine(JsonSerializer.Serialize(payload));
}
catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException) { }
if (AgentKindExtensions.FromCliIdentifier(agent).ExpectsStdoutJson()) Console.Write("{}");
return 0;

static class Ancestry
{
    /// <summary>
    /// The parent process id, from the kernel's basic information on Windows and /proc elsewhere;
    /// 0 when it cannot be read.
    /// </summary>
    internal static int ParentOf(int pid)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                return int.Parse(File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1].Split(' ')[1]);
            using var process = Process.GetProcessById(pid);
            var info = new long[6];
            return NtQueryInformationProcess(process.Handle, 0, info, info.Length * 8, out _) == 0 ? (int)info[5] : 0;
        }
        catch (Exception) { return 0; }
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int infoClass, long[] info, int length, out int returned);
}
