/*
 * Builds the "02" parts-specification section of the HTML report by appending markup to one shared
 * StringBuilder. PartsSpec opens the section, fills the main parts table from the serial
 * checksheet rows or, when there are none, from auto-detected system data, then calls the
 * sub-tables in a fixed order, appends a legend and closes the section with SectionEnd. The shown
 * sub-tables write nothing when their source is null or empty. BoardPortTable reads BoardPorts and
 * GpuOutputs directly rather than through ReportData, and AdapterLabel and PortRows are its
 * helpers.
 */
using System.Text;
using TalveLor.Core;

namespace TalveLor.Core.Report;

/// <summary>
/// 고객·판매점용 HTML 작업 성적서. 인쇄해서 서류로 쓸 수 있다.
/// </summary>
public static partial class HtmlReport
{
    // ───────────── 부품 명세 (06 시리얼 교차검증과 합침) ─────────────

    internal static void PartsSpec(StringBuilder sb, ReportData d)
    {
        var s = d.System;
        var sheet = d.Serials;

        // With no sheet both counts fall to 0, which picks the "자동 인식 결과" subtitle; with 5 of 8
        // parts filled the subtitle reads "시리얼 확보 5 / 8".
        int filled = sheet?.Parts.Count(p => p.Filled) ?? 0;
        int total = sheet?.Parts.Count ?? 0;
        Section(sb, "02", "부품 명세",
            total > 0 ? $"시리얼 확보 {filled} / {total}" : "자동 인식 결과");

        sb.Append("<div class=\"tw\"><table><thead><tr><th>부품</th><th>모델</th>")
          .Append("<th>사양</th><th>시리얼</th><th>확인 방법</th></tr></thead><tbody>");

        // The checksheet wins whenever it has any row, even if no serial is filled yet;
        // auto-detection is only the fallback.
        if (sheet != null && sheet.Parts.Count > 0)
        {
            // 체크시트와 같은 행이다 — 사양은 여기서 채운다.
            foreach (var p in sheet.Parts)
                PartRow(sb, p.Label, p.Model, SpecOf(p, s), p, d);
        }
        else
        {
            // 체크시트가 완성되기 전에 보는 보고서는 자동 인식 결과로 채운다.
            SpecRow(sb, "CPU", s.Cpu.Name, $"{s.Cpu.PhysicalCores}코어 {s.Cpu.LogicalCores}스레드 · {s.Cpu.Socket}", "-", "-");
            // Manufacturer and product are joined with a space, so a blank manufacturer leaves a
            // leading space here, unlike the trimmed memory label below.
            SpecRow(sb, "메인보드", s.Board.Manufacturer + " " + s.Board.Product, "BIOS " + s.Board.BiosText, "-", "-");
            // memSlots is indexed with the same i as s.Memory, so this relies on one slot label
            // per detected module, in the same order.
            var memSlots = SlotLabels.For(s.Memory);
            for (int i = 0; i < s.Memory.Count; i++)
            {
                var m = s.Memory[i];
                // Trim drops the stray space when manufacturer or part number is empty. A 16 GB
                // module set to 2133 MHz but rated 3200 MHz prints "16GB · 2133MHz (표기 3200MHz)";
                // the serial shows only when HasRealSerial is set, otherwise "-".
                SpecRow(sb, SlotLabels.PartLabel(memSlots[i]), (m.Manufacturer + " " + m.PartNumber).Trim(),
                     $"{SvgPlot.F(m.CapacityGb, "0.#")}GB · {m.ConfiguredClockMhz}MHz" + (m.RunningBelowRated ? $" (표기 {m.MaxClockMhz}MHz)" : ""),
                     m.HasRealSerial ? m.Serial ?? "-" : "-", "-");
            }
            // Every detected drive gets its own row, with size formatted with no decimals.
            foreach (var st in s.Storage)
                SpecRow(sb, "저장장치", st.Model, $"{SvgPlot.F(st.SizeGb, "0")}GB · {st.BusType} {st.MediaType}", "-", "-");
            // 읽지 못했을 때 지우면 "디스크가 없다"가 된다 — 손님용 문서에서는 치명적이다.
            if (s.Storage.Count == 0)
                SpecRow(sb, "저장장치", "<b>목록을 읽지 못했습니다</b>",
                     "Windows 장치 정보 조회 실패 — <b>이상이 없다는 뜻이 아닙니다</b>", "-", "-");
        }
        // Closes the main table before the sub-tables, each of which opens its own table.
        sb.Append("</tbody></table></div>");

        // The call order here is the order the sub-tables appear in the printed report.
        OrderMatchTable(sb, d);
        MemorySpdTable(sb, d);
        GpuSpecTable(sb, d);
        CpuFeatureTable(sb, d);
        PeripheralTable(sb, d);
        BoardPortTable(sb, d);

        // The legend follows all sub-tables so it covers the labels used in any of them.
        sb.Append("<div class=\"note\"><b>자동 판독</b>은 프로그램이 하드웨어에서 직접 읽은 값입니다. ")
          .Append("<b>직접 입력</b>은 제품 라벨을 보고 넣은 값입니다.<br>")
          .Append("<b>모델명 수정됨</b>은 사람이 모델명을 고친 것으로, 프로그램이 읽은 값을 ")
          .Append("함께 적어 둡니다 — 그래픽카드는 윈도우가 칩셋 이름만 주는데 ")
          .Append("<b>보증·교환은 보드 제조사(MSI·ASUS 등)가 받기 때문</b>입니다. ")
          .Append("측정값(온도·성능·통전시간)은 사람이 바꿀 수 없습니다.<br>")
          .Append("<b>라벨 대조 필요</b>는 장치에 직접 묻지 못해 윈도우가 준 값으로 ")
          .Append("적은 것입니다 — 제품 라벨의 시리얼과 다를 수 있으니 교환·보증 신청 전에 ")
          .Append("반드시 확인하세요.<br>")
          .Append("<b>보증</b> — 부품별 보증 기간은 유통사·구입처 정책에 따르며 본 성적서가 ")
          .Append("정하지 않습니다. 위 시리얼로 <b>warranty.example/serial</b> 에서 제조사 보증을 조회할 수 있습니다.<br>")
          .Append("파워·쿨러·케이스는 PC 와 통신하지 않는 부품이라 모델명도 사람이 넣습니다.</div>");
        // Closes the section opened by Section at the top; skipping it would leave the following
        // section nested inside this one.
        sb.Append(SectionEnd);
    }

    /// <summary>
    /// 메인보드 포트·확장 슬롯 (손님용). 보드가 신고한 것만 적는다.<br/>
    /// PCIe 연결(폭·속도)은 PCIe 연결 검사가 맡는다.
    /// </summary>
    internal static void BoardPortTable(StringBuilder sb, ReportData d)
    {
        var ports = BoardPorts.Ports();
        var slots = BoardPorts.Slots();
        var displays = BoardPorts.Displays();
        // Only ports and slots gate the whole block, so displays or GPU outputs alone never
        // produce it.
        if (ports.Count == 0 && slots.Count == 0) return;

        sb.Append("<div class=\"sub2\" style=\"margin-top:22px\">메인보드 포트 · 확장 슬롯</div>");

        if (ports.Count > 0)
        {
            // External ports are listed as the back panel, the rest as on-board headers; PortRows
            // skips either group when it is empty.
            var back = ports.Where(p => p.External).ToList();
            var board = ports.Where(p => !p.External).ToList();

            sb.Append("<div class=\"tw\"><table class=\"parts\"><thead><tr>")
              .Append("<th>위치</th><th>포트</th><th>개수</th>")
              .Append("</tr></thead><tbody>");
            PortRows(sb, "뒷면", back);
            PortRows(sb, "보드 위", board);
            sb.Append("</tbody></table></div>");
        }

        if (slots.Count > 0)
        {
            // InUse is nullable and only true counts, so an unknown slot is neither used nor empty
            // here: 4 slots with one true and one null gives "4개 중 1개 사용 중".
            int used = slots.Count(x => x.InUse == true);
            sb.Append("<div class=\"sub2\">확장 슬롯 — ").Append(slots.Count).Append("개 중 ")
              .Append(used).Append("개 사용 중</div>")
              .Append("<div class=\"tw\"><table class=\"parts\"><thead><tr>")
              .Append("<th>슬롯</th><th>폭</th><th>상태</th>")
              .Append("</tr></thead><tbody>");
            foreach (var x in slots)
            {
                // null maps to "확인하지 못함" so an unreadable slot is never reported as empty.
                var (css, state) = x.InUse switch
                {
                    true => ("ok", "사용 중"),
                    false => ("", "비어 있음"),
                    _ => ("", "확인하지 못함"),
                };
                sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(x.Label)).Append("</td>")
                  .Append("<td class=\"dim mono\">").Append(SvgPlot.Esc(x.Width)).Append("</td>")
                  .Append("<td class=\"dim\">");
                // Only in-use slots get a coloured chip; empty and unknown states are plain text.
                if (css.Length > 0) sb.Append("<span class=\"chip ").Append(css).Append("\">")
                    .Append(state).Append("</span>");
                else sb.Append(state);
                if (x.Note.Length > 0) sb.Append(" · ").Append(SvgPlot.Esc(x.Note));
                sb.Append("</td></tr>");
            }
            sb.Append("</tbody></table></div>");
        }

        // ── 그래픽 출력 — 어댑터별 개수와 연결 수 ──
        var outs = GpuOutputs.All();
        if (outs.Count > 0)
        {
            // Outputs are grouped by adapter key so each graphics card can get its own table.
            var byAdapter = outs.GroupBy(x => x.Adapter)
                .ToList();
            // 어댑터를 두 개 받았으면 각 덩이가 어느 그래픽카드인지 적는다 —
            // 두 덩이를 그냥 이어 붙이면 한쪽의 출력이 다른 쪽에도 붙는 것으로 보인다.
            bool named = byAdapter.Count > 1 && byAdapter.All(g => g.Key.Length > 0);
            sb.Append("<div class=\"sub2\">그래픽 출력</div>");

            // Board-reported video outputs are the yardstick for judging whether Windows' output
            // count is believable.
            int boardOut = ports.Count(p => p.Kind == "영상 출력");
            // When the count looks inflated, only the connected count is given; returning here
            // also leaves out the closing port legend below.
            if (GpuOutputs.CountLooksInflated(outs.Count, boardOut))
            {
                // 여기서 개수·종류를 적으면 진단서가 잘못된 값을 찍는 것이 된다.
                sb.Append("<div class=\"note\"><b>종류별 개수를 적지 않습니다.</b> ")
                  .Append("메인보드는 영상 출력 <b>").Append(boardOut).Append("개</b>를 신고했는데 ")
                  .Append("윈도우는 <b>").Append(outs.Count).Append("개</b>를 답했습니다 — ")
                  .Append("내장 그래픽은 실제 커넥터가 아닌 <b>내부 통로</b>까지 함께 신고합니다. ")
                  .Append("종류(HDMI·DisplayPort·DVI·VGA)도 실제와 다를 수 있어 적지 않습니다. ")
                  .Append("화면이 연결된 출력은 ")
                  .Append(outs.Count(x => x.Connected)).Append("개이며, ")
                  .Append("<b>실제 포트 구성은 메인보드 뒷면을 직접 확인해 주십시오.</b>")
                  .Append("</div>");
                return;
            }
            // Named groups are ordered by key with ordinal comparison, the same order AdapterLabel
            // numbers them in; unnamed, all outputs go into one group with an empty key.
            foreach (var g in named ? byAdapter.OrderBy(x => x.Key, StringComparer.Ordinal) : outs.GroupBy(x => ""))
            {
                var mine = g.ToList();
                // An untrustworthy group gets a warning instead of a table; named groups move on
                // to the next card, while the single merged group ends the loop.
                if (!GpuOutputs.Trustworthy(mine))
                {
                    sb.Append("<div class=\"note warn\"><b>출력 개수를 확인하지 못했습니다.</b> ")
                      .Append("이 그래픽에서는 윈도우가 한 구멍을 여러 번 보고해, ")
                      .Append("몇 개인지 가려낼 수 없었습니다 — ")
                      .Append("<b>포트가 없다는 뜻이 아닙니다.</b> ")
                      .Append("화면이 연결된 출력은 ")
                      .Append(g.Count(x => x.Connected)).Append("개입니다.</div>");
                    // 표를 그리지 않지만 그 이유를 적었다.
                    if (named) continue;
                    // Without adapter names the outputs can't be split, so all outputs form one
                    // merged group, described by the merged-list note below. After a warning
                    // here, no table follows.
                    break;
                }

                // The header gives per-card totals, such as "출력 4개 중 1개 사용 중", only when cards are
                // told apart.
                if (named)
                    sb.Append("<div class=\"note\"><b>").Append(SvgPlot.Esc(AdapterLabel(d, g.Key, byAdapter, g)))
                      .Append("</b> — 출력 ").Append(mine.Count)
                      .Append("개 중 ").Append(mine.Count(x => x.Connected)).Append("개 사용 중</div>");

                sb.Append("<div class=\"tw\"><table class=\"parts\"><thead><tr>")
                  .Append("<th>출력</th><th>개수</th><th>상태</th>")
                  .Append("</tr></thead><tbody>");
                // One row per connector kind; the count column counts outputs, not connected
                // screens.
                foreach (var k in mine.GroupBy(x => x.Kind))
                {
                    int on = k.Count(x => x.Connected);
                    sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(k.Key));
                    // AlsoDvi marks a port that doubles as DVI, shown as a sub-label rather than
                    // an extra row, so the port is not counted twice.
                    if (k.Any(x => x.AlsoDvi))
                        sb.Append("<div class=\"uid\">DVI 겸용</div>");
                    sb.Append("</td><td class=\"dim\">").Append(k.Count()).Append("</td>")
                      .Append("<td class=\"dim\">");
                    if (on > 0) sb.Append("<span class=\"chip ok\">").Append(on).Append("개 화면 연결됨</span>");
                    else sb.Append("비어 있음");
                    sb.Append("</td></tr>");
                }
                sb.Append("</tbody></table></div>");
                // Unnamed there is only one group, so the loop stops after its table.
                if (!named) break;
            }

            // 이름으로 나누지 못한 분할은 어느 그래픽카드의 출력인지 정해지지
            // 않는다 — 잘못 붙이느니 합쳐서 적되, 나눈 사실은 숨기지 않는다.
            if (!named && byAdapter.Count > 1)
                sb.Append("<div class=\"note\">⚠\uFE0F 이 목록은 <b>이 PC 의 그래픽 출력을 모두 합친 것</b>입니다 — ")
                  .Append("내장 그래픽과 메인보드 후면 출력이 함께 세어졌을 수 있어, ")
                  .Append("그래픽카드 하나에 달린 포트 수와 다를 수 있습니다.</div>");
        }
        else if (displays.Count > 0)
        {
            // Without GPU output data, the connection types of attached displays are the only
            // video information left to show.
            sb.Append("<div class=\"note\"><b>화면 연결</b> — ")
              .Append(SvgPlot.Esc(string.Join(" · ", displays.Select(x => x.Kind))))
              .Append(" 로 연결되어 있습니다.</div>");
        }

        // The port legend is appended on every path except the inflated-count return above.
        sb.Append("<div class=\"note\"><b>포트 목록</b>은 메인보드가 직접 신고한 값입니다. ")
          .Append("<b>종류를 적지 못한 항목</b>은 보드가 종류를 채우지 않은 것이며, ")
          .Append("포트가 없다는 뜻이 아닙니다 — 팬 헤더·M.2 슬롯이 대개 여기 해당합니다.<br>")
          .Append("<b>포트 규격(HDMI 2.0 · DisplayPort 1.4 등)은 적지 않습니다</b> — ")
          .Append("그 값은 화면을 연결했을 때 정해지는 것이라, 비어 있는 포트에서는 ")
          .Append("확인할 방법이 없습니다.<br>")
          .Append("<b>슬롯 폭</b>은 보드가 신고한 물리 규격이며, 실제 연결 속도는 ")
          .Append("PCIe 연결 검사 결과를 보십시오.<br>")
          .Append("<b>그래픽 출력 포트</b>는 화면이 연결되지 않은 포트까지 셉니다. ")
          .Append("「DVI 겸용」은 그 DisplayPort 에 변환 어댑터를 꽂아 DVI 로도 쓸 수 있다는 뜻이며, ")
          .Append("포트가 하나 더 있다는 뜻이 아닙니다.<br>")
          .Append("<b>비어 있는 포트가 실제로 화면을 내보내는지는 확인하지 않았습니다</b> — ")
          .Append("확인하려면 모든 포트에 화면을 연결해야 합니다.</div>");
    }

    /// <summary>
    /// 그래픽카드 하나의 이름 — 카드가 하나뿐이면 그 이름, 아니면 순번으로 부른다.
    /// </summary>
    private static string AdapterLabel(ReportData d, string key,
        IReadOnlyList<IGrouping<string, GpuOutput>> all, IGrouping<string, GpuOutput> mine)
    {
        // With exactly one GPU in the system data its own name is used; null system data or
        // several GPUs fall through to numbering.
        var gpus = d.System?.Gpus;
        if (gpus != null && gpus.Count == 1) return gpus[0].Name;
        // The label is the 1-based position of this group in the ordinal-sorted list, so with keys
        // sorted as [A, B] group B becomes "그래픽 2".
        int i = all.OrderBy(x => x.Key, StringComparer.Ordinal).ToList().IndexOf(mine) + 1;
        return $"그래픽 {i}";
    }

    /// <summary>
    /// Writes one row per port kind, all under one location heading.
    /// </summary>
    private static void PortRows(StringBuilder sb, string where, IReadOnlyList<BoardPort> ports)
    {
        // An empty group writes no rows, so its location heading never appears.
        if (ports.Count == 0) return;
        // 모르는 종류는 맨 뒤에 둔다 — 알아본 포트들을 앞세우기 위해서다.
        var groups = ports.GroupBy(p => p.Kind.Length > 0 ? p.Kind : "종류를 적지 못함")
            .OrderByDescending(g => g.Key != "종류를 적지 못함")
            .ThenByDescending(g => g.Count());
        // The location text is printed only on the first row, leaving later rows of the same
        // location blank like a merged cell.
        bool first = true;
        foreach (var t in groups)
        {
            sb.Append("<tr><td class=\"part\">").Append(first ? SvgPlot.Esc(where) : "").Append("</td>")
              .Append("<td class=\"dim\">").Append(SvgPlot.Esc(t.Key))
              .Append("<div class=\"uid\">").Append(SvgPlot.Esc(string.Join(" · ", t.Select(p => p.Label).Distinct()))).Append("</div></td>")
              .Append("<td class=\"dim\">").Append(t.Count()).Append("</td></tr>");
            first = false;
        }
    }

    /// <summary>주문 사양 대조 (고객 OK·보류 판단의 근거).</summary>
    internal static void OrderMatchTable(StringBuilder sb, ReportData d)
    {
        // No spec matches means no order was compared, and the whole table is left out.
        var m = d.SpecMatches;
        if (m == null || m.Count == 0) return;

        // bad counts IsMismatch items; it decides which of the two notes below is written.
        int bad = m.Count(x => x.IsMismatch);
        // The order number hint is added only when one is set.
        sb.Append("<div class=\"subh\">주문 사양 대조")
          .Append(d.OrderNo.Length > 0 ? " <span class=\"hint\">" + SvgPlot.Esc(d.OrderNo) + "</span>" : "")
          .Append("</div>")
          .Append("<div class=\"tw\"><table><thead><tr><th>항목</th><th>주문</th>")
          .Append("<th>실제</th><th>확인</th></tr></thead><tbody>");
        foreach (var x in m)
        {
            // Any state other than the three listed is shown as "주문에 없음" in neutral colour.
            var (cls, label) = x.State switch
            {
                MatchState.Same => ("pass", "일치"),
                MatchState.Different => ("fail", "다름"),
                MatchState.Unsure => ("neutral", "확인 필요"),
                _ => ("neutral", "주문에 없음"),
            };
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(x.Item)).Append("</td>")
              .Append("<td>").Append(SvgPlot.Esc(x.Ordered)).Append("</td>")
              .Append("<td>").Append(SvgPlot.Esc(x.Detected)).Append("</td>")
              .Append("<td><span class=\"pill ").Append(cls).Append("\">")
              .Append(label).Append("</span></td></tr>");
        }
        sb.Append("</tbody></table></div>");

        // The mismatch warning replaces the "확인 필요" explanation instead of adding to it.
        if (bad > 0)
            sb.Append("<div class=\"note warn\">")
              .Append("<b>주문과 다른 부품이 ").Append(bad).Append("건 있습니다.</b> ")
              .Append("출고 전에 확인하세요 — 재고 대체였다면 손님에게 알려야 하고, ")
              .Append("실수였다면 지금 바로잡을 수 있습니다.</div>");
        else
            sb.Append("<div class=\"note\">")
              .Append("<b>「확인 필요」는 다르다는 뜻이 아닙니다</b> — ")
              .Append("부품 이름 표기가 달라 <b>같은 것인지 기계가 판단하지 못한 것</b>입니다. ")
              .Append("애매한 것을 「다름」으로 적으면 멀쩡한 PC 가 불량이 되므로 ")
              .Append("<b>단정하지 않습니다.</b> 사람이 한 번 보면 됩니다.</div>");
    }

    /// <summary>
    /// CPU 명령어 확장과 <b>검산한 경로</b>. 읽지 못했으면 아무것도 적지 않는다.<br/>
    /// 초록으로 표시된 항목만 검산한 것이다.
    /// </summary>
    internal static void CpuFeatureTable(StringBuilder sb, ReportData d)
    {
        // An empty feature list means nothing was read, and no table is written.
        var f = CpuFeatures.Supported();
        if (f.Count == 0) return;

        sb.Append("<div class=\"subh\">CPU 명령어 확장</div>")
          .Append("<div class=\"tw\"><table><tbody>")
          .Append("<tr><td class=\"part\">지원</td><td>");
        // Verified features get the green "pass" pill; those only reported as supported get
        // "neutral", which the note below explains.
        foreach (var x in f)
            sb.Append("<span class=\"pill ").Append(x.Verified ? "pass" : "neutral")
              .Append("\">").Append(SvgPlot.Esc(x.Name)).Append("</span> ");
        // All features share one cell as a row of pills, followed by the note on what the colours
        // mean.
        sb.Append("</td></tr></tbody></table></div>")
          .Append("<div class=\"note\">")
          .Append("<b>초록으로 표시된 것만 검산했습니다</b> — 같은 계산을 ")
          .Append("그 명령어 경로와 일반 경로로 각각 해서 <b>답이 같은지</b> 확인한 것입니다. ")
          .Append("나머지는 이 CPU 가 지원한다는 사실만 확인했고 <b>동작을 검사하지 않았습니다.</b><br>")
          .Append("이름은 고쳐 쓸 수 있어도 <b>지원 목록은 칩이 대답하는 값</b>이라 못 고칩니다 — ")
          .Append("제조사 사양과 다르면 다른 칩입니다.</div>");
    }

}
