using TalveLor.Core.Report;

namespace TalveLor.Core.Trade;

/// <summary>
/// 부하에서 읽은 온도 표본을 '매입' 서류의 온도 칸으로 옮긴다.
///   - 결정은 평형 온도 — 중도에 튀었다 돌아온 숫자가 아니라, 끝 구간에서 움직임이
///     가라앉고(기울기 ≈ 0) 그때의 온도가 기준이다.
///   - 결과에서 CPU·GPU 중 '높은 쪽'을 평형 온도로 낸다.
///   - GPU 클럭은 이 화면의 표본에 없으므로 온도만 읽고
///     클럭 칸은 서류에서 비워 둔다 — 값을 꾸며 넣지 않는다.
///
/// 순수 함수라 부하 없이 테스트하고, 호출부(UI)는 있는 값만 채워 넣는다.
/// </summary>
public static class TradeTempsAnalyzer
{
    /// <summary>평형·클럭 판정에 필요한 최소 표본 수.</summary>
    public const int MinSamples = 12;
    /// <summary>평형으로 보는 기울기 상한(°C/분) — 이보다 가파르면 아직 뛰는 중.</summary>
    public const double FlatSlopeCPerMin = 0.5;
    /// <summary>'낮은 클럭 구간'으로 보는 비율(중앙값 대비).</summary>
    public const double DipRatio = 0.85;
    /// <summary>성능 제한으로 볼 연속 표본 수 — 순간값은 세지 않는다.</summary>
    public const int DipMinSamples = 3;
    /// <summary>표본 구간이 이보다 짧으면 평형을 내지 않는다.</summary>
    public static readonly TimeSpan MinSpan = TimeSpan.FromMinutes(3);

    /// <summary>표본에서 온도(평형)와 성능 제한을 읽는다. 읽지 못하면 값 없이 사유만 돌려준다.</summary>
    public static TradeTempsResult FromSamples(IReadOnlyList<TempSample> samples, TradeTarget target)
    {
        List<string> reasons = [];

        // 이 대상에서는 수집할 온도가 없다 — 장비 유휴는 부하 온도가 아님
        if (target is TradeTarget.PlugPower or TradeTarget.BlankTemplate)
            return new(null, new[] { "이 대상은 부하 온도 측정 대상이 아님" });

        // A run also needs at least three minutes between its first and last sample, on top of
        // twelve samples.
        if (samples is null || samples.Count < MinSamples ||
            samples[^1].At - samples[0].At < MinSpan)
            return new(null, new[] { "온도 평형·성능 제한(표본이 모자람)" });

        double? t = null;
        string? who = null;

        // ① 온도 평형 — 구간이 끝날 때까지 온도가 가라앉아 있나
        (string Label, Func<TempSample, float?> Pick, bool On)[] sensors =
        {
            ("CPU", s => s.Cpu, target is TradeTarget.Pc),
            ("GPU", s => s.Gpu, target is TradeTarget.Pc or TradeTarget.Gpu),
        };
        foreach (var (label, pick, on) in sensors)
        {
            if (!on) continue;
            var series = samples
                .Where(s => pick(s) is not null)
                .Select(s => (s.At, (double)pick(s)!.Value))
                .ToList();
            if (series.Count < MinSamples) { reasons.Add($"{label} 온도를 충분히 읽지 못함"); continue; }
            var (flat, end, slope) = Equilibrium(series);
            if (!flat)
            { reasons.Add($"{label} 온도가 평형에 닿지 않음(끝 구간에서 분당 {Math.Abs(slope):0.#}°C 변화)"); continue; }
            // The hotter settled sensor wins; a sensor that never settled cannot set the value.
            if (t is null || end > t.Value) { t = end; who = label; }
        }
        if (t is not null && target == TradeTarget.Pc)
            reasons.Add($"평형 온도는 CPU·GPU 중 높은 쪽({who}) 값");

        // ② 성능 제한 — CPU는 클럭이 있으니 잰다. GPU는 클럭을 이 화면의 표본에
        // 싣지 않으므로 꾸며 내지 않고 사유로 밝힌다.
        int? dips = null;
        if (target == TradeTarget.Pc)
        {
            dips = CpuClockDips(samples);
            if (dips is null) reasons.Add("CPU 성능 제한(클럭 값을 읽지 못함)");
            reasons.Add("GPU 성능 제한은 측정하지 않음");
        }
        else reasons.Add("성능 제한(GPU 클럭은 측정하지 않음)");

        // A result is produced whenever either temperature or dip count exists; the clock field is
        // always left null.
        return new(t is null && dips is null ? null : new TradeTempsInput(t is null ? null : Math.Round(t.Value, 1), dips, null), reasons);
    }

    /// <summary>
    /// 구간 끝의 움직임이 가라앉았나 — 마지막 1/4(최소 6표본) 구간을 선형회귀해
    /// 기울기가 ±0.5°C/분 안이면 평형, 끝 구간의 평균을 평형 온도로 낸다.
    /// </summary>
    internal static (bool flat, double endC, double slopePerMin) Equilibrium(
        IReadOnlyList<(DateTime At, double C)> series)
    {
        // The tail is a quarter of the series but never fewer than 6 points, so with 12 samples it
        // uses the last 6; with 40 it uses the last 10.
        int tail = Math.Max(6, series.Count / 4);
        var tailPts = series.Skip(series.Count - tail).ToList();
        var t0 = tailPts[0].At;
        double[] x = tailPts.Select(p => (p.At - t0).TotalMinutes).ToArray();
        double[] y = tailPts.Select(p => p.C).ToArray();
        double mx = x.Average(), my = y.Average();
        double den = x.Sum(v => (v - mx) * (v - mx));
        // Every tail point carries the same timestamp, so no slope can be fitted; this counts as
        // not flat, with the tail mean still returned.
        if (den < 1e-9) return (false, my, 0);
        // Least-squares slope in °C per minute, because x is measured in minutes from the first
        // tail point.
        double slope = x.Zip(y).Sum(p => (p.First - mx) * (p.Second - my)) / den;
        return (Math.Abs(slope) <= FlatSlopeCPerMin, my, slope);
    }

    /// <summary>
    /// CPU 성능 제한 — 낮은 클럭이 연속으로 이어진 구간 수를 센다.
    /// 기준선 = 발열·전력 구간의 표본(중앙값)만으로 잰 '앞선 정상 클럭'을 정의한다.
    /// 클럭 표본이 모자라면 null(못 잰 경우), 부하 구간 표본이 모자라면 0.
    /// </summary>
    internal static int? CpuClockDips(IReadOnlyList<TempSample> samples)
    {
        var hasClock = samples.Where(s => s.CpuMhz is > 0).ToList();
        if (hasClock.Count < MinSamples) return null;

        // 발열·전력 구간만으로 기준을 잰다(열·전력이 오른 뒤 표본)
        float maxW = hasClock.Max(s => s.CpuW ?? 0);
        // With power readings, load means samples at 40% or more of peak watts; without them, the
        // first fifth is dropped as warm-up.
        var load = maxW > 0
            ? hasClock.Where(s => s.CpuW >= maxW * 0.4f).ToList()
            : hasClock.Skip(hasClock.Count / 5).ToList();
        // Returns 0 here, not null: clocks were read but the load window is too short to judge.
        if (load.Count < MinSamples) return 0;
        var sorted = load.Select(s => (double)s.CpuMhz!.Value).OrderBy(x => x).ToList();
        // The threshold is 85% of the upper median of load clocks; a 4000 MHz median gives 3400
        // MHz.
        double baseHz = sorted[sorted.Count / 2] * DipRatio;

        // 표본 순서로 돌며 '낮은 클럭 + 연속 표본 임계치'를 센다
        var loadSet = new HashSet<TempSample>(load, ReferenceEqualityComparer.Instance);
        int n = 0, run = 0;
        foreach (var s in hasClock)
        {
            // Samples outside the load window break a run rather than extend it, since they are
            // never low.
            bool low = loadSet.Contains(s) && s.CpuMhz is float hz && hz < baseHz;
            if (low)
            {
                run++;
                // A run counts once, when it reaches its third low sample, so a run of ten low
                // samples is still one drop.
                if (run == DipMinSamples) n++;
            }
            else run = 0;
        }
        return n;
    }
}
