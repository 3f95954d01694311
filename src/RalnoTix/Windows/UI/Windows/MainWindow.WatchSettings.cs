/*
 * Handles watch-related settings: polling pace, notification privacy, agent hook options and
 * webhook push targets. Each is saved to the shared settings, and the watch engine's schedule is
 * refreshed where the pace or the alert state changes. It also builds one row per installable
 * agent kind, each with a button whose action depends on the detected hook status, and rebuilds
 * every row after an install or uninstall attempt. The hook binary path comes from the running App
 * when it has one, and otherwise from the installer's default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow
{
    private void OnWatchPaceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializingControls) return;
        if (WatchPaceCombo.SelectedItem is not ComboBoxItem item) return;
        _settings.Current.WatchPace = item.Tag?.ToString() switch
        {
            "realtime" => WatchPacePreset.Realtime,
            "powerSaver" => WatchPacePreset.PowerSaver,
            _ => WatchPacePreset.Balanced,
        };
        // The schedule is refreshed before saving; the privacy handler below uses the same order.
        _watchEngine.RefreshSchedule();
        _settings.Save();
    }

    /// <summary>
    /// Falls back to DefaultHookBinaryPath when the current application is not an App or its synced
    /// path is null.
    /// </summary>
    private string SyncedHookBinaryPath =>
        (Application.Current as App)?.SyncedHookBinaryPath ?? AgentHookInstaller.DefaultHookBinaryPath();

    private void RefreshAgentHookRows()
    {
        // Returns without building rows when the panel is null.
        if (AgentHookRowsPanel == null) return;
        // Rows are rebuilt from scratch on each call, so repeated calls do not duplicate them.
        AgentHookRowsPanel.Children.Clear();
        var installer = new AgentHookInstaller(null, SyncedHookBinaryPath);
        foreach (var kind in AgentKindExtensions.InstallableCases)
        {
            // The status is captured per row, and the click handler acts on this snapshot rather
            // than detecting the status again.
            var status = installer.DetectStatus(kind);
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            // Installed offers uninstall, NeedsUpdate offers update, and any other status offers
            // enable; both non-installed cases run Install.
            var action = new Button
            {
                Content = status == AgentInstallStatus.Installed ? "卸载" :
                          status == AgentInstallStatus.NeedsUpdate ? "更新" : "一键启用",
                Style = (Style)FindResource("FluidGhostButtonStyle"),
                Padding = new Thickness(10, 3, 10, 3)
            };
            // The button is docked right and added before the text, so the text fills the
            // remaining width.
            DockPanel.SetDock(action, Dock.Right);
            action.Click += (_, _) =>
            {
                try
                {
                    if (status == AgentInstallStatus.Installed)
                    {
                        installer.Uninstall(kind);
                        AgentHookStatusLabel.Text = "已从 " + kind.DisplayName() + " 移除 Tally Hook。";
                    }
                    else
                    {
                        installer.Install(kind);
                        // AgentKind.Codex gets its own message about a one-time trust
                        // confirmation.
                        AgentHookStatusLabel.Text = kind == AgentKind.Codex
                            ? "已启用 Codex Hook（首次运行请按终端提示确认信任一次）。"
                            : "已为 " + kind.DisplayName() + " 启用原生事件。";
                    }
                }
                catch (Exception exception)
                {
                    // Any exception is shown in the status label instead of escaping the click
                    // handler.
                    AgentHookStatusLabel.Text = "操作失败：" + exception.Message;
                }
                // Rows are rebuilt after success or failure so the labels and buttons reflect the
                // newly detected status.
                RefreshAgentHookRows();
            };
            row.Children.Add(action);
            row.Children.Add(new TextBlock
            {
                Text = $"{kind.DisplayName()}  [{status.Label()}]  ·  {kind.ConfigSummary()}",
                FontSize = 12,
                Foreground = (Brush)FindResource("DpInkBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            AgentHookRowsPanel.Children.Add(row);
        }
    }

    private void OnCopyCustomHookCommand(object sender, RoutedEventArgs e)
    {
        // The sample command embeds the same hook binary path the rows use.
        Clipboard.SetText(AgentHookInstaller.SampleEmitCommand(SyncedHookBinaryPath));
        AgentHookStatusLabel.Text = "已复制通用上报命令。";
    }

    private void OnWatchPrivacySettingsChanged(object sender, RoutedEventArgs e)
    {
        if (_initializingControls) return;
        _settings.Current.HideNotificationDetails = HideNotificationDetailsCheck.IsChecked == true;
        _settings.Current.WatchAlertsPaused = PauseAllWatchAlertsCheck.IsChecked == true;
        _watchEngine.RefreshSchedule();
        _settings.Save();
    }

    private void OnAgentHookSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_initializingControls) return;
        var hooks = _settings.Current.AgentHooks;
        hooks.NotifyOnCompletion = NotifyOnCompletionCheck.IsChecked == true;
        hooks.AutoWatchUnpinnedSessions = AutoWatchUnpinnedCheck.IsChecked == true;
        hooks.BotExternalPushEnabled = BotExternalPushCheck.IsChecked == true;
        hooks.AlwaysDispatchExternalPush = AlwaysExternalPushCheck.IsChecked == true;
        // A missing or unparseable tag leaves PresenceAwaySeconds unchanged. Parsed values are
        // clamped to 10–600, so 5 becomes 10 and 900 becomes 600.
        if (PresenceAwayCombo.SelectedItem is ComboBoxItem awayItem
            && int.TryParse(awayItem.Tag?.ToString(), out var away))
        {
            hooks.PresenceAwaySeconds = Math.Clamp(away, 10, 600);
        }
        if (ExternalLinkModeCombo.SelectedItem is ComboBoxItem modeItem)
        {
            // Unknown or missing tags select WebRemote.
            hooks.ExternalPushLinkMode = modeItem.Tag?.ToString() switch
            {
                "appScheme" => ExternalPushLinkMode.AppScheme,
                "disabled" => ExternalPushLinkMode.Disabled,
                _ => ExternalPushLinkMode.WebRemote,
            };
        }
        _settings.Save();
    }

    private void OnWebhookConfigChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializingControls) return;
        if (WebhookProviderCombo.SelectedItem is not ComboBoxItem item) return;
        // Unknown or missing tags disable webhook pushes.
        _settings.Current.WebhookProvider = item.Tag?.ToString() switch
        {
            "feishu" => WebhookProviderKind.Feishu,
            "wecom" => WebhookProviderKind.WeCom,
            "bark" => WebhookProviderKind.Bark,
            "telegram" => WebhookProviderKind.Telegram,
            "ntfy" => WebhookProviderKind.Ntfy,
            "generic" => WebhookProviderKind.GenericJson,
            _ => WebhookProviderKind.Disabled,
        };
        // Choosing Bark forces the link mode to AppScheme and moves the combo to match. The flag
        // is raised so handlers that check it ignore this selection made from code.
        if (_settings.Current.WebhookProvider == WebhookProviderKind.Bark)
        {
            _settings.Current.AgentHooks.ExternalPushLinkMode = ExternalPushLinkMode.AppScheme;
            _initializingControls = true;
            SelectComboTag(ExternalLinkModeCombo, "appScheme");
            _initializingControls = false;
        }
        _settings.Save();
    }

    private void OnWebhookTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_initializingControls) return;
        // Both boxes are trimmed and saved together whenever either one changes.
        _settings.Current.WebhookUrl = WebhookUrlBox.Text.Trim();
        _settings.Current.WebhookTelegramChatId = WebhookChatIdBox.Text.Trim();
        _settings.Save();
    }
}
