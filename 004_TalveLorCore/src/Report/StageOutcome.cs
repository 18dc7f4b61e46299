using TalveLor.Core.Persistence;

namespace TalveLor.Core.Report;

/// <summary>한 단계의 진단서 판결 한 줄. <paramref name="Title"/>은 사람이 읽는 단계 이름,
/// <paramref name="Id"/>(옵션)는 기계용 단계명(예: <c>S01.Protocol</c>).</summary>
public sealed record StageOutcome(string Title, StageStatus Status, string Note, string Id = "");
