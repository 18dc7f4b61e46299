namespace TalveLor.Core.Storage;

/// <summary>
/// 계(界) Gate 의 답 — <i>Dynamic SLC Cache Gate</i>: 이 제품이 쓰기 빠른 구간 뒤에 실제로 버티는가.
///
/// <para>
/// 여유 공간의 상당 부분을 연속으로 써서, 빠른 구간이 끝난 뒤의 지속 쓰기 속도를 봅니다.
/// 드라이브 수명을 조금 쓰는 검사입니다.
/// </para>
/// </summary>
public static class DeepWrite
{
    /// <summary>용량 대비 최대로 채우는 비율(%).</summary>
    public const double FillPercent = 70.0;

    public const int AfterCliffSeconds = 90;

    /// <summary>이 검사의 시간 상한.</summary>
    public static readonly TimeSpan TimeCap = TimeSpan.FromMinutes(45);

    public static readonly TimeSpan PlainTimeCap = TimeSpan.FromMinutes(6);

    /// <summary>
    /// 쓸 양을 계산합니다 — 용량의 25% 는 여유로 남기고, 용량의 <see cref="FillPercent"/>% 를 넘지 않습니다.
    /// 쓸 만한 양(<see cref="MinUsefulMb"/>)에 못 미치면 0 입니다.
    /// </summary>
    public static long BudgetMb(ulong capacityBytes, ulong freeBytes)
    {
        if (capacityBytes == 0 || freeBytes == 0) return 0;
        // Sizes are in MiB. For example, a 1,000,000 MB drive with 600,000 MB free keeps 250,000
        // MB in reserve, so 350,000 MB can be written, which is under the 700,000 MB fill limit.
        long capacity = (long)(capacityBytes / (1024UL * 1024UL));
        var affordable = (long)((long)(freeBytes / (1024UL * 1024UL)) - capacity * 25.0 / 100.0);
        if (affordable <= 0) return 0;
        var want = Math.Min((long)(capacity * FillPercent / 100.0), affordable);
        // Under 64 GiB the result is 0, which Estimate reports as not running.
        return want >= MinUsefulMb ? want : 0;
    }

    // 이보다 적게 쓰면 따로 돌릴 가치가 없습니다.
    public const long MinUsefulMb = 64 * 1024;

    /// <summary>
    /// 검사를 시작하기 전에 사용자에게 보여 줄, 쓸 양과 걸릴 시간의 안내 문장입니다.
    /// </summary>
    /// <param name="budgetMb">쓸 양(MB).</param>
    /// <param name="knownMbps">이 드라이브의 알려진 쓰기 속도 — null이면 시간을 어림하지 않습니다.</param>
    public static string Estimate(long budgetMb, double? knownMbps)
    {
        if (budgetMb <= 0) return "여유 공간이 모자라 이 검사는 하지 않습니다";
        var gb = budgetMb / 1024.0;
        if (knownMbps is not { } mbps || mbps <= 0)
            return $"최대 {gb:0.#}GB 를 씁니다. 걸리는 시간은 제품에 따라 크게 다릅니다 " +
                   $"(빠른 제품 10분 안팎, 느린 제품은 상한인 {TimeCap.TotalMinutes:0}분까지). " +
                   "드라이브 수명의 약 0.1% 를 씁니다.";
        // This estimate assumes the speed stays the same, which is why the text warns that it
        // takes longer once the fast region runs out.
        var min = budgetMb / mbps / 60.0;

        return $"최대 {gb:0.#}GB 를 씁니다. 지금 속도({mbps:N0} MB/s)라면 {min:0}분이지만, 빠른 구간이 마르면 더 걸립니다 " +
               $"(상한 {TimeCap.TotalMinutes:0}분). 드라이브 수명의 약 0.1% 를 씁니다.";
    }

    public static string Describe(long writtenMb, bool hitTimeCap, CacheCliff? cliff)
    {
        var wrote = $"{WriteBudget.Gb(writtenMb):0.#}GB 를 연속으로 썼습니다.";
        if (cliff is not null)
            return wrote
                + $" 약 {WriteBudget.Gb(cliff.AtMb):0.#}GB 지점에서 속도가 " +
                $"{cliff.BeforeMbps:N0} → {cliff.AfterMbps:N0} MB/s 로 떨어졌습니다. " +
                $"<b>이것이 이 제품의 실제 지속 쓰기 속도</b>이며, " +
                $"큰 파일을 복사하거나 영상을 편집할 때 체감하는 속도입니다.";
        // With no cliff, the message separates stopping at the time cap from finishing the full
        // budget without any drop.
        return wrote + (hitTimeCap
            ? " 시간 상한에 걸려 여기서 멈췄습니다 — <b>속도가 떨어지는 지점을 아직 못 봤습니다.</b> " +
              "빠른 구간이 이보다 크다는 뜻입니다."
            : " 이만큼을 쓰는 동안 속도가 크게 떨어지는 지점은 없었습니다 — " +
              "<b>빠른 구간이 이보다 크거나, 원래 일정한 제품</b>입니다.");
    }
}
