/*
 * Receives hook reports over a named pipe scoped to the current Windows session and forwards each
 * decoded line to a callback. The constructor first makes sure the hook executable at the
 * installer's path matches the bundled copy, and only then starts the background listen loop. That
 * loop creates one pipe instance, serves that client until it disconnects, and then creates the
 * next. Dispose cancels the loop and waits briefly for it to stop.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

/// <summary>
/// Owns the <c>RalnoTix.AgentHook.&lt;sessionId&gt;</c> named-pipe server and keeps the hook binary in sync.
/// Accepts connections, decodes one JSON payload per line and hands each payload to the callback.
/// </summary>
internal sealed class AgentHookPipeServer : IDisposable
{
    /// <summary>
    /// The callback runs on a thread-pool thread from the listen loop, so any UI work it does must
    /// be marshalled by the caller.
    /// </summary>
    private readonly Action<AgentHookRawPayload> _onPayload;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _loop;
    private bool _disposed;

    internal string SyncedBinaryPath { get; }

    internal AgentHookPipeServer(Action<AgentHookRawPayload> onPayload)
    {
        _onPayload = onPayload;
        // Adding the session id keeps servers in different logon sessions on separate pipes.
        _pipeName = $"RalnoTix.AgentHook.{System.Diagnostics.Process.GetCurrentProcess().SessionId}";
        SyncedBinaryPath = SyncHookBinary();
        _loop = Task.Run(() => ListenLoopAsync(_cts.Token));
    }

    /// <summary>
    /// The bundled copy is written over the installed one when the installed file is missing,
    /// differs in size, or is older. If the copy fails, the bundled path is returned instead, so
    /// hooks can still point at a file that exists.
    /// </summary>
    private static string SyncHookBinary()
    {
        var source = AgentHookInstaller.DefaultHookBinaryPath();
        var bundled = Path.Combine(AppContext.BaseDirectory, "tally-hook.exe");
        if (!File.Exists(bundled)) return source;
        try
        {
            var dir = Path.GetDirectoryName(source);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            if (!File.Exists(source) ||
                new FileInfo(bundled).Length != new FileInfo(source).Length ||
                File.GetLastWriteTimeUtc(bundled) > File.GetLastWriteTimeUtc(source))
                File.Copy(bundled, source, overwrite: true);
            return source;
        }
        catch { return bundled; }
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A fresh instance is made for each client. Because the next instance is created
                // only after this one closes, clients are served one after another.
                // CurrentUserOnly limits connections to the same user.
                var server = new NamedPipeServerStream(
                    _pipeName,
                    PipeDirection.In,
                    NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte,
                    PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                try
                {
                    await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                    // leaveOpen keeps the reader from closing the pipe, which is disposed in the
                    // finally block.
                    using var reader = new StreamReader(server, Encoding.UTF8, false, 4096, leaveOpen: true);
                    while (!ct.IsCancellationRequested)
                    {
                        var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                        if (line is null) break;
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // A malformed line, or an exception thrown by the callback, leaves this
                        // connection through the general catch below, and the rest of that
                        // client's lines are not read.
                        var raw = JsonSerializer.Deserialize<AgentHookRawPayload>(line);
                        if (raw is not null) _onPayload(raw);
                    }
                }
                finally
                {
                    await server.DisposeAsync();
                }
            }
            catch (OperationCanceledException) { break; }
            catch
            {
                // A short pause before re-creating the pipe stops repeated failures from spinning
                // the loop.
                await Task.Delay(150, ct).ConfigureAwait(false);
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        // The wait is bounded at 300 ms and its exceptions are ignored, so disposal does not hang
        // on a loop that is still finishing.
        try { _loop.Wait(TimeSpan.FromMilliseconds(300)); } catch { }
        _cts.Dispose();
    }
}
