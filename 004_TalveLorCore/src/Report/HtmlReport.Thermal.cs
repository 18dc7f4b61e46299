/*
 * Builds the thermal section of the HTML report by appending markup to a shared StringBuilder from
 * one ReportData. TempChart is the entry point. It writes the section header, the measurement
 * conditions, the clock-behaviour row and a core-spread note, then checks the sample count. With
 * fewer than two samples it closes the section with a warning; otherwise it adds the per-part
 * charts, the soak summary table and the ground cards before SectionEnd. Each method appends in
 * place, so the call order sets the order of the page. InjectedTestBanner stands apart and writes
 * only for injected test runs.
 */
using System.Text;
using TalveLor.Core.Safety;
using TalveLor.Core.Thermal;

namespace TalveLor.Core.Report;

/// <summary>온도·열평형 — '이 PC가 최대 성능을 냈는가'의 근거.</summary>
public static partial class HtmlReport
{
    // 절대온도로 쓰러뜨리지 않는다 (최신 CPU는 설계상 높은 온도까지 스스로 올린다 — 범주 오류).
    //   · 평형 도달 — SoakVerdict 가 준 값이며 재계산하지 않는다.
    //   · 냉각 붕괴 — 판정 사유에 안전장치 개입이 기록됐는가.
    //   · 기준선     — 같은 구성의 실측 기준선 대비 PerfIndex (없으면 '축적 중').

    /// <summary>클럭 거동 — 온도 숫자만으로 '여유 없음'을 찍지 않고, 동시 부하 구간
    /// (없으면 전체 기록)에서 클럭이 유지됐는가를 함께 본다.</summary>
    internal static void ClockBlock(StringBuilder sb, ReportData d)
    {
        // When d.Soak holds a window, only samples whose At lies inside it, with both ends
        // inclusive, are judged; otherwise the whole record is used. A window that contains no
        // samples passes an empty list to Judge.
        IReadOnlyList<TempSample> samples = d.Soak is { } window
            ? d.Temps.Where(t => t.At >= window.Item1 && t.At <= window.Item2).ToList()
            : d.Temps;
        var clock = ThermalVerdict.Judge(samples);
        // Only Held and Dropped get a verdict pill; every other state renders as neutral "not
        // judged".
        var (cls, label) = clock.State switch
        {
            ClockState.Held => ("pass", "클럭 유지"),
            ClockState.Dropped => ("warn", "성능 저하"),
            _ => ("neutral", "판정 안 함"),
        };
        sb.Append("<div class=\"tw\"><table><tbody><tr><td class=\"part\">클럭 거동</td>")
          .Append("<td><span class=\"pill ").Append(cls).Append("\">").Append(label)
          .Append("</span></td><td>").Append(Bold(clock.Why));
        // The early-to-late line appears only when both frequencies are present, and each is
        // rounded to whole MHz by the N0 format.
        if (clock.EarlyMhz is double early && clock.LateMhz is double late)
            sb.Append("<div class=\"uid\">초반 ").Append(SvgPlot.F(early, "N0"))
              .Append("MHz → 후반 ").Append(SvgPlot.F(late, "N0")).Append("MHz</div>");
        sb.Append("</td></tr></tbody></table></div>");
        // The warning note and the cause are written only for Dropped, so Held and unjudged runs
        // end after the table row.
        if (clock.State != ClockState.Dropped) return;

        sb.Append("<div class=\"note warn\">")
          .Append("<b>온도가 평평하다고 정상인 것이 아닙니다.</b> ")
          .Append("이 PC 는 <b>클럭을 낮춰서</b> 온도를 유지했습니다 — ")
          .Append("게임이나 작업이 길어질수록 느려집니다.</div>");
        // ThrottleCause gets the same filtered samples as the clock verdict, plus a Tjmax estimate
        // from the CPU name, which is passed as null when System.Cpu is absent; a null Text adds
        // no cause note.
        var cause = ThrottleCause.Judge(samples, clock, CpuThermal.EstimateTjmax(d.System.Cpu?.Name)).Text;
        if (cause != null)
            sb.Append("<div class=\"note\"><b>왜 내려갔나</b> — ").Append(cause).Append("</div>");
    }

    /// <summary>온도 구간 총괄 — 측정 조건, 클럭 거동, 코어 간 온도 차이, 부품별 열평형
    /// 차트, 열평형 요약, 판정 근거. 온도 기록이 없으면 그 사실만 알리고 닫는다.</summary>
    internal static void TempChart(StringBuilder sb, ReportData d)
    {
        // Any exception from topology detection other than OutOfMemoryException counts as
        // non-hybrid, so a detection failure only changes the core-spread wording.
        bool HybridOrFalse()
        {
            try
            {
                return CpuTopology.Detect().IsHybrid;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return false;
            }
        }

        // The header uses the same two-sample threshold as the early exit below, and it truncates
        // minutes with the int cast; for example, 90 samples over 12.8 minutes reads "90회 기록 ·
        // 12분".
        Section(sb, "06", "온도 거동 및 판정 근거",
            d.Temps.Count < 2
                ? "온도 기록 없음"
                : $"{d.Temps.Count}회 기록 · {(int)d.Duration.TotalMinutes}분");
        // Conditions and ClockBlock run before the sample-count check, so they appear even when
        // there is no temperature record.
        Conditions(sb, d);
        ClockBlock(sb, d);

        // Only samples that have a CoreSpread value feed the note, and a null result adds nothing.
        var spread = ThermalVerdict.CoreSpreadNote(
            d.Temps.Select(t => t.CoreSpread).Where(x => x.HasValue).Select(x => x!.Value),
            HybridOrFalse());
        if (spread != null)
            sb.Append("<div class=\"note\"><b>코어 간 온도 차이</b> — ").Append(spread).Append("</div>");

        if (d.Temps.Count < 2)
        {
            sb.Append("<div class=\"note warn\"><b>온도 기록이 없습니다.</b> ")
              .Append("부하를 걸지 않았거나 온도 센서를 읽지 못했습니다 — ")
              .Append("<b>온도에 문제가 없다는 뜻이 아닙니다.</b></div>")
              .Append(SectionEnd);
            // SectionEnd is appended on this path too, so both exits close the section exactly
            // once.
            return;
        }

        Charts(sb, d);
        SoakSummary(sb, d);
        Grounds(sb, d);
        sb.Append("<div class=\"note\"><b>온도 숫자만으로는 판정하지 않습니다</b> — 최신 CPU 는 ")
          .Append("설계상 높은 온도까지 스스로 올려 성능을 냅니다. 온도가 높다는 것 자체는 고장이 ")
          .Append("아니며, 실제 문제는 온도가 평형에 이르지 못하고 계속 오르거나 열 때문에 성능이 ")
          .Append("깎이는 경우입니다.</div>")
          .Append(SectionEnd);
    }

    /// <summary>열평형 요약 — 각 부하 실험(단독·동시)의 유지 시간과 결과를 표로 두고,
    /// '무엇이 열을 감당 못 했는가'를 조합으로 복원해 그 아래에 둔다.</summary>
    internal static void SoakSummary(StringBuilder sb, ReportData d)
    {
        var soaks = d.Soaks;
        // A null or empty soak list writes nothing at all, not even the subheading.
        if (soaks == null || soaks.Count <= 0) return;

        sb.Append("<div class=\"subh\">열평형 요약</div>")
          .Append("<div class=\"tw\"><table><thead><tr><th>무엇을 밀었나</th>")
          .Append("<th>유지</th><th>결과</th><th>내용</th></tr></thead><tbody>");
        foreach (var run in soaks)
        {
            // The hold time is To minus From, shown in minutes with one decimal; for example, 7
            // min 30 s shows as 7.5.
            var span = run.To - run.From;
            // A run with no verdict falls to the default arm, with an empty class and the "not
            // judged" label, and its Why falls back to the fixed text below.
            var (cls, label) = run.V?.End switch
            {
                SoakEnd.Equilibrium => ("ok", "평형 도달"),
                SoakEnd.CapReached => ("warn", "미도달"),
                SoakEnd.Throttled => ("warn", "클럭 저하"),
                _ => ("", "판단 안 함"),
            };
            // The cell texts are escaped here, but the overall note further down is appended raw
            // because it carries <b> markup.
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(run.Label)).Append("</td>")
              .Append("<td class=\"num\">").Append(SvgPlot.F((float)span.TotalMinutes, "0.0"))
              .Append("분</td><td><span class=\"pill ").Append(cls).Append("\">").Append(SvgPlot.Esc(label))
              .Append("</span></td><td class=\"dim\">").Append(SvgPlot.Esc(run.V?.Why ?? "판정하지 않았습니다"))
              .Append("</td></tr>");
        }
        sb.Append("</tbody></table></div>");

        var overall = SoakOverall(soaks);
        if (overall != null)
            sb.Append("<div class=\"note\">").Append(overall).Append("</div>");
    }

    private static string? SoakOverall(IReadOnlyList<SoakRun> soaks)
    {
        // Find takes the first run of each kind, so duplicate kinds after the first are ignored.
        SoakRun? Find(SoakKind kind) => soaks.FirstOrDefault(s => s.Kind == kind);
        static bool Settled(SoakRun? run) => run?.V?.End == SoakEnd.Equilibrium;
        static bool KeptRising(SoakRun? run) => run?.V?.End == SoakEnd.CapReached;

        var cpu = Find(SoakKind.CpuOnly);
        var gpu = Find(SoakKind.GpuOnly);
        var combo = Find(SoakKind.Combo);

        // The order of the checks decides the message. For example, cpu and gpu at Equilibrium
        // with combo at CapReached gives the case-exhaust message. If gpu kept rising, the GPU
        // message wins even when the cpu run also kept rising. A missing or Throttled run counts
        // as neither settled nor rising, so the all-settled message needs all three runs present
        // and at Equilibrium.
        if (KeptRising(combo) && (Settled(cpu) || Settled(gpu)) && !KeptRising(cpu) && !KeptRising(gpu))
            return "<b>부품 각각은 견디는데 함께 밀 때 못 따라갑니다</b> — CPU·그래픽카드를 <b>따로</b> 밀었을 때는 온도가 멈췄지만, <b>둘을 동시에</b> 밀었을 때는 상한까지 계속 올랐습니다. 쿨러 각각이 아니라 <b>케이스 배기</b>가 합계 발열을 따라가지 못하는 모습입니다 — 케이스 팬 배치와 흡배기 방향을 확인해 보시기 바랍니다.";
        if (KeptRising(gpu))
            return "<b>그래픽카드 단독 부하만으로도 온도가 계속 올랐습니다</b> — 그래픽카드 쿨러 쪽을 먼저 확인해 보시기 바랍니다.";
        if (KeptRising(cpu))
            return "<b>CPU 단독 부하만으로도 온도가 계속 올랐습니다</b> — 쿨러 장착과 써멀 상태를 먼저 확인해 보시기 바랍니다.";
        if (Settled(cpu) && Settled(gpu) && Settled(combo))
            return "<b>CPU·그래픽카드를 따로, 그리고 함께 밀었을 때 모두 온도가 멈췄습니다</b> — 이 케이스는 두 부품의 합계 발열을 받아내고 있습니다.";
        return null;
    }

    /// <summary>'부품별 열평형' — CPU, 그래픽, 전원부, 칩셋, CPU·그래픽카드 동시.
    /// 그리지 못한 판은 그 사유만 남긴다.</summary>
    internal static void Charts(StringBuilder sb, ReportData d)
    {
        var temps = d.Temps;

        // Each Render call takes temperature series (°C), then a power series (W) or null, then
        // fan series (RPM) or null, and the result goes to Panel together with the fallback note
        // used when Render returns null.
        Panel(sb, "CPU 열평형",
            TimeSeriesChart.Render(temps,
                new[]
                {
                    new ChartSeries("CPU 온도", t => t.Cpu, "#0E8A7E", "", 2.2, "°C", "CPU"),
                    new ChartSeries("정션(코어 최고)", t => t.CpuCoreMax, "#0B6F66", "6 3", 1.6, "°C", "정션"),
                },
                new ChartSeries("CPU 소비전력", t => t.CpuW, "#A8661C", "", 1.6, "W", "전력"),
                new[]
                {
                    new ChartSeries("CPU 쿨러", t => t.CpuFan, "#45413C", "", 1.4, "RPM", "쿨러"),
                    new ChartSeries("수냉 펌프", t => t.Pump, "#45413C", "6 3", 1.4, "RPM", "펌프"),
                },
                95f, d.Soak, 168f),
            "CPU 온도를 읽지 못했습니다 — <b>온도에 문제가 없다는 뜻이 아닙니다.</b>");

        // Whether the system uses integrated graphics picks both the panel title and the fallback
        // wording.
        bool integrated = MissingValueReason.IsIntegratedGraphics(d.System);
        Panel(sb, integrated ? "내장 그래픽 열평형" : "그래픽카드 열평형",
            TimeSeriesChart.Render(temps,
                new[]
                {
                    new ChartSeries("코어 온도", t => t.Gpu, "#0E8A7E", "", 2.2, "°C", "코어"),
                    new ChartSeries("핫스팟", t => t.GpuHot, "#0B6F66", "6 3", 1.6, "°C", "핫스팟"),
                    new ChartSeries("VRAM 온도", t => t.GpuMem, "#5C5852", "2 3", 1.6, "°C", "VRAM"),
                    new ChartSeries("내장 그래픽 온도", t => t.IGpu, "#0B6F66", "1 3", 1.6, "°C", "내장"),
                },
                new ChartSeries("소비전력", t => t.GpuW, "#A8661C", "", 1.6, "W", "전력"),
                new[]
                {
                    new ChartSeries("그래픽카드 쿨러", t => t.GpuFan, "#45413C", "", 1.4, "RPM", "쿨러"),
                },
                null, d.Soak, 168f),
            integrated
                ? "내장 그래픽 온도를 읽지 못했습니다 — 이 CPU 가 알려 주지 않습니다."
                : "그래픽카드 온도를 읽지 못했습니다 — 내장 그래픽이거나 센서를 안 내주는 카드입니다.");

        // The VRM chart gets a power overlay only when at least one sample has CpuW.
        var vrmPower = temps.Any(t => t.CpuW.HasValue)
            ? new ChartSeries("CPU 소비전력", t => t.CpuW, "#A8661C", "", 1.6, "W", "전력")
            : null;
        Panel(sb, "전원부 열평형",
            TimeSeriesChart.Render(temps,
                new[]
                {
                    new ChartSeries("메인보드 전원부", t => t.Vrm, "#0E8A7E", "", 2.2, "°C", "보드"),
                    new ChartSeries("그래픽카드 전원부", t => t.GpuVrm, "#5C5852", "2 3", 1.6, "°C", "그래픽"),
                },
                vrmPower, null, null, d.Soak, 110f),
            "전원부 온도를 확인하지 못했습니다 — 이 보드가 센서에 이름을 붙이지 않아 어느 것이 전원부인지 가리지 못했거나, 센서 자체를 알려 주지 않습니다.");

        Panel(sb, "칩셋 온도",
            TimeSeriesChart.Render(temps,
                new[]
                {
                    new ChartSeries("칩셋 온도", t => t.Chipset, "#0E8A7E", "", 2.2, "°C", "칩셋"),
                },
                null,
                new[]
                {
                    new ChartSeries("칩셋 팬", t => t.ChipsetFan, "#45413C", "", 1.4, "RPM", "팬"),
                },
                null, d.Soak, 110f),
            "칩셋 온도를 읽지 못했습니다 — 이 보드가 알려 주지 않습니다.");

        // The combined panel passes a null note, so if Render returns null, Panel writes nothing
        // for it, not even the heading.
        Panel(sb, "CPU · 그래픽카드 동시",
            TimeSeriesChart.Render(temps,
                new[]
                {
                    new ChartSeries("CPU 온도", t => t.Cpu, "#0E8A7E", "", 2.2, "°C", "CPU"),
                    new ChartSeries("그래픽카드 온도", t => t.Gpu, "#0B6F66", "6 3", 2.2, "°C", "그래픽"),
                },
                new ChartSeries("합계 소비전력", t => t.TotalW, "#A8661C", "", 1.6, "W", "합계"),
                null, 95f, d.Soak, 140f),
            null);
    }

    /// <summary>
    /// A panel with neither chart nor note is dropped; a missing chart shows the note unescaped,
    /// because the notes contain &lt;b&gt; markup.
    /// </summary>
    private static void Panel(StringBuilder sb, string title, string? svg, string? emptyNote)
    {
        if (svg == null && emptyNote == null) return;
        sb.Append("<div class=\"subh\">").Append(SvgPlot.Esc(title)).Append("</div>");
        if (svg == null)
        {
            sb.Append("<div class=\"note\">").Append(emptyNote).Append("</div>");
            return;
        }
        sb.Append(svg);
    }

    /// <summary>평형 도달 / 냉각 붕괴 / 기준선 대비 / 하드웨어 오류 — 열평형 섹션 끝의
    /// 한눈에 판정. 냉각 붕괴는 '안전장치 개입'을 관측값으로 정직하게 잡는다.</summary>
    internal static void Grounds(StringBuilder sb, ReportData d)
    {
        // The four cards are written in a fixed order inside one grounds container, and the
        // per-part WHEA note follows after it closes.
        sb.Append("<div class=\"grounds\">");

        var (reached, why) = Equilibrium(d);
        Ground(sb, "평형 도달",
            reached is null ? "판단 불가" : reached.Value ? "도달" : "미도달",
            why,
            reached is null ? "" : reached.Value ? "ok" : "bad");

        // Safety intervention is detected by an ordinal substring match on "안전장치" in the findings
        // text, so a finding needs that exact word for this card to show it.
        bool safety = d.Findings.Any(f => f.Contains("안전장치", StringComparison.Ordinal));
        Ground(sb, "냉각 붕괴 여부",
            !d.LoadWasRun ? "부하 미실시" : safety ? "안전장치 작동" : "없음",
            !d.LoadWasRun
                ? "부하를 걸지 않아 판단하지 않습니다"
                : safety
                    ? "부하 중 안전장치가 개입해 검사를 멈췄습니다 — 위 판정 사유를 확인하세요"
                    : "부하 전 구간에서 안전장치가 개입하지 않았습니다. 다만 이 항목은 냉각이 무너졌는지만 봅니다 — 설계상 정상인 온도 조절(쓰로틀링)은 여기에 걸리지 않습니다",
            !d.LoadWasRun ? "" : safety ? "bad" : "ok");

        // The class follows PerfIndex: 90 or more is ok, 80 or more is warn, and anything lower is
        // bad. For example, 85 shows "85%" with warn, and a missing index shows "축적 중" with no
        // class.
        Ground(sb, "기준선 대비",
            d.PerfIndex is double perf ? SvgPlot.F(perf, "0") + "%" : "축적 중",
            d.PerfIndex.HasValue
                ? "같은 구성의 실측 기준선과 비교한 값입니다 (100 이 기준)"
                : "같은 구성 표본이 모이면 산출됩니다 — 표본 없이 점수를 만들지 않습니다",
            d.PerfIndex is double idx ? (idx >= 90d ? "ok" : idx >= 80d ? "warn" : "bad") : "");

        // A fatal count takes precedence over a corrected count, and corrected-only errors still
        // get the ok class.
        Ground(sb, "하드웨어 오류(커널 기록)",
            d.WheaFatal > 0 ? $"치명 {d.WheaFatal}건" : d.WheaCorrected > 0 ? $"복구 {d.WheaCorrected}건" : "없음",
            d.WheaFatal > 0
                ? "운영체제가 복구하지 못한 오류입니다. 부품 교체를 검토하세요"
                : d.WheaCorrected > 0
                    ? "운영체제가 스스로 바로잡은 오류입니다. 메모리 정정·통신 재전송은 정상 동작이라 그 자체로 불량이 아닙니다 — 다만 횟수가 계속 늘면 확인하세요"
                    : "검사 중 커널에 기록된 하드웨어 오류가 없습니다",
            d.WheaFatal > 0 ? "bad" : "ok");

        sb.Append("</div>");

        // The per-part note needs a non-empty WheaByPart and a non-null description from Describe.
        if (d.WheaByPart is { Count: > 0 } byPart && WheaSources.Describe(byPart) is { } described)
            sb.Append("<div class=\"note\">").Append(described).Append("</div>");
    }

    /// <summary>
    /// The key, value and reason are all escaped, so callers pass plain text only.
    /// </summary>
    private static void Ground(StringBuilder sb, string k, string v, string why, string cls)
    {
        sb.Append("<div class=\"gr ").Append(cls).Append("\"><div class=\"gk\">").Append(SvgPlot.Esc(k))
          .Append("</div><div class=\"gv\">").Append(SvgPlot.Esc(v))
          .Append("</div><div class=\"gw\">").Append(SvgPlot.Esc(why)).Append("</div></div>");
    }

    /// <summary>
    /// This reuses SoakVerdict without recomputing it. With no verdict, the reason depends on
    /// whether a soak window exists. A Throttled end maps to null, which shows "cannot judge" here
    /// even though SoakSummary shows it as a clock drop.
    /// </summary>
    private static (bool?, string) Equilibrium(ReportData d)
    {
        var verdict = d.SoakVerdict;
        if (verdict is null)
            return (null, d.Soak.HasValue
                ? "열평형을 판단하지 않았습니다"
                : "이 판에서는 동시 부하를 하지 않아 열평형을 판단하지 않습니다");
        return verdict.End switch
        {
            SoakEnd.Equilibrium => (true, verdict.Why),
            SoakEnd.CapReached => (false, verdict.Why),
            _ => (null, verdict.Why),
        };
    }

    internal static void InjectedTestBanner(StringBuilder sb, ReportData d)
    {
        // The banner is written only for injected test runs; other reports get nothing here.
        if (!d.IsInjectedTest) return;
        sb.Append("<div class=\"testbanner\"><span class=\"mark\">⚠</span><div>")
          .Append("<div class=\"big\">이 문서는 검사 성적서가 아닙니다 — 프로그램 검증용입니다</div>")
          .Append("<div class=\"sm\">불합격 처리 경로가 제대로 도는지 확인하려고 ")
          .Append("<b>고의로 만든 오류</b>가 들어 있습니다. 아래 내용은 실제 부품 상태와 무관합니다. ")
          .Append("고객에게 전달하거나 보증·환불 근거로 사용할 수 없습니다.</div>")
          .Append("</div></div>");
    }
}
