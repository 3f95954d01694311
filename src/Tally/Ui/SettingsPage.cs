/*
 * Lets the user switch alerts on or off, set the heavy-use threshold, pick a theme and choose
 * whether the app starts at sign-in, and lists facts about the installation. Shown copies stored
 * settings into the controls with _loaded cleared, so the theme callback and Save do nothing until
 * the copy is done. Save and PickTheme each load the settings, change only their own fields and
 * write them back, so a theme change does not undo saved alert choices. Start-up lives in the
 * current user's Run registry key rather than in the settings, and Update refreshes the About
 * table at most every 15 units of LiveData.Now.
 */
using System.Windows;
using System.Windows.Controls;
using Tally.Core;

namespace Tally.Ui;

public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";
    public override bool Filtered => false;

    /// <summary>
    /// Per-user Run key; a value named Tally here is what launches the app at sign-in.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Indexed by the pill value passed to PickTheme, so the order must match the pills built in
    /// the constructor: 0 system, 1 light, 2 dark.
    /// </summary>
    private static readonly string[] ThemeNames = ["system", "light", "dark"];

    private readonly StackPanel _themes;
    private readonly CheckBox _planOn = Check("Tell me when a data plan reaches 50%, 80% and 100% of its allowance");
    private readonly CheckBox _heavyOn = Check("Tell me when a single app uses more than");
    private readonly CheckBox _newOn = Check("Tell me when an app that has never used the network before does so");
    private readonly CheckBox _autostart = Check("Start Tally in the notification area when I sign in");
    private readonly TextBox _heavy = new() { Width = 56 };
    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good, false, true);
    private readonly Table _about = new(("", 1, false), ("", 3, false));
    /// <summary>
    /// False before the first Shown and while Shown copies settings into the controls; PickTheme
    /// and Save return early while it is false.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Time of the last About refresh; Shown resets it to 0 so the table refreshes on the next
    /// Update.
    /// </summary>
    private long _aboutAt;

    private static CheckBox Check(string text) => new() { Content = text, Foreground = Kit.Fg, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };

    private static FrameworkElement Line(params object[] parts) { var p = Kit.Flow(8, parts); p.Margin = new(0, 0, 0, 10); return p; }

    public SettingsPage()
    {
        var save = new Button { Content = "Save", HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 96 };
        save.Click += (_, _) => Save();
        // Start-up is applied as soon as the box is clicked, not through Save.
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        _saved.VerticalAlignment = VerticalAlignment.Center;
        // Built with 0 selected; Shown then checks the pill for the stored theme.
        _themes = Kit.Pills([("Match Windows", 0), ("Light", 1), ("Dark", 2)], 0, PickTheme);
        Content = Kit.Stack(14,
            Kit.Titled("Alerts", Kit.Stack(0,
                Line(_planOn),
                Line(_heavyOn, _heavy, "GB over the internet in one hour"),
                Line(_newOn),
                Kit.T("Each alert is a Windows notification and can be switched off by itself. Allowances are set on the Data plans page. Apps first seen in the 24 hours after Tally is installed are not announced, since at that point every app is new.", 12, Kit.Faint, false, true))),
            Kit.Row(14, [0.3, 2.0], save, _saved),
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Start-up", Kit.Stack(8, _autostart,
                Kit.T("Counting is done by the Tally Recorder service whether or not this window is open. The notification-area icon is what shows the current speed and delivers the alerts.", 12, Kit.Faint, false, true))),
            Kit.Titled("About this installation", _about));
    }

    private void PickTheme(int choice)
    {
        // Skips calls made while Shown sets the pill, so opening the page neither rewrites nor
        // reapplies the theme.
        if (!_loaded) return;
        var s = App.Data.LoadSettings();
        s.Theme = ThemeNames[choice];
        App.Data.SaveSettings(s);
        Kit.ApplyTheme(s.Theme);
    }

    public override void Shown()
    {
        _loaded = false;
        var s = App.Data.LoadSettings();
        _planOn.IsChecked = s.PlanAlerts;
        _heavyOn.IsChecked = s.HeavyAlerts;
        _heavy.Text = s.HeavyGb.ToString("0.##");
        _newOn.IsChecked = s.NewAppAlerts;
        ((RadioButton)_themes.Children[Math.Max(0, Array.IndexOf(ThemeNames, s.Theme))]).IsChecked = true;
        // Read from the registry each time the page is shown, so an entry removed elsewhere shows
        // as off.
        _autostart.IsChecked = AutostartOn();
        _saved.Text = "";
        _loaded = true;
        // Makes the next Update refresh the About table instead of waiting out the interval.
        _aboutAt = 0;
    }

    private void Save()
    {
        if (!_loaded) return;
        // The threshold must be 0.01 to 10000 GB even when the heavy-use alert is off, so a bad
        // value blocks saving the other boxes too.
        if (!double.TryParse(_heavy.Text.Trim(), out var gb) || gb is < 0.01 or > 10000)
        {
            _saved.Foreground = Kit.Bad;
            _saved.Text = $"\"{_heavy.Text}\" is not valid. Enter a number of GB from 0.01 to 10000.";
            _heavy.Focus();
            return;
        }
        // Loads fresh settings so fields not on this form, such as Theme, keep their stored
        // values.
        var s = App.Data.LoadSettings();
        s.PlanAlerts = _planOn.IsChecked == true;
        s.HeavyAlerts = _heavyOn.IsChecked == true;
        s.HeavyGb = gb;
        s.NewAppAlerts = _newOn.IsChecked == true;
        App.Data.SaveSettings(s);
        _saved.Foreground = Kit.Good;
        _saved.Text = "Saved. The recorder picks the new values up within a minute.";
    }

    public override void Update(LiveData d)
    {
        if (d.Now - _aboutAt < 15) return;   // reads the file size
        _aboutAt = d.Now;
        var s = d.Snap;
        // Checked in order: not recording or no snapshot; not yet tracing, showing the error if
        // there is one; service mode; otherwise counting inside this window.
        string rec = !d.Recording || s == null ? "Not running"
            : !s.Tracing ? (s.Error == "" ? "Starting" : s.Error)
            : s.Mode == "service" ? $"Background service, counting since {Fmt.Local(s.Started):ddd d MMM, HH:mm}"
            : $"This window only, counting since {Fmt.Local(s.Started):HH:mm}. Counting stops when Tally is closed.";
        // Stays null when there is no snapshot or no live network matches its id, and shows as a
        // dash.
        var now = s == null ? null : d.Nets.FirstOrDefault(n => n.Id == s.Net);
        // A nullable long; null shows as a dash in the table.
        var first = App.Data.FirstUsage();
        _about.SetRows([
            ["Version", Licensing.Version],
            ["Licence", Licensing.ShortLabel(Licensing.Status)],
            ["Recorder", rec],
            ["Network in use", now == null ? "–" : now.Name + "  ·  " + now.KindName],
            ["Events Windows dropped", s == null ? "–" : s.Lost == 0 ? "None since the recorder started" : $"{s.Lost:N0} since the recorder started; totals are slightly low"],
            ["Apps seen", d.Apps.Count.ToString()],
            ["History starts", first is long t ? Fmt.Local(t).ToString("d MMM yyyy, HH:mm") : "–"],
            ["Data file", Paths.DbFile],
            ["Data size", Fmt.Size(Db.FileSize())],
        ], (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.");
    }

    // -- Start-up ----------------------------------------------------------------------------
    // Written for the signed-in user rather than machine-wide, so enabling it needs no
    // elevation and removing it leaves nothing for another user. What starts is the
    // interactive tray process.

    /// <summary>Whether start-up is on. Reads the registry rather than keeping its own copy,
    /// so the checkbox always matches what Windows will actually do at sign-in.</summary>
    public static bool AutostartOn()
    {
        // OpenSubKey returns null when the key is missing, which counts as off.
        using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
        return k?.GetValue("Tally") != null;
    }

    public static void SetAutostart(bool on)
    {
        // Registry failures are logged rather than thrown, so the checkbox can read on while no
        // entry was written; the next Shown reads the registry and shows the real state.
        try
        {
            // CreateSubKey opens the key for writing and creates it if absent.
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so a folder with spaces still parses as one argument.
            if (on) k.SetValue("Tally", $"\"{Environment.ProcessPath}\" --tray");
            else k.DeleteValue("Tally", false);
        }
        catch (Exception ex) { Log.Write("Autostart: " + ex.Message); }
    }

    /// <summary>On the first launch of an installed copy, turns start-up on by default.
    /// A flag is kept so that switching it back off here sticks: without it, the next
    /// launch would quietly switch it straight back on.</summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // Returns early unless unins000.exe sits beside the executable, so copies without it
            // never have start-up switched on here.
            if (!System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Tally");
            // Once the flag exists this returns early, so later launches leave the user's choice
            // alone.
            if (k.GetValue("AutostartSet") != null) return;
            // The flag is written before start-up is enabled, so a failed SetAutostart is not
            // retried on later launches.
            k.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}
