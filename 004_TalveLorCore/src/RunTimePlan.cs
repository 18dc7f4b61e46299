/*
 * Estimates how long each phase of a test run takes and how much time is left. For lays out the
 * phases in run order from the grade and machine facts, and prefers saved timings from a baseline.
 * Calibrate rescales declared phases using measured ratios from other runs. Remaining turns
 * progress into a forecast and counts only the phases from the current one onward.
 */
using System.Linq;
using TalveLor.Core.Persistence;
using TalveLor.Core.Power;
using TalveLor.Core.Storage;

namespace TalveLor.Core;

/// <summary>
/// 예상 소요 시간 — 등급·하드웨어가 정하고, 이 PC 의 저장된 실측으로 보정한다.
/// </summary>
public sealed record RunTimePlan(IReadOnlyList<PhaseEstimate> Phases)
{
    internal const double MemorySweepsFull = 69;
    internal const double MemorySweepsBasic = 5;
    internal const double MemorySweepMbPerSec = 6000;

    private const double VramMbPerSec = 4000;
    private const double GpuInitSeconds = 4;
    private const double StorageStageSeconds = 9;
    private const double LinkSeconds = 6;
    private const double SecuritySeconds = 20;
    private const double StorageBenchSeconds = 5;
    private const double FactsSeconds = 10;
    private const double BenchSeconds = 46;
    private const double ReportSeconds = 18;

    /// <summary>
    /// Counted twice when the grade asks for a reboot cycle, giving 340 seconds.
    /// </summary>
    private const double RebootWallSeconds = 170;
    private const double SleepOverheadSeconds = 25;
    private const double FixedFunctionSeconds = 5;

    /// <summary>
    /// Added once per physical core on the sequential CPU path, so 8 cores add 3.2 seconds.
    /// </summary>
    private const double CoreSwitchSeconds = 0.4;

    public IReadOnlyList<PhaseEstimate> Phases { get; init; } = Phases;

    public TimeSpan Total => Sum(Phases.Select(p => p.Span));

    public bool AnyMeasured => Phases.Any(p => p.Source == EstimateSource.Measured);

    public TimeSpan SpanOf(string id)
        => Phases.FirstOrDefault(p => p.Id == id)?.Span ?? TimeSpan.Zero;

    private static TimeSpan Sum(IEnumerable<TimeSpan> xs)
        => TimeSpan.FromSeconds(xs.Sum(x => x.TotalSeconds));

    /// <summary>
    /// A null currentId means nothing is running yet, so every unfinished phase is counted.
    /// </summary>
    public Forecast Remaining(IReadOnlyDictionary<string, TimeSpan> doneActual, string? currentId, TimeSpan currentElapsed)
    {
        var (doneDeclared, doneActualSeconds) = (0.0, 0.0);
        var rest = 0.0;
        var counting = currentId is null;

        foreach (var p in Phases)
        {
            if (!doneActual.TryGetValue(p.Id, out var actual)) continue;
            // Finished phases declared shorter than ten seconds are left out of the speed factor.
            if (p.Span < TimeSpan.FromSeconds(FactsSeconds)) continue;   
            doneDeclared += p.Span.TotalSeconds;
            doneActualSeconds += actual.TotalSeconds;
        }

        // This is real time over declared time for the finished phases, clamped to 0.4–4.0. For
        // example, 100 declared seconds that took 150 give 1.5. When no phase qualifies, the
        // factor is 1.
        var factor = doneDeclared > 0
            ? Math.Clamp(doneActualSeconds / doneDeclared, 0.4, 4.0)
            : 1.0;

        foreach (var p in Phases)
        {
            // Unfinished phases before the current one are skipped, because counting only starts
            // at the current phase.
            if (doneActual.ContainsKey(p.Id)) continue;   

            if (p.Id == currentId)
            {
                // At factor 1.5, a 60-second phase with 30 seconds spent leaves 60 seconds, and
                // the result never drops below zero.
                rest += Math.Max(0, p.Span.TotalSeconds * factor - currentElapsed.TotalSeconds);
                counting = true;   
            }
            else if (counting)
            {
                rest += p.Span.TotalSeconds * factor;   
            }
        }

        // Overrun means a phase is running but all the scaled time from it onward has been used
        // up.
        var overrun = rest <= 0 && currentId is not null;
        return new Forecast(TimeSpan.FromSeconds(Math.Max(0, rest)), overrun, factor);
    }

    public readonly record struct Forecast(TimeSpan Remaining, bool Overrun, double Factor);

    /// <summary>
    /// A phase is dropped when its declared seconds are zero or less. Otherwise, a baseline timing
    /// for this grade and id replaces the declared seconds and marks the phase Measured.
    /// </summary>
    public static RunTimePlan For(GradeProfile grade, MachineFacts facts, TimingBaseline? baseline = null, bool willCycle = true, bool allowPowerCycle = false)
    {
        var list = new List<PhaseEstimate>();

        void Put(string id, string title, double seconds, bool journaled = false)
        {
            // This check runs before the baseline lookup, so a measured time cannot restore a
            // phase the grade leaves out.
            if (seconds <= 0) return;
            var measured = baseline?.SecondsFor(grade.Grade, id);
            list.Add(new PhaseEstimate(id, title, TimeSpan.FromSeconds(measured ?? seconds),
                measured is null ? EstimateSource.Declared : EstimateSource.Measured, journaled));
        }

        Put(Ids.Preflight, "사전 상태 점검", grade.PreflightWindow.TotalSeconds + 3, journaled: true);
        Put(Ids.Ramp, "부하 올리기", RunSpans.Ramp().TotalSeconds);

        // Sequential grades sum the per-core, all-core, cache and integer runs plus a switch cost
        // per core; other grades use one whole-CPU span.
        var cpu = grade.CpuPerCoreSequential
            ? RunSpans.CpuSequential(grade.CpuPerCore, facts.PhysicalCores).TotalSeconds
              + RunSpans.CpuAllCorePass(grade.CpuPerCore).TotalSeconds
              + RunSpans.CacheThrash(grade.CpuPerCore).TotalSeconds
              + RunSpans.IntegerVerify(grade.CpuPerCore).TotalSeconds
              + facts.PhysicalCores * CoreSwitchSeconds
            : RunSpans.CpuWhole(grade.CpuPerCore, facts.PhysicalCores).TotalSeconds;
        if (grade.SoloSoaks) cpu += RunSpans.SoloHoldOf(grade.SoloHoldTarget).TotalSeconds;
        Put(Ids.Cpu, "CPU 부하 검사", cpu, journaled: true);

        Put(Ids.Memory, "메모리 무결성",
            MemorySeconds(facts.MemoryTestMb, grade.MemoryWalkingOnes, grade.CpuPerCore), journaled: true);

        // Combo and solo soak time is added only on a nonzero GPU base, so a machine without GPU
        // load gets no GPU phase.
        var gpu = facts.HasGpuLoad && grade.GpuLoad
            ? GpuSeconds(facts.VramTestMb, grade.GpuRenderPerLevel) : 0;
        if (gpu > 0 && grade.ComboPeak)
            gpu += RunSpans.ComboSoakOf(grade.ComboHoldTarget, grade.CpuPerCore, grade.ComboEquilibrium).TotalSeconds;
        if (gpu > 0 && grade.SoloSoaks)
            gpu += RunSpans.SoloHoldOf(grade.SoloHoldTarget).TotalSeconds + RunSpans.SoloGap.TotalSeconds;
        Put(Ids.Gpu, "그래픽카드 연산 및 VRAM", gpu, journaled: true);

        Put(Ids.Storage, "저장장치 상태",
            StorageStageSeconds + (grade.ComboPeak ? RunSpans.ChipsetLoad(grade.CpuPerCore).TotalSeconds : 0), journaled: true);
        Put(Ids.Link, "부품 연결 상태", LinkSeconds, journaled: true);

        // If the grade asks for neither reboot nor sleep, the cycle total stays zero and the phase
        // is dropped.
        if (willCycle)
        {
            double cycle = 0;
            if (grade.RebootCycle) cycle += RebootWallSeconds * 2;
            if (grade.SleepCycle) cycle += PowerCycleStage.SleepDuration.TotalSeconds + SleepOverheadSeconds;
            Put(Ids.Cycle, "재부팅 · 절전 복귀", cycle);
        }

        var surface = SurfaceScan.BudgetSecondsFor(grade.Grade);
        var storage = StorageBench.BudgetSecondsFor(grade.Grade);
        if (grade.SoftwareCheck) Put(Ids.Security, "소프트웨어 상태 점검", SecuritySeconds);
        Put(Ids.Facts, "구성 정보 · 저장장치 읽기", FactsSeconds + surface + storage);

        Put(Ids.Bench, "성능 실측", grade.Benchmark ? BenchSeconds : 0);
        Put(Ids.Report, "성적서 발급", ReportSeconds);

        return new RunTimePlan(list);
    }

    /// <summary>보정에 쓰는 최소 단계 길이 — 이보다 짧은 단계는 보정하지 않는다.</summary>
    public static readonly TimeSpan MinCalibrationSpan = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Each pair holds a declared plan and its measured counterpart. Measured or short phases are
    /// kept as they are; the others are scaled by the average measured-to-declared ratio, clamped
    /// to 0.4–4.0. With no pairs, the same plan is returned.
    /// </summary>
    public static RunTimePlan Calibrate(RunTimePlan plan, IEnumerable<(RunTimePlan plan, RunTimePlan total)> others)
    {
        var samples = others.ToList();
        if (samples.Count == 0) return plan;

        var phases = new List<PhaseEstimate>();
        foreach (var p in plan.Phases)
        {
            if (p.Source == EstimateSource.Measured || p.Span < MinCalibrationSpan)
            {
                phases.Add(p);
                continue;
            }

            var ratios = new List<double>();
            foreach (var (o, t) in samples)
            {
                var mine = o.Phases.FirstOrDefault(x => x.Id == p.Id);
                var them = t.Phases.FirstOrDefault(x => x.Id == p.Id);
                // The declared copy must reach the minimum span, which also keeps the divisor from
                // being zero.
                if (mine is null || them is null || them.Source != EstimateSource.Measured) continue;
                if (mine.Span < MinCalibrationSpan) continue;
                ratios.Add(them.Span.TotalSeconds / mine.Span.TotalSeconds);
            }
            if (ratios.Count == 0) { phases.Add(p); continue; }

            // Ratios of 1.3 and 0.9 average to 1.1, turning a 100-second phase into 110 seconds.
            var f = Math.Clamp(ratios.Average(), CoreSwitchSeconds, 4.0);
            phases.Add(p with { Span = TimeSpan.FromSeconds(p.Span.TotalSeconds * f) });
        }
        return new RunTimePlan(phases);
    }

    public static string Human(TimeSpan t)
    {
        // Rounds to whole minutes first: 125 minutes reads as 2 hours 5 minutes, and 120 as 2
        // hours.
        var minutes = (int)Math.Round(t.TotalMinutes);
        if (minutes < 1) return "1분 미만";
        if (minutes < 60) return $"{minutes}분";
        return minutes % 60 == 0 ? $"{minutes / 60}시간" : $"{minutes / 60}시간 {minutes % 60}분";
    }

    /// <summary>
    /// Adds sweep time over the whole size to fixed work per 1024 MB band, with bands rounded up.
    /// For example, 8192 MB at 5 sweeps is about 6.8 seconds plus 8 bands. Walking-ones grades use
    /// 69 sweeps and add random and modulo passes to each band.
    /// </summary>
    public static double MemorySeconds(int testMb, bool walkingOnes, TimeSpan perCore)
    {
        if (testMb <= 0) return 0;
        var sweeps = walkingOnes ? MemorySweepsFull : MemorySweepsBasic;
        var bands = Math.Max(1, (int)Math.Ceiling(testMb / 1024.0));
        var perBand = RunSpans.MemoryCross(perCore).TotalSeconds
                      + (walkingOnes ? RunSpans.MemoryRandom(perCore).TotalSeconds + RunSpans.MemoryModulo(perCore).TotalSeconds : 0);
        return testMb * sweeps / MemorySweepMbPerSec + bands * perBand;
    }

    public static double GpuSeconds(int vramTestMb, TimeSpan? renderPerLevel = null)
    {
        // Sums init, VRAM throughput, per-level compute and render, then fixed-function time; 8000
        // MB adds 2 seconds.
        var vram = GpuInitSeconds + Math.Max(0, vramTestMb) / VramMbPerSec;
        var levels = RunSpans.GpuLevels.Length * (RunSpans.GpuComputePerLevel.TotalSeconds + (renderPerLevel ?? RunSpans.GpuRenderPerLevel).TotalSeconds);
        return vram + levels + FixedFunctionSeconds;
    }

    public static class Ids
    {
        public const string Preflight = "preflight";
        public const string Ramp = "ramp";
        public const string Cpu = "cpu";
        public const string Memory = "memory";
        public const string Gpu = "gpu";
        public const string Storage = "storage";
        public const string Link = "link";
        public const string Cycle = "cycle";
        public const string Facts = "facts";
        public const string Security = "security";
        public const string Bench = "bench";
        public const string Report = "report";
    }
}
