/*
 * Shows what is moving right now: total download and upload speed, a five-minute speed chart, and
 * a grid of the apps currently using the network. Everything is driven by Update, which reads only
 * the LiveData it is given and rebuilds the grid from scratch each time. When the recorder is not
 * counting, the tiles show dashes and the grid shows a single message row.
 */
using System.Windows;
using System.Windows.Controls;
using Tally.Core;

namespace Tally.Ui;

/// <summary>Live: what is moving right now.</summary>
public sealed class LivePage : PageBase
{
    public override string Title => "Live";
    /// <summary>
    /// Update reads only LiveData, never View.Net or View.Scope.
    /// </summary>
    public override bool Filtered => false;

    private readonly Stat _down = new("Downloading now"), _up = new("Uploading now"), _active = new("Apps using the network");
    private readonly LineChart _chart = new() { Height = 190, Format = Fmt.Rate, GapSec = 10 };
    private readonly Grid _list = new();

    public LivePage()
    {
        // Star widths in the ratio 3:2:1:1, taken from Cols, so the app column gets three sevenths
        // of the width.
        foreach (var (_, weight, _) in Cols)
            _list.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });
        Content = Kit.Stack(14,
            Kit.Tiles(_down, _up, _active),
            Kit.Titled("Total speed  ·  last 5 minutes", _chart),
            Kit.Titled("Using the network right now  ·  internet and local network together", _list));
    }

    /// <summary>One cell of the live list, aligned with the header over it.</summary>
    private void Put(FrameworkElement e, int row, int col)
    {
        e.HorizontalAlignment = Cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        e.VerticalAlignment = VerticalAlignment.Center;
        // Every column except the first gets a 10 gap on its left. Data rows get 7 above; the
        // header row gets 8 below instead.
        e.Margin = new Thickness(col == 0 ? 0 : 10, row == 0 ? 0 : 7, 0, row == 0 ? 8 : 0);
        Grid.SetRow(e, row);
        Grid.SetColumn(e, col);
        _list.Children.Add(e);
    }

    public override void Update(LiveData d)
    {
        // When the recorder is not counting, the app list is treated as empty, which leads to the
        // message row further down.
        var apps = d.Counting ? d.Snap.Apps : new List<LiveApp>();
        _down.Set(d.Counting ? Fmt.Rate(d.Snap.Down) : "–", color: Kit.DownColor);
        _up.Set(d.Counting ? Fmt.Rate(d.Snap.Up) : "–", color: Kit.UpColor);
        _active.Set(d.Counting ? apps.Count.ToString() : "–", d.Counting ? null : "Not counting");

        // Scales to 110% of the highest download or upload sample, with a floor of 102400 so a
        // quiet line does not fill the chart. DefaultIfEmpty keeps Max from throwing when there
        // are no samples yet.
        _chart.YMax = StackChart.Nice(Math.Max(102400, (d.SpeedDown.Concat(d.SpeedUp).DefaultIfEmpty(0).Max()) * 1.1));
        // The window runs from 300 before Now up to Now, matching the "last 5 minutes" title.
        _chart.Set(d.SpeedTs, d.Now - 300, d.Now, new ChartSeries { Name = "Download", Stroke = Kit.DownColor, Values = d.SpeedDown, Fill = true },
                                                  new ChartSeries { Name = "Upload", Stroke = Kit.UpColor, Values = d.SpeedUp });

        // The grid is rebuilt on every update, so rows and children are both cleared before the
        // header is laid out again.
        _list.Children.Clear();
        _list.RowDefinitions.Clear();
        _list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var c = 0; c < Cols.Length; c++) Put(Kit.T(Cols[c].Name, 11.5, Kit.Dim, bold: true), 0, c);
        // With no row set, the rule sits in row 0 along the bottom edge and forms the line under
        // the header.
        var rule = new Border { Height = 1, Background = Kit.Line, VerticalAlignment = VerticalAlignment.Bottom };
        Grid.SetColumnSpan(rule, Cols.Length);
        _list.Children.Add(rule);

        if (apps.Count == 0)
        {
            _list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var empty = Kit.T(d.Counting ? "Nothing is using the network at the moment." : "The recorder is not counting, so there is nothing live to show.", 12.5, Kit.Faint);
            empty.Margin = new Thickness(0, 10, 0, 4);
            Grid.SetRow(empty, 1);
            Grid.SetColumnSpan(empty, Cols.Length);
            _list.Children.Add(empty);
            return;
        }
        // Data rows start at 1 because row 0 holds the header.
        for (var i = 0; i < apps.Count; i++)
        {
            _list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            d.Apps.TryGetValue(apps[i].Id, out var info);
            // Shows "…" while the app's details are not yet in d.Apps.
            var name = Kit.T(info?.Name ?? "…", 13);
            name.Margin = new Thickness(10, 0, 0, 0);
            var cell = new StackPanel { Orientation = Orientation.Horizontal };
            cell.Children.Add(AppIcons.For(info, 18));
            cell.Children.Add(name);
            Put(cell, i + 1, 0);
            Put(Kit.T(info?.Publisher ?? "", 12.5, Kit.Dim), i + 1, 1);
            // Rates under 1024 are drawn faint, so only apps moving at least that much stand out.
            Put(Kit.T(Fmt.Rate(apps[i].Down), 12.5, apps[i].Down >= 1024 ? Kit.Fg : Kit.Faint), i + 1, 2);
            Put(Kit.T(Fmt.Rate(apps[i].Up), 12.5, apps[i].Up >= 1024 ? Kit.Fg : Kit.Faint), i + 1, 3);
        }
    }

    /// <summary>Column name, share of the width, and whether the numbers go on the right.</summary>
    private static readonly (string Name, double Weight, bool Right)[] Cols =
    {
        ("App", 3, false), ("Publisher", 2, false), ("Download", 1, true), ("Upload", 1, true),
    };
}
