using TalveLor.Core.Power.Pmd;

namespace TalveLor.Core;

/// <summary>
/// 한 부품이 부하 중 얼마나 세게 밀렸는지. 전력·클럭을 규격과 견준다.
/// </summary>
public sealed record PartIntensity(
    string Part,
    float? PeakPowerW,
    float? RatedW,
    float? PeakClockMhz,
    float? BaseClockMhz,
    float? PeakTempC)
{
    /// <summary>규격 전력 대비 피크 전력(%).</summary>
    public double? PowerRatio => RatedW is > 0 && PeakPowerW is { } p ? p / RatedW.Value * 100d : null;

    /// <summary>
    /// Peak clock as a percentage of base clock, e.g. 4800 over 4000 MHz gives 120; null when base
    /// is missing or not positive.
    /// </summary>
    public double? ClockRatio => BaseClockMhz is > 0 && PeakClockMhz is { } c ? c / BaseClockMhz.Value * 100d : null;

    /// <summary>규격 전력의 80% 이상, 전력을 모르면 규격 클럭 이상 — `null`은 판단 불가.</summary>
    public bool? IsAdequate => PowerRatio is { } p ? p >= 80 : ClockRatio is { } c ? c >= 100 : null;

    /// <summary>
    /// Each part is shown only when measured, and the rated value is added only when known.
    /// </summary>
    public string Describe()
    {
        List<string> bits = [];
        // PowerRatio is non-null here except when the rating is zero or negative, which prints an
        // empty percentage.
        if (PeakPowerW is { } w) bits.Add(RatedW is { } r ? $"전력 {w:0}W / 규격 {r:0}W ({PowerRatio:0}%)" : $"전력 {w:0}W");
        if (PeakClockMhz is { } m) bits.Add(BaseClockMhz is { } b ? $"클럭 {m:0}MHz / 규격 {b:0}MHz" : $"클럭 {m:0}MHz");
        if (PeakTempC is { } t) bits.Add($"온도 {t:0}°C");
        return bits.Count > 0 ? string.Join(" · ", bits) : "측정 불가";
    }
}

/// <summary>
/// 부하 강도 보고서 — "이 점수가 어느 정도의 부하에서 나온 것인가".
/// </summary>
public sealed record LoadIntensityReport(IReadOnlyList<PartIntensity> Parts, PmdReading? Meter = null)
{
    /// <summary>전력을 어디서 읽었는지 한 줄.</summary>
    public string MeterNote => Meter is { } m
        ? $"전력계(PMD) 실측 포함 — 전체 {m.TotalWatts:0}W"
        : "전력계(PMD)가 연결돼 있지 않습니다 — 전력은 센서 값입니다";

    /// <summary>전 부품이 규격까지 밀렸으면 <c>true</c> — 하나라도 판단 불가(null)면 null이다.</summary>
    public bool? IsAdequate => Parts.Count == 0 ? null
        : Parts.Any(p => p.IsAdequate == null) ? null : Parts.All(p => p.IsAdequate == true);

    /// <summary>
    /// Null covers both an empty report and any part that cannot be judged.
    /// </summary>
    public string Verdict => IsAdequate switch
    {
        true => "부하가 부품을 규격까지 밀었습니다 — 검사 결과를 신뢰할 수 있습니다",
        false => "부하가 규격에 못 미쳤습니다 — 이 상태의 '이상 없음'은 근거가 약합니다",
        _ => "전력·클럭을 읽지 못해 부하 강도를 판단할 수 없습니다",
    };

    /// <summary>
    /// 부하 구간에서 잡힌 표본으로 보고서를 만든다. 피크만 쓴다.
    /// 전력계(<paramref name="meter"/>)를 읽었으면 CPU 는 EPS, 그래픽카드는 PCIe·12VHPWR 선의 실측과 견줘 큰 쪽을 쓴다.
    /// </summary>
    public static LoadIntensityReport From(IReadOnlyList<SensorReading> samples, SystemSnapshot sys,
        float? cpuRatedW = null, float? gpuRatedW = null, PmdReading? meter = null)
    {
        List<PartIntensity> parts = [];

        // A CPU maximum clock of zero or less is treated as unknown so ClockRatio stays null.
        parts.Add(new PartIntensity("CPU",
            Higher(Peak(samples, HardwareKind.Cpu, SensorKind.Power), (float?)meter?.EpsWatts),
            cpuRatedW,
            Peak(samples, HardwareKind.Cpu, SensorKind.Clock),
            sys.Cpu.MaxClockMhz > 0 ? sys.Cpu.MaxClockMhz : null,
            Peak(samples, HardwareKind.Cpu, SensorKind.Temperature)));

        // GPU 클럭은 이름에 "core"가 든 센서를 먼저 본다.
        parts.Add(new PartIntensity("그래픽카드",
            Higher(Peak(samples, HardwareKind.Gpu, SensorKind.Power), (float?)(meter?.PcieWatts + meter?.HpwrWatts)),
            gpuRatedW,
            Peak(samples, HardwareKind.Gpu, SensorKind.Clock, "core"),
            null,
            Peak(samples, HardwareKind.Gpu, SensorKind.Temperature)));

        return new LoadIntensityReport(parts, meter);
    }

    /// <summary>A cable the meter does not carry reads 0 W, so only a positive meter value counts.</summary>
    private static float? Higher(float? sensor, float? meter)
        => meter is not > 0 ? sensor : sensor is null ? meter : Math.Max(sensor.Value, meter.Value);

    /// <summary>이름 힌트로 찾지 못하면 같은 종류의 센서 전체에서 최대값을 찾는다.</summary>
    private static float? Peak(IReadOnlyList<SensorReading> samples, HardwareKind hw, SensorKind kind,
        string? nameHint = null)
    {
        // The hint is tried first; a null result from the hinted pass falls back to every sensor
        // of that kind.
        return (nameHint != null ? PeakCore(samples, hw, kind, nameHint) : null)
            ?? PeakCore(samples, hw, kind, null);
    }

    private static float? PeakCore(IReadOnlyList<SensorReading> samples, HardwareKind hw, SensorKind kind,
        string? nameHint)
    {
        float? peak = null;
        // Readings without a value are ignored; null means no matching reading at all.
        foreach (SensorReading r in samples)
            if (r.HardwareKind == hw && r.Kind == kind && r.Value is { } v
                && (nameHint == null || r.Name.Contains(nameHint, StringComparison.OrdinalIgnoreCase))
                && (peak == null || v > peak))
                peak = v;
        return peak;
    }
}
