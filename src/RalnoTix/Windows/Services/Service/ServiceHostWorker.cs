/*
 * Runs the service-side host. Start builds the settings and secret stores, the watch and listen
 * engines and the remote host controller, then starts a background task that checks for updates
 * and serves a named pipe. Each pipe connection carries one JSON line with a "cmd" property, and
 * HandlePipeCommand answers with one JSON line, usually a status snapshot. A required-update flag
 * comes from the stored update requirement. While it is set, the remote host is stopped and most
 * commands are refused. Stop cancels the shared token, waits briefly for the loop, then disposes
 * the controller and engines.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalnoTix.Windows.Bridge;

namespace RalnoTix.Windows.Services.Service;

public sealed class ServiceHostWorker : IDisposable
{
    /// <summary>
    /// Shared by the update check and the pipe loop; Stop cancels it to end both.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    
    private SettingsStore?    _settings;
    private DpapiSecretStore? _secrets;
    private WatchEngine?      _watchEngine;
    private ListenEngine?     _listenEngine;
    
    private RemoteHostController? _remoteHost;
    private Task?                   _pipeLoopTask;
    /// <summary>
    /// Written only by RefreshUpdateGate and read by HandlePipeCommand to refuse commands while an
    /// update is required.
    /// </summary>
    private bool                    _requiredUpdate;

    /// <summary>
    /// The OS allows up to this many instances of the pipe, but the loop awaits each client before
    /// creating the next, so it holds one instance at a time.
    /// </summary>
    private const int MaxPipeServerInstances = 4;

    public void Start()
    {
        // Set before anything else so that ResolveSettingsDirectory and ResolveTransportDataDir,
        // when called later in this process, prefer the shared ProgramData folder.
        ServicePathsAndConfig.IsRunningAsServiceProcess = true;

        _settings = new SettingsStore();
        _secrets  = new DpapiSecretStore();
        
        _watchEngine = new WatchEngine(_settings, _secrets);
        _listenEngine = new ListenEngine(_settings, _secrets);
        _watchEngine.BindListen(_listenEngine);
        // When the watch engine raises PinClosed, the listen engine forgets that pin.
        _watchEngine.PinClosed += _listenEngine.ForgetClosedPin;
        
        _remoteHost = new RemoteHostController(_settings, _watchEngine, _listenEngine);

        // Runs off the calling thread so Start returns at once; the task is kept so Stop can wait
        // on it.
        _pipeLoopTask = Task.Run(()=>CheckForUpdateAndRunAsync(_cts.Token), _cts.Token);
    }
    private async Task CheckForUpdateAndRunAsync(CancellationToken ct)
    {
        // The update check finishes before the pipe serves anything, so no command is handled
        // before the gate is first computed; a missing settings store passes a null channel.
        var updateResult = await UpdateService.CheckForUpdatesAsync(_settings?.Current.UpdateChannel, false).ConfigureAwait(false);
        if (ct.IsCancellationRequested) return;
        if (updateResult.IsSuccess) {
            // A successful check whose release has a MinimumVersion stores that release as
            // required; a successful check without one stores null and clears the requirement; a
            // failed check leaves the stored value as it was.
            UpdateService.SaveRequiredUpdate(updateResult.Release?.MinimumVersion != null ? updateResult.Release : null);
        }
        // The gate is read back from the stored value rather than from updateResult, so a
        // requirement saved earlier still applies after a failed check.
        RefreshUpdateGate();
        await RunPipeServerLoopAsync(ct).ConfigureAwait(false);
    }
    private void RefreshUpdateGate()
    {
        // Each refresh stops the host while an update is required and starts it otherwise.
        _requiredUpdate = UpdateService.LoadRequiredUpdate() is not null;
        if (_requiredUpdate) _remoteHost?.StopHost();
        else _remoteHost?.StartHost();
    }
    private async Task RunPipeServerLoopAsync(CancellationToken ct)
    {
        // The ACL is built once and reused for every pipe instance the loop creates.
        PipeSecurity security = BuildPipeSecurity();

        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var server = NamedPipeServerStreamAcl.Create(ServicePathsAndConfig.PipeName,PipeDirection.InOut,MaxPipeServerInstances,PipeTransmissionMode.Message,PipeOptions.Asynchronous,0,0,security,HandleInheritability.None,0
                );
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);

                // leaveOpen keeps the pipe usable for the reply after the reader is disposed; BOM
                // detection is off because the client sends plain UTF-8.
                using var reader = new StreamReader(server, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: false, -1, leaveOpen: true);
                // Only the first line is read; a client that disconnects without sending yields
                // null, which becomes "{}" and is answered as a status request.
                string? line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                
                string response = HandlePipeCommand(line ?? "{}");
                // The trailing newline ends the reply for the client's ReadLineAsync in
                // SendPipeCommandAsync.
                byte[] outBytes = System.Text.Encoding.UTF8.GetBytes(response + "\n");
                await server.WriteAsync(outBytes, ct).ConfigureAwait(false);
                await server.FlushAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) 
            { 
                // Cancellation from Stop, whether it arrives while waiting, reading or writing,
                // ends the loop.
                break; 
            }
            catch
            {
                // Any other failure, such as a client dropping mid-exchange, waits 350 ms before
                // the next instance so a persistent error does not spin; cancellation during the
                // wait exits.
                try { await Task.Delay(350, ct).ConfigureAwait(false); }
                catch { break; }
            }
        }
    }
    /// <summary>
    /// Malformed JSON, a missing "cmd" or a null value all fall back to "status". For example,
    /// {"cmd":"rotate_pin"} reloads connection modes, rotates the PIN, flushes settings and returns
    /// the status object.
    /// </summary>
    private string HandlePipeCommand(string rawJson)
    {
        string cmd = "status";
        try
        {
            using var doc = JsonDocument.Parse(rawJson);
            if (doc.RootElement.TryGetProperty("cmd", out var cmdEl))
                cmd = cmdEl.GetString() ?? "status";
        }
        catch { }

        // "update_gate_changed" is always handled, even while gated, so a client can lift the
        // gate; it then matches no case below and returns status. While gated, only "status" and
        // "diagnostic_log" get through.
        if (cmd == "update_gate_changed") RefreshUpdateGate();
        else if (_requiredUpdate && cmd is not ("status" or "diagnostic_log")) return JsonSerializer.Serialize(new { ok = false, requiresUpdate = true });

        // Commands with no case here, including unknown ones, fall through to the status reply.
        switch (cmd)
        {
            case "diagnostic_log":
                // Answers with a bare JSON array rather than the status object; the array is empty
                // when there is no controller.
                string[] lines = _remoteHost?.ConnectionLogSnapshot() ?? System.Array.Empty<string>();
                return JsonSerializer.Serialize(lines);

            case "send_sas":
                int rc = WinMediaBridge.dp_win_send_sas();
                // ok is true only for a native return of 0, and the raw code is echoed back.
                return JsonSerializer.Serialize(new { ok = rc == 0, rc = rc });

            case "rotate_pin":
                // Modes are reloaded before rotating so the controller sees the current file;
                // Flush then persists the change.
                _settings?.ReloadConnectionModes();
                _remoteHost?.RotatePin();
                _settings?.Flush();
                break;

            case "connection_modes_changed":
                _settings?.ReloadConnectionModes();
                // Stopping and then starting the host applies the reloaded connection modes.
                _remoteHost?.StopHost();
                _remoteHost?.StartHost();
                break;

            case "start_host":
                _settings?.ReloadConnectionModes();
                _remoteHost?.ResumeAccess();
                break;

            case "stop_host":
                _remoteHost?.PauseAccess();
                break;
        }

        // Status snapshot: a missing controller or settings store yields false, empty strings,
        // port 0 and "—" for the formatted code.
        return JsonSerializer.Serialize(new  {
            ok = true,
            requiresUpdate = _requiredUpdate,
            allowRalnoTixNetwork = _settings?.Current.AllowRalnoTixNetwork == true,
            allowTailscale = _settings?.Current.AllowTailscale == true,
            isRunning = _remoteHost?.IsRunning == true,
            isClientConnected = _remoteHost?.IsClientConnected == true,
            access = _remoteHost?.AccessState ?? default,
            fingerprint = _remoteHost?.PairingFingerprint ?? string.Empty,
            deviceId = _remoteHost?.DeviceId ?? string.Empty,
            deviceCode = _remoteHost?.DeviceCode ?? string.Empty,
            formattedCode = _remoteHost?.FormattedCode ?? "—",
            boundPort = _remoteHost?.BoundPort ?? 0,
            lanIp = _remoteHost?.LanIp ?? string.Empty,
            status = _remoteHost?.StatusText ?? string.Empty,
        });
    }
    /// <summary>
    /// SYSTEM and Administrators get full control and authenticated users get read/write, so a
    /// non-elevated client can connect; no other identity gets a rule.
    /// </summary>
    private static PipeSecurity BuildPipeSecurity()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        return security;
    }

    public void Stop()
    {
        // Cancelling first releases the pipe wait and any delay. The wait is capped at 1500 ms,
        // and exceptions from the task are swallowed. Disposal then runs in reverse order of
        // creation.
        _cts.Cancel();
        try { _pipeLoopTask?.Wait(millisecondsTimeout: 1500); } catch { }
        _remoteHost?.Dispose();
        _listenEngine?.Dispose();
        _watchEngine?.Dispose();
    }

    public void Dispose()
    {
        Stop();
        // Called after Stop because Stop still uses the token source.
        _cts.Dispose();
    }
}
