namespace TalveLor.Core;

/// <summary>드라이버(또는 서비스 이름)별 복구 누적 — 그게 얼마나 되풀이됐는지가 신호입니다.</summary>
public sealed record DriverRecovery(string Driver, int Count, DateTime? LastAt)
{
    /// <summary>
    /// Without LastAt only name and count are shown, and the time omits the year.
    /// </summary>
    public string Describe()
        => $"{Driver} · {Count}회" + (LastAt is { } t ? $" (마지막 {t:MM-dd HH:mm})" : "");
}
