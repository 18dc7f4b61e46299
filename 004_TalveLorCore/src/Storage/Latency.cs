/*
 * Summarize drops NaN, infinite and negative samples, sorts a copy, and reads the mean, median,
 * maximum and high percentiles from it, using At for the percentiles. P99 and p99.9 stay null
 * until 200 and 2000 usable samples remain after filtering. Human formats one value for display.
 */
namespace TalveLor.Core.Storage;

/// <summary>
/// 지연 표본(마이크로초)을 평균과 분위수로 요약한다.
/// </summary>
public static class Latency
{
    /// <summary>99.9 분위수를 내는 데 필요한 최소 표본 수.</summary>
    public const int MinFor999 = 2000;
    /// <summary>
    /// Minimum usable samples before P99Us is filled in.
    /// </summary>
    public const int MinFor99 = 200;

    public static LatencySummary Summarize(IReadOnlyList<double> micros)
    {
        if (micros == null || micros.Count == 0)
            return new LatencySummary(0, null, null, null, null, null);
        double[] sorted = micros.Where(x => double.IsFinite(x) && x >= 0).ToArray();
        if (sorted.Length == 0)
            return new LatencySummary(0, null, null, null, null, null);
        Array.Sort(sorted);
        int n = sorted.Length;
        return new LatencySummary(
            Samples: n,
            MeanUs: sorted.Average(),
            P50Us: At(sorted, 0.50),
            P99Us: n >= MinFor99 ? At(sorted, 0.99) : null,
            P999Us: n >= MinFor999 ? At(sorted, 0.999) : null,
            MaxUs: sorted[n - 1]);
    }

    /// <summary>정렬된 배열에서 분위수(nearest-rank).</summary>
    internal static double At(double[] sorted, double p)
    {
        if (sorted.Length == 0)
            return 0;
        // The index is p times (n−1), rounded half to even. With 6 samples the median index is
        // 2.5, which rounds to 2.
        int i = (int)Math.Round(p * (sorted.Length - 1));
        return sorted[Math.Clamp(i, 0, sorted.Length - 1)];
    }

    /// <summary>마이크로초를 사람이 읽도록 — 1000 µs 이상은 밀리초로 바꾼다.</summary>
    public static string Human(double micros) =>
        micros >= 1000 ? $"{micros / 1000:0.0} ms" : $"{micros:0} µs";
}
