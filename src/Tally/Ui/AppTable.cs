using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Tally.Core;

namespace Tally.Ui;

/// <summary>The little table of apps and what each one used. It makes no queries of its
/// own; its callers pass the rows in and call it again when the numbers change.</summary>
public sealed class AppTable : StackPanel
{
    /// <summary>
    /// Width is a star weight shared by the header grid and every row grid, so columns line up;
    /// Right right-aligns the cell, which suits the three byte counts.
    /// </summary>
    static readonly (string Name, double Width, bool Right)[] Cols =
    [
        ("App", 3.2, false), ("Publisher", 2, false), ("Downloaded", 1, true),
        ("Uploaded", 1, true), ("Total", 1, true), ("Share of total", 1.7, false),
    ];

    List<(AppRow? App, UsageRow Usage)> _rows = [];
    string _empty = "";
    /// <summary>
    /// Column 4 (Total) descending by default, so an unsorted table opens busiest first.
    /// </summary>
    int _sort = 4; bool _descending = true;

    /// <summary>How many rows. Apps beyond that are counted in the note at the bottom.</summary>
    public int Limit = 250;
    /// <summary>When false, the headings do nothing and the rows are drawn in the order given.
    /// A list of busiest apps is busiest whatever you say, and being able to re-sort it into
    /// "A to Z" only makes it confusing.</summary>
    public bool Sortable = true;

    /// <summary>The row the user picked, to be opened somewhere with more rows and a time picker.</summary>
    public event Action<int>? Picked;

    public void Set(List<(AppRow? App, UsageRow Usage)> rows, string empty)
    {
        // The list is kept by reference and re-sorted on each Build, so the caller's order only
        // shows when Sortable is false.
        _rows = rows; _empty = empty; Build();
    }

    static Grid Columns()
    {
        var g = new Grid();
        foreach (var c in Cols) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
        return g;
    }
    static void Put(Grid g, FrameworkElement e, int col)
    {
        e.HorizontalAlignment = Cols[col].Right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
        e.VerticalAlignment = VerticalAlignment.Center;
        // Every column but the first gets a 10 px gap on its left; the first sits flush with the
        // row padding.
        e.Margin = new Thickness(col == 0 ? 0 : 10, 0, 0, 0);
        Grid.SetColumn(e, col); g.Children.Add(e);
    }

    void Build()
    {
        Children.Clear();

        var heads = Columns();
        heads.Margin = new Thickness(8, 0, 8, 8);
        for (int i = 0; i < Cols.Length; i++)
        {
            // Copied so each click handler captures its own column rather than the shared loop
            // variable.
            int col = i;
            var b = Kit.T(Cols[i].Name + (Sortable && i == _sort ? _descending ? "  ▾" : "  ▴" : ""),
                11.5, Sortable && i == _sort ? Kit.Fg : Kit.Dim, true);
            if (Sortable)
            {
                b.Cursor = Cursors.Hand;
                // Clicking the current column flips direction; a new column starts descending for
                // the byte columns (2 and up) and ascending for App and Publisher.
                b.MouseLeftButtonUp += (_, _) => { _descending = col == _sort ? !_descending : col >= 2; _sort = col; Build(); };
            }
            Put(heads, b, i);
        }
        Children.Add(heads);
        Children.Add(new Border { Height = 1, Background = Kit.Line, Margin = new Thickness(0, 0, 0, 4) });

        if (_rows.Count == 0)
        {
            var none = Kit.T(_empty, 12.5, Kit.Faint, italic: true);
            none.Margin = new Thickness(8, 8, 0, 4);
            Children.Add(none);
            return;
        }

        // Shares are of all rows passed in, not just the ones shown under Limit, so the visible
        // percentages can sum to under 100.
        double all = _rows.Sum(r => r.Usage.Total);
        // With Sortable false this still sorts by Total descending from the defaults, since _sort
        // and _descending never change.
        Func<(AppRow? App, UsageRow Usage), IComparable> key = _sort switch
        {
            0 => r => r.App?.Name ?? "",
            1 => r => r.App?.Publisher ?? "",
            2 => r => r.Usage.Down,
            3 => r => r.Usage.Up,
            _ => r => r.Usage.Total,
        };
        var rows = (_descending ? _rows.OrderByDescending(key) : _rows.OrderBy(key)).ToList();

        foreach (var (a, u) in rows.Take(Limit))
        {
            var row = Columns();

            var name = Kit.T(a?.Name ?? "?", 13);
            name.Margin = new Thickness(10, 0, 0, 0);
            var lead = new DockPanel();
            var icon = AppIcons.For(a, 18);
            DockPanel.SetDock(icon, Dock.Left); lead.Children.Add(icon); lead.Children.Add(name);
            Put(row, lead, 0);

            Put(row, Kit.T(a?.Publisher ?? "", 12.5, Kit.Dim), 1);
            Put(row, Kit.T(Fmt.Size(u.Down), 12.5, Kit.Dim), 2);
            Put(row, Kit.T(Fmt.Size(u.Up), 12.5, Kit.Dim), 3);
            Put(row, Kit.T(Fmt.Size(u.Total), 12.5, right: true), 4);

            // A zero total would divide by zero; every share is then 0. For example 30 MB of 120
            // MB gives 25.
            double share = all > 0 ? u.Total / all * 100 : 0;
            var pct = Kit.T(Fmt.Pct(share), 12, Kit.Dim);
            pct.Width = 42; pct.TextAlignment = TextAlignment.Right;
            var bar = new Meter(6) { VerticalAlignment = VerticalAlignment.Center };
            bar.Set(share);
            var shareCell = new DockPanel();
            DockPanel.SetDock(pct, Dock.Right); shareCell.Children.Add(pct); shareCell.Children.Add(bar);
            Put(row, shareCell, 5);

            var card = new Border
            {
                Child = row,
                Padding = new Thickness(8, 6, 8, 6),
                CornerRadius = new CornerRadius(6),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
            };
            card.MouseEnter += (_, _) => card.Background = Kit.Hover;
            card.MouseLeave += (_, _) => card.Background = Brushes.Transparent;
            // Copied into a local so the click reports this row's app id.
            int id = u.App;
            card.MouseLeftButtonUp += (_, _) => Picked?.Invoke(id);
            Children.Add(card);
        }

        // The note shows only on the sortable table; a capped busiest list stays silent about the
        // rest.
        if (rows.Count > Limit && Sortable)
        {
            var more = Kit.T($"And {rows.Count - Limit} more. The CSV export has them all.", 12, Kit.Faint);
            more.Margin = new Thickness(8, 8, 0, 0);
            Children.Add(more);
        }
    }
}
