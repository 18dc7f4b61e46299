/*
 * Builds a standalone Korean HTML page from a FreeResultView by collecting lines in order. First
 * come the head with inline CSS, a fixed notice and the verdict placeholder. Next is one table for
 * each non-empty row list (parts, scores, storage), followed by fixed info and footer text and the
 * escaped program version. Every view-supplied string goes through Escape before insertion, while
 * the fixed text is emitted as is. The joined markup is passed to ReportFont.Embed, and its return
 * value is what callers receive.
 */
using System;
using System.Collections.Generic;
using TalveLor.Core.Report;

namespace TalveLor.Core.Report;

public static class FreeResultHtml
{
    public static string Render(FreeResultView view)
    {
        var lines = new List<string>();

        lines.Add("<!DOCTYPE html>");
        lines.Add("<html lang=\"ko\">");
        lines.Add("<head>");
        lines.Add("<meta charset=\"utf-8\">");
        lines.Add("<title>무료 PC 검사 결과</title>");
        lines.Add("<style>");
        // The browser uses the first family in this stack that is available to the page and falls
        // back through the rest in order.
        lines.Add("body { font-family: \"TalveLor Report Sans\", Pretendard, \"Malgun Gothic\", system-ui, sans-serif; margin: 0; padding: 20px; color: #333; line-height: 1.6; }");
        lines.Add(".notice-box { border: 1px solid #ccc; padding: 10px; margin-bottom: 20px; }");
        lines.Add("h1 { font-size: 1.5em; margin-bottom: 5px; }");
        lines.Add(".meta { margin-bottom: 20px; }");
        lines.Add(".verdict-box { border: 1px solid #ccc; padding: 15px; margin-bottom: 20px; text-align: center; }");
        lines.Add("h2 { font-size: 1.2em; margin-top: 20px; margin-bottom: 10px; border-bottom: 1px solid #eee; padding-bottom: 5px; }");
        lines.Add("table { width: 100%; border-collapse: collapse; margin-bottom: 20px; }");
        lines.Add("th, td { border: 1px solid #ddd; padding: 8px; text-align: left; }");
        lines.Add("th { background-color: #f5f5f5; }");
        lines.Add("td.value { text-align: right; }");
        lines.Add(".note { font-size: 0.85em; color: #666; margin-top: 4px; }");
        lines.Add(".info-box { border: 1px solid #ccc; padding: 10px; margin-bottom: 20px; }");
        lines.Add(".footer { font-size: 0.85em; color: #666; margin-top: 30px; border-top: 1px solid #eee; padding-top: 10px; }");
        lines.Add(".version { font-size: 12px; color: #6F6A62; margin-top: 10px; font-variant-numeric: tabular-nums; }");
        lines.Add("</style>");
        lines.Add("</head>");
        lines.Add("<body>");

        lines.Add("<div class=\"notice-box\">");
        lines.Add("<p>이 결과는 판정을 내리지 않습니다.</p>");
        lines.Add("</div>");

        lines.Add("<div class=\"meta\">");
        lines.Add("<h1>" + Escape(view.PcName) + "</h1>");
        lines.Add("<p>" + Escape(view.CheckedAt) + "</p>");
        lines.Add("</div>");

        lines.Add("<div class=\"verdict-box\">");
        lines.Add("<p>빠른 점검은 합격 여부를 판정하지 않아 이 자리는 비어 있습니다.</p>");
        lines.Add("</div>");

        // A section is skipped entirely when its list is empty. For views built by
        // FreeResultAdapter, Parts always holds at least the CPU row and Scores always holds two
        // rows.
        if (view.Parts.Count > 0)
        {
            lines.Add("<section>");
            lines.Add("<h2>부품</h2>");
            lines.Add("<table>");
            lines.Add("<thead><tr><th>항목</th><th>값</th></tr></thead>");
            lines.Add("<tbody>");
            // Rows appear in list order, which for adapter-built views is CPU, then GPUs, then
            // memory modules.
            foreach (FreeResultLine part in view.Parts)
            {
                lines.Add("<tr>");
                lines.Add("<td>" + Escape(part.Label) + "</td>");
                // The value cell is left open so the optional note can sit inside it and share its
                // right alignment; the closing tag is added below.
                lines.Add("<td class=\"value\">" + Escape(part.Value));
                // Only null suppresses the note. An empty string still emits an empty note div,
                // because Escape returns it unchanged.
                if (part.Note != null)
                {
                    lines.Add("<div class=\"note\">" + Escape(part.Note) + "</div>");
                }
                lines.Add("</td>");
                lines.Add("</tr>");
            }
            lines.Add("</tbody>");
            lines.Add("</table>");
            lines.Add("</section>");
        }

        if (view.Scores.Count > 0)
        {
            lines.Add("<section>");
            lines.Add("<h2>성능</h2>");
            lines.Add("<table>");
            lines.Add("<thead><tr><th>항목</th><th>값</th></tr></thead>");
            lines.Add("<tbody>");
            foreach (FreeResultLine score in view.Scores)
            {
                lines.Add("<tr>");
                lines.Add("<td>" + Escape(score.Label) + "</td>");
                lines.Add("<td class=\"value\">" + Escape(score.Value));
                if (score.Note != null)
                {
                    lines.Add("<div class=\"note\">" + Escape(score.Note) + "</div>");
                }
                lines.Add("</td>");
                lines.Add("</tr>");
            }
            lines.Add("</tbody>");
            lines.Add("</table>");
            // This paragraph appears only in the scores section, after its table. Apart from their
            // headings, the three sections otherwise render the same way.
            lines.Add("<p>판정은 하지 않지만 보여 드리는 수치는 실제로 잰 값 그대로입니다.</p>");
            lines.Add("</section>");
        }

        if (view.Storage.Count > 0)
        {
            lines.Add("<section>");
            lines.Add("<h2>저장장치</h2>");
            lines.Add("<table>");
            lines.Add("<thead><tr><th>항목</th><th>값</th></tr></thead>");
            lines.Add("<tbody>");
            foreach (FreeResultLine stor in view.Storage)
            {
                lines.Add("<tr>");
                lines.Add("<td>" + Escape(stor.Label) + "</td>");
                lines.Add("<td class=\"value\">" + Escape(stor.Value));
                if (stor.Note != null)
                {
                    lines.Add("<div class=\"note\">" + Escape(stor.Note) + "</div>");
                }
                lines.Add("</td>");
                lines.Add("</tr>");
            }
            lines.Add("</tbody>");
            lines.Add("</table>");
            lines.Add("</section>");
        }

        lines.Add("<div class=\"info-box\">");
        lines.Add("<p>4분 빠른 점검이라 오래 걸리는 항목은 확인하지 않았습니다.</p>");
        lines.Add("<p>이 결과는 문서로 발급되지 않아 중고 거래 증빙으로는 쓸 수 없습니다.</p>");
        lines.Add("<p>무료 점검도 안전장치를 그대로 켜고 진행합니다.</p>");
        lines.Add("</div>");

        lines.Add("<div class=\"footer\">");
        lines.Add("<p>검사 결과는 이 PC 에만 저장됩니다. 다만 어떤 부품에서 무엇을 읽었는지는 이름·연락처 없이 저희에게 전해집니다 — 처음 보는 부품을 지원하는 데 씁니다.</p>");
        lines.Add("<p>유료 점검은 여기에 판정과 성적서가 더해집니다.</p>");
        // A null ProgramVersion yields an empty version div, because Escape passes null back and
        // string concatenation treats it as empty.
        lines.Add("<div class=\"version\">" + Escape(view.ProgramVersion) + "</div>");
        lines.Add("</div>");

        lines.Add("</body>");
        lines.Add("</html>");

        // Lines are joined with a bare newline, so the output uses LF line endings on every
        // platform.
        string result = string.Join("\n", lines);
        return ReportFont.Embed(result);
    }

    /// <summary>
    /// Replaces the five HTML-significant characters with entities, so inserted text can neither
    /// open a tag nor end a quoted attribute. Null and empty input come back unchanged.
    /// </summary>
    private static string Escape(string input)
    {
        // Every caller in this class concatenates the result, so a null return becomes an empty
        // string in the output.
        if (string.IsNullOrEmpty(input))
        {
            return input;
        }

        // The "&" replacement must run first. Otherwise the "&" inside entities produced by the
        // later replacements would be escaped again into "&amp;lt;".
        return input
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&#39;");
    }
}
