using TalveLor.Core.Report;

namespace TalveLor.Core.Bench;

/// <summary>점수 한 부문 — 부문 열쇠, 그 부문을 낸 지표, 기준기를 1,000점으로 놓은 점수.</summary>
public sealed record ScoreItem(string Group, string MetricKey, double Points);

/// <summary>
/// TalveLor 점수 — 기준기를 1,000점으로 놓고, 기준값이 있는 지표만 비율로 점수를 낸다. 기준값은
/// 전문프로그램 적합도(<see cref="ProAppFit"/>)가 쓰는 기준기의 값 그대로다. 믿을 수 없거나 견줄 수
/// 없는 지표는 점수에 넣지 않는다.
/// </summary>
public static class BenchScore
{
    /// <summary>점수를 내는지. 보고서가 이 스위치를 따른다.</summary>
    public static bool Enabled => true;

    /// <summary>부문(열쇠, 이름, 무게). 무게는 똑같이 둔다 — 어느 부문도 더 무겁게 칠 근거가 없다.</summary>
    public static IReadOnlyList<(string Key, string Label, double Weight)> Weights { get; } =
    [
        ("cpu.single", "CPU 단일", 1),
        ("cpu.multi", "CPU 다중", 1),
        ("gpu", "그래픽", 1),
    ];

    // The reference machine's figures, taken from ProAppFit (1,000 points each).
    private static readonly (string Group, string Metric, double Reference)[] References =
    [
        ("cpu.single", "cpu.single.avx", 1_007_541),
        ("cpu.multi", "cpu.throughput", 95_165),
        ("gpu", "gpu.throughput", 2502),
    ];

    /// <summary>기록에서 점수를 낼 수 있는 부문들. 잴 수 없었던 부문은 빠진다.</summary>
    public static IReadOnlyList<ScoreItem> Of(BenchSnapshot snap)
    {
        var items = new List<ScoreItem>();
        foreach (var (group, key, reference) in References)
        {
            var m = snap.Metrics.FirstOrDefault(x => x.Key == key);
            if (m is null || !m.IsReliable || !m.Comparable || !double.IsFinite(m.Value) || m.Value <= 0) continue;
            items.Add(new ScoreItem(group, key, m.Value / reference * 1000));
        }
        return items;
    }

    /// <summary>
    /// 종합 점수 — 부문 점수의 가중 평균. CPU 두 부문이 있어야 하고, <paramref name="withGpu"/> 면 그래픽도
    /// 있어야 한다(없으면 null — 빠진 부문을 0점으로 치지 않는다). 그래픽이 없는 PC 는 CPU 부문만 센다.
    /// </summary>
    public static double? Total(IReadOnlyList<ScoreItem> score, bool withGpu)
    {
        double sum = 0, weights = 0;
        foreach (var (key, _, weight) in Weights)
        {
            if (key == "gpu" && !withGpu) continue;
            if (Group(score, key) is not { } points) return null;
            sum += weight * points;
            weights += weight;
        }
        return sum / weights;
    }

    /// <summary>종합 점수를 한 줄로.</summary>
    public static string Describe(double total) => $"기준기(1,000점)의 {total / 10:0}% 수준입니다";

    /// <summary>한 부문의 점수. 없으면 null.</summary>
    public static double? Group(IReadOnlyList<ScoreItem> score, string key)
        => score.FirstOrDefault(s => s.Group == key)?.Points;

    /// <summary>한 부문이 있는 부문 전체의 가중 합에서 쥔 몫(0~1). 그 부문이 없으면 null.</summary>
    public static double? Share(IReadOnlyList<ScoreItem> score, string key)
    {
        double Weighted(string k) => Group(score, k) is { } p ? p * Weights.First(w => w.Key == k).Weight : 0;
        double all = Weights.Sum(w => Weighted(w.Key));
        return Group(score, key) is null || all <= 0 ? null : Weighted(key) / all;
    }

    /// <summary>점수를 낸 부문 수.</summary>
    public static int SectionCount(IReadOnlyList<ScoreItem> score) => Named(score).Count();

    /// <summary>점수를 낸 부문 이름들(· 로 잇는다).</summary>
    public static string SectionNames(IReadOnlyList<ScoreItem> score) => string.Join(" · ", Named(score));

    private static IEnumerable<string> Named(IReadOnlyList<ScoreItem> score)
        => Weights.Where(w => Group(score, w.Key) is not null).Select(w => w.Label);

    /// <summary>성능 실측이 없는 까닭 — 재지 않는 등급인지, 검사가 멈췄는지, 재지 못했는지.</summary>
    public static string WhyMissing(bool benchmarkInGrade, Verdict verdict)
        => !benchmarkInGrade ? "이 검사 등급에는 성능 실측이 들어 있지 않습니다"
         : verdict == Verdict.Aborted ? "검사가 중단되어 성능을 재지 않았습니다"
         : "성능을 재지 못했습니다 — 성능이 낮다는 뜻이 아닙니다";

    /// <summary>
    /// 순위 카드의 값 한 칸. 광선 지표는 광선/초의 읽는 꼴(K·M)로, 나머지는 1,000 이상이면 정수, 아래면
    /// 소수 한 자리에 단위를 붙인다. 유한하지 않으면 "—".
    /// </summary>
    public static string RankText(string metric, double value, string unit)
        => !double.IsFinite(value) ? "—"
         : metric.Contains("ray", StringComparison.Ordinal) ? Ray.RayBench.Human(value)
         : (value >= 1000 ? value.ToString("N0") : value.ToString("N1")) + " " + unit;
}
