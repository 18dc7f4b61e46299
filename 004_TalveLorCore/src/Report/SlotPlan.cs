namespace TalveLor.Core.Report;

/// <summary>
/// 슬롯 그림의 한 칸 — 묶음 제목, 꽂힌 모듈의 순번(빈 칸이면 `null`), 이름표.
/// </summary>
public readonly record struct SlotCell(string GroupCaption, int? ModuleIndex, string Label);

/// <summary>
/// 메모리 슬롯 배치 계획 — 배치 방식, 칸 목록, 주의 문구.
/// </summary>
public sealed record SlotPlan(SlotPlacementMode Mode, IReadOnlyList<SlotCell> Cells, string Caveat);
