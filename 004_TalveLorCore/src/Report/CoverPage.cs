/*
 * Builds the HTML cover page of the shipping report: a stamp with the overall verdict, a headline,
 * short findings or a pass sentence, key counts, one card per part, and a footer with a legend and
 * a QR code. Emit takes its part rows from PartVerdicts.Build, the same source as the detailed
 * measurement section. It drops omitted and excluded kinds, puts failed parts first, and appends
 * all markup to the caller's StringBuilder in one pass. The Css constant styles this markup and
 * must keep the class names Emit writes. Text from the data goes through Esc, while fixed labels
 * and SVG icons are appended as they are.
 */
using System.Net;
using System.Text;
using TalveLor.Core.Account;

namespace TalveLor.Core.Report;

// <summary>
// 출고보고서 맨 앞 쪽 (인쇄 규격서 §1). 단품 판정문 + 부품 카드 + QR.
//
// 적는 규칙 — 업계 검사성적서(전자·IT)의 부품 판정표 관행을 따른다:
//   · 끝까지 확인한 부품만 "통과"로 적고, 지금 시험으로 읽지 못한 부품은 "확인 못 함".
//     "확인 못 함"은 고장이 아니고 통과도 아니다 — 혼동되지 않는 낱말로 쓴다.
//   · 그 부품의 실제 이름을 그대로 적는다. 우리 쪽 말(CPU·GPU·NPU)은 쓰지 않는다.
//   · 고장은 가장 잘 보이는 앞줄에 둔다.
//
// 바탕 CSS는 이 파일에 같이 둔다.
// </summary>
internal static class CoverPage
{
    /// <summary>
    /// Lays the cover out as an A4 sheet (210×297mm). Print media fixes the height, clips any
    /// overflow and forces a page break after the sheet. Screens below 820px stack the verdict and
    /// footer and show two cards per row.
    /// </summary>
    internal const string Css =
        ".cv-sheet{width:210mm;min-height:297mm;padding:10mm 12mm;box-sizing:border-box;background:#fff;margin:0 auto;box-shadow:0 2px 12px rgba(0,0,0,.08);color:var(--ink)}\r\n" +
        ".cv-top{display:flex;justify-content:space-between;align-items:flex-end;gap:4mm;border-bottom:1px solid var(--bd);padding-bottom:4mm}\r\n" +
        ".cv-brand{font-size:11pt}.cv-brand b{color:var(--ac-ink)}\r\n" +
        ".cv-meta{font-size:10pt;color:var(--ink2);font-variant-numeric:tabular-nums}.cv-meta b{color:var(--ink)}\r\n" +
        ".cv-verdict{display:grid;grid-template-columns:52mm 1fr;gap:8mm;margin:5mm 0;align-items:center}\r\n" +
        ".cv-stamp{width:52mm;height:52mm;border:4mm solid #1E8E5A;border-radius:50%;display:flex;align-items:center;justify-content:center;color:#1E8E5A;font-size:30pt;font-weight:800;letter-spacing:.02em}\r\n" +
        ".cv-stamp.cond{border-color:#C77700;color:#C77700}.cv-stamp.fail{border-color:#C2372F;color:#C2372F}\r\n" +
        ".cv-say h1{font-size:20pt;font-weight:800;color:var(--ink);letter-spacing:-.01em;margin:0 0 3mm;line-height:1.3}\r\n" +
        ".cv-say p{font-size:11pt;line-height:1.5;color:var(--ink2);margin:0}\r\n" +
        ".cv-finds{margin:0;padding-left:5mm;font-size:11pt;line-height:1.5;color:var(--ink2)}\r\n" +
        ".cv-kpi{display:flex;flex-wrap:wrap;gap:6mm;margin:4mm 0 0;list-style:none;padding:0}\r\n" +
        ".cv-kpi li{font-size:11pt;color:var(--ink2)}.cv-kpi b{font-size:18pt;color:var(--ac-ink);margin-right:1mm;font-variant-numeric:tabular-nums}\r\n" +
        ".cv-parts{display:grid;grid-template-columns:repeat(12,minmax(0,1fr));gap:3.5mm}\r\n" +
        ".cv-card{grid-column:span 3;min-width:0;border:1px solid var(--bd);border-radius:3mm;padding:3mm;display:flex;flex-direction:column;gap:1.5mm;background:#fff}\r\n" +
        ".cv-parts.n7 .cv-card:nth-child(n+5){grid-column:span 4}\r\n" +
        ".cv-parts.n5 .cv-card,.cv-parts.n6 .cv-card{grid-column:span 4}\r\n" +
        ".cv-card.cond{border-color:#C77700;background:#FFF8EC}.cv-card.fail{border-color:#C2372F;background:#FDF0EF}.cv-card.gray{background:var(--sf2)}\r\n" +
        ".cv-icon{width:20mm;height:20mm;color:var(--ac)}.cv-icon svg{width:100%;height:100%}.cv-card.fail .cv-icon{color:#C2372F}.cv-card.gray .cv-icon{color:var(--ink3)}\r\n" +
        ".cv-name{font-size:15pt;font-weight:800}\r\n" +
        ".cv-model{font-size:10pt;color:var(--ink2);line-height:1.35;display:-webkit-box;-webkit-line-clamp:2;-webkit-box-orient:vertical;overflow:hidden}\r\n" +
        ".cv-state{font-size:16pt;font-weight:800;color:#1E8E5A}.cv-card.cond .cv-state{color:#C77700}.cv-card.fail .cv-state{color:#C2372F}.cv-card.gray .cv-state{color:var(--ink3)}\r\n" +
        ".cv-note{font-size:10pt;color:var(--ink2);margin-top:auto;line-height:1.4;display:-webkit-box;-webkit-line-clamp:2;-webkit-box-orient:vertical;overflow:hidden}\r\n" +
        ".cv-foot{display:grid;grid-template-columns:1fr 34mm;gap:6mm;margin-top:5mm;border-top:1px solid var(--bd);padding-top:3.5mm}\r\n" +
        ".cv-means h2{font-size:11pt;margin:0 0 2mm}.cv-means ul{list-style:none;padding:0;margin:0}.cv-means li{font-size:10pt;line-height:1.5;color:var(--ink2)}\r\n" +
        ".cv-qr{display:flex;justify-content:center;align-items:flex-start}.cv-qr svg,.cv-qr img{width:30mm;height:30mm}\r\n" +
        ".cv-qr .qr:empty{display:none}\r\n" +
        ".cv-after{width:210mm;margin:6mm auto 0}\r\n" +
        "@media screen and (max-width:820px){.cv-sheet{width:100%;min-height:0;padding:8mm;box-shadow:none}.cv-verdict{grid-template-columns:1fr;justify-items:center;text-align:center}.cv-kpi{justify-content:center}.cv-card,.cv-parts.n7 .cv-card:nth-child(n+5){grid-column:span 6}.cv-foot{grid-template-columns:1fr}.cv-qr{justify-content:flex-start}.cv-after{width:100%}}\r\n" +
        "@media screen and (max-width:480px){.cv-stamp{width:44mm;height:44mm;font-size:24pt}.cv-icon{width:16mm;height:16mm}}\r\n" +
        "@media print{.cv-sheet{width:210mm;height:297mm;overflow:hidden;box-shadow:none;margin:0;break-after:page;page-break-after:always}.cv-after{width:auto;margin:0}}";

    // <summary>카드를 그리지 않는 항목. §3 자세한 측정값에는 그대로 적힌다.</summary>
    internal static readonly string[] Excluded = ["전원 상태 전환"];

    /// <summary>
    /// Writes the header, the verdict section, the part cards and the footer, in that order. Every
    /// count shown comes from the filtered rows, so the KPI count always equals the number of
    /// cards.
    /// </summary>
    internal static void Emit(StringBuilder sb, ReportData d)
    {
        // 카드의 진실은 §3 자세한 측정값과 같은 출처다(PartVerdicts).
        var rows = PartVerdicts.Build(d)
            .Where(r => r.State != PartState.Omitted && !Excluded.Contains(r.Kind))
            .OrderBy(r => Rank(r.State)).ToList();
        // Failed rows feed the "확인 필요" count, and any failed row also stops the pass sentence
        // below.
        int need = rows.Count(r => r.State == PartState.Failed);
        // The stamp class must match the CSS rules: "cond" and "fail" recolour the stamp, while
        // "pass" has no rule and keeps the base green.
        var (cls, word) = d.Verdict switch
        {
            Verdict.Passed => ("pass", "합격"),
            // 당장 쓰면 위험한 판정 — 실패와 불완전(ABORTED) 모두 불합격.
            Verdict.Failed or Verdict.Aborted => ("fail", "불합격"),
            // 나머지 전부 조건부.
            _ => ("cond", "조건부"),
        };
        // Partial rows count as not measured here, even though their cards say "일부만 확인" rather
        // than "확인 못 함".
        int unmeasured = rows.Count(r => r.State is PartState.Partial or PartState.Unmeasured);
        // For example, Passed with need 0 and 2 unmeasured gives "검사한 부품은 모두 통과했습니다". Any other
        // verdict shows d.Headline unchanged.
        var headline = Headline(d.Verdict, need, unmeasured, d.Headline);
        var minutes = (int)d.Duration.TotalMinutes;
        var shop = d.ShopOrNone;
        // A company value that is whitespace only becomes empty, and the brand line then shows
        // only the fixed title.
        var company = string.IsNullOrWhiteSpace(shop.Company) ? "" : shop.Company.Trim();

        sb.Append("<main class=\"cv-sheet\">");
        sb.Append("<header class=\"cv-top\"><div class=\"cv-brand\">");
        // 상호가 있으면 상호를 앞에 적는다 — 아무것도 적지 않으면 예전 머리말 그대로다.
        if (company.Length > 0) sb.Append("<b>").Append(Esc(company)).Append("</b> ");
        sb.Append("조립 PC 검사 성적서</div>")
          .Append("<div class=\"cv-meta\">등급 <b>").Append(Esc(d.Grade.DisplayName))
          .Append("</b> · 성적서 <b>").Append(Esc(d.CertNo))
          .Append("</b> · ").Append(d.FinishedAt.ToString("yyyy-MM-dd")).Append("</div></header>");
        // The stamp word is a fixed label and is not escaped. The headline can come from the data,
        // so it is.
        sb.Append("<section class=\"cv-verdict\"><div class=\"cv-stamp ").Append(cls).Append("\"><span>")
          .Append(word).Append("</span></div><div class=\"cv-say\"><h1>")
          .Append(Esc(headline)).Append("</h1>");
        // 합격이면 확인한 부품을 문장으로, 그렇지 않으면 찾은 문제를 짧은 목록(최대 세 건)으로 보여 준다.
        if (d.Verdict == Verdict.Passed && need == 0)
        {
            // Only Unmeasured rows are dropped, so Partial parts still appear in the list of parts
            // that were loaded and checked.
            var done = rows.Where(r => r.State != PartState.Unmeasured).Select(r => r.Kind).ToList();
            sb.Append("<p>").Append(Esc(string.Join("·", done)))
              .Append("에 실제로 부하를 걸어 확인했습니다. 잰 값은 아래 「자세한 측정값」(인쇄 시 2쪽부터)에 전부 실려 있습니다.");
            // This count includes Partial rows, matching the unmeasured value computed above.
            if (unmeasured > 0) sb.Append(" 회색 칸 ").Append(unmeasured).Append("개는 이번 검사에서 재지 않았습니다 — 고장이라는 뜻이 아닙니다.");
            sb.Append("</p>");
        }
        else if (d.Findings.Count > 0)
        {
            // Reached when the verdict is not a pass or a part failed. If there are no findings
            // either, nothing appears between the headline and the counts.
            sb.Append("<ul class=\"cv-finds\">");
            // Take(3) caps the list at three findings; the rest appear only in the detailed
            // sections.
            foreach (var fd in d.Findings.Take(3)) sb.Append("<li>").Append(Esc(fd)).Append("</li>");
            sb.Append("</ul>");
        }
        // 카드 수를 그대로 센다.
        sb.Append("<ul class=\"cv-kpi\"><li><b>").Append(rows.Count).Append("</b>개 부품 확인</li>")
          .Append("<li><b>").Append(need).Append("</b>건 확인 필요</li>");
        if (minutes > 0) sb.Append("<li><b>").Append(minutes).Append("</b>분 검사</li>");
        sb.Append("</ul></div></section>");

        // The "n" plus count class picks a grid layout on a 12-column grid. Cards normally span 3
        // columns, four per row. With n5 or n6 every card spans 4, three per row. With n7 the
        // first four fill one row and cards 5–7 span 4 each, filling the second row.
        sb.Append("<section class=\"cv-parts n").Append(rows.Count).Append("\">");
        foreach (var r in rows)
        {
            // Passed, PassedWithGaps and Noted all show as a pass. Anything not listed, such as
            // Unmeasured, falls to the gray "확인 못 함".
            var (tone, word2) = r.State switch
            {
                PartState.Passed or PartState.PassedWithGaps or PartState.Noted => ("pass", "✓ 통과"),
                // 이 부품의 측정 가운데 일부만 읽혔다 — 통과로 세지 않지만 확인 못 함도 아니다.
                PartState.Partial => ("gray", "일부만 확인"),
                PartState.Failed => ("fail", "확인 필요"),
                _ => ("gray", "확인 못 함"),
            };
            // The tone class drives the card border, background, icon colour and state colour.
            // Kind, part name and note are escaped; the icon SVG and the state word are fixed
            // strings.
            sb.Append("<article class=\"cv-card ").Append(tone).Append("\">")
              .Append("<div class=\"cv-icon\">").Append(Icon(r.Kind)).Append("</div>")
              .Append("<div class=\"cv-name\">").Append(Esc(r.Kind)).Append("</div>")
              .Append("<div class=\"cv-model\">").Append(Esc(r.Part)).Append("</div>")
              .Append("<div class=\"cv-state\">").Append(word2).Append("</div>")
              .Append("<div class=\"cv-note\">").Append(Esc(NoteOf(r))).Append("</div></article>");
        }
        sb.Append("</section>");

        sb.Append("<footer class=\"cv-foot\"><div class=\"cv-means\"><h2>이 결과가 뜻하는 것</h2><ul>")
          .Append("<li>초록 「통과」는 그 부품에 실제로 부하를 걸어 오류가 없었다는 뜻입니다.</li>")
          .Append("<li>회색 「확인 못 함」은 고장이 아니라 이번 검사에서 재지 않은 항목입니다.</li>")
          .Append("<li>자세한 측정값은 아래(인쇄 시 2쪽부터)에 하나도 빠짐없이 실려 있습니다.</li>")
          .Append("<li>QR 로 여는 원본은 보관 기간이 지나면 닫힙니다 — 그때는 이 PC 를 사신 곳에 문의해 주십시오.</li></ul></div><div class=\"cv-qr\">");
        // The QR markup goes inside the cv-qr div. If that call leaves an empty .qr element, the
        // CSS rule .cv-qr .qr:empty hides it.
        HtmlReport.ReportQr(sb, d, false);
        sb.Append("</div></footer></main>");
    }

    /// <summary>표제(큰 글씨). 합격이 아니거나 고칠 곳이 남았으면 넘겨받은 표제를 그대로 쓴다.
    /// 합격인데 읽지 못한 항목이 있으면 "검사한 부품은 모두 통과"로 적는다 — 모든 부품 통과로 부르지 않는다.</summary>
    internal static string Headline(Verdict verdict, int need, int unmeasured, string fallback) =>
        verdict != Verdict.Passed || need > 0 ? fallback
        : unmeasured > 0 ? "검사한 부품은 모두 통과했습니다"
        : "모든 부품이 검사를 통과했습니다";

    /// <summary>
    /// OrderBy is stable, so failed rows move to the top and all other rows keep the order
    /// PartVerdicts.Build gave them.
    /// </summary>
    private static int Rank(PartState s) => s == PartState.Failed ? 0 : 2;

    // <summary>
    // 카드의 한 줄. 이유(note)가 있으면 그 첫 줄을 우선한다. 그 밖에는 확인한 항목을 세 개까지 나열한다.
    // </summary>
    private static string NoteOf(PartRow r)
    {
        // An explicit note wins, even when the row also has checked items.
        string note = FirstLine(r.Note);
        if (note.Length > 0) return note;
        // Blank item names are skipped before taking three. For example, ["부하", "", "온도", "오류",
        // "속도"] gives "부하 · 온도 · 오류 확인".
        var items = r.Items.Where(x => !string.IsNullOrWhiteSpace(x)).Take(3).ToList();
        // With no note and no items the card's note div is left empty.
        return items.Count > 0 ? string.Join(" · ", items) + " 확인" : "";
    }

    /// <summary>이유가 줄바꿈으로 이어져 있으면 첫 줄 — 카드의 note에는 여러 줄이 실릴 수 있다.</summary>
    private static string FirstLine(string? note)
    {
        // Trimming first removes any leading line breaks, so a match at index 0 cannot happen and
        // the i > 0 test only sees a real first line.
        string t = (note ?? "").Trim();
        int i = t.IndexOfAny(['\n', '\r']);
        // For example, "팬 속도 낮음\r\n세부" gives "팬 속도 낮음". A note with no line break is returned
        // whole after trimming.
        return i > 0 ? t[..i].Trim() : t;
    }

    /// <summary>
    /// Matching is by exact kind text. "그래픽" and "그래픽카드" share one drawing, and any other kind gets
    /// the generic chip outline.
    /// </summary>
    internal static string Icon(string kind) => kind switch
    {
        "메인보드" => Svg("<rect x=\"8\" y=\"8\" width=\"32\" height=\"32\"/><rect x=\"18\" y=\"14\" width=\"12\" height=\"12\"/><line x1=\"12\" y1=\"12\" x2=\"12\" y2=\"24\"/><line x1=\"16\" y1=\"12\" x2=\"16\" y2=\"24\"/><rect x=\"12\" y=\"30\" width=\"24\" height=\"6\"/>"),
        "메모리" => Svg("<rect x=\"8\" y=\"14\" width=\"32\" height=\"14\"/><rect x=\"14\" y=\"18\" width=\"6\" height=\"6\"/><rect x=\"28\" y=\"18\" width=\"6\" height=\"6\"/><line x1=\"12\" y1=\"28\" x2=\"12\" y2=\"34\"/><line x1=\"18\" y1=\"28\" x2=\"18\" y2=\"34\"/><line x1=\"24\" y1=\"28\" x2=\"24\" y2=\"34\"/><line x1=\"30\" y1=\"28\" x2=\"30\" y2=\"34\"/><line x1=\"36\" y1=\"28\" x2=\"36\" y2=\"34\"/>"),
        "그래픽" or "그래픽카드" => Svg("<rect x=\"6\" y=\"14\" width=\"36\" height=\"20\"/><circle cx=\"24\" cy=\"24\" r=\"6\"/><circle cx=\"24\" cy=\"24\" r=\"2\"/><path d=\"M6 34 L6 40 L12 40\"/>"),
        "저장장치" => Svg("<rect x=\"10\" y=\"12\" width=\"28\" height=\"24\" rx=\"4\"/><line x1=\"14\" y1=\"20\" x2=\"34\" y2=\"20\"/><line x1=\"14\" y1=\"28\" x2=\"34\" y2=\"28\"/><circle cx=\"36\" cy=\"14\" r=\"2\"/>"),
        "전원" => Svg("<rect x=\"8\" y=\"8\" width=\"32\" height=\"32\" rx=\"4\"/><polyline points=\"26,14 18,26 24,26 20,34\"/>"),
        "냉각" => Svg("<circle cx=\"24\" cy=\"24\" r=\"6\"/><line x1=\"24\" y1=\"18\" x2=\"24\" y2=\"10\"/><line x1=\"24\" y1=\"30\" x2=\"24\" y2=\"38\"/><line x1=\"18\" y1=\"24\" x2=\"10\" y2=\"24\"/><line x1=\"30\" y1=\"24\" x2=\"38\" y2=\"24\"/><line x1=\"19\" y1=\"19\" x2=\"13\" y2=\"13\"/><line x1=\"29\" y1=\"29\" x2=\"35\" y2=\"35\"/>"),
        "신경망 가속기" => Svg("<circle cx=\"14\" cy=\"14\" r=\"4\"/><circle cx=\"14\" cy=\"34\" r=\"4\"/><circle cx=\"34\" cy=\"24\" r=\"4\"/><line x1=\"18\" y1=\"14\" x2=\"30\" y2=\"24\"/><line x1=\"18\" y1=\"34\" x2=\"30\" y2=\"24\"/><line x1=\"38\" y1=\"24\" x2=\"44\" y2=\"24\"/>"),
        "전원 상태 전환" => Svg("<path d=\"M32 16 A12 12 0 1 1 16 32 A12 12 0 1 1 32 16\"/><line x1=\"24\" y1=\"8\" x2=\"24\" y2=\"16\"/>"),
        _ => Svg("<rect x=\"16\" y=\"16\" width=\"16\" height=\"16\"/><line x1=\"16\" y1=\"20\" x2=\"12\" y2=\"20\"/><line x1=\"16\" y1=\"28\" x2=\"12\" y2=\"28\"/><line x1=\"32\" y1=\"20\" x2=\"36\" y2=\"20\"/><line x1=\"32\" y1=\"28\" x2=\"36\" y2=\"28\"/><line x1=\"20\" y1=\"16\" x2=\"20\" y2=\"12\"/><line x1=\"28\" y1=\"16\" x2=\"28\" y2=\"12\"/><line x1=\"20\" y1=\"32\" x2=\"20\" y2=\"36\"/><line x1=\"28\" y1=\"32\" x2=\"28\" y2=\"36\"/>"),   // 그 밖의 부품(칩 모양)
    };

    /// <summary>
    /// Each body is drawn in a 48×48 viewBox with stroke="currentColor". The CSS colour of .cv-icon
    /// therefore sets the line colour, which is red on failed cards and gray on gray cards.
    /// </summary>
    private static string Svg(string body) =>
        "<svg viewBox=\"0 0 48 48\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">" + body + "</svg>";

    /// <summary>
    /// A null string is encoded as empty, so optional data fields never throw here.
    /// </summary>
    private static string Esc(string s) => WebUtility.HtmlEncode(s ?? "");
}
