using TalveLor.Core.Report;

namespace TalveLor.App.Views;

/// <summary>전체 검사를 마친 결과 — 판정·발견 사항·보고서 경로를 담는다.</summary>
public sealed record RunResult(
    Verdict Verdict,
    string Headline,
    IReadOnlyList<string> Findings,
    IReadOnlyList<string> Unmeasured,
    int Passed,
    int Total,
    int WheaFatal,
    int WheaCorrected,
    float? PeakCpu,
    TimeSpan Duration,
    string HtmlPath,
    string? PdfPath,
    string RunDir,
    string? PdfProblem = null,
    string? LookupUrl = null,
    string? PublishProblem = null,
    TimeSpan? Estimated = null,
    string? SummaryPdfPath = null,
    string? SummaryHtmlPath = null,
    IReadOnlyList<TempSample>? TradeSamples = null);
