namespace TalveLor.Core;

/// <summary>
/// 손님이 보시는 글.
///
/// 화면·보고서·콘솔이 서로 다른 단어를 쓰지 않도록 모두 여기서 옵니다.
/// </summary>
public static class FreeResultText
{
    public const string OpenResult = "결과 열기";
    public const string Done = "무료 점검 완료";

    public const string NoVerdict = "이 결과는 판정을 내리지 않습니다.";
    public const string VerdictSlot = "빠른 점검은 합격 여부를 판정하지 않아 이 자리는 비어 있습니다.";
    public const string ValuesAreReal = "판정은 하지 않지만 보여 드리는 수치는 실제로 잰 값 그대로입니다.";
    public const string UnmeasuredNote = "못 잰 항목은 정상으로 치지 않고 그대로 표시합니다.";
    public const string ShortRun = "10분간 모든 항목을 짧게 확인했습니다.";

    public const string NotADocument = "이 결과는 문서로 발급되지 않아 중고 거래 증빙으로는 쓸 수 없습니다.";
    public const string WhereItGoes = "검사 결과는 이 PC 에만 저장됩니다. 다만 어떤 부품에서 무엇을 읽었는지는 이름·연락처 없이 저희에게 전해집니다 — 처음 보는 부품을 지원하는 데 씁니다.";

    /// <summary>유료 점검이 하는 일과 이 결과의 차이를 한 줄로.</summary>
    public const string PaidDiffers = "유료 점검은 여기에 판정과 성적서가 더해집니다.";

    /// <summary>
    /// 안전장치 문장 — 안전장치가 꺼진 판에서는 손님에게 나가지 않도록 예외를 던집니다.
    /// </summary>
    public static string SafetyUnchanged
    {
        get
        {
            // It throws instead of returning text, so a build with safety guards off cannot show
            // this sentence.
            if (!FeatureGate.SafetyGuards) throw new InvalidOperationException("안전장치가 꺼진 판은 손님에게 나갈 수 없습니다");
            return "무료 점검도 안전장치를 그대로 켜고 진행합니다.";
        }
    }

    /// <summary>
    /// SafetyUnchanged is read when this list is built, so first use of the class fails if safety
    /// guards are off.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        NoVerdict, VerdictSlot, ValuesAreReal, ShortRun, NotADocument, SafetyUnchanged, WhereItGoes, PaidDiffers,
    ];

    /// <summary>성능 재기를 쓸 수 없을 때의 손님용 글.</summary>
    public static readonly string BenchmarkOff =
        "지금은 성능 재기를 쓸 수 없습니다.\n점검은 그대로 하실 수 있습니다. helpdesk.example 로 문의해 주십시오.";
}
