/*
 * Starts a long-lived child process (runtime, script, --daemon) and exchanges one JSON value per
 * line over its redirected stdin and stdout, both UTF-8 without a BOM. Callers send with
 * WriteLineAsync and read replies with ReadLineAsync. Kill or Dispose ends the whole process tree,
 * after which IsAlive is false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

internal sealed class PiDaemonWorker : IDisposable
{
    internal readonly string DirectoryPath;
    readonly Process _process;
    readonly StreamWriter _input;
    readonly StreamReader _output;
    bool _disposed;

    internal bool IsAlive => !_disposed && !_process.HasExited;

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "Ownership moves to _input; Process disposes its standard streams.")]
    internal PiDaemonWorker(string directory, string runtime, string script)
    {
        DirectoryPath = directory;
        var startInfo = new ProcessStartInfo(runtime)
        {
            WorkingDirectory = directory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new System.Text.UTF8Encoding(false),
            StandardOutputEncoding = new System.Text.UTF8Encoding(false),
        };
        startInfo.ArgumentList.Add(script);
        startInfo.ArgumentList.Add("--daemon");
        // The child starts with an empty environment, except SystemRoot on Windows.
        startInfo.Environment.Clear();
        if (OperatingSystem.IsWindows())
            startInfo.Environment["SystemRoot"] = Environment.GetEnvironmentVariable("SystemRoot");
        _process = Process.Start(startInfo) ?? throw new InvalidOperationException("Pi 未能启动");
        // Stderr is read and discarded in the background so a full error pipe can't stall the
        // child.
        _process.StandardError.BaseStream.CopyToAsync(Stream.Null);
        _input = _process.StandardInput;
        _output = _process.StandardOutput;
    }

    internal async Task WriteLineAsync(object value, CancellationToken ct)
    {
        await _input.WriteLineAsync(JsonSerializer.Serialize(value).AsMemory(), ct).ConfigureAwait(false);
        // Flushing sends each line to the daemon at once rather than leaving it in the writer's
        // buffer.
        await _input.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Yields null once the daemon closes its stdout.
    /// </summary>
    internal Task<string?> ReadLineAsync(CancellationToken ct) => _output.ReadLineAsync(ct).AsTask();

    internal void Kill()
    {
        // The flag makes repeated Kill or Dispose calls no-ops. InvalidOperationException from a
        // process that has already exited is ignored.
        if (_disposed) return;
        _disposed = true;
        try { if (!_process.HasExited) _process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        _process.Dispose();
    }

    public void Dispose() => Kill();
}
