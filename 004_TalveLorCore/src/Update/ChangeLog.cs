using System.Text.Json.Serialization;

namespace TalveLor.Core.Update;

/// <summary>
/// 변경 내역 한 항목 — 앱의 "업데이트 내역" 화면이 보는 모델.
/// </summary>
public sealed record ChangeSet(
    string Version,                      // 버전 문자열
    DateOnly Date,
    string Headline,                     // 항목 제목
    IReadOnlyList<ChangeLine> Lines,     // 불릿
    TimeOnly? Time = null)               // 있으면 날짜·시각으로 표시(없으면 날짜만)
{
    /// <summary>
    /// The Korean date pattern is fixed; the output does not follow the current culture's date
    /// order.
    /// </summary>
    public string WhenText => Time is { } t ? $"{Date:yyyy년 M월 d일} {t:HH:mm}" : Date.ToString("yyyy년 M월 d일");

    /// <summary>목록 열·텍스트용 짧은 시각 — "2026-06-08 14:20".</summary>
    public string WhenShort => Time is { } t ? $"{Date:yyyy-MM-dd} {t:HH:mm}" : Date.ToString("yyyy-MM-dd");
}

/// <summary>변경 내역의 한 줄 — 종류와 본문.</summary>
public sealed record ChangeLine(ChangeKind Kind, string Text);
