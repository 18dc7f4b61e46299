using TalveLor.Core.Report;

namespace TalveLor.Core;

/// <summary>
/// 검사를 끝냈을 때의 뒤처리 — 어떤 보고서를 만들고, 성능 자료를 담아 보내고, 프로그램을 지우고, 전원을 끌지.
/// </summary>
public sealed record FinishActions(
    bool HtmlReport = true, bool PdfReport = true,
    bool Uninstall = false, FinishPower Power = FinishPower.None,
    bool Summary = false, bool SummaryGames = false, bool SummaryProApps = false)
{
    /// <summary>보고서는 검사의 결과라서 끌 수 없다는 한 줄.</summary>
    public const string HtmlLockedWhy = "성적서는 검사의 결과물이라 끌 수 없습니다";

    /// <summary>
    /// Default keeps HTML and PDF on, no uninstall and power left on.
    /// </summary>
    public static FinishActions Default { get; } = new();

    /// <summary>이 맞춤의 성능 자료 — 성적서가 나올 때만 성립합니다.</summary>
    public SummaryOptions SummaryOptions()
        => (HtmlReport ? new SummaryOptions(Summary, SummaryGames, SummaryProApps) : Report.SummaryOptions.Off).Normalized();

    /// <summary>PDF 를 만들 수 있는지 — HTML 성적서가 있어야 합니다.</summary>
    public bool PdfPossible => HtmlReport;

    /// <summary>전원 선택이 '켜 둠' 이 아닌지.</summary>
    public bool WantsPower => Power != FinishPower.None;

    /// <summary>HTML 을 끈 맞춤이면 그럴 수 없는 이유, 아니면 null.</summary>
    public string? Conflict() => !HtmlReport ? HtmlLockedWhy : null;

    /// <summary>항상 무결한 맞춤만 만든다.</summary>
    public FinishActions Normalize() => this with { HtmlReport = true, PdfReport = PdfReport };

    /// <summary>화면에 보일 한 줄.</summary>
    public string Describe()
    {
        // The report always comes first, even when HtmlReport is false, because Normalize forces
        // it back on.
        var bits = new List<string> { "성적서" };
        if (PdfReport) bits.Add("PDF");
        if (Uninstall) bits.Add("프로그램 삭제");
        // Exactly one power word is always added, and None shows as "켜 둠".
        bits.Add((Power == FinishPower.Reboot ? "식은 뒤 재시작" : Power == FinishPower.Shutdown ? "식은 뒤 종료" : "켜 둠"));
        return string.Join(" · ", bits);
    }

    /// <summary>순서 표의 항목들 — 성적서 → PDF → 보관 → 삭제 → 식히기 → 전원.</summary>
    public IReadOnlyList<string> Order()
    {
        var list = new List<string> { "성적서 만들기" };
        if (PdfReport) list.Add("PDF 만들기");
        // Archiving is always listed, whatever the other choices are.
        list.Add("405 에 보관");
        if (Uninstall) list.Add("TalveLor 삭제 예약");
        // Cooling is listed only when a power action was chosen, matching the order FinishRunner
        // uses.
        if (WantsPower) list.Add("온도 식히기");
        if (Power == FinishPower.Reboot) list.Add("재시작");
        else if (Power == FinishPower.Shutdown) list.Add("종료");
        return list;
    }
}
