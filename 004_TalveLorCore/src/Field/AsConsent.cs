/*
 * Holds the fixed Korean consent text shown before a remote diagnosis. Lines lays out the body in
 * display order. Widest measures those lines together with the prompt and result messages, so the
 * surrounding box can be sized to the longest one.
 */
namespace TalveLor.Core.Field;

/// <summary>
/// 원격 진단을 시작하기 전에 보여 줄 동의서 문안.
/// </summary>
public static class AsConsent
{
    public const string Title = "원격 AS 진단";
    public const string What = "PC 상태를 읽어 고장 원인을 찾는 데 씁니다.";
    public const string NoLoad = "부하를 걸지 않고 읽기만 합니다.";
    public const string HowLong = "몇 분이면 끝나고, PC 를 쓰면서 하셔도 됩니다.";

    /// <summary>보내는 항목.</summary>
    public static readonly string[] Sends =
    {
        "부품 이름과 모델",
        "윈도우가 남긴 하드웨어 오류 기록",
        "그래픽카드 온도와 저장장치 종류",
        "파란 화면이 났던 이력",
    };

    public const string SendsHead = "보내는 것";

    /// <summary>보내지 않는 항목.</summary>
    public static readonly string[] Keeps =
    {
        "개인 파일과 문서 이름",
        "사진 · 브라우저 기록 · 비밀번호",
        "부품 시리얼 번호",
    };

    public const string KeepsHead = "보내지 않는 것";

    public const string WhoSees = "코드를 발급한 그 매장만 봅니다.";

    /// <summary>
    /// These prompts and the result messages below are not part of Lines, but Widest still measures
    /// them.
    /// </summary>
    public const string Ask = "보내실까요?";
    public const string YesHint = "보내시려면 y 를 치고 엔터를 누르십시오.";
    public const string CancelHint = "안 보내시려면 그냥 엔터를 누르시면 됩니다.";

    public const string SentOk = "보냈습니다. 매장에 연락하시면 결과를 알려 드립니다.";
    public const string SentFail = "보내지 못했습니다. 인터넷을 확인하고 다시 해 주십시오.";
    public const string NoCode = "접수 코드를 넣어 주십시오 — 매장에서 알려 드린 8자리입니다.";
    public const string BadCode = "코드 모양이 다릅니다. 영문·숫자 8자리입니다.";

    /// <summary>상자에 찍히는 줄 — 위쪽부터 한 줄씩.</summary>
    public static IReadOnlyList<string> Lines()
    {
        // Empty strings become blank separator lines between the sections.
        var l = new List<string> { Title, "", What, NoLoad, HowLong, "", SendsHead };
        // Each item in the send and keep lists gets an indented bullet prefix.
        l.AddRange(Sends.Select(x => "  · " + x));
        l.Add(""); l.Add(KeepsHead);
        l.AddRange(Keeps.Select(x => "  · " + x));
        l.Add(""); l.Add(WhoSees);
        // Each call builds a new list. Widest uses string Length, which counts UTF-16 code units,
        // not screen columns.
        return l;
    }

    /// <summary>상자 폭을 정할 때 쓴다. 가장 긴 줄의 글자 수.</summary>
    public static int Widest => Lines()
        .Concat(new[] { Ask, YesHint, CancelHint, SentOk, SentFail, NoCode, BadCode })
        .Select(x => x.Length)
        .DefaultIfEmpty(0).Max();
}
