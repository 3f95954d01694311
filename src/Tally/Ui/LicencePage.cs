/*
 * A settings page that shows the current licence state and lets the user activate, check or
 * deactivate a licence and check for and install updates. Render reads Licensing.Status and fills
 * the texts, colours and panels from it. It runs at construction, on every Licensing.Changed event
 * and whenever the page is shown. Every button action goes through Busy, which drops clicks while
 * another action is running and turns any exception into a logged, red note. For updates,
 * CheckUpdate stores the found update in Licensing.PendingUpdate, and ShowPendingUpdate displays
 * it. Install then downloads that update, launches the installer and quits the app.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace Tally.Ui;

/// <summary>Activation and updates. Usable even when the trial has ended and nothing else is.</summary>
public sealed class LicencePage : PageBase
{
    /// <summary>
    /// _note holds the result of the last button action; Shown empties it so an old result does not
    /// linger.
    /// </summary>
    readonly TextBlock _state = Kit.T("", 24, bold: true), _message = Kit.T("", 13.5, wrap: true), _detail = Kit.T("", 12.5, Kit.Dim, wrap: true), _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    /// <summary>
    /// Upper casing means the key is both shown and read in capitals, whatever the user types.
    /// </summary>
    readonly TextBox _key = new() { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
    readonly Button _activate = Btn("Activate"),
                    _buy = Btn("Buy a licence"),
                    _check = Btn("Check licence now"),
                    _deactivate = Btn("Deactivate this PC"),
                    _manage = Btn("Manage licence online"),
                    _updateCheck = Btn("Check for updates"),
                    _install = Btn("Download and install");

    readonly TextBlock _updateText = Kit.T("", 13, wrap: true);
    /// <summary>
    /// Set and cleared only in Busy. Handlers run on the UI thread and check the flag before their
    /// first await, so a second click during an action is ignored.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Exactly one of these is visible: Render shows the key entry without a licence object and the
    /// owner buttons with one.
    /// </summary>
    readonly StackPanel _keyPanel, _ownerPanel;

    public override string Title => "Licence";
    public override bool Filtered => false;

    static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    static StackPanel Line(params UIElement[] kids)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var kid in kids)
        {
            // Only FrameworkElement has VerticalAlignment, so other elements are added without
            // centring.
            if (kid is FrameworkElement f) f.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            p.Children.Add(kid);
        }
        return p;
    }

    public LicencePage()
    {
        _key.Margin = new Thickness(0, 0, 10, 0);
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box runs the same Activate as the button, so Busy also ignores a
        // keypress during a click's action.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        var rows = new Table(("", 2.4, false), ("14-day trial", 0.7, false), ("Licensed", 0.6, false), ("After the trial, no licence", 1.1, false));
        rows.SetRows([
            ["Counting the data each app uses, on every network", "Yes", "Yes", "No"],
            ["Usage per app by day, week and month, with each app's own chart", "Yes", "Yes", "No"],
            ["Live view, and the speed in the notification area", "Yes", "Yes", "No"],
            ["Data plans: allowance, remaining and projected usage per network", "Yes", "Yes", "No"],
            ["Export to CSV", "Yes", "Yes", "No"],
            ["Windows notifications for data plans, busy apps and new apps", "Yes", "Yes", "No"],
        ],
            (_, c) => c switch { 0 => Kit.Fg, 3 => Kit.Watch, _ => Kit.Good },
            "Nothing to show yet.");

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("Trial and licence", Kit.Stack(12,
                rows,
                Kit.T("A licence is a one-time purchase for one PC and covers every version released in the following 12 months. The version you have keeps working after that. Tally needs a licence once the trial ends: without one it stops counting, and keeps what it has already counted on this PC for when you activate.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12,
                _updateText,
                Line(_updateCheck, _install))));

        // ShowPendingUpdate or CheckUpdate later replaces this text, and the install button stays
        // hidden until an update is pending.
        _updateText.Text = $"You have version {Licensing.Version}.";
        _install.Visibility = Visibility.Collapsed;
        // Subscribing keeps the page in step with later status changes. The direct Render call
        // covers the status as it already is.
        Licensing.Changed += Render;
        Render();
    }

    public override void Shown()
    {
        // Clearing first lets Render's last step hide the empty note.
        _note.Text = "";
        Render();
        ShowPendingUpdate();
    }

    void Render()
    {
        var s = Licensing.Status;
        _state.Text = Licensing.ShortLabel(s);
        // A valid licence shows in the good colour. Any other state that still can run (such as
        // the trial) shows in the accent colour, and anything else in the watch colour.
        _state.Foreground = s.State == Mint.Client.LicenceState.Valid ? Kit.Good : s.CanRun ? Kit.Accent : Kit.Watch;
        // Valid shows the status message as is. States other than trial and expired append the
        // explanation that counting has stopped.
        _message.Text = s.State switch
        {
            Mint.Client.LicenceState.Trial => "Everything works during the trial. When it ends, Tally needs a licence to keep working: without one it stops counting and only this page opens.",
            Mint.Client.LicenceState.Expired => "The trial has ended, so Tally has stopped counting and the other pages are closed. Buy a licence and enter the key here to carry on. Everything counted so far is still on this PC and comes back with the licence.",
            Mint.Client.LicenceState.Valid => s.Message,
            _ => s.Message + " Until this is sorted out, Tally has stopped counting and the other pages are closed. What was counted before is still on this PC.",
        };
        var extra = new System.Collections.Generic.List<string>();
        if (s.Licence is { } lic)
        {
            extra.Add($"Covers versions released until {lic.UpdatesUntil:d MMM yyyy}.");
            // A null OfflineUntil means there is no offline deadline, hence the "indefinitely"
            // wording.
            extra.Add(lic.OfflineUntil is { } off ? $"Works without reaching the licence server until {off.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can." : "Works without reaching the licence server indefinitely.");
        }
        if (s.LicenceFileRejected) extra.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", extra);
        _detail.Visibility = extra.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The presence of a licence object decides the panels, not the State value.
        var licensed = s.Licence is not null;
        _keyPanel.Visibility = licensed ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = licensed ? Visibility.Visible : Visibility.Collapsed;
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Shows a result of one of the buttons, said in words appropriate to it.</summary>
    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    static void Open(string url)
    {
        // UseShellExecute opens the URL with the default handler. A null Process is tolerated, and
        // failures are only logged.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { Core.Log.Write("Open link: " + ex.Message); }
    }

    /// <summary>Runs one of the busy actions unless another one is already running.</summary>
    async System.Threading.Tasks.Task Busy(Func<System.Threading.Tasks.Task> action)
    {
        if (_busy) return;
        _busy = true;
        // The finally block resets the flag even when the action throws, so later clicks are not
        // locked out.
        try { await action(); }
        catch (Exception ex) { Core.Log.Write("Licence action: " + ex); Say("Something went wrong: " + ex.Message, true); }
        finally { _busy = false; }
    }

    async System.Threading.Tasks.Task Activate() => await Busy(async () =>
    {
        var key = _key.Text.Trim();
        // An empty or whitespace-only key never reaches the client; the user gets a red prompt
        // instead.
        if (key == "") { Say("Enter your licence key first.", true); return; }
        // Clears the previous result before the network call so it is not mistaken for this one.
        Say("");
        var result = await Licensing.Client!.ActivateAsync(key);
        // The key is kept on failure so the user can correct it.
        if (result.Success) _key.Clear();
        // The returned status is applied on failure too, so Render shows the server's view either
        // way.
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
    });

    async System.Threading.Tasks.Task Check() => await Busy(async () =>
    {
        var result = await Licensing.Client!.RefreshAsync(true);
        Licensing.Set(result.Status);
        // Only these three outcomes produce a note; any other outcome leaves the note unchanged
        // after the status update.
        switch (result.Outcome)
        {
            case Mint.Client.CheckOutcome.Verified:
                Say("Confirmed with the licence server just now.");
                break;
            case Mint.Client.CheckOutcome.Unreachable:
                Say("The licence server could not be reached, so nothing changed.", true);
                break;
            case Mint.Client.CheckOutcome.Invalid:
                Say(result.Status.Message, true);
                break;
        }
    });

    async System.Threading.Tasks.Task Deactivate() => await Busy(async () =>
    {
        var ask = MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?", "Tally", MessageBoxButton.OKCancel);
        // Cancelling returns inside Busy, so the flag still resets.
        if (ask != MessageBoxResult.OK) return;
        var ok = await Licensing.Client!.DeactivateAsync();
        // The status is re-read after the call whether or not the server was reached, and then
        // passed to Set.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(ok ? "This PC is deactivated. The licence can now be used on another PC."
               : "The licence server could not be reached, so this PC is still activated.", !ok);
    });

    /// <summary>Shows the update that was already found in the background.</summary>
    void ShowPendingUpdate()
    {
        if (Licensing.PendingUpdate is not { } up) return;
        // Size is in bytes, and 1048576 is 1024 × 1024. For example, 15728640 bytes shows as 15.0
        // MB. TrimEnd drops the trailing newline when Notes is empty.
        _updateText.Text = $"Version {up.Version} is available ({up.Size / 1048576.0:0.0} MB). You have {Licensing.Version}.\n{up.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    async System.Threading.Tasks.Task CheckUpdate() => await Busy(async () =>
    {
        // The stale update is cleared first, so a failed check leaves no install button or pending
        // update behind.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var check = await Licensing.Client!.CheckForUpdateAsync();
            Licensing.PendingUpdate = check.Update;
            if (check.Update is not null) { ShowPendingUpdate(); return; }
            // Not entitled means a newer version exists but is not offered, and the current
            // version is described as still working.
            _updateText.Text = check.Entitled
                ? $"You have the latest version ({Licensing.Version})."
                : $"Version {check.LatestVersion} is out, but your licence's update period has ended. Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working.";
        }
        catch (Mint.Client.UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (Mint.Client.MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    async System.Threading.Tasks.Task Install() => await Busy(async () =>
    {
        // Does nothing when no update is pending, for example after a failed or empty check.
        if (Licensing.PendingUpdate is not { } update) return;
        try
        {
            // Progress<double> is created on the UI thread, so reports come back there and can set
            // the text directly. A report of 0.37 reads "37%".
            var download = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var path = await Licensing.Client!.DownloadUpdateAsync(update, download);
            _updateText.Text = "Verified. Windows will ask for permission to install it.";
            // Elevation makes Windows show a permission prompt. The Win32Exception handler below
            // covers an installer that is not allowed to start.
            Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART", asAdmin: true);
            // The app quits only if launching the installer did not throw.
            App.QuitForUpdate();
        }
        catch (Mint.Client.UpdateVerificationException ex) { _updateText.Text = ex.Message; }
        catch (Mint.Client.MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer was not allowed to start. Nothing was installed."; }
    });
}
