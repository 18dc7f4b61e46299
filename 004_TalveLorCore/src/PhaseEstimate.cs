namespace TalveLor.Core;

// 단계 하나의 예상 시간과 그 숫자가 어디서 나온 것인지

public sealed record PhaseEstimate(
    string Id, string Title, TimeSpan Span, EstimateSource Source, bool Journaled);
