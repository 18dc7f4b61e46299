using System;
using System.Collections.Generic;

namespace TalveLor.Core;

/// <summary>
/// 장치별 소비 전력 한 건.
/// </summary>
/// <param name="LowW">평소 소비 전력(W).</param>
/// <param name="HighW">최대 소비 전력(W).</param>
/// <param name="Source">이 수치가 어디에서 왔는지 — 측정값·장치가 선언한 값·정격·입력값을 각각 드러낸다.</param>
/// <param name="Basis">추정이면 <b>왜 그렇게 보는지</b>.</param>
public sealed record PowerItem(string Name, double LowW, double HighW, PowerSource Source, string Basis)
{
    /// <summary>값이 하나면 「3W」, 범위면 「3~5W」.</summary>
    public string Text => Math.Abs(HighW - LowW) < 0.05 ? $"{HighW:0.#}W" : $"{LowW:0.#}~{HighW:0.#}W";

    /// <summary>
    /// An unknown enum value shows as an empty string.
    /// </summary>
    public string SourceText => Source switch
    {
        PowerSource.Measured => "실측",
        PowerSource.Declared => "장치 선언",
        PowerSource.Rated    => "제조사 정격",
        PowerSource.Entered  => "입력값",
        _                    => "",
    };
}

/// <summary>
/// 전원을 얼마짜리로 사야 하는지 셈한다.
/// </summary>
public static class PowerBudget
{
    /// <summary>
    /// 이 값은 각 부품 제조사가 정한 최댓값을 더한 것으로, 「최소 이만큼은 필요하다」는 뜻입니다.
    /// 실제로는 이보다 더 필요할 수 있습니다 — 그래픽카드와 CPU 는 아주 짧은 순간 정격의 두세 배를
    /// 끌어쓰고(파워 규격이 그걸 견디도록 요구합니다), 하드디스크가 여러 대면 <b>켜지는 순간</b> 한꺼번에 돌기
    /// 시작합니다. 파워를 고르실 때는 이 값을 최소 기준으로 삼고 여유를 두십시오.
    /// </summary>
    public const string Caveat =
        "이 값은 각 부품 제조사가 정한 최댓값을 더한 것으로, 「최소 이만큼은 필요하다」는 뜻입니다. " +
        "실제로는 이보다 더 필요할 수 있습니다 — 그래픽카드와 CPU 는 아주 짧은 순간 정격의 두세 배를 " +
        "끌어쓰고(파워 규격이 그걸 견디도록 요구합니다), 하드디스크가 여러 대면 켜지는 순간 한꺼번에 돌기 " +
        "시작합니다. 파워를 고르실 때는 이 값을 최소 기준으로 삼고 여유를 두십시오.";

    /// <summary>
    /// 2.5인치 SATA SSD. 용량이 클수록 조금 더 쓴다.
    /// </summary>
    public static (double Low, double High) SataSsd(double sizeGb) =>
        sizeGb <= 600  ? (3.0, 4.0)
        : sizeGb <= 1200 ? (4.0, 5.0)
        : (5.0, 6.0);

    /// <summary>
    /// 3.5인치 회전식 하드디스크. 7200rpm 이면 더 쓴다.
    /// </summary>
    public static (double Low, double High) Hdd35(bool fast7200) =>
        fast7200 ? (5.3, 8.9) : (3.3, 5.3);

    /// <summary>
    /// 3.5인치 하드디스크가 켜지는 순간 12V 에서 끌어쓰는 전력.
    /// </summary>
    public static (double Low, double High) Hdd35SpinUp(bool fast7200) =>
        fast7200 ? (21.0, 30.0) : (14.4, 21.0);

    /// <summary>
    /// 3.5인치 하드디스크가 켜지는 순간의 전력을 알리는 문장. 하드디스크가 없으면 <c>null</c>.
    /// </summary>
    public static string? SpinUpNote(int hdd35Count, bool fast7200)
    {
        // Zero or negative counts give null, so no note is shown.
        if (hdd35Count <= 0) return null;

        // Each drive is taken at its spin-up maximum. For example, 3 drives at 7200 rpm give 30 ×
        // 3 = 90 W.
        double peak = Hdd35SpinUp(fast7200).High * hdd35Count;
        return "3.5인치 하드디스크 " + hdd35Count + "대는 <b>켜지는 순간</b> 한꺼번에 돌기 시작해 " +
               "약 " + peak.ToString("0") + "W 를 12V 에서 함께 끌어씁니다. " +
               "이 값은 위 합계에 들어 있지 않습니다 — 평소에는 안 나타나고 부팅할 때만 걸리기 때문입니다.";
    }

    public static readonly (double Low, double High) Ddr4     = (2.0, 3.5);
    public static readonly (double Low, double High) Ddr5     = (6.0, 8.0);
    public static readonly (double Low, double High) Chipset  = (6.0, 14.0);
    public static readonly (double Low, double High) Fan120  = (1.2, 3.9);
    public static readonly (double Low, double High) AioPump = (3.6, 4.2);
    public static readonly (double Low, double High) Hdd25   = (1.5, 1.7);

    /// <summary>
    /// 평소·최대 소비 전력을 각각 더한다.
    /// </summary>
    public static (double Low, double High) Sum(IEnumerable<PowerItem> items)
    {
        // An empty sequence gives (0, 0).
        double low = 0d, high = 0d;
        foreach (var i in items)
        {
            low  += i.LowW;
            high += i.HighW;
        }
        // Rounding happens once, on the totals, so small per-item fractions are not lost. For
        // example, 1.25 + 1.25 = 2.5 stays 2.5.
        return (Math.Round(low, 1), Math.Round(high, 1));
    }
}
