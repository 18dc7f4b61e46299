/*
 * Recolours a finished report's HTML for the Lucian theme by text substitution. A null template or
 * a Classic theme returns the input unchanged. The first pass maps six-digit hex colours through
 * LucianMap, and the second rewrites two rgba prefixes. When the template has a valid accent, the
 * last pass inserts a :root style block with accent variables. Validated inputs come from
 * ReportTemplate.SafeTheme and SafeAccent.
 */
using System.Text.RegularExpressions;

namespace TalveLor.Core.Report;

/// <summary>
/// 보고서 색 테마. Classic 은 그대로 두고, Lucian 은 청록 계열 색을 보라 계열로 바꾼다.
/// </summary>
public static class ReportTheme
{
    public const string Classic = "classic";
    public const string Lucian = "lucian";

    /// <summary>
    /// 보고서 전체(CSS·인라인 스타일)를 테마 색으로 바꾼다.
    /// Classic 이면 원본 그대로 돌려준다. 강조 색이 있으면 그 색의 CSS 변수를 덧붙인다.
    /// </summary>
    public static string Apply(string html, ReportTemplate tpl)
    {
        if (tpl == null || tpl.SafeTheme != Lucian) return html;

        var outcome = HexColorRegex.Replace(html, m =>
        {
            var original = m.Value;
            // The key is uppercased so matching ignores case. Colours not in the map are returned
            // in their original spelling.
            var key = "#" + m.Groups[1].Value.ToUpperInvariant();
            return LucianMap.TryGetValue(key, out var repl) ? repl : original;
        });

        // These are the rgba forms of the #0E8A7E and #0B6F66 entries, and only the colour prefix
        // is replaced. The alpha is kept, e.g. "rgba(14, 138, 126, .2)" becomes "rgba(106,87,242,
        // .2)".
        outcome = Rgba1Regex.Replace(outcome, "rgba(106,87,242,");
        outcome = Rgba2Regex.Replace(outcome, "rgba(93,77,213,");

        var accent = tpl.SafeAccent;
        if (!string.IsNullOrEmpty(accent))
        {
            // A null ink or soft shade leaves that variable out of the block.
            var ink = AccentShades.Ink(accent);
            var soft = AccentShades.Soft(accent);

            var accentStyle = $"<style>:root{{--ac:{accent};";
            if (ink != null) accentStyle += $"--ac-ink:{ink};";
            if (soft != null) accentStyle += $"--acs:{soft};";
            accentStyle += "}</style>";

            // </head> 앞에, 없으면 첫 </style> 뒤에 넣는다.
            const string StyleEnd = "</style>";
            // Placing the block before </head> puts it after the existing head styles, so its
            // :root values win by the CSS cascade. If the HTML has neither </head> nor </style>,
            // no accent block is added.
            var head = outcome.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            if (head != -1) outcome = outcome.Insert(head, accentStyle);
            else if (outcome.IndexOf(StyleEnd, StringComparison.OrdinalIgnoreCase) is var styleEnd && styleEnd != -1)
                outcome = outcome.Insert(styleEnd + StyleEnd.Length, accentStyle);
        }

        return outcome;
    }

    /// <summary>Classic 색 → Lucian 색 대응표.</summary>
    public static IReadOnlyDictionary<string, string> LucianMap { get; } = new Dictionary<string, string>
    {
        ["#0E8A7E"] = "#6A57F2", ["#008B7C"] = "#6A57F2", ["#0A7A70"] = "#6A57F2", ["#0B6F66"] = "#5D4DD5", ["#0A6B61"] = "#5D4DD5", ["#13A597"] = "#7B61FF",
        ["#E4F4F1"] = "#EDEBFD", ["#E3F2F0"] = "#EDEBFD", ["#EEF6F5"] = "#F1EFFE",
        ["#141817"] = "#16151B", ["#3A4341"] = "#3F3C47", ["#5F6B69"] = "#5F5B69", ["#697573"] = "#6B6774", ["#7E8886"] = "#7E7A88",
        ["#D0D9D7"] = "#D6D4DD", ["#E7EDEC"] = "#ECEAF1", ["#FAFCFB"] = "#FBFAFD",
    };

    /// <summary>
    /// The lookahead stops a match on the first six digits of a longer hex run such as #RRGGBBAA.
    /// Three-digit colours are not matched at all.
    /// </summary>
    private static readonly Regex HexColorRegex = new(@"#([0-9A-Fa-f]{6})(?![0-9A-Fa-f])", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Rgba1Regex = new(@"rgba\(\s*14\s*,\s*138\s*,\s*126\s*,", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex Rgba2Regex = new(@"rgba\(\s*11\s*,\s*111\s*,\s*102\s*,", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
