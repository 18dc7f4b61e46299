namespace TalveLor.Core.Storage;

/// <summary>
/// 회복되었는지를 가르는 경계 — Gate 의 Recovery 기준.
///
/// <para>
/// 회복을 보는 것은 쉬어 본 뒤에만 — 쉬지 않은 검사는 회복을 말하지 않습니다.
/// </para>
/// </summary>
public readonly record struct RecoveryVerdict(bool? Recovered, double? Percent, string Note);

public static class CacheRecovery
{
    // 처음 속도의 80% 이상으로 돌아오면 회복됨.
    public const double BackPercent = 80.0;

    public const double RestSeconds = 30;
    public const long ProbeMb = 512;

    public static RecoveryVerdict Judge(double? firstPeakMbps, double? afterRestMbps, double restSeconds, bool sawCliff)
    {
        if (!sawCliff)
            return new(null, null, "쓰기가 빠른 구간을 다 쓰지 못해 회복은 확인하지 못했습니다 — 이 저장장치의 빠른 구간이 이번에 쓴 양보다 큽니다");
        // A missing or non-positive speed on either side gives an unknown verdict rather than
        // dividing by zero or reporting 0%.
        if (firstPeakMbps is not { } a || a <= 0 || afterRestMbps is not { } b || b <= 0)
            return new(null, null, "회복을 재지 못했습니다");
        // For example, 3000 MB/s at first and 2500 MB/s after resting gives about 83%, which
        // counts as recovered.
        var pct = b / a * 100.0;
        var back = pct >= BackPercent;
        // 얼마나 쉬었는지도 판정의 조건이므로 문장에 함께 적습니다.
        var how = restSeconds >= 60 ? $"{restSeconds / 60:0.#}분" : $"{restSeconds:0}초";
        return new(back, pct, back
            ? $"{how} 쉬자 빠른 구간이 처음의 {pct:0}% 까지 돌아왔습니다 — 연속으로 큰 파일을 옮겨도 곧 회복됩니다"
            : $"{how} 쉬어도 처음의 {pct:0}% 에 머물렀습니다 — 큰 파일을 연달아 옮기면 두 번째부터 느릴 수 있습니다 (불량이 아니라 이 제품의 설계입니다)");
    }
}
