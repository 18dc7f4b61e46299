namespace TalveLor.Core.Bench;

/// <summary>기대치(기준선 중앙값)에 견준 벗어남의 셈과 구간.</summary>
public static class Deviation
{
    /// <summary>
    /// 정상으로 보는 폭(±%). 보고서 막대 그림의 정상 구간과 같은 값이다. 그 아래로 이 폭씩 더 내려갈
    /// 때마다 한 구간씩 나빠진다.
    /// </summary>
    public const double NormalPercent = 10;

    /// <summary>중앙값. 비어 있으면 NaN. 짝수 개면 가운데 둘의 평균.</summary>
    public static double Median(IEnumerable<double> values) => Ray.RoundCurve.Median(values.ToList());

    /// <summary>
    /// 기대치 대비 몇 % 나은지 — 양수면 기대보다 좋고, 음수면 못하다. 낮을수록 좋은 지표는 부호가
    /// 뒤집힌다. 기대치가 0 이하이거나 값이 유한하지 않으면 NaN.
    /// </summary>
    public static double Percent(double value, double expected, bool lowerIsBetter)
    {
        if (!double.IsFinite(value) || !double.IsFinite(expected) || expected <= 0) return double.NaN;
        double pct = (value - expected) / expected * 100;
        return lowerIsBetter ? -pct : pct;
    }

    /// <summary>
    /// 벗어남 → 구간. NaN 은 모름, −10% 까지는 정상, −20% 까지 조금 낮음, −30% 까지 낮음, 그 아래는 심각.
    /// 기대보다 좋은 쪽은 얼마가 되든 정상이다.
    /// </summary>
    public static Band Classify(double percent) => percent switch
    {
        double.NaN => Band.Unknown,
        >= -NormalPercent => Band.Normal,
        >= -2 * NormalPercent => Band.SlightlyLow,
        >= -3 * NormalPercent => Band.Low,
        _ => Band.Critical,
    };
}
