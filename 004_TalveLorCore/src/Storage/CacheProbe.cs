namespace TalveLor.Core.Storage;

/// <summary>
/// 계(界) Gate — 쓰기가 빠른 구간(Dynamic SLC cache, 수 GB)을 다 쓰고 난 뒤의 속도와,
/// 쉬었다가 속도가 돌아오는지를 봅니다.
///
/// <para>
/// 빠른 SSD 라도 캐시가 끝나면 훅 느려집니다. 그리고 그 다음, <b>조금 쉬면 다시 빨라집니다</b>.
/// 캐시는 불량이 아니라 이 제품의 설계입니다 — 불량은 회복이 안 되는 저하입니다.
/// </para>
/// <para>
/// <see cref="WriteVerdict"/> 가 쓰기를 허락할 때만 씁니다.
/// </para>
/// </summary>
public static class CacheProbe
{
    public static CacheProbeResult Run(
        WriteVerdict verdict, string root, System.Func<float?>? temperature = null,
        System.TimeSpan? timeCap = null,
        System.Action<double, string>? onProgress = null, System.Threading.CancellationToken ct = default)
    {
        // Nothing is written unless the verdict allows it, so the empty result carries the refusal
        // reason instead of a curve.
        if (!TalveLor.Core.Storage.DiskMark.MayWrite(verdict))
            return Empty(verdict.Reason);

        var cap = timeCap ?? System.TimeSpan.FromMinutes(3);
        onProgress?.Invoke(0.05, "빠른 구간이 어디서 끝나는지 보는 중…");
        // The first pass captures the whole curve under a time cap (three minutes by default),
        // because the cliff can only be found from the curve.
        var first = WriteBench.Measure(verdict, root, temperature, ct, timeCap: cap, stopAfterCliff: true);
        if (first.Curve.Count == 0)
            return Empty(first.Unavailable is { Length: > 0 } ? first.Unavailable : "쓰기 곡선을 얻지 못했습니다");
        var cliff = WriteCurve.FindCliff(first.Curve, first.WrittenMb);
        onProgress?.Invoke(0.60, cliff is null ? "빠른 구간이 아직 안 끝났습니다 — 회복은 재지 않습니다" : "빠른 구간이 끝났습니다 — 쉬었다가 돌아오는지 봅니다");
        // Without a cliff the cache was never used up, so resting would prove nothing; Judge with
        // sawCliff false reports recovery as unseen (null), not as failed.
        if (cliff is null)
            return new CacheProbeResult(first.Curve, first.WrittenMb, null, first.PeakMbps,
                first.SustainedMbps, CacheRecovery.Judge(first.PeakMbps, null, 0, false),
                WriteCurve.Describe(first.Curve, first.WrittenMb) ?? first.Unavailable ?? "");

        // 쉬었다가 — 그 사이에 저장장치가 빠른 구간을 되찾습니다
        var rest = System.TimeSpan.FromSeconds(CacheRecovery.RestSeconds);
        var restSw = System.Diagnostics.Stopwatch.StartNew();
        // The rest loop sleeps in half-second steps so cancellation and progress stay responsive
        // during the wait; progress moves from 0.60 to 0.85 over the rest.
        while (restSw.Elapsed < rest)
        {
            ct.ThrowIfCancellationRequested();
            var left = (rest - restSw.Elapsed).TotalSeconds;
            onProgress?.Invoke(0.60 + 0.25 * (restSw.Elapsed.TotalSeconds / rest.TotalSeconds),
                $"쉬는 중 — {left:0}초 남았습니다 (이 사이에 저장장치가 빠른 구간을 되찾습니다)");
            System.Threading.Thread.Sleep(500);
        }
        onProgress?.Invoke(0.90, "빠른 구간이 돌아왔는지 다시 재는 중…");

        // 돌아왔는지 — 조금만 더 쓰고 그 속도를 잽니다.
        var after = WriteBench.Measure(
            verdict with { BudgetMb = CacheRecovery.ProbeMb }, root, temperature, ct,
            timeCap: System.TimeSpan.FromSeconds(30), stopAfterCliff: false);
        // Recovery compares the first peak with the peak of a short 512 MB write after the rest;
        // the rest length is passed so the verdict text can state it.
        var recovery = CacheRecovery.Judge(first.PeakMbps, after.PeakMbps, rest.TotalSeconds, sawCliff: true);
        onProgress?.Invoke(1.0, "끝났습니다");
        // The total written counts both passes, since both use drive wear.
        return new CacheProbeResult(first.Curve, first.WrittenMb + after.WrittenMb, cliff,
            first.PeakMbps, first.SustainedMbps, recovery,
            WriteCurve.Describe(first.Curve, first.WrittenMb) is { Length: > 0 } d ? d : first.Unavailable ?? "");
    }

    private static CacheProbeResult Empty(string why) => new(
        System.Array.Empty<WriteSample>(), 0, null, null, null,
        new RecoveryVerdict(null, null, why), why);
}
