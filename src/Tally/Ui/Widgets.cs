using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Tally.Core;

namespace Tally.Ui;

/// <summary>The network and scope the pages are filtered by; net 0 is every network, scope 0 the
/// internet, 1 the local network and -1 both.</summary>
public static class View
{
    public static int Net { get; private set; }
    public static int Scope { get; private set; }
    public static event Action? Changed;

    public static void Set(int net, int scope)
    {
        if (net == Net && scope == Scope) return;
        (Net, Scope) = (net, scope);
        Changed?.Invoke();
    }
}

/// <summary>A labelled figure: the value, a line under it and an optional detail.</summary>
public sealed class Stat : StackPanel
{
    readonly TextBlock _value, _sub = Kit.T("", 12.5, Kit.Dim, wrap: true), _detail = Kit.T("", 12, Kit.Faint, wrap: true);

    public Stat(string label, double size = 26)
    {
        _value = Kit.T("–", size, semibold: true);
        Children.Add(Kit.Caption(label));
        Children.Add(_value);
        Children.Add(_sub);
        Children.Add(_detail);
    }

    public void Set(string value, string? sub = null, Brush? color = null, string? detail = null)
    {
        _value.Text = value;
        _value.Foreground = color ?? Kit.Fg;
        _sub.Text = sub ?? "";
        _detail.Text = detail ?? "";
        _sub.Visibility = sub == null ? Visibility.Collapsed : Visibility.Visible;
        _detail.Visibility = detail == null ? Visibility.Collapsed : Visibility.Visible;
    }
}

/// <summary>A bar filled to a percentage, capped at full.</summary>
public sealed class Meter : Grid
{
    readonly Border _fill = new() { HorizontalAlignment = HorizontalAlignment.Left };
    double _pct;

    public Meter(double height)
    {
        Height = height;
        Children.Add(new Border { Background = Kit.Line, CornerRadius = new CornerRadius(height / 2) });
        _fill.CornerRadius = new CornerRadius(height / 2);
        Children.Add(_fill);
        SizeChanged += (_, _) => Draw();
    }

    public void Set(double pct, Brush? brush = null)
    {
        _pct = Math.Clamp(pct, 0, 100);
        _fill.Background = brush ?? Kit.Accent;
        Draw();
    }

    void Draw() => _fill.Width = ActualWidth * _pct / 100;
}

/// <summary>A plain table of text, its columns weighted like the app table's.</summary>
public sealed class Table : Grid
{
    readonly (string Name, double Width, bool Right)[] _cols;

    public Table(params (string Name, double Width, bool Right)[] cols)
    {
        _cols = cols;
        foreach (var c in cols) ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(c.Width, GridUnitType.Star) });
    }

    /// <summary>Redraws every row; <paramref name="color"/> gives each cell's brush by row and column.</summary>
    public void SetRows(string[][] rows, Func<int, int, Brush> color, string empty)
    {
        Children.Clear();
        RowDefinitions.Clear();
        var row = 0;
        if (_cols.Any(c => c.Name != ""))
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < _cols.Length; c++) Put(Kit.T(_cols[c].Name, 11.5, Kit.Dim, bold: true), row, c);
            row++;
        }
        if (rows.Length == 0)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var none = Kit.T(empty, 12.5, Kit.Faint, italic: true);
            Grid.SetColumnSpan(none, _cols.Length);
            Put(none, row, 0);
            return;
        }
        for (int r = 0; r < rows.Length; r++, row++)
        {
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < _cols.Length && c < rows[r].Length; c++)
                Put(Kit.T(rows[r][c], 12.5, color(r, c), wrap: true), row, c);
        }
    }

    void Put(TextBlock t, int row, int col)
    {
        t.Margin = new Thickness(col == 0 ? 0 : 10, 4, 0, 4);
        if (_cols[col].Right) t.TextAlignment = TextAlignment.Right;
        Grid.SetRow(t, row);
        Grid.SetColumn(t, col);
        Children.Add(t);
    }
}

/// <summary>A list to pick one value from, as the header's filters.</summary>
public sealed class Dropdown : ComboBox
{
    bool _filling;

    /// <summary>Raised with the value when the user picks an item, not when SetItems fills it.</summary>
    public event Action<int>? Picked;

    public int Value => SelectedItem is ComboBoxItem { Tag: int v } ? v : 0;

    public Dropdown()
    {
        MinWidth = 150;
        SelectionChanged += (_, _) => { if (!_filling) Picked?.Invoke(Value); };
    }

    public void SetItems(IEnumerable<(string Label, int Value)> items, int selected)
    {
        _filling = true;
        Items.Clear();
        foreach (var (label, value) in items)
        {
            var item = new ComboBoxItem { Content = label, Tag = value };
            Items.Add(item);
            if (value == selected) SelectedItem = item;
        }
        if (SelectedItem == null && Items.Count > 0) SelectedIndex = 0;
        _filling = false;
    }
}
