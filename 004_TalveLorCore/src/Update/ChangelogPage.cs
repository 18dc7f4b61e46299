/*
 * Builds the public patch-notes web page and a short JSON list of recent change lines, both read
 * straight from Changelog. Render writes a fixed head and navigation, then one section per
 * ChangeSet in Changelog.All, treating the first as newest. Each section holds an optional figure
 * from ChangelogFigures and every change line with a badge from KindLabel and KindClass.
 * LatestNotesJson draws its lines from the first three sets of the same list. Versions, headlines
 * and line texts pass through Esc before they land in element content.
 */
using System.Text;

namespace TalveLor.Core.Update;

/// <summary>
/// 패치 노트를 웹으로 보여 주는 HTML.
///
/// 손님이 프로그램을 켜기 전에도 버전별 변경을 읽을 수 있게 한다.
///
/// 문구는 <see cref="Changelog"/> 한 곳에서만 온다 — 프로그램 안의 창과 이 페이지가 따로
/// 놀지 않도록 복사본을 두지 않았다.
/// </summary>
public static class ChangelogPage
{
    /// <summary>
    /// Badge text for a change kind; only Added and Fixed are matched, so Changed and any other
    /// value fall to the default label. Keep these cases in step with KindClass so label and colour
    /// agree.
    /// </summary>
    private static string KindLabel(ChangeKind k) => k switch
    {
        ChangeKind.Added => "새로 생김",
        ChangeKind.Fixed => "고침",
        _ => "바뀜",
    };

    /// <summary>
    /// CSS class for the badge, matching the .k-add, .k-fix and .k-chg rules in the page's inline
    /// style; the default arm again covers every kind except Added and Fixed.
    /// </summary>
    private static string KindClass(ChangeKind k) => k switch
    {
        ChangeKind.Added => "k-add",
        ChangeKind.Fixed => "k-fix",
        _ => "k-chg",
    };

    /// <summary>
    /// Replaces &amp; first, because doing it later would turn the &amp;lt; just produced into
    /// &amp;amp;lt;; for example "a&lt;b &amp; c" becomes "a&amp;lt;b &amp;amp; c". Single quotes
    /// are left as they are, and every call in this class puts the result into element text.
    /// </summary>
    private static string Esc(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// 최근 배치들의 변경 줄(겹치는 줄은 한 번, 최대 6줄)을 JSON 배열 문자열로 돌려준다.
    /// 최신 배치가 없으면 빈 배열(<c>[]</c>).
    /// </summary>
    public static string LatestNotesJson()
    {
        // A null Latest returns the compact "[]" directly, not the indented layout built below.
        ChangeSet? cur = Changelog.Latest;
        if (cur is null) return "[]";

        // 가장 최근 세 배치의 줄에서 앞쪽 여섯 줄을 쓴다.
        string[] picks = Changelog.All.Take(3).SelectMany(set => set.Lines).Select(l => l.Text)
            .Distinct(StringComparer.Ordinal).Take(6).ToArray();
        // 안전장치 — 뽑힌 줄이 없으면 최신 배치의 줄 전부.
        if (picks.Length == 0) picks = cur.Lines.Select(l => l.Text).ToArray();

        // UnicodeRanges.All : 한글처럼 ASCII 밖 글자를 \uXXXX 로 바꾸지 않고 그대로 쓴다.
        var opt = new System.Text.Json.JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All)
        };
        // Picks keep the order of Changelog.All and of each set's lines, since Distinct keeps
        // first occurrences. Serializing each string on its own adds the surrounding quotes and
        // any escapes JSON needs, while the encoder above leaves Hangul as is.
        IEnumerable<string> quoted = picks.Select(t => "    " + System.Text.Json.JsonSerializer.Serialize(t, opt));
        // Items are indented four spaces and the closing bracket two; picks "A" and "B" give "[\n
        // "A",\n    "B"\n  ]". If Latest has no lines at all, the result is "[\n\n  ]".
        return "[\n" + string.Join(",\n", quoted) + "\n  ]";
    }

    /// <summary>변경 내역 페이지 본문(최신 버전이 위).</summary>
    public static string Render()
    {
        StringBuilder sb = new();
        // Latest may be null; the page still renders, only without the current-version line.
        ChangeSet? cur = Changelog.Latest;

        // Interpolated verbatim string: {{ and }} emit single braces and "" emits a quote. Any CSS
        // rule or JSON-LD added here needs its braces doubled, or they will be read as
        // interpolation holes.
        sb.Append(
$@"<!doctype html>
<html lang=""ko"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<title>TalveLor 패치 노트 — 버전별 바뀐 점 | pcshop.example</title>
<meta name=""description"" content=""조립 PC 출고 검사 프로그램 TalveLor 의 버전별 변경 내역입니다. 새로 생긴 검사, 고친 것, 달라진 방식을 버전마다 정리했습니다."">
<link rel=""canonical"" href=""https://pcshop.example/talvelor/changelog/"">
<meta property=""og:type"" content=""article"">
<meta property=""og:title"" content=""TalveLor 패치 노트"">
<meta property=""og:description"" content=""버전별로 무엇이 새로 생기고 무엇을 고쳤는지."">
<meta property=""og:url"" content=""https://pcshop.example/talvelor/changelog/"">
<meta property=""og:site_name"" content=""pcshop.example"">
<script type=""application/ld+json"">{{""@context"":""https://schema.org"",""@type"":""SoftwareApplication"",""name"":""TalveLor"",""applicationCategory"":""UtilitiesApplication"",""operatingSystem"":""Windows 10, Windows 11"",""description"":""조립 PC 출고 전 하드웨어를 무인 검사하고 고객용 성적서를 발급하는 프로그램"",""url"":""https://pcshop.example/talvelor/"",""downloadUrl"":""https://pcshop.example/talvelor/download/"",""publisher"":{{""@type"":""Organization"",""name"":""pcshop.example""}}}}</script>
<link rel=""manifest"" href=""/app.webmanifest""><link rel=""icon"" href=""/favicon.svg"" type=""image/svg+xml""><link rel=""icon"" href=""/favicon-32.png"" sizes=""32x32""><link rel=""apple-touch-icon"" href=""/apple-touch-icon.png"">
<link rel=""stylesheet"" href=""/fonts/fonts.css"">
<link rel=""stylesheet"" href=""/test/style.css"">
<link rel=""stylesheet"" href=""/lanbera.css"">
<script src=""/theme.js""></script>
<script defer src=""/track.js""></script>
<style>
  .rel{{border:1px solid var(--t-line);border-radius:14px;background:var(--t-surf2);
    padding:18px 20px;margin:16px 0}}
  .rel.new{{border-color:var(--t-accent)}}
  .relhead{{display:flex;flex-wrap:wrap;align-items:baseline;gap:10px 14px;
    margin:0 0 4px;font-size:inherit;font-weight:400}}
  .ver{{font-size:17px;font-weight:800;font-variant-numeric:tabular-nums}}
  .when{{font-size:12.5px;color:var(--t-body);font-variant-numeric:tabular-nums}}
  .tagnew{{font-size:11px;font-weight:800;padding:3px 9px;border-radius:999px;
    background:var(--t-link);color:#fff}}
  .head2{{font-size:14px;font-weight:400;color:var(--t-body);margin:0 0 12px}}
  .lines{{list-style:none;margin:0;padding:0}}
  .lines li{{display:flex;gap:11px;padding:9px 0;border-top:1px solid var(--t-line);
    font-size:14px;line-height:1.7;color:var(--t-body)}}
  .k{{flex:0 0 62px;font-size:11px;font-weight:800;padding:3px 0;border-radius:6px;
    text-align:center;height:fit-content;margin-top:2px}}
  /* 🔴 PCShop 바이올렛(2026-10-14 줄기 f21f9252 가 쪽에서만 고쳤다 — 이 틀이 다시 구우면 청록으로 되돌아갔다).
     글자 #4334B8 — #5D4DD5 는 이 옅은 바탕 위에서 4.45 라 모자랐다. */
  .k-add{{background:rgba(106,87,242,.14);color:#4334B8}}
  .k-fix{{background:rgba(224,97,47,.14);color:#A8431A}}
  .k-chg{{background:var(--t-surf);color:var(--t-sub);border:1px solid var(--t-line)}}
  /* 🔴 밤 모드 — 라이트 대비를 맞추느라 박은 짙은 색은 어두운 바탕에서 안 읽힌다.
     .k-add 는 액센트 토큰으로 되돌리면 그대로 통과한다. */
  :root[data-theme=""dark""] .k-add{{color:var(--t-accent)}}
  :root[data-theme=""dark""] .k-fix{{color:#F2A184}}
  :root[data-theme=""dark""] .tagnew{{background:var(--t-accent);color:#121110}}
  .crumb a{{text-decoration:none}}
  .backrow{{display:flex;flex-wrap:wrap;gap:10px;margin:22px 0 0}}
  .backrow a{{display:inline-flex;align-items:center;gap:7px;padding:11px 17px;border-radius:11px;
    background:var(--t-surf2);border:1px solid var(--t-line);color:var(--t-ink);
    text-decoration:none;font-size:14px;font-weight:600}}

  /* 🔴 태그만 제목으로 올렸다(div→h2 · p→h3). <뜻>만 바꾸고 <모양>은 그대로 두는 것이
     이 변경의 약속이다. 그런데 공용 스타일(lanbera.css)에 h1,h2 는 Gmarket Sans,
     h2/h3 는 line-height 1.35/1.45 규칙이 있어서, 태그를 바꾸는 순간 글꼴과 줄간격이
     조용히 딸려 온다 — 실측으로 판 하나가 9~11px 씩 줄었다. 그래서 도로 물려받게 못 박는다. */
.relhead,.head2{{font-family:inherit;line-height:inherit}}
</style>
<meta property=""og:image"" content=""https://pcshop.example/og/talvelor-changelog.png"">
<meta property=""og:image:width"" content=""1200"">
<meta property=""og:image:height"" content=""630"">
<script defer src=""/fig.js""></script>
</head>
<body>
<header><div class=""wrap"">
  <a href=""/"" class=""logo"" aria-label=""pcshop.example 홈"">PCShop</a><a href=""/talvelor/"" class=""ttl"">TalveLor</a>
  <nav><a href=""/remote/"">원격지원</a><a href=""/bench/"">게임사양</a><a href=""/workstation/"">작업용PC</a><a href=""/pc-quote/"">PC견적</a><a href=""/llm/"">LLM·AI</a><a href=""/test/"">PC점검</a><a href=""/cb/"">콜백</a><a href=""/cc/"">콜센터</a><a href=""/talvelor/"">TalveLor</a><a href=""/as/"">AS센터</a><a href=""/serial/"">시리얼조회</a><a href=""/guide/"">가이드</a><a href=""/board/"">게시판</a><a href=""/changelog/"">패치노트</a><a href=""/check/"">검사 내용</a></nav>
</div></header>

<main class=""wrap"">
  <p class=""crumb""><a href=""/"">홈</a> › <a href=""/talvelor/"">TalveLor</a> › 패치 노트</p>
  <h1>패치 노트</h1>
"
        );
        sb.Append("  <p>버전마다 무엇이 새로 생기고 무엇을 고쳤는지 적어 둡니다. "
                + "프로그램을 켜시면 <b>바뀐 점 창</b>이 한 번 뜨는데, 그 내용과 같습니다.</p>\n");
        // Only the version goes through Esc; WhenText is written as given.
        if (cur is not null)
            sb.Append($"  <p class=\"when\">현재 최신 <b>{Esc(cur.Version)}</b> · {cur.WhenText}</p>\n\n");

        // Marks the first ChangeSet of Changelog.All as newest and is cleared after the first
        // pass. At most one section gets "rel new" and the 최신 tag, and none if the list is empty.
        bool first = true;
        foreach (ChangeSet set in Changelog.All)
        {
            sb.Append($@"  <section class=""rel{(first ? " new" : "")}"">
    <h2 class=""relhead""><span class=""ver"">{Esc(set.Version)}</span>");
            if (first) sb.Append(@"<span class=""tagnew"">최신</span>");
            sb.Append($"<span class=\"when\">{set.WhenShort}</span></h2>\n");
            // The headline is escaped and placed in an h3 under the version's h2; the
            // .relhead,.head2 rule in the style block keeps both at inherited font and line
            // height.
            sb.Append($"    <h3 class=\"head2\">{Esc(set.Headline)}</h3>\n");

            // 그림이 있는 배치는 줄 목록보다 먼저 그림을 붙인다.
            string figHtml = ChangelogFigures.For(set.Version);
            // Figure markup is appended unescaped because it is HTML already; an empty string from
            // For means this version has no figure, and nothing is written.
            if (figHtml.Length > 0) sb.Append(figHtml).Append('\n');

            sb.Append("    <ul class=\"lines\">\n");
            // Lines are listed in stored order, each as a kind badge followed by its escaped text.
            foreach (ChangeLine l in set.Lines)
            {
                sb.Append($"      <li><span class=\"k {KindClass(l.Kind)}\">{KindLabel(l.Kind)}</span>"
                        + $"<span>{Esc(l.Text)}</span></li>\n");
            }
            sb.Append("    </ul>\n  </section>\n\n");
            // Cleared only after the whole section is written, so the figure and list of the first
            // set still belong to the highlighted section.
            first = false;
        }

        // Fixed closing links and footer scripts; this literal is not interpolated, so only its
        // quotes need doubling.
        sb.Append(
@"  <div class=""backrow"">
    <a href=""/talvelor/"">← TalveLor 안내로</a>
    <a href=""/talvelor/matrix/"">부품별 검사 항목 ↔ 타사 프로그램 대응표</a>
    <a href=""/check/"">검사 내용 보기</a>
  </div>
</main>

<div id=""foot405""></div><script defer src=""/foot.js""></script>
<script defer src=""/ver.js""></script><script defer src=""/cat.js""></script>
</body>
</html>"
        );
        // The whole page is returned as one string; nothing is written to disk here.
        return sb.ToString();
    }
}
