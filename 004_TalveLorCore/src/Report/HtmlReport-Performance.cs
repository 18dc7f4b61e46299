/*
 * Writes the performance section: the composite score box, a table of measured metrics with their
 * spread, and, when baselines exist, the deviation from expected values drawn as small SVG bullet
 * bars. Performance reads the bench results and baseline map from ReportData, and BulletSvg draws
 * one bar per comparable metric. The notes at the end state the measurement conditions and how to
 * read the spread.
 */
using System;
using System.Linq;
using System.Text;
using TalveLor.Core.Bench;

namespace TalveLor.Core.Report;

public static partial class HtmlReport
{
    internal static void Performance(StringBuilder sb, ReportData d)
    {
        // With no bench results or no metrics, only the reason from BenchScore.WhyMissing is shown
        // and the section is closed straight away.
        if (d.Bench == null || d.Bench.Metrics.Count == 0)
        {
            Section(sb, "04", "성능 실측", "이번 검사에서는 재지 않았습니다");
            sb.Append("<div class=\"empty\">")
              .Append(SvgPlot.Esc(BenchScore.WhyMissing(d.Grade.Benchmark, d.Verdict)))
              .Append("</div>")
              .Append(SectionEnd);
            return;
        }
        var hasExpected = d.Expected is { Count: > 0 };
        // Both counts are the minimum over all baseline entries, so the subtitle states the
        // weakest baseline; for example, entries built from 12 and 5 machines show 5.
        var units = hasExpected ? d.Expected!.Values.Min(e => e.DistinctUnits) : 0;
        var samples = hasExpected ? d.Expected!.Values.Min(e => e.SampleCount) : 0;
        var sub = hasExpected
            ? $"동일 구성 {units}대 · 검사 {samples}건 기준"
            : "기준선 축적 전 — 측정값만 기록";
        Section(sb, "04", "성능 실측", sub);

        // TalveLor 점수 — 최상단
        var score = BenchScore.Enabled ? BenchScore.Of(d.Bench) : Array.Empty<ScoreItem>();
        if (score.Count > 0)
        {
            // Only the Integrated GPU class is scored without graphics. A null total shows a dash
            // with an explanation, while the partial scores are still listed.
            var withGpu = d.System.GpuClass != GpuClass.Integrated;
            var total = BenchScore.Total(score, withGpu);
            sb.Append("<div class=\"scorebox\">");
            if (total.HasValue)
                sb.Append("<div class=\"scoretotal\"><div class=\"k\">TalveLor 점수</div>")
                  .Append("<div class=\"v\">").Append(total.Value.ToString("N0")).Append("</div>")
                  .Append("<div class=\"s\">").Append(SvgPlot.Esc(BenchScore.Describe(total.Value))).Append("</div></div>");
            else
                sb.Append("<div class=\"scoretotal\"><div class=\"k\">TalveLor 점수</div>")
                  .Append("<div class=\"v\">—</div>")
                  .Append("<div class=\"s\">그래픽 성능을 재지 못해 종합 점수는 내지 않았습니다. ")
                  .Append("부분 점수는 아래에 그대로 있습니다.</div></div>");
            sb.Append("<div class=\"scoreparts\">");
            foreach (var (key, label, weight) in BenchScore.Weights)
            {
                var g = BenchScore.Group(score, key);
                // Groups for which BenchScore.Group returns null are left out, so the part list
                // can be shorter than the weight list.
                if (g == null) continue;
                sb.Append("<div class=\"sp\"><b>").Append(g.Value.ToString("N0"))
                  .Append("</b><span>").Append(SvgPlot.Esc(label));
                var share = BenchScore.Share(score, key);
                // The share is a fraction shown as a percentage with one decimal; for example,
                // 0.325 is printed as 32.5%.
                if (share.HasValue)
                    sb.Append(" <small>").Append(SvgPlot.F((float)(share.Value * 100), "0.#")).Append("%</small>");
                sb.Append("</span></div>");
            }
            sb.Append("</div></div>");
            sb.Append("<div class=\"note\"><b>TalveLor 점수는 다른 벤치마크 점수와 ")
              .Append("비교할 수 없습니다.</b> 기준기(")
              .Append(SvgPlot.Esc("라이젠 5 5600X · B550 · DDR4-3200 2채널 · RTX 3060 · 970 EVO Plus 500GB"))
              .Append(")를 ")
              .Append(1000.ToString("N0"))
              .Append("점으로 놓고 잰 값이며, <b>점수로 합격·불합격을 가르지 않습니다</b> — ")
              .Append("사양이 낮은 부품은 원래 점수가 낮습니다. ")
              .Append(BenchScore.SectionCount(score))
              .Append("부문(").Append(SvgPlot.Esc(BenchScore.SectionNames(score)))
              .Append(")으로 산출했으며 <b>부문 수가 다른 점수끼리는 비교하지 않습니다.</b> ")
              .Append("괄호 안 백분율은 그 부문이 종합 점수에서 쥔 몫입니다. ")
              .Append("계산식 판 ").Append(5)
              .Append(" · 판이 다른 점수끼리는 비교하지 않습니다.</div>");
        }

        if (!hasExpected)
        {
            sb.Append("<div class=\"note\"><b>아직 비교 기준이 없습니다.</b> 같은 구성의 검사 ")
              .Append("기록이 쌓이면 그때부터 <b>기대치 대비 편차</b>로 판정합니다. ")
              .Append("지금은 측정값만 기록하며, <b>이 수치만으로 좋다·나쁘다를 판정하지 않습니다.</b></div>");
        }

        sb.Append("<div class=\"tw\"><table><thead><tr><th>측정 항목</th>")
          .Append("<th class=\"num\">실측</th>");
        sb.Append("<th class=\"num\">재현성</th>");
        if (hasExpected) sb.Append("<th>기대치 대비</th><th class=\"num\">편차</th>");
        sb.Append("</tr></thead><tbody>");
        foreach (var m in d.Bench.Metrics)
        {
            // NaN marks a failed measurement, and it is shown as "cannot measure" rather than as a
            // number.
            var v = double.IsNaN(m.Value) ? (double?)null : m.Value;
            // 재현성 — 값이 흩어진 폭을 숨기지 않고 적습니다.
            // 흔들림이 큰 값은 점수에서 뺐다고 함께 적습니다.
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(m.Label))
              .Append(m.Comparable ? "" : " <span class=\"dim\">(※)</span>")
              .Append("</td>")
              .Append("<td class=\"num\">")
              .Append(v == null ? "<span class=\"dim\">측정 불가</span>"
                                : SvgPlot.F(v.Value, "0.0") + " " + SvgPlot.Esc(m.Unit))
              .Append("</td>");
            // The spread is shown only when at least two finite samples exist. A reliable metric
            // shows one decimal. An unreliable one shows a whole percent together with a note that
            // it was left out of the score.
            sb.Append("<td class=\"num\">")
              .Append(m.Samples.Count(double.IsFinite) < 2
                  ? "<span class=\"dim\">-</span>"
                  : m.IsReliable
                      ? "±" + SvgPlot.F(m.SpreadPercent, "0.0") + "%"
                      : "<span class=\"warn\">±" + SvgPlot.F(m.SpreadPercent, "0") + "% — 점수에서 제외</span>")
              .Append("</td>");
            if (hasExpected)
            {
                var exp = d.Expected!.TryGetValue(m.Key, out var e) ? e : null;
                // 편차를 낼 수 없는 항목은 재지 않은 것으로 칩니다.
                // 낮음·높음으로 부수지 않습니다 — 판정할 수 없는 것을 판정한 것처럼 보이게 하지 않습니다.
                var pct = exp != null && m.IsReliable && m.Comparable
                    ? Deviation.Percent(m.Value, exp.Expected, m.LowerIsBetter)
                    : double.NaN;
                var band = Deviation.Classify(pct);
                // The checks run in order: not comparable, then no baseline, then unreliable, and
                // only after these is the bullet bar drawn.
                sb.Append("<td>")
                  .Append(!m.Comparable ? "<span class=\"dim\">비교 대상 아님</span>"
                          : exp == null ? "<span class=\"dim\">기준선 없음</span>"
                          : !m.IsReliable ? "<span class=\"dim\">회차별 편차 "
                              + SvgPlot.F(m.SpreadPercent, "0") + "% — 재측정 권고</span>"
                          : BulletSvg(pct, band))
                  .Append("</td>");
                // Positive and zero deviations get an explicit plus sign; for example, 3.2 prints
                // "+3.2%", 0 prints "+0.0%" and −4 prints "-4.0%".
                sb.Append("<td class=\"num\">")
                  .Append(double.IsNaN(pct) ? "<span class=\"dim\">-</span>"
                          : ((pct >= 0 ? "+" : "") + SvgPlot.F(pct, "0.0") + "%"))
                  .Append("</td>");
            }
            sb.Append("</tr>");
        }
        sb.Append("</tbody></table></div>");
        if (d.Bench.Metrics.Any(m => !m.Comparable))
        {
            sb.Append("<div class=\"note\">(※) 표가 붙은 항목은 <b>다른 프로그램이 표시하는 ")
              .Append("숫자와 직접 비교할 수 없습니다.</b> 저희는 메모리 전체를 흩어 짚으며 ")
              .Append("<b>주소를 찾아가는 시간까지</b> 함께 재기 때문에 값이 크게 나옵니다. ")
              .Append("실제 사용에 더 가까운 값이며, <b>같은 PC 를 다시 검사할 때 비교하는 ")
              .Append("용도</b>입니다. 이 숫자만으로 좋다·나쁘다를 판정하지 않으며, ")
              .Append("<b>점수에도 넣지 않습니다.</b></div>");
        }

        var env = d.Bench.Environment;
        sb.Append("<div class=\"note\"><b>측정 조건</b> — ")
          .Append("전원 계획 ").Append(SvgPlot.Esc(string.IsNullOrWhiteSpace(env.PowerPlan)
          ? "확인 불가" : env.PowerPlan)).Append(" · 메모리 ")
          .Append(env.MemoryModules).Append("개 ").Append(env.MemoryClockMhz).Append("MHz")
          .Append(MemoryProfileState.Of(d.System.Memory) switch
          {
              ProfileState.Enabled => " (프로파일 적용)",
              ProfileState.Standard => " (표준 속도 · 프로파일 미적용)",
              _ => ""
          })
          .Append(" · 백그라운드 프로세스 ").Append(env.BackgroundProcesses).Append("개");
        // A non-release build is flagged because measurements taken with it come out lower than
        // real performance.
        if (!env.WasReleaseBuild)
            sb.Append(" · <b>주의: 개발 빌드로 측정됨 — 성능이 실제보다 낮게 나옵니다</b>");
        sb.Append("</div>");

        sb.Append("<div class=\"note\"><b>재현성(±)</b> — 같은 PC 를 여러 번 재서 나온 ")
          .Append("<b>값이 흩어진 폭</b>입니다. 이 폭보다 작은 차이는 ")
          .Append("<b>의미 있는 차이로 보지 않습니다.</b><br>")
          .Append("예를 들어 재현성이 ±5% 인 항목에서 기대치 대비 −3% 는 ")
          .Append("성능이 낮은 것이 아니라 <b>측정할 때마다 그만큼 흔들리는 것</b>입니다. ")
          .Append("이 값이 크면 백그라운드 프로그램·전원 설정을 확인하고 다시 재는 편이 좋습니다.</div>")
          .Append(SectionEnd);
    }

    private static string BulletSvg(double pct, Band band)
    {
        // The positions all come from BulletChart.Layout. This method only picks the colour by
        // band and writes the SVG in a 150×18 box.
        var (trackLeft, trackWidth, zeroX, barX, barWidth) = BulletChart.Layout(pct, 30.0, 10.0, 150.0);
        var accent = band switch
        {
            Band.Low or Band.Critical => "#D64C4C",
            Band.SlightlyLow => "#D98A2B",
            Band.Unknown => "#A9A49B",
            _ => "#2E9E6B"
        };
        var sb = new StringBuilder();
        // The viewBox matches the CSS pixel size, so one SVG unit is one pixel.
        sb.Append("<svg viewBox=\"0 0 ").Append(SvgPlot.F(150.0, "0.#")).Append(' ')
          .Append(SvgPlot.F(18.0, "0.#"))
          .Append("\" style=\"width:150px;height:18px\" role=\"img\" aria-label=\"기대치 대비 편차\">");
        sb.Append("<rect x=\"").Append(SvgPlot.F(trackLeft, "0.#"))
          .Append("\" y=\"2\" width=\"").Append(SvgPlot.F(trackWidth, "0.#"))
          .Append("\" height=\"14\" fill=\"#E6F4EC\"/>");
        sb.Append("<line x1=\"").Append(SvgPlot.F(zeroX, "0.#")).Append("\" y1=\"0\" x2=\"")
          .Append(SvgPlot.F(zeroX, "0.#")).Append("\" y2=\"")
          .Append(SvgPlot.F(18.0, "0.#"))
          .Append("\" stroke=\"#A9A49B\" stroke-width=\"1.5\"/>");
        // A bar 0.5 units wide or less is not drawn, so a near-zero deviation shows only the zero
        // line.
        if (barWidth > 0.5)
        {
            sb.Append("<rect x=\"").Append(SvgPlot.F(barX, "0.#"))
              .Append("\" y=\"5\" width=\"").Append(SvgPlot.F(barWidth, "0.#"))
              .Append("\" height=\"8\" rx=\"4\" fill=\"").Append(accent).Append("\"/>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }
}
