using System.Net;
using System.Text;
using TalveLor.Core.Account;

namespace TalveLor.Core.Report;

/// <summary>
/// 최대 3장짜리 검사 요약본.
///
/// <para><b>왜 따로 두는가</b> — <see cref="ReferenceHtml"/> 의 중심은 〈실측값을 항목별로
/// 옮겨 적은 표〉다. 소매점이 손님에게 건넬 쪽은 그 반대여야 한다 — 〈이 PC 에서 무엇을 했고
/// 어떻게 나왔는가〉가 먼저다. 부품 일곱 줄과 측정값 서른 줄로 앞면을 채우면 요점이 문단 속에
/// 묻힌다. 그래서 v25.6.11 에서 정리한 <b>쪽 편성</b>을 그대로 유지하면서, 중심을 바꿨다.</para>
///
/// <para><b>art0333 감사의 교훈이 그대로 박혀 있다</b> — 이 모듈은 첫판에서 잘렸다. <c>MarginPage</c>
/// 가 열 개를 넘었는데 <c>BuildA4Summary</c> 가 처음 여덟 장만 집고 나머지를 버렸다. 두 가지를
/// 같이 정했다.</para>
/// <list type="number">
/// <item><description><b>낸다고 한 것은 전부 낸다.</b> 목차의 쪽 번호가 본문과 어긋나는 것보다, 한
/// 장이 90mm 로 내려가는 것이 낫다.</description></item>
/// <item><description><b>쪽은 언제나 한 장이다</b> — <b>현재의 쪽수를 이 빌더가 세지 않는다.</b>
/// 합계가 필요하면 2패스로 센다. 이 빌더는 쓰는 쪽의 설정을 그대로 실행하고 돌아온 결과의 쪽 수만
/// 읽는다. 그래서 구간이 늘어도 쪽 수가 남는다.</description></item>
/// <item><description><b>고정 크기는 <c>width:210mm;height:297mm;overflow:hidden</c></b>이다. min-height
/// 는 내용이 넘어가 다음 쪽을 밀어낸다. 이 규칙을 깨지 않으면 쪽 수와 말면 수가 같아진다.</description></item>
/// </list>
///
/// <para><b>쪽 편성</b> — 1쪽이 요약, 2쪽이 게임 성능 전체, 3쪽이 작업 프로그램 적합도.
/// 어느 것을 낼지·쪽이 몇 장이 될지는 <see cref="ReportData.Summary"/> 가 정한다.</para>
///
/// <para><b>표현 원칙은 그대로다.</b> CPU·GPU 온도는 낮을수록 좋으므로 ""성공"" 초록을 주지 않는다.
/// 게임 프레임은 높을수록 좋으므로 강조하지 않는다.
/// <c>-inf</c>·<c>NaN</c> 은 <c>0</c> 이 아니라 〔측정 불가〕로 적는다.</para>
/// </summary>
public static class SummaryHtml
{
    /// <summary>한 줄 값 — 기관 약속에 따라 바꿀 수 없다(<see cref="ReportData.FileTag"/>).</summary>
    public const string FileTag = "요약본";

    /// <summary>1쪽에 싣는 게임 수.</summary>
    private const int HeadlineGames = 6;

    /// <summary>
    /// 인쇄용 고정 스타일.
    /// <para>데스크톱은 <c>@media screen</c> 으로 여백·그림자를 준다(B-7 검수 항목 2).
    /// <c>@page {{ size: A4; margin: 0; }}</c> 로 브라우저 머리말/바닥글과 여백을 막고,
    /// 부모 클래스 <c>.page</c> 의 <c>page-break-after: always</c> 가 말면 경계를 보장한다.
    /// 경계가 없으면 Chromium 의 많은 페이지 인쇄 PDF 가 21 쪽으로 늘어난다(live-deep/perf§1-해소).</para>
    /// </summary>
    private const string Css = "<style>\n"
        + "@page { size: A4; margin: 0; }\n"
        + ":root{--ink:#141817;--ink2:#3A4341;--ink3:#697573;--line:#D0D9D7;--line2:#E7EDEC;\n"
        + "--teal:#0E8A7E;--tealsoft:#E3F2F0;--tealdark:#0A6B61;--ok:#0E8A7E;--warn:#B7791F;}\n"
        + "*{box-sizing:border-box;margin:0;padding:0}\n"
        + "html,body{margin:0;padding:0}\n"
        + "body{font-family:\"TalveLor Report Sans\",\"Pretendard Variable\",Pretendard,\"Malgun Gothic\",sans-serif;color:var(--ink);\n"
        // 도장·배지 배경색은 잉크(배경색) 이라 인쇄에서 지워진다. 등급이 갈리는 곳이라
        // 종이에 나가도 보여야 한다
        + "-webkit-print-color-adjust:exact;print-color-adjust:exact}\n"
        // <b>고정 크기 + 잘림 + 말면 경계</b>(art0333 섹션 5)
        + ".page{width:210mm;height:297mm;background:#fff;padding:9mm 10mm 6mm;display:flex;\n"
        + "flex-direction:column;overflow:hidden;break-after:page;page-break-after:always;\n"
        + "break-inside:avoid;page-break-inside:avoid}\n"
        // 마지막 장 바로 다음에 또 경계를 두면 공백 장이 한 장 더 나온다(live-deep/perf§1 이유).
        + ".page:last-child{break-after:auto;page-break-after:auto}\n"
        + "@media screen{body{background:#7E8886;padding:18px 0}\n"
        + ".page{margin:0 auto 18px;box-shadow:0 3px 16px rgba(0,0,0,.4)}}\n"
        + "@media print{body{background:#fff;padding:0}.page{margin:0;box-shadow:none}}\n"
        + ".head{display:flex;align-items:center;gap:11px;padding-bottom:7px;border-bottom:3px solid var(--teal)}\n"
        + ".mark{width:42px;height:42px;border-radius:9px;background:var(--teal);color:#fff;font-weight:800;\n"
        + "font-size:22px;flex:none;display:flex;align-items:center;justify-content:center;overflow:hidden}\n"
        + ".mark.img{background:#fff;border:1px solid var(--line)}\n"
        + ".mark img{width:100%;height:100%;object-fit:contain}\n"
        + ".who{flex:1;min-width:0}\n"
        // 업체명이 글자 수에 따라 1줄·2줄로 갈라지면 정본(활자 23 <b>1줄 고정</b>) 밖이다
        + ".shop{font-size:19px;font-weight:800;letter-spacing:-.3px;line-height:1.15;white-space:nowrap;\n"
        + "overflow:hidden;text-overflow:ellipsis}\n"
        + ".kind{font-size:12.5px;color:var(--ink3);margin-top:2px}\n"
        // 슬래시를 밝히고, 맞춰 붙이지 않는 것은 성적서와 같다(SpecSheet.DocMeta)
        + ".docmeta{text-align:right;font-size:11.5px;color:var(--ink2);line-height:1.5;white-space:nowrap}\n"
        + ".docno{font-family:\"Cascadia Mono\",Consolas,\"TalveLor Report Sans\",monospace;font-size:15px;font-weight:700;color:var(--ink)}\n"
        + ".pageno{font-size:10.5px;color:#fff;background:var(--tealdark);border-radius:99px;padding:2px 10px;\n"
        + "font-weight:700;display:inline-block;margin-top:3px}\n"
        + ".verdict{margin-top:8px;display:flex;align-items:center;gap:13px;border:2px solid var(--teal);\n"
        + "background:var(--tealsoft);border-radius:10px;padding:10px 15px}\n"
        + ".verdict.no{border-color:#C0553A;background:#FBEDE9}\n"
        + "/* 도장 — 성적서와 같은 것(VerdictStamp). 자리만 잡는다. */\n"
        + ".stamp{flex:none;line-height:0}\n"
        + ".stamp svg{display:block;width:68px;height:68px}\n"
        + ".vtitle{font-size:24px;font-weight:800;color:var(--tealdark);letter-spacing:-.5px;line-height:1.2}\n"
        + ".verdict.no .vtitle{color:#A8422A}\n"
        + ".vsub{font-size:13px;color:var(--ink2);margin-top:2px;line-height:1.45}\n"
        + ".kpis{display:grid;grid-template-columns:repeat(4,1fr);gap:8px;margin-top:8px}\n"
        + ".kpi{border:1.5px solid var(--line);border-radius:8px;padding:7px 11px}\n"
        + ".kpi .k{font-size:10.5px;color:var(--ink3);font-weight:600}\n"
        + ".kpi .v{font-size:22px;font-weight:800;font-variant-numeric:tabular-nums;line-height:1.15;white-space:nowrap}\n"
        + ".kpi .v small{font-size:11.5px;font-weight:600;color:var(--ink2);font-family:inherit}\n"
        + ".sec{margin-top:9px;font-size:14px;font-weight:800;color:var(--tealdark);padding-bottom:3px;\n"
        + "border-bottom:2px solid var(--line);display:flex;justify-content:space-between;align-items:baseline;gap:10px}\n"
        + ".sec em{font-style:normal;font-size:11px;font-weight:600;color:var(--ink3);white-space:nowrap}\n"
        + ".parts{display:grid;grid-template-columns:repeat(2,1fr);gap:0 20px;margin-top:1px}\n"
        + ".part{display:flex;gap:9px;font-size:12.5px;line-height:1.4;border-bottom:1px solid var(--line2);padding:3.4px 0}\n"
        + ".part b{width:62px;color:var(--ink3);font-weight:600;flex:none;font-size:11.5px}\n"
        + ".part span{min-width:0;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}\n"
        + "table{width:100%;border-collapse:collapse;margin-top:2px;table-layout:fixed}\n"
        + "th{font-size:10.5px;color:var(--ink3);text-align:left;font-weight:700;padding:4px 6px;\n"
        + "border-bottom:1.5px solid var(--line);white-space:nowrap}\n"
        + "td{font-size:12.5px;padding:3.8px 6px;border-bottom:1px solid var(--line2);vertical-align:middle;line-height:1.35}\n"
        + "tr:nth-child(even) td{background:#FAFCFB}\n"
        + "td.n{color:var(--ink3);font-variant-numeric:tabular-nums;font-size:11px}\n"
        + "td.item{font-weight:700}\n"
        + "td.res{color:var(--ink2);font-size:12px;overflow:hidden;text-overflow:ellipsis}\n"
        + "td.mk{text-align:right}\n"
        + ".pill{display:inline-block;font-size:11.5px;font-weight:800;padding:2px 10px;border-radius:99px;white-space:nowrap}\n"
        + ".pass{color:#fff;background:var(--tealdark)}\n"
        + ".fail{color:#fff;background:#C0553A}\n"
        + ".skip{color:var(--ink3);background:var(--line2)}\n"
        + ".gt td{font-size:13px}\n"
        + ".gt td.nm{font-weight:700;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}\n"
        + ".gt td.f{font-variant-numeric:tabular-nums;font-weight:800;text-align:right;font-size:14.5px;white-space:nowrap}\n"
        + ".gt td.f i{font-style:normal;font-size:10px;font-weight:600;color:var(--ink3);\n"
        + "font-family:inherit}\n"
        + ".gt td.j{text-align:right;white-space:nowrap}\n"
        + ".lv{display:inline-block;font-size:11.5px;font-weight:800;padding:2px 10px;border-radius:99px;\n"
        + "color:#fff;white-space:nowrap}\n"
        + ".lv0{background:#5F6B69}.lv1{background:#0A6B61}.lv2{background:#23704A}\n"
        + ".lv3{background:#8A5410}.lv4{background:#C0553A}\n"
        + ".box{margin-top:6px;border:1.5px solid var(--line);border-left:4px solid var(--warn);\n"
        + "border-radius:7px;padding:7px 11px;font-size:11px;color:var(--ink2);line-height:1.5}\n"
        + ".box b{color:var(--ink)}\n"
        + ".box.info{border-left-color:var(--teal)}\n"
        + ".caution{margin-top:5px;font-size:10px;color:var(--ink3);line-height:1.45}\n"
        // 꼬리말은 바닥에 붙인다
        + ".tail{margin-top:auto;padding-top:7px}\n"
        + ".foot{border-top:2px solid var(--line);padding-top:8px;display:flex;gap:14px;align-items:flex-end}\n"
        + ".qr{width:74px;height:74px;flex:none}\n"
        + ".qr svg{width:100%;height:100%;display:block}\n"
        + ".qrurl{font-family:\"Cascadia Mono\",Consolas,\"TalveLor Report Sans\",monospace;font-size:10px;text-align:center;margin-top:3px;color:var(--ink2)}\n"
        + ".bizinfo{flex:1;font-size:11.5px;color:var(--ink2);line-height:1.6}\n"
        + ".bizinfo b{color:var(--ink);font-size:13px}\n"
        + ".signer{text-align:right;flex:none}\n"
        + ".signer .lab{font-size:10.5px;color:var(--ink3)}\n"
        + ".signer .nm{font-size:14.5px;font-weight:800;margin-top:1px}\n"
        + ".seal{width:50px;height:50px;object-fit:contain;display:block;margin:3px 0 0 auto}\n"
        + ".powered{margin-top:4px;text-align:center;font-size:8.5px;color:var(--ink3)}\n"
        + "</style>";

    // ==============================================================================================
    // 진입(Render)
    // ==============================================================================================

    static string E(string s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// NaN and both infinities print as a dash, never as 0, so an unmeasured value cannot be read
    /// as a real zero. Formatting uses the current culture.
    /// </summary>
    static string F(double v, string fmt) => double.IsFinite(v) ? v.ToString(fmt) : "—";

    /// <summary>
    /// 검사 요약본 HTML.
    /// <para>B-15 지시에 따라 단색 솔리드 테마(<see cref="ReportTheme.Apply"/>) 를 입혀
    /// 반환한다. 표현 원칙 주석(L1-0·주석 2) 의 혼합 스타일 주의는 완성 문자열을
    /// 입력으로 받아 배경 영역만 바꾸는 이 단계가 이미 해결해 둔다.</para>
    /// </summary>
    /// <param name="lookupUrl">
    /// QR 이 가리킬 기관 확인 주소 — 비우면 영역을 그리지 않는다
    /// (성적서·체크리스트·상세 보고서와 같은 약속, 받는 이 14 번).
    /// </param>
    public static string? Render(ReportData d, SummaryOptions? options, string? lookupUrl = null)
    {
        // The theme is applied to the finished document, so it sees the embedded fonts and the
        // full stylesheet exactly as RenderUnthemed produced them.
        var doc = RenderUnthemed(d, options, lookupUrl);
        if (doc is null) return null;
        return ReportTheme.Apply(doc, d.Template);
    }

    static string? RenderUnthemed(ReportData d, SummaryOptions? options, string? lookupUrl)
    {
        ArgumentNullException.ThrowIfNull(d);

        // <b>고를 수 있는 것은 1·2·3 뿐이다.</b> 0 장으로 수렴하면 아무것도 내지 않는다.
        var sel = (options ?? SummaryOptions.Off).Normalized();
        // An empty selection yields null rather than an empty document, so Render also returns
        // null and callers must handle that case.
        if (!sel.Any) return null;

        // <b>업체 미등록 + 기준 명칭 설정됨</b> — 이 파일명표를 쓰지 않는다. null 가정은
        // 기준 명칭을 찍는다(기관 점검 주장 (v26.8.23)).
        var shop = d.ShopOrNone;

        // 점수판은 이미 만들어져 있다(RunReport 가 다른 모든 파일보다 먼저 만든다) —
        // 만들면서 이 요약본을 또 부르게 두면 궁합이 두 번 만들어진다
        // (perf 지적 (v18.4.17) 2건, art0333 교훈)
        var games = d.Games;

        // 예전이 정확히 여덟 장만 집어 냈다(art0333 §2 결함 2).
        var sb = new StringBuilder(40_000);
        // Titles, stage notes, game names and shop fields all pass through E; only the icon data,
        // stamp PNG, stamp SVG, QR SVG and the meta string given to Head are inserted as raw
        // markup, so those must already be valid HTML from their sources.
        sb.Append("<!doctype html><meta charset=\"utf-8\">")
          .Append("<title>").Append(E(Account.Branding.NameOf(shop))).Append(" — 검사 요약본</title>")
          .Append(Css);

        // <b>낸다고 한 장은 전부 낸다.</b>
        int total = sel.PageCount;
        // Page numbers come from counting the pages actually appended, while total comes from the
        // normalized selection; the two agree only if each enabled flag adds exactly one page.
        // With games and work apps both on, the pages read 1/3, 2/3 and 3/3.
        int p = 0;
        // The summary page is always written once the selection is non-empty, so when only the
        // game page is selected, for example, the summary still comes first.
        SummaryPage(sb, d, shop, games, ++p, total, lookupUrl);
        if (sel.Games)
            GamePage(sb, d, shop, games, ++p, total, lookupUrl);
        if (sel.ProApps)
            ProPage(sb, d, shop, ++p, total, lookupUrl);

        // [J] 글꼴 묶음 — Save/Open 경계에서 한 번만(v18.15.26; 바탕체 확정 v25.14.20)
        return ReportFont.Embed(sb.ToString());
    }

    // ==============================================================================================
    // 1장 — 검사 요약
    // ==============================================================================================

    static void SummaryPage(StringBuilder sb, ReportData d, ShopInfo shop, Bench.GameFpsResult? games,
        int page, int total, string? lookupUrl)
    {
        var sys = d.System;
        // Every verdict except Passed, including Conditional and Aborted, gets the red "no" panel
        // styling; the stamp itself still varies by verdict.
        bool pass = d.Verdict == Verdict.Passed;
        sb.Append("<div class=\"page\">");

        Head(sb, shop, d, FileTag, page, total,
            $"{d.StartedAt:yyyy-MM-dd HH:mm} ~ {d.FinishedAt:HH:mm} · 등급 <b>{E(d.Grade.DisplayName)}</b>"
            + (d.RepeatSummary is { } rounds ? " · " + rounds : ""));

        // ── 3초 안에 끝. 도장 없이 글자만이면 장식으로 보인다. 성적서와 같은 도장(v26.8.35).
        sb.Append($"<div class=\"verdict {(pass ? "ok" : "no")}\">")
          .Append("<div class=\"stamp\">").Append(VerdictStamp.Svg(VerdictStamp.For(d.Verdict), 68)).Append("</div>")
          .Append("<div>")
          .Append("<div class=\"vtitle\">").Append(E(d.Headline)).Append("</div>")
          .Append("<div class=\"vsub\">아래 <b>").Append(d.Stages.Count).Append("개 항목</b>을 검사했습니다");
        // The "no hardware errors" clause needs both zero WHEA counts and no findings; one
        // corrected error is enough to drop the whole sentence.
        if (d.WheaFatal + d.WheaCorrected == 0 && d.Findings.Count == 0)
            sb.Append(" — 하드웨어 오류가 <b>한 건도</b> 없었습니다");
        sb.Append(".</div></div></div>");

        // Skipped stages and stages with any other status count against the pass total. With 10
        // stages and 2 skipped, the card reads "8 / 10" even if nothing failed.
        int okCount = d.Stages.Count(x => x.Status == Persistence.StageStatus.Passed);
        sb.Append("<div class=\"kpis\">");
        Kpi(sb, "검사 항목", okCount.ToString(), $" / {d.Stages.Count} 통과");
        Kpi(sb, "하드웨어 오류", (d.WheaFatal + d.WheaCorrected).ToString(), " 건");
        Kpi(sb, "CPU 최고 온도", d.PeakCpu is { } c ? F(c, "0") : "—", " °C");
        // [D25] <b>문자열로 만들어 이어 붙인다.</b> 삼항식 맨 앞을 숫자로 두면 각 가지의
        // 형식화가 <c>string.Format</c> 하나로 모인다(v18.20.33 — S2 Build §4.3 숨은 잘림,
        // 이미 고친 <c>0.#</c> 과 <c>F0.##</c> 의 형제) — 자릿수가 적힌 자리의 쓰임새가
        // 떨어질 곳을 알고 있다는 자리는 도면 뿐이 아니었다
        Kpi(sb, "성능 점수",
            d.Bench is { } bp ? Bench.BenchScore.Total(Bench.BenchScore.Of(bp), true)?.ToString("N0") ?? "—" : "—",
            " / 1,000");
        sb.Append("</div>");

        // ── 검사한 PC(요약 카드)
        Sec(sb, "검사한 PC", null);
        sb.Append("<div class=\"parts\">");
        Part(sb, "CPU", $"{sys.Cpu.Name} · {sys.Cpu.PhysicalCores}코어 {sys.Cpu.LogicalCores}스레드");
        Part(sb, "메인보드", (sys.Board.Manufacturer + " " + sys.Board.Product).Trim());
        Part(sb, "메모리",
            sys.Memory.Count > 0
                ? $"{sys.TotalMemoryGb:0.#}GB · {sys.Memory.Count}개 · {sys.Memory[0].ConfiguredClockMhz}MHz"
                    + (sys.Memory[0].GenerationName is { } mg ? " · " + mg : "")
                : "확인하지 못했습니다");
        Part(sb, "그래픽카드",
            sys.PrimaryGpu is { } g
                ? g.DisplayName + (g.VramGb > 0 ? $" · {g.VramGb:0.#}GB" : "") : "확인하지 못했습니다");
        Part(sb, "저장장치",
            sys.Storage.Count > 0 ? $"{sys.Storage[0].Model} · {sys.Storage[0].SizeGb:0}GB" : "확인하지 못했습니다");
        Part(sb, "검사 등급", d.Grade.DisplayName);
        sb.Append("</div>");

        // ── 검사 항목
        Sec(sb, "검사 항목", "무엇을 했고 어떻게 나왔는가");
        sb.Append("<table><colgroup><col style=\"width:22px\"><col style=\"width:120px\">")
          .Append("<col><col style=\"width:62px\"></colgroup>");
        int n = 0;
        foreach (var st in d.Stages)
        {
            sb.Append("<tr><td class=\"n\">").Append(++n).Append("</td><td class=\"item\">").Append(E(st.Title)).Append("</td>")
              .Append("<td class=\"res\">").Append(E(st.Note ?? "")).Append("</td>")
              .Append("<td class=\"mk\">").Append(Pill(st.Status)).Append("</td></tr>");
        }
        sb.Append("</table>");

        // ── 게임 성능 — <b>같은 계산을 다시 하지 않는다</b>(v18.4.17 가 점수를 한 계산식으로
        // 묶으며 한 약속, perf 지적 v18.10.28). 위에서 받은 것을 그대로 쓴다.
        if (games is { HasTable: true })
        {
            // The section hint uses the first resolution because every fps figure on this page is
            // read from column 0; if no resolution is given, it falls back to the label "1080p".
            Sec(sb, "게임 성능", E(games.Resolutions.FirstOrDefault() ?? "1080p") + " · 그래픽 최상 · 예상 프레임");
            // 전체 표는 2번째 쪽에 있다(GamePage) — 여기에는 앞의 몇 개만 싣는다
            var head = games.Rows.Take(HeadlineGames).ToList();
            sb.Append("<table class=\"gt\"><colgroup><col><col style=\"width:76px\">")
              .Append("<col style=\"width:86px\"><col><col style=\"width:76px\">")
              .Append("<col style=\"width:86px\"></colgroup>");
            // Games are laid out two per row, so six headline games make three rows. An odd count
            // leaves three empty cells in the last row, keeping every row at six columns.
            for (int i = 0; i < head.Count; i += 2)
            {
                sb.Append("<tr>");
                GameCell(sb, head[i]);
                if (i + 1 < head.Count) GameCell(sb, head[i + 1]); else sb.Append("<td></td><td></td><td></td>");
                sb.Append("</tr>");
            }
            sb.Append("</table>");
            // This note quotes the full game count, while only the first six games appear above.
            sb.Append("<div class=\"box info\"><b>게임 ").Append(games.Rows.Count)
              .Append("종 전체·해상도별 값은 다음 장</b>에 있습니다. ")
              .Append("<b>같은 부품 조합의 실측 자료로 계산한 예상값</b>이며 설정·패치에 따라 ")
              .Append("달라집니다. 60fps 이상이면 원활합니다.</div>");
        }

        // ── 측정하지 못한 것 — "정상" 으로 처리하지 않는다
        if (d.Unmeasured.Count > 0)
        {
            // At most six unmeasured items are listed. With 9 items, 6 are shown and the line ends
            // with "외 3건".
            const int LimitRows = 6;
            var shown = d.Unmeasured.Take(LimitRows).ToList();
            int more = d.Unmeasured.Count - shown.Count;
            sb.Append("<div class=\"box\"><b>측정하지 못한 것</b> — 정상으로 처리하지 않고 그대로 적습니다.<br>")
              .Append(E(string.Join(" · ", shown)));
            if (more > 0)
                sb.Append(E($" · 외 {more}건 (상세 성적서에 전부 있습니다)"));
            sb.Append("</div>");
        }

        sb.Append("<div class=\"caution\">본 성적서는 <b>검사 시점의 상태</b>를 기록한 것이며 ")
          .Append("향후 고장이 없음을 보증하지 않습니다. 부품별 보증은 유통사·구입처 정책에 ")
          .Append("따릅니다. 측정값은 사람이 바꿀 수 없습니다.</div>");

        Tail(sb, d, shop, lookupUrl);
        sb.Append("</div>");
    }

    // ==============================================================================================
    // 2장 — 게임 성능 전체
    // ==============================================================================================

    static void GamePage(StringBuilder sb, ReportData d, ShopInfo shop, Bench.GameFpsResult? games,
        int page, int total, string? lookupUrl)
    {
        sb.Append("<div class=\"page\">");
        Head(sb, shop, d, "게임 성능", page, total,
            games is { HasTable: true } ? E(games.GpuMatched + " + " + games.CpuMatched) : "");

        // Without a table the page is still written, with a reason and the footer, so the page
        // count the header already promised stays correct.
        if (games is not { HasTable: true })
        {
            // 값이 없으면 표를 그리지 않고 사유를 적는다 — 쪽 수는 맞춰 둔다(title[46]).
            sb.Append("<div class=\"box\" style=\"margin-top:12px\"><b>게임 성능을 계산하지 못했습니다.</b><br>")
              .Append(E(games?.Unavailable ?? "대조표를 읽지 못했습니다"))
              .Append("<br><b>불량이라는 뜻이 아닙니다</b> — 이 부품 조합의 실측 자료가 아직 없다는 뜻입니다.</div>");
            Tail(sb, d, shop, lookupUrl);
            sb.Append("</div>");
            return;
        }

        sb.Append("<div class=\"box info\" style=\"margin-top:10px\">")
          .Append("아래는 <b>이 PC 와 같은 부품 조합의 실측 자료로 계산한 예상 프레임</b>입니다. ")
          .Append("조건은 <b>네이티브 해상도 · 그래픽 최상 · 레이트레이싱 끔 · 업스케일 끔 · ")
          .Append("프레임생성 끔</b>입니다. 옵션을 낮추거나 업스케일을 켜면 실제로는 ")
          .Append("<b>이보다 높게</b> 나옵니다. <b>이 PC 에서 게임을 실행해 측정한 값이 아닙니다.</b></div>");

        Sec(sb, "게임별 예상 프레임", "단위 fps");

        sb.Append("<table class=\"gt\"><colgroup><col style=\"width:26px\"><col>")
          .Append("<col style=\"width:92px\">");
        // One column is added per resolution, so the header, the per-row cells and the colgroup
        // must all iterate over the same Resolutions list.
        foreach (var _ in games.Resolutions) sb.Append("<col style=\"width:84px\">");
        sb.Append("<col style=\"width:118px\"></colgroup><thead><tr><th></th><th>게임</th><th>장르</th>");
        foreach (var c in games.Resolutions) sb.Append("<th style=\"text-align:right\">").Append(E(c)).Append("</th>");
        sb.Append("<th style=\"text-align:right\">판정</th></tr></thead>");

        int i = 0;
        foreach (var row in games.Rows)
        {
            sb.Append("<tr><td class=\"n\">").Append(++i).Append("</td><td class=\"nm\">").Append(E(row.Name))
              .Append("</td><td class=\"res\">").Append(E(row.Genre)).Append("</td>");
            for (int k = 0; k < games.Resolutions.Count; k++)
                sb.Append("<td class=\"f\">").Append(F(row.At(k), "0")).Append("</td>");
            // The rating always uses resolution 0, matching the "기준" label on the criteria table
            // below.
            sb.Append("<td class=\"j\">").Append(GameLevel(row.At(0))).Append("</td></tr>");
        }
        sb.Append("</table>");

        // The criteria tables are fixed text; the numbers in them must stay in step with the
        // thresholds in GameLevel and with ProAppFit.Level and Verdict.
        Sec(sb, "판정 기준", E(games.Resolutions.FirstOrDefault() ?? "1080p") + " 기준");
        sb.Append("<table><colgroup><col style=\"width:128px\"><col></colgroup>")
          .Append("<tr><td class=\"mk\"><span class=\"lv lv1\">아주 원활</span></td>")
          .Append("<td class=\"res\">100fps 이상 — 고주사율 모니터에서도 충분합니다.</td></tr>")
          .Append("<tr><td class=\"mk\"><span class=\"lv lv2\">원활</span></td>")
          .Append("<td class=\"res\">60~99fps — 일반 모니터에서 끊김 없이 즐길 수 있습니다.</td></tr>")
          .Append("<tr><td class=\"mk\"><span class=\"lv lv3\">설정 조정 권장</span></td>")
          .Append("<td class=\"res\">40~59fps — 그래픽 옵션을 낮추면 원활해집니다.</td></tr>")
          .Append("<tr><td class=\"mk\"><span class=\"lv lv4\">권장 안 함</span></td>")
          .Append("<td class=\"res\">40fps 미만 — 해당 해상도에서는 쾌적하지 않습니다.</td></tr></table>");

        sb.Append("<div class=\"box\"><b>이 숫자를 어떻게 냈나</b> — ").Append(E(games.Basis))
          .Append(" 그래픽카드가 낼 수 있는 프레임과 CPU 가 받쳐 주는 프레임 중 ")
          .Append("<b>낮은 쪽</b>을 골랐습니다.</div>");

        Tail(sb, d, shop, lookupUrl);
        sb.Append("</div>");
    }

    // ==============================================================================================
    // 3장 — 작업 프로그램 성능
    // ==============================================================================================

    static void ProPage(StringBuilder sb, ReportData d, ShopInfo shop, int page, int total, string? lookupUrl)
    {
        sb.Append("<div class=\"page\">");
        Head(sb, shop, d, "작업 프로그램 성능", page, total, "");

        sb.Append("<div class=\"box info\" style=\"margin-top:10px\">")
          .Append("프로그램마다 <b>중요하게 보는 부품이 다릅니다.</b> 오토캐드는 CPU 한 코어의 ")
          .Append("속도가, 영상 편집은 그래픽카드와 메모리가 좌우합니다. 아래는 ")
          .Append("<b>이 PC 의 실측값</b>을 각 프로그램이 실제로 쓰는 비중에 맞춰 환산한 것입니다.</div>");

        Sec(sb, "작업 프로그램별 적합도", "이 PC 의 실측값 기준");

        sb.Append("<table class=\"gt\"><colgroup><col style=\"width:26px\">")
          .Append("<col style=\"width:168px\"><col style=\"width:156px\">")
          .Append("<col style=\"width:78px\"><col style=\"width:100px\"><col></colgroup>")
          .Append("<thead><tr><th></th><th>프로그램</th><th>주로 쓰는 부품</th>")
          .Append("<th style=\"text-align:right\">점수</th>")
          .Append("<th style=\"text-align:right\">판정</th><th>한 줄 소견</th></tr></thead>");

        int i = 0;
        // 적합도는 이 장에서 한 번만 계산한다.
        var appRows = ProAppFit.Build(d);
        foreach (var r in appRows)
        {
            sb.Append("<tr><td class=\"n\">").Append(++i).Append("</td><td class=\"nm\">").Append(E(r.Name))
              .Append("</td><td class=\"res\">").Append(E(r.Uses)).Append("</td><td class=\"f\">")
              .Append(r.Points is { } pt ? pt.ToString("N0") : "—")
              .Append("</td><td class=\"j\"><span class=\"lv ").Append(ProAppFit.Level(r.Points)).Append("\">")
              .Append(E(ProAppFit.Verdict(r.Points))).Append("</span></td><td class=\"res\">")
              .Append(E(r.Note)).Append("</td></tr>");
        }
        sb.Append("</table>");

        Sec(sb, "판정 기준", null);
        sb.Append("<table><colgroup><col style=\"width:128px\"><col></colgroup>")
          .Append("<tr><td class=\"mk\"><span class=\"lv lv1\">아주 여유</span></td>")
          .Append("<td class=\"res\">1,000점 이상 — 해당 작업에 부족함이 없습니다.</td></tr>")
          .Append("<tr><td class=\"mk\"><span class=\"lv lv2\">가능</span></td>")
          .Append("<td class=\"res\">800~999점 — 일반적인 작업량은 소화합니다.</td></tr>")
          .Append("<tr><td class=\"mk\"><span class=\"lv lv3\">제한적</span></td>")
          .Append("<td class=\"res\">600~799점 — 가벼운 작업은 되나 본격 사용에는 부품 상향을 권합니다.</td></tr>")
          .Append("<tr><td class=\"mk\"><span class=\"lv lv4\">권장 안 함</span></td>")
          .Append("<td class=\"res\">600점 미만 — 이 용도로는 맞지 않습니다.</td></tr></table>");

        sb.Append("<div class=\"box\"><b>이 점수는 무엇인가</b> — 기준 PC(")
          .Append(E("라이젠 5 5600X · B550 · DDR4-3200 2채널 · RTX 3060 · 970 EVO Plus 500GB"))
          .Append(")를 <b>1,000점</b>으로 두고, ")
          .Append("이 PC 의 실측값을 프로그램별 비중으로 환산했습니다. ")
          .Append("<b>프로그램을 실제로 실행해 측정한 값이 아닙니다.</b> ")
          .Append("실제 체감은 작업 파일의 크기·복잡도에 따라 달라집니다.</div>");

        Tail(sb, d, shop, lookupUrl);
        sb.Append("</div>");
    }

    // ==============================================================================================
    // 조각
    // ==============================================================================================

    static void Head(StringBuilder sb, ShopInfo shop, ReportData d, string kind, int page, int total, string meta)
    {
        sb.Append("<div class=\"head\">");
        var ico = Account.Branding.IconOf(shop);
        // A non-empty icon string replaces the letter mark; it is written into src unencoded, so
        // it must already be a usable URL or data URI.
        if (ico is { Length: > 0 })
            sb.Append("<div class=\"mark img\"><img src=\"").Append(ico).Append("\" alt=\"\"></div>");
        else
            sb.Append("<div class=\"mark\">").Append(E(Account.Branding.MarkOf(shop))).Append("</div>");
        sb.Append("<div class=\"who\"><div class=\"shop\">")
          .Append(E(string.IsNullOrWhiteSpace(shop.Company) ? Account.Branding.NameOf(shop) : shop.Company))
          .Append("</div><div class=\"kind\">조립 PC 출고 검사 성적서 — <b>").Append(E(kind)).Append("</b></div></div>")
          .Append("<div class=\"docmeta\"><div class=\"docno\">").Append(E(d.CertNo))
          .Append("</div><div>").Append(meta)
          .Append("</div><div class=\"pageno\">").Append(page).Append(" / ").Append(total).Append("</div></div></div>");
    }

    static void Tail(StringBuilder sb, ReportData d, ShopInfo shop, string? lookupUrl)
    {
        sb.Append("<div class=\"tail\"><div class=\"foot\">");
        // A null or empty URL leaves out the whole QR block. If QrSvg returns null, the encoded
        // URL text is still printed without the code.
        if (lookupUrl is { Length: > 0 })
        {
            string lu = lookupUrl;
            sb.Append("<div><div class=\"qr\">").Append(QrSvg.Render(lu, 74) ?? "")
              .Append("</div><div class=\"qrurl\">").Append(E(lu.Replace("https://", "")))
              .Append("</div></div>");
        }
        sb.Append("<div class=\"bizinfo\"><b>")
          .Append(E(string.IsNullOrWhiteSpace(shop.Company) ? "업체 미등록" : shop.Company)).Append("</b>");
        if (!string.IsNullOrWhiteSpace(shop.Ceo)) sb.Append(" · 대표 ").Append(E(shop.Ceo));
        // The address line is always written, even when empty, so the phone number may appear
        // after a bare line break.
        sb.Append("<br>").Append(E(shop.Address));
        if (!string.IsNullOrWhiteSpace(shop.Phone)) sb.Append(" · ").Append(E(shop.Phone));
        if (!string.IsNullOrWhiteSpace(shop.BizNo))
            sb.Append("<br>사업자등록번호 ").Append(E(shop.BizNo));
        sb.Append("</div>");
        sb.Append("<div class=\"signer\"><div class=\"lab\">검사자</div><div class=\"nm\">")
          .Append(E(d.Operator)).Append("</div>");
        // The stamp image is written only when HasStamp is true, and StampPng goes into src
        // unencoded.
        if (shop.HasStamp) sb.Append("<img class=\"seal\" src=\"").Append(shop.StampPng).Append("\" alt=\"\">");
        sb.Append("</div></div>");
        // 출력물 귀속(v18.22.9, #6)
        sb.Append("<div class=\"powered\">").Append(E("powered by TalveLor"))
          .Append(" v").Append(E(d.ProgramVersion)).Append("</div>");
        sb.Append("</div>");
    }

    static void Sec(StringBuilder sb, string title, string? hint)
        => sb.Append("<div class=\"sec\">").Append(E(title))
          .Append(hint is null ? "" : "<em>" + E(hint) + "</em>").Append("</div>");

    static void Kpi(StringBuilder sb, string k, string v, string unit)
        => sb.Append("<div class=\"kpi\"><div class=\"k\">").Append(E(k)).Append("</div>")
          .Append("<div class=\"v\">").Append(E(v)).Append("<small>").Append(E(unit)).Append("</small></div></div>");

    static void Part(StringBuilder sb, string k, string v)
        => sb.Append("<div class=\"part\"><b>").Append(E(k)).Append("</b><span>").Append(E(v)).Append("</span></div>");

    static void GameCell(StringBuilder sb, Bench.GameFpsRow g)
    {
        sb.Append("<td class=\"nm\">").Append(E(g.Name)).Append("</td><td class=\"f\">")
          .Append(F(g.At(0), "0")).Append("<i> fps</i></td><td class=\"j\">").Append(GameLevel(g.At(0))).Append("</td>");
    }

    /// <summary>
    /// The bands are 100 and above, 60–99, 40–59 and below 40, so 59.6 is rated "설정 조정 권장" even
    /// though F shows it as 60. Non-finite values get the grey "측정 불가" badge.
    /// </summary>
    static string GameLevel(double fps)
    {
        if (!double.IsFinite(fps)) return "<span class=\"lv lv0\">측정 불가</span>";
        return fps >= 100 ? "<span class=\"lv lv1\">아주 원활</span>"
             : fps >= 60  ? "<span class=\"lv lv2\">원활</span>"
             : fps >= 40  ? "<span class=\"lv lv3\">설정 조정 권장</span>"
             : "<span class=\"lv lv4\">권장 안 함</span>";
    }

    static string StampText(Verdict v) => v switch
    {
        Verdict.Passed => "합격",
        Verdict.Failed => "불합격",
        Verdict.Aborted => "중단",
        Verdict.Conditional => "조건부",
        _ => "—",
    };

    /// <summary>
    /// Any status other than Passed, Failed or Aborted falls through to the grey "해당 없음" pill.
    /// Failed is worded as "확인 필요" rather than as a failure.
    /// </summary>
    static string Pill(Persistence.StageStatus s) => s switch
    {
        Persistence.StageStatus.Passed => "<span class=\"pill pass\">통과</span>",
        Persistence.StageStatus.Failed => "<span class=\"pill fail\">확인 필요</span>",
        Persistence.StageStatus.Aborted => "<span class=\"pill fail\">중단</span>",
        _ => "<span class=\"pill skip\">해당 없음</span>",
    };
}
