/*
 * Manages the background Windows service and the update check with its gate overlay. The service
 * buttons run install, restart or uninstall through WindowsServiceManager, move hosting between
 * the in-process remote host and the service, and then refresh the badge and buttons.
 * CheckForUpdatesAsync records a pending release and, when that release carries a minimum version,
 * a required one. It saves this, notifies a running service, and stops the remote host while an
 * update is required. RefreshUpdateGate works out from that state whether the main UI is enabled
 * and what the gate overlay shows.
 */
using System.Windows;
using System.Windows.Controls;
using RalnoTix.Windows.Services;
using RalnoTix.Windows.Services.Service;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow
{
    private void RefreshServiceStatusUi()
    {
        SyncPairingRefresh();
        var status = WindowsServiceManager.QueryStatus();
        // Running shows the active badge. NotInstalled and every other status share the stopped
        // key, and only the fallback text differs.
        ServiceStatusBadgeText.Text = status == RalnoTixServiceStatus.Running
            ? L10nService.Instance.Get("settings.service.badge_active", "Running (SYSTEM)")
            : L10nService.Instance.Get(
                "settings.service.badge_stopped",
                status == RalnoTixServiceStatus.NotInstalled ? "Not Installed" : "Stopped");
        // Install stays enabled in every state; restart and uninstall need an installed service.
        InstallServiceBtn.IsEnabled = true;
        RestartServiceBtn.IsEnabled = status != RalnoTixServiceStatus.NotInstalled;
        UninstallServiceBtn.IsEnabled = status != RalnoTixServiceStatus.NotInstalled;
    }

    private async void OnInstallServiceClicked(object sender, RoutedEventArgs e)
    {
        ServiceLogLabel.Text = L10nService.Instance.Get("svc.log_installing", "Installing Tally background service...");
        // The in-process host is stopped before installing. It is started again below only when
        // the install fails and AutoStartRemoteHost is on.
        _remoteHost.StopHost();
        var (ok, message) = await WindowsServiceManager.InstallAsync();
        ServiceLogLabel.Text = ok
            ? L10nService.Instance.Get("svc.log_installed", "Background service installed and started")
            : L10nService.Instance.Format("svc.log_install_fail", message);
        if (!ok && _settings.Current.AutoStartRemoteHost) _remoteHost.StartHost();
        RefreshServiceStatusUi();
    }

    private async void OnRestartServiceClicked(object sender, RoutedEventArgs e)
    {
        ServiceLogLabel.Text = L10nService.Instance.Get("svc.log_restarting", "Restarting Tally background service...");
        var (ok, message) = await WindowsServiceManager.RestartAsync();
        ServiceLogLabel.Text = ok
            ? L10nService.Instance.Get("svc.log_restarted", "Background service restarted")
            : L10nService.Instance.Format("svc.log_start_fail", message);
        RefreshServiceStatusUi();
    }

    private async void OnUninstallServiceClicked(object sender, RoutedEventArgs e)
    {
        ServiceLogLabel.Text = L10nService.Instance.Get("svc.log_uninstalling", "Uninstalling Tally background service...");
        var (ok, message) = await WindowsServiceManager.UninstallAsync();
        ServiceLogLabel.Text = ok
            ? L10nService.Instance.Get("svc.log_uninstalled", "Background service uninstalled")
            : L10nService.Instance.Format("svc.log_uninstall_fail", message);
        RefreshServiceStatusUi();
        // After a successful uninstall the app takes hosting back, starting the host if it is not
        // already running.
        if (ok && !_remoteHost.IsRunning) _remoteHost.StartHost();
    }

    private void OnUpdateChannelChanged(object sender, SelectionChangedEventArgs e)
    {
        // The channel cannot change while a check is running or while a required update is
        // pending.
        if (_initializingControls || _isUpdating || _requiredUpdate != null) return;
        if (UpdateChannelCombo.SelectedItem is not ComboBoxItem item) return;
        _settings.Current.UpdateChannel = item.Tag?.ToString() == "beta" ? "beta" : "stable";
        _settings.Save();
        // Switching channels drops the release found on the old channel and hides the install
        // button until the next check.
        _pendingUpdate = null;
        DownloadInstallBtn.Visibility = Visibility.Collapsed;
        UpdateStatusLabel.Text = string.Empty;
    }

    /// <summary>
    /// A launch check passes forceRefresh false; a manual check forces a refresh.
    /// </summary>
    public Task CheckForUpdatesOnLaunchAsync() => CheckForUpdatesAsync(onLaunch: true);

    private async void OnCheckUpdatesClicked(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(onLaunch: false);
    }

    private async Task CheckForUpdatesAsync(bool onLaunch)
    {
        // _isUpdating turns overlapping checks into no-ops; the finally block resets it.
        if (_isUpdating) return;
        _isUpdating = true;
        var l10n = L10nService.Instance;
        _gateStatus = l10n.Get("update.checking", "Checking for updates…");
        UpdateStatusLabel.Text = _gateStatus;
        // The gate is refreshed before the await so it shows the checking text and the progress
        // indicator.
        RefreshUpdateGate();
        try
        {
            var result = await UpdateService.CheckForUpdatesAsync(_settings.Current.UpdateChannel, forceRefresh: !onLaunch);
            if (result.IsSuccess)
            {
                // hadRequiredGate records whether a gate existed before this check, so the service
                // is also notified when a gate is lifted.
                var hadRequiredGate = _requiredUpdate != null;
                _pendingUpdate = result.Release;
                // A metadata check is what promotes this to required. Clearing it
                // here keeps the cached notice skippable if its requirement is
                // removed by a later release.
                _requiredUpdate = result.Release?.MinimumVersion != null ? result.Release : null;
                UpdateService.SaveRequiredUpdate(_requiredUpdate);
                // For example, if an update was required before and is not now, hadRequiredGate is
                // true and _requiredUpdate is null, so a running service still receives
                // update_gate_changed.
                if ((hadRequiredGate || _requiredUpdate != null)
                    && WindowsServiceManager.QueryStatus() == RalnoTixServiceStatus.Running)
                {
                    // The pipe command is not awaited and its reply is discarded.
                    _ = WindowsServiceManager.SendPipeCommandAsync("{\"cmd\":\"update_gate_changed\"}");
                }
                if (_requiredUpdate != null)
                {
                    // A required update stops the remote host and closes the visual picker if one
                    // is open.
                    _remoteHost.StopHost();
                    _visualPicker?.Close();
                }
                // The launch prompt appears only for a launch check that found an optional update;
                // a required update is shown through the gate instead.
                _showLaunchUpdate = onLaunch && _pendingUpdate != null && _requiredUpdate == null;
                _gateStatus = null;
                UpdateStatusLabel.Text = _pendingUpdate != null
                    ? l10n.Format("update.available", "v" + _pendingUpdate.Version)
                    : l10n.Format("update.up_to_date", result.CurrentVersion);
            }
            else
            {
                // On failure, an already known required update stays pending so the gate still
                // offers it, and the error becomes the gate status.
                _pendingUpdate = _requiredUpdate;
                _gateStatus = result.ErrorMessage;
                // A failed launch check with no required update leaves the status label empty; a
                // manual check shows the error.
                UpdateStatusLabel.Text = onLaunch && _requiredUpdate == null ? string.Empty : _gateStatus;
            }
        }
        finally
        {
            // The gate's actions stay hidden until the launch check has finished at least once.
            if (onLaunch) _startupUpdateCheckComplete = true;
            _isUpdating = false;
            RefreshUpdateGate();
            UpdateCheckCompleted?.Invoke();
            // Candidate windows are refreshed only when the app is usable after the check.
            if (CanUseApp) _ = RefreshCandidateWindowsAsync();
        }
    }

    private void RefreshUpdateGate()
    {
        var l10n = L10nService.Instance;
        // A required update always takes precedence; an optional one is shown only while the
        // launch prompt is active.
        var update = _requiredUpdate ?? (_showLaunchUpdate ? _pendingUpdate : null);
        var requiredGate = _requiredUpdate != null;
        var introActive = LaunchIntro.Visibility == Visibility.Visible;
        var appReady = CanUseApp && !introActive;

        MainNavigation.IsEnabled = appReady;
        MainContent.IsEnabled = appReady;

        var wasVisible = UpdateGate.Visibility == Visibility.Visible;
        // The gate covers the UI whenever the app is not ready, except while the launch intro is
        // showing.
        UpdateGate.Visibility = appReady || introActive ? Visibility.Collapsed : Visibility.Visible;

        var actionsVisible = _startupUpdateCheckComplete && update != null;
        UpdateGateActions.Visibility = actionsVisible ? Visibility.Visible : Visibility.Collapsed;

        // The title picks required, then available, then checking. For example, with no update at
        // all the checking title is shown.
        UpdateGateTitle.Text = l10n.Get(
            requiredGate ? "update.required_title" : update != null ? "update.available_title" : "update.checking",
            requiredGate ? "Update required" : update != null ? "Update available" : "Checking for updates…");
        // A status set by a check, including an error message, overrides the version message.
        UpdateGateMessage.Text = _gateStatus ?? (update != null
            ? l10n.Format(requiredGate ? "update.required_message" : "update.available", "v" + update.Version)
            : string.Empty);
        UpdateGateMessage.Visibility = string.IsNullOrEmpty(UpdateGateMessage.Text)
            ? Visibility.Collapsed
            : Visibility.Visible;

        UpdateGateProgress.Visibility = _isUpdating ? Visibility.Visible : Visibility.Collapsed;
        UpdateGateLater.Visibility = requiredGate ? Visibility.Collapsed : Visibility.Visible;
        // A required gate offers quit and retry instead of later.
        UpdateGateQuit.Visibility = UpdateGateRetry.Visibility = requiredGate ? Visibility.Visible : Visibility.Collapsed;
        // Every update action is disabled while a check is running.
        UpdateChannelCombo.IsEnabled = DownloadInstallBtn.IsEnabled = CheckUpdatesBtn.IsEnabled =
            UpdateGateRetry.IsEnabled = UpdateGateInstall.IsEnabled = !_isUpdating;
        DownloadInstallBtn.Visibility = _pendingUpdate != null && !requiredGate
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Focus moves to the install button only when the gate newly appears with an update, not
        // on every refresh.
        if (!appReady && !introActive && update != null && !wasVisible)
            UpdateGateInstall.Focus();
    }

    private void OnUpdateGateLater(object sender, RoutedEventArgs e)
    {
        // Later is ignored while an update is required.
        if (_requiredUpdate != null) return;
        _showLaunchUpdate = false;
        RefreshUpdateGate();
        _ = RefreshCandidateWindowsAsync();
    }

    private void OnUpdateGateQuit(object sender, RoutedEventArgs e)
    {
        (Application.Current as App)?.ShutdownApp();
    }

    private void OnOpenReleasesClicked(object sender, RoutedEventArgs e)
    {
        // Passes the pending release's page URL, or null when there is no pending release.
        UpdateService.OpenReleasesPage(_pendingUpdate?.HtmlUrl);
    }
}
