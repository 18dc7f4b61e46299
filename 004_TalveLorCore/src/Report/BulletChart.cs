namespace TalveLor.Core.Report;

/// <summary>처짐 막대의 좌표 계산 — 여러 그림이 함께 쓰는 셈을 한 곳에 둔다. L2.A.</summary>
public static class BulletChart
{
    /// <param name="deviationPercent">자기 기록 대비 처짐(양수면 내려감)</param>
    /// <param name="axisRangePercent">축 전체 범위(±)</param>
    /// <param name="normalBandPercent">정상 구간(±)</param>
    /// <param name="width">막대 전체 폭</param>
    /// <returns>(정상 구간 x, 정상 구간 폭, 중앙 x, 실제 막대 x, 실제 막대 폭)</returns>
    public static (double BandX, double BandWidth, double CenterX, double BarX, double BarWidth) Layout(
        double deviationPercent, double axisRangePercent, double normalBandPercent, double width)
    {
        // A zero or negative axis range or width would divide by zero or flip the chart, so all
        // coordinates come back as zero.
        if (axisRangePercent <= 0 || width <= 0)
            return (0, 0, 0, 0, 0);
        double half = width / 2.0;
        // For example, width 200 with a ±10% axis gives 10 px per percent; a ±2% band is then 20
        // px each side, placed at x 80 with width 40.
        double unit = (width / 2.0) / axisRangePercent;
        double bandW = normalBandPercent * unit;
        double bandX = half - bandW;
        double bandW2 = bandW * 2;
        // A non-finite deviation still draws the band, but with an empty bar at the centre.
        if (double.IsNaN(deviationPercent) || double.IsInfinity(deviationPercent))
            return (bandX, bandW2, half, half, 0);
        double clamped = Math.Clamp(deviationPercent, -axisRangePercent, axisRangePercent);
        double barW = clamped * unit;
        if (barW >= 0)
            return (bandX, bandW2, half, half, barW);
        // A negative deviation extends leftwards, so the bar starts at the centre plus barW and
        // its width is made positive.
        return (bandX, bandW2, half, half + barW, -barW);
    }
}
