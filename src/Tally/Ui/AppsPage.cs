/*
 * Shows network usage per app for a chosen period: a table of every app, plus a detail card for
 * one selected app. Period pills, table clicks, the back glyph, a pending request from elsewhere
 * and the live tick all feed into Load, which rereads everything for the current period, view
 * filter and selected app. Load splits its work between a data delegate and a delegate that fills
 * the table and detail card. `_app` of 0 means no app is selected, and the detail card stays
 * collapsed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Tally.Core;

namespace Tally.Ui;

/// <summary>Apps: every programme that has used the network in the period.</summary>
public sealed class AppsPage : PageBase
{
    /// <summary>
    /// Set from outside to open a given app over a given period kind; Shown consumes it once and
    /// clears it.
    /// </summary>
    public static (int App, int Period)? Pending;
    public override string Title => "Apps";

    /// <summary>
    /// `_kind` is the pill index passed to Period.Of; `_app` is the selected app id, with 0 meaning
    /// none.
    /// </summary>
    private int _kind, _app;
    /// <summary>
    /// Time of the last Load, compared against LiveData.Now in Update to decide when to reload.
    /// </summary>
    private long _loadedAt;
    private readonly StackPanel _pills;
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);
    private readonly AppTable _table = new();
    private readonly Border _body = new(), _detail = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _tableTitle = Kit.Caption("Apps");
    private readonly Border _tableCard;
    private readonly DockPanel _appHead = new();
    private readonly Stat _appTotal = new("Total"), _appDown = new("Downloaded"), _appUp = new("Uploaded"), _appShare = new("Share of all usage");
    private readonly StackChart _appChart = new() { Height = 200, Format = Fmt.Size };
    private readonly HourStrip _hours = new() { Format = Fmt.Size };
    private readonly TextBlock _hoursText = Kit.T("", 12.5, Kit.Dim, italic: true);
    private readonly TextBlock _chartTitle = Kit.Caption("Usage over time");

    public AppsPage()
    {
        _pills = Kit.Pills(new[] { ("Today", Period.Today), ("Yesterday", Period.Yesterday), ("This week", Period.Week), ("This month", Period.Month), ("Last 30 days", Period.Last30) }, _kind, k => { _kind = k; Load(); });
        var export = new Button { Content = "Export this table" };
        var dump = new Button { Content = "Export every reading" };
        export.Click += delegate { Export("tally-apps", "apps", (p, f) => Tally.Core.Export.Apps(App.Data, p.From, p.To, View.Net, View.Scope, f)); };
        dump.Click += delegate { Export("tally-readings", "readings", (p, f) => Tally.Core.Export.Detail(App.Data, p.From, p.To, View.Net, View.Scope, f)); };

        // Clicking the app that is already selected sets `_app` back to 0 and closes the detail;
        // clicking any other app selects it.
        _table.Picked += id => { _app = id == _app ? 0 : id; Load(); };

        var back = Kit.T("\uE711", 12, Kit.Dim);
        back.FontFamily = new FontFamily("Segoe MDL2 Assets");
        back.Cursor = Cursors.Hand;
        back.Padding = new Thickness(8);
        back.VerticalAlignment = VerticalAlignment.Top;
        // The glyph in the detail card's header clears the selection, the same as clicking the
        // selected row again.
        back.MouseLeftButtonUp += delegate { _app = 0; Load(); };
        var head = new DockPanel();
        DockPanel.SetDock(back, Dock.Right);
        head.Children.Add(back);
        head.Children.Add(_appHead);
        _detail.Child = Kit.Card(Kit.Stack(14,
            head,
            Kit.Row(_appTotal, _appDown, _appUp, _appShare),
            Kit.Stack(0, _chartTitle, _appChart),
            Kit.Stack(8, Kit.Caption("Hours of the day it was active"), _hours, _hoursText)));

        _tableCard = Kit.Card(Kit.Stack(0, _tableTitle, _table));
        _body.Child = Kit.Stack(14, _detail, _tableCard);

        Content = Kit.Stack(14, Kit.Bar(_pills, _note, export, dump), _body);
    }

    /// <summary>Exports the table for the chosen period, saying where it went.</summary>
    private void Export(string name, string what, Func<Period, string, int> write)
    {
        // The period is resolved when the export starts, so it uses the pill that is chosen at
        // that moment.
        var p = Period.Of(_kind);
        Kit.RunExport(_note, name, what, file => write(p, file));
    }

    public override void Shown()
    {
        _note.Text = "";
        // Arriving from a Chart opens that app over the period that Chart was showing.
        if (Pending is { } p)
        {
            // The request is cleared before use, so later visits to the page open normally.
            var (app, kind) = p;
            Pending = null;
            _app = app;
            _kind = kind;
            // First throws if no pill has this kind as its Tag. When the pill had to be checked,
            // the method returns without calling Load itself; it only falls through to Load when
            // that pill was already checked.
            var pill = _pills.Children.OfType<RadioButton>().First(b => (int)b.Tag == kind);
            if (pill.IsChecked != true) { pill.IsChecked = true; return; }
        }
        Load();
    }

    public override void Refilter() => Load();

    /// <summary>
    /// Reloads at most once every 60 units of LiveData.Now, so the table keeps up with new readings
    /// without reloading on every tick.
    /// </summary>
    public override void Update(LiveData d) { if (d.Now - _loadedAt >= 60) Load(); }

    private void Load()
    {
        _loadedAt = Fmt.Now;
        // The filter and selection are copied into locals, so the data delegate works with the
        // values from the moment Load was called, even if they change before it runs.
        var (net, scope, app) = (View.Net, View.Scope, _app);
        var p = Period.Of(_kind);
        Read(
            () =>
            {
                var db = App.Data;
                var all = db.ByApp(p.From, p.To, net, scope);
                // Hourly rows are fetched only for a selected app. They feed the hour-of-day strip
                // and, for hourly periods, the chart as well.
                var hours = app == 0 ? new List<UsageRow>() : db.Series(p.From, p.To, 3600, net, scope, app);
                // For hourly periods the chart reuses the hourly rows; for other periods a second
                // query is made at the period's own bucket size.
                var buckets = app == 0 ? new List<UsageRow>() : p.Hourly ? hours : db.Series(p.From, p.To, p.BucketSec, net, scope, app);
                return (all, hours, buckets, Apps: db.Apps());
            },
            v =>
            {
                // Pluralises the count: 1 gives "1 APP", 3 gives "3 APPS".
                _tableTitle.Text = $"{v.all.Count} APP{(v.all.Count == 1 ? "" : "S")}  ·  {p.Name.ToUpperInvariant()}  ·  CLICK ONE FOR ITS OWN CHART";
                _table.Set(v.all.Select(u => (v.Apps.GetValueOrDefault(u.App), u)).ToList(), "Nothing has used the network in this period yet.");

                _detail.Visibility = app == 0 ? Visibility.Collapsed : Visibility.Visible;
                if (app == 0) return;
                v.Apps.TryGetValue(app, out var info);
                // An app selected in one period may have no row in another; an empty row then
                // shows zero totals.
                var row = v.all.FirstOrDefault(u => u.App == app) ?? new UsageRow();
                var overall = v.all.Sum(u => u.Total);

                _appHead.Children.Clear();
                var icon = AppIcons.For(info, 32);
                icon.Margin = new Thickness(0, 0, 14, 0);
                icon.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(icon, Dock.Left);
                _appHead.Children.Add(icon);

                // Services show a fixed hosting note instead of a path. With no app info, this
                // part and the others come out empty and are dropped by the filter below.
                var where = info == null ? "" : info.IsService ? "A Windows service, hosted by svchost.exe" : info.Path;
                var detail = string.Join("  ·  ", new[] { info?.Publisher ?? "", where, info == null ? "" : $"first seen {Fmt.Local(info.FirstSeen):d MMM yyyy}" }.Where(s => s != ""));
                _appHead.Children.Add(Kit.Stack(2, Kit.T(info?.Name ?? "?", 17, bold: true), Kit.T(detail, 12, Kit.Dim)));
                _appTotal.Set(Fmt.Size(row.Total), sub: p.Name);
                _appDown.Set(Fmt.Size(row.Down), color: Kit.DownColor);
                _appUp.Set(Fmt.Size(row.Up), color: Kit.UpColor);
                // A zero overall total gives 0% rather than dividing by zero.
                _appShare.Set(Fmt.Pct(overall > 0 ? row.Total / overall * 100 : 0));

                var b = new Buckets(p);
                _chartTitle.Text = p.Hourly ? "USAGE BY HOUR" : "USAGE BY DAY";
                _appChart.LabelEvery = b.LabelEvery;
                _appChart.Set(b.Labels, b.DownUp(v.buckets), b.Tips);

                var hours = new double[24];
                // Folds every reading into its local hour of day, so 09:xx readings from different
                // days all add to slot 9.
                foreach (var u in v.hours) hours[Fmt.Local(u.Ts).Hour] += u.Total;
                _hours.Set(hours);
                // Hours from the start of the period to now or its end, whichever is earlier,
                // rounded up and at least 1; for example, 5400 elapsed gives (5400+3599)/3600 = 2.
                var span = Math.Max(1, (Math.Min(Fmt.Now, p.To) - p.From + 3599) / 3600);
                // On ties the earliest hour wins. The end hour wraps, so a busiest hour of 23
                // reads "23:00 and 00:00".
                var busiest = Array.IndexOf(hours, hours.Max());
                _hoursText.Text = v.hours.Count == 0
                    ? "Not active in this period."
                    : $"Active in {v.hours.Count} of the {span} hour{(span == 1 ? "" : "s")} in this period so far; busiest between {busiest:00}:00 and {(busiest + 1) % 24:00}:00.";
            });
    }
}
