using TalveLor.Core.Account;
using TalveLor.Core.Bench;
using TalveLor.Core.Persistence;

namespace TalveLor.Core.Report;

/// <summary>
/// 점검을 마친 뒤 보고서 파일을 모두 만드는 단계 — 콘솔 점검과 앱 점검이 같이 쓴다.
/// 차례: 게임 점수판 → 부하 없는 조회(시간 제한) → 최종 판정 → 조회 번호(로그인했을 때) → 성적서 HTML →
/// PDF → 요약본(판정할 수 없는 판이면 무료 결과 쪽) → 문서본 폴더로 복사 → 405 보관(못 보내면 보관함).
/// PDF·복사·보관이 실패해도 성적서는 기록 폴더에 남고, 실패는 결과에 사유로 적힌다.
/// </summary>
public static class RunReport
{
    /// <summary>만든 파일과 각 단계의 결과. 문제 칸은 잘됐으면 null.</summary>
    public sealed record Outcome(
        ReportData Data, string RunDir, string HtmlPath,
        string? PdfPath, string? PdfProblem,
        string? SummaryHtmlPath, string? SummaryPdfPath,
        Delivery.Delivered? Delivered,
        string? LookupUrl, string? PublishProblem);

    /// <param name="gatherFacts">부하 없이 조회할 사실(저장장치·PCIe·전원…)을 채울지 — 합성값 미리보기는 끈다.</param>
    /// <param name="say">진행 한 줄(수준, 문장).</param>
    /// <param name="portal">405 창구 — 없으면 새로 만든다(로그인했을 때만 쓴다).</param>
    /// <param name="deepWrite">저장장치를 채워 가며 쓰기 속도 곡선을 잴지 (앱의 「디스크 깊은 쓰기 검사」).</param>
    public static async Task<Outcome> MakeAsync(ReportData d, string runDir, FinishActions finish,
        bool gatherFacts = true, Action<string, string>? say = null, Elvilin? portal = null, CancellationToken ct = default,
        bool deepWrite = false)
    {
        ArgumentNullException.ThrowIfNull(d);
        void Say(string level, string text) => say?.Invoke(level, text);
        Directory.CreateDirectory(runDir);

        // The score board comes before every other file, so every page reads the same table.
        d = d with { Games = d.Games ?? GameFps.For(d.System) };
        if (gatherFacts)
        {
            var run = d;   // the worker may outlive the deadline; it keeps reading this copy
            d = FactsGuard.Run(t => ZeroLoadFacts.Fill(run, allowWrite: deepWrite, ct: t, deepWrite: deepWrite, step: s => Say("INFO", s)), run, ct, Say);
        }
        d = FinalVerdict.Apply(d);

        // A lookup number is made only for a report that will be published: the paper then prints
        // the same address the portal will serve.
        bool publish = FeatureGate.CanPublish && Elvilin.SavedSession is not null;
        if (publish) d = d with { LookupCode = LookupToken.New() };
        string? lookupUrl = publish ? LookupToken.UrlFor(d.LookupCode) : null;

        var html = FeatureGate.CanJudge ? HtmlReport.Render(d) : FreeResultHtml.Render(FreeResultAdapter.From(d));
        string htmlPath = Path.Combine(runDir, "report.html");
        AtomicFile.WriteAllText(htmlPath, html);
        Say("OK", "성적서: " + htmlPath);

        string? pdfPath = null, pdfProblem = null;
        if (finish.PdfReport && finish.PdfPossible)
        {
            var pdf = PdfExport.FromHtmlWithRetry(htmlPath);
            if (pdf.Ok) { pdfPath = pdf.Path; Say("OK", "PDF: " + pdf.Path); }
            else { pdfProblem = pdf.Reason; Say("WARN", "PDF 를 만들지 못했습니다 — " + pdf.Reason); }
        }

        string? summaryPath = null, summaryPdf = null;
        if (FeatureGate.CanJudge && SummaryHtml.Render(d, finish.SummaryOptions(), lookupUrl) is { } summary)
        {
            summaryPath = Path.Combine(runDir, "summary.html");
            AtomicFile.WriteAllText(summaryPath, summary);
            Say("OK", "요약본: " + summaryPath);
            if (finish.PdfReport && PdfExport.FromHtmlWithRetry(summaryPath) is { Ok: true } sp) summaryPdf = sp.Path;
        }

        var files = new List<Delivery.ReportFile> { new(htmlPath) };
        if (pdfPath != null) files.Add(new(pdfPath));
        if (summaryPath != null) files.Add(new(summaryPath, SummaryHtml.FileTag));
        if (summaryPdf != null) files.Add(new(summaryPdf, SummaryHtml.FileTag));
        var delivered = Delivery.Copy(files, d.Serial, d.FinishedAt);
        if (delivered.Error != null) Say("WARN", delivered.Error);
        else Say("OK", "문서본 폴더: " + delivered.Folder);

        string? publishProblem = null;
        if (publish)
        {
            var r = await (portal ?? new Elvilin()).PublishOrQueueAsync(d.LookupCode, html, d.Serial,
                d.Grade.Grade.ToString(), d.Verdict.ToString(), d.FinishedAt, d.Operator, Paths.ReportOutbox, ct);
            if (r.Ok) lookupUrl = r.Url ?? lookupUrl;
            else
            {
                publishProblem = r.Why;
                if (!r.Queued) lookupUrl = null;
                Say("WARN", r.Why ?? "보관하지 못했습니다");
            }
        }
        return new Outcome(d, runDir, htmlPath, pdfPath, pdfProblem, summaryPath, summaryPdf, delivered, lookupUrl, publishProblem);
    }
}
