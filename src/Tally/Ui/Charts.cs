/*
 * Two self-drawing WPF elements paint usage data directly in OnRender: a stacked bar chart over
 * labelled buckets and a strip of 24 hourly cells. Each takes its data through Set, which triggers
 * a redraw, and tracks a hovered index from mouse events. The render pass stores layout values
 * (_left and _slot, or _cw) that the following mouse moves use for hit testing, so hover works
 * only after at least one render. Both draw their hover box through Tooltip.Draw, which keeps the
 * box inside the bounds it is given, and both redraw when Kit raises ThemeChanged.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Tally.Ui;

/// <summary>
/// Stacked vertical bars – app breakdown per time bucket. Draws itself and reports the hovered bucket.
/// </summary>
public sealed class StackChart : FrameworkElement
{
    private static readonly Typeface Face = new("Segoe UI");
    private string[] _labels = [], _tips = [];
    private IReadOnlyList<StackSeries> _series = [];
    private int _hover = -1;
    /// <summary>
    /// Written by OnRender and read by Hit, so hit testing always uses the last rendered layout;
    /// _slot is reset to 0 when there is nothing to plot, which turns hover off.
    /// </summary>
    private double _left, _slot; // layout while rendering, for positioning the hover tooltip

    public Func<double, string> Format = v => v.ToString("0");
    public int LabelEvery = 1;

    public StackChart()
    {
        Height = 230;
        MouseMove += (_, e) => { _hover = Hit(e.GetPosition(this).X); InvalidateVisual(); };
        MouseLeave += (_, _) => { _hover = -1; InvalidateVisual(); };
        Kit.ThemeChanged += InvalidateVisual;
    }

    public void Set(string[] labels, IReadOnlyList<StackSeries> series, string[]? tips = null)
    {
        // Without tips, the tooltip header falls back to the axis label of the hovered bucket.
        _labels = labels; _series = series; _tips = tips ?? labels;
        InvalidateVisual();
    }

    private FormattedText Text(string s, Brush brush, double size = 11) => new(s,
        CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    /// <summary>Round up to a “good” axis maximum on a 1024-based scale.</summary>
    public static double Nice(double max)
    {
        // Non-positive or NaN input gives 1024. Otherwise b is the largest power of 1024 not above
        // max, and the first step f with f*b >= max wins. For example, 3000 gives b=1024, f=2 is
        // too small (2048) and f=3 gives 3072.
        if (max <= 0 || double.IsNaN(max)) return 1024;
        double b = Math.Pow(1024, Math.Floor(Math.Log(max, 1024)));
        foreach (double f in new[] { 1d, 2, 3, 4, 6, 8, 10, 16, 20, 30, 40, 60, 80, 100, 160, 200, 300, 400, 600, 800, 1024 })
            if (max <= f * b) return f * b;
        // Reached only if rounding in the log puts max above 1024*b.
        return 1024 * b;
    }

    private int Hit(double x)
    {
        if (_slot <= 0 || x < _left) return -1;
        // Integer division maps x to a slot index; positions past the last slot give an index >=
        // the label count and are rejected.
        int i = (int)((x - _left) / _slot);
        return i >= _labels.Length ? -1 : i;
    }

    /// <summary>
    /// Missing entries (an array shorter than the label count) and NaN count as 0, so they add
    /// nothing to the stack.
    /// </summary>
    private static double Val(double[] arr, int i) => i < arr.Length && !double.IsNaN(arr[i]) ? arr[i] : 0;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 40 || h < 40) return;
        // A transparent fill over the whole area makes the element hit-testable everywhere, so
        // MouseMove also fires over empty parts of the plot.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        int n = _labels.Length;
        double top = 24, bottom = h - 20;
        // Normalize against the largest sum of series, so that stacking does not cause scaling.
        double max = Enumerable.Range(0, n).Select(i => _series.Sum(s => Val(s.Values, i))).DefaultIfEmpty(0).Max();
        // 5% headroom before rounding up. For example, a tallest stack of 1000 becomes 1050, which
        // Nice turns into 2048.
        double yMax = Nice(max * 1.05);
        // The gutter fits the wider of the top and three-quarter tick labels plus a 10px gap.
        _left = Math.Max(Text(Format(yMax), Kit.Dim).Width, Text(Format(yMax / 4 * 3), Kit.Dim).Width) + 10;
        double right = w - 6, plotW = right - _left;
        double ph = bottom - top;
        if (plotW < 10 || ph < 10) return;

        // Clamping keeps out-of-range values inside the plot area.
        double Y(double v) => bottom - Math.Clamp(v / yMax, 0, 1) * ph;

        // y axis gridline + label
        var line = new Pen(Kit.Line, 1);
        for (int k = 0; k <= 4; k++)
        {
            // Rounding and adding 0.5 centres the 1px gridline on a device pixel so it renders
            // sharp.
            double v = yMax * k / 4, y = Math.Round(Y(v)) + 0.5;
            dc.DrawLine(line, new Point(_left, y), new Point(right, y));
            FormattedText t = Text(Format(v), Kit.Dim);
            dc.DrawText(t, new Point(_left - t.Width - 8, y - t.Height / 2));
        }

        // Legend (top left, stops when there is no more space)
        double lx = _left + 2;
        foreach (StackSeries s in _series.Where(s => s.Name != ""))
        {
            FormattedText ft = Text(s.Name.Length > 26 ? s.Name[..25] + "…" : s.Name, Kit.Dim);
            // The first entry that does not fit ends the legend; 15 covers the swatch and its gap.
            if (lx + ft.Width + 15 > right) break;
            dc.DrawRoundedRectangle(s.Fill, null, new Rect(lx, 4, 10, 8), 2, 2);
            dc.DrawText(ft, new Point(lx + 15, 0));
            lx += ft.Width + 30;
        }

        if (n == 0 || max <= 0)
        {
            FormattedText t = Text("Nothing recorded in this period", Kit.Faint, 12);
            dc.DrawText(t, new Point(_left + (plotW - t.Width) / 2, top + (ph - t.Height) / 2));
            _slot = 0;
            return;
        }

        _slot = plotW / n;
        // 72% of the slot, capped at 46px and never below 1px.
        double barW = Math.Max(1, Math.Min(_slot * 0.72, 46));
        for (int i = 0; i < n; i++)
        {
            double cx = _left + i * _slot + (_slot - barW) / 2;
            double acc = 0; // start at the bottom – it sums up

            if (i == _hover)
                dc.DrawRectangle(Kit.Alpha(Kit.Fg, 14), null, new Rect(_left + i * _slot, top, _slot, ph));

            foreach (StackSeries s in _series)
            {
                double v = Val(s.Values, i);
                if (v <= 0) continue;
                double y0 = Y(acc), y1 = Y(acc + v);
                // Segments taller than 3px lose 1px to leave a visible seam; thin ones keep a
                // minimum of 0.6px. For example, 10px becomes 9, 2px stays 2 and 0.3px becomes
                // 0.6.
                dc.DrawRectangle(s.Fill, null, new Rect(cx, y1, barW, Math.Max(0.6, y0 - y1 - (y0 - y1 > 3 ? 1 : 0))));
                acc += v;
            }

            // A LabelEvery below 1 is treated as 1; labels that would spill past either edge are
            // skipped.
            if (i % Math.Max(1, LabelEvery) == 0)
            {
                FormattedText t = Text(_labels[i], Kit.Dim);
                double tx = _left + i * _slot + (_slot - t.Width) / 2;
                if (tx >= 0 && tx + t.Width <= w) dc.DrawText(t, new Point(tx, bottom + 4));
            }
        }

        // _hover comes from the previous layout and may lie outside the current label range.
        if (_hover < 0 || _hover >= n) return;
        double tot = _series.Sum(s => Val(s.Values, _hover));
        if (tot <= 0) return;
        FormattedText head = Text(_tips[_hover], Kit.Dim);
        var lines = new List<(FormattedText t, Brush? b)> { (head, null) };
        foreach (StackSeries s in _series.Where(s => Val(s.Values, _hover) > 0))
            lines.Add((Text((s.Name == "" ? "" : s.Name + "  ") + Format(Val(s.Values, _hover)), Kit.Fg, 12), s.Fill));
        // A total row is added only when at least two series contribute to the bucket.
        if (lines.Count > 2) lines.Add((Text("Total  " + Format(tot), Kit.Fg, 12), null));
        Tooltip.Draw(dc, lines, _left + _hover * _slot + _slot / 2, top + 4, _left, right, bottom);
    }
}

/// <summary>24 hourly cells shaded by volume, with a small tooltip for the hovered hour.</summary>
public sealed class HourStrip : FrameworkElement
{
    private static readonly Typeface Face = new("Segoe UI");
    private double[] _bytes = new double[24];
    private int _hover = -1;
    private double _cw;

    public Func<double, string> Format = v => v.ToString("0");

    public HourStrip()
    {
        Height = 58;
        // Before the first render _cw is 0 and hover stays off; otherwise the index is clamped to
        // 0..23.
        MouseMove += (_, e) => { _hover = _cw > 0 ? Math.Clamp((int)(e.GetPosition(this).X / _cw), 0, 23) : -1; InvalidateVisual(); };
        MouseLeave += (_, _) => { _hover = -1; InvalidateVisual(); };
        Kit.ThemeChanged += InvalidateVisual;
    }

    public void Set(double[] bytesByHour) { _bytes = bytesByHour; InvalidateVisual(); }

    private FormattedText Text(string s, Brush brush, double size = 11) => new(s,
        CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 100 || h < 30) return;
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
        _cw = w / 24;
        double bar = h - 22; // tile, reserve some space to label underneath.
        double max = _bytes.Max();

        for (int i = 0; i < 24; i++)
        {
            // Shade by size so that the periods are easier to see.
            var cell = new Rect(i * _cw + 1.5, 0, Math.Max(1, _cw - 3), bar);
            dc.DrawRoundedRectangle(Kit.Panel2, null, cell, 3, 3);
            if (_bytes[i] > 0 && max > 0)
                dc.DrawRoundedRectangle(Kit.Alpha(Kit.Accent, (byte)(45 + 210 * Math.Sqrt(_bytes[i] / max))), null, cell, 3, 3);
            if (i % 3 == 0) dc.DrawText(Text(i.ToString("00") + ":00", Kit.Dim), new Point(i * _cw + 2, bar + 5));
        }
        if (_hover < 0) return;
        dc.DrawRoundedRectangle(null, new Pen(Kit.Fg, 1.5), new Rect(_hover * _cw + 1.5, 0, Math.Max(1, _cw - 3), bar), 3, 3);
        // The modulo makes the last hour read 23:00–00:00.
        var lines = new List<(FormattedText, Brush?)>
        {
            (Text($"{_hover:00}:00–{(_hover + 1) % 24:00}:00", Kit.Dim), null),
            (Text(_bytes[_hover] > 0 ? Format(_bytes[_hover]) : "Not active", Kit.Fg, 12), null)
        };
        Tooltip.Draw(dc, lines, _hover * _cw + _cw / 2, 0, 0, w, h);
    }
}

internal static class Tooltip
{
    public static void Draw(DrawingContext dc, List<(FormattedText t, Brush? b)> lines,
        double x, double y, double left, double right, double bottom)
    {
        // Width is the widest line plus room for the swatch and padding; each line gets 3px
        // spacing plus 10px overall padding.
        double w = lines.Max(l => l.t.Width) + 32, hgt = lines.Sum(l => l.t.Height + 3) + 10;
        // The box sits 12px to the right of x and flips to the left when it would pass right, but
        // never starts left of left.
        double tx = x + 12 + w > right ? Math.Max(left, x - 12 - w) : x + 12;
        // Kept between 0 and bottom so the box is not clipped vertically.
        double ty = Math.Max(0, Math.Min(y, bottom - hgt));
        dc.DrawRoundedRectangle(Kit.Panel2, new Pen(Kit.Line, 1), new Rect(tx, ty, w, hgt), 6, 6);
        double cy = ty + 6;
        foreach ((FormattedText t, Brush? b) in lines)
        {
            if (b != null) dc.DrawRoundedRectangle(b, null, new Rect(tx + 9, cy + t.Height / 2 - 4, 8, 8), 2, 2);
            // Text shifts right by 23px when a colour swatch precedes it, otherwise 10px.
            dc.DrawText(t, new Point(tx + (b != null ? 23 : 10), cy));
            cy += t.Height + 3;
        }
    }
}
