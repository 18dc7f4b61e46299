namespace TalveLor.Core.Storage;

/// <summary>지연 요약(마이크로초). 표본이 모자라 낼 수 없는 값은 null.</summary>
public sealed record LatencySummary(
    int Samples, double? MeanUs, double? P50Us, double? P99Us, double? P999Us, double? MaxUs);
