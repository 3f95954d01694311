/*
 * Runs the licence, remote-access and pairing parts of the main window, plus section navigation
 * and the pin buttons. Remote details come from one of two sources. When the background service is
 * running, its status is read over pipe commands and cached in _servicePairing and _serviceAccess.
 * Otherwise the in-process _remoteHost supplies the port, code, PIN and access state.
 * RefreshPairingDetailsAsync fills the cache, then RefreshRemoteView (or only RefreshAccessNotice
 * when the remote panel is hidden) redraws labels and the QR image, while SetRemoteAccessAsync
 * bumps _accessRevision and sets _accessChangePending so a status read already in flight cannot
 * overwrite a pause or resume.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RalnoTix.Windows.Bridge;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using RalnoTix.Windows.Services.Service;
using RalnoTix.Windows.UI.Controls;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Sends the action and code to the transport bridge off the UI thread, then fills the licence
    /// labels from the JSON reply. Only one request runs at a time: a call made while another is
    /// loading returns at once and is not queued.
    /// </summary>
    private async Task RequestLicenseAsync(string action, string code = "")
    {
        if (_licenseLoading)
        {
            return;
        }

        _licenseLoading = true;
        // Sets the next automatic refresh one minute ahead, whether this request succeeds or
        // fails, so RefreshPairingDetailsAsync does not start another licence request within that
        // minute.
        _nextLicenseRefresh = DateTime.UtcNow.AddMinutes(1);
        LicensePanel.IsEnabled = false;
        var tr = L10nService.Instance;
        try
        {
            // A null reply becomes "{}", which has neither "kind" nor "error" and so shows the
            // unavailable message.
            using var document = JsonDocument.Parse(
                await Task.Run(() => RalnoTixTransportBridge.RequestRemoteLicense(action, code))
                ?? "{}");
            var root = document.RootElement;
            // 失败时宿主会回 {"error":...}；必须把该码映射为可读提示。
            if (!root.TryGetProperty("kind", out var kind))
            {
                var error = root.TryGetProperty("error", out var errorProperty)
                    ? errorProperty.GetString() : null;
                // Three error codes share the invalid-code message; a missing or unknown error
                // gives the unavailable message.
                LicenseFeedback.Text = error switch
                {
                    "device_limit" => tr["license.limit"],
                    "revoked" => tr["license.revoked"],
                    "invalid_code" or "already_redeemed" or "unbind_first" => tr["license.invalid"],
                    _ => tr["license.unavailable"],
                };
                return;
            }

            var tier = kind.GetString()!;
            // Defaults used when the reply has no "offer". The price is divided by 100 and shown
            // with two decimals, so 990 shows as 9.90.
            var trialDays = 14;
            var priceFen = 990;
            var free = false;
            if (root.TryGetProperty("offer", out var offer))
            {
                trialDays = offer.GetProperty("trial_days").GetInt32();
                priceFen = offer.GetProperty("price_fen").GetInt32();
                free = offer.GetProperty("free").GetBoolean();
            }
            // The FREE tier shows no summary; other tiers show either the free-offer text or the
            // trial and price.
            LicenseSummary.Text = tier == "FREE"
                ? ""
                : free
                ? tr["license.free"]
                : tr.Format("license.summary", trialDays, (priceFen / 100m).ToString("F2"));
            _licenseReady = true;
            _licenseBound = root.GetProperty("bound").GetBoolean();
            // The status key comes from the lowercased tier, so "FOUNDER" reads "license.founder".
            var status = tr["license." + tier.ToLowerInvariant()];
            // A numeric founder value is zero-padded to three digits (7 becomes " #007"); any
            // other value kind adds nothing.
            if (root.GetProperty("founder").ValueKind == JsonValueKind.Number)
            {
                status += $" #{root.GetProperty("founder").GetInt32():D3}";
            }
            // until_ms is Unix milliseconds; 0 or less shows no end date, otherwise the local time
            // is shown in short "g" format.
            var until = root.GetProperty("until_ms").GetInt64();
            if (until > 0)
            {
                status += " · " + DateTimeOffset.FromUnixTimeMilliseconds(until).LocalDateTime.ToString("g");
            }
            if (_licenseBound)
            {
                // Seat use is shown against a fixed 2, for example " · 1/2".
                status += $" · {root.GetProperty("seats").GetInt32()}/2";
            }
            LicenseStatus.Text = status;
            LicenseFeedback.Text = "";
            LicenseUnbind.Visibility = _licenseBound ? Visibility.Visible : Visibility.Collapsed;
            LicenseSubmit.Content = tr[_licenseBound ? "license.redeem" : "license.activate"];
            // These three tiers hide the code box, submit and shop buttons; every other tier shows
            // them.
            var entitled = tier is "FOUNDER" or "INTERNAL" or "REVOKED";
            LicenseCode.Visibility = LicenseSubmit.Visibility = LicenseShop.Visibility =
                entitled ? Visibility.Collapsed : Visibility.Visible;
            // Background refreshes keep any code being typed; every other action clears the box.
            if (action != "refresh")
            {
                LicenseCode.Clear();
            }
            // Submit is enabled only while the code box holds non-whitespace text, so it is
            // disabled right after a clear.
            LicenseSubmit.IsEnabled = !string.IsNullOrWhiteSpace(LicenseCode.Password);
        }
        catch (JsonException)
        {
            LicenseFeedback.Text = tr["license.unavailable"];
        }
        finally
        {
            _licenseLoading = false;
            LicensePanel.IsEnabled = true;
        }
    }

    /// <summary>
    /// Stops the pairing timer only when the remote panel is hidden or the window minimized and the
    /// service is not installed, so with the service installed the timer keeps running while
    /// hidden. Starting a stopped timer also fires one immediate licence and pairing refresh; a
    /// running timer is left alone.
    /// </summary>
    private void SyncPairingRefresh()
    {
        if ((!RemotePanel.IsVisible || WindowState == WindowState.Minimized)
            && WindowsServiceManager.QueryStatus() == RalnoTixServiceStatus.NotInstalled)
        {
            _pairingRefreshTimer.Stop();
            return;
        }

        if (_pairingRefreshTimer.IsEnabled)
        {
            return;
        }

        _pairingRefreshTimer.Start();
        _ = RequestLicenseAsync("refresh");
        _ = RefreshPairingDetailsAsync();
    }

    private async Task RefreshPairingDetailsAsync()
    {
        // The licence refresh rides on this call but only after the minute set in
        // RequestLicenseAsync has passed.
        if (DateTime.UtcNow >= _nextLicenseRefresh)
        {
            _ = RequestLicenseAsync("refresh");
        }

        // 连接设置暂存以前不覆盖服务端状态，重复调用保持幂等
        if (_servicePairingLoading || _connectionModesSaving || _accessChangePending)
        {
            return;
        }

        _servicePairingLoading = true;
        // If SetRemoteAccessAsync runs during the await below, the revision changes and this reply
        // is dropped.
        var revision = _accessRevision;
        try
        {
            // Cleared first so every failure path leaves the view on the in-process host's values.
            _servicePairing = null;
            if (WindowsServiceManager.QueryStatus() == RalnoTixServiceStatus.Running)
            {
                // The token cancels after 3 seconds, while the command's own timeout is 2.5
                // seconds.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                
                var response = await WindowsServiceManager.SendPipeCommandAsync(
                    """{"cmd":"status"}""",
                    timeoutMs: 2500, 
                    ct: timeout.Token);
                    
                // Returning here still runs finally, which clears the loading flag and redraws.
                if (revision != _accessRevision) return;
                
                // A null or empty reply leaves _servicePairing null and _serviceAccess unchanged.
                if (!string.IsNullOrEmpty(response))
                {
                    using var document = JsonDocument.Parse(response);
                    var state = document.RootElement;
                    _serviceAccess = ReadAccess(state);
                    // A service that reports not running yields no pairing, but its access state
                    // is still kept. deviceCode, formattedCode and boundPort must be present; the
                    // other fields default to "".
                    if (state.GetProperty("isRunning").GetBoolean())
                    {
                        _servicePairing = new ServicePairingState(
                            state.TryGetProperty("deviceId", out var deviceId)
                                ? deviceId.GetString() ?? "" : "",
                            state.TryGetProperty("fingerprint", out var fingerprint)
                                ? fingerprint.GetString() ?? "" : "",
                            state.GetProperty("deviceCode").GetString() ?? "",
                            state.GetProperty("formattedCode").GetString() ?? "—",
                            state.GetProperty("boundPort").GetUInt16(),
                            state.TryGetProperty("lanIp", out var lanIp)
                                ? lanIp.GetString() ?? "" : "");
                        if (RemotePanel.IsVisible)
                        {
                            // While the remote panel is visible, the stored PIN is copied into
                            // SavedAccessPin, which RefreshRemoteView shows for service pairing;
                            // an empty stored PIN keeps the old saved one.
                            var installPin = _settings.ReadStoredAccessPin();
                            if (!string.IsNullOrEmpty(installPin))
                            {
                                _settings.Current.SavedAccessPin = installPin;
                            }
                        }
                    }
                }
            }
            else
            {
                // With the service not running, RefreshAccessNotice falls back to
                // _remoteHost.AccessState.
                _serviceAccess = null;
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            _servicePairing = null;
        }
        finally
        {
            _servicePairingLoading = false;
            // A full redraw already includes RefreshAccessNotice, so only one of the two is
            // needed.
            if (RemotePanel.IsVisible)
            {
                RefreshRemoteView();
            }
            else
            {
                RefreshAccessNotice();
            }
        }
    }

    /// <summary>
    /// Prefers an "access" object deserialized into RemoteAccessState. A reply with only
    /// "isClientConnected" gets a state holding just that flag, and a reply with neither gives
    /// null, which SetRemoteAccessAsync treats as failure.
    /// </summary>
    private static RemoteAccessState? ReadAccess(JsonElement state)
    {
        if (state.TryGetProperty("access", out var access))
        {
            return JsonSerializer.Deserialize<RemoteAccessState>(access);
        }

        // 服务回退旧握手契约时仍保持连接入口可用
        return state.TryGetProperty("isClientConnected", out var connected)
            ? new RemoteAccessState(connected.GetBoolean(), "", null, false, false, false)
            : null;
    }

    /// <summary>
    /// Service state wins over the in-process host. One RemoteAccessWindow is created on the first
    /// connection and reused after that, and its stop request pauses access. The state is returned
    /// so RefreshRemoteView can reuse it.
    /// </summary>
    private RemoteAccessState RefreshAccessNotice()
    {
        var access = _serviceAccess ?? _remoteHost.AccessState;
        AccessPausedPanel.Visibility = access.Paused ? Visibility.Visible : Visibility.Collapsed;
        if (access.Connected)
        {
            if (_accessWindow is null)
            {
                _accessWindow = new RemoteAccessWindow();
                _accessWindow.StopRequested += () => _ = SetRemoteAccessAsync(false);
            }
            _accessWindow.Present(access);
        }
        else
        {
            _accessWindow?.Hide();
        }

        return access;
    }

    private async Task SetRemoteAccessAsync(bool enabled)
    {
        if (_accessChangePending)
        {
            return;
        }

        // Bumped before anything else, even on the in-process route, so a status read in flight
        // discards its result.
        _accessRevision++;
        // The service route is used when the last status read produced an access state; otherwise
        // the in-process host is changed directly.
        if (_serviceAccess is not null)
        {
            _accessChangePending = true;
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                using var response = JsonDocument.Parse(await WindowsServiceManager.SendPipeCommandAsync(
                    enabled ? """{"cmd":"start_host"}""" : """{"cmd":"stop_host"}""",
                    timeoutMs: 2500,
                    ct: timeout.Token) ?? "{}");
                var access = ReadAccess(response.RootElement);
                // The reply must match the request: stopping must leave no client connected, and
                // starting must leave access unpaused. Otherwise the cached state is kept and the
                // error is shown.
                if (access is null || (!enabled && access.Connected) || (enabled && access.Paused))
                {
                    ShowAccessError();
                    return;
                }

                _serviceAccess = access;
                // Clearing the pairing makes the view use the in-process values until the next
                // status read fills it again.
                _servicePairing = null;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
                // Error paths return before RefreshRemoteView, so the view is not redrawn.
                ShowAccessError();
                return;
            }
            finally
            {
                _accessChangePending = false;
            }
        }
        else if (enabled)
        {
            _remoteHost.ResumeAccess();
        }
        else
        {
            _remoteHost.PauseAccess();
        }

        RefreshRemoteView();
    }

    private static void ShowAccessError()
    {
        MessageBox.Show(L10nService.Instance["remote.access.change_failed"],
            "Tally", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private async void OnResumeRemoteAccess(object sender, RoutedEventArgs e)
    {
        await SetRemoteAccessAsync(true);
    }

    private void RefreshRemoteView()
    {
        // The access notice is updated even when the window is hidden or minimized; everything
        // below is skipped then.
        var access = RefreshAccessNotice();
        if (!IsVisible || WindowState == WindowState.Minimized)
        {
            return;
        }

        var ralnoTixNet = _settings.Current.AllowRalnoTixNetwork;
        var tailscaleEnabled = _settings.Current.AllowTailscale;
        var tailscaleAddress = RalnoTixTransportBridge.GetTailscaleAddress();
        // Each value comes from the service pairing when present, otherwise from the in-process
        // host.
        var port = _servicePairing?.Port ?? _remoteHost.BoundPort;
        var deviceCode = _servicePairing?.Code ?? _remoteHost.DeviceCode;
        var accessPin = _servicePairing is not null ? _settings.Current.SavedAccessPin : _remoteHost.AccessPin;
        var formatted = _servicePairing?.FormattedCode ?? _remoteHost.FormattedCode;
        // An address containing ':' (IPv6) is bracketed so a port can follow, e.g. "fd7a::1"
        // becomes "[fd7a::1]:39481" when no port is bound.
        var reachableHost = tailscaleAddress.Contains(':')
            ? $"[{tailscaleAddress}]"
            : tailscaleAddress;
        var tr = L10nService.Instance;
        SidebarHostStatusText.Text = access.Paused ? tr["remote.access.paused"]
            : _servicePairing is not null
            ? tr.Format("settings.remote.service_started", port)
            : _remoteHost.StatusText;
        TailscaleAddressText.Text = tailscaleAddress.Length > 0
            ? $"{reachableHost}:{(port > 0 ? port : RemoteHostController.PreferredPort)}"
            : tr["connection.tailscale_missing"];
        RalnoTixNetworkCheck.IsEnabled = !_connectionModesSaving;
        // The Tailscale checkbox can always be turned off, but it can be turned on only once an
        // address is known.
        TailscaleCheck.IsEnabled = !_connectionModesSaving &&
                                   (tailscaleEnabled || tailscaleAddress.Length > 0);
        DeviceCodeText.Text = ralnoTixNet ? formatted : "—";
        // Shows the placeholder when no port is bound or no PIN is known.
        AccessPinText.Text = port > 0 && accessPin.Length > 0 ? accessPin : "------";
        QrModeWebBtn.Visibility = ralnoTixNet ? Visibility.Visible : Visibility.Collapsed;
        CopyWebLinkBtn.Visibility = QrModeWebBtn.Visibility;
        // Web QR mode exists only with the network option on, so turning that option off forces
        // app mode.
        if (!ralnoTixNet)
        {
            _qrModeWeb = false;
        }
        // Sets the default hint, which the lines below may overwrite.
        UpdateQrModeHint();
        LinkDiagnosticsPanel.UpdateConnectionState();
        PrivacyCurtainBtn.Content = _remoteHost.IsPrivacyCurtainActive
            ? tr["settings.remote.privacy_exit"]
            : tr["settings.remote.privacy_btn"];

        // Web mode builds a direct URL with the code and PIN, but only once a port is bound; app
        // mode builds the pairing URI. An empty payload hides the QR frame.
        var qrPayload = _qrModeWeb
            ? port > 0 ? RemoteHostController.BuildWebDirectUrl(deviceCode, accessPin) : ""
            : RemoteHostController.BuildPairingUri(
                _servicePairing?.DeviceId ?? _remoteHost.DeviceId,
                _servicePairing?.Fingerprint ?? _remoteHost.PairingFingerprint,
                deviceCode, accessPin,
                _servicePairing?.Lan ?? _remoteHost.LanIp,
                tailscaleAddress, port, ralnoTixNet, tailscaleEnabled);
        PairingQrFrame.Visibility = qrPayload.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (qrPayload.Length == 0)
        {
            QrHintLabel.Text = access.Paused ? tr["remote.access.paused"]
                : !ralnoTixNet && (!tailscaleEnabled || tailscaleAddress.Length == 0)
                ? tr["connection.no_modes"] : tr["connection.qr_waiting"];
            PairingQrImage.Source = null;
            _lastQrPayloadRendered = null;
        }
        else if (_lastQrPayloadRendered != qrPayload || PairingQrImage.Source is null)
        {
            PairingQrImage.Source = _remoteHost.GenerateQrBitmap(qrPayload);
            _lastQrPayloadRendered = qrPayload;
        }

        // When both routes are usable in app mode, this hint replaces the one from
        // UpdateQrModeHint.
        if (!_qrModeWeb && qrPayload.Length > 0 && ralnoTixNet && tailscaleEnabled && tailscaleAddress.Length > 0)
        {
            QrHintLabel.Text = tr["connection.qr_both"];
        }
    }

    /// <summary>
    /// Ten clicks, each within 2 seconds of the previous one, open the network operations window. A
    /// gap of 2 seconds or more resets the count, so that click counts as the first. A dialog
    /// result of true switches to the remote section.
    /// </summary>
    private void OnVersionClicked(object sender, RoutedEventArgs e)
    {
        var now = Environment.TickCount64;
        if (now - _lastVersionClick >= 2000) _versionClicks = 0;
        _lastVersionClick = now;
        if (++_versionClicks < 10) return;
        _versionClicks = 0;
        var logDialog = new NetworkOperationsWindow(BuildDiagnosticLogAsync) { Owner = this };
        if (logDialog.ShowDialog() == true)
        {
            SwitchSection("remote");
        }
    }

    /// <summary>
    /// Header lines give the version, a UTC ISO timestamp, whether a host is running (service port
    /// above 0 or in-process), the service status and link metrics. The host's connection log
    /// follows, then the service log when the service runs. The service log must be a JSON array of
    /// strings; a null reply or bad JSON adds one unavailable marker. The text ends with a newline.
    /// </summary>
    private async Task<string> BuildDiagnosticLogAsync()
    {
        var serviceStatus = WindowsServiceManager.QueryStatus();
        var lines = new List<string>
        {
            $"Tally {UpdateService.GetCurrentVersion()} · Windows {Environment.OSVersion.Version}",
            DateTimeOffset.UtcNow.ToString("O"),
            $"host_running={_servicePairing is { Port: > 0 } || _remoteHost.IsRunning}",
            $"service={serviceStatus}",
            LinkDiagnosticsPanel.ExportMetrics()
        };
        lines.AddRange(_remoteHost.ConnectionLogSnapshot());
        if (serviceStatus == RalnoTixServiceStatus.Running)
        {
            var serviceLog = await WindowsServiceManager.SendPipeCommandAsync("""{"cmd":"diagnostic_log"}""");
            if (serviceLog != null)
            {
                try
                {
                    lines.AddRange(JsonSerializer.Deserialize<string[]>(serviceLog) ?? []);
                }
                catch (JsonException)
                {
                    lines.Add("background_service_log=unavailable");
                }
            }
            else
            {
                lines.Add("background_service_log=unavailable");
            }
        }

        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    /// <summary>
    /// Each panel is visible only when its name matches, so an unknown name hides all four. The
    /// remote section starts the in-process host only when neither it nor the service is running.
    /// </summary>
    private void SwitchSection(string section)
    {
        BotsPanel.Visibility = section == "bots" ? Visibility.Visible : Visibility.Collapsed;
        if (section == "bots")
        {
            RefreshBots();
            RefreshShortcutRail();
        }
        PinsPanel.Visibility = section == "pins" ? Visibility.Visible : Visibility.Collapsed;
        RemotePanel.Visibility = section == "remote" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPanel.Visibility = section == "settings" ? Visibility.Visible : Visibility.Collapsed;

        if (section == "settings")
        {
            RefreshListenView();
        }

        if (section == "pins")
        {
            // Started without awaiting.
            RefreshCandidateWindowsAsync();
        }
        else if (section == "remote" && !_remoteHost.IsRunning &&
            WindowsServiceManager.QueryStatus() != RalnoTixServiceStatus.Running)
        {
            _remoteHost.StartHost();
        }

        // 更新激活状态样式
        foreach (var btn in new[] { NavBotsBtn, NavRemoteBtn, NavSettingsBtn })
        {
            var isActive = string.Equals(btn.Tag?.ToString(), section, StringComparison.OrdinalIgnoreCase);
            RalnoTix.Windows.UI.Styles.FluidAttachedProps.SetIsActive(btn, isActive);
        }
    }

    private void OpenFloatingWindowFor(PinSession session)
    {
        // Passes null as the mode, unlike the pop-out handler, which asks for Floating.
        _pinManager.ShowSession(session, null);
    }

    private void OnNavClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string section)
        {
            SwitchSection(section);
        }
    }

    private void OnRefreshWindowsClicked(object sender, RoutedEventArgs e)
    {
        RefreshCandidateWindowsAsync();
    }

    private void OnOpenVisualPickerClicked(object sender, RoutedEventArgs e)
    {
        OpenVisualPicker();
    }

    private void OnToggleClotheslineClicked(object sender, RoutedEventArgs e)
    {
        _pinManager.ToggleClothesline();
    }

    private void OnShowAllPinsClicked(object sender, RoutedEventArgs e)
    {
        _pinManager.ShowAllFloating();
    }

    private void OnHideAllPinsClicked(object sender, RoutedEventArgs e)
    {
        _pinManager.HideAllFloating();
    }

    private void OnPinCandidateClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is CandidateWindowInfo candidate)
        {
            // Creates a watch session from the candidate's window id, app name, title and bundle
            // id, then shows it in the manager's default mode.
            var session = _watchEngine.PinWindow(candidate.WindowId, candidate.AppName, candidate.Title, candidate.BundleId);
            _pinManager.ShowSession(session);
        }
    }

    private void OnPopoutPinClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string id)
        {
            // An id with no session is ignored.
            var session = _watchEngine.FindSession(id);
            if (session != null)
            {
                _pinManager.ShowSession(session, PinDisplayMode.Floating);
            }
        }
    }

    private void OnClosePinClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string id)
        {
            _pinManager.ClosePin(id);
        }
    }

    private void OnMarkAllReadClicked(object sender, RoutedEventArgs e)
    {
        _watchEngine.MarkAllAlertsRead();
    }

    /// <summary>
    /// The hint reads the port from the service pairing when present, otherwise from the
    /// in-process host, and falls back to 39481 when it is 0.
    /// </summary>
    private void UpdateQrModeHint()
    {
        RalnoTix.Windows.UI.Styles.FluidAttachedProps.SetIsActive(QrModeAppBtn, !_qrModeWeb);
        RalnoTix.Windows.UI.Styles.FluidAttachedProps.SetIsActive(QrModeWebBtn, _qrModeWeb);
        QrHintLabel.Text = _qrModeWeb
            ? L10nService.Instance["settings.remote.web_qr_hint"]
            : L10nService.Instance.Format("settings.remote.qr_hint", (_servicePairing?.Port ?? _remoteHost.BoundPort) is > 0 and var port ? port : RemoteHostController.PreferredPort);
    }

    private void OnQrModeAppClicked(object sender, RoutedEventArgs e)
    {
        // A click on the mode already active does nothing; otherwise the view is redrawn.
        if (!_qrModeWeb) return;
        _qrModeWeb = false;
        RefreshRemoteView();
    }

    private void OnQrModeWebClicked(object sender, RoutedEventArgs e)
    {
        if (_qrModeWeb) return;
        _qrModeWeb = true;
        RefreshRemoteView();
    }

    private void OnCopyDeviceCodeClicked(object sender, RoutedEventArgs e)
    {
        var deviceCode = _servicePairing?.Code ?? _remoteHost.DeviceCode;
        // Copies nothing when the network option is off or no code is known.
        if (_settings.Current.AllowRalnoTixNetwork && !string.IsNullOrEmpty(deviceCode))
        {
            Clipboard.SetText(deviceCode);
        }
    }

    private void OnCopyWebLinkClicked(object sender, RoutedEventArgs e)
    {
        if (!_settings.Current.AllowRalnoTixNetwork) return;
        // The copied link carries only the device code, while the web QR also includes the PIN; an
        // empty link is not copied.
        var link = RemoteHostController.BuildWebDirectUrl(_servicePairing?.Code ?? _remoteHost.DeviceCode);
        if (!string.IsNullOrEmpty(link))
        {
            Clipboard.SetText(link);
        }
    }

    private void OnRevokePhones(object sender, RoutedEventArgs e)
    {
        // The prompt defaults to No; any exception from revoking shows the generic access error.
        if (MessageBox.Show(this, "撤销所有手机的工作台授权并取消待批准联动？",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        try { _remoteHost.RevokePhones(); }
        catch { ShowAccessError(); }
    }

    private async void OnRotatePinClicked(object sender, RoutedEventArgs e)
    {
        if (WindowsServiceManager.QueryStatus() == RalnoTixServiceStatus.Running)
        {
            // With the service running, the PIN is rotated through the pipe and the status is read
            // again so the new PIN can be shown; otherwise the in-process host rotates it.
            await WindowsServiceManager.SendPipeCommandAsync("""{"cmd":"rotate_pin"}""");
            await RefreshPairingDetailsAsync();
        }
        else
        {
            _remoteHost.RotatePin();
        }
    }
}
