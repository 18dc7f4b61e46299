/*
 * Builds two HTML sections of the report into a shared StringBuilder, plus the text and SVG
 * helpers they and the diagram code use. PartTable lists each part with its checked items and
 * verdict, and SlotDiagram combines the board drawing, memory findings, PCIe width and speed
 * findings, and slot names. Stored findings in ReportData are used when present; otherwise they
 * are worked out here from the system snapshot. PCIe links are read once per SlotDiagram call
 * through TryPcie and shared by the board drawing, the findings and the slot list. Each section
 * opens with Section and must close with SectionEnd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalveLor.Core.Bench;

namespace TalveLor.Core.Report;

public static partial class HtmlReport
{
    internal static void PartTable(StringBuilder sb, ReportData d)
    {
        // With no rows the method returns before calling Section, so the report has no part table
        // at all rather than an empty one.
        var rows = PartVerdicts.Build(d);
        if (rows.Count == 0) return;
        var (checkedKinds, totalKinds) = PartVerdicts.Count(rows);

        Section(sb, "00", "부품별 검사 결과", $"부품 {totalKinds}종 중 {checkedKinds}종 검사");
        sb.Append("<div class=\"tw\"><table class=\"parts\"><thead><tr>")
          .Append("<th>장치</th><th>검사 항목</th><th>결과</th>")
          .Append("</tr></thead><tbody>");
        foreach (var r in rows)
        {
            // The same tone value styles both the row and every item chip inside it, so chip
            // colour always matches the row's verdict.
            var tone = PartVerdicts.Tone(r.State);
            sb.Append("<tr class=\"pv-").Append(tone).Append("\"><td class=\"part\"><span class=\"pico\">")
              .Append(CoverPage.Icon(r.Kind))
              .Append("</span>").Append(SvgPlot.Esc(r.Kind))
              .Append("<div class=\"uid\">").Append(SvgPlot.Esc(r.Part)).Append("</div></td>")
              .Append("<td class=\"dim\">");
            foreach (var item in r.Items)
                sb.Append("<span class=\"chip ").Append(tone).Append("\">")
                  .Append(SvgPlot.Esc(item)).Append("</span>");
            // The note line is written only when the note is non-empty, so rows without notes do
            // not get an empty div.
            if (r.Note.Length > 0)
                sb.Append("<div class=\"uid\">").Append(SvgPlot.Esc(r.Note)).Append("</div>");
            sb.Append("</td><td><span class=\"pill ").Append(PartVerdicts.Pill(r.State)).Append("\">")
              .Append(SvgPlot.Esc(PartVerdicts.Label(r.State))).Append("</span></td></tr>");
        }
        sb.Append("</tbody></table></div>")
          .Append("<div class=\"note\"><b>「이상 없음」은 이 검사에서 지적할 것이 ")
          .Append("나오지 않았다는 뜻</b>이며, 앞으로 고장이 나지 않는다는 보증이 아닙니다. ")
          .Append("<b>「확인하지 못함」은 불량이라는 뜻이 아닙니다</b> — ")
          .Append("이 등급에서 하지 않았거나 원리상 볼 수 없는 항목입니다. ")
          .Append("무엇을 왜 못 봤는지는 아래에 그대로 적혀 있습니다.</div>")
          .Append(SectionEnd);
    }

    internal static void SlotDiagram(StringBuilder sb, ReportData d)
    {
        var s = d.System;
        // PCIe 연결 상태는 여러 곳에서 씁니다(보드 도식의 슬롯 줄, 진단 문장).
        // 못 읽으면 "연결 없음"이 아니라 "읽을 수 없음"입니다. 보고서가 통째로
        // 죽지 않게 비웁니다. (드라이버가 막으면 WMI 쿼리가 COMException 으로
        // 나옵니다.)
        var links = TryPcie();

        // 메모리 구성 소견은 다른 등급의 보고서도 씁니다. 넘겨 받은 것을 쓰고,
        // 없으면 지금 읽어서 채웁니다.
        var mem = d.MemoryFindings ?? MemoryTheory.Judge(s.Memory);

        Section(sb, "01", "구성 진단도", (s.Board.Manufacturer + " " + s.Board.Product).Trim() + " · 자동 생성");
        // The board drawing gets the same link list as the findings below, so an empty list from a
        // failed read shows the same way in both.
        sb.Append("<div class=\"diag\">").Append(BoardDiagram.Render(s, links)).Append("</div>");
        var labels = SlotLabels.For(s.Memory);
        var plan = SlotPlacement.Plan(s.Memory, s.MemorySlotsTotal, labels);
        var notes = new List<string>();
        // Caption lines are joined with line breaks. The plan's caveat comes first, then either
        // the ambiguity note or the legend, but never both: the legend is used only when the slot
        // labels are unambiguous.
        if (!string.IsNullOrEmpty(plan.Caveat))
            notes.Add(plan.Caveat!);
        var ambiguity = SlotLabels.AmbiguityNote(labels);
        if (ambiguity != null)
        {
            notes.Add(ambiguity);
        }
        else
        {
            var legend = SlotLabels.LegendNote(labels);
            if (!string.IsNullOrEmpty(legend))
                notes.Add(legend);
        }
        if (notes.Count > 0)
            sb.Append("<p class=\"diagcaveat\">").Append(string.Join("<br>", notes)).Append("</p>");
        sb.Append("<div class=\"diagnotes\">");

        var peak = MemoryTheory.PeakGbPerSec(s.Memory);
        var ch = MemoryTheory.ChannelCount(s.Memory);
        sb.Append("<div class=\"dn ").Append(mem.Count == 0 ? "ok" : "warn").Append("\">")
          .Append("<b>메모리 ").Append(SvgPlot.Esc(MemoryTheory.Describe(s.Memory))).Append("</b>");
        // With no memory findings the wording depends on channel count, so only a multi-channel
        // setup, such as two channels, is called a normal channel configuration.
        if (mem.Count == 0) sb.Append(ch is > 1 ? " — 채널 구성이 정상입니다." : " — 구성에서 지적할 항목이 없습니다.");
        sb.Append("</div>");
        // Findings whose weight is Fixable are marked "bad"; every other weight is marked "warn".
        foreach (var f in mem)
            sb.Append("<div class=\"dn ")
              .Append(MemoryTheory.WeightOf(f.Issue) == MemoryWeight.Fixable ? "bad" : "warn")
              .Append("\"><b>").Append(SvgPlot.Esc(f.Detail)).Append("</b><br>")
              .Append(SvgPlot.Esc(f.Fix)).Append("</div>");
        var pf = d.PcieFindings ?? PcieVerdict.Judge(links, s.PrimaryGpu?.Name);
        foreach (var f in pf)
        {
            // Only a narrow-width finding is shown as a warning; every other PCIe issue is shown
            // as a slow-slot connection in the "bad" tone.
            var warn = f.Issue == PcieIssue.WidthNarrow;
            sb.Append("<div class=\"dn ").Append(warn ? "warn" : "bad").Append("\">")
              .Append("<b>").Append(SvgPlot.Esc(GpuNaming.DisplayFor(s.Gpus, f.Device))).Append(" — ")
              .Append(warn ? "연결 폭 확인" : "느린 슬롯에 연결됨").Append("</b><br>")
              .Append(SvgPlot.Esc(f.Detail))
              .Append("</div>");
        }

        // 속도 축 — 너비(x4/x16)가 아니라 연결 속도를 봅니다.
        // 느린 슬롯 소견이 이미 나왔으면 따로 적지 않습니다.
        var speed = d.PcieSpeed ?? PcieVerdict.JudgeSpeed(links, s.PrimaryGpu?.Name);
        // The value is true only when no finding is SpeedDegradedBySlot, so the speed line below
        // is skipped once a slow-slot finding has already been written.
        var slowFindings = pf.All(f => f.Issue != PcieIssue.SpeedDegradedBySlot);
        if (slowFindings)
        {
            string status, label;
            switch (speed.State)
            {
                // Ok and BoardLimit share the same "ok" status and label.
                case PcieVerdict.SpeedState.Ok:
                    status = "ok";
                    label = "PCIe 연결 속도 이상 없음";
                    break;
                case PcieVerdict.SpeedState.BoardLimit:
                    status = "ok";
                    label = "PCIe 연결 속도 이상 없음";
                    break;
                // 읽지 못한 것을 "병목 없음"으로 적지 않습니다. 중립 톤으로 둡니다.
                case PcieVerdict.SpeedState.NotMeasured:
                    status = "";
                    label = "PCIe 연결 속도를 확인하지 못했습니다";
                    break;
                default:
                    status = "warn";
                    label = "PCIe 연결 속도의 원인을 가리지 못했습니다";
                    break;
            }
            sb.Append("<div class=\"dn ").Append(status).Append("\"><b>").Append(SvgPlot.Esc(label))
              .Append("</b> — ").Append(SvgPlot.Esc(speed.Why)).Append("</div>");
        }

        // 보드가 슬롯마다 붙여 둔 이름으로 카드가 꽂힌 슬롯을 적습니다.
        // 슬롯 정보를 읽지 못했으면 건너뜁니다.
        var slots = d.PcieSlots;
        // A null or empty slot map skips the whole block. Inside it, a card is listed only if its
        // link has an instance id that is found in the map.
        if (slots != null && slots.Count > 0)
        {
            sb.Append("<div class=\"dn\"><b>확장 슬롯 연결</b><br>");
            foreach (var l in PcieSlotMap.OnePerCard(links))
            {
                if (!string.IsNullOrEmpty(l.InstanceId) && slots.TryGetValue(l.InstanceId, out var sl))
                    sb.Append(SvgPlot.Esc(PcieSlotMap.Describe(sl))).Append(" — ")
                      .Append(SvgPlot.Esc(GpuNaming.DisplayFor(s.Gpus, l.Device))).Append(" · ")
                      .Append(SvgPlot.Esc(l.Describe())).Append("<br>");
            }
            sb.Append("보드가 슬롯마다 붙여 둔 이름입니다. ")
              .Append("<b>같은 x8 이라도 어느 슬롯인지에 따라 뜻이 다릅니다</b> — ")
              .Append("x16 슬롯의 x8 은 카드나 레인 분배 사정이고, ")
              .Append("x4 슬롯의 x8 은 슬롯을 잘못 고른 것입니다.</div>");
        }

        // 전송 속도는 섹션 4 성능 실측에 있습니다.
        if (peak.HasValue)
        {
            // The peak value is only checked for presence here: the note is written when bandwidth
            // could be calculated, and the number itself is not printed.
            sb.Append("<div class=\"dn\">이론 최대 대역폭은 <b>부품 사양에서 계산한 값</b>입니다. ")
              .Append("실제 측정값은 04 성능 실측에 있으며, 측정 방식이 시중 프로그램과 달라 ")
              .Append("숫자를 직접 비교할 수 없습니다.</div>");
        }
        sb.Append("</div>").Append(SectionEnd);
    }

    private static IReadOnlyList<PcieLink> TryPcie()
    {
        // Only management, access and COM exceptions become an empty list; any other exception
        // still propagates out of the report.
        try { return PcieLinkProbe.Read(); }
        catch (Exception ex) when (ex is System.Management.ManagementException
                                 || ex is UnauthorizedAccessException
                                 || ex is System.Runtime.InteropServices.COMException)
        {
            // PCIe 는 보고서의 한 조각일 뿐입니다. 읽지 못했다고 보고서 전체를 중단하지 않고
            // "읽을 수 없는" 상태로 둡니다.
            return Array.Empty<PcieLink>();
        }
    }

    // 프로세서: 다른 프로그램의 CPUZ 표시와 비슷한 모양으로 갈라 냅니다.
    // 예) "AMD Ryzen 5 5600X 6-Core Processor" -> "Ryzen 5 5600X"
    //     "13th Gen Intel(R) Core(TM) i5-13400" -> "13th Gen Intel Core i5-13400"
    internal static string CpuShortName(string raw)
    {
        // Null and blank input both become the "unknown" placeholder before any parsing.
        var t = (raw ?? "").Trim();
        if (t.Length == 0) return "(알 수 없음)";
        // 상표 표기를 떼어 냅니다.
        t = t.Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "");
        var at = t.IndexOf(" @", StringComparison.Ordinal); // 클럭 표기 제거
        // The check is `at > 0`, so the text is cut only when " @" appears after at least one
        // character.
        if (at > 0) t = t[..at];
        // 군더더기 토큰 제거
        var parts = t.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(p => !p.EndsWith("-Core", StringComparison.OrdinalIgnoreCase)
                     && !p.Equals("Processor", StringComparison.OrdinalIgnoreCase)
                     && !p.Equals("CPU", StringComparison.OrdinalIgnoreCase)).ToList();
        // The loop keeps at least one token, so a name made only of a vendor word is not emptied.
        while (parts.Count > 1 && (parts[0].Equals("AMD", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("Intel", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("Genuine", StringComparison.OrdinalIgnoreCase)))
            parts.RemoveAt(0); // 제조사 접두는 떼고 모델명만
        var joined = string.Join(' ', parts).Trim();
        // If four or fewer characters remain, the cleaned full string is returned instead; for
        // example "AMD X1" becomes "X1", which is too short, so "AMD X1" is returned.
        return joined.Length > 4 ? joined : t.Trim();
    }

    // GPU: 공급자 접두(AMD/NVIDIA/Intel)만 정리하고 제품명을 유지합니다.
    internal static string GpuShortName(string raw)
    {
        // "NVIDIA GeForce RTX 3060" becomes "GeForce RTX 3060"; only leading vendor words are
        // removed, and the loop stops once a single token remains.
        var t = (raw ?? "").Trim();
        if (t.Length == 0) return "(알 수 없음)";
        t = t.Replace("(R)", "").Replace("(TM)", "").Replace("(tm)", "");
        var parts = t.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (parts.Count > 1 && (parts[0].Equals("AMD", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("Intel", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("NVIDIA", StringComparison.OrdinalIgnoreCase)))
            parts.RemoveAt(0);
        var joined = string.Join(' ', parts).Trim();
        return joined.Length > 0 ? joined : t.Trim();
    }

    // ---- 공용 기하 보조 ----

    /// <summary>
    /// 글자 수 기준으로 줄을 나눕니다. 줄 수가 차면 나머지는 마지막 줄에 이어 붙입니다.
    /// </summary>
    internal static string[] Wrap(string text, int perLine, int maxLines)
    {
        // A blank or null text returns a single "-" line, so callers always get at least one line.
        var words = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return new[] { "-" };

        var lines = new List<string>();
        var sb = new StringBuilder();
        foreach (var w in words)
        {
            // A line is closed only while fewer than maxLines lines exist. After that, every
            // remaining word goes onto the last line. Example: "aa bb cc dd" with perLine 5 and
            // maxLines 2 gives "aa bb" and "cc dd". With maxLines 1 it gives one line. A single
            // word longer than perLine is never split.
            if (sb.Length > 0 && sb.Length + 1 + w.Length > perLine
                && lines.Count + 1 < maxLines)
            {
                lines.Add(sb.ToString());
                sb.Clear();
            }
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(w);
        }
        if (sb.Length > 0) lines.Add(sb.ToString());
        return lines.ToArray();
    }

    /// <summary>
    /// When both are given, an explicit anchor overrides the mid flag. maxWidth makes SVG stretch
    /// or squeeze both the spacing and the glyphs to exactly that width.
    /// </summary>
    private static string Txt(double x, double y, string t, double size,
                              string fill, bool bold = false, bool mid = false,
                              string? anchor = null, double? maxWidth = null) =>
        $"<text x=\"{SvgPlot.F(x, "0.#")}\" y=\"{SvgPlot.F(y, "0.#")}\" font-size=\"{SvgPlot.F(size, "0.#")}\" fill=\"{fill}\""
        + (bold ? " font-weight=\"700\"" : "")
        + (anchor != null ? " text-anchor=\"" + anchor + "\""
           : (mid ? " text-anchor=\"middle\"" : ""))
        // 폭이 주어지면 글자를 그 폭에 맞춰 늘이거나 줄입니다.
        + (maxWidth is double mw ? " textLength=\"" + SvgPlot.F(mw, "0.#") + "\" lengthAdjust=\"spacingAndGlyphs\"" : "")
        + ">" + SvgPlot.Esc(t) + "</text>";

    /// <summary>메모리 슬롯 이름을 채널 이름과 끝 번호로 줄입니다. 채널을 모르면 네 글자로 자릅니다.</summary>
    internal static string ShortSlot(string slot)
    {
        if (string.IsNullOrWhiteSpace(slot)) return "-";
        var ch = TalveLor.Core.Bench.MemoryTheory.ChannelOf(slot);
        // ChannelOf decides the channel. When it has none, the trimmed slot name is cut to four
        // characters through Trim.
        if (ch is null) return Trim(slot.Trim(), 4);
        // Only the last digit of all digits in the name is kept; for example, a slot containing
        // "DIMM0" gives tail "0", which is appended to the channel name.
        var digits = new string(slot.Where(char.IsDigit).ToArray());
        var tail = digits.Length > 0 ? digits[^1].ToString() : "";
        return ch + tail;
    }

    /// <summary>
    /// Hangul syllables (U+AC00–U+D7A3) count as 8 units and all other characters as 4.6; for
    /// example, "메모리 A" gives 3×8 + 2×4.6 = 33.2.
    /// </summary>
    private static double CaptionWidth(string s) =>
        s.Sum(c => c >= 0xAC00 && c <= 0xD7A3 ? 8.0 : 4.6);

    /// <summary>
    /// The caption is centred between x0 and x1 at a fixed y of 190, and fitted to the span width
    /// but never narrower than 26; for example, x0 = 100 and x1 = 120 give centre 110 and width 26.
    /// </summary>
    private static string GroupCaption(int x0, int x1, string text) =>
        Txt((x0 + x1) / 2.0, 190, text, 8, "#8A857D", mid: true,
            maxWidth: Math.Max(26, x1 - x0));

    /// <summary>
    /// Longer strings are cut to n−1 characters plus an ellipsis, so the result is exactly n
    /// characters; for example, "ChannelA" with n = 4 gives "Cha…".
    /// </summary>
    internal static string Trim(string s, int n) =>
        string.IsNullOrEmpty(s) ? "-" : (s.Length > n ? s[..(n - 1)] + "…" : s);
}
