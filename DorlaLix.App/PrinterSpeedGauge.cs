/*
 * Draws a half-circle speed dial: SetValue stores a checked speed and asks WPF to redraw, then
 * OnRender paints the title, arc, ticks, labels, needle and readout from that stored value, using
 * local helper P to place speeds on the arc and Text to center labels.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace DorlaLix.App;

internal sealed class PrinterSpeedGauge : FrameworkElement
{
    private readonly string title;
    private double? value;

    public PrinterSpeedGauge(string title)
    {
        this.title = title;
        Height = 126; MinWidth = 140;
    }

    /// <summary>
    /// NaN fails both comparisons, so NaN, negative and infinite speeds all become null and show a
    /// dash.
    /// </summary>
    public void SetValue(double? speed)
    {
        value = speed is >= 0 and < double.PositiveInfinity ? speed : null;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (ActualWidth < 40) return;
        var ink = SystemColors.ControlTextBrush; var arc = new Pen(SystemColors.GrayTextBrush, 5);
        // Radius shrinks on narrow controls, e.g. width 140 gives 54.6.
        double cx = ActualWidth / 2, cy = 91, r = Math.Min(65, ActualWidth * 0.39);
        Text(title, 0, 11, true);
        var geo = new StreamGeometry(); using (var c = geo.Open()) { c.BeginFigure(P(0, r), false, false); c.ArcTo(P(600, r), new(r,r), 0, false, SweepDirection.Clockwise, true, false); } geo.Freeze();
        dc.DrawGeometry(null, arc, geo);
        // Ticks fall at 0, 150, 300, 450 and 600.
        for (int i = 0; i <= 600; i += 150) dc.DrawLine(new Pen(ink, 1), P(i, r - 7), P(i, r + 3));
        Text("0", cy + 1, 9, x: cx - r); Text("600", cy + 1, 9, x: cx + r); Text("300", cy - r + 10, 9);
        // Speeds above 600 pin the needle at the right end; it stops 12 short of the arc.
        if (value is { } v) { var active = new Pen(SystemColors.HighlightBrush, 3); dc.DrawLine(active, new(cx, cy), P(Math.Clamp(v, 0, 600), r - 12)); dc.DrawEllipse(SystemColors.HighlightBrush, null, new(cx, cy), 4, 4); }
        Text(value is { } x ? $"{x:0.0} mm/s" : "— mm/s", cy + 12, 14, true);
        // Maps 0..600 to angle π..0: 0 at left, 300 at top, 600 at right; y is subtracted because
        // screen y grows downward.
        Point P(double v, double radius) { var angle = Math.PI * (1 - v / 600); return new(cx + radius * Math.Cos(angle), cy - radius * Math.Sin(angle)); }
        // Centers text on x, or on the dial's middle when x is omitted.
        void Text(string t, double y, double size, bool bold = false, double? x = null)
        {
            var ft = new FormattedText(t, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new("Segoe UI"), FontStyles.Normal, bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal), size, ink, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(ft, new((x ?? cx) - ft.Width/2, y));
        }
    }
}
