using System.Windows;
using System.Windows.Media;

namespace TalveLor.App.Controls;

/// <summary>
/// One line on a <see cref="LiveChart"/>. Keeps a running min / max / average
/// so the caller can show numbers next to the curve without a second buffer.
/// </summary>
public sealed record ChartSeries(string Label, Color Color, Color? Fill = null)
{
    internal List<float?> Points { get; } = new();

    public float? Last => Points.Count > 0 ? Points[^1] : null;

    internal void Reset()
    {
        Points.Clear();
        _sum = 0;
        _n = 0;
        Min = Max = null;
    }

    public float? Min { get; private set; }
    public float? Max { get; private set; }
    public float? Avg => _n > 0 ? (float)(_sum / _n) : null;

    /// <summary>
    /// The running sum is kept in double so that rounding drift stays small over long runs of float
    /// samples.
    /// </summary>
    private double _sum;
    private int _n;

    internal void Tally(float? v)
    {
        // Null, NaN and infinities are skipped, so they never count toward Min, Max or Avg. Avg
        // stays null until the first finite value.
        if (v is not { } x || !float.IsFinite(x)) return;
        _sum += x;
        _n++;
        Min = Min is { } lo ? Math.Min(lo, x) : x;
        Max = Max is { } hi ? Math.Max(hi, x) : x;
    }

    internal void ResetStats()
    {
        _sum = 0;
        _n = 0;
        Min = Max = null;
    }
}

/// <summary>
/// A small auto-scaling line chart for streaming numbers, drawn by hand with
/// <see cref="DrawingContext"/>. It redraws on push; it does not animate.
///
/// One thing it does that the obvious version doesn't: when there are more samples
/// than pixels it reduces by min/max per column instead of stepping through them.
/// Stepping aliases a narrow spike into nothing at certain window sizes, which is
/// exactly the failure this kind of chart gets criticised for.
/// </summary>
public sealed class LiveChart : FrameworkElement
{
    public double MaxValue { get; set; } = 100;
    public int Ticks { get; set; } = 2;
    public Color AxisColor { get; set; } = Color.FromRgb(0xD6, 0xD2, 0xCA);
    public Color LabelColor { get; set; } = Color.FromRgb(0x8A, 0x84, 0x7C);
    public string Unit { get; set; } = "";

    public List<ChartSeries> Series { get; } = new();

    private const double LabelWidth = 34;
    private const double PadTop = 8;
    private const double PadBottom = 6;

    private DateTime _lastDraw = DateTime.MinValue;
    private static readonly TimeSpan MinGap = TimeSpan.FromMilliseconds(900);

    public void Clear()
    {
        foreach (var s in Series) s.Reset();
        InvalidateVisual();
    }

    /// <summary>Append one sample per series; a series without a value gets a gap.</summary>
    public void Push(params float?[] values)
    {
        for (var i = 0; i < Series.Count; i++)
        {
            // When fewer values than series are given, the missing ones become gaps. Values beyond
            // the series count get no points, but the loop below can still raise MaxValue from
            // them.
            var v = i < values.Length ? values[i] : null;
            Series[i].Points.Add(v);
            Series[i].Tally(v);
        }

        // MaxValue only ever grows. Shrinking it bounces every axis label around,
        // which reads as motion even when nothing has actually changed.
        foreach (var v in values)
            if (v is { } f && float.IsFinite(f) && f > MaxValue) MaxValue = Math.Ceiling(f / 10d) * 10;

        // Pushes arrive on the UI thread already, but this path is hammered and a
        // monitor rarely needs more than ~1 Hz. Skip the redraw rather than queue
        // work on every push.
        var now = DateTime.Now;
        // A push within 900 ms of the last redraw is still recorded, but it only appears at the
        // next redraw that gets through.
        if (now - _lastDraw < MinGap) return;
        _lastDraw = now;
        InvalidateVisual();
    }

    public void Reset()
    {
        foreach (var s in Series) { s.Points.Clear(); s.ResetStats(); }
        // Setting MinValue lets the next push redraw at once. Clear leaves this untouched, so its
        // next push may still be throttled.
        _lastDraw = DateTime.MinValue;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // The first frame, and anything a collapsed expander left behind, has no
        // usable size. Drawing into that makes WPF clamp negative rects.
        if (w <= LabelWidth + 8 || h <= PadTop + PadBottom + 8) return;

        var x0 = LabelWidth;
        var plotW = w - LabelWidth;
        var plotH = h - PadTop - PadBottom;

        DrawGrid(dc, x0, plotW, plotH);
        foreach (var s in Series) DrawSeries(dc, s, x0, plotW, plotH);
    }

    private void DrawGrid(DrawingContext dc, double x0, double w, double h)
    {
        var axis = new Pen(new SolidColorBrush(AxisColor) { Opacity = 0.55 }, 1);
        axis.Freeze();
        var label = new SolidColorBrush(LabelColor);
        label.Freeze();

        for (var i = 0; i <= Ticks; i++)
        {
            // 0.5 offsets make the 1px lines land on pixel centres instead of
            // smearing two pixels grey.
            var frac = (double)i / Ticks;
            // For example, with h=100 and Ticks=2, the middle tick has frac 0.5 and y =
            // round(8+50)+.5 = 58.5.
            var y = Math.Round(PadTop + h - h * frac) + .5;
            dc.DrawLine(axis, new Point(x0, y), new Point(x0 + w, y));

            var text = new FormattedText(
                ((int)Math.Round(MaxValue * frac)).ToString(System.Globalization.CultureInfo.InvariantCulture) + Unit,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface("Consolas"), 10.5, label, 1.25);
            dc.DrawText(text, new Point(x0 - text.Width - 6, y - text.Height / 2));
        }
    }

    private void DrawSeries(DrawingContext dc, ChartSeries s, double x0, double w, double h)
    {
        // There is one reduced sample per whole pixel, and at least 2, so pts.Count-1 below is
        // never zero.
        var cols = Math.Max(2, (int)w);
        var pts = Reduce(s.Points, cols);
        // A single point cannot form a line.
        if (pts.Count < 2) return;

        var line = new StreamGeometry();
        var area = new StreamGeometry();
        using (var g = line.Open())
        using (var a = area.Open())
        {
            // The line deliberately does NOT bridge a null. A gap in the data
            // should read as a gap, not as a smooth assumption.
            var gap = false;
            var firstX = 0d;
            var lastX = 0d;
            var lastY = 0d;

            for (var i = 0; i < pts.Count; i++)
            {
                // Points are spread evenly over the full width. Until samples outnumber columns,
                // the x spacing depends on the sample count, not on time.
                var x = x0 + (w * i) / (pts.Count - 1);
                // A null ends the current run. Its area is closed to the baseline, and the next
                // value starts a new figure.
                if (pts[i] is not { } v || float.IsNaN(v)) { if (gap) CloseArea(a, firstX, lastX, lastY, h); gap = false; continue; }
                // Values above MaxValue or below zero are pinned to the top or bottom edge.
                var y = PadTop + h - h * Math.Clamp(v / MaxValue, 0, 1);

                if (!gap)
                {
                    g.BeginFigure(new Point(x, y), false, false);
                    // The area figure starts on the baseline and is filled and closed, so
                    // CloseArea only needs to walk back along the baseline.
                    a.BeginFigure(new Point(x, PadTop + h), true, true);
                    a.LineTo(new Point(x, y), false, false);
                    firstX = x;
                    gap = true;
                }
                else
                {
                    g.LineTo(new Point(x, y), true, false);
                    a.LineTo(new Point(x, y), false, false);
                }
                lastX = x; lastY = y;
            }
            if (gap) CloseArea(a, firstX, lastX, lastY, h);
        }
        line.Freeze();
        area.Freeze();

        if (s.Fill is { } fill)
        {
            var b = new SolidColorBrush(fill);
            b.Freeze();
            dc.DrawGeometry(b, null, area);
        }
        var pen = new Pen(new SolidColorBrush(s.Color), 1.6)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        pen.Freeze();
        dc.DrawGeometry(null, pen, line);
    }

    private void CloseArea(StreamGeometryContext g, double startX, double endX, double endY, double h)
    {
        g.LineTo(new Point(endX, PadTop + h), false, false);
        g.LineTo(new Point(startX, PadTop + h), false, false);
    }

    /// <summary>
    /// Collapse many samples to <paramref name="cols"/>. Each column keeps whichever of
    /// its min and max lies farther from the point before, so a narrow spike either way survives.
    /// </summary>
    internal static List<float?> Reduce(List<float?> src, int cols)
    {
        // The same list instance is returned, not a copy, when it already fits.
        if (src.Count <= cols) return src;
        var outp = new List<float?>(cols);
        // For example, 1000 samples into 400 columns gives per = 2.5. Column 1 then covers samples
        // 2 to 4.
        var per = (double)src.Count / cols;

        for (var c = 0; c < cols; c++)
        {
            var from = (int)(c * per);
            var to = Math.Min(src.Count, (int)((c + 1) * per));
            // This guarantees every column reads at least one sample, even when per is below 1
            // after rounding.
            if (to <= from) to = from + 1;

            float? lo = null, hi = null;
            for (var i = from; i < to && i < src.Count; i++)
            {
                if (src[i] is not { } v) continue;
                if (lo is null || v < lo) lo = v;
                if (hi is null || v > hi) hi = v;
            }
            // A column holding only nulls stays null, so a gap survives the reduction.
            if (lo is null) outp.Add(null);
            else outp.Add(outp.Count > 0 && outp[^1] is { } prev && prev - lo > hi - prev ? lo : hi);
        }
        return outp;
    }
}
