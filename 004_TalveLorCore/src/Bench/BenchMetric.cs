using System.Text.Json.Serialization;

namespace TalveLor.Core.Bench;

/// <summary>
/// 성능 지표 하나 — 같은 것을 여러 번 잰 표본과, 그 표본에서 나오는 대표값(중앙값)·흩어짐.
/// </summary>
public sealed class BenchMetric
{
    /// <summary>지표의 열쇠(예: cpu.single). 기준선과 순위가 이것으로 찾는다.</summary>
    public string Key { get; set; } = "";
    /// <summary>보고서에 보일 이름.</summary>
    public string Label { get; set; } = "";
    public string Unit { get; set; } = "";
    /// <summary>낮을수록 좋은 지표인지(지연 시간 따위).</summary>
    public bool LowerIsBetter { get; set; }
    /// <summary>다른 PC 와 견줄 수 있는 값인지.</summary>
    public bool Comparable { get; set; } = true;
    /// <summary>잰 값들. 재지 못한 회차는 NaN 으로 남을 수 있다.</summary>
    public List<double> Samples { get; set; } = new();

    /// <summary>유한한 표본의 중앙값. 하나도 없으면 NaN.</summary>
    [JsonIgnore]
    public double Value => Deviation.Median(Finite);

    /// <summary>
    /// 표본이 중앙값에서 위아래로 벌어진 폭(±%) — (최대 − 최소) ÷ 2 ÷ 중앙값. 표본이 둘 미만이면 0.
    /// </summary>
    [JsonIgnore]
    public double SpreadPercent
    {
        get
        {
            var v = Finite;
            double mid = Deviation.Median(v);
            // With fewer than two samples there is no scatter; a median of zero or below gives no
            // scale to measure it against.
            return v.Count < 2 || mid <= 0 ? 0 : (v.Max() - v.Min()) / 2 / mid * 100;
        }
    }

    /// <summary>
    /// 믿을 만한 값인지 — 유한한 표본이 있고, 그 흩어짐이 기대치 대비 정상 구간(<see cref="Deviation.NormalPercent"/>)
    /// 안이어야 한다. 흩어짐이 그보다 크면 편차를 판정할 수 없다.
    /// </summary>
    [JsonIgnore]
    public bool IsReliable => Finite.Count > 0 && SpreadPercent <= Deviation.NormalPercent;

    private List<double> Finite => Samples.Where(double.IsFinite).ToList();
}
