namespace TalveLor.Core.Certification;

/// <summary>
/// 인증 검사 등급별 프로필 — 다섯 등급.
/// </summary>
/// <remarks>
/// 이 표가 곧 판매 카탈로그다. <b>설명·검사 항목이 행동과 어긋나서는 안 된다</b> — 고객용 보고서에
/// '부분 실패에 강하다'고 적어두고 실제 코드는 실패하면 멈추는 식이면, 그 보고서는 거짓 문서가 된다.
/// </remarks>
public sealed record CertTierProfile(
    CertTier Tier,
    string Name,
    string Badge,
    string Color,
    TimeSpan Total,
    TimeSpan Cap,
    string NewlyCatches,
    string? Caution = null) {
    public string? Caution { get; } = Caution;

    /// <summary>
    /// Hours are cast to whole units and Minutes is the remainder, e.g. 110 minutes gives "1시간 50분"
    /// and 45 minutes gives "45분".
    /// </summary>
    public string TotalText => Total.TotalHours >= 1
        ? $"{(int)Total.TotalHours}시간 {Total.Minutes}분"
        : $"{Total.Minutes}분";

    /// <summary>
    /// 긴 검사 — 4시간 이상. 계정 횟수 판정이 이걸 쓴다 — 지속 시간으로 세지 않는다.
    /// </summary>
    public bool LongRun => Total >= TimeSpan.FromHours(4);

    /// <summary>
    /// 이 등급이 PC 하나를 한 시간 이상 묶는가.
    /// </summary>
    public bool OccupiesPc => Total >= TimeSpan.FromHours(1);
}
