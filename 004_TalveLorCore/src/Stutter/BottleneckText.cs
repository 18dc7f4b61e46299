/*
 * Supplies the Korean wording for bottleneck verdicts: For turns a verdict into an observation and
 * a suggested action, and All gathers the fixed notices plus every For pair into one list, built
 * once when the class is first used.
 */
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Stutter;

/// <summary>
/// 〈어디가 한계인가〉판정의 종류별 문안.
///
/// 첫 문장은 관찰, 둘째 문장은 권하는 조치.
/// </summary>
public static class BottleneckText
{
    /// <summary>
    /// These notices are not returned by For; they appear in All ahead of the sixteen verdict
    /// sentences.
    /// </summary>
    public const string Title      = "어디가 한계인가";
    public const string TooEarly   = "아직 재는 중입니다. 잠시 기다려 주십시오.";
    public const string NoGpuLoad  = "그래픽카드가 얼마나 일하는지 읽지 못해 정확히 가르지 못합니다.";
    public const string OnBattery  = "배터리로 돌고 있어 성능이 눌려 있습니다. 전원을 꽂으면 달라집니다.";
    public const string PowerSaver = "절전 모드가 켜져 있습니다. 끄면 더 빨라집니다.";
    public const string GameTip    = "게임을 더 부드럽게 하려면 화면 설정을 낮추면 됩니다.";

    /// <summary>
    /// Unknown and any unlisted enum value fall to the discard arm, so each gets the "not enough
    /// values yet" pair.
    /// </summary>
    public static (string obs, string act) For(Bottleneck b) => b switch
    {
        Bottleneck.ThermalPower =>
            ("열이나 전력 때문에 성능이 눌리고 있습니다.",
             "통풍구를 막지 않았는지, 먼지가 쌓이지 않았는지 확인해 보십시오."),
        Bottleneck.Memory =>
            ("메모리가 모자라 프로그램이 멈칫합니다.",
             "쓰지 않는 프로그램을 닫거나 메모리를 늘리면 나아집니다."),
        Bottleneck.Storage =>
            ("저장장치가 따라오지 못하고 있습니다.",
             "그 프로그램을 더 빠른 저장장치로 옮기면 나아집니다."),
        Bottleneck.Gpu =>
            ("그래픽카드가 한계까지 일하고 있습니다. 정상입니다.",
             "더 부드럽게 하려면 화면 설정을 한 단계 낮춰 보십시오."),
        Bottleneck.Cpu =>
            ("CPU 가 한계까지 일하고 있습니다.",
             "배경에서 도는 프로그램을 줄이면 나아질 수 있습니다."),
        Bottleneck.GpuAndCpu =>
            ("그래픽카드와 CPU 가 함께 한계에 가깝습니다.",
             "화면 설정을 낮추고 배경 프로그램을 줄여 보십시오."),
        Bottleneck.None =>
            ("부품이 한계에 걸린 것은 아닙니다.",
             "그런데도 끊긴다면 다른 이유입니다. 더 지켜보면 드러날 수 있습니다."),
        _ =>
            ("잴 값이 모자라 아직 가리지 못했습니다.",
             "조금 더 지켜보면 나올 수 있습니다."),
    };

    /// 한계 판정에 쓰이는 모든 문구.
    public static IReadOnlyList<string> All { get; } = new[]
    {
        Title, TooEarly, NoGpuLoad, GameTip, OnBattery, PowerSaver,
    }.Concat(new[]
    {
        Bottleneck.ThermalPower, Bottleneck.Memory, Bottleneck.Storage, Bottleneck.Gpu, Bottleneck.Cpu,
        Bottleneck.GpuAndCpu, Bottleneck.None, Bottleneck.Unknown
    }.SelectMany(b => { var (o, a) = For(b); return new[] { o, a }; })).ToList();
}
