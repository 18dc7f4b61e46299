using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TalveLor.Core.Storage;

/// <summary>전 영역 읽기 검사 결과.</summary>
public sealed record SurfaceScanResult(
    string Model,
    double ScannedGb,
    double TotalGb,
    IReadOnlyList<long> BadSpots,
    IReadOnlyList<(long Offset, double Ms)> SlowSpots,
    string? Unreadable = null,
    int PlannedBlocks = 0,   // 이 등급이 하려던 만큼
    int ExecutedBlocks = 0,  // 실제로 읽은 블록 수
    bool TailRead = false,
    WriteBudget.Media Media = WriteBudget.Media.Unknown)
{
    public bool Ok => Unreadable is null;
    public bool? Passed => Ok ? BadSpots.Count == 0 : null;
    public double CoveragePercent => TotalGb > 0 ? ScannedGb / TotalGb * 100 : 0;
    /// <summary>이 등급이 하려던 만큼 다 했는지.</summary>
    public double PlanCoveragePercent =>
        PlannedBlocks > 0 ? ExecutedBlocks * 100.0 / PlannedBlocks : 0;
    /// <summary>마지막 블록까지 실제로 읽었는지. 중간에 예산이 다 되면 false.</summary>
    public bool ReachedEnd => Ok && TailRead;

    /// <summary>
    /// 검사 행 하나의 (상태, 결과).
    /// </summary>
    public static (string State, string Outcome) Outcome(
        IReadOnlyList<SurfaceScanResult> scans)
    {
        if (scans == null || scans.Count == 0)
            return ("neutral", "확인하지 못함");
        // A single clean-read scan with bad spots fails the row, even if other scans could not
        // run.
        if (scans.Any(s => s.Ok && s.BadSpots.Count > 0))
            return ("fail", "읽기 실패");
        // Reached only when no successful scan found bad spots, so "neutral" here means nothing
        // was read at all.
        if (scans.All(s => !s.Ok))
            return ("neutral", "확인하지 못함"); // 못 했는데 이상 없음은 거짓(§7.9)
        if (scans.Any(s => s.Ok && s.SlowSpots.Count > 0))
            return ("warn", "느린 구간");
        // 확인한 만큼은 멀쩡하더라도 마지막 구간을 못 본 채로는 끝난 게 아닙니다.
        if (scans.Any(s => s.Ok && !s.ReachedEnd))
            return ("neutral", "끝부분 미확인");
        return ("pass", "이상 없음");
    }
}

public static class SurfaceScan
{
    /// <summary>한 번에 읽는 블록 크기(4MB).</summary>
    public const int BlockBytes = 4194304;
    /// <summary>블록이 주변의 8배 넘게 느리면 표시합니다(§7.5) — 주변은 창 안에서의 중앙값으로 봅니다.</summary>
    public const double SlowFactor = 8.0;
    public const int SlowWindow = 33;

    /// <summary>
    /// 이 정밀도에서 읽기 검사에 쓸 시간(초). 0이면 하지 않습니다.
    /// </summary>
    public static int BudgetSecondsFor(CheckGrade grade)
    {
        return grade switch
        {
            CheckGrade.Basic => 0,      // 읽기 검사를 하지 않습니다(§5.2)
            CheckGrade.Standard => 0,
            CheckGrade.Precision => 90,
            CheckGrade.Certified => 240,
            _ => 0,
        };
    }

    public static SurfaceScanResult Run(
        int driveIndex, string model, long totalBytes, int budgetSeconds,
        CancellationToken ct = default, WriteBudget.Media media = WriteBudget.Media.Unknown)
    {
        double total = totalBytes / 1e9;
        if (budgetSeconds <= 0) return Cannot(model, total, "이 등급에서는 전 영역 읽기 검사를 하지 않습니다");
        // Devices under 64 MiB are treated as unknown size rather than scanned.
        if (totalBytes < 67108864L) return Cannot(model, total, "장치 크기를 확인하지 못했습니다");
        return RawIo.Scan(driveIndex, model, totalBytes, budgetSeconds, ct, media);
    }

    internal static SurfaceScanResult Cannot(string model, double totalGb, string why)
        => new(model, 0, totalGb, Array.Empty<long>(), Array.Empty<(long, double)>(), why);

    /// <summary>
    /// 장치 전역에 블록을 균등 분포. 마지막 블록이 장치 끝을 넘지 않게 합니다.
    /// 오프셋은 4096에 정렬합니다.
    /// </summary>
    public static IReadOnlyList<long> PlanOffsets(long totalBytes, int blocks)
    {
        var list = new List<long>();
        if (totalBytes < BlockBytes || blocks <= 0) return list;
        long maxOffset = Align(totalBytes - BlockBytes);
        if (maxOffset < 0) return list;
        // A single block goes to the end of the device rather than offset 0.
        if (blocks == 1) { list.Add(maxOffset); return list; }
        for (int i = 0; i < blocks - 1; i++)
        {
            // Offsets are spread linearly over [0, maxOffset); with 5 blocks and maxOffset 4096000
            // the steps are 0, 1024000, 2048000, 3072000 before alignment.
            long off = Align((long)((double)i / (blocks - 1) * maxOffset));
            // Alignment can collapse neighbouring offsets on a small device, so consecutive
            // duplicates are dropped and the result may hold fewer than blocks entries.
            if (list.Count == 0 || off != list[^1]) list.Add(off);
        }
        // The last block always sits at the aligned end, so a finished plan reads the tail.
        if (list.Count == 0 || list[^1] != maxOffset) list.Add(maxOffset);
        return list;
    }

    /// <summary>4096 배수로 내림(음수는 0).</summary>
    private static long Align(long v) => Math.Max(0, v / 4096 * 4096);

    /// <summary>
    /// 예산 안에 끝쪽도 보이도록 순서를 바꿉니다(§19 B-7).
    ///
    /// <para>계획은 0부터 진행하므로 예산이 차면 뒷부분이 모두 빠져 시작 부근까지만
    /// 확인됩니다. 그래서 가장 먼 지점을 첫 순서로 둡니다.</para>
    /// </summary>
    /// <remarks>계획의 마지막은 오프셋이 가장 큰 1개(PlanOffsets).</remarks>
    public static IReadOnlyList<long> OrderForBudget(IReadOnlyList<long> plan)
    {
        // Returns the same list instance for zero or one entries; callers must not rely on a copy.
        if (plan == null || plan.Count <= 1) return plan ?? Array.Empty<long>();
        // Relies on PlanOffsets putting the largest offset last; any other plan shape moves an
        // arbitrary entry to the front.
        long farthest = plan[^1];
        var ordered = new List<long>(plan.Count) { farthest };
        for (int i = 0; i < plan.Count - 1; i++) ordered.Add(plan[i]);
        return ordered;
    }

    /// <summary>중앙값(잡음에 흔들리지 않는 기준, §7.5).</summary>
    public static double Median(IReadOnlyList<double> xs)
    {
        if (xs.Count == 0) return 0;
        var s = xs.OrderBy(x => x).ToArray();
        return s.Length % 2 == 1 ? s[s.Length / 2] : (s[s.Length / 2 - 1] + s[s.Length / 2]) / 2.0;
    }

    /// <summary>
    /// 느린 블록을 고릅니다. 전체 중앙값의 8배를 넘거나, 주변
    /// <see cref="SlowWindow"/>개 블록(최대 ±16칸) 중앙값의 8배를 넘으면 느린 블록입니다.
    /// 블록이 8개보다 적으면 잡지 않습니다. 가장 느린 10개까지 돌려줍니다.
    /// </summary>
    public static IReadOnlyList<(long Offset, double Ms)> PickSlow(
        IReadOnlyList<(long Offset, double Ms)> all)
    {
        if (all.Count < 8) return Array.Empty<(long, double)>();
        var ordered = all.OrderBy(x => x.Offset).ToArray();
        // Half of 33 is 16, giving up to ±16 neighbours; near either edge the window is truncated
        // rather than shifted.
        int half = Math.Min(SurfaceScan.SlowWindow, ordered.Length) / 2;
        double globalMedian = Median(ordered.Select(x => x.Ms).ToArray());
        var slow = new List<(long Offset, double Ms)>();
        for (int i = 0; i < ordered.Length; i++)
        {
            // 전체 중앙값 기준으로도 느린 블록은 바로 잡습니다.
            if (globalMedian > 0 && ordered[i].Ms > globalMedian * 8)
            {
                slow.Add(ordered[i]);
                continue;
            }
            // The window includes the block itself, so one outlier in a window of 33 barely moves
            // the median.
            int from = Math.Max(0, i - half), to = Math.Min(ordered.Length, i + half + 1);
            var window = new double[to - from];
            for (int j = from; j < to; j++) window[j - from] = ordered[j].Ms;
            double median = Median(window);
            if (median > 0 && ordered[i].Ms > median * 8) slow.Add(ordered[i]);
        }
        // Only the 10 slowest survive, sorted by time rather than by offset.
        return slow.OrderByDescending(x => x.Ms).Take(10).ToList();
    }
}
