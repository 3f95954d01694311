/*
 * The small topmost notice shown while a remote device is connected: who is connected, to what,
 * whether it may control this machine, and a button that asks to stop remote access.
 */
using System.Windows;
using System.Windows.Controls;
using RalnoTix.Windows.Services;

namespace RalnoTix.Windows.UI.Windows;

public sealed class RemoteAccessWindow : Window
{
    private readonly TextBlock _text = new() { Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };

    /// <summary>Raised when the user asks to stop remote access.</summary>
    public event Action? StopRequested;

    public RemoteAccessWindow()
    {
        Title = "Remote access";
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        var stop = new Button { Content = "Stop", Margin = new Thickness(12, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Right };
        stop.Click += (_, _) => StopRequested?.Invoke();
        Content = new StackPanel { MinWidth = 260, Children = { _text, stop } };
        // Closing only hides the notice; the owner closes it for good.
        Closing += (_, e) => { if (IsVisible) { e.Cancel = true; Hide(); } };
    }

    public void Present(RemoteAccessState access)
    {
        _text.Text = $"{access.Device} → {access.Target}" + (access.AllowsControl ? " (control)" : "") + (access.Privacy ? " · privacy" : "");
        if (!IsVisible) Show();
    }
}
