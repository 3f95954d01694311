/*
 * Applies the two connection-mode checkboxes by saving them and then, depending on the background
 * service, either restarting the in-process remote host or asking the running service over its
 * pipe to reload. The service's JSON reply is checked against what was saved. If the service does
 * not echo both values back, the settings and checkboxes are rolled back, the service is told to
 * reload again, and a warning is shown after the pairing details refresh.
 */
using RalnoTix.Windows.Services;
using RalnoTix.Windows.Services.Service;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow
{
    private async void OnConnectionModesChanged(object sender, RoutedEventArgs e)
    {
        // _connectionModesSaving blocks re-entry while the pipe round-trip is awaited;
        // _initializingControls ignores changes the code itself makes to the checkboxes.
        if (_initializingControls || _connectionModesSaving || !CanRunBackground) return;

        // The previous values are kept so that a change the service rejects can be restored.
        var previousRalnoTix = _settings.Current.AllowRalnoTixNetwork;
        var previousTailscale = _settings.Current.AllowTailscale;
        _settings.Current.AllowRalnoTixNetwork = RalnoTixNetworkCheck.IsChecked == true;
        _settings.Current.AllowTailscale = TailscaleCheck.IsChecked == true;
        _settings.Save();
        _settings.Flush();

        var status = WindowsServiceManager.QueryStatus();
        // With no running service, the new modes take effect by restarting the local host.
        if (status != RalnoTixServiceStatus.Running)
        {
            _remoteHost.StopHost();
            _remoteHost.StartHost();
            RefreshRemoteView();
            return;
        }

        _connectionModesSaving = true;
        RefreshRemoteView();
        var response = await WindowsServiceManager.SendPipeCommandAsync("{\"cmd\":\"connection_modes_changed\"}");
        var applied = false;
        if (!string.IsNullOrEmpty(response))
        {
            try
            {
                using var document = JsonDocument.Parse(response);
                var root = document.RootElement;
                // applied is true only when the reply has both booleans and both match the saved
                // values. For example, a reply with allowTailscale false while TailscaleCheck is
                // checked counts as not applied; a non-boolean value makes GetBoolean throw, which
                // is caught below.
                applied = root.TryGetProperty("allowRalnoTixNetwork", out var ralnoTix)
                    && root.TryGetProperty("allowTailscale", out var tailscale)
                    && ralnoTix.GetBoolean() == _settings.Current.AllowRalnoTixNetwork
                    && tailscale.GetBoolean() == _settings.Current.AllowTailscale;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException)
            {
            }
        }

        if (!applied)
        {
            _settings.Current.AllowRalnoTixNetwork = previousRalnoTix;
            _settings.Current.AllowTailscale = previousTailscale;
            _settings.Save();
            _settings.Flush();
            // The flag is raised so that restoring the checkboxes does not re-enter this handler.
            _initializingControls = true;
            RalnoTixNetworkCheck.IsChecked = previousRalnoTix;
            TailscaleCheck.IsChecked = previousTailscale;
            _initializingControls = false;
            // The service is told again so it reloads the restored values; its reply is not
            // checked.
            _ = await WindowsServiceManager.SendPipeCommandAsync("{\"cmd\":\"connection_modes_changed\"}");
        }

        // The saving flag is cleared before the pairing refresh and before the modal warning is
        // shown.
        _connectionModesSaving = false;
        await RefreshPairingDetailsAsync();
        if (!applied)
        {
            MessageBox.Show(L10nService.Instance["connection.apply_failed"], Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
