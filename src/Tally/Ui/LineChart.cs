/*
 * Draws several time series on a WPF element with a hover tooltip. OnRender fits the y range,
 * builds the pixel mappings x and y, then draws gridlines, the time axis, each series as a line
 * (optionally over a filled area) that breaks at time gaps, the reference lines and the legend,
 * and finally the tooltip. Set swaps in new data and requests a redraw; mouse events store the
 * pointer in _hover and also request a redraw, so the tooltip follows the cursor. All series share
 * Times: a series' i-th value belongs to Times[i], and DrawHover binary-searches Times, so it has
 * to be ascending.
 */
using System.Windows;
using System.Windows.Media;
using Tally.Core;

namespace Tally.Ui;

/// <summary>
/// Multi-series line/area chart on a time axis, with a hover tooltip.
/// </summary>
public sealed class LineChart : FrameworkElement
{
    /// <summary>
    /// Values are paired with Times by index; values past the length of Times are never drawn.
    /// </summary>
    public List<ChartSeries> Series = new();
    public long[] Times = Array.Empty<long>();
    /// <summary>
    /// When To is not after From, OnRender falls back to the span covered by Times.
    /// </summary>
    public long From, To;
    /// <summary>Fixed axis bounds, or <c>null</c> to fit the data.</summary>
    public double? YMin, YMax;
    public Func<double, string> Format = v => v.ToString("0");
    /// <summary>Breaks the line where consecutive samples are further apart than this.</summary>
    public double GapSec = 300;
    public bool Markers;
    /// <summary>
    /// Drawn as dashed horizontal lines, and only when the value lies strictly inside the y range.
    /// </summary>
    public List<(double Value, string Label)> Refs = new();

    /// <summary>
    /// Pointer position in element coordinates, or null after the mouse leaves; only OnRender reads
    /// it.
    /// </summary>
    private Point? _hover;

    public LineChart()
    {
        Height = 170;
        MouseMove += (_, e) => { _hover = e.GetPosition(this); InvalidateVisual(); };
        MouseLeave += (_, _) => { _hover = null; InvalidateVisual(); };
        Kit.ThemeChanged += InvalidateVisual;
    }

    public void Set(long[] times, long from, long to, params ChartSeries[] series)
    {
        Times = times;
        From = from;
        To = to;
        Series = series.ToList();
        InvalidateVisual();
    }

    private static readonly Typeface Face = new("Segoe UI");

    private FormattedText Text(string s, Brush brush, double size = 11)
    {
        // PixelsPerDip of this element lays the text out for the current monitor scale.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        return new FormattedText(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            Face, size, brush, dpi);
    }

    /// <summary>A "nice" axis maximum: 1/2/2.5/5/10 × a power of ten.</summary>
    private static double Nice(double max)
    {
        // Worked example: 0.37 gives pow 0.1; 0.1, 0.2 and 0.25 are too small, so the result is
        // 0.5.
        if (max <= 0 || double.IsNaN(max)) return 1;
        var pow = Math.Pow(10, Math.Floor(Math.Log10(max)));
        foreach (var f in new[] { 1, 2, 2.5, 5, 10 })
            if (max <= f * pow) return f * pow;
        return 10 * pow;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        if (w < 20 || h < 12) return;

        // A transparent fill so hit testing works over the whole area.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

        // Room for labels: below for time, left for the y axis.
        double yMin = YMin ?? 0;
        // Largest non-NaN value (0 if there is none) above yMin, with 10% headroom, rounded up by
        // Nice; for example, a peak of 73 with yMin 0 becomes 80.3, and then 100.
        double yMax = YMax ?? yMin + Nice((Series.SelectMany(s => s.Values).Where(v => !double.IsNaN(v)).DefaultIfEmpty(0).Max() - yMin) * 1.1);
        // Keeps the range non-empty, so y never divides by zero, even when YMax is set at or below
        // YMin.
        if (yMax <= yMin) yMax = yMin + 1;
        double top = 20, bottom = h - 20;
        // Only the top and middle labels are measured to size the left margin.
        double left = Math.Max(Text(Format(yMax), Kit.Dim).Width, Text(Format((yMin + yMax) / 2), Kit.Dim).Width) + 10;
        double right = w - 6;
        double pw = right - left, ph = bottom - top;
        if (pw < 10 || ph < 10) return;

        long from = From, to = To;
        // Falls back to first through last sample and keeps the span at least one second; empty
        // Times gives 0 to 1.
        if (to <= from) { from = Times.Length > 0 ? Times[0] : 0; to = Times.Length > 0 ? Math.Max(Times[^1], from + 1) : 1; }
        double x(long t) => left + (t - from) / (double)(to - from) * pw;
        // Clamping pins out-of-range values to the plot edge instead of drawing outside it.
        double y(double v) => bottom - Math.Clamp((v - yMin) / (yMax - yMin), 0, 1) * ph;

        // Gridlines and y labels.
        var grid = new Pen(Kit.Line, 1);
        for (int i = 0; i <= 4; i++)
        {
            double v = yMin + (yMax - yMin) * i / 4;
            // Rounding and adding 0.5 puts a 1-pixel line on a pixel centre so it stays sharp.
            double py = Math.Round(y(v)) + 0.5;
            dc.DrawLine(grid, new Point(left, py), new Point(right, py));
            var t = Text(Format(v), Kit.Dim);
            dc.DrawText(t, new Point(left - t.Width - 8, py - t.Height / 2));
        }

        // x labels: step between a minute and 90 days so that no more than about eight fit.
        DrawTimeAxis(dc, from, to, x, bottom);

        // Series.
        foreach (var s in Series)
        {
            int n = Math.Min(s.Values.Length, Times.Length);
            if (n == 0) continue;

            // Split into runs that are contiguous in time, so a gap is a gap.
            var line = new StreamGeometry();
            var area = new StreamGeometry();
            using (var g = line.Open())
            using (var a = area.Open())
            {
                bool open = false;
                double lastX = 0;
                long lastT = 0;
                for (int i = 0; i < n; i++)
                {
                    double v = s.Values[i];
                    long t = Times[i];
                    bool inRange = !double.IsNaN(v) && t >= from && t <= to;

                    // A run ends at a NaN or out-of-range sample, or when the time since the
                    // previous sample exceeds GapSec; the area drops back to the baseline to close
                    // it.
                    if (open && (!inRange || t - lastT > GapSec))
                    {
                        if (s.Fill) a.LineTo(new Point(lastX, bottom), false, false);
                        open = false;
                    }
                    if (!inRange) continue;

                    var p = new Point(x(t), y(v));
                    if (!open)
                    {
                        g.BeginFigure(p, false, false);
                        // Each area run starts on the baseline under its first point and is filled
                        // and closed, so it becomes a polygon down to the axis.
                        if (s.Fill) { a.BeginFigure(new Point(p.X, bottom), true, true); a.LineTo(p, false, false); }
                        open = true;
                    }
                    else
                    {
                        g.LineTo(p, true, true);
                        if (s.Fill) a.LineTo(p, false, false);
                    }
                    lastX = p.X;
                    lastT = t;
                }
                if (open && s.Fill) a.LineTo(new Point(lastX, bottom), false, false);
            }
            // Frozen geometries cannot change afterwards and are cheaper for WPF to render.
            line.Freeze();
            area.Freeze();

            if (s.Fill)
                dc.DrawGeometry(Kit.Alpha(s.Stroke, 38), null, area);
            dc.DrawGeometry(null, new Pen(s.Stroke, 1.8) { LineJoin = PenLineJoin.Round }, line);

            // Markers are skipped when there are more than 400 samples.
            if (Markers && n <= 400)
                for (int i = 0; i < n; i++)
                    if (!double.IsNaN(s.Values[i]) && Times[i] >= from && Times[i] <= to)
                        dc.DrawEllipse(s.Stroke, null, new Point(x(Times[i]), y(s.Values[i])), 2.6, 2.6);
        }

        // Reference lines.
        foreach (var (v, label) in Refs.Where(r => r.Value > yMin && r.Value < yMax))
        {
            var pen = new Pen(Kit.Dim, 1) { DashStyle = new DashStyle(new[] { 4.0, 4 }, 0) };
            double py = Math.Round(y(v)) + 0.5;
            dc.DrawLine(pen, new Point(left, py), new Point(right, py));
            var t = Text(label, Kit.Dim);
            dc.DrawText(t, new Point(right - t.Width - 2, py - t.Height - 2));
        }

        // Legend, upper left.
        double lx = left + 2;
        // Series with an empty name are still drawn but left out of the legend.
        foreach (var s in Series.Where(s => s.Name != ""))
        {
            dc.DrawRoundedRectangle(s.Stroke, null, new Rect(lx, 6, 10, 3), 1.5, 1.5);
            var t = Text(s.Name, Kit.Dim);
            dc.DrawText(t, new Point(lx + 15, 0));
            lx += t.Width + 32;
        }

        // The placeholder is drawn over the empty grid, and the return skips DrawHover, which
        // indexes Times and needs at least one sample.
        if (Times.Length == 0)
        {
            var t = Text("Waiting for data", Kit.Faint, 12);
            dc.DrawText(t, new Point(left + (pw - t.Width) / 2, top + (ph - t.Height) / 2));
            return;
        }

        if (_hover is { } hp && hp.X >= left && hp.X <= right)
            DrawHover(dc, hp, from, to, left, right, top, bottom, x, y);
    }

    private void DrawTimeAxis(DrawingContext dc, long from, long to, Func<long, double> x, double bottom)
    {
        long span = to - from;
        long[] steps = { 60, 300, 600, 1800, 3600, 10800, 21600, 43200, 86400, 172800, 604800, 2592000, 7776000 };
        // The first step whose integer quotient span / step is at most 7 wins; a one-day span
        // gives 8 at three hours and 4 at six hours, so six hours. Longer spans end at 90 days.
        long step = steps.FirstOrDefault(s => span / s <= 7, steps[^1]);
        string fmt = step >= 2592000 ? "MMM yyyy" : step >= 86400 ? "d MMM" : span > 86400 ? "ddd HH:mm" : "HH:mm";
        long off = (long)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds;
        // Rounds from up to a multiple of step in local time (add the offset, divide rounding up,
        // subtract it again), so ticks fall on local hours and midnights; today's offset is used
        // for the whole axis.
        long t0 = (from + off + step - 1) / step * step - off;
        for (long t = t0; t <= to; t += step)
        {
            var label = Text(Fmt.Local(t).ToString(fmt), Kit.Dim);
            double px = x(t) - label.Width / 2;
            // Labels that would stick out past either edge of the element are not drawn.
            if (px >= 0 && px + label.Width <= ActualWidth)
                dc.DrawText(label, new Point(px, bottom + 4));
        }
    }

    private void DrawHover(DrawingContext dc, Point hp, long from, long to,
        double left, double right, double top, double bottom, Func<long, double> x, Func<double, double> y)
    {
        // Inverts x to turn the pointer's pixel position into a timestamp.
        long t = from + (long)(((hp.X - left) / (right - left)) * (to - from));
        // A miss returns the bitwise complement of the insertion index; this is clamped to the
        // last sample, and then the nearer of the two neighbours is taken.
        int i = Array.BinarySearch(Times, t);
        if (i < 0) i = ~i;
        if (i >= Times.Length) i = Times.Length - 1;
        if (i > 0 && Math.Abs(Times[i - 1] - t) < Math.Abs(Times[i] - t)) i--;

        // Not near a sample (a gap, or empty air beyond the data): no tooltip.
        if (Math.Abs(Times[i] - t) > Math.Max(Math.Min(GapSec, 1e9), (double)(to - from) / 50)) return;

        double cx = x(Times[i]);
        dc.DrawLine(new Pen(Kit.Faint, 1), new Point(cx, top), new Point(cx, bottom));

        var lines = new List<(FormattedText, Brush?)>();
        // The date format widens with the span: time only up to a day, weekday and time up to 30
        // days, date and year beyond.
        lines.Add((Text(Fmt.Local(Times[i]).ToString(to - from > 2592000 ? "d MMM yyyy" : to - from > 86400 ? "ddd d MMM HH:mm" : "HH:mm"), Kit.Dim), null));
        foreach (var s in Series)
        {
            // Series shorter than i, or with NaN at i, get no dot and no line.
            if (i >= s.Values.Length || double.IsNaN(s.Values[i])) continue;
            dc.DrawEllipse(s.Stroke, null, new Point(cx, y(s.Values[i])), 3.5, 3.5);
            lines.Add((Text((s.Name == "" ? "" : s.Name + "  ") + Format(s.Values[i]), Kit.Fg, 12), s.Stroke));
        }

        // 32 leaves room for the colour dot and padding on both sides.
        double bw = lines.Max(l => l.Item1.Width) + 32;
        double bh = lines.Sum(l => l.Item1.Height + 3) + 12;
        // The box flips to the left of the crosshair when it would pass the right edge of the
        // plot.
        double bx = cx + 12 + bw > right ? cx - 12 - bw : cx + 12;
        // Centres the box on the pointer vertically, clamped between the top and bottom of the
        // plot.
        double by = Math.Max(top, Math.Min(hp.Y - bh / 2, bottom - bh));
        dc.DrawRoundedRectangle(Kit.Panel2, new Pen(Kit.Line, 1), new Rect(bx, by, bw, bh), 6, 6);
        double ly = by + 6;
        foreach (var (l, dot) in lines)
        {
            if (dot != null) dc.DrawEllipse(dot, null, new Point(bx + 12, ly + l.Height / 2), 3, 3);
            // Lines with a dot start at 22 to clear the dot centred at 12; the timestamp line has
            // no dot and starts at 10.
            dc.DrawText(l, new Point(bx + (dot != null ? 22 : 10), ly));
            ly += l.Height + 3;
        }
    }
}
