using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Tally.Core;

namespace Tally.Ui;

/// <summary>Today, this week and this month against the ones before them, and where the
/// traffic went. The periods mean what they say; see Period.</summary>
public sealed class OverviewPage : PageBase
{
    public override string Title => "Overview";
    /// <summary>
    /// Period kinds for the Today, This week and This month tiles, in the same order as the heads
    /// array in Load.
    /// </summary>
    static readonly int[] Heads = [Period.Today, Period.Week, Period.Month];

    readonly Stat _now = new("Right now");
    readonly Stat _today = new("Today"), _week = new("This week"), _month = new("This month");
    readonly StackChart _chart = new() { Height = 250, Format = Fmt.Size };
    readonly Border _chartArea = new();
    readonly Border _topArea = new();
    /// <summary>
    /// Limit 6 keeps the card short; rows past that are dropped without a note because Sortable is
    /// false.
    /// </summary>
    readonly AppTable _top = new() { Limit = 6, Sortable = false };  // Busiest apps reads busiest first. Apps (All apps) is where it sorts.
    readonly TextBlock _topTitle = Kit.Caption("Busiest apps");
    readonly Border _notice = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// The period kind chosen in the pills, 0 to start; it also travels to Apps when a row is
    /// opened.
    /// </summary>
    int _kind;
    long _loadedAt;

    public OverviewPage()
    {
        var periods = Kit.Pills([("Today, by hour", Period.Today), ("This week, by day", Period.Week),
                                 ("This month, by day", Period.Month), ("Last 30 days", Period.Last30)],
                                _kind, k => { _kind = k; Load(); });

        var all = Kit.T("All apps  ›", 12.5, Kit.Accent, true);
        all.Cursor = Cursors.Hand; all.HorizontalAlignment = HorizontalAlignment.Right;
        all.MouseLeftButtonUp += (_, _) => Open(0);

        _top.Picked += Open;

        _top.Margin = new Thickness(0, 10, 0, 0);
        _chartArea.Margin = new Thickness(0, 14, 0, 0);
        _topArea.Child = Kit.Card(Kit.Stack(0,
            Kit.Row(0, [3, 1], _topTitle, all),
            _top), 16);

        Content = Kit.Stack(14,
            _notice,
            Kit.Tiles([_now, _today, _week, _month]),
            Kit.Card(Kit.Stack(0, periods, _chartArea), 16),
            _topArea);
    }

    /// <summary>Go to Apps showing this app under this page's period.</summary>
    void Open(int app)
    {
        // Pending carries the app and period kind to the Apps page before navigating; app 0 comes
        // from the "All apps" link.
        AppsPage.Pending = (app, _kind);
        Kit.Navigate?.Invoke("Apps");
    }

    public override void Shown() => Load();
    public override void Refilter() => Load();

    public override void Update(LiveData d)
    {
        // Counting shows live rates; otherwise the tile shows a dash and the notice below explains
        // why.
        if (d.Counting)
            _now.Set(Fmt.Rate(d.Snap.Down),
                     $"down  ·  {Fmt.Rate(d.Snap.Up)} up", Kit.Fg,
                     detail: d.Snap.Apps.Count == 1 ? "1 app active" : $"{d.Snap.Apps.Count} apps active");
        else
            _now.Set("–", "Not counting", Kit.Dim);

        // Why it isn't counting. Could be that the recorder is not running at all,
        // that it reported an error, or that it is still starting.
        string? notice =
            d.Counting ? null :
            !d.Recording ? "Tally's recorder is not running, so nothing is being counted. " +
                           "It is a Windows service called “Tally Recorder”, installed by the " +
                           "setup program; start it from Services, or run the setup program again."
            : d.Snap.Error != "" ? d.Snap.Error
            : "The recorder is starting.";

        _notice.Visibility = notice == null ? Visibility.Collapsed : Visibility.Visible;
        // The Tag holds the text last shown, so an unchanged notice is not rebuilt on every live
        // update.
        if (notice != null && (_notice.Child as Border)?.Tag as string != notice)
        {
            var icon = new TextBlock
            {
                Text = "\uE7BA", FontFamily = new("Segoe MDL2 Assets"), FontSize = 20,
                Foreground = Kit.Watch, Margin = new(0, 0, 14, 0),
            };
            var dock = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            dock.Children.Add(icon);
            dock.Children.Add(Kit.T(notice, 13, italic: true));
            var box = new Border { Child = Kit.Card(dock, 16), Tag = notice };
            _notice.Child = box;
        }

        // Reloads at most once a minute from live updates, measured from the last Load started by
        // any path.
        if (d.Now - _loadedAt >= 60) Load();
    }

    void Load()
    {
        // Stamped before the background read, so a slow read does not trigger another one from
        // Update.
        _loadedAt = Fmt.Now;
        // Filter values are captured here on the UI thread so the background read uses the ones in
        // force when it began.
        int net = View.Net, scope = View.Scope;
        var at = Period.Of(_kind);            // this filter's period, by the hour or by the day
        Read(() =>
        {
            var db = App.Data;
            // Each tile compares a period with the one before it, e.g. this week against last
            // week, each under the same network and scope filter.
            var tiles = Heads.Select(k => Period.Of(k)).Select(p =>
                (p, cur: db.Totals(p.From, p.To, net, scope), prev: db.Totals(p.PrevFrom, p.PrevTo, net, scope)))
                .ToArray();
            // The chart groups by app as well, so it needs them all, not just the busiest few.
            return (tiles, series: db.Series(at.From, at.To, at.BucketSec, net, scope), apps: db.Apps());
        }, r =>
        {
            // The tiles always count their own day, week and month.
            var heads = new[] { _today, _week, _month };
            for (int i = 0; i < heads.Length; i++)
            {
                var (p, cur, prev) = r.tiles[i];
                double n = cur.Down + cur.Up, before = prev.Down + prev.Up;
                heads[i].Set(Fmt.Size(n), $"↓ {Fmt.Size(cur.Down)}   ↑ {Fmt.Size(cur.Up)}",
                    detail: Compare(n, before, p.PrevName));
            }

            // Over the period the filter is for.
            var info = new Buckets(at);
            _chart.LabelEvery = info.LabelEvery;
            _chart.Set(info.Labels, info.ByApp(r.series, r.apps), info.Tips);
            _chartArea.Child = _chart;

            _topTitle.Text = "BUSIEST APPS  ·  " + at.Name.ToUpperInvariant();
            // The busiest list is summed from the chart series, so it covers exactly the chart's
            // period and filters.
            _top.Set(r.series.GroupBy(x => x.App).Select(g =>
                (r.apps.GetValueOrDefault(g.Key),
                 new UsageRow { App = g.Key, Down = g.Sum(x => x.Down), Up = g.Sum(x => x.Up) }))
                .OrderByDescending(x => x.Item2.Total).ToList(),
                "Nothing has used the network in this period yet.");
        });
    }

    /// <summary>The second line of a figure tile: which period this one is against,
    /// and whether it was up or down and by how much. Plain words, not trend arrows.</summary>
    static string Compare(double n, double before, string name)
    {
        // A zero or missing previous period would make the percentage meaningless, so it is named
        // instead.
        if (before <= 0) return "Nothing recorded for " + name;
        double pct = (n - before) / before * 100;
        // Changes under 1% either way read as the same.
        if (Math.Abs(pct) < 1) return "About the same as " + name;
        // Ten times or more switches to a multiple, e.g. 5 GB against 400 MB reads "▲ 13× as much"
        // instead of 1150%.
        return n >= before * 10 ? $"▲ {n / before:0}× as much as " + name
                                : (pct > 0 ? $"▲ {pct:0}% more than " : $"▼ {-pct:0}% less than ") + name;
    }
}
