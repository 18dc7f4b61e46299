namespace TalveLor.Core.Storage;

/// <summary>
/// What a sustained write told us.
/// </summary>
public sealed record WriteSpeed(
    string Target,
    long WrittenMb,
    double? PeakMbps,
    double? SustainedMbps,
    IReadOnlyList<WriteSample> Curve,
    string? Unavailable = null,
    bool HitTimeCap = false,
    string? TargetNote = null)
{
    /// <summary>
    /// With fewer than four temperature readings the first-to-last rise is treated as noise and no
    /// cause is given.
    /// </summary>
    private const int MinSamplesForHeat = 4;
    /// <summary>
    /// The degrees Celsius the drive must warm between first and last reading before a slowdown is
    /// blamed on heat.
    /// </summary>
    private const float MinRiseForHeatVerdict = 8f;

    /// <summary>
    /// True when a throughput number exists. No number is not a bad score — it is no verdict.
    /// </summary>
    public bool Ok => Unavailable is null;

    /// <summary>
    /// Fraction of peak throughput held after settling — the number that says the
    /// drive slowed down rather than failed. Null when there is no real answer.
    /// </summary>
    public double? RetentionPercent =>
        PeakMbps is > 0 && SustainedMbps is { } s ? s / PeakMbps.Value * 100 : null;

    /// <summary>
    /// Whether the drying came with a warming drive. That is the cheap,
    /// honest split between thermal throttling and something else going
    /// wrong — and "something else" is a parts failure, so this is the
    /// difference between blaming a heatsink and blaming a component.
    /// Null when there is not enough here to say either way.
    /// </summary>
    public bool? SlowedByHeat => HeatVerdict.Item1;

    public (bool? SlowedByHeat, string Reason) HeatVerdict
    {
        get
        {
            // With no peak or no sustained figure there is no retention, so no cause is judged.
            if (RetentionPercent is not { } retained)
                return (null, "속도 곡선이 모자라 판단하지 않았습니다");

            // Holding 80% or more of peak counts as no meaningful slowdown, so temperature is not
            // consulted.
            if (retained >= 80)
                return (false, $"쓰는 동안 속도가 유지됐습니다 (유지율 {retained:0}%)");

            var temps = Curve.Where(s => s.TemperatureC is not null).ToList();
            if (temps.Count == 0)
                return (null, "저장장치 온도를 읽지 못해 원인을 가리지 않았습니다");

            // Two points is a delta, not a trend — one reading's wobble can do that on its own.
            if (temps.Count < MinSamplesForHeat)
                return (null, $"온도 표본이 {temps.Count}개뿐이라 원인을 가리지 않았습니다 (최소 {MinSamplesForHeat}개 필요)");

            // Only the first and last readings are compared, so a rise that fell back by the end
            // counts as no rise.
            float rise = temps[^1].TemperatureC!.Value - temps[0].TemperatureC!.Value;
            return rise >= MinRiseForHeatVerdict
                ? (true, $"속도가 떨어지는 동안 온도가 {rise:0.0}°C 올랐습니다 — 히트싱크·통풍을 확인하세요. 부품 불량이 아닙니다")
                : (false, $"속도는 떨어졌지만 온도는 {rise:0.0}°C 만 변했습니다 — 제품의 캐시 특성이며 불량이 아닙니다");
        }
    }

    public string Describe()
    {
        // When Unavailable is set, the reason text alone is the description, with no partial
        // figures.
        if (!Ok) return Unavailable!;

        // Each sentence here is a claim somebody's eyes will be on.
        // Say exactly what was measured, in plain Korean, and nothing more.
        var parts = new List<string>();
        if (PeakMbps is { } p) parts.Add($"초반 {p:N0}MB/s");
        if (SustainedMbps is { } s) parts.Add($"후반 {s:N0}MB/s");
        if (RetentionPercent is { } r) parts.Add($"유지율 {r:0}%");
        // The written total is always shown, even when neither speed exists.
        parts.Add($"기록 {WriteBudget.Gb(WrittenMb):0.0}GB");
        return string.Join(" · ", parts);
    }
}
