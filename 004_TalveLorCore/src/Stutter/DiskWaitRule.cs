namespace TalveLor.Core.Stutter;

/// <summary>
/// 저장장치 대기를 평소 대기 시간과 견주어, 정상·긴 대기열·느린 장치로 가른다.
/// </summary>
public static class DiskWaitRule
{
    /// "평소 대비 월등히 길다"를 가르는 배수. 측정값이 아니라 판단 기준입니다.
    public const double Times = 3.0;

    public static DiskVerdict Judge(DiskWait seen, double usualTotalMs)
    {
        // A zero or negative total means there was no real wait to judge.
        if (seen.TotalMs <= 0) return DiskVerdict.Unknown;

        // 대기 시간이 평소 대기 시간의 세 배 이하이면 정상이다.
        if (usualTotalMs > 0 && seen.TotalMs <= usualTotalMs * Times)
            return DiskVerdict.Fine;

        // If the usual total is zero or below, no baseline exists, so every positive wait is split
        // by queue time against device time: 30 ms total with 10 ms service is LongQueue.
        return seen.IsQueueBound ? DiskVerdict.LongQueue : DiskVerdict.SlowDevice;
    }
}
