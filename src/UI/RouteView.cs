using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TunMon.UI;

/// <summary>
/// The route diagram: this PC, the tunnel and the VPS as three boxes in the state's colour, the
/// point where <see cref="RouteModel.Break"/> says the route breaks crossed out, and the direct
/// path around the tunnel below them. Drawn in OnRender, as <see cref="TimeChart"/> is.
/// </summary>
public sealed class RouteView : FrameworkElement
{
    /// <summary>How far the probe pulse has travelled, 0 to 1; at 1 (rest) it is not drawn.</summary>
    private static readonly DependencyProperty PulseProperty = DependencyProperty.Register(
        "Pulse", typeof(double), typeof(RouteView),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    private RouteModel _model = RouteModel.Empty;

    public void SetModel(RouteModel model)
    {
        _model = model;
        InvalidateVisual();
    }

    /// <summary>One short pulse from this PC to the VPS, for a probe that just came back.</summary>
    public void Fire() => BeginAnimation(PulseProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700)));

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        var m = _model;
        var brush = new SolidColorBrush(Palette.ColorOf(m.State));
        brush.Freeze();
        var live = new Pen(brush, 2);
        var faint = new Pen(Palette.Faint, 2);

        // Three boxes on one row, centred in thirds, with room below for the bypass path.
        double bw = Math.Max(60, Math.Min(180, w / 4)), bh = 52, y = Math.Max(4, h / 2 - bh / 2 - 18), mid = y + bh / 2;
        Rect Box(double cx) => new(cx - bw / 2, y, bw, bh);
        Rect pc = Box(w / 6), tunnel = Box(w / 2), vps = Box(w * 5 / 6);

        // A break at the link or the proxy stops everything after it; a bypass means the tunnel
        // carries nothing, so both tunnel legs go faint and the path around it lights up.
        var carries = m.Break is RouteBreak.None or RouteBreak.Server;
        dc.DrawLine(m.Break is RouteBreak.Link or RouteBreak.Bypass ? faint : live, new Point(pc.Right, mid), new Point(tunnel.Left, mid));
        dc.DrawLine(carries ? live : faint, new Point(tunnel.Right, mid), new Point(vps.Left, mid));

        var by = y + bh + 24;
        var around = new StreamGeometry();
        using (var c = around.Open())
        {
            c.BeginFigure(new Point(pc.Left + bw / 2, pc.Bottom), false, false);
            c.BezierTo(new Point(pc.Left + bw / 2, by), new Point(tunnel.Left, by), new Point(w / 2, by), true, true);
            c.LineTo(new Point(vps.Left, by), true, true);
        }
        around.Freeze();
        var bypass = m.Break == RouteBreak.Bypass;
        dc.DrawGeometry(null, bypass ? live : new Pen(Palette.Faint, 1) { DashStyle = DashStyles.Dash }, around);
        DrawText(dc, m.BypassNote, 11, bypass ? brush : Palette.Muted, new Rect(vps.Left, by - 8, bw, 16));

        DrawBox(dc, pc, "This PC", m.PcNote, m.Break == RouteBreak.Link ? faint : live);
        DrawBox(dc, tunnel, "Tunnel", "xray and sing-box", m.Break is RouteBreak.Proxy or RouteBreak.Bypass ? faint : live);
        DrawBox(dc, vps, "Your VPS", m.ServerNote, carries ? live : faint);

        switch (m.Break)
        {
            case RouteBreak.Link: Cross(dc, new Point((pc.Right + tunnel.Left) / 2, mid), brush); break;
            case RouteBreak.Proxy: Cross(dc, new Point(w / 2, y), brush); break;
            case RouteBreak.Server: Cross(dc, new Point(vps.Left + bw / 2, y), brush); break;
        }

        // The pulse runs along the tunnel legs; it rests at 1, where nothing is drawn.
        var p = (double)GetValue(PulseProperty);
        if (p < 1)
            dc.DrawEllipse(brush, null, new Point(pc.Right + (vps.Left - pc.Right) * p, mid), 5, 5);
    }

    private void DrawBox(DrawingContext dc, Rect r, string title, string note, Pen border)
    {
        dc.DrawRoundedRectangle(Palette.Bg, border, r, 6, 6);
        DrawText(dc, title, 13, Palette.Text, new Rect(r.Left + 6, r.Top + 8, r.Width - 12, 18));
        DrawText(dc, note, 11, Palette.Muted, new Rect(r.Left + 6, r.Top + 28, r.Width - 12, 16));
    }

    private static void Cross(DrawingContext dc, Point at, Brush brush)
    {
        var pen = new Pen(brush, 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        dc.DrawEllipse(Palette.Bg, null, at, 10, 10);
        dc.DrawLine(pen, new Point(at.X - 5, at.Y - 5), new Point(at.X + 5, at.Y + 5));
        dc.DrawLine(pen, new Point(at.X - 5, at.Y + 5), new Point(at.X + 5, at.Y - 5));
    }

    /// <summary>One line of text centred in <paramref name="box"/>, cut with an ellipsis when too long.</summary>
    private void DrawText(DrawingContext dc, string s, double size, Brush brush, Rect box)
    {
        var t = new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Face, size, brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            MaxTextWidth = Math.Max(1, box.Width),
            MaxLineCount = 1,
            Trimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Center,
        };
        dc.DrawText(t, box.TopLeft);
    }

    private static readonly Typeface Face = new("Segoe UI Variable Text, Segoe UI");
}
