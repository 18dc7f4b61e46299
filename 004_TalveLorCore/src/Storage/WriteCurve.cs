using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Storage;

/// <summary>
/// 기록 속도 곡선에서 드라이브 제조사가 설계한 형태를 읽습니다.
///
/// 속도가 급락하는 지점은 드라이브의 이상이 아니라 빠른 구간(캐시)이 다 찼다는 뜻입니다.
/// 그 차이를 운영자가 문장으로 이해할 수 있게 합니다. 측정치를 고치지 않고 곡선에서 읽고,
/// 측정 한계가 있으면 그렇게 표시합니다.
/// </summary>
public sealed record CacheCliff(
    double AtSecond,     // 캐시가 다 찬 시점 (검사 시작 후 초)
    long AtMb,           // 그때까지 누적 기록량(MB)
    double BeforeMbps,   // 직전 구간 중앙값 — 캐시 구간 속도
    double AfterMbps)    // 직후 구간 중앙값 — 제품 실제 지속 성능
{
    /// <summary>
    /// Zero or negative speed before the drop gives 0%, so DropPercent never divides by zero.
    /// </summary>
    public double DropPercent => BeforeMbps > 0 ? (1 - AfterMbps / BeforeMbps) * 100 : 0;
}

/// <summary>검사 도중 일시적으로 끊긴 구간 — 캐시 소진이 아니라 백그라운드 작업·발열 스로틀·잠금 경합 쪽 신호.</summary>
public sealed record WriteStall(double AtSecond, double Mbps, double MedianMbps)
{
    public double OfMedianPercent => MedianMbps > 0 ? Mbps / MedianMbps * 100 : 0;
}

public static class WriteCurve
{
    /// <summary>
    /// 캐시가 다 찼다고 볼 최소 하락 폭(%). 이 값은 측정치가 아니라 구분 기준입니다.
    /// 이 기준 아래의 변화는 캐시 소진 표시로 주지 않습니다.
    /// </summary>
    public const double CliffDropPercent = 30;

    /// <summary>비교할 구간 폭(샘플 개수). 너무 작으면 흔들림을 지점으로 오인합니다.</summary>
    public const int CliffWindow = 4;

    /// <summary>
    /// 중앙값 대비 이 비율 아래로 떨어진 샘플을 「끊김」으로 봅니다.
    /// </summary>
    public const double StallPercent = 25;

    /// <summary>
    /// 캐시가 다 찬 지점을 찾습니다. 전과 뒤 구간 중앙값 차이가 충분히 크고 가장 큰 지점 하나만 돌려
    /// 흔들림과 혼동하지 않도록 합니다. 확신이 없으면 null.
    /// </summary>
    public static CacheCliff? FindCliff(IReadOnlyList<WriteSample> curve, long writtenMb)
    {
        if (curve is null || curve.Count < CliffWindow * 2 + 1) return null;

        var mbps = curve.Select(x => x.Mbps).ToList();
        CacheCliff? best = null;
        double bestDrop = 0;

        // Split i starts a full window in, so each split has CliffWindow samples before it and up
        // to CliffWindow after; near the end the after-window may be shorter.
        for (int i = CliffWindow; i <= mbps.Count - CliffWindow; i++)
        {
            double before = Median(mbps.Skip(i - CliffWindow).Take(CliffWindow));
            double after = Median(mbps.Skip(i).Take(CliffWindow));
            if (before <= 0) continue;
            double drop = (1 - after / before) * 100;
            // Only drops of at least 30% count, and only a strictly larger drop replaces the best,
            // so on ties the earliest split is kept.
            if (drop < CliffDropPercent || drop <= bestDrop) continue;

            // When the sample has no cumulative count, the position is estimated proportionally;
            // e.g. split 6 of 12 samples with 8000 MB written gives 4000 MB.
            long atMb = curve[i].CumulativeMb > 0
                ? curve[i].CumulativeMb
                : (long)Math.Round(writtenMb * (i / (double)mbps.Count));
            bestDrop = drop;
            best = new CacheCliff(curve[i].AtSecond, atMb, before, after);
        }

        return best;
    }

    /// <summary>
    /// 일시적으로 끊긴 구간을 찾습니다. 전체 중앙값보다 깊이 떨어진 샘플이며,
    /// 앞 두 칸은 후보에서 제외합니다(검사 시작은 판단하지 않습니다).
    /// </summary>
    public static IReadOnlyList<WriteStall> FindStalls(IReadOnlyList<WriteSample> curve)
    {
        var found = new List<WriteStall>();
        if (curve is null || curve.Count < CliffWindow * 2) return found;

        var mbps = curve.Select(x => x.Mbps).ToList();
        double overall = Median(mbps);
        if (overall <= 0) return found;

        // The first two samples are never reported as stalls, because start-up speed is not
        // judged.
        for (int i = 2; i < curve.Count; i++)
        {
            // With the median at 400 MB/s, any sample below 100 MB/s is reported.
            if (mbps[i] < overall * StallPercent / 100.0)
                found.Add(new WriteStall(curve[i].AtSecond, mbps[i], overall));
        }
        return found;
    }

    /// <summary>검사 결과에 붙일 설명 한두 문장. 읽을 수 없으면 null.</summary>
    public static string? Describe(IReadOnlyList<WriteSample> curve, long writtenMb)
    {
        // The same sample-count floor as FindStalls is used, which is one lower than FindCliff
        // needs; with exactly eight samples a cliff cannot be found and the text explains the
        // missing cliff by the write amount.
        if (curve is null || curve.Count < CliffWindow * 2) return null;

        var sb = new List<string>();
        var cliff = FindCliff(curve, writtenMb);
        if (cliff is not null)
        {
            sb.Add($"약 {cliff.AtMb:N0}MB 를 쓴 지점에서 속도가 {cliff.BeforeMbps:N0} → {cliff.AfterMbps:N0} MB/s 로 떨어졌습니다 " +
                   $"({cliff.DropPercent:0}% 감소). 빠른 구간(캐시)이 소진된 지점으로 봅니다 — " +
                   $"제품 설계이며 고장이 아닙니다. {cliff.AfterMbps:N0} MB/s 가 이 제품의 실제 지속 쓰기 속도이며, " +
                   "큰 파일을 옮기거나 영상을 편집할 때 체감하는 속도입니다.");
        }
        else if (writtenMb < 64 * 1024)
        {
            // 확인하지 못했다는 말은 쓰기 양을 보고 나서야 붙입니다 — 64GB 이상을 썼는데도 속도가
            // 떨어지지 않은 드라이브가 「확인하지 못함」으로 보이면 고장난 것처럼 읽힙니다.
            sb.Add($"이번 검사는 {WriteBudget.Gb(writtenMb):0.#}GB 를 연속으로 썼고, " +
                   $"그 범위 안에서는 속도가 크게 떨어지는 지점이 없었습니다. 다만 소비자용 저장장치의 빠른 구간(캐시)은 보통 10~30GB 라 " +
                   $"{WriteBudget.Gb(writtenMb):0.#}GB 만으로는 빠른 구간이 어디서 끝나는지 확정할 수 없습니다. " +
                   $"이 항목은 「이상 없음」이 아니라 「이 검사 범위로는 확인하지 못함」입니다 — " +
                   $"확인하려면 「저장장치 정밀 검사」(64GB 이상 연속 쓰기)가 필요합니다.");
        }
        else
        {
            sb.Add($"{WriteBudget.Gb(writtenMb):0.#}GB 를 쓰는 동안 속도가 크게 떨어지는 지점은 없었습니다 " +
                   "(빠른 구간이 이보다 크거나, 원래 속도가 일정한 제품입니다).");
        }

        var stalls = FindStalls(curve);
        if (stalls.Count > 0)
        {
            // The worst stall is the one with the lowest speed; stalls is non-empty here, so MinBy
            // cannot return null.
            var worst = stalls.MinBy(x => x.Mbps)!;
            sb.Add($"전송이 끊긴 구간이 {stalls.Count}회 있었습니다 — 가장 심한 곳은 {worst.AtSecond:0.0}초에 {worst.Mbps:N0} MB/s " +
                   $"(평소의 {worst.OfMedianPercent:0}%). " +
                   "다른 프로그램이 끼어들었거나, 드라이브가 잠시 멈춘 것입니다. 실사용에서 「가끔 멈춘다」로 느껴질 수 있습니다.");
        }
        else
        {
            sb.Add("전송이 끊긴 구간은 없었습니다.");
        }
        return string.Join(" ", sb);
    }

    private static double Median(IEnumerable<double> xs)
    {
        // NaN·무한대는 판단 재료에서 빼고 유한한 값만 씁니다.
        var a = xs.Where(double.IsFinite).OrderBy(x => x).ToArray();
        // An empty or all-non-finite window gives 0, which callers treat as "skip" or "no data".
        if (a.Length == 0) return 0;
        int mid = a.Length / 2;
        // An even count averages the two middle values; e.g. {100, 200, 300, 400} gives 250.
        return a.Length % 2 == 1 ? a[mid] : (a[mid - 1] + a[mid]) / 2.0;
    }
}
