/*
 * Makes HTML reports self-contained by inlining fonts cut down to the characters the document
 * uses. Embed gathers the code points of the whole html and subsets the bundled body font to them.
 * It wraps the result as WOFF, base64-encodes it into an @font-face rule and adds the title-font
 * CSS from TitleCss. All of this is inserted inside the first `<style>`, else before `</head>`,
 * else at the very start. TitleCss subsets the separate title font only to text inside elements
 * with the lx-title class. Font bytes come from assembly resources, read lazily once each. Missing
 * resources or failures leave the html unchanged.
 */
using System.Text.RegularExpressions;
using TalveLor.Core.Rendering;

namespace TalveLor.Core.Report;

/// <summary>자체완결 HTML 진단서 전용 글꼴 — 동봉 글꼴을 문서에 쓰인 글자만 잘라 base64 woff로 인라인한다.</summary>
public static class ReportFont
{
    /// <summary>본문 글꼴 패밀리명.</summary>
    public const string Family = "TalveLor Report Sans";

    /// <summary>제목 글꼴 패밀리명.</summary>
    public const string TitleFamily = "TalveLor Report Title";

    /// <summary>동봉 리소스명(본문).</summary>
    public const string ResourceName = "TalveLor.report-font.ttf";

    /// <summary>제목 글꼴 동봉 리소스명.</summary>
    public const string TitleResourceName = "TalveLor.report-title-font.ttf";

    /// <summary>
    /// Matches the start of the rule FaceCss writes, so finding it means Embed already ran on this
    /// html. It must stay in step with FaceCss's text.
    /// </summary>
    private const string Marker = "font-family:\"TalveLor Report Sans\";src:";

    /// <summary>.lx-title 규칙 — 제목 글꼴 우선, 없는 글자는 본문 글꼴로. weight 700.</summary>
    internal const string TitleRule = ".lx-title{font-family:\"TalveLor Report Title\",\"TalveLor Report Sans\",Pretendard,system-ui,sans-serif;font-weight:700}";

    /// <summary>
    /// Lazy caches the null result too, so a missing resource is looked up only once per process.
    /// </summary>
    private static readonly Lazy<byte[]?> Base = new(() => LoadResource(ResourceName));
    private static readonly Lazy<byte[]?> TitleBase = new(() => LoadResource(TitleResourceName));

    /// <summary>
    /// Returns null both when the resource is absent and when reading it throws. Callers treat the
    /// two cases alike.
    /// </summary>
    private static byte[]? LoadResource(string name)
    {
        try
        {
            using var s = typeof(ReportFont).Assembly.GetManifestResourceStream(name);
            if (s == null) return null;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        }
        catch
        {
            return null;
        }
    }

    internal static byte[]? BaseFont => Base.Value;

    internal static byte[]? TitleBaseFont => TitleBase.Value;

    /// <summary>문서에 쓰인 글자로 동봉 글꼴을 잘라 base64 woff @font-face를 첫 <c>&lt;style&gt;</c>에 인라인하고
    /// .lx-title 규칙을 붙인다. 리소스 부재·예외 ⇒ 원문 그대로. 이미 인라인된 문서(Marker)는 그대로 — idempotent.</summary>
    public static string Embed(string? html)
    {
        // Null input gives an empty string, not null.
        if (html is null) return "";
        try
        {
            if (html.Contains(Marker, StringComparison.Ordinal)) return html;
            byte[]? font = BaseFont;
            if (font is null) return html;

            var codepoints = new HashSet<int>();
            // Runes from the whole html, markup and CSS included, so the subset covers at least
            // every visible character. Surrogate pairs count as one code point.
            foreach (var rune in html.EnumerateRunes()) codepoints.Add(rune.Value);

            string faceCss = FaceCss(Convert.ToBase64String(WoffWriter.FromSfnt(FontSubset.Subset(font, codepoints, Family))));
            string titleCss = TitleCss(html);

            const string styleOpen = "<style>";
            int i = html.IndexOf(styleOpen, StringComparison.Ordinal);
            if (i >= 0)
            {
                // Inserting straight after the tag puts the new faces ahead of any existing rules.
                // Only an attribute-free `<style>` matches, compared ordinally.
                int at = i + styleOpen.Length;
                return html.Insert(at, faceCss + titleCss);
            }
            const string headClose = "</head>";
            int h = html.IndexOf(headClose, StringComparison.Ordinal);
            if (h >= 0) return html.Insert(h, "<style>" + faceCss + titleCss + "</style>");
            return "<style>" + faceCss + titleCss + "</style>" + html;
        }
        catch
        {
            return html; // 합성 실패는 인라인 없이 그대로 — idempotent(Marker)라 재호출해도 안전
        }
    }

    /// <summary>
    /// The weight range 45–930 lets one face serve every weight the CSS asks for.
    /// font-display:block hides text rather than show a fallback.
    /// </summary>
    internal static string FaceCss(string base64Woff) =>
        "/* TalveLor Report Sans — Pretendard(© 2023 Jordan Example · SIL Open Font License 1.1)에서 이 문서에 쓰인 글자만 잘라 이름을 바꾼 글꼴" +
        " */@font-face{font-family:\"TalveLor Report Sans\";src:url(data:font/woff;base64," + base64Woff +
        ") format(\"woff\");font-weight:45 930;font-style:normal;font-display:block}";

    internal static string TitleFaceCss(string base64Woff) =>
        "/* TalveLor Report Title — Gmarket Sans(SIL Open Font License 1.1 · 보호된 이름 Gmarket Sans Font)에서 이 문서 제목에 쓰인 글자만 잘라 이름을 바꾼 글꼴" +
        " */@font-face{font-family:\"TalveLor Report Title\";src:url(data:font/woff;base64," + base64Woff +
        ") format(\"woff\");font-weight:700;font-style:normal;font-display:block}";

    /// <summary>제목 글꼴 @font-face + .lx-title 규칙; 리소스 부재·제목 글자 없음·예외 ⇒ 빈 문자열.</summary>
    private static string TitleCss(string html)
    {
        try
        {
            byte[]? font = TitleBaseFont;
            if (font is null) return "";
            HashSet<int> codepoints = TitleCodepoints(html);
            // Without title characters, neither the title face nor TitleRule is emitted.
            if (codepoints.Count == 0) return "";
            return TitleFaceCss(Convert.ToBase64String(WoffWriter.FromSfnt(FontSubset.Subset(font, codepoints, TitleFamily)))) + TitleRule;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>문서 안 .lx-title 요소 텍스트(태그 제거, 엔터티 디코드)의 유니코드 집합.</summary>
    internal static HashSet<int> TitleCodepoints(string? html)
    {
        var result = new HashSet<int>();
        if (html is null) return result;
        const RegexOptions ropt = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;
        // Matches an element whose double-quoted class holds lx-title, then lazily takes its body
        // up to the first closing tag with the same name. A nested element of the same name ends
        // the match early. The one-second timeout throws, and inside TitleCss that exception
        // yields "".
        var regex = new Regex(
            "<(?<tag>[a-z0-9]+)\\b[^>]*\\bclass=\"(?<cls>[^\"]*(?<![\\w-])lx-title(?![\\w-])[^\"]*)\"[^>]*>(?<body>.*?)</\\k<tag>\\s*>",
            ropt, TimeSpan.FromSeconds(1));
        foreach (Match m in regex.Matches(html))
        {
            // The lookarounds reject `lx-title-big`, but `a.lx-title` still passes them. Splitting
            // the class on spaces then demands lx-title as a whole token.
            if (!m.Groups["cls"].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("lx-title")) continue;
            // Tags are stripped before decoding, so an escaped `&lt;b&gt;` survives as literal
            // characters and is counted.
            string text = System.Net.WebUtility.HtmlDecode(Regex.Replace(m.Groups["body"].Value, @"<[^>]+>", ""));
            foreach (var rune in text.EnumerateRunes()) result.Add(rune.Value);
        }
        return result;
    }
}
