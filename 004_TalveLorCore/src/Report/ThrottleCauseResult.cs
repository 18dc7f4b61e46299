namespace TalveLor.Core.Report;

/// <summary>
/// 쓰로틀이 걸린 **이유** (R49).
/// </summary>
/// <param name="Reason">쓰로틀 이유.</param>
/// <param name="HotFraction">열 신호가 따라온 시간 비율(0~100).</param>
/// <param name="CappedFraction">전원 한계 신호가 따라온 시간 비율(0~100).</param>
/// <param name="Text">보고서에 그대로 적을 설명.</param>
public sealed record ThrottleCauseResult(
    ThrottleReason Reason,
    double HotFraction,
    double CappedFraction,
    string Text);
