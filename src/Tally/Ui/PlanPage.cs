/*
 * Shows one card per network for setting a monthly data allowance and its renewal day, with how
 * much of that allowance the current cycle has used. Load reads the networks and a PlanStatus for
 * each through Read. Its second callback rebuilds the card list only when the page is not showing
 * it or the set of network ids has changed, and otherwise refreshes the existing cards. A card's
 * Save button checks both boxes, stores the plan, then calls Load so the figures reflect the new
 * allowance.
 */
using System.Windows;
using System.Windows.Controls;
using Tally.Core;

namespace Tally.Ui;

/// <summary>A metered modem or phone's allowance. One card per network that has a plan, or that
/// is a real adapter rather than a virtual or unknown one. The sidebar's filter does not apply
/// to this page.</summary>
public sealed class PlanPage : PageBase
{
    public override string Title => "Data plans";
    public override bool Filtered => false;

    /// <summary>
    /// Cards keyed by network id; the key set is compared with each load's ids to decide whether
    /// the list must be rebuilt.
    /// </summary>
    private readonly Dictionary<int, Card> _cards = [];
    private readonly StackPanel _list = new();
    /// <summary>
    /// Time of the last Load, taken from Fmt.Now and compared against LiveData.Now in Update.
    /// </summary>
    private long _loadedAt;

    public override void Shown() => Load();

    public override void Update(LiveData d)
    {
        // Reloads once a minute, so the days-remaining figures stay right.
        if (d.Now - _loadedAt >= 60) Load();
    }

    private void Load()
    {
        // Stamped when Load starts rather than when the data arrives, so the minute is counted
        // from the request.
        _loadedAt = Fmt.Now;
        Read(() =>
        {
            // One timestamp for every network, so all cards work out their cycle against the same
            // moment.
            var at = DateTime.Now;
            // Keeps a network if it has an allowance, or if its kind is neither Virtual nor
            // Unknown; a virtual adapter with PlanGb 5 stays, one with PlanGb 0 is dropped.
            return App.Data.Networks().Where(n => n.PlanGb > 0 || n.Kind is not (NetKind.Virtual or NetKind.Unknown))
                .Select(n => (n, PlanStatus.For(n, App.Data, at))).ToList();
        }, rows =>
        {
            // Set comparison means a change in order alone does not rebuild, so the panel keeps
            // the order it was first built in.
            if (Content != _list || !rows.Select(r => r.n.Id).ToHashSet().SetEquals(_cards.Keys))
            {
                _cards.Clear();
                _list.Children.Clear();
                var help = Kit.T("Set a monthly allowance for any network that has one, such as a phone's hotspot or a capped broadband line. Tally then shows what is left, where the month is heading, and warns at 50%, 80% and 100%.", 13, Kit.Dim, false, true);
                help.Margin = new Thickness(0, 0, 0, 14);
                _list.Children.Add(help);
                foreach (var (n, _) in rows)
                {
                    // Each card gets Load as its save callback, so saving re-reads every network's
                    // status.
                    var c = _cards[n.Id] = new Card(n, Load);
                    c.Root.Margin = new Thickness(0, 0, 0, 14);
                    _list.Children.Add(c.Root);
                }
                // The empty-state card follows the help text and appears only when no network
                // passed the filter.
                if (rows.Count == 0) _list.Children.Add(Kit.Card(Kit.T("No network has been seen yet. They appear here once data has moved over them.", 13, Kit.Dim, false, true), 16));
                Content = _list;
            }
            // Runs on every load, rebuilt or not; the lookup by id relies on _cards holding
            // exactly the ids in rows, which the check above ensures.
            foreach (var (n, s) in rows) _cards[n.Id].Show(s);
        });
    }

    /// <summary>
    /// Editor and readout for one network's plan; Show rewrites only the figures, never the two
    /// text boxes, so unsaved typing survives a refresh that does not rebuild the list.
    /// </summary>
    private sealed class Card
    {
        public readonly Border Root;
        private readonly int _net;
        private readonly TextBox _gb = new() { Width = 64 };
        private readonly TextBox _day = new() { Width = 44 };
        private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good, false, false);
        private readonly TextBlock _cycle = Kit.T("", 12.5, Kit.Dim, false, true);
        private readonly Stat _used = new("Used this cycle", 20), _left = new("Remaining", 20), _projected = new("Projected by the end of the cycle", 20), _days = new("Cycle renews", 20);
        private readonly Meter _meter = new(10);

        public Card(NetRow net, Action saved)
        {
            _net = net.Id;
            // Format 0.## shows up to two decimals and drops trailing zeros, so 2.50 appears as
            // 2.5.
            _gb.Text = net.PlanGb.ToString("0.##");
            _day.Text = net.BillDay.ToString();
            var save = new Button { Content = "Save" };
            save.Click += (_, _) =>
            {
                // Accepts 0 to 100000 GB, with 0 removing the plan; parsing follows the current
                // culture.
                if (!double.TryParse(_gb.Text.Trim(), out var gb) || gb is < 0 or > 100_000) { Say($"\"{_gb.Text}\" is not valid. Enter the allowance in GB, or 0 for no plan.", _gb); return; }
                // Days 1 to 31 are accepted whatever the length of the month.
                if (!int.TryParse(_day.Text.Trim(), out var day) || day is < 1 or > 31) { Say($"\"{_day.Text}\" is not valid. Enter the day of the month the plan renews, 1 to 31.", _day); return; }
                App.Data.SavePlan(_net, gb, day);
                _note.Foreground = Kit.Good;
                _note.Text = "Saved.";
                saved();
            };
            var head = Kit.Flow(10, Kit.T(net.Name, 16, null, true, false), Kit.T(net.KindName + (net.Adapter == "" ? "" : "  ·  " + net.Adapter), 12, Kit.Dim, false, false));
            Root = Kit.Card(Kit.Stack(14, head,
                Kit.Flow(8, "Monthly allowance", _gb, "GB", "     Renews on day", _day, "of the month", "  ", save, _note),
                _meter,
                Kit.Row(_used, _left, _projected, _days),
                _cycle), 16);
        }

        /// <summary>
        /// Shows the problem in the bad colour beside Save and moves focus to the box at fault;
        /// nothing is stored.
        /// </summary>
        private void Say(string problem, TextBox box) { _note.Foreground = Kit.Bad; _note.Text = problem; box.Focus(); }

        public void Show(PlanStatus s)
        {
            // End is treated as exclusive, so the last day shown is the day before it: End 1 Jun
            // prints as 31 May.
            var date = $"{s.End.AddDays(-1):d MMM}";
            // A DaysLeft of 1 reads as Tomorrow; any other value, including 0, reads as In N days.
            _days.Set(s.DaysLeft == 1 ? "Tomorrow" : $"In {s.DaysLeft} days", $"on {s.End:ddd d MMM}");
            _cycle.Text = $"This cycle runs from {s.Start:d MMM} to {date}. Only internet traffic counts towards a plan; traffic to other devices on the same network does not.";
            if (s.Allowance <= 0)
            {
                // A metered link with no allowance still shows what it is carrying, so a hotspot
                // without a plan is not invisible on this page.
                _meter.Set(0);
                _used.Set(Fmt.Size(s.Used), "no allowance set");
                _left.Set("–");
                _projected.Set(Fmt.Size(s.Projected), "at the rate so far");
                return;
            }
            // Below 80 is good, 80 to under 100 is watch, 100 and above is bad; a Pct of 85 gives
            // Watch.
            var brush = s.Pct >= 100 ? Kit.Bad : s.Pct >= 80 ? Kit.Watch : Kit.Good;
            _meter.Set(s.Pct, brush);
            _used.Set(Fmt.Size(s.Used), Fmt.Pct(s.Pct) + " of " + Fmt.Size(s.Allowance), brush);
            // The overage note appears only when Used exceeds Allowance.
            _left.Set(Fmt.Size(s.Remaining), s.Used > s.Allowance ? Fmt.Size(s.Used - s.Allowance) + " over" : null);
            bool over = s.Projected > s.Allowance;
            // A projection over the allowance is flagged in the watch colour; otherwise the
            // default colour is used.
            _projected.Set(Fmt.Size(s.Projected), over ? Fmt.Size(s.Projected - s.Allowance) + " over the allowance" : "within the allowance", over ? Kit.Watch : null);
        }
    }
}
