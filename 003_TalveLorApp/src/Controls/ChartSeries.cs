using System.Collections.Generic;
using System.Windows.Media;

namespace TalveLor.App.Controls;

/// One named line on a <see cref="LiveChart"/> — geometry and colour, no views.
/// The sample buffer and the min/max/avg statistics are owned here, so a curve
/// is fully described by one object and the chart stays a pure renderer.
public sealed record ChartSeries(string Label, Color Color, Color? Fill = null)
{
    /// <summary>
    /// Holds one entry per Push, nulls included, so gaps keep their position. Nothing here trims
    /// it, so it grows for the life of a session.
    /// </summary>
    internal List<float?> Points { get; } = new();

    /// Most recent sample, or null before the first one (or after a <see cref="LiveChart.Clear"/>).
    public float? Last => Points.Count > 0 ? Points[^1] : null;

    internal void Reset()
    {
        Points.Clear();
        _sum = 0; _n = 0; Min = Max = null;
    }

    private double _sum;
    private int _n;
    public float? Min { get; private set; }
    public float? Max { get; private set; }
    /// <summary>
    /// Avg is null until the first finite sample arrives.
    /// </summary>
    public float? Avg => _n > 0 ? (float)(_sum / _n) : null;

    internal void Tally(float? v)
    {
        // Null, NaN and infinite samples stay in Points but are left out of Min, Max and Avg.
        if (v is not { } x || !float.IsFinite(x)) return;
        _sum += x; _n++;
        Min = Min is { } mn ? System.Math.Min(mn, x) : x;
        Max = Max is { } mx ? System.Math.Max(mx, x) : x;
    }

    /// <summary>
    /// Unlike Reset, this keeps the plotted history.
    /// </summary>
    internal void ResetStats() { _sum = 0; _n = 0; Min = Max = null; }
}
