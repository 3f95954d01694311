using Tally.Core;

namespace Tally.Ui;

/// <summary>
/// A period cut into its histogram buckets. Daily periods are bucketed by calendar day
/// rather than by 86 400-second steps, so they line up with hour 00 instead of being
/// off by the timezone offset.
/// </summary>
public sealed class Buckets
{
    /// <summary>
    /// Buckets run 0 to Count − 1; IndexOf returns −1 for anything outside.
    /// </summary>
    public int Count;
    public string[] Labels = Array.Empty<string>();
    public string[] Tips = Array.Empty<string>();
    public int LabelEvery = 1;

    private readonly Period _period;

    public Buckets(Period p)
    {
        _period = p;
        var from = Fmt.Local(p.From);

        // Hourly periods are always 24 buckets, labelled 00:00 to 23:00.
        if (p.Hourly)
        {
            Count = 24;
            LabelEvery = 3;
            Labels = Enumerable.Range(0, 24).Select(h => h.ToString("00") + ":00").ToArray();
            Tips = Enumerable.Range(0, 24).Select(h => $"{from:ddd d MMM}, {h:00}:00–{(h + 1) % 24:00}:00").ToArray();
        }
        else
        {
            // Date span, so DST does not give a fall-back day 25 hours.
            Count = (int)Math.Round((Fmt.Local(p.To) - from).TotalDays);
            // Every third label on longer ranges so they do not overlap.
            LabelEvery = Count <= 10 ? 1 : 3;
            var days = Enumerable.Range(0, Count).Select(i => from.AddDays(i)).ToArray();
            Labels = days.Select(d => d.ToString(Count <= 10 ? "ddd d" : "d MMM")).ToArray();
            Tips = days.Select(d => d.ToString("dddd d MMM")).ToArray();
        }
    }

    public int IndexOf(long ts)
    {
        int i = _period.Hourly
            ? (int)((ts - _period.From) / 3600)
            : (Fmt.Local(ts).Date - Fmt.Local(_period.From).Date).Days;
        return i < 0 || i >= Count ? -1 : i;
    }

    /// <summary>The top apps, one per series colour, stacked, with the rest collected as "Everything else".</summary>
    public List<StackSeries> ByApp(List<UsageRow> rows, Dictionary<int, AppRow> apps)
    {
        // Ranked by total across the whole period, at most one app per series colour.
        var top = rows.GroupBy(r => r.App).OrderByDescending(g => g.Sum(r => r.Total))
            .Select(g => g.Key).Take(Kit.SeriesColors.Length).ToList();
        var groups = top.Select((id, i) => new StackSeries
        {
            Name = apps.TryGetValue(id, out var a) ? a.Name : "?",
            Fill = Kit.SeriesColors[i],
            Values = new double[Count],
        }).ToList();
        var other = new StackSeries { Name = "Everything else", Fill = Kit.Grey, Values = new double[Count] };

        foreach (var r in rows)
        {
            int i = IndexOf(r.Ts);
            if (i < 0) continue;
            int k = top.IndexOf(r.App);
            (k >= 0 ? groups[k] : other).Values[i] += r.Total;
        }
        // "Everything else" is added only when it holds something, so it never appears as an empty
        // series.
        if (other.Values.Any(v => v > 0)) groups.Add(other);
        return groups;
    }

    /// <summary>Network traffic: downloaded above zero, uploaded mirrored below.</summary>
    public List<StackSeries> DownUp(List<UsageRow> rows)
    {
        var down = new StackSeries { Name = "Downloaded", Fill = Kit.DownColor, Values = new double[Count] };
        var up = new StackSeries { Name = "Uploaded", Fill = Kit.UpColor, Values = new double[Count] };
        foreach (var r in rows)
        {
            int i = IndexOf(r.Ts);
            if (i < 0) continue;
            // Both go in as positive sums; the series names and colours tell them apart when
            // drawn.
            down.Values[i] += r.Down;
            up.Values[i] += r.Up;
        }
        return new List<StackSeries> { down, up };
    }
}
