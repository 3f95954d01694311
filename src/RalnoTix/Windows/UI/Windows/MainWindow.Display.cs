/*
 * Settings handlers for the main window's display, remote and capsule-worm options. Most change
 * handlers copy one control's value into the shared settings object, save it, and then push it to
 * the component that uses it: the remote host, the theme or localization service, or the pin
 * manager. Every handler that reacts to a control change returns early while _initializingControls
 * is set, so filling the controls from code does not write settings back. The button handlers act
 * directly and persist nothing here.
 */
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using RalnoTix.Windows.Services.Service;
using RalnoTix.Windows.UI.Controls;
using System.Windows;
using System.Windows.Controls;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow
{
    private void OnRemoteToggleChanged(object sender, RoutedEventArgs e)
    {
        if (_initializingControls) return;
        _settings.Current.AllowRemoteControl = AllowRemoteControlCheck.IsChecked == true;
        // The remote host is notified after the setting is assigned but before it is saved, unlike
        // most handlers here, which save first.
        _remoteHost.OnRemoteControlChanged();
        _settings.Save();
    }

    private void OnKeepAwakeChanged(object sender, RoutedEventArgs e)
    {
        if (_initializingControls) return;
        // Keep-awake goes straight to the remote host; no setting is written here.
        _remoteHost.SetKeepAwake(KeepAwakeCheck.IsChecked == true);
    }

    private void OnTogglePrivacyClicked(object sender, RoutedEventArgs e)
    {
        // This is a toggle: it reads the host's current curtain state and asks for the opposite.
        _remoteHost.SetPrivacyCurtain(!_remoteHost.IsPrivacyCurtainActive);
    }

    private void OnAppearanceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializingControls) return;
        if (AppearanceCombo.SelectedItem is not ComboBoxItem item) return;
        // Any tag other than "light" or "dark", including a missing one, falls back to System.
        _settings.Current.AppearanceMode = item.Tag?.ToString() switch
        {
            "light" => AppAppearanceMode.Light,
            "dark" => AppAppearanceMode.Dark,
            _ => AppAppearanceMode.System,
        };
        _settings.Save();
        // The theme is applied again with both the new mode and the current preset.
        ThemeService.Instance.Apply(_settings.Current.AppearanceMode, _settings.Current.ThemePreset);
    }

    private void OnLanguageSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializingControls) return;
        if (LanguageCombo.SelectedItem is not ComboBoxItem item) return;
        // An item without a tag is stored as "system".
        var code = item.Tag?.ToString() ?? "system";
        _settings.Current.LanguageCode = code;
        _settings.Save();
        L10nService.Instance.SetLanguageCode(code);
    }

    private void OnLaunchLoginChanged(object sender, RoutedEventArgs e)
    {
        if (_initializingControls) return;
        // Storing the value is left to SetLaunchAtLogin, so there is no Save call here.
        _settings.SetLaunchAtLogin(LaunchAtLoginCheck.IsChecked == true);
    }

    private void OnAutoStartRemoteHostChanged(object sender, RoutedEventArgs e)
    {
        if (_initializingControls) return;
        _settings.Current.AutoStartRemoteHost = AutoStartRemoteHostCheck.IsChecked == true;
        _settings.Save();
    }

    private void OnClotheslineAlwaysVisibleChanged(object sender, RoutedEventArgs e)
    {
        if (_initializingControls) return;
        _settings.Current.ClotheslineAlwaysVisible = ClotheslineAlwaysVisibleCheck.IsChecked == true;
        _settings.Save();
        // The pin manager is asked to apply clothesline settings only after the save; the three
        // worm handlers below follow the same order.
        _pinManager.ApplyClotheslineSettings();
    }

    private void OnWormPatrolPaceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializingControls) return;
        if (WormPatrolPaceCombo.SelectedItem is not ComboBoxItem item) return;
        // Unknown or missing tags select Calm; for example, a tag of "slow" gives Calm.
        _settings.Current.CapsuleWormPatrolPace = item.Tag?.ToString() switch
        {
            "off" => CapsuleWormPatrolPace.Off,
            "playful" => CapsuleWormPatrolPace.Playful,
            "continuous" => CapsuleWormPatrolPace.Continuous,
            _ => CapsuleWormPatrolPace.Calm,
        };
        _settings.Save();
        _pinManager.ApplyClotheslineSettings();
    }

    private void OnWormTrackModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_initializingControls) return;
        if (WormTrackModeCombo.SelectedItem is not ComboBoxItem item) return;
        // Only the exact tag "fourEdge" selects FourEdgeLoop; anything else, including null, is
        // BottomRope.
        _settings.Current.CapsuleWormTrackMode = item.Tag?.ToString() == "fourEdge"
            ? CapsuleWormTrackMode.FourEdgeLoop
            : CapsuleWormTrackMode.BottomRope;
        _settings.Save();
        _pinManager.ApplyClotheslineSettings();
    }

    private void OnWormEatAppsChanged(object sender, RoutedEventArgs e)
    {
        if (_initializingControls) return;
        _settings.Current.CapsuleWormEatApps = WormEatAppsCheck.IsChecked == true;
        _settings.Save();
        _pinManager.ApplyClotheslineSettings();
    }

    private void OnWormEatNowClicked(object sender, RoutedEventArgs e)
    {
        _pinManager.TriggerWormEatRound();
    }

    private void OnWormSnakeGameClicked(object sender, RoutedEventArgs e)
    {
        _pinManager.ToggleSnakeGame();
        // The label and the button text are refreshed after the toggle so the button text matches
        // IsSnakeGameActive.
        RefreshWormStatsUi();
    }

    private void RefreshWormStatsUi()
    {
        // The counts come straight from settings, and these labels are fixed text rather than
        // L10nService lookups.
        WormStatsLabel.Text = $"已吞吐 {_settings.Current.CapsuleWormLifetimeEaten} 次 · 贪吃蛇最高分 {_settings.Current.CapsuleWormHighScore}";
        WormSnakeGameBtn.Content = _pinManager.IsSnakeGameActive ? "结束贪吃蛇" : "开始贪吃蛇";
    }
}
