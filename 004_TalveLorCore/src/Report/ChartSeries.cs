using System;

namespace TalveLor.Core.Report;

/// <summary>
/// 온도 그래프에 그릴 선 한 줄.
///
/// 데이터는 TempSample 의 필드마다 따로 있지만, 차트는 그걸 선으로 그립니다 —
/// 그러려면 "이 점에서 이 선의 값이 얼마인가" 를 한 벌로 묶어 둬야 여러 선을
/// 같은 축에 포개고 굵기·단위·범례를 돌릴 수 있습니다.
/// </summary>
public sealed record ChartSeries(
    string Label,
    Func<TempSample, float?> Pick,
    string Color,
    string Dash = "",
    double Width = 2.2,
    string Unit = "°C",
    // 툴팁용 짧은 이름(옵션). 비우면 TipLabel 이 Label 로 떨어집니다.
    string Short = "")
{
    /// <summary>툴팁에 찍는 이름 — 레전드(Label)와 따로 둡니다.</summary>
    public string TipLabel => Short.Length > 0 ? Short : Label;
}
