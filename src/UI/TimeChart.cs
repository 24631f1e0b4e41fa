using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TunMon.UI;

/// <summary>One line/area on a <see cref="TimeChart"/>. Null samples break the line.</summary>
public sealed record ChartSeries(string Name, IReadOnlyList<double?> Values, Color Color, bool Fill);

/// <summary>
/// Strip-chart: time on x, value on y, one or more series. Built for streaming — see
/// <see cref="SetData"/> for why data isn't an additive collection.
/// </summary>
public sealed class TimeChart : FrameworkElement
{
    public bool ClipOutliers { get; set; }

    private const double AxisRight  = 56;           // value labels
    private const double AxisBottom = 18;           // time labels (no axis title — the heading says it)
    private const double Top        = 10;

    private IReadOnlyList<DateTime> _times = Array.Empty<DateTime>();
    private IReadOnlyList<ChartSeries> _series = Array.Empty<ChartSeries>();
    private Func<double, string> _format = v => v.ToString("0", CultureInfo.InvariantCulture);
    private double _minScale = 1;
    private Func<double, double> _unitOf = _ => 1;
    private Point? _hover;

    public TimeChart()
    {
        MouseMove += (_, e) => { _hover = e.GetPosition(this); InvalidateVisual(); };
        MouseLeave += (_, _) => { _hover = null; InvalidateVisual(); };
        Cursor = Cursors.Cross;
    }

    /// <summary>
    /// Replaces the whole data set. The caller builds a fresh index space (first sample to last)
    /// and projects every series onto it — so when a new sample lands, every x-position shifts and
    /// the chart repaints wholesale. That's a strip chart sliding; it is not a per-point complexity
    /// problem, and an additive collection would cost no less to exist.
    /// </summary>
    public void SetData(IReadOnlyList<DateTime> times, IReadOnlyList<ChartSeries> series,
                        Func<double, string> format, double minScale, Func<double, double>? unitOf = null)
    {
        // No unit function means rounding happens on raw values.
        _unitOf = unitOf ?? (_ => 1);
        _times = times; _series = series; _format = format; _minScale = minScale;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Without a background fill, only drawn strokes would receive mouse events, and the hover
        // would flicker between lines.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));      // hit-testable everywhere

        // Math.Max keeps width and height positive when the control is smaller than the axis
        // margins.
        var plot = new Rect(0, Top, Math.Max(Top, w - AxisRight), Math.Max(Top, h - Top - AxisBottom));
        if (_times.Count < 2 || _series.Count == 0)
        {
            DrawText(dc, "Collecting data…", 12, Palette.Muted, new Point(plot.Left, plot.Top + plot.Height / 2 - 8));
            return;
        }

        // Scale: the larger of MinScale and the data maximum. "Nice" rounding comes afterwards —
        // snapping the raw maximum down against a fixed floor can land below the data it represents.
        // "Nice" steps round up within the unit. The ladder is 1-1.5-2-2.5-3-4-5-6-8, not 1-2-5,
        // so the top line stays close to the data.
        var values = _series.SelectMany(s => s.Values).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        double max    = values.Count > 0 ? values.Max() : 0;
        double ymax   = max;
        if (ClipOutliers && values.Count > 0)
        {
            // Clip to a few times the median: a couple of 9.99 s waits on a 10 ms network must
            // not crush everything else. Never below the configured floor.
            double median = values.OrderBy(v => v).ElementAt(values.Count / 2);
            // Clip ceiling is the larger of three times the median and median plus 50, then never
            // above the data maximum. Example: median 10 gives max(30, 60) = 60, so a 9990 outlier
            // is drawn pinned at the top edge. The _minScale floor is applied on the next step,
            // after clipping.
            ymax = Math.Min(max, Math.Max(median * 3, median + 50));
        }
        double reach  = Math.Max(ymax, _minScale);
        double unit   = _unitOf(reach);
        // Rounding works in display units so the grid steps look tidy in those units. Example:
        // reach 1234 with a unit of 1000 gives NiceCeiling(1.234) = 1.5, so top = 1500.
        double top    = NiceCeiling(reach / unit) * unit;
        double t0 = _times[0].Ticks, t1 = _times[^1].Ticks;
        // With equal first and last timestamps every sample maps to the left edge instead of
        // dividing by zero.
        double X(int i) => plot.Left + (t1 > t0 ? (_times[i].Ticks - t0) / (t1 - t0) : 0) * plot.Width;
        // Values above top are clamped, so clipped outliers sit on the top edge rather than
        // leaving the plot.
        double Y(double v) => plot.Bottom - Math.Min(v, top) / top * plot.Height;

        // Grid.
        for (int i = 0; i <= 2; i++)
        {
            // Rounding plus 0.5 centres the 1 px line on a device pixel so it renders crisp.
            double val = top * i / 2, y = Math.Round(Y(val)) + 0.5;
            dc.DrawLine(GridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            DrawText(dc, _format(val), 10.5, Palette.Muted, new Point(plot.Right + 8, y - 8));
        }
        var span = _times[^1] - _times[0];
        // Spans under 1.5 minutes are shown in seconds, so "1 min ago" never stands for 60–89
        // seconds.
        DrawText(dc, span.TotalMinutes >= 1.5 ? $"{span.TotalMinutes:0} min ago" : $"{span.TotalSeconds:0} s ago",
                 10.5, Palette.Muted, new Point(plot.Left, plot.Bottom + 3));
        var now = Text("now", 10.5, Palette.Muted, Face);
        dc.DrawText(now, new Point(plot.Right - now.Width, plot.Bottom + 3));

        foreach (var s in _series)
            DrawSeries(dc, s, X, Y, plot);

        // The Y clamp means only the horizontal position decides hover. The pointer above or below
        // the plot band still shows the tooltip.
        if (_hover is { } hp && plot.Contains(new Point(hp.X, Math.Clamp(hp.Y, plot.Top, plot.Bottom))))
            DrawHover(dc, hp, X, Y, plot, top);
    }

    private void DrawSeries(DrawingContext dc, ChartSeries s, Func<int, double> X, Func<double, double> Y, Rect plot)
    {
        var stroke = new SolidColorBrush(s.Color); stroke.Freeze();
        var pen = new Pen(stroke, 2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var fill = new SolidColorBrush(Color.FromArgb(26, s.Color.R, s.Color.G, s.Color.B));

        // Failures are not holes — a hole reads as "no data". They sit ON the baseline as tick marks.
        var fail = new Pen(Palette.Muted, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        foreach (var run in Runs(s.Values))
        {
            var pts = run.Select(i => new Point(X(i), Y(s.Values[i]!.Value))).ToList();
            // A lone sample between failures has no neighbour to join, so it is drawn as a dot.
            if (pts.Count == 1)
            {
                dc.DrawEllipse(stroke, null, pts[0], 2, 2);
                continue;
            }
            var curve = MonotoneCurve(pts);
            if (s.Fill) dc.DrawGeometry(fill, null, MonotoneCurve(pts, closeTo: plot.Bottom));
            dc.DrawGeometry(null, pen, curve);
        }
        for (int i = 0; i < s.Values.Count; i++)
            if (s.Values[i] is null)
                dc.DrawLine(fail, new Point(X(i), plot.Bottom - 1), new Point(X(i), plot.Bottom - 8));

        int last = LastIndex(s.Values);
        if (last >= 0)
        {
            var p = new Point(X(last), Y(s.Values[last]!.Value));
            // The surface-coloured ring behind the dot separates the latest-point marker from the
            // line under it.
            dc.DrawEllipse(Surface, null, p, 6, 6);
            dc.DrawEllipse(stroke, null, p, 4, 4);
        }
    }

    // ---- hover ----

    private void DrawHover(DrawingContext dc, Point hp, Func<int, double> X, Func<double, double> Y, Rect plot, double top)
    {
        int idx = 0; double best = double.MaxValue;
        // Snaps to the nearest sample by screen x. On ties the earliest index wins.
        for (int i = 0; i < _times.Count; i++) { double d = Math.Abs(X(i) - hp.X); if (d < best) { best = d; idx = i; } }

        double x = Math.Round(X(idx)) + 0.5;
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(110, 125, 150, 145)), 1),
                    new Point(x, plot.Top), new Point(x, plot.Bottom));

        var rows = new List<(Color C, string Name, string Val)>();
        foreach (var s in _series)
        {
            // Indexes every series by the shared time index, so each series must have at least
            // _times.Count values.
            double? v = s.Values[idx];
            rows.Add((s.Color, s.Name, v is null ? "failed" : _format(v.Value)));
            if (v is { } d)
            {
                var p = new Point(X(idx), Y(d));
                dc.DrawEllipse(Surface, null, p, 6, 6);
                dc.DrawEllipse(new SolidColorBrush(s.Color), null, p, 4, 4);
            }
        }

        var head = Text(_times[idx].ToString("HH:mm:ss"), 11.5, Palette.Muted, Face);
        var lines = rows.Select(r => (r.C, Name: Text(r.Name, 12, Palette.Muted, Face), Val: Text(r.Val, 12.5, Palette.Text, FaceSemi))).ToList();
        // Top doubles as the tooltip's inner padding here and below, not as the plot margin.
        double tw = Math.Max(head.Width, lines.Max(l => 16 + l.Name.Width + Top + l.Val.Width)) + 20;
        double th = Top + head.Height + 4 + lines.Sum(l => l.Val.Height + 2) + 8;
        // Flips the tooltip to the left of the cursor line when it would run past the plot's right
        // edge.
        double tx = x + 12 + tw > plot.Right ? x - 12 - tw : x + 12;
        // Keeps the tooltip vertically inside the control. A tooltip taller than the control pins
        // to the top.
        double ty = Math.Clamp(hp.Y - th / 2, 0, Math.Max(0, ActualHeight - th));

        dc.DrawRoundedRectangle(TipBg, TipBorder, new Rect(tx, ty, tw, th), 6, 6);
        dc.DrawText(head, new Point(tx + Top, ty + 8));
        double cy = ty + 8 + head.Height + 4;
        foreach (var (color, name, val) in lines)
        {
            dc.DrawLine(new Pen(new SolidColorBrush(color), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                        new Point(tx + Top, cy + val.Height / 2), new Point(tx + 20, cy + val.Height / 2));
            dc.DrawText(name, new Point(tx + 26, cy + 1));
            dc.DrawText(val, new Point(tx + tw - Top - val.Width, cy));
            cy += val.Height + 2;
        }
    }

    // ---- geometry ----

    // Fritsch–Carlson monotone cubic: a smooth curve that never overshoots, so a 3 ms minimum
    // never dips below zero.
    private static StreamGeometry MonotoneCurve(IReadOnlyList<Point> p, double? closeTo = null)
    {
        // Needs at least two points, because d[0] and d[n-2] are read. DrawSeries handles
        // single-point runs before calling this.
        int n = p.Count;
        var d = new double[n - 1];
        for (int i = 0; i < n - 1; i++)
        {
            double dx = p[i + 1].X - p[i].X;
            // Samples with equal timestamps give a zero secant instead of dividing by zero.
            d[i] = dx == 0 ? 0 : (p[i + 1].Y - p[i].Y) / dx;
        }
        var m = new double[n];
        m[0] = d[0]; m[n - 1] = d[n - 2];
        for (int i = 1; i < n - 1; i++)
            m[i] = d[i - 1] * d[i] <= 0 ? 0 : (d[i - 1] + d[i]) / 2;
        for (int i = 0; i < n - 1; i++)
        {
            // On a flat segment both end tangents are zeroed, which also overrides the slope
            // chosen for the shared point.
            if (d[i] == 0) { m[i] = 0; m[i + 1] = 0; continue; }
            double a = m[i] / d[i], b = m[i + 1] / d[i], s = a * a + b * b;
            // If the slope ratios leave the radius-3 circle, they are scaled back onto it. That
            // limit is what keeps each segment monotone.
            if (s > 9) { double t = 3 / Math.Sqrt(s); m[i] = t * a * d[i]; m[i + 1] = t * b * d[i]; }
        }
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            // For a fill, the figure starts on the baseline under the first point and rises to the
            // curve. The closing edge returns along the baseline.
            if (closeTo is { } by) { c.BeginFigure(new Point(p[0].X, by), isFilled: true, isClosed: true); c.LineTo(p[0], false, false); }
            else c.BeginFigure(p[0], false, false);
            for (int i = 0; i < n - 1; i++)
            {
                double k = (p[i + 1].X - p[i].X) / 3;
                c.BezierTo(new Point(p[i].X + k, p[i].Y + m[i] * k),
                           new Point(p[i + 1].X - k, p[i + 1].Y - m[i + 1] * k), p[i + 1], true, true);
            }
            if (closeTo is { } e) c.LineTo(new Point(p[n - 1].X, e), false, false);
        }
        g.Freeze();
        return g;
    }

    // Contiguous runs of non-null values — lines break where samples are missing.
    private static IEnumerable<List<int>> Runs(IReadOnlyList<double?> values)
    {
        var cur = new List<int>();
        for (int i = 0; i < values.Count; i++)
        {
            // Null splits runs. A leading or consecutive null yields no empty run.
            if (values[i] is null) { if (cur.Count > 0) { yield return cur; cur = new List<int>(); } }
            else cur.Add(i);
        }
        if (cur.Count > 0) yield return cur;
    }

    private static int LastIndex(IReadOnlyList<double?> values)
    {
        for (int i = values.Count - 1; i >= 0; i--) if (values[i] is not null) return i;
        return -1;
    }

    /// <summary>
    /// Returns the smallest ladder step times a power of ten that is at least v. Example: 3.2 gives
    /// 4, 0.07 gives 0.08, 850 gives 1000. Zero and negative inputs give 1, so top is never zero
    /// and Y never divides by it.
    /// </summary>
    internal static double NiceCeiling(double v)
    {
        if (v <= 0) return 1;
        double mag = Math.Pow(10, Math.Floor(Math.Log10(v)));
        foreach (double mult in new[] { 1, 1.5, 2, 2.5, 3, 4, 5, 6, 8, 10 })
            if (mult * mag >= v) return mult * mag;
        return 10 * mag;
    }

    // ---- text / pens ----

    private static readonly Typeface Face = new("Segoe UI Variable Text, Segoe UI");
    private static readonly Typeface FaceSemi = new(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    private static readonly Pen GridPen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(26, 46, 52)), 1));     // muted teal, barely there
    private static readonly Brush Surface = Palette.Bg;
    private static readonly Brush TipBg = Freeze(new SolidColorBrush(Color.FromRgb(17, 35, 42)));
    private static readonly Pen TipBorder = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(42, 69, 76)), 1));

    private static Pen Frozen(Pen p) { p.Freeze(); return p; }
    private static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }

    private void DrawText(DrawingContext dc, string s, double size, Brush brush, Point at)
        => dc.DrawText(Text(s, size, brush, Face), at);

    private FormattedText Text(string s, double size, Brush brush, Typeface face)
        => new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, face, size, brush,
               VisualTreeHelper.GetDpi(this).PixelsPerDip);
}
