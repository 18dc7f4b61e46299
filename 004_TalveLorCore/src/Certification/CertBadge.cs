/*
 * Renders a tier's shield badge as a standalone SVG string, drawn in a 0–100 viewBox and scaled to
 * width×width pixels. Display text and colour come from CertTiers.For. FitSize estimates each text
 * line's font size from its character count and a width budget in Metrics, because nothing
 * actually measures glyphs. A row of five pips shows the tier's position. Numbers are written in
 * invariant culture, and every piece of text passes through Esc before it enters the markup.
 */
using System;
using System.Globalization;
using System.Text;

namespace TalveLor.Core.Certification;

public static class CertBadge
{
    // 글자 크기 대비 평균 글자 폭 비율 — 폭 추정용 근사값.
    private const double CharWidth = 0.58;

    public static class Metrics
    {
        public const string ShieldPath = "M50 4 L88 16 V52 Q88 78 50 96 Q12 78 12 52 V16 Z";
        public const string InnerPath = "M50 10 L82 20 V52 Q82 73 50 89 Q18 73 18 52 V20 Z";
        public const double NameY = 60, TopY = 26, FootY = 77.5, PipY = 40;
        public const double NameWidth = 66, FootWidth = 46, TopWidth = 68;   // 텍스트 폭 예산(viewBox)
    }

    /// <summary>문자 수로 글자 폭을 추정해 주어진 폭에 맞는 폰트 크기를 정한다.
    /// 글리프폭 = 문자수 × CharWidth × 크기.</summary>
    public static double FitSize(string text, double width, double max, double min)
    {
        // Null or empty text counts as one character, which avoids dividing by zero; such text
        // simply gets the max size.
        int n = Math.Max(1, (text ?? "").Length);
        // Example: "STABILITY" gives 9 chars and 68 / (9 × 0.58) ≈ 13.03, clamped to the 7.4 max.
        // An 8-char name gives 66 / 4.64 ≈ 14.2, which lies within 9.5–18.5.
        return Math.Round(Math.Clamp(width / (n * CharWidth), min, max), 1);
    }
    /// <summary>
    /// Most characters that fit the width at the minimum size. For the footer, 46 / (3.4 × 0.58) ≈
    /// 23.3 floors to 23.
    /// </summary>
    public static int MaxChars(double width, double min) => Math.Max(1, (int)Math.Floor(width / (min * CharWidth)));

    /// <summary>방패형 등급 배지 SVG — 상단 밴드·핍·등급 이름·발급판. 색은 등급 고유 한 가지로 그라데이션을 만든다.</summary>
    public static string Svg(CertTier tier, int width = 120, string top = "STABILITY", string? foot = null)
    {
        var t = CertTiers.For(tier);
        // Invariant culture keeps '.' as the decimal mark in SVG attributes; "0.##" drops trailing
        // zeros, so 26 becomes "26" and 77.5 becomes "77.5".
        var ic = CultureInfo.InvariantCulture;
        string N(double v) => v.ToString("0.##", ic);
        // The id is suffixed with the tier name, so badges of different tiers inlined on one page
        // don't reference each other's gradient.
        string grad = "lxbg" + tier.ToString();
        var sb = new StringBuilder(2400);
        sb.Append("<svg class=\"certbadge\" viewBox=\"0 0 100 100\" width=\"").Append(width).Append("\" height=\"").Append(width)
            .Append("\" role=\"img\" aria-label=\"").Append(Esc(t.Badge)).Append("\" xmlns=\"http://www.w3.org/2000/svg\">");
        // All three stops use the tier's single colour and vary only opacity, giving a lighter top
        // and a darker bottom.
        sb.Append("<defs><linearGradient id=\"").Append(grad).Append("\" x1=\"0\" y1=\"0\" x2=\"0.35\" y2=\"1\">")
            .Append("<stop offset=\"0\" stop-color=\"").Append(t.Color).Append("\" stop-opacity=\".92\"/>")
            .Append("<stop offset=\".48\" stop-color=\"").Append(t.Color).Append("\"/>")
            .Append("<stop offset=\"1\" stop-color=\"").Append(t.Color).Append("\" stop-opacity=\".78\"/>")
            .Append("</linearGradient></defs>");
        sb.Append("<path d=\"").Append(Metrics.ShieldPath)
            .Append("\" fill=\"url(#").Append(grad).Append(")\"/>");
        sb.Append("<path d=\"").Append(Metrics.InnerPath)
            .Append("\" fill=\"none\" stroke=\"#fff\" stroke-width=\"1.1\" stroke-opacity=\".55\"/>");
        // An empty top string omits the upper band text.
        if (top.Length > 0)
        {
            sb.Append("<text x=\"50\" y=\"").Append(N(Metrics.TopY)).Append("\" text-anchor=\"middle\" dominant-baseline=\"central\" fill=\"#fff\"")
                .Append(" fill-opacity=\".88\" font-size=\"").Append(N(FitSize(top, Metrics.TopWidth, 7.4, 5)))
                .Append("\" font-weight=\"700\" font-family=\"").Append(BadgeFont)
                .Append("\" letter-spacing=\"1.6\">").Append(Esc(top)).Append("</text>");
        }

        // 핍 다섯 개 중 등급 순서(0부터)+1 개를 채워 상대 위치를 보인다.
        int seg = (int)tier + 1;
        // Pips sit 7.4 apart around the centre: x = 35.2, 42.6, 50, 57.4, 64.8. Filled pips are
        // larger and more opaque; ordinal 2 fills the first three.
        for (int i = 0; i < 5; i++)
        {
            double x = 50 + (i - 2) * 7.4;
            bool on = i < seg;
            sb.Append("<circle cx=\"").Append(N(x)).Append("\" cy=\"").Append(N(Metrics.PipY)).Append("\" r=\"").Append(on ? "2.5" : "1.7")
                .Append("\" fill=\"#fff\" fill-opacity=\"").Append(on ? ".95" : ".32").Append("\"/>");
        }

        double nameSize = FitSize(t.Badge, Metrics.NameWidth, 18.5, 9.5);
        sb.Append("<text x=\"50\" y=\"").Append(N(Metrics.NameY)).Append("\" text-anchor=\"middle\" dominant-baseline=\"central\" fill=\"#fff\"")
            .Append(" font-size=\"").Append(N(nameSize)).Append("\" font-weight=\"800\" font-family=\"").Append(BadgeFont)
            .Append("\" font-stretch=\"condensed\" letter-spacing=\".2\">").Append(Esc(t.Badge)).Append("</text>");
        // A null or whitespace-only footer is omitted. The footer is trimmed before both sizing
        // and truncation.
        if (!string.IsNullOrWhiteSpace(foot))
            sb.Append("<text x=\"50\" y=\"").Append(N(Metrics.FootY)).Append("\" text-anchor=\"middle\" dominant-baseline=\"central\" fill=\"#fff\"")
                .Append(" fill-opacity=\".82\" font-size=\"").Append(N(FitSize(foot!.Trim(), Metrics.FootWidth, 6.2, 3.4)))
                .Append("\" font-weight=\"600\" font-family=\"").Append(BadgeFont)
                .Append("\" letter-spacing=\"0\">").Append(Esc(Trim(foot!.Trim(), MaxChars(Metrics.FootWidth, 3.4)))).Append("</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    const string BadgeFont = "Pretendard,'Segoe UI',Arial,sans-serif";

    /// <summary>
    /// Truncates by UTF-16 length.
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// '&amp;' is replaced first so the entities added afterwards aren't escaped again. Single
    /// quotes are left alone because every attribute here is double-quoted.
    /// </summary>
    private static string Esc(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
