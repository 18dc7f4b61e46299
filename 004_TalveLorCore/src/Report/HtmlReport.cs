/*
 * Holds constants for building the inspection-report HTML page. CheckInfoUrl is the start of the
 * address that the visit QR points to, and SectionEnd is the shared tail that closes a section.
 * Css is the single stylesheet that styles the whole page. Because SectionEnd closes a div and
 * then its section, markup must open the section first and then its inner div, with no other
 * element left open between them. Colour, font and theme tokens sit in :root, so other rules
 * change colour by reading those variables rather than repeating hex values.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Web;

namespace TalveLor.Core.Report;

/// <summary>
/// 성적서 HTML 생성.
/// </summary>
public static partial class HtmlReport
{
    /// <summary>검사 방문 QR 의 목적지 — 검사업체 공개 페이지를 가리킨다.</summary>
    public const string CheckInfoUrl = "https://checkinfo.example/check/";

    /// <summary>절 본문과 절을 함께 닫는 꼬리.</summary>
    internal const string SectionEnd = "</div></section>";

    internal const string Css = """
        /* 🔴 토큰(2026-09-29 개편). 글자에 쓰는 색은 흰 바탕·옅은 바탕 모두 4.5:1 이상이다.
           --ink3 는 원래 #A9A49B(2.2~2.5:1)였다 — 표 머리·보조 줄이 흐려서 안 읽혔다.
           *-ink 는 같은 계열의 <b>글자용</b> 짙은 판이다. 알약 바탕(--oks 등) 위에서도 5:1 이상.
           --ac-ink 는 업체 강조색이 오면 TemplateCss 가 그 색에서 다시 계산한다. */
        :root{--bg:#FAF9F7;--sf:#fff;--sf2:#F3F1ED;--ink:#1F1E1C;--ink2:#504C46;--ink3:#6F6A62;
        --bd:#E7E4DE;--bd2:#D6D2CA;--ac:#0E8A7E;--ac-ink:#0B6F66;--acs:#E4F4F1;
        --ok:#2E9E6B;--ok-ink:#1B6B45;--oks:#E6F4EC;--wn:#D98A2B;--wn-ink:#8A5410;--wns:#FBF0DF;
        --er:#D64C4C;--er-ink:#A32020;--ers:#FAE9E9;
        --f-sans:"TalveLor Report Sans",Pretendard,"Pretendard Variable","Malgun Gothic","Apple SD Gothic Neo","Noto Sans KR",system-ui,sans-serif;
        --f-mono:"Cascadia Mono",Consolas,"SFMono-Regular",Menlo,"TalveLor Report Sans","Malgun Gothic",monospace}
        *{box-sizing:border-box;margin:0;padding:0}
        body{background:var(--bg);color:var(--ink);font-family:var(--f-sans);
        font-size:15px;line-height:1.65;word-break:keep-all;padding:24px 18px 64px}
        .doc{max-width:1000px;margin:0 auto;display:flex;flex-direction:column;gap:18px}
        .head{background:var(--sf);border:1px solid var(--bd);border-radius:12px;overflow:hidden}
        .headtop{display:flex;flex-wrap:wrap;gap:22px;justify-content:space-between;padding:22px 24px 18px}
        .headtop>div:first-child{flex:1 1 340px;min-width:0}
        .brand{display:flex;align-items:center;gap:9px;font-weight:800;font-size:16px}
        .brand .dot{width:25px;height:25px;border-radius:7px;background:var(--ac-ink);color:#fff;
        display:grid;place-items:center;font-size:13px}
        h1{font-size:27px;font-weight:800;letter-spacing:-.02em;margin:12px 0 5px}
        .sub{color:var(--ink2);font-size:13px}
        /* 절 안의 작은 제목 — 표가 여러 개일 때 무엇의 표인지 알려 준다 */
        .sub2{margin:16px 0 6px;font-size:13px;font-weight:700;color:var(--ink2)}
        .qrbox{border:1px solid var(--bd2);border-radius:10px;padding:14px 16px;text-align:center;
        font-size:12px;color:var(--ink3);line-height:1.5}
        .qrbox b{color:var(--ink);font-size:12.5px}
        /* 우측 상단 QR — 검사업체 공개 페이지로 간다 */
        .qr{flex:none;text-align:center;max-width:150px}
        .qrimg{border:1px solid var(--bd);border-radius:10px;padding:7px;background:#fff;line-height:0}
        .qrimg svg{display:block;width:104px;height:104px}
        .qrcap{font-size:12px;color:var(--ink2);margin-top:6px;line-height:1.5;font-weight:600}
        .qrcap .mono{font-size:12px;color:var(--ink3);font-weight:400;word-break:break-all}
        .qrlink{font-size:12px;color:var(--ink3);margin-top:7px;padding-top:6px;
        border-top:1px solid var(--bd);line-height:1.5}
        .qrlink b{color:var(--ink2)}

        /* 00 부품별 검사 결과 */
        table.parts td{vertical-align:top}
        /* 결과별 알약 색. 🔴 <b>색만으로 전달하지 않는다</b> — 결과 칸에 글자가 함께 있다.
           인쇄(흑백)에서도 결과 칸을 읽으면 알 수 있다. */
        /* 🔴 글씨는 <b>짙은 쪽</b>을 쓴다. 상태 알약에 쓰는 --ok(#2E9E6B) 를 그대로 얹으면
           연녹 바탕에서 2.98:1 밖에 안 나온다(기준 4.5:1). 배경은 그대로, 글씨만 낮췄다. */
        .chip.ok{background:var(--oks);border-color:var(--ok);color:var(--ok-ink)}
        .chip.bad{background:var(--ers);border-color:var(--er);color:var(--er-ink)}
        .chip.mid{background:var(--wns);border-color:var(--wn);color:var(--wn-ink)}
        /* 줄 왼쪽에 결과 띠 — 표를 훑을 때 눈이 먼저 걸린다 */
        table.parts tr.pv-ok td.part{box-shadow:inset 3px 0 0 var(--ok)}
        table.parts tr.pv-bad td.part{box-shadow:inset 3px 0 0 var(--er)}
        table.parts tr.pv-mid td.part{box-shadow:inset 3px 0 0 var(--wn)}
        .pico{display:inline-block;width:20px;height:20px;vertical-align:-4px;margin-right:7px;color:var(--ac)}
        .pico svg{display:block;width:100%;height:100%}
        table.parts tr.pv-bad .pico{color:var(--er)}
        table.parts tr.pv-mid .pico{color:var(--wn)}
        table.parts tr.pv-neutral .pico{color:var(--ink3)}
        .chip{display:inline-block;background:var(--sf2);border:1px solid var(--bd);
        border-radius:999px;padding:2px 9px;margin:0 5px 5px 0;font-size:12px;
        color:var(--ink2);white-space:nowrap}
        @media print{.chip{white-space:normal}}
        /* 🔴 <b>인쇄에서 마지막 줄이 외톨이가 되지 않게</b>(2026-08-17).
         *    본문 폭 192mm ≈ 726px 에 <c>minmax(185px,1fr)</c> 이면 <b>3열</b>이라,
         *    KPI 가 7개면 3+3+<b>1</b> 로 마지막 칸 하나가 오른쪽 2/3 를 비운다.
         *    하필 그 칸이 「파워 용량 근거로 쓰지 마십시오」를 이고 있는 칸이다.
         *    4열로 고정하면 7개가 4+3 이 되어 외톨이가 없다. */
        @media print{.kpis{grid-template-columns:repeat(4,1fr)}}
        /* 슬롯 온도처럼 긴 부제가 공백 없이 오면 칸 밖으로 삐져나간다 —
           body 가 word-break:keep-all 이라 여기서 풀어 준다 */
        .kpi .s{overflow-wrap:anywhere}

        /* 01 구성 진단도 */
        .diag{background:var(--sf);border:1px solid var(--bd);border-radius:10px;padding:8px;
        overflow-x:auto}
        .diag svg{display:block;min-width:560px}
        .diagcaveat{margin:9px 0 0;font-size:12px;line-height:1.75;color:var(--ink2)}
        .diaglegend{width:100%;border-collapse:collapse;font-size:12.5px;margin-top:8px}
        .diaglegend th{font-size:12px;color:var(--ink2);text-align:left;padding:5px 8px;border-bottom:1px solid var(--bd)}
        .diaglegend td{padding:5px 8px;border-bottom:1px solid var(--bd);vertical-align:top}
        .diaglegend td.part{font-weight:700;white-space:nowrap}
        .diaglegend tr.warn td{color:var(--er-ink)}
        .dnum{display:inline-block;width:20px;height:20px;border-radius:50%;background:var(--ink);color:#fff;font:700 12px/20px var(--f-sans);font-variant-numeric:tabular-nums;text-align:center}
        .diagnotes{display:flex;flex-direction:column;gap:7px;margin-top:11px}
        .dn{font-size:12.5px;line-height:1.65;color:var(--ink2);background:var(--sf2);
        border-left:3px solid var(--bd2);border-radius:0 7px 7px 0;padding:9px 13px}
        .dn.ok{background:var(--oks);border-left-color:var(--ok)}
        .dn.warn{background:var(--wns);border-left-color:var(--wn)}
        .dn.bad{background:var(--ers);border-left-color:var(--er)}
        .dn b{color:var(--ink)}

        /* 02 부품 명세 — 고유 식별자·장르 같은 부가 한 줄 */
        .uid{font-size:12px;color:var(--ink3);margin-top:2px;font-variant-numeric:tabular-nums}

        /* 03 검사 항목 — 안 한 것은 접어서 뒤에 */
        .subh{font-size:12px;font-weight:700;letter-spacing:.03em;color:var(--ink2);
        text-transform:uppercase;margin:18px 0 7px}
        details.nc{margin-top:14px;border-top:1px solid var(--bd);padding-top:11px}
        details.nc summary{font-size:12.5px;color:var(--ink2);cursor:pointer;font-weight:600}
        details.nc[open] summary{margin-bottom:10px}

        /* 05 체감 성능 */
        table.fps td.num,table.fps th.num,td.num,th.num{text-align:right;
        font-variant-numeric:tabular-nums}
        /* 1080p 가 1080P 로 바뀌면 안 된다 — 해상도 표기다 */
        table.fps th{text-transform:none}
        table.fps td.num{font-weight:700;font-size:14px}

        /* 06 판정 근거 */
        .grounds{display:grid;gap:10px;grid-template-columns:repeat(auto-fit,minmax(190px,1fr));
        margin-top:13px}
        .gr{background:var(--sf2);border:1px solid var(--bd);border-radius:10px;padding:12px 14px}
        .gr.ok{background:var(--oks);border-color:var(--ok)}
        .gr.warn{background:var(--wns);border-color:var(--wn)}
        .gr.bad{background:var(--ers);border-color:var(--er)}
        .gk{font-size:12px;letter-spacing:.03em;text-transform:uppercase;color:var(--ink2);
        font-weight:700}
        .gv{font-size:17px;font-weight:800;margin:3px 0 4px}
        .gw{font-size:12px;color:var(--ink2);line-height:1.6}

        /* 값이 없는 절 — 없는 것을 만들어 채우지 않는다 */
        .empty{font-size:13px;color:var(--ink2);background:var(--sf2);border:1px dashed var(--bd2);
        border-radius:10px;padding:16px 18px;line-height:1.75}
        .empty b{color:var(--ink)}

        /* 푸터 무결성 해시 */
        .hash{font-family:var(--f-mono);font-size:12px;color:var(--ink3);
        letter-spacing:.04em}
        .meta{display:flex;flex-wrap:wrap;gap:1px;border-top:1px solid var(--bd);background:var(--bd)}
        .meta>div{flex:1 1 128px;padding:11px 18px;background:var(--sf2)}
        .mk{font-size:12px;letter-spacing:.03em;text-transform:uppercase;color:var(--ink3);font-weight:600}
        .mv{font-size:14px;font-weight:600;margin-top:2px;font-variant-numeric:tabular-nums}
        .mono,.mv.mono{font-family:var(--f-mono);font-size:13px}
        .verdict{display:flex;flex-wrap:wrap;align-items:center;gap:18px;background:var(--sf);
        border:1px solid var(--ac);border-left:6px solid var(--ac);border-radius:12px;padding:18px 22px}
        /* 사각 로고 1번 — 판정 띠 <b>오른쪽 끝</b>. 판정 문구 길이와 무관하게
           자리가 고정되도록 <c>margin-left:auto</c> 로 밀어 붙인다.
           ⚠️ <c>flex-shrink:0</c> — 안 주면 문구가 길 때 로고가 짜부라진다. */
        .verdict .vlogo{margin-left:auto;flex:0 0 auto;
        width:60px;height:60px;object-fit:contain;display:block}
        .verdict.bad{border-color:var(--er);border-left-color:var(--er)}
        .verdict.mid{border-color:var(--wn);border-left-color:var(--wn)}
        /* 도장 — 모양·색·글자는 전부 VerdictStamp 가 SVG 로 그린다.
           여기서는 <b>자리만</b> 잡는다. 색을 여기서 덧칠하면 세 판이 또 어긋난다. */
        .stamp{flex:none;line-height:0}
        .stamp svg{display:block;width:100px;height:100px}
        .vbody{flex:1 1 320px;min-width:0}
        .vbody h2{font-size:21px;font-weight:800;letter-spacing:-.015em;margin-bottom:4px}
        .vbody p{color:var(--ink2);font-size:14px}
        .finds{margin:6px 0 0 18px;color:var(--er-ink);font-size:13.5px;display:flex;flex-direction:column;gap:3px}
        .kpis{display:grid;gap:11px;grid-template-columns:repeat(auto-fit,minmax(185px,1fr))}
        .kpi{background:var(--sf);border:1px solid var(--bd);border-radius:12px;padding:15px 17px;
        box-shadow:inset 0 3px 0 var(--bd)}
        .kpi.good{box-shadow:inset 0 3px 0 var(--ok)}.kpi.bad{box-shadow:inset 0 3px 0 var(--er)}
        .kpi .k{font-size:12px;color:var(--ink2)}
        .kpi .v{font-size:29px;font-weight:800;line-height:1.15;margin-top:5px;
        font-variant-numeric:tabular-nums;letter-spacing:-.02em}
        .kpi .v small{font-size:14px;font-weight:600;color:var(--ink2)}
        .kpi .s{font-size:12.5px;color:var(--ink2);margin-top:2px}
        .kpi.good .v{color:var(--ok)}.kpi.bad .v{color:var(--er)}
        section{background:var(--sf);border:1px solid var(--bd);border-radius:12px;overflow:hidden}
        .sh{display:flex;align-items:baseline;gap:9px;flex-wrap:wrap;padding:15px 22px;
        border-bottom:1px solid var(--bd)}
        .sn{font-size:12px;font-weight:700;line-height:1;color:var(--ac-ink);background:var(--acs);
        border-radius:6px;padding:4px 7px;font-variant-numeric:tabular-nums;align-self:center}
        .sh h3{font-size:17px;font-weight:700;letter-spacing:-.015em}
        .hint{font-size:12px;color:var(--ink3);margin-left:auto}
        .sb{padding:18px 22px 22px}
        .chk{display:grid;grid-template-columns:28px 1fr auto;gap:13px;align-items:start;
        padding:12px 0;border-bottom:1px solid var(--bd)}
        .chk:last-child{border-bottom:none}
        .chk .no{font-size:12px;font-weight:600;color:var(--ink3);padding-top:3px;font-variant-numeric:tabular-nums}
        .nm{font-weight:600;font-size:14.5px}
        .ds{font-size:12.5px;color:var(--ink2);margin-top:2px}
        .pill{display:inline-block;border-radius:999px;padding:3px 10px;font-size:12px;font-weight:600;
        white-space:nowrap}
        /* 🔴 글씨는 .chip 과 같은 <b>짙은 판</b>(2026-09-05 성적서 개편 1단계). --ok 를 그대로 얹으면
           연녹 바탕에서 2.98:1 — 기준 4.5:1 미달이었다. 두 계열이 다른 색을 쓰던 것도 하나로. */
        .pill.pass{background:var(--oks);color:var(--ok-ink)}
        .pill.fail{background:var(--ers);color:var(--er-ink)}
        .pill.neutral{background:var(--sf2);color:var(--ink2)}
        .pill.warn{background:var(--wns);color:var(--wn-ink)}
        .legend{display:flex;flex-wrap:wrap;gap:15px;font-size:12.5px;color:var(--ink2);margin-bottom:11px}
        .legend span{display:inline-flex;align-items:center;gap:6px}
        .legend i{width:12px;height:3px;border-radius:2px;display:inline-block}
        /* 시계열 그래프 범례 — 선의 축소판(색 + 무늬). 색만으로 가르지 않는다 */
        .legend svg.lgi{width:18px;height:8px;flex:0 0 18px}
        .legend i.cpu{background:#008B7C}.legend i.gpu{background:#9A6B1F}
        .legend i.dash{height:0;border-top:2px dashed var(--ink3)}
        .chart{width:100%;overflow-x:auto}
        .chart svg{display:block;max-width:100%;height:auto}
        .ax{font-size:10.5px;fill:var(--ink3)}
        /* TalveLor 점수 */
        .scorebox{display:flex;flex-wrap:wrap;gap:18px;align-items:center;
        background:var(--sf2);border-radius:14px;padding:16px 20px;margin:12px 0}
        .scoretotal .k{font-size:12px;letter-spacing:.06em;color:var(--ink3);font-weight:600}
        .scoretotal .v{font-size:34px;font-weight:800;line-height:1.1;color:var(--ink);
        font-variant-numeric:tabular-nums}
        .scoretotal .s{font-size:12px;color:var(--ink2)}
        .scoreparts{display:flex;gap:16px;flex-wrap:wrap}
        .sp{text-align:center;min-width:64px}
        .sp b{display:block;font-size:19px;font-weight:700;font-variant-numeric:tabular-nums}
        /* 🔴 화면에서는 <small> 이 12px 밑으로 못 내려간다(2026-09-29). 스타일 없는 <small> 은 브라우저가
           한 단계 줄여 10px 이 된다 — 성능 점수 칸(「66.7%」)이 그랬고 표본 성적서엔 그 칸이 없어 관문이 못 봤다.
           한 자리씩 막지 않고 전부 막는다. 인쇄 양식의 명시 규칙(.bar .bv small 등)이 더 구체적이라 그대로 이긴다. */
        @media screen{small{font-size:max(12px,.85em)}}
        .sp span{font-size:12px;color:var(--ink3)}
        .tw{overflow-x:auto}
        table{width:100%;border-collapse:collapse;font-size:13.5px}
        th,td{text-align:left;padding:9px 11px;border-bottom:1px solid var(--bd);vertical-align:top}
        thead th{font-size:12px;letter-spacing:.02em;text-transform:uppercase;color:var(--ink2);
        font-weight:600;background:var(--sf2);white-space:nowrap}
        tbody tr:last-child td{border-bottom:none}
        td.part{font-weight:600;color:var(--ink2);white-space:nowrap}
        td.dim{color:var(--ink2);font-size:12.5px}
        .note{font-size:12.5px;color:var(--ink2);background:var(--sf2);border-radius:8px;
        padding:11px 13px;margin-top:15px;border-left:3px solid var(--bd2)}
        .note b{color:var(--ink);font-weight:600}
        /* 장르 아이콘 — 글자와 같은 줄에 서고, 흑백 인쇄에서도 남게 선으로만 그린다 */
        td.part .uid{display:flex;align-items:center;gap:4px}
        svg.gi{flex:0 0 auto;opacity:.75}
        /* 빠진 전제를 알리는 상자 — 눈에 띄어야 매장이 다음번에 채운다 */
        .note.warn{background:var(--wns);border-left-color:var(--wn)}
        /* 🔴 <b>소견은 불량과 같은 색이면 안 된다</b>(2026-08-03).
           처음엔 불량 목록의 .finds 를 그대로 썼는데 그 색이 <b>빨강</b>이라,
           「불량이 아닙니다」라고 써 놓고 화면은 불량으로 보였다. 갈라 놓은 뜻이 없어진다.
           §10.5 의 「주의·확인 필요」= 앰버를 쓴다. */
        .note.obs{background:var(--wns);border-left-color:var(--wn)}
        .obslist{margin:6px 0 0 18px;color:var(--wn-ink);font-size:13.5px;
        display:flex;flex-direction:column;gap:3px}
        /* 업체 로고 — 기본 마크 자리를 대신한다 */
        /* 가로형 로고. 높이 36px · 최대 폭 240px — Sampleportal 회원정보의 안내와 같은 값이다.
           인쇄(300dpi)에서 36px 는 약 9.5mm 라 원본은 높이 240px 를 권한다. */
        .tpllogo{height:36px;max-width:240px;object-fit:contain;object-position:left center;
          vertical-align:middle;display:block}
        /* 로고를 쓰면 상호는 작게 아래로 — 로고에 이미 상호가 들어 있는 경우가 많다 */
        .brandsub{font-size:12px;font-weight:600;color:var(--ink3);letter-spacing:-.01em}
        .brand:has(.tpllogo){flex-direction:column;align-items:flex-start;gap:3px}
        .lim{margin-left:18px;display:flex;flex-direction:column;gap:7px;font-size:13px;color:var(--ink2)}
        .lim b{color:var(--ink);font-weight:600}
        /* 🔴 <b>인쇄하면 서명란이 무너졌다</b>(사장님 실기 2026-08-02 PDF).
           가로로 늘어놓고 <c>flex-wrap</c> 에 맡겼더니, 인쇄 폭에서 서명 칸만 아래로 접히면서
           QR 은 오른쪽 끝에 남고 서명은 가운데로 흘렀다. 게다가 도장이 <b>윗줄 글씨를 덮었다.</b>
           자리를 <b>격자로 고정</b>한다 — 업체 정보와 QR 이 윗줄, 서명은 <b>제 줄</b>을 갖는다.
           접히지 않으므로 화면과 인쇄가 같아진다. */
        /* ⚠️ 칸이 <b>셋</b>인 이유 — 업체정보 · 사각로고2 · QR.
           로고가 없는 업체가 대부분이므로 <b>빈 칸이 자리를 먹으면 안 된다.</b>
           그래서 칸 사이 간격을 0 으로 두고 <b>있는 요소에만</b> 왼쪽 여백을 준다 —
           gap 으로 벌리면 빈 칸에도 24px 이 붙어 QR 이 안쪽으로 밀린다.
           또 서명란의 <c>grid-column:1/-1</c> 이 세 칸을 다 덮으려면 칸이
           <b>명시</b>돼 있어야 한다(암시 칸은 -1 이 안 닿는다). */
        .foot{display:grid;grid-template-columns:1fr auto auto;row-gap:14px;column-gap:0;
        align-items:start;
        padding:18px 22px;background:var(--sf);border:1px solid var(--bd);border-radius:12px;
        font-size:12.5px;color:var(--ink2)}
        .foot b{color:var(--ink);font-size:14px}
        /* 업체 확인 QR — 업체 정보 바로 옆이 제자리다 */
        .footqr{text-align:center;flex:0 0 auto;margin-left:24px}
        .footqr svg{width:78px;height:78px;display:block;margin:0 auto}
        /* 사각 로고 2번 — QR <b>왼쪽</b>(사장님이 사진으로 찍어 준 자리).
           QR 과 눈높이를 맞춘다. 세로가 긴 그림이 와도 78px 을 넘지 않게 잡는다. */
        .footsq{margin-left:24px;display:flex;align-items:center}
        .footsq img{width:78px;height:78px;object-fit:contain;display:block}
        /* 서명란은 두 칸을 다 쓰고 <b>제 줄</b>에 앉는다. 위와 선으로 나눈다. */
        .sig{grid-column:1 / -1;text-align:right;padding-top:12px;border-top:1px solid var(--bd)}
        /* 검사자 이름과 직인을 한 줄에. 도장은 이름 오른쪽에 살짝 겹쳐 앉힌다 —
           종이 서류에서 이름 옆에 찍는 자리와 같게 보이게 하려는 것이다.
           ⚠️ <b>위로는 안 겹치게</b> 한다 — 예전 값(-14px)이 윗줄 문장을 덮었다.
              도장 높이만큼 줄 높이를 확보하고, 파고드는 것은 <b>좌우</b>로만 둔다. */
        .signer{display:inline-flex;align-items:center;gap:2px;min-height:46px;margin-top:2px}
        .signer .sigstamp{width:46px;height:46px;object-fit:contain;margin:0 -2px 0 -4px}
        @media print{ .signer .sigstamp{width:44px;height:44px} .signer{min-height:44px} }
        @media print{ .verdict .vlogo{width:52px;height:52px}
        .footsq img{width:70px;height:70px} }
        .testbanner{background:#5B1A1A;color:#FFE9E9;border-radius:12px;padding:16px 20px;
        display:flex;gap:14px;align-items:flex-start;line-height:1.55}
        .testbanner .big{font-size:17px;font-weight:800;letter-spacing:-.01em}
        .testbanner .sm{font-size:13px;opacity:.92;margin-top:3px}
        .testbanner .mark{flex:none;font-size:26px;line-height:1}
        /* 🔴 폰(≤640px) — 성적서 개편 1단계(2026-09-05). 전에는 모바일 규칙이 0건이라 폰에서
           PC 판을 그대로 눌러 담아 14 화면이 됐고, 판정 도장은 두 번째 화면이었다.
           여기서는 <b>헤더 메타를 2열로 압축</b>하고 KPI 를 2열로, 글자 여백을 줄인다.
           표·차트는 그대로(가로 스크롤) — 그건 2단계 「한눈 요약형」이 푼다. */
        @media (max-width:640px){
          body{padding:12px 10px 40px}
          .doc{gap:12px}
          .headtop{padding:14px 14px 10px;gap:12px}
          h1{font-size:22px;margin:6px 0 4px}
          .sub{font-size:12.5px}
          /* QR 을 제목 옆에 붙인다 — 아래로 떨어지면 첫 화면을 통째로 먹는다 */
          .headtop{flex-wrap:nowrap;align-items:flex-start}
          .headtop>div:first-child{flex:1 1 auto}
          .qr{max-width:104px}
          .qrimg svg{width:80px;height:80px}
          .qrbox{padding:10px 8px}
          .meta>div{flex-basis:40%;padding:7px 12px}
          .kpis{grid-template-columns:repeat(2,1fr);gap:8px}
          .kpi{padding:11px 12px}
          .kpi .v{font-size:24px}
          .verdict{gap:12px}
          .vbody h2{font-size:19px}
        }
        @media print{body{background:#fff;padding:0}
        /* 🔴 <b>인쇄본이 답답했다</b>(사장님 지적 2026-08-02: 「PDF 로 했을때 좌우가 좁아서」).
           여백 13mm + 절 안쪽 22mm 가 겹쳐 A4 210mm 중 본문이 <b>160mm</b> 밖에 안 됐다.
           표가 많은 문서라 폭이 곧 읽기 편함이다. 여백을 9mm 로, 절 안쪽을 14px 로 좁혀
           본문을 <b>178mm</b> 로 넓혔다(+11%).
           ⚠️ 9mm 아래로는 내리지 않는다 — 실제 프린터의 물리 여백에 걸려 잘린다. */
        @page{size:A4;margin:9mm}

        /* 🔴 <b>장 사이가 붕 떴다</b>(사장님 지적 2026-08-16:
           「출력용 PDF 가 자꾸 페이지 사이사이 붕 뜨는 부분이 생겨. 빈 공간이 너무 많아」).

           범인은 <b>절을 통째로 안 쪼갠 것</b>이었다 — 예전 규칙:
             section,.head,.verdict,.kpi,.foot{break-inside:avoid}

           절 하나가 195mm 인데 남은 자리가 124mm 면 브라우저는 절을 <b>통째로 다음 장에</b>
           내리고, 그 124mm 를 그냥 버린다. 절이 클수록 더 버린다.
           가장 큰 절은 538mm — 한 장을 훌쩍 넘는데도 avoid 가 붙어 있었다.

           실측(같은 성적서를 Edge 로 진짜 PDF 로 뽑아 장별로 잉크 끝을 잼):
             지금 것        10장 · 아래쪽에 버린 높이 623mm (2.2장)
             여백만 좁힘     9장 · 503mm   ← 여백은 원인이 아니었다
             나눔만 고침     9장 · 206mm   ← 이것이 원인이었다
             둘 다(이 판)    8장 · 200mm

           그래서 <b>절은 쪼개지게 두고, 갈라지면 못 읽는 것만</b> 골라 묶는다.
           재는 법: tools/print-gap.md 참고. */
        section{break-inside:auto;overflow:visible}
        .sh{break-inside:avoid;break-after:avoid}
        .sb>*:first-child{break-before:avoid}
        .head,.verdict,.foot,.kpi,.gr,.dn,.chk,.note,.empty,.scorebox,
        .legend,.chart,.diag,.qrbox,.signer,.meta{break-inside:avoid}
        .subh,.sub2,.legend{break-after:avoid}
        .sb,.tw,table,details.nc{break-inside:auto}
        tfoot{display:table-footer-group}

        /* 세로 여백만 깎는다 — 좌우 폭과 글자 크기·줄간은 건드리지 않는다.
           표가 문서의 대부분이라 <b>행당 4px</b> 이 가장 크게 돌아온다. */
        .sh{padding:11px 14px}
        .sb{padding:13px 14px 15px}
        .doc{gap:10px}
        th,td{padding:7px 10px}
        .chk{padding:9px 0}
        .subh{margin:13px 0 6px}
        .sub2{margin:12px 0 5px}
        .note{margin-top:11px}
        .grounds{margin-top:10px}
        .scorebox{padding:13px 16px;margin:10px 0}
        .kpi{padding:12px 14px}
        .kpi .v{font-size:25px}
        .uid,.chip,.mk,.gk,.gw,thead th,.subh,.sn,.chk .no,.hash,.qrcap,.qrlink,.diaglegend th{font-size:11px}

        /* 🔴 표가 인쇄 폭을 넘어 잘리던 것(사장님 실기 2026-08-02 PDF).
           화면에서는 .tw 의 overflow-x:auto 가 스크롤바를 줘서 안 보였는데,
           <b>인쇄에는 스크롤이 없다</b> — 넘친 만큼 그냥 잘려 나간다.
           세 가지가 겹쳐 있었다:
            ① td.part 가 white-space:nowrap 이라 「유선 랜Realtek(R) PCI(e)
               Ethernet Controller」(41자)가 한 줄로 버텼다
            ② 장치 UUID 같은 <b>공백 없는 36자 토큰</b>은 줄바꿈할 자리가 없다
            ③ .tw 가 인쇄에서도 스크롤 상자로 남아 넘친 부분을 감췄다 */
        .tw{overflow:visible}
        .chart{overflow:visible}
        .diag{overflow:visible}
        td.part{white-space:normal}
        thead th{white-space:normal}
        th,td{overflow-wrap:anywhere;word-break:break-word}
        table{table-layout:fixed}
        tr{break-inside:avoid}
        thead{display:table-header-group}}
        """;
}
