/*
 * Works out how long each test phase runs, mostly by scaling the per-core time and clamping it to
 * fixed bounds. Combo soak lengths include the ramp between load steps, and ComboHold takes that
 * ramp off again.
 */
using TalveLor.Core.Safety;

namespace TalveLor.Core;

// 검사 단계마다 돌릴 시간을 정한다.
public static class RunSpans
{
    // 코어별 시간을 줄이지 않고 두는 물리 코어 수의 상한
    public const int DesignCores = 16;
    public const double MinPeakSoakSeconds = 85;
    public const double MinSoakSeconds = 270;
    public const double JitterLoad = 0.5;
    public const int SwingRounds = 2;
    public const int RampSteps = 3;

    public static readonly TimeSpan MinPerCore = TimeSpan.FromSeconds(20);

    public static readonly TimeSpan WholeLoadCap = TimeSpan.FromSeconds(180);
    public static readonly TimeSpan SoloGap = TimeSpan.FromSeconds(15);

    public static readonly TimeSpan MinJudgeWindow = TimeSpan.FromMinutes(3);

    public static readonly double[] ComboSteps = { 0.4, 0.7, 1.0 };
    public static readonly TimeSpan JitterSpan = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan ComboRampPerStep = TimeSpan.FromSeconds(30);
    public static readonly double[] GpuLevels = { 0.4, 0.6, 1.0 };
    public static readonly TimeSpan GpuComputePerLevel = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan GpuRenderPerLevel = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan RampHoldPerStep = TimeSpan.FromSeconds(8);

    public static TimeSpan CpuPerCoreFor(TimeSpan perCore, int physicalCores)
    {
        // A zero or negative core count is treated as one.
        var cores = Math.Max(1, physicalCores);
        if (cores <= DesignCores) return perCore;
        // Above 16 cores the per-core time shrinks in proportion: 60s at 32 cores gives 30s, and
        // at 64 cores 15s is raised to 20s. A per-core time already under 20s is kept as it is.
        return TimeSpan.FromSeconds(Math.Clamp(perCore.TotalSeconds * DesignCores / cores, Math.Min(MinPerCore.TotalSeconds, perCore.TotalSeconds), perCore.TotalSeconds));
    }
    /// <summary>
    /// This is the whole sequential pass; for example, 30s per core at 32 cores gives 960s.
    /// </summary>
    public static TimeSpan CpuSequential(TimeSpan perCore, int physicalCores)
        => TimeSpan.FromSeconds(CpuPerCoreFor(perCore, physicalCores).TotalSeconds * Math.Max(1, physicalCores));
    /// <summary>
    /// Doubles the per-core time within 6 to 30 seconds, so 10s gives 20s and 20s or more gives
    /// 30s.
    /// </summary>
    public static TimeSpan CpuAllCorePass(TimeSpan perCore)
        => TimeSpan.FromSeconds(Math.Clamp(perCore.TotalSeconds * 2, 6, 30));
    public static TimeSpan CacheThrash(TimeSpan perCore)
        => TimeSpan.FromSeconds(Math.Clamp(perCore.TotalSeconds * 2, 6, 30));
    public static TimeSpan IntegerVerify(TimeSpan perCore)
        => TimeSpan.FromSeconds(Math.Clamp(perCore.TotalSeconds / 2, 4, 15));
    /// <summary>
    /// Per-core time times core count, held between 10 seconds and the 180s WholeLoadCap.
    /// </summary>
    public static TimeSpan CpuWhole(TimeSpan perCore, int physicalCores)
        => TimeSpan.FromSeconds(Math.Clamp(perCore.TotalSeconds * Math.Max(1, physicalCores), 10, WholeLoadCap.TotalSeconds));
    public static TimeSpan MemoryCross(TimeSpan perCore) => TimeSpan.FromSeconds(Math.Clamp(perCore.TotalSeconds, 3, 15));
    public static TimeSpan MemoryRandom(TimeSpan perCore) => TimeSpan.FromSeconds(Math.Clamp(perCore.TotalSeconds, 3, 15));
    public static TimeSpan MemoryModulo(TimeSpan perCore) => TimeSpan.FromSeconds(Math.Clamp(perCore.TotalSeconds / 2, 3, 12));
    public static TimeSpan ChipsetLoad(TimeSpan perCore) => TimeSpan.FromSeconds(Math.Clamp(perCore.TotalSeconds, 5, 20));

    // 단계마다 머무는 시간의 세 배에 1.5초를 더한다
    public static TimeSpan Ramp() => TimeSpan.FromSeconds(RampHoldPerStep.TotalSeconds * RampSteps + 1.5);

    /// <summary>
    /// The three-minute judge window plus one minute, so four minutes.
    /// </summary>
    public static TimeSpan SoloHold => MinJudgeWindow + TimeSpan.FromMinutes(1);

    // 목표가 기본값보다 길 때만 목표를 따른다
    public static TimeSpan SoloHoldOf(TimeSpan? gradeTarget)
        => gradeTarget is { } t && t > SoloHold ? t : SoloHold;

    /// <summary>
    /// Four times the per-core time, at most 300s, with a floor of 270s when judging equilibrium
    /// and 85s otherwise; for example, 30s per core gives 120s, raised to 270s if judging.
    /// </summary>
    public static TimeSpan ComboSoak(TimeSpan perCore, bool judgeEquilibrium = true)
        => TimeSpan.FromSeconds(Math.Clamp(perCore.TotalSeconds * 4, judgeEquilibrium ? MinSoakSeconds : MinPeakSoakSeconds, 300));
    // 머무는 시간에 단계 사이를 오르는 시간을 더한다
    public static TimeSpan ComboSoakFor(TimeSpan hold) => hold + TimeSpan.FromSeconds(ComboRampPerStep.TotalSeconds * (ComboSteps.Length - 1));

    /// <summary>
    /// An explicit hold target wins and gets 60s of ramp added (30s for each of the two step gaps),
    /// so a 240s target gives 300s.
    /// </summary>
    public static TimeSpan ComboSoakOf(TimeSpan? holdTarget, TimeSpan perCore, bool judgeEquilibrium = true)
        => holdTarget is { } t ? ComboSoakFor(t) : ComboSoak(perCore, judgeEquilibrium);

    public static TimeSpan SwingHoldPerStep => ComboRampPerStep;
    /// <summary>
    /// Each step of the round from RoundOf is held 30s, and the round runs twice.
    /// </summary>
    public static TimeSpan SwingTotal
        => TimeSpan.FromSeconds(SwingHoldPerStep.TotalSeconds * LoadModulator.RoundOf(ComboSteps).Length * SwingRounds);

    /// <summary>
    /// Takes the same 60s of ramp off, so ComboHold(ComboSoakFor(h)) equals h.
    /// </summary>
    public static TimeSpan ComboHold(TimeSpan soak) => soak - TimeSpan.FromSeconds(ComboRampPerStep.TotalSeconds * (ComboSteps.Length - 1));
}
