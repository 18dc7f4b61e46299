namespace TalveLor.Core.Storage;

/// <summary>
/// 쓰기 빠른 구간(Dynamic SLC 캐시) 검사의 결과입니다. 쓰기 곡선, 빠른 구간이 끝나는 지점,
/// 최고·지속 속도, 쉬고 난 뒤의 회복 판정을 함께 담습니다.
/// <para>
/// <paramref name="Recovery"/>.Recovered 가 null 이면 회복을 <b>아직 보지 못한</b> 것입니다.
/// "얻지 못했다" 는 "없다" 가 아닙니다.
/// </para>
/// </summary>
public sealed record CacheProbeResult(
    System.Collections.Generic.IReadOnlyList<WriteSample> Curve,
    long WrittenMb,
    CacheCliff? Cliff,
    double? PeakMbps,
    double? SustainedMbps,
    RecoveryVerdict Recovery,
    string Note);
