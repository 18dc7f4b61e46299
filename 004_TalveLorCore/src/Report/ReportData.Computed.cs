using System.Linq;
using TalveLor.Core.Account;
using TalveLor.Core.Bench;

namespace TalveLor.Core.Report;

/// <summary>보고서가 쓰는 계산값들 — 데이터에서 바로 파생되는 것만.</summary>
public sealed partial record ReportData
{
    /// <summary>
    /// This is negative if FinishedAt is earlier than StartedAt.
    /// </summary>
    public TimeSpan Duration => FinishedAt - StartedAt;

    /// <summary>이 실행을 만들어 낸 프로그램의 fingerprint.</summary>
    public string? ProgramHash { get; init; }

    /// <summary>서명·표지에 쓸 상호 정보. 없으면 ShopInfo.None.</summary>
    public ShopInfo ShopOrNone => Shop ?? ShopInfo.None;

    /// <summary>--repeat 로 되풀이한 검사의 「N회 반복 · M회 합격」 — 한 번만 돌았으면 null.</summary>
    public string? RepeatSummary => RepeatRounds > 1 ? $"{RepeatRounds}회 반복 · {RepeatPassed}회 합격" : null;

    public float? PeakCpu => Max(Temps.Select(static t => t.Cpu));

    public float? PeakMem => Max(Temps.Select(t => t.Mem));
    public float? PeakGpuMem => Max(Temps.Select(t => t.GpuMem));
    public float? PeakGpu => Max(Temps.Select(t => t.Gpu));
    /// <summary>GPU 핫스팟 최댓값.</summary>
    public float? PeakGpuHot => Max(Temps.Select(t => t.GpuHot));
    public float? PeakIGpu => Max(Temps.Select(t => t.IGpu));
    public float? PeakVrm => Max(Temps.Select(t => t.Vrm));
    /// <summary>전력 합계의 지속 최고 — 순간 튐이 아니라, 실제로 냈다고 말할 수 있는 값.</summary>
    public float? PeakPowerW => PeakPower.Sustained(Temps.Select(t => t.TotalW));

    /// <summary>CPU와 GPU 각각의 지속 최고 전력.</summary>
    public float? PeakCpuPowerW => PeakPower.Sustained(Temps.Select(t => t.CpuOnlyW));
    public float? PeakGpuPowerW => PeakPower.Sustained(Temps.Select(t => t.GpuOnlyW));

    /// <summary>CPU·GPU 부분합의 피크가 따로 놀 때, 어느 쪽 전력 읽기가 끊겼는지 말해 주는 한 줄 — 없으면 null.</summary>
    public string? PeakPowerGapNote
    {
        get
        {
            int nCpu = Temps.Count(static t => t.CpuOnlyW is not null);
            int nGpu = Temps.Count(static t => t.GpuOnlyW is not null);
            int nFull = Temps.Count(static t => t.TotalW is not null);
            if (nCpu == 0 && nGpu == 0) return null;
            // CPU and GPU readings are counted separately from the total; when the larger of the
            // two counts equals the total count, no sample lost a part reading, so there is
            // nothing to note.
            if (nFull == Math.Max(nCpu, nGpu)) return null;   // 둘 다 총계와 같은 순간 — 빠진 곳이 없다
            // The side with fewer readings is the one that dropped out; on a tie the note names
            // the graphics side.
            string side = nCpu < nGpu ? "CPU" : "그래픽";
            // Example: 60 GPU readings, 55 CPU readings and 55 totals give 5 missing samples,
            // reported as CPU.
            int missing = Math.Max(nCpu, nGpu) - nFull;
            return $"{side} 전력을 읽지 못한 구간이 {missing}회 있어, 그 구간은 합계에서 빠졌습니다 — 실제 최대는 이 값보다 클 수 있습니다.";
        }
    }

    /// <summary>전력 합계의 순간 피크에 대한 안내 한 줄 — 없으면 null.</summary>
    public string? PeakPowerSpikeNote => PeakPower.SpikeNote(Temps.Select(t => t.TotalW));

    /// <summary>기대값 대비 벤치 항목 비율의 중앙값 ×100 — 믿을 만하고 비교 가능하며 기대값이 있는 항목만 넣는다.
    /// 넣을 항목이 없으면 null.</summary>
    public double? PerfIndex
    {
        get
        {
            if (Bench is null || Expected is null || Expected.Count == 0) return null;
            var ratios = new List<double>();
            foreach (BenchMetric m in Bench.Metrics)
            {
                if (!m.IsReliable || !m.Comparable
                    || !Expected.TryGetValue(m.Key, out var exp) || exp.Expected <= 0) continue;
                double v = m.Value;
                if (!double.IsFinite(v) || v <= 0) continue;
                // Lower-is-better items are inverted so that a ratio above 1 always means faster
                // than expected; a time of 8 against an expected 10 gives 1.25.
                ratios.Add(m.LowerIsBetter ? exp.Expected / v : v / exp.Expected);
            }
            if (ratios.Count == 0) return null;
            // The median keeps one outlying benchmark from moving the index; ratios of 0.9, 1.0
            // and 1.4 give 100.
            return Deviation.Median(ratios) * 100.0;
        }
    }

    public int Passed => Stages.Count(static s => s.Status == Persistence.StageStatus.Passed);
    public int Total => Stages.Count;

    private static float? Max(IEnumerable<float?> xs)
    {
        float? m = null;
        // Samples without a reading are skipped, so a sensor that never reported yields null
        // instead of zero.
        foreach (float? x in xs) if (x is float v && (m is null || v > m.Value)) m = v;
        return m;
    }

    public string VerdictLabel => Verdict switch
    {
        Verdict.Passed => "합격",
        Verdict.Failed => "불합격",
        Verdict.Conditional => "조건부",
        Verdict.ConfigLimit => "구성 한계",
        Verdict.Aborted => "검사 중단",
        _ => "판정 불가",
    };
}
