/*
 * The hidden network operations dialog: edits the coordinator, relay and auth key the transport
 * library uses, checks them before saving, restores the shipped defaults, and copies the
 * diagnostic log built by the caller. Saving closes the dialog with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using RalnoTix.Windows.Bridge;

namespace RalnoTix.Windows.UI.Windows;

internal sealed class NetworkOperationsWindow : Window
{
    private readonly TextBox _coord = new(), _relay = new(), _auth = new();
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public NetworkOperationsWindow(Func<Task<string>> buildLog)
    {
        Title = "网络运维";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        var panel = new StackPanel { Margin = new Thickness(16) };
        foreach (var (label, box) in new[] { ("协调服务器", _coord), ("中继服务器", _relay), ("认证密钥", _auth) })
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
            panel.Children.Add(box);
        }
        var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(ActionButton("保存", Save));
        buttons.Children.Add(ActionButton("恢复默认", () => Fill(RalnoTixTransportBridge.GetDefaultNetworkOperations())));
        buttons.Children.Add(ActionButton("复制诊断日志", async () => { Clipboard.SetText(await buildLog()); _status.Text = "诊断日志已复制。"; }));
        panel.Children.Add(buttons);
        panel.Children.Add(_status);
        Content = panel;
        Fill(RalnoTixTransportBridge.LoadNetworkOperations());
    }

    private static Button ActionButton(string title, Action click)
    {
        var button = new Button { Content = title, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 3, 10, 3) };
        button.Click += (_, _) => click();
        return button;
    }

    private void Fill(NetworkOperationsSettings settings) =>
        (_coord.Text, _relay.Text, _auth.Text) = (settings.CoordUrl, settings.RelayUrl, settings.AuthKey);

    /// <summary>
    /// A non-zero status from the check or the save is shown and keeps the dialog open.
    /// </summary>
    private void Save()
    {
        var settings = new NetworkOperationsSettings(_coord.Text.Trim(), _relay.Text.Trim(), _auth.Text.Trim());
        var status = RalnoTixTransportBridge.CheckNetworkOperations(settings);
        if (status == 0) status = RalnoTixTransportBridge.SaveNetworkOperations(settings);
        if (status != 0) { _status.Text = $"无法使用这些地址（{status}）。"; return; }
        DialogResult = true;
    }
}
