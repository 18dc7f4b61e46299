/*
 * Builds HTML fragments for three report sections: estimated game frame rates, storage health and
 * use history, and the storage sub-tables nested under the storage section. Every method appends
 * to the caller's StringBuilder and reads only from ReportData, so the order of calls is the order
 * of the output. StorageLife opens section 07 and then calls the storage sub-blocks and
 * CodecTable. Those sub-blocks therefore appear inside that section and emit nothing when their
 * data is empty. Throughout, a value that was not read is shown as "-", an unreadable-reason row
 * or an explicit notice, never as a passing result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalveLor.Core.Bench;
using TalveLor.Core.Engines;
using TalveLor.Core.Storage;

namespace TalveLor.Core.Report;

public static partial class HtmlReport
{
    /// <summary>게임 프레임 추정 — 측정이 아니라 대조표입니다. 측정이 아닌 것은 배지로 말합니다.</summary>
    internal static void GameFpsTable(StringBuilder sb, ReportData d)
    {
        // Games may be null. Both the subtitle and the guard below test HasTable with null-safe
        // access, so a null result takes the same path as a result with no table.
        GameFpsResult? g = d.Games;
        // The subtitle names the matched GPU and CPU only when a table exists; otherwise it reads
        // just "추정값".
        Section(sb, "05", "체감 성능 — 게임 프레임",
            g?.HasTable == true ? g.GpuMatched + " + " + g.CpuMatched + " 기준 · 추정값" : "추정값");

        // Even when nothing can be shown, the section is opened above and closed with SectionEnd
        // before returning, so the report keeps its section numbering.
        if (g == null || !g.HasTable)
        {
            // The Unavailable reason, if present, is appended after a dash; with no reason the
            // sentence ends right after "없습니다".
            sb.Append("<div class=\"empty\">이 구성의 기대 프레임을 표시할 수 없습니다")
                .Append(g?.Unavailable != null ? " — " + SvgPlot.Esc(g.Unavailable) : "")
                .Append(".<br>실측 대조표에 없는 부품이면 <b>추측한 숫자를 적지 않습니다.</b></div>")
              .Append(SectionEnd);
            return;
        }

        // One numeric header column is added per entry in Resolutions, then the rating and
        // limiting-factor columns; the row loop below emits cells in the same order.
        sb.Append("<div class=\"tw\"><table class=\"fps\"><thead><tr><th>게임</th>");
        foreach (string rr in g.Resolutions)
            sb.Append("<th class=\"num\">").Append(SvgPlot.Esc(rr)).Append("</th>");
        // The rating column is labelled with the first resolution, or "1080p" when the list is
        // empty, because Rate is fed row.At(0), the first resolution's value.
        sb.Append("<th>평가 (").Append(SvgPlot.Esc(g.Resolutions.FirstOrDefault() ?? "1080p"))
          .Append(")</th><th>제한 요소</th></tr></thead><tbody>");

        foreach (GameFpsRow row in g.Rows)
        {
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(row.Name))
              // 장르는 아이콘으로 — 숫자 열에 이모지를 두지 않습니다 (디자인 가이드).
              .Append("<div class=\"uid\">").Append(GameIcon.Svg(row.Genre))
              .Append(SvgPlot.Esc(row.Genre)).Append("</div></td>");
            for (int i = 0; i < g.Resolutions.Count; i++)
            {
                // Non-finite values (NaN or infinity) print as "-" rather than a number, so a
                // missing estimate is never shown as a frame rate.
                double v = row.At(i);
                sb.Append("<td class=\"num\">")
                  .Append(double.IsFinite(v) ? SvgPlot.F(v, "0") : "-")
                  .Append("</td>");
            }
            (string label, string tone) = Rate(row.At(0));
            // The tone from Rate becomes an extra CSS class on the pill, e.g. "pill pass".
            sb.Append("<td><span class=\"pill ").Append(tone).Append("\">").Append(SvgPlot.Esc(label));
            sb.Append("</span></td><td class=\"dim\">").Append(SvgPlot.Esc(row.LimitedBy))
              .Append("</td></tr>");
        }

        sb.Append("</tbody></table></div>")
          .Append("<div class=\"note\">")
          .Append("<b>추정값입니다.</b> 본 검사는 게임을 실행하지 않습니다 — ")
          .Append(SvgPlot.Esc(g.Basis)).Append("<br>")
          .Append("기준 조건: <b>그래픽 최상 · 레이트레이싱 끔 · 업스케일(DLSS/FSR) 끔 · ")
          .Append("프레임 생성 끔</b>. 그래픽 옵션을 낮추면 프레임이 오릅니다.<br>")
          .Append("실제 프레임은 게임 구간·패치·드라이버에 따라 달라집니다.");
        // The memory-configuration note is taken from the first row only, and only when the table
        // has at least one row.
        if (g.Rows.Count > 0 && g.Rows[0].RamNote != null)
            sb.Append("<br><b>메모리 구성 반영</b>: ").Append(SvgPlot.Esc(g.Rows[0].RamNote!));
        sb.Append("</div>")
          .Append(SectionEnd);
    }

    /// <summary>
    /// Thresholds are checked from highest to lowest, so the first match wins. For example, 75
    /// fails the 100 check and passes the 60 check, giving ("원활", "pass"), and 45 gives ("플레이 가능",
    /// "neutral").
    /// </summary>
    static (string Label, string Tone) Rate(double fps)
    {
        if (fps >= 100)
            return ("아주 원활", "pass");
        if (fps >= 60)
            return ("원활", "pass");
        if (fps >= 45)
            return ("플레이 가능", "neutral");
        if (fps >= 30)
            return ("버거움", "warn");
        // Below 30, a positive rate is "어려움"/"fail", while zero, negative or NaN (every comparison
        // on NaN is false) yields ("-", "neutral"), so a missing value is not graded as failing.
        return fps > 0 ? ("어려움", "fail") : ("-", "neutral");
    }

    internal static void CodecTable(StringBuilder sb, ReportData d)
    {
        // A null or empty codec map emits nothing at all, not even the heading, because this
        // sub-table sits inside another section.
        var codecs = d.Codecs;
        if (codecs == null || codecs.Count == 0)
            return;

        sb.Append("<div class=\"subh\">영상 디코딩 지원</div>")
          .Append("<div class=\"tw\"><table><thead><tr><th>그래픽</th>")
          .Append("<th>하드웨어로 디코딩할 수 있다고 답한 코덱</th></tr></thead><tbody>");
        // Each map entry is one GPU row; the per-GPU list is reduced to a single text by
        // MediaCodecs.Summarize.
        foreach ((string gpu, var list) in codecs)
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(gpu))
              .Append("</td><td class=\"dim\">")
              .Append(SvgPlot.Esc(MediaCodecs.Summarize(list)))
              .Append("</td></tr>");
        // Unknown profiles are summed across all GPUs. For example, 2 on one GPU and 1 on another
        // makes 3 in the note.
        int unknown = codecs.Sum(c => MediaCodecs.UnknownCount(c.Value));
        sb.Append("</tbody></table></div>")
          .Append("<div class=\"note\"><b>이 목록은 그래픽이 스스로 답한 것입니다.</b> ")
          .Append("실제로 영상을 디코딩해 화면이 맞게 나오는지까지는 ")
          .Append("<b>아직 검사하지 않습니다.</b> ");
        // Both branches end by closing the note div, so the markup is balanced whichever sentence
        // is chosen.
        if (unknown > 0)
            sb.Append("이 그래픽이 지원한다고 답했지만 <b>우리가 이름을 알아내지 못한 ")
              .Append("프로파일이 ").Append(unknown).Append("개</b> 더 있습니다 — ")
              .Append("지원하지 않는다는 뜻이 <b>아닙니다.</b> ")
              .Append("그 밖에 목록에 없는 코덱은 그 그래픽이 원래 지원하지 않는 것이며 ")
              .Append("고장이 아닙니다.</div>");
        else
            sb.Append("목록에 없는 코덱은 그 그래픽이 ")
              .Append("<b>원래 지원하지 않는 것</b>이며 고장이 아닙니다.</div>");
    }

    internal static void StorageLife(StringBuilder sb, ReportData d)
    {
        // Disks may be null; the empty check further down handles both null and zero entries.
        IReadOnlyList<SmartLife> disks = d.Disks;
        // Section 07 is opened here; every return path below closes it with SectionEnd.
        Section(sb, "07", "저장장치 — 상태 및 사용 이력", "통전시간·기록량은 신품 여부의 근거입니다");

        // 검사하지 않은 장치를 「아무 문제 없는 저장장치」와 같은 말로 적지 않습니다.
        // 꽂아 둔 카드 리더기·USB 디스크는 이 PC 의 저장 용량이 아닙니다.
        IReadOnlyList<ExternalDisk> unscanned = d.System.ExternalDisks ?? [];
        // External devices are listed before the history table as a separate note, built from
        // model, bus type and size rounded to whole GB.
        if (unscanned.Count > 0)
            sb.Append("<div class=\"note\"><b>검사하지 않은 저장장치 ").Append(unscanned.Count)
              .Append("개</b> — ")
              .Append(SvgPlot.Esc(string.Join(" · ", unscanned.Select(x =>
                  $"{x.Model} ({x.BusType} · {x.SizeGb:0}GB)"))))
              .Append(". 꽂아 두신 외장 장치라 이 PC 의 부품이 아닙니다. ")
              .Append("본체에서 분리해도 PC 는 그대로 동작합니다.</div>");

        // Without any readable history, the remaining checks still run and the section is closed
        // before the early return.
        if (disks == null || disks.Count == 0)
        {
            // 읽어 오지 못한 것을 「정상」으로 적지 않습니다 (원칙 6).
            // 「사용 이력이 없다」와 「읽지 못했다」는 다른 말입니다.
            sb.Append("<div class=\"empty\">저장장치 <b>사용 이력</b>을 읽지 못했습니다. ")
              .Append("USB 로 연결된 장치나 일부 RAID 컨트롤러 뒤의 디스크는 조회되지 않습니다.<br>")
              .Append("<b>읽지 못한 것을 정상으로 적지 않습니다</b> — 신품 여부를 확인하지 ")
              .Append("못했다는 뜻입니다.</div>");
            // 이력을 못 읽은 것과 나머지 점검은 별개입니다 — 숨기지 않습니다.
            StorageChangeBlock(sb, d);
            // In this path CodecTable comes after SelfTestTable; in the normal path below it comes
            // first.
            SurfaceScanBlock(sb, d);
            ControllerTable(sb, d);
            AtaHealthBlock(sb, d);
            StorageSpeedTable(sb, d);
            WriteSpeedBlock(sb, d);
            SelfTestTable(sb, d);
            CodecTable(sb, d);
            ErrorLogTable(sb, d);
            sb.Append(SectionEnd);
            return;
        }

        // The header defines six columns; the per-disk warning rows below span all six with
        // colspan.
        sb.Append("<div class=\"tw\"><table><thead><tr><th>저장장치</th><th>판정</th>")
          .Append("<th class=\"num\">통전시간</th><th class=\"num\">전원 인가</th>")
          .Append("<th class=\"num\">누적 기록</th><th>수명 · 온도</th></tr></thead><tbody>");
        // LooksNew is a nullable flag read from the data, not computed here: true, false and null
        // map to new, used and unverifiable badges respectively.
        foreach (SmartLife disk in disks)
        {
            (string tag, string tone) = disk.LooksNew switch {
                true => ("신품", "pass"),
                false => ("사용 이력 있음", "warn"),
                null => ("확인 불가", "neutral"),
            };
            // Missing power-on hours or power-cycle counts print as "-". Present ones use N0
            // grouping, e.g. 1234 hours becomes "1,234시간" under a culture that groups by comma.
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(disk.Model))
              .Append("<div class=\"uid\">").Append(SvgPlot.Esc(disk.Protocol)).Append("</div></td>")
              .Append("<td><span class=\"pill ").Append(tone).Append("\">")
              .Append(SvgPlot.Esc(tag)).Append("</span></td>")
              .Append("<td class=\"num\">")
              .Append(disk.PowerOnHours is { } h ? $"{h:N0}시간" : "-")
              .Append("</td><td class=\"num\">")
              .Append(disk.PowerCycles is { } p ? $"{p:N0}회" : "-")
              .Append("</td><td class=\"num\">").Append(Written(disk))
              .Append("</td><td class=\"dim\">").Append(SvgPlot.Esc(Life(disk)))
              .Append("</td></tr>");

            // 드라이브 자신의 경고 플래그는 별도 행으로 (초록 뱃지 뒤에 숨기지 않음)
            foreach (string w in disk.CriticalWarnings)
                sb.Append("<tr><td colspan=\"6\"><span class=\"pill fail\">드라이브 경고</span> ")
                  .Append(SvgPlot.Esc(w)).Append("</td></tr>");
        }
        // The sub-blocks follow the history table inside the same section, starting with the codec
        // table.
        sb.Append("</tbody></table></div>");

        CodecTable(sb, d);
        StorageChangeBlock(sb, d);
        SurfaceScanBlock(sb, d);
        ControllerTable(sb, d);
        AtaHealthBlock(sb, d);
        StorageSpeedTable(sb, d);
        WriteSpeedBlock(sb, d);
        SelfTestTable(sb, d);
        ErrorLogTable(sb, d);
        // The thresholds in this note are literal text (50 hours, 500 GB, 100 cycles, 1%). They
        // are not read from the values that set LooksNew, so changing one does not change the
        // other.
        sb.Append("<div class=\"note\">")
          .Append("<b>신품 판정 기준</b> — 통전 ").Append(50)
          .Append("시간 이내 · 누적 기록 ").Append(SvgPlot.F(500.0, "0"))
          .Append("GB 이내 · 전원 인가 ").Append(100)
          .Append("회 이내 · 수명 소모 1% 이내. 윈도우 설치와 본 검사에 몇 시간이 쓰이므로 ")
          .Append("0 이 아닌 것이 정상입니다.<br>")
          .Append("<b>부하 검사로는 중고·리퍼를 잡을 수 없습니다.</b> 3년 쓴 SSD 도 ")
          .Append("오류 없이 통과합니다 — 구분되는 것은 이 이력뿐입니다.</div>")
          .Append(SectionEnd);
    }

    /// <summary>
    /// 컨트롤러 — 출고 검수의 본체. 같은 모델명이라도 판이 다르면 성능·내구성이 다릅니다.
    /// </summary>
    internal static void ControllerTable(StringBuilder sb, ReportData d)
    {
        // NVMe controllers and SATA links are independent lists; the SATA table is shown even when
        // no controller entries exist.
        var nvmes = d.Controllers;
        // A null SataLinks is treated as empty.
        var links = d.SataLinks ?? [];

        if (links.Count > 0)
        {
            sb.Append("<div class=\"subh\">SATA 연결 속도</div>")
              .Append("<div class=\"tw\"><table><thead><tr><th>저장장치</th><th>연결</th>")
              .Append("<th>확인</th></tr></thead><tbody>");
            // The leading int of each tuple is discarded; only the model and link are shown.
            foreach ((int _, string model, SataLink link) in links)
            {
                sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(model))
                  .Append("</td><td>").Append(SvgPlot.Esc(link.Describe())).Append("</td><td>");
                // Downgraded is nullable: true shows the warning about cable or port, false shows
                // "full speed", and null states no judgement was made.
                sb.Append(link.Downgraded == true
                    ? "<span class=\"pill warn\">확인 필요</span> SATA 케이블 또는 보드 포트를 확인하세요"
                      + " — 속도가 절반으로 떨어집니다"
                    : link.Downgraded == false
                        ? "<span class=\"pill pass\">제 속도</span>"
                        : "<span class=\"dim\">판정하지 않았습니다</span>");
                sb.Append("</td></tr>");
            }
            sb.Append("</tbody></table></div>");
        }
        // The SATA links above are shown on their own; the controller table needs at least one
        // controller entry.
        if (nvmes == null || nvmes.Count == 0)
            return;

        sb.Append("<div class=\"subh\">저장장치 컨트롤러</div>")
          .Append("<div class=\"tw\"><table><thead><tr><th>저장장치</th><th>컨트롤러</th>")
          .Append("<th>펌웨어</th><th>자체 DRAM</th><th class=\"num\">규격 용량</th>")
          .Append("<th class=\"num\">제조사 온도 한계</th></tr></thead><tbody>");
        // Each controller tuple is deconstructed the same way as the SATA links, dropping the
        // leading int.
        foreach ((int _, string model, NvmeController c) in nvmes)
        {
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(model)).Append("</td>");
            // An unreadable controller fills the five columns after the model with its reason and
            // skips the rest of the row.
            if (!c.Ok)
            {
                // 읽지 못할 때는 숫자 열을 비워 둡니다 (원칙 14).
                sb.Append("<td colspan=\"5\" class=\"dim\">")
                  .Append(SvgPlot.Esc(c.Unreadable)).Append("</td></tr>");
                continue;
            }
            // DramLess is nullable; the discard arm covers null, giving "확인 불가" instead of
            // guessing.
            string dram = c.DramLess switch {
                true => "<span class=\"pill warn\">없음 (호스트 메모리 사용)</span>",
                false => "<span class=\"pill ok\">있음</span>",
                _ => "<span class=\"dim\">확인 불가</span>",
            };
            // Column order here must match the six headers: model, vendor line, firmware with slot
            // list, DRAM, capacity, temperature limits.
            sb.Append("<td>").Append(SvgPlot.Esc(NvmeVendorLine(c))).Append("</td>")
              .Append("<td class=\"mono\">")
              .Append(c.Firmware.Length > 0 ? SvgPlot.Esc(c.Firmware) : "<span class=\"dim\">-</span>")
              .Append(FirmwareSlotNote(c))
              .Append("</td><td>").Append(dram).Append("</td>")
              .Append("<td class=\"num\">")
              .Append(c.TotalCapacityGb is { } gb ? $"{gb:N0}GB" : "-")
              .Append("</td><td class=\"num\">")
              .Append(c.WarningTempC is { } w && c.CriticalTempC is { } cr
                  ? $"경고 {w:0}°C / 임계 {cr:0}°C" : "-")
              .Append("</td></tr>");
        }
        sb.Append("</tbody></table></div>")
          .Append("<div class=\"note\">")
          .Append("<b>자체 DRAM</b> 은 저장장치가 제 위치표를 올려 두는 작업 공간입니다. ")
          .Append("규격에 「DRAM 이 있다」는 칸은 없어서, <b>컨트롤러가 PC 메모리를 빌려 달라고 ")
          .Append("요구하는지</b>로 봅니다 — 자기 DRAM 이 없는 제품만 빌립니다. ")
          .Append("<b>없음</b>은 고장이 아니라 설계 방식이며, 값이 싼 대신 잔여 용량이 적을 때 ")
          .Append("속도가 더 크게 떨어집니다. 위 「읽기 속도 실측」의 4K 지연이 그 근거입니다.<br>")
          .Append("<b>확인 불가</b>는 컨트롤러에 물어보지 못했다는 뜻입니다 — ")
          .Append("USB 로 연결됐거나 RAID 컨트롤러를 거치면 그 질문이 전달되지 않습니다.<br>")
          .Append("<b>펌웨어</b>는 같은 모델이라도 판에 따라 성능·안정성이 달라집니다. ")
          .Append("슬롯에 여러 판이 들어 있으면 <b>펌웨어를 갱신하거나 되돌린 이력</b>입니다 — ")
          .Append("새 제품이라면 보통 한 판만 있습니다.<br>")
          .Append("<b>채널 수와 셀 종류(TLC·QLC)는 적지 않습니다</b> — ")
          .Append("저장장치 규격에 없는 값이라 제품명으로 <b>추측</b>해야 하고, ")
          .Append("추측한 값은 이 문서에 싣지 않습니다.</div>");
    }

    /// <summary>여러 판이 보일 때 목록 — 펌웨어를 갱신하거나 되돌린 이력의 흔적입니다.</summary>
    static string FirmwareSlotNote(NvmeController c)
    {
        // Duplicate slot strings are collapsed with ordinal comparison. For example, slots ["1.0",
        // "1.0", "2.0"] give 2 entries, so the note reads "슬롯 2판: 1.0 · 2.0", while zero or one
        // distinct entry yields an empty string.
        List<string> all = c.FirmwareSlots.Distinct(System.StringComparer.Ordinal).ToList();
        return all.Count <= 1
            ? ""
            : "<div class=\"uid\">슬롯 " + all.Count + "판: "
              + SvgPlot.Esc(string.Join(" · ", all)) + "</div>";
    }

    /// <summary>
    /// 전 영역 읽기 검사 — 실패한 자리 수. 읽히지 않는 구간은 교환 근거입니다(원칙 6).
    /// <b>느려진 곳은 따로 셉니다</b> — 재시도 끝에 읽혔으니 실패는 아니지만
    /// 매체가 고생 중이라는 사실입니다.
    /// </summary>
    internal static void SurfaceScanBlock(StringBuilder sb, ReportData d)
    {
        // A null scan list is treated as empty, and then nothing is emitted.
        IReadOnlyList<SurfaceScanResult> scans = d.SurfaceScans ?? [];
        if (scans.Count == 0)
            return;

        sb.Append("<div class=\"subh\">전 영역 읽기 검사 <span class=\"hint\">쓰기 0</span></div>")
          .Append("<div class=\"tw\"><table><thead><tr><th>저장장치</th><th>결과</th>")
          .Append("<th class=\"num\">읽은 양</th><th>내용</th></tr></thead><tbody>");
        foreach (SurfaceScanResult r in scans)
        {
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(r.Model)).Append("</td>");
            // A failed scan spans the three remaining columns with its reason, so it is not shown
            // as a zero-count pass.
            if (!r.Ok)
            {
                // 범위를 읽지 못한 것을 0건으로 적지 않습니다.
                sb.Append("<td colspan=\"3\" class=\"dim\">").Append(SvgPlot.Esc(r.Unreadable))
                  .Append("</td></tr>");
                continue;
            }
            (string tone, string label) = (r.BadSpots.Count, r.SlowSpots.Count) switch {
                ( > 0, _) => ("fail", "읽기 실패"),
                (0, > 0) => ("warn", "느린 구간"),
                _ => ("pass", "이상 없음"),
            };
            // The scanned size uses pattern "0.#", so 931.5 prints as "931.5GB" and 932 as
            // "932GB".
            sb.Append("<td><span class=\"pill ").Append(tone).Append("\">").Append(label)
              .Append("</span></td><td class=\"num\">").Append(SvgPlot.F(r.ScannedGb, "0.#"))
              .Append("GB</td><td>");
            if (r.BadSpots.Count > 0)
                sb.Append("<b>읽지 못한 자리 ").Append(r.BadSpots.Count)
                  .Append("곳.</b> 데이터가 들어가면 잃어버리는 자리입니다 — 교환 대상입니다.");
            else if (r.SlowSpots.Count > 0)
            {
                // 회전식은 안쪽이 느린 것이 정상이라, 느린 자리가 곧 문제가 아니라는 말을 함께 적습니다.
                if (r.Media == WriteBudget.Media.Rotating)
                    sb.Append("회전식 하드디스크는 <b>바깥쪽이 빠르고 안쪽이 느린 것이 정상</b>입니다. ")
                      .Append("그래서 이 검사는 절대 속도가 아니라 <b>그 추세에서 벗어난 자리</b>만 셉니다 — ")
                      .Append("벗어난 자리 ").Append(r.SlowSpots.Count).Append("곳. ");
                else
                    sb.Append("주변 구간보다 유난히 느린 자리 ").Append(r.SlowSpots.Count).Append("곳. ");
                // This sentence follows both slow-spot wordings, rotating or not.
                sb.Append("아직 읽기 실패는 아니지만 매체가 재시도하고 있는 구간입니다. ")
                  .Append("<b>불량 판정은 아니며</b>, 다음 검사에서 늘어나는지 보는 것이 확실합니다.");
            }
            else
                sb.Append("<span class=\"dim\">읽은 구간 전부 정상</span>");
            sb.Append("</td></tr>");
        }
        sb.Append("</tbody></table></div>")
          .Append("<div class=\"note\">")
          .Append("<b>이 검사는 저장장치에 한 바이트도 쓰지 않습니다.</b><br>")
          .Append("<b>장치 끝부분을 먼저 읽습니다</b> — 실제보다 큰 용량을 보고하는 제품은 ")
          .Append("앞부분이 멀쩡해서 용량 표기나 속도 측정으로는 잡히지 않고, ")
          .Append("<b>끝까지 읽어 봐야만</b> 드러납니다.<br>")
          .Append("전 섹터를 모두 읽으면 2TB 에 한 시간이 넘어, ")
          .Append("<b>고르게 흩어진 지점과 끝부분을 표본으로</b> 읽습니다 — ")
          .Append("전부 읽은 것이 아닙니다.");
        // 장치마다 다른 사실은 장치마다 적습니다.
        foreach (SurfaceScanResult r in scans.Where(r => r.Ok && r.PlannedBlocks > 0))
        {
            // Only scans that succeeded and planned at least one block get a per-device line in
            // the note.
            sb.Append("<br>").Append(SvgPlot.Esc(r.Model))
              .Append(" — 계획한 ").Append(r.PlannedBlocks.ToString("N0"))
              .Append("곳 중 ").Append(r.ExecutedBlocks.ToString("N0")).Append("곳을 읽었습니다");
            // TailRead records whether the end of the device was reached; without it the line says
            // the capacity check was not done.
            sb.Append(r.TailRead
                ? " (끝부분 포함)."
                : ". <b>이번 판은 끝부분까지 가지 못했습니다</b> — 용량 표기 확인은 하지 못했습니다.");
            // Fewer executed than planned blocks, e.g. 640 of 1,000, adds the time-ran-out
            // sentence after the tail-read remark.
            if (r.ExecutedBlocks < r.PlannedBlocks)
                sb.Append(" 검사 시간이 다해 나머지 구간은 이번에 보지 못했습니다.");
        }
        sb.Append("</div>");
    }

    /// <summary>
    /// 검사 전·후를 같은 저장장치에서 셌을 때 오류가 늘어나 있으면 그것만 따로 둡니다
    /// (원칙 14).
    /// </summary>
    internal static void StorageChangeBlock(StringBuilder sb, ReportData d)
    {
        // A null or empty change list emits nothing.
        IReadOnlyList<StorageChange> changes = d.StorageChanges ?? [];
        if (changes.Count == 0)
            return;

        sb.Append("<div class=\"subh\">검사 중에 달라진 것</div>")
          .Append("<div class=\"tw\"><table><thead><tr><th>저장장치</th><th>항목</th>")
          .Append("<th class=\"num\">검사 전 → 후</th><th>뜻</th></tr></thead><tbody>");
        // Before, After and Increase are printed as given, not recomputed here. Meaning goes
        // through Bold so its ** markers become bold text.
        foreach (StorageChange c in changes)
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(c.Model))
              .Append("</td><td><span class=\"pill fail\">").Append(SvgPlot.Esc(c.What))
              .Append("</span></td><td class=\"num\">")
              .Append(c.Before).Append(" → ").Append(c.After)
              .Append(" <b>(+").Append(c.Increase).Append(")</b></td><td>")
              .Append(Bold(c.Meaning)).Append("</td></tr>");
        // The note closes with the remark that a raised counter stays raised, matching what the
        // table shows.
        sb.Append("</tbody></table></div>")
          .Append("<div class=\"note warn\">")
          .Append("<b>이 값들은 검사 전에는 없던 것입니다.</b> ")
          .Append("가만히 두면 나타나지 않다가 부하에서 드러난 오류이므로, ")
          .Append("<b>그대로 출고했다면 손님이 나중에 겪었을 문제</b>입니다.<br>")
          .Append("한 번 오른 값은 스스로 내려가지 않습니다 — 조치 후에도 숫자는 남습니다.</div>");
    }


    /// <summary>
    /// 판단까지 맡기는 문장. 「가능성이 크다·원인은 ~」처럼 추측을 단정으로 적지 않습니다 —
    /// ① 실측으로 안 것 ② 경고에 달린 조치 ③ 정보별 다음에 할 일로만 이어 적습니다.
    /// </summary>
    internal static void AtaHealthBlock(StringBuilder sb, ReportData d)
    {
        // Each entry pairs a model label with its health result; a null list is treated as empty.
        IReadOnlyList<(string Label, AtaHealth Health)> healths = d.AtaHealths ?? [];
        if (healths.Count == 0)
            return;

        sb.Append("<div class=\"subh\">SATA 저장장치 상태 점검</div>");
        foreach ((string model, AtaHealth h) in healths)
        {
            // Each device gets its own two-column table headed by its model.
            sb.Append("<div class=\"tw\"><table><thead><tr><th>")
              .Append(SvgPlot.Esc(model)).Append("</th><th>확인 내용</th></tr></thead><tbody>");
            // An unreadable device closes its own table inside this branch before continuing,
            // because the closing append after the loop body is skipped.
            if (!h.Ok)
            {
                // 읽지 못한 것을 「이상 없음」으로 적지 않습니다.
                sb.Append("<tr><td colspan=\"2\" class=\"dim\">")
                  .Append(SvgPlot.Esc(h.Unreadable)).Append("</td></tr></tbody></table></div>");
                continue;
            }

            IReadOnlyList<AtaFinding> findings = h.Findings;
            // Only a readable device with no findings gets the pass row; unreadable devices were
            // handled above.
            if (findings.Count == 0)
            {
                sb.Append("<tr><td><span class=\"pill pass\">이상 없음</span></td>")
                  .Append("<td class=\"dim\">통신 오류 · 보류 섹터 · 재할당 · 복구 불가 모두 0건</td>")
                  .Append("</tr>");
            }
            else
            {
                foreach (AtaFinding f in findings)
                {
                    // 「사고 원인」이 아니라 「조사 대상」으로 고릅니다.
                    string tone = f.Issue == AtaIssue.CableCorrupting ? "warn" : "fail";
                    string tag = f.Issue == AtaIssue.CableCorrupting ? "조립 확인" : "부품 확인";
                    sb.Append("<tr><td><span class=\"pill ").Append(tone).Append("\">")
                      .Append(tag).Append("</span></td><td>")
                      .Append(SvgPlot.Esc(f.Detail))
                      .Append("<div class=\"uid\">").Append(Bold(f.Fix)).Append("</div></td></tr>");
                }
            }
            // Closes the device's table after either the pass row or the finding rows.
            sb.Append("</tbody></table></div>");
        }
        sb.Append("<div class=\"note\">")
          .Append("<b>통신 오류(CRC)는 저장장치 불량이 아닙니다</b> — ")
          .Append("케이블·포트 접촉 문제인 경우가 대부분이라 <b>교환이 아니라 재조립</b>이 답입니다. ")
          .Append("이 값은 한 번 오르면 스스로 내려가지 않으므로, 조치 후에도 숫자는 남습니다.<br>")
          .Append("<b>보류·복구 불가·재할당 섹터</b>는 매체 불량입니다. ")
          .Append("새 제품이라면 모두 0 이어야 하며, 0 이 아니면 교환 근거가 됩니다.</div>");
    }

    /// <summary>**강조** 표기를 HTML 로 바꿉니다. 값은 여기서 이스케이프합니다.</summary>
    static string Bold(string s)
    {
        // Text is passed through SvgPlot.Esc first and split on "**" afterwards, so the inserted
        // <b> tags are not passed through it.
        string[] p = SvgPlot.Esc(s).Split("**");
        var sb = new StringBuilder();
        // Odd-indexed pieces are the bold ones. For example, "a **b** c" splits to ["a ", "b", "
        // c"] and becomes "a <b>b</b> c", while an unmatched "x **y" bolds everything after the
        // marker.
        for (int i = 0; i < p.Length; i++)
            sb.Append(i % 2 == 1 ? "<b>" + p[i] + "</b>" : p[i]);
        return sb.ToString();
    }

    static string NvmeVendorLine(NvmeController c)
    {
        // The controller vendor name always comes first; further parts are joined with " · ".
        var parts = new List<string>
        {
            NvmeController.VendorName(c.VendorId),
        };
        // 서브시스템(제품) 제조사가 컨트롤러와 다르면 따로 둡니다 — 이름을 돌려 쓰지 않습니다.
        if (c.SubsystemVendorId != c.VendorId && c.SubsystemVendorId != 0)
            parts.Add("제품 " + NvmeController.VendorName(c.SubsystemVendorId));
        // The spec version is added only when non-empty, e.g. giving "<vendor> · NVMe 1.4".
        if (c.SpecVersion.Length > 0)
            parts.Add("NVMe " + c.SpecVersion);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// 읽기 속도 실측 — SATA·NVMe 공용. <b>본 검사는 저장장치에 한 바이트도 쓰지 않습니다</b>.
    /// <b>시중 프로그램과 측정 방식이 다르므로 CrystalDiskMark 등의 결과와 직접 비교하면
    /// 안 됩니다.</b>
    /// </summary>
    internal static void StorageSpeedTable(StringBuilder sb, ReportData d)
    {
        // A null list is treated as empty, and then nothing is emitted.
        IReadOnlyList<StorageSpeed> speeds = d.StorageSpeeds ?? [];
        if (speeds.Count == 0)
            return;

        // 4K 임의 읽기 지연 — SSD 가 점점 느리다고 느껴지는 주된 원인이 이 구간입니다
        // (저가형 DRAM-less SSD 는 자체 여유 공간이 모자라 제 위치표 갱신에서 쉽게 막힙니다).
        sb.Append("<div class=\"subh\">읽기 속도 실측</div>")
          .Append("<div class=\"tw\"><table><thead><tr><th>저장장치</th>")
          .Append("<th class=\"num\">순차 읽기</th><th class=\"num\">4K 임의 읽기 지연</th>")
          .Append("<th class=\"num\">4K 묶음 읽기</th></tr></thead><tbody>");
        foreach (StorageSpeed r in speeds)
        {
            // 읽지 못한 것을 「아주 느리다」로 적지 않습니다(원칙 14) — 빈칸으로 비움.
            if (!r.Ok)
            {
                // An unreadable device spans the three measurement columns with its reason.
                sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(r.Model))
                  .Append("</td><td colspan=\"3\" class=\"dim\">")
                  .Append(SvgPlot.Esc(r.Unavailable)).Append("</td></tr>");
                continue;
            }
            // Each metric prints "-" when absent. IOPS is shown in thousands, so 45,300 becomes
            // "45.3K건/초", and latency uses one decimal in microseconds.
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(r.Model)).Append("</td><td class=\"num\">")
              .Append(r.SequentialReadMbps is { } seq ? SvgPlot.F(seq, "N0") + " MB/s" : "-")
              .Append("</td><td class=\"num\">")
              .Append(r.Random4kLatencyUs is { } lat ? SvgPlot.F(lat, "0.0") + " µs" : "-")
              .Append("</td><td class=\"num\">")
              .Append(r.Random4kIops is { } iops ? SvgPlot.F(iops / 1000.0, "0.0") + "K건/초" : "-")
              .Append("</td></tr>");
        }
        // The closing note repeats the read-only statement because this table may also appear on
        // the early-return path where the history table is missing.
        sb.Append("</tbody></table></div>")
          .Append("<div class=\"note\">")
          .Append("<b>이 검사는 저장장치에 한 바이트도 쓰지 않습니다</b> — 읽기만 하므로 ")
          .Append("수명이 줄지 않고 위 사용 이력도 변하지 않습니다.<br>")
          .Append("<b>4K 임의 읽기 지연</b>이 실제 체감 속도를 좌우합니다. 용량과 순차 속도가 ")
          .Append("같아도 이 값이 크면 PC 가 굼뜨게 느껴집니다.<br>")
          .Append("측정 방식이 시중 프로그램(CrystalDiskMark 등)과 달라 <b>숫자를 직접 ")
          .Append("비교할 수 없습니다.</b></div>");
    }
}
