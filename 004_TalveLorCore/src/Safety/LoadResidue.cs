namespace TalveLor.Core.Safety;

/// <summary>부하가 끝난 뒤의 CPU·그래픽 부하 표본. <c>AfterSeconds</c> 는 부하가 멈춘 뒤 지난 초, 표본 간격은 호출자가 정한다.</summary>
public readonly record struct ResidueSample(double AfterSeconds, double? CpuLoadPercent, double? GpuLoadPercent);

/// <summary>부하가 멈춘 뒤에도 남아 있는 잔향에 대한 판단. 측정하지 못했으면 그 사실을 남긴다.</summary>
public readonly record struct ResidueVerdict(bool Left, bool Measured, string? Note);

public static class LoadResidue
{
    /// <summary>잔향으로 볼 최소 부하. 이 아래로는 백그라운드 소음과 구분되지 않는다.</summary>
    public const double QuietPercent = 25;

    /// <summary>부하가 멈춘 뒤 이 시간(초)이 지나기 전의 표본은 쓰지 않는다.</summary>
    public const double SettleSeconds = 3;

    public static ResidueVerdict Judge(IReadOnlyList<ResidueSample> samples)
    {
        // No samples, or none from after settling, give Measured=false, so the result is not read
        // as "nothing left over".
        if (samples is null || samples.Count == 0) return new ResidueVerdict(false, false, null);

        // Readings from the first 3 s are dropped because load still falling right after the stop
        // is not left-over load.
        var late = samples.Where(s => s.AfterSeconds >= SettleSeconds).ToList();
        if (late.Count == 0) return new ResidueVerdict(false, false, null);

        var cpu = late.Where(s => s.CpuLoadPercent is { } v && double.IsFinite(v)).Select(s => s.CpuLoadPercent!.Value).ToList();
        var gpu = late.Where(s => s.GpuLoadPercent is { } v && double.IsFinite(v)).Select(s => s.GpuLoadPercent!.Value).ToList();

        // 유한한 부하 값이 하나도 없으면 측정하지 못한 것으로 남기고 "남지 않음"으로 결론 내지 않는다.
        // NaN 은 ≥ 비교가 언제나 거짓이라 미리 걸러 낸다.
        if (cpu.Count == 0 && gpu.Count == 0) return new ResidueVerdict(false, false, null);

        // Load counts as left over only when every settled finite sample is at or above 25%. A
        // single quiet sample clears it: with [30, 20, 40] nothing is left.
        var cpuLeft = cpu.Count > 0 && cpu.All(v => v >= QuietPercent);
        var gpuLeft = gpu.Count > 0 && gpu.All(v => v >= QuietPercent);

        if (!cpuLeft && !gpuLeft)
            return new ResidueVerdict(false, true, null);

        var merits = new List<string>();
        if (cpuLeft) merits.Add($"CPU {cpu.Min():0}~{cpu.Max():0}%");
        if (gpuLeft) merits.Add($"그래픽 {gpu.Min():0}~{gpu.Max():0}%");

        // The latest settled time is what goes into the message as the number of seconds after the
        // test.
        var after = late.Max(s => s.AfterSeconds);

        return new ResidueVerdict(true, true,
            $"검사가 끝나고 {after:0}초 뒤에도 부하가 남아 있습니다 — {string.Join(" · ", merits)}. " +
            "이 값은 판정에 쓰지 않으며, 우리 프로그램을 고치는 데 씁니다.");
    }
}
