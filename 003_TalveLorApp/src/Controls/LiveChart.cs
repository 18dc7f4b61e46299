using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalveLor.App.Controls;

/// A live strip chart: the last N samples of one or more named series, min→max scaled,
/// gridlines and a value ramp. Drawn from a DrawingContext with crisp lines — a chart
/// you watch while loading, so it must move smoothly and look deliberate.
public sealed class LiveChart : FrameworkElement
{
    /// The series drawn from the newest sample leftward; index = position in each <see cref="Push"/>.
    public List<ChartSeries> Series { get; } = new();

    public double MaxValue { get; set; } = 100;
    public int Ticks { get; set; } = 2;                     // gridlines: 0%, 50%, 100%
    public Color AxisColor { get; set; } = ChartPalette.Axis;
    public Color LabelColor { get; set; } = ChartPalette.Label;
    public string Unit { get; set; } = "";                  // suffix for the ramp labels (… °C, … %)

    private DateTime _lastDraw = DateTime.MinValue;
    private static readonly TimeSpan MinGap = TimeSpan.FromMilliseconds(900); // ~1.1 fps of chart redraw

    /// Reset the plot area and wipe every series' history + stats. <see cref="Reset"/> does
    /// the same and also lets the next sample redraw at once.
    public void Clear()
    {
        foreach (var s in Series) s.Reset();
        InvalidateVisual();
    }

    /// One value per series, zipped greedily — a run that reports a thermal zone but not
    /// fan speeds pushes a null into the 2nd slot rather than overwriting it next time.
    public void Push(params float?[] values)
    {
        for (int i = 0; i < Series.Count; i++)
        {
            // Series beyond the length of the values array get a null for this tick, which keeps
            // every series at the same length.
            float? v = i < values.Length ? values[i] : null;
            Series[i].Points.Add(v);
            Series[i].Tally(v);
        }
        foreach (var v in values)
            if (v is { } x && float.IsFinite(x) && x > MaxValue) MaxValue = Math.Ceiling(x / 10d) * 10;
        var now = DateTime.Now;
        // The throttle skips only the redraw; the sample is already stored and appears on the next
        // drawn frame.
        if (now - _lastDraw < MinGap) return;
        _lastDraw = now;
        InvalidateVisual();
    }

    public void Reset()
    {
        foreach (var s in Series) { s.Points.Clear(); s.ResetStats(); }
        // Setting MinValue makes the next Push redraw immediately.
        _lastDraw = DateTime.MinValue;
        InvalidateVisual();
    }

    private Typeface? _labelFace;
    private Typeface LabelFace => _labelFace ??=
        new Typeface(TryFindResource("Figures") as FontFamily ?? new FontFamily("Bahnschrift"),
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    // Digit columns only: "80.00" jitters the ramp's right edge on every frame once
    // a sample tops out between old and new graphs, because "." and "," are
    // narrower than a digit even in the tabular face.
    private FormattedText TickLabel(int i, Brush brush)
    {
        // With Ticks = 2 and MaxValue = 100, the labels are 0, 50 and 100.
        double v = MaxValue * ((double)i / Ticks);
        return new FormattedText(((int)Math.Round(v)).ToString(CultureInfo.InvariantCulture) + Unit,
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelFace, 11, brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    private const double LabelWidth = 34;   // floor — the live 0/50/100 row needs 28; widens for longer ramp labels (e.g. 2500 RPM)
    private const double PadTop = 8, PadBottom = 6;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        var textBrush = new SolidColorBrush(LabelColor); textBrush.Freeze();

        // Ramp ticks are right-aligned at the plot's left edge, so the gutter grows
        // with whatever the ramp will actually print (0, MaxValue and every gridline value).
        double labelWidth = LabelWidth;
        for (int i = 0; i <= Ticks; i++)
            labelWidth = Math.Max(labelWidth, Math.Ceiling(TickLabel(i, textBrush).Width) + 6 + 2);
        // When the control is too small for a plot, nothing is drawn, not even the grid.
        if (w <= labelWidth + 8 || h <= PadTop + PadBottom + 8) return;
        double x0 = labelWidth, plotW = w - labelWidth, plotH = h - PadTop - PadBottom;

        DrawGrid(dc, x0, plotW, plotH, textBrush);
        foreach (var s in Series) DrawSeries(dc, s, x0, plotW, plotH);
    }

    private void DrawGrid(DrawingContext dc, double x0, double w, double h, Brush brush)
    {
        var axis = new SolidColorBrush(AxisColor) { Opacity = 0.55 };
        var grid = new Pen(axis, 1);
        grid.Freeze();

        for (int i = 0; i <= Ticks; i++)
        {
            double y = PadTop + h - h * ((double)i / Ticks);
            y = Math.Round(y) + 0.5;                    // hairline on whole pixels
            dc.DrawLine(grid, new Point(x0, y), new Point(x0 + w, y));

            var label = TickLabel(i, brush);
            dc.DrawText(label, new Point(x0 - label.Width - 6, y - label.Height / 2));
        }
    }

    /// One polyline + filled area per series, across the same plot rect.
    private void DrawSeries(DrawingContext dc, ChartSeries s, double x0, double w, double h)
    {
        // Never draw more segments than there are columns: a longer history is
        // binned down to one point per column.
        int cols = Math.Max(2, (int)w);
        // Reduce binds one point to each whole pixel column of the plot width.
        var pts = Reduce(s.Points, cols);
        // A single point cannot form a segment, so that series is skipped.
        if (pts.Count < 2) return;

        var line = new StreamGeometry();
        var area = new StreamGeometry();
        using (var lc = line.Open())
        using (var ac = area.Open())
        {
            bool inRun = false;
            double runStart = 0, lastX = 0, lastY = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                // Points are spread across the full width whatever their count, so the newest
                // sample is always at the right edge.
                double x = x0 + w * i / (pts.Count - 1.0);
                // A null ends the current run: its area is closed down to the baseline and the
                // next value starts a new figure.
                if (pts[i] is not { } v || float.IsNaN(v)) { if (inRun) CloseArea(ac, runStart, lastX, lastY, h); inRun = false; continue; }
                // Values above MaxValue or below zero are pinned to the plot edges.
                double y = PadTop + h - h * Math.Clamp(v / MaxValue, 0, 1);
                if (!inRun)
                {
                    lc.BeginFigure(new Point(x, y), isFilled: false, isClosed: false);
                    // The area figure starts on the baseline, and CloseArea later returns it
                    // there.
                    ac.BeginFigure(new Point(x, PadTop + h), isFilled: true, isClosed: true);
                    ac.LineTo(new Point(x, y), isStroked: false, isSmoothJoin: false);
                    runStart = x;
                    inRun = true;
                }
                else
                {
                    lc.LineTo(new Point(x, y), isStroked: true, isSmoothJoin: false);
                    ac.LineTo(new Point(x, y), isStroked: false, isSmoothJoin: false);
                }
                lastX = x; lastY = y;
            }
            if (inRun) CloseArea(ac, runStart, lastX, lastY, h);
        }
        line.Freeze(); area.Freeze();

        if (s.Fill is { } fill)
        {
            var fillB = new SolidColorBrush(fill);
            fillB.Freeze();
            dc.DrawGeometry(fillB, null, area);
        }
        var colour = new Pen(new SolidColorBrush(s.Color), 1.6)
        { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        colour.Freeze();
        dc.DrawGeometry(null, colour, line);
    }

    private void CloseArea(StreamGeometryContext ac, double startX, double endX, double endY, double h)
    {
        ac.LineTo(new Point(endX, PadTop + h), isStroked: false, isSmoothJoin: false);
        ac.LineTo(new Point(startX, PadTop + h), isStroked: false, isSmoothJoin: false);
    }

    internal static List<float?> Reduce(List<float?> src, int cols)
    {
        // The source list itself is returned, not a copy.
        if (src.Count <= cols) return src;      // already finer than the screen
        var outPts = new List<float?>(cols);
        double step = src.Count / (double)cols;
        for (int i = 0; i < cols; i++)
        {
            // Example: 1000 samples in 400 columns gives step 2.5, so column 0 takes samples 0–1
            // and column 1 takes samples 2–4.
            int from = (int)(i * step), to = Math.Min(src.Count, (int)((i + 1) * step));
            // Guarantees each column reads at least one sample.
            if (to <= from) to = from + 1;
            float? lo = null, hi = null;
            for (int k = from; k < to && k < src.Count; k++)
            {
                if (src[k] is not { } v) continue;
                if (lo is null || v < lo) lo = v;
                if (hi is null || v > hi) hi = v;
            }
            // a column with no signal stays a gap; otherwise it keeps whichever of its low and
            // high lies farther from the point before, so a narrow spike either way survives.
            outPts.Add(lo is null ? null : (outPts.Count > 0 && outPts[^1] is { } prev && prev - lo > hi - prev ? lo : hi));
        }
        return outPts;
    }
}
