/*
 * Renders the write-speed section of the HTML report and the drive's stored error and self-test
 * logs, appending all markup to a caller-owned StringBuilder. WriteSpeedBlock either prints a
 * not-written notice and returns early, or it writes summary cells, the cliff description and then
 * WriteCurveChart. WriteCurveChart draws the SVG chart and ends with the diagnosis text from
 * HeatsinkNote. ErrorLogTable and SelfTestTable print nothing when their list is null or empty.
 * The small helpers at the end format SMART wear values and three-cell table rows.
 */
using System.Text;
using TalveLor.Core.Storage;

namespace TalveLor.Core.Report;

public static partial class HtmlReport
{
    // 쓰기 속도 곡선과 온도를 같은 차트에 그린다.
    // 전송 크기는 그대로인데 우측 구간 속도와 온도가 같은 시점부터
    // 변하면 방열 쪽으로 판단할 근거이고, 온도가 함께 변하지 않으면
    // 캐시(SLC) 고갈 쪽이다.
    private static void WriteCurveChart(StringBuilder sb, WriteSpeed w)
    {
        var cv = w.Curve;
        // Fewer than four samples is too few to draw a meaningful curve, so the chart is skipped
        // entirely, along with its legend and heat note.
        if (cv == null || cv.Count < 4) return;
        double lastSec = cv[cv.Count - 1].AtSecond;
        if (lastSec <= 0) return;
        long lastMb = cv[cv.Count - 1].CumulativeMb;
        // The x axis uses cumulative megabytes only when every value is non-negative and never
        // decreases, so the last sample is the maximum and the position stays within 0..1.
        // Otherwise it falls back to elapsed time.
        bool byBytes = lastMb > 0 && cv.All(p => p.CumulativeMb >= 0)
                       && cv.Zip(cv.Skip(1)).All(z => z.Item2.CumulativeMb >= z.Item1.CumulativeMb);

        float Axis(WriteSample p) => byBytes
            ? (float)((double)p.CumulativeMb / lastMb)
            : (float)(p.AtSecond / lastSec);

        const float W = 600, H = 150;
        // The top of the speed scale is rounded up to a multiple of 250 MB/s so the label reads
        // cleanly. For example, a peak of 1830 becomes 2000.
        float max = (float)cv.Max(p => p.Mbps);
        if (max <= 0f) return;
        max = (float)(Math.Ceiling(max / 250.0) * 250.0);

        var temps = cv.Where(p => p.TemperatureC is { } t && float.IsFinite(t)).ToList();

        // Builds an SVG points list, skipping samples with no value or a non-finite value. The
        // value hi maps to the top (y=0) and lo maps to the bottom (y=H). A flat range is drawn at
        // mid-height, and y is clamped so outliers stay inside the plot.
        string Pts(Func<WriteSample, float?> pick, float lo, float hi)
        {
            var p = new StringBuilder();
            bool first = true;
            foreach (var s in cv)
            {
                if (pick(s) is not { } v || !float.IsFinite(v)) continue;
                float x = W * Axis(s);
                float y = Math.Abs(hi - lo) < 1e-6f ? H / 2f : H * (hi - v) / (hi - lo);
                if (!first) p.Append(' ');
                p.Append(SvgPlot.F(x)).Append(',').Append(SvgPlot.F(Math.Clamp(y, 0f, H)));
                first = false;
            }
            return p.ToString();
        }

        // Temperature needs at least four finite readings. This same count also guarantees that
        // HeatsinkNote gets a non-empty list.
        bool hasTemp = temps.Count >= 4;
        float tLo = 20, tHi = 80;
        if (hasTemp)
        {
            float a = temps.Min(p => p.TemperatureC!.Value);
            float b = temps.Max(p => p.TemperatureC!.Value);
            // The temperature axis is padded by 2°C and snapped outward to tens, with a span of at
            // least 20°C. For example, 41–63 gives 30–70, while 42–45 gives 40–50, which is then
            // widened to 40–60.
            tLo = 10f * (float)Math.Floor((a - 2f) / 10.0);
            tHi = 10f * (float)Math.Ceiling((b + 2f) / 10.0);
            if (tHi - tLo < 20f) tHi = tLo + 20f;
        }

        sb.Append("<div class=\"legend\"><span><i style=\"background:#0E8A7E\"></i>쓰기 속도</span>");
        if (hasTemp)
            sb.Append("<span><i style=\"background:#A8661C\"></i>저장장치 온도</span>");
        sb.Append("</div>");

        const float L = 46, T = 12;
        sb.Append($"<div class=\"chart\"><svg viewBox=\"0 0 {SvgPlot.F(W + L + 88f)} {SvgPlot.F(H + 40f)}\" role=\"img\" aria-label=\"쓰기 속도와 저장장치 온도\">")
          .Append($"<g transform=\"translate({SvgPlot.F(L)},{SvgPlot.F(T)})\">");
        // Five gridlines at quarters of the height: 0, 37.5, 75, 112.5 and 150.
        for (int i = 0; i <= 4; i++)
        {
            float y = H * i / 4f;
            sb.Append($"<line x1=\"0\" y1=\"{SvgPlot.F(y)}\" x2=\"{SvgPlot.F(W)}\" y2=\"{SvgPlot.F(y)}\" stroke=\"#E7E4DE\" stroke-width=\"1\" opacity=\".7\"/>");
        }

        // 캐시 한계선을 정한 기준과 같은 곳(양)에서 긋는다 — 꺾인 점에서 그으면 곡선과 어긋나기도 한다
        var co = WriteCurve.FindCliff(cv, w.WrittenMb);
        // The line is drawn only when the cliff lies strictly inside the run. A cliff at either
        // end would coincide with the plot border.
        if (co is not null && co.AtSecond > 0 && co.AtSecond < lastSec)
        {
            // Uses the same axis as the curve: AtMb when plotting by bytes, otherwise AtSecond.
            float cx = W * (byBytes && lastMb > 0 ? (float)((double)co.AtMb / lastMb) : (float)(co.AtSecond / lastSec));
            sb.Append($"<line x1=\"{SvgPlot.F(cx)}\" y1=\"0\" x2=\"{SvgPlot.F(cx)}\" y2=\"{SvgPlot.F(H)}\" stroke=\"#45413C\" stroke-width=\"1.2\" stroke-dasharray=\"3 3\" opacity=\".55\"/>")
              .Append($"<text x=\"{SvgPlot.F(cx + 4)}\" y=\"12\" class=\"ax\" style=\"paint-order:stroke;stroke:#FFF;stroke-width:3\">캐시 한계</text>");
        }

        // The temperature line is appended before the speed line, so the speed curve is painted on
        // top.
        if (hasTemp)
            sb.Append($"<polyline fill=\"none\" stroke=\"#A8661C\" stroke-width=\"1.6\" stroke-dasharray=\"6 3\" points=\"{Pts(p => p.TemperatureC, tLo, tHi)}\"/>");
        sb.Append($"<polyline fill=\"none\" stroke=\"#0E8A7E\" stroke-width=\"2.2\" points=\"{Pts(p => (float)p.Mbps, 0, max)}\"/>");

        sb.Append("</g>")
          .Append($"<text x=\"{SvgPlot.F(L - 6)}\" y=\"{SvgPlot.F(T + 4)}\" class=\"ax\" text-anchor=\"end\">{SvgPlot.F(max, "N0")}</text>")
          .Append($"<text x=\"{SvgPlot.F(L - 6)}\" y=\"{SvgPlot.F(T + H)}\" class=\"ax\" text-anchor=\"end\">0</text>")
          .Append($"<text x=\"{SvgPlot.F(L - 6)}\" y=\"{SvgPlot.F(T + H + 14)}\" class=\"ax\" text-anchor=\"end\">MB/s</text>");
        if (hasTemp)
            sb.Append($"<text x=\"{SvgPlot.F(L + W + 5)}\" y=\"{SvgPlot.F(T + 4)}\" class=\"ax\" fill=\"#A8661C\">{SvgPlot.F(tHi, "0")}°C</text>")
              .Append($"<text x=\"{SvgPlot.F(L + W + 5)}\" y=\"{SvgPlot.F(T + H)}\" class=\"ax\" fill=\"#A8661C\">{SvgPlot.F(tLo, "0")}°C</text>");

        // Sizes of 1000 MB or more are shown in GB with one decimal, so 24576 MB reads "24.6GB".
        // Smaller sizes stay in MB.
        string endLabel = byBytes
            ? (lastMb >= 1000 ? $"{lastMb / 1000.0:0.#}GB" : $"{lastMb:N0}MB")
            : SvgPlot.F((float)lastSec, "0") + "초";
        sb.Append($"<text x=\"{SvgPlot.F(L)}\" y=\"{SvgPlot.F(T + H + 22)}\" class=\"ax\">{(byBytes ? "0GB" : "0초")}</text>")
          .Append($"<text x=\"{SvgPlot.F(L + W)}\" y=\"{SvgPlot.F(T + H + 22)}\" class=\"ax\" text-anchor=\"end\">{SvgPlot.Esc(endLabel)}</text></svg></div>");

        sb.Append($"<div class=\"note\">{HeatsinkNote(w, hasTemp, temps)}</div>");
    }

    /// <summary>
    /// 방열판으로 풀 수 있는지와 풀 수 없는지를 처방전이 아니라 진단 문장으로 둔다.
    /// 표본이 모자라면 원인을 가리지 못했다고 적는다 — 열 때문이라고 단정하지 않는다.
    /// </summary>
    private static string HeatsinkNote(WriteSpeed w, bool hasTemp,
        IReadOnlyList<WriteSample> temps)
    {
        // Without temperature readings, the note states that heat and cache exhaustion cannot be
        // told apart, instead of guessing.
        if (!hasTemp)
            return "<b>저장장치 온도를 읽지 못했습니다</b> — 위 곡선은 속도만입니다. "
                 + "속도가 떨어진 이유가 열인지 캐시 고갈인지 <b>이 검사로는 가릴 수 없습니다.</b>";

        float max = temps.Max(p => p.TemperatureC!.Value);
        // The rise is measured from the first finite reading to the maximum, not from the minimum.
        // A drive that cools before heating up still shows its rise against the starting value.
        float start = temps[0].TemperatureC!.Value, rise = max - start;

        bool? slowedByHeat = w.HeatVerdict.SlowedByHeat;
        // A retention below 80% counts as a slowdown. When retention is missing, declined stays
        // false and the branch judges by temperature rise alone.
        bool declined = w.RetentionPercent is { } r && r < 80d;

        var sb = new StringBuilder();
        sb.Append($"<b>쓰는 동안 온도</b> — 시작 {SvgPlot.F(start, "0")}°C 에서 최고 {SvgPlot.F(max, "0")}°C 까지 {SvgPlot.F(rise, "0")}°C 올랐습니다. ");

        if (!declined)
        {
            // Even when speed held, a rise of 20°C or more gets a warning.
            sb.Append(rise >= 20f
                ? "<b>속도는 유지됐지만 온도가 많이 올랐습니다</b> — 지금은 문제가 없으나 여름철이나 더 긴 작업에서는 느려질 수 있습니다."
                : "속도와 온도 모두 안정적입니다.");
        }
        else if (slowedByHeat == true)
        {
            sb.Append("<b>속도가 떨어질 때 온도도 함께 올랐습니다</b> — "
                    + "열 때문에 느려졌을 가능성이 있습니다. M.2 방열판이 붙어 있는지, "
                    + "붙어 있다면 케이스 통풍이 되는지 확인해 보시기 바랍니다.");
        }
        else if (slowedByHeat == false)
        {
            sb.Append("<b>온도는 크게 안 올랐는데 속도가 떨어졌습니다</b> — "
                    + "열이 아니라 <b>캐시(SLC 버퍼) 고갈</b>로 보입니다. "
                    + "이 제품의 구조상 정상이며 방열판으로 해결되지 않습니다.");
        }
        else
        {
            sb.Append("<b>속도가 떨어졌지만 원인을 가리지 못했습니다</b> — "
                    + "온도 표본이 모자랍니다.");
        }

        // 방열판이 붙어 있는지는 읽을 수 없다 — 당연한 말이지만 빼지 않는다.
        sb.Append("<br>⚠\uFE0F <b>방열판이 붙어 있는지는 저희가 볼 수 없습니다</b> — "
                + "온도와 속도만 재서 말씀드리는 것입니다.");
        return sb.ToString();
    }

    internal static void WriteSpeedBlock(StringBuilder sb, ReportData d)
    {
        var w = d.WriteSpeed;
        sb.Append("<div class=\"subh\">쓰기 속도</div>");
        // This also covers a missing result (null). In that case the written amount is treated as
        // 0 and the default reason is shown.
        if (w is null || !w.Ok)
        {
            long written = w?.WrittenMb ?? 0;
            sb.Append($"<div class=\"empty\">{SvgPlot.Esc(w?.Unavailable ?? "이 등급에서는 저장장치에 쓰지 않았습니다")}<br>" +
                      $"<b>{SvgPlot.Esc(WriteBudget.DescribeWritten(written))}</b>" +
                      (written > 0 ? " — 쓰다가 중단되어 이만큼만 기록됐습니다." : " — 수명과 사용 이력이 변하지 않았습니다."));
            if (!string.IsNullOrWhiteSpace(w?.TargetNote))
                sb.Append($"<br>{SvgPlot.Esc(w.TargetNote!)}");
            sb.Append("</div>");
            return;
        }

        sb.Append("<div class=\"grounds\">");
        Ground(sb, "초반 쓰기", w.PeakMbps is { } a ? SvgPlot.F(a, "N0") + " MB/s" : "-", "빈 상태에서 쓸 때의 속도입니다");
        Ground(sb, "후반 쓰기", w.SustainedMbps is { } b ? SvgPlot.F(b, "N0") + " MB/s" : "-", "계속 쓸 때 유지되는 속도입니다");
        // HeatVerdict is deconstructed here. hv is tri-state, and null leaves the cell without an
        // ok/bad class.
        var (hv, hvText) = w.HeatVerdict;
        Ground(sb, "속도 유지율",
            w.RetentionPercent is { } pct ? SvgPlot.F(pct, "0") + "%" : "판단 안 함",
            hvText, hv == true ? "bad" : hv == false ? "ok" : "");
        sb.Append("</div>");
        if (!string.IsNullOrWhiteSpace(w.TargetNote))
            sb.Append($"<div class=\"note\"><b>판정 대상</b> — {SvgPlot.Esc(w.TargetNote!)}</div>");
        // 캐시 구간이 어디서 끝나는지가 실무 결론이다 — 곡선은 그 근거다.
        string? cliff = WriteCurve.Describe(w.Curve, w.WrittenMb);
        if (cliff is not null)
            sb.Append($"<div class=\"note\">{SvgPlot.Esc(cliff)}</div>");
        WriteCurveChart(sb, w);

        // The deep-write note appears only after at least 65536 MB (64 × 1024) was written. It
        // calls FindCliff again with the same inputs the chart used.
        if (w.WrittenMb >= 65536L)
            sb.Append($"<div class=\"note\"><b>저장장치 정밀 검사</b> — "
                    + $"{DeepWrite.Describe(w.WrittenMb, w.HitTimeCap, WriteCurve.FindCliff(w.Curve, w.WrittenMb))}"
                    + "</div>");

        sb.Append($"<div class=\"note\"><b>{SvgPlot.Esc(WriteBudget.DescribeWritten(w.WrittenMb))}</b> — "
                + "위 「사용 이력」은 <b>이번 쓰기 이전</b> 값이며, "
                + "다음 검사 때는 여기에 이 양이 더해져 보입니다.<br>"
                + "이 값은 <b>캐시 구간의 속도</b>이며, 수십 GB 를 연속으로 복사하면 "
                + "속도가 더 낮아질 수 있습니다. 캐시를 다 채우려면 그만큼을 써야 하는데, "
                + "<b>고객 저장장치의 수명을 아끼기 위해 하지 않습니다.</b><br>"
                + "속도가 떨어지면서 온도가 함께 오르면 <b>열 때문일 수 있습니다</b> — "
                + "부품 불량이 아니라 방열·통풍 쪽을 확인해 볼 일입니다.</div>");
    }
    internal static void ErrorLogTable(StringBuilder sb, ReportData d)
    {
        var logs = d.ErrorLogs;
        // A null or empty list adds nothing, not even the heading.
        if (logs is null || logs.Count == 0) return;
        sb.Append("<div class=\"subh\">드라이브에 남아 있던 오류 기록</div>")
          .Append("<div class=\"tw\"><table><thead><tr><th>디스크</th>")
          .Append("<th>내용</th><th class=\"num\">매체 오류</th></tr></thead><tbody>");
        foreach (var e in logs)
        {
            // When the log could not be read, the count is forced to 0 but shown as a dash. This
            // keeps an unread log from looking like a clean "0건" pass.
            int media = e.Log.Ok ? e.Log.Media.Count : 0;
            sb.Append($"<tr><td class=\"part\">{SvgPlot.Esc(e.Model)}</td>")
              .Append($"<td{(e.Log.Ok ? "" : " class=\"dim\"")}>{SvgPlot.Esc(e.Log.Summary())}</td>")
              .Append($"<td class=\"num\">{(e.Log.Ok
                  ? (media == 0 ? "<span class=\"pill pass\">0건</span>" : $"<span class=\"pill fail\">{media}건</span>")
                  : "<span class=\"dim\">—</span>")}</td></tr>");
        }
        sb.Append("</tbody></table></div>")
          .Append("<div class=\"note\">이 기록은 검사 중에 생긴 것이 아니라 ")
          .Append("<b>드라이브가 살아온 내내 쌓인 것</b>입니다. ")
          .Append("매체·데이터 오류가 아닌 기록은 운영체제가 기능 지원 여부를 ")
          .Append("확인한 흔적인 경우가 대부분이라 불량으로 보지 않습니다.</div>");
    }

    internal static void SelfTestTable(StringBuilder sb, ReportData d)
    {
        var logs = d.SelfTests;
        if (logs is null || logs.Count == 0) return;
        sb.Append("<div class=\"subh\">드라이브에 남아 있던 자체진단 기록</div>")
          .Append("<div class=\"tw\"><table><thead><tr><th>디스크</th><th>검사</th>")
          .Append("<th>결과</th><th class=\"num\">기록 시점</th></tr></thead><tbody>");
        foreach (var e in logs)
        {
            // A drive whose log is unreadable, or readable but empty, gets a single row spanning
            // three columns. Unreadable supplies the text only in the failed-read case.
            if (!e.Log.Ok || !e.Log.HasRecords)
            {
                string note = e.Log.Ok ? "기록 없음 (미지원이거나 한 번도 돌린 적 없음)" : e.Log.Unreadable!;
                sb.Append($"<tr><td class=\"part\">{SvgPlot.Esc(e.Model)}</td>")
                  .Append($"<td colspan=\"3\" class=\"dim\">{SvgPlot.Esc(note)}</td></tr>");
                continue;
            }
            // At most the first ten records per drive are listed.
            foreach (var r in e.Log.Records.Take(10))
            {
                // The checks run in order: Failed, then Passed, then Aborted. Aborted and unknown
                // results share the neutral style and differ only in their text.
                string cls = r.Failed ? "fail" : r.Passed ? "pass" : r.Aborted ? "neutral" : "neutral";
                string text = r.Failed ? "실패" : r.Passed ? "통과" : r.Aborted ? "중단" : "확인 불가";
                sb.Append($"<tr><td class=\"part\">{SvgPlot.Esc(e.Model)}</td>")
                  .Append($"<td>{SvgPlot.Esc(r.Kind)}</td>")
                  .Append($"<td><span class=\"pill {cls}\">{text}</span> <span class=\"dim\">{SvgPlot.Esc(r.ResultText)}</span>")
                  .Append("</td>")
                  .Append($"<td class=\"num\">통전 {r.PowerOnHours:N0}시간</td></tr>");
            }
        }
        sb.Append("</tbody></table></div>")
          .Append("<div class=\"note\">이 기록은 <b>드라이브가 스스로 남겨 둔 것</b>으로, ")
          .Append("제조사 공장 검사분과 이전 사용 기록이 함께 들어 있습니다. ")
          .Append("본 검사가 새로 실행한 것이 아닙니다.<br>")
          .Append("<b>실패 기록이 있으면 그 자체가 유통사 교환 요청의 근거</b>가 됩니다. ")
          .Append("「중단」은 사람이 멈춘 것이라 불량이 아닙니다.</div>");
    }

    /// <summary>
    /// Totals of 1000 GB or more switch to TB with one decimal, so 1536 GB shows as "1.5TB". A
    /// missing value shows "-".
    /// </summary>
    private static string Written(SmartLife k)
        => k.WrittenGb is { } g ? (g >= 1000 ? SvgPlot.F(g / 1000.0, "0.0") + "TB" : SvgPlot.F(g, "0") + "GB") : "-";

    /// <summary>
    /// Only the fields that are present are joined with " · ". Media errors appear only when above
    /// zero. If no field is present, the unreadable reason or "-" is returned.
    /// </summary>
    private static string Life(SmartLife k)
    {
        var p = new List<string>();
        if (k.PercentUsed is { } u) p.Add($"소모 {u}%");
        // 예비공간이 100 을 넘으면 규격 밖 값으로 드러낸다.
        if (k.SpareRemainPercent is { } s) p.Add(s <= 100 ? $"예비 {s}%" : "예비 — 규격 밖 값");
        if (k.TemperatureC is { } t) p.Add($"{t:0}°C");
        if (k.MediaErrors is { } m && m > 0) p.Add($"매체 오류 {m}건");
        return p.Count > 0 ? string.Join(" · ", p) : (k.Unreadable ?? "-");
    }

    /// <summary>
    /// All three cells go through SvgPlot.Esc, with the third cell dimmed.
    /// </summary>
    private static void Row(StringBuilder sb, string k, string v, string sub)
        => sb.Append($"<tr><td class=\"part\">{SvgPlot.Esc(k)}</td><td>{SvgPlot.Esc(v)}</td><td class=\"dim\">{SvgPlot.Esc(sub)}</td></tr>");
}
