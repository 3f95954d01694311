/*
 * Drives a main window's settings and lifecycle handlers. The webhook test builds a request from
 * the saved settings plus a remote URL from _watchEngine, sends it through WebhookDispatcher, and
 * shows progress, success or the error text in one status label. The AI handlers refill the base
 * URL and model boxes when the provider changes, and save the non-secret AI fields to _settings
 * while the API key goes separately to _secrets. Key presses reach the intro overlay only while it
 * is visible, the workspace fades in on request, and closing the window hides it instead.
 */
using System;
using System.Windows;
using RalnoTix.Windows.Models;
using RalnoTix.Windows.Services;
using RalnoTix.Windows.UI.Controls;
using RalnoTix.Windows.UI.Theme;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using RoutedEventArgs = System.Windows.RoutedEventArgs;
using Window = System.Windows.Window;

namespace RalnoTix.Windows.UI.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// The status label is set before any awaiting, so the user sees progress while the send runs;
    /// the same label is then overwritten with the outcome.
    /// </summary>
    private async void OnTestWebhookClicked(object sender, RoutedEventArgs e)
    {
        WebhookTestStatusLabel.Text = "正在发送…";
        var remote = _watchEngine.MakeExternalRemoteUrl(null);

        var request = WebhookDispatcher.BuildRequest(
            _settings.Current.WebhookProvider,
            _settings.Current.WebhookUrl,
            _settings.Current.WebhookTelegramChatId,
            "Tally Test",
            "Tally 本地 Webhook 连接测试",
            "由 Windows 客户端直接推送（0 服务端中转）",
            "info",
            remote,
            _settings.Current.HideNotificationDetails);

        // A null request means the saved channel or URL cannot form a request, so nothing is sent
        // and the label tells the user to fix the settings.
        if (request is null)
        {
            WebhookTestStatusLabel.Text = "请先选择推送渠道并填写有效 URL";
            return;
        }

        // Any exception from the send is caught and its message shown, so a failed push never
        // escapes this async void handler.
        try
        {
            var response = await WebhookDispatcher.SendAsync(request);
            WebhookTestStatusLabel.Text = "成功：" + response;
        }
        catch (Exception ex)
        {
            WebhookTestStatusLabel.Text = "失败：" + ex.Message;
        }
    }

    private void AiProviderChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The guard skips programmatic selection changes while controls are being filled, so
        // loading saved settings does not wipe the key or overwrite the URL and model; it also
        // stops the handler if the key box does not exist yet.
        if (_initializingControls || AiApiKeyBox is null) return;
        // 切换通道时清空旧 key（不同供应商 key 不能混用）
        AiApiKeyBox.Clear();

        // Index 1 gives its URL with an empty model, index 2 a local URL with an empty model, and
        // every other index, including 0 or -1 with nothing selected, falls to the default pair.
        var (url, model) = (AiProvider.SelectedIndex) switch
        {
            1 => ("https://api.anthropic.com", ""),         // Anthropic 不预设模型名
            2 => ("http://localhost:11434", ""),            // Ollama 模型名用户自填
            _ => ("https://api.openai.com/v1", "gpt-4o-mini"), // OpenAI 兼容（含任意第三方）
        };
        AiBaseUrlBox.Text = url;
        AiModelNameBox.Text = model;
    }

    private void OnSaveAiClicked(object sender, RoutedEventArgs e)
    {
        // 非敏感字段直接写入设置
        _settings.Current.Ai.ChannelName = (AiProvider.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "OpenAI-Compatible";
        _settings.Current.Ai.BaseUrl = AiBaseUrlBox.Text.Trim();
        _settings.Current.Ai.ModelName = AiModelNameBox.Text.Trim();
        // Settings are saved before the key is stored, and the key goes only to _secrets, so it is
        // never part of the saved settings.
        _settings.Save();

        // API Key 交由 DPAPI 加密存储（独立 key 名）
        _secrets.SetSecret("ai_api_key", AiApiKeyBox.Password);
    }

    /// <summary>
    /// A preview handler runs before focused child controls handle the key, so Escape reaches the
    /// overlay even when a text box has focus.
    /// </summary>
    private void OnWindowPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (LaunchIntro.Visibility == Visibility.Visible)
        {
            LaunchIntro.DismissIfEsc(e.Key);
        }
    }

    public void RevealWorkspace()
    {
        // Clearing any running opacity animation first lets each reveal start fresh; with
        // client-area animation off, the window simply shows at its base opacity.
        BeginAnimation(OpacityProperty, null);
        if (SystemParameters.ClientAreaAnimation)
        {
            // Fades opacity from 0 to 1 over 210 ms.
            BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                0, 1, TimeSpan.FromMilliseconds(210)));
        }
    }

    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling the close and hiding keeps the window object and its state alive, so closing
        // the window never ends it.
        e.Cancel = true;
        Hide();
    }
}
