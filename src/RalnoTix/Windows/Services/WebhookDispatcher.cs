/*
 * Sends alerts straight from this machine to the push channel the user configured. BuildRequest
 * shapes one message for the chosen provider, or returns null when the channel is off, the URL is
 * not an absolute http(s) address, or Telegram has no chat id. Hidden details replace the body
 * with a neutral line. SendAsync posts it and returns the status with the start of the reply.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using RalnoTix.Windows.Models;

namespace RalnoTix.Windows.Services;

internal static class WebhookDispatcher
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    internal static HttpRequestMessage? BuildRequest(WebhookProviderKind provider, string url, string telegramChatId,
        string title, string body, string detail, string severity, string? link, bool hideDetails)
    {
        if (provider == WebhookProviderKind.Disabled || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var target) ||
            target.Scheme is not ("http" or "https") || (provider == WebhookProviderKind.Telegram && telegramChatId.Trim().Length == 0))
            return null;
        if (hideDetails) (body, detail) = ("有新的提醒，请在电脑上查看。", "");
        var text = string.Join("\n", new[] { title, body, detail, link ?? "" }.Where(v => v.Length > 0));
        var request = new HttpRequestMessage(HttpMethod.Post, target);
        switch (provider)
        {
            case WebhookProviderKind.Ntfy:
                request.Content = new StringContent(string.Join("\n", body, detail).Trim(), Encoding.UTF8);
                request.Headers.Add("Title", $"=?UTF-8?B?{Convert.ToBase64String(Encoding.UTF8.GetBytes(title))}?=");
                if (severity == "warning") request.Headers.Add("Priority", "high");
                if (link is not null) request.Headers.Add("Click", link);
                break;
            case WebhookProviderKind.Bark:
                request.Content = JsonContent.Create(new { title, body = string.Join("\n", body, detail).Trim(), url = link });
                break;
            case WebhookProviderKind.Telegram:
                request.Content = JsonContent.Create(new { chat_id = telegramChatId.Trim(), text });
                break;
            case WebhookProviderKind.Feishu:
                request.Content = JsonContent.Create(new { msg_type = "text", content = new { text } });
                break;
            case WebhookProviderKind.WeCom:
                request.Content = JsonContent.Create(new { msgtype = "text", text = new { content = text } });
                break;
            default:
                request.Content = JsonContent.Create(new { title, body, detail, severity, url = link });
                break;
        }
        return request;
    }

    internal static async Task<string> SendAsync(HttpRequestMessage request)
    {
        using var response = await Http.SendAsync(request).ConfigureAwait(false);
        var reply = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return $"{(int)response.StatusCode} {reply[..Math.Min(reply.Length, 120)]}";
    }
}
