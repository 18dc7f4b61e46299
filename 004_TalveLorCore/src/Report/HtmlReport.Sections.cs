/*
 * Builds the HTML sections of a hardware inspection report from a ReportData snapshot. Each
 * section appends to a StringBuilder the caller owns. PeripheralTable, MemorySpdTable and
 * GpuSpecTable each write one subheading, a table and notes beneath it, and return early without
 * writing anything when they have no data. Device names and descriptions go through SvgPlot.Esc
 * before they enter markup. SpecOf, FindBy and PartRow serve a per-part table. SpecOf builds a
 * spec string for each part kind, using FindBy to match a hand-written model name against detected
 * GPUs or drives, and PartRow renders it next to the serial and a badge showing where the serial
 * came from.
 */
namespace TalveLor.Core.Report;

using System.Text;

/// <summary>
/// HtmlReport 의 부품 단위 표와 설명문. 부분 클래스로 나눠 본체가 줄 수 제한(300줄)을 지킵니다.
/// </summary>
public static partial class HtmlReport
{
    /// <summary>
    /// 주변 연결(소리·유선 랜·무선·오류 장치·화면·TPM·USB)을 한 표로 묶고, 표 아래에 검사 범위를 설명합니다.
    /// </summary>
    internal static void PeripheralTable(StringBuilder sb, ReportData d)
    {
        // 이름으로 나오는 주변 장치는 모두 합칩니다. PnP 가 삼키는 측정도 장치 이름은 보고합니다.
        var nets = d.Networks ?? Array.Empty<NetworkPort>();
        // Each missing collection becomes an empty array, so the Count checks and loops below
        // never see null.
        var displays = d.Displays ?? Array.Empty<DisplayInfo>();
        var usbs = d.UsbControllers ?? Array.Empty<UsbController>();
        var audios = d.AudioDevices ?? Array.Empty<AudioDevice>();
        var wireless = d.Wireless ?? Array.Empty<WirelessDevice>();
        // Names already shown on the sound, wireless and wired-network rows, compared
        // case-insensitively. A faulty device named "realtek pcie gbe" is dropped if a network
        // port is named "Realtek PCIe GbE". Display and USB names are not in this set.
        var spoken = new HashSet<string>(
            audios.Select(a => a.Name).Concat(wireless.Select(w => w.Name))
                  .Concat(nets.Select(n => n.Name)), StringComparer.OrdinalIgnoreCase);
        // Only devices flagged as hardware suspects and not already named elsewhere get their own
        // row.
        var faulty = (d.FaultyDevices ?? Array.Empty<FaultyDevice>())
            .Where(f => f.IsHardwareSuspect && !spoken.Contains(f.Name)).ToArray();
        // The section is skipped only when all six of these are empty. AudioOut, Tpm and UsbLinks
        // are not checked, so a snapshot holding only TPM data writes nothing.
        if (nets.Count == 0 && displays.Count == 0 && usbs.Count == 0
            && audios.Count == 0 && wireless.Count == 0 && faulty.Length == 0) return;

        sb.Append("<div class=\"subh\">주변 연결</div>")
          .Append("<div class=\"tw\"><table><thead><tr><th>항목</th><th>내용</th>")
          .Append("<th>확인</th></tr></thead><tbody>");

        // 소리는 올리는 쪽(재생)과 내리는 쪽(녹음)이 따로라 한 줄로는 말할 수 없어 줄을 나눕니다.
        foreach (var a in audios)
        {
            // One row per audio device. A failed device whose Problem is null shows the generic
            // error text.
            sb.Append("<tr><td class=\"part\">사운드<div class=\"uid\">").Append(SvgPlot.Esc(a.Name)).Append("</div></td>")
              .Append("<td>").Append(a.Ok ? "인식됨" : SvgPlot.Esc(a.Problem ?? "오류")).Append("</td>")
              .Append("<td>").Append(a.Ok
                  ? "<span class=\"pill pass\">정상</span>"
                  : "<span class=\"pill warn\">확인 필요</span> 드라이버 또는 칩 상태를 확인하세요").Append("</td></tr>");
        }
        var audioOut = d.AudioOut;
        if (audioOut is not null)
        {
            // The check column is chosen in a fixed order: Unknown, then NeedsAttention, then at
            // least one active render device, else "nothing plugged in". The default device name
            // appears only when it is non-empty.
            sb.Append("<tr><td class=\"part\">소리 출력")
              .Append(audioOut.DefaultRenderName is { Length: > 0 } d0 ? $"<div class=\"uid\">기본: {SvgPlot.Esc(d0)}</div>" : "")
              .Append("</td><td>").Append(SvgPlot.Esc(audioOut.Describe())).Append("</td><td>")
              .Append(audioOut.Unknown
                  ? "<span class=\"dim\">확인하지 못했습니다</span>"
                  : audioOut.NeedsAttention
                      ? "<span class=\"pill warn\">확인 필요</span> 소리를 내보낼 장치가 없습니다 — 소리 설정에서 꺼 둔 장치가 있는지, 드라이버가 얹혔는지 확인하세요"
                      : audioOut.ActiveRenderCount > 0
                          ? "<span class=\"pill pass\">쓸 수 있음</span>"
                          : "<span class=\"dim\">기기를 안 꽂았을 뿐입니다</span>").Append("</td></tr>");
        }

        // Each port's verdict is chosen in a fixed order: HardwareSuspect, then LooksDowngraded,
        // then Connected, else "no cable". A port that is both suspect and slow shows only the
        // error code.
        foreach (var n in nets)
        {
            // "느려서 확인 필요" 는 회귀이고 "그 카드의 제원이 아니다" 는 정상입니다. 말로 구분합니다.
            bool slow = n.LooksDowngraded == true;
            // LooksDowngraded is compared with true, so null counts as not slow. The BelowRated
            // remark is added only to a connected port that is neither suspect nor slow.
            sb.Append("<tr><td class=\"part\">유선 랜<div class=\"uid\">").Append(SvgPlot.Esc(n.Name)).Append("</div></td>")
              .Append("<td>").Append(SvgPlot.Esc(n.SpeedText)).Append("</td>")
              .Append("<td>").Append(n.HardwareSuspect
                  ? "<span class=\"pill warn\">확인 필요</span> 윈도우가 이 포트에 오류를 보고합니다 (코드 "
                    + n.ErrorCode + ") — 드라이버 또는 포트 상태를 확인하세요"
                  : slow
                      ? "<span class=\"pill warn\">속도 확인</span> 랜케이블 또는 공유기 포트를 확인하세요"
                      : n.Connected
                          ? "<span class=\"pill pass\">연결됨</span>"
                            + (n.BelowRated
                                ? " <span class=\"dim\">이 카드는 " + SvgPlot.Esc(n.RatedText ?? "") + " 까지 되지만 공유기·케이블 쪽 속도로 붙었습니다 — 정상입니다</span>"
                                : "")
                          : "<span class=\"dim\">케이블 없음</span>")
              .Append("</td></tr>");
        }

        foreach (var w in wireless)
        {
            // Both cells follow the order Ok, TurnedOff, then error. A null ErrorCode reads as
            // "status unreadable", but in the check column it gets the same warning as a reported
            // code.
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(w.Kind))
              .Append("<div class=\"uid\">").Append(SvgPlot.Esc(w.Name)).Append("</div></td>")
              .Append("<td>").Append(w.Ok ? "인식됨"
                  : w.TurnedOff ? "사용 안 함으로 꺼져 있습니다"
                  : w.ErrorCode is null ? "상태를 읽지 못했습니다"
                  : $"윈도우가 오류를 보고합니다 (코드 {w.ErrorCode})").Append("</td>")
              .Append("<td>").Append(w.Ok
                  ? "<span class=\"pill pass\">인식됨</span>"
                  : w.TurnedOff ? "<span class=\"dim\">꺼짐</span>"
                  : "<span class=\"pill warn\">확인 필요</span> 드라이버 또는 카드 장착을 확인하세요").Append("</td></tr>");
        }
        // 다른 줄에서 이름이 나오지 않은, 하드웨어가 의심되는 장치만 적습니다.
        foreach (var f in faulty)
        {
            // The code appears as reported and needs no escaping; only the name is escaped.
            sb.Append("<tr><td class=\"part\">장치<div class=\"uid\">").Append(SvgPlot.Esc(f.Name)).Append("</div></td>")
              .Append("<td>").Append($"윈도우가 오류를 보고합니다 (코드 {f.ErrorCode})").Append("</td>")
              .Append("<td><span class=\"pill warn\">확인 필요</span> ")
              .Append("드라이버 설치 또는 장착 상태를 확인하세요</td></tr>");
        }

        // 화면이 같은 해상도에서 제 주사율을 내는지. GPU·케이블·모니터 설정의 회귀를 잡는
        // 직접 증거입니다. 모니터가 사양을 알려 주지 않거나 모니터가 여러 대면 판정하지 않습니다.
        var monitors = d.MonitorEdids ?? Array.Empty<MonitorEdid>();
        // A reference monitor is used only when exactly one is reported and exactly one display is
        // present. Otherwise nothing ties a display entry to a particular monitor, so every display
        // falls back to "지금 적용된 설정입니다" instead of getting a verdict.
        var wantOne = monitors.Count == 1 && displays.Count == 1 ? monitors[0] : null;
        // With two monitors, or one monitor and two displays, wantOne is null, so no display gets
        // a title or a verdict.
        foreach (var dsp in displays)
        {
            // MaxHzAt is asked only when a single reference monitor exists and both pixel sizes
            // are known. In every other case reference stays null.
            double? reference = wantOne is not null
                && dsp.WidthPx is int rw && dsp.HeightPx is int rh ? wantOne.MaxHzAt(rw, rh) : null;
            // A display is flagged only if its rate plus one is still below the reference. With
            // 144 as the reference, 143 Hz passes (144 < 144 is false) and 142 Hz is flagged. With
            // 59.94, a reported 59 Hz passes.
            bool below = reference is double rr && dsp.RefreshHz is int hw && hw + 1 < rr;
            // Without a reference the row shows only resolution and rate; "-" stands in when
            // either pixel size is missing.
            sb.Append("<tr><td class=\"part\">화면")
              .Append(wantOne is not null ? $"<div class=\"uid\">{SvgPlot.Esc(wantOne.Title)}</div>" : "")
              .Append("</td><td>")
              .Append(dsp.WidthPx is int w && dsp.HeightPx is int h ? $"{w} × {h}" : "-")
              .Append(dsp.RefreshHz is int hz ? $" · {hz}Hz" : "")
              .Append($"<div class=\"uid\">{SvgPlot.Esc(dsp.Name)}</div></td>")
              .Append("<td>").Append(below
                  ? $"<span class=\"pill warn\">확인 필요</span> 이 모니터는 같은 해상도에서 {reference:0.#}Hz 까지 됩니다 — 케이블이나 윈도우 설정을 확인하세요"
                  : reference is double r2
                      ? $"<span class=\"pill pass\">제 성능</span> 이 해상도에서 낼 수 있는 최대({r2:0.#}Hz)입니다"
                      : "<span class=\"dim\">지금 적용된 설정입니다</span>")
              .Append("</td></tr>");
        }

        // TPM 은 이름이 아니라 성격이라 따로 그립니다.
        var tpm = d.Tpm;
        // TPM is checked in a fixed order: Unknown, NeedsAttention, then Present == false;
        // anything else shows the pass badge.
        if (tpm is not null)
        {
            sb.Append("<tr><td class=\"part\">보안 칩 (TPM)</td><td>").Append(SvgPlot.Esc(tpm.Describe())).Append("</td><td>")
              .Append(tpm.Unknown ? "<span class=\"dim\">확인하지 못했습니다</span>"
                  : tpm.NeedsAttention ? "<span class=\"pill warn\">확인 필요</span> BIOS 에서 켜지 않으면 윈도우 11 로 올릴 수 없습니다"
                  : tpm.Present == false ? "<span class=\"dim\">없음</span> 윈도우 11 에는 필요합니다"
                  : "<span class=\"pill pass\">정상</span>").Append("</td></tr>");
        }

        // Controller rows carry no verdict, only the generation text or a placeholder.
        foreach (var c in usbs)
        {
            sb.Append("<tr><td class=\"part\">USB</td><td>").Append(SvgPlot.Esc(c.Name)).Append("</td>")
              .Append("<td class=\"dim\">").Append(c.Generation is { } g ? SvgPlot.Esc(g) : "세대 표기 없음")
              .Append("</td></tr>");
        }

        // 장치의 링크 상태. 강등된 것만 줄로 냅니다. 줄이 너무 많아지면 문제 하나가 묻힙니다.
        var devices = (d.UsbLinks ?? Array.Empty<UsbHubScan>())
            .SelectMany(h => h.Devices).Where(x => !x.IsHub).ToArray();
        // devices flattens all hub scans and drops the hubs themselves. Only downgraded devices
        // get rows, but the full non-hub count feeds the USB note below. IDs print as four
        // uppercase hex digits, and the ampersand is pre-escaped because this text bypasses Esc.
        foreach (var x in devices.Where(x => x.Downgraded))
        {
            sb.Append("<tr><td class=\"part\">USB 장치<div class=\"uid\">")
              .Append($"VID_{x.VendorId:X4}&amp;PID_{x.ProductId:X4}")
              .Append("</div></td><td>").Append(SvgPlot.Esc(x.DeclaredText + " 장치가 " + x.SpeedText + " 로 붙었습니다")).Append("</td>")
              .Append("<td><span class=\"pill warn\">확인 필요</span> ")
              .Append("앞면 USB 3.0 헤더가 보드의 USB 2.0 헤더에 꽂혀 있거나 ")
              .Append("케이블·연장선이 USB 2.0 일 수 있습니다</td></tr>");
        }

        // The table is closed before any note, so notes render below it.
        sb.Append("</tbody></table></div>");

        // Shown whenever any port is slow, including one whose row shows an error code instead.
        if (nets.Any(n => n.LooksDowngraded == true))
        {
            sb.Append("<div class=\"note warn\">")
              .Append("<b>유선 랜이 100Mbps 로 연결돼 있습니다.</b> ")
              .Append("메인보드가 1Gbps 를 지원해도 <b>랜케이블이 오래됐거나 한 가닥이 안 물리면</b> ")
              .Append("속도만 1/10 로 떨어지고 인터넷은 정상으로 보입니다. ")
              .Append("케이블(CAT5e 이상)과 공유기 포트를 확인하세요.</div>");
        }
        // Exactly one of this note and the next is written, depending on whether any wireless
        // device was found.
        if (wireless.Count > 0)
        {
            sb.Append("<div class=\"note\">")
              .Append("무선랜·블루투스는 <b>장치가 인식되는지</b>까지만 확인합니다. ")
              .Append("공유기 접속·통신 속도·안테나 체결은 검사하지 않습니다 — ")
              .Append("접속에는 손님의 무선 비밀번호가 필요하고, 수신 세기는 ")
              .Append("검사대 위치에 따라 달라져 판정 근거가 되지 못합니다.</div>");
        }
        if (wireless.Count == 0)
        {
            sb.Append("<div class=\"note\">")
              .Append("무선랜·블루투스 장치가 <b>보이지 않습니다.</b> ")
              .Append("이 PC 에 무선 기능이 없으면 정상입니다. ")
              .Append("있어야 한다면 M.2 카드 장착·안테나 연결·드라이버 설치를 확인하세요.</div>");
        }
        // The device count here includes non-downgraded devices. Zero switches to the "nothing
        // plugged in" wording.
        if (usbs.Count > 0)
        {
            sb.Append("<div class=\"note\">")
              .Append(devices.Length > 0
                  ? $"USB 는 검사 시점에 <b>꽂혀 있던 장치 {devices.Length}개</b>의 연결 속도만 확인했습니다. "
                  : "검사 시점에 USB 포트에 <b>꽂힌 장치가 없어</b> 연결 속도를 확인하지 못했습니다. ")
              .Append("<b>비어 있는 포트는 검사할 수 없습니다</b> — 물어볼 상대가 없기 때문입니다. ")
              .Append("앞면 USB 헤더를 보드에 꽂았는지는 <b>측정으로 알 수 없어</b> ")
              .Append("눈으로 확인해야 합니다.</div>");
        }
        // Explains the missing refresh verdict only when no monitor reported its specs. Several
        // monitors or several displays leave the verdict blank without this note.
        if (monitors.Count == 0 && displays.Count > 0)
        {
            sb.Append("<div class=\"note\">")
              .Append("모니터가 <b>자기 사양을 알려 주지 않아</b> 주사율이 제 성능인지 ")
              .Append("판정하지 않았습니다. 노트북 내장 화면이나 일부 어댑터에서 그렇습니다.</div>");
        }
    }

    /// <summary>
    /// 메모리 규격과 모듈 온도. 모듈에 적힌 규격 시간값과 규격 전압도 함께 적습니다.
    /// </summary>
    internal static void MemorySpdTable(StringBuilder sb, ReportData d)
    {
        // d.System is read without a null check, so this section needs a snapshot.
        var sys = d.System;
        var spds = d.MemorySpds ?? Array.Empty<MemorySpd>();
        // Skipped only when the system lists no modules and no SPD data was read. Either one alone
        // is enough to write the heading.
        if (sys.Memory.Count == 0 && spds.Count == 0) return;

        sb.Append("<div class=\"subh\">메모리 — 규격과 온도</div>");

        // SPD 온도는 모듈이 스스로 알려온 한계가 있어 나란히 비출 수 있습니다.
        var withTemp = spds.Where(x => x.TempC is not null).ToList();
        // The temperature table is limited to modules that reported a reading. TempC! below relies
        // on that filter.
        if (withTemp.Count > 0)
        {
            sb.Append("<div class=\"tw\"><table><thead><tr><th>모듈</th>")
              .Append("<th class=\"num\">온도</th><th class=\"num\">모듈이 알려온 한계</th>")
              .Append("<th class=\"num\">여유</th><th>판정</th></tr></thead><tbody>");
            foreach (var m in withTemp)
            {
                // A module with no reported limit gets the neutral badge before NearLimit is
                // consulted, and its headroom cell falls back to "-".
                sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(m.Module)).Append("</td>")
                  .Append("<td class=\"num\">").Append(SvgPlot.F(m.TempC!.Value, "0.#")).Append("°C</td>")
                  .Append("<td class=\"num\">").Append(m.LimitC is { } l ? SvgPlot.F(l, "0") + "°C" : "<span class=\"dim\">확인 불가</span>").Append("</td>")
                  .Append("<td class=\"num\">").Append(m.HeadroomC is { } h ? SvgPlot.F(h, "0.#") + "°C" : "-").Append("</td>")
                  .Append("<td>").Append(m.LimitC is null ? "<span class=\"pill neutral\">기준 없음</span>"
                      : m.NearLimit ? "<span class=\"pill warn\">확인 필요</span>"
                      : "<span class=\"pill pass\">정상</span>").Append("</td></tr>");
            }
            sb.Append("</tbody></table></div>");
            // The airflow note appears once if any module is near its limit.
            if (withTemp.Any(x => x.NearLimit))
            {
                sb.Append("<div class=\"note\">한 모듈이 <b>스스로 알려온 한계에 가깝습니다.</b> ")
                  .Append("불량이라는 뜻은 아닙니다 — 케이스 앞뒤 바람길을 확인하시면 좋습니다. ")
                  .Append("그래픽카드 바로 위 슬롯은 특히 열이 몰립니다.</div>");
            }
        }

        // 표준 SPD 는 전압을 주지 않습니다. 담지도 않은 전압을 적지는 않고, 시간값은 그대로
        // 적되 '동작 속도가 아니라 규격값'임을 분명히 합니다.
        var timed = spds.Where(x => x.Timings.Count > 0).ToList();
        // Modules without timings are left out, and their EstimatedCas is never shown.
        if (timed.Count > 0)
        {
            sb.Append("<div class=\"note\"><b>아래는 메모리에 적혀 있는 표준 규격값입니다. ")
              .Append("지금 실제로 적용되어 돌고 있는 값이 아닙니다.</b> ")
              .Append("메모리 프로파일(EXPO·XMP)을 켜면 실제 값은 이보다 빨라집니다.</div>");
            sb.Append("<div class=\"tw\"><table><thead><tr><th>모듈</th><th>항목</th>")
              .Append("<th class=\"num\">규격값</th></tr></thead><tbody>");
            foreach (var m in timed)
            {
                // The module name goes only in the first timing row of each module. Later rows
                // leave that cell blank so the rows read as one group.
                bool first = true;
                foreach (var t in m.Timings)
                {
                    sb.Append("<tr><td class=\"part\">").Append(first ? SvgPlot.Esc(m.Module) : "").Append("</td>")
                      .Append("<td>").Append(SvgPlot.Esc(t.Label)).Append(" <span class=\"dim mono\">").Append(SvgPlot.Esc(t.Item)).Append("</span>")
                      .Append("</td><td class=\"num\">").Append(SvgPlot.F(t.Nanoseconds, "0.##")).Append(" ns</td></tr>");
                    first = false;
                }
                // The estimated CL row follows the module's timing rows, with an empty module
                // cell.
                if (m.EstimatedCas is int cas)
                    sb.Append("<tr><td></td><td>표준 규격 기준 <b>지연(CL)</b></td>")
                      .Append("<td class=\"num\">약 ").Append(cas).Append(" <span class=\"dim\">(추정 — 계산해서 낸 값입니다)</span></td></tr>");
            }
            sb.Append("</tbody></table></div>");
        }

        // 전압 — 보드의 전압 감시 칩은 높은 전압을 저항으로 나눠 읽고, 소프트웨어가 보드마다
        // 다른 배율을 곱해 되돌립니다. 그 배율은 공개되어 있지 않아 틀린 숫자가 나올 수 있습니다.
        // 그래서 '틀릴 수 있는 숫자'를 보이느니 비우고, 모듈에 적힌 규격 전압만 적습니다.
        var gradeMv = d.System.Memory.FirstOrDefault(m => m.ConfiguredMilliVolt > 0)?.ConfiguredMilliVolt;
        // The first module with a positive ConfiguredMilliVolt sets the value; 1200 mV prints as
        // "1.20V". The voltage explanation after this note is written every time this section is
        // not skipped.
        if (gradeMv is { } grade)
        {
            sb.Append("<div class=\"note\"><b>규격 전압 ")
              .Append(((double)grade / 1000).ToString("0.00"))
              .Append("V</b> — 메모리에 적혀 있는 규격 전압입니다. ")
              .Append("<b>실제로 걸린 전압을 잰 것이 아닙니다.</b></div>");
        }
        sb.Append("<div class=\"note\">")
          .Append("<b>전압을 직접 재어 적지 않는 이유</b><br>")
          .Append("메인보드의 전압 감시 칩은 높은 전압을 그대로 읽지 못해 저항으로 나눠서 읽고, ")
          .Append("소프트웨어가 그 배율을 곱해 되돌립니다. 그런데 <b>배율은 보드마다 다르고 ")
          .Append("공개되지 않습니다.</b><br>")
          .Append("저희가 실제 보드에서 확인한 결과, 널리 쓰이는 상용 감시 프로그램도 ")
          .Append("<b>12V 를 4.5V 로 잘못 표시</b>했습니다 — 다른 보드용 배율을 갖다 쓴 것입니다. ")
          .Append("틀린 숫자를 적느니 적지 않습니다.<br>")
          .Append("대신 <b>전압이 잘못됐을 때 나타나는 증상</b>을 직접 검사했습니다 — ")
          .Append("메모리 오류 검사 · 모듈 온도 · 실제 동작 속도 · 대역폭. 위 결과가 그것입니다.</div>");
        // 아무것도 안 읽혔을 때. "이 PC 는 못 읽겟다" 인지 "검사를 안 했다" 인지를 가르는 줄입니다.
        // 메모리 오류 검사는 따로 실제로 돌리므로, SPD 못 읽음 = 메모리 불량이 아닙니다.
        if (spds.Count == 0)
        {
            // This note depends only on SPD data. The section still reaches here when the system
            // lists modules but none of them gave SPD data.
            sb.Append("<div class=\"note\">이 PC 에서는 <b>메모리 규격 정보를 읽지 못했습니다.</b> ")
              .Append("메인보드가 정보를 내주지 않는 경우입니다. ")
              .Append("<b>불량이라는 뜻이 아닙니다</b> — 메모리 오류 검사는 정상적으로 진행했습니다.</div>");
        }
    }

    /// <summary>
    /// 그래픽카드가 직접 보고하는 사양(연산 레인 수·레이트레이싱·DirectX 기능 수준·셰이더 모델·장치 ID).
    /// </summary>
    internal static void GpuSpecTable(StringBuilder sb, ReportData d)
    {
        // 현재 카드를 하드웨어에서 다시 묻지 않고 PC를 읽을 때 잰 것을 씁니다.
        var caps = d.GpuCaps ?? TalveLor.Core.Gpu.GpuCapabilityProbe.Read();
        // When the snapshot carries no GpuCaps, the probe is read at render time. An empty result
        // skips the section.
        if (caps.Count == 0) return;

        sb.Append("<div class=\"subh\">그래픽카드가 직접 보고한 사양</div>")
          .Append("<div class=\"tw\"><table><thead><tr><th>그래픽카드</th>")
          .Append("<th class=\"num\">연산 레인</th><th>레이트레이싱</th>")
          .Append("<th>DirectX · 셰이더</th><th>장치 ID</th></tr></thead><tbody>");
        foreach (var g in caps)
        {
            // A card that could not be queried gets one row: its name, then the reason across the
            // four remaining columns.
            if (!g.Ok)
            {
                sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(GpuNaming.DisplayFor(d.System?.Gpus, g.Adapter))).Append("</td>")
                  .Append("<td colspan=\"4\" class=\"dim\">").Append(SvgPlot.Esc(g.Unavailable))
                  .Append("</td></tr>");
                continue;
            }
            // Lane counts use the N0 format, so 10240 prints with a group separator; zero or less
            // shows "-". HasRaytracing is three-valued: the tier badge when true, "none" when
            // false, "cannot check" when null.
            sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(GpuNaming.DisplayFor(d.System?.Gpus, g.Adapter)))
              .Append("<div class=\"uid\">VRAM ").Append(SvgPlot.F(g.VramGb, "0.#")).Append("GB</div></td>")
              .Append("<td class=\"num\">").Append(g.TotalLaneCount > 0 ? g.TotalLaneCount.ToString("N0") : "-")
              .Append("</td><td>").Append(g.HasRaytracing is { } rt
                  ? (rt ? $"<span class=\"pill pass\">{SvgPlot.Esc(g.RaytracingTier)}</span>"
                        : "<span class=\"pill neutral\">없음</span>")
                  : "<span class=\"pill neutral\">확인 불가</span>")
              .Append("</td><td class=\"dim\">DirectX ").Append(SvgPlot.Esc(g.FeatureLevel))
              .Append(" · 셰이더 ").Append(SvgPlot.Esc(g.ShaderModel))
              .Append("</td><td class=\"mono dim\">").Append(SvgPlot.Esc(g.HardwareId));
            // When PciNames knows the hardware ID, its readable name goes under the raw ID in the
            // same cell.
            var hw = PciNames.Lookup(g.HardwareId);
            sb.Append(hw is not null ? $"<div class=\"uid\">{SvgPlot.Esc(hw.Display)}</div>" : "")
              .Append("</td></tr>");
        }
        sb.Append("</tbody></table></div>")
          .Append("<div class=\"note\"><b>연산 레인 수</b>는 그래픽카드의 칩이 직접 보고하는 값이라 ")
          .Append("바꿔 쓸 수 없습니다. 제조사 공식 사양과 다르면 다른 칩을 쓴 제품입니다.</div>");
    }

    /// <summary>
    /// The returned text is not escaped here; PartRow escapes it. Memory is matched by slot. A
    /// module running below its rating shows both clocks, such as "16GB · 4800MHz (표기 6000MHz)".
    /// GPUs are matched on DisplayName first, then on Name. Any unmatched part or other kind gets a
    /// fixed placeholder.
    /// </summary>
    private static string SpecOf(SerialEntry p, SystemSnapshot s) => p.Kind switch
    {
        PartKind.Cpu => $"{s.Cpu.PhysicalCores}코어 {s.Cpu.LogicalCores}스레드 · {s.Cpu.Socket}",
        PartKind.Motherboard => "BIOS " + s.Board.BiosText,
        PartKind.Memory => s.Memory.FirstOrDefault(m => m.Slot == p.Slot) is { } m
            ? $"{SvgPlot.F(m.CapacityGb, "0.#")}GB · {m.ConfiguredClockMhz}MHz"
              + (m.RunningBelowRated ? $" (표기 {m.MaxClockMhz}MHz)" : "") : "-",
        PartKind.Gpu => (FindBy(s.Gpus, (GpuInfo x) => x.DisplayName, p.Model)
                         ?? FindBy(s.Gpus, (GpuInfo x) => x.Name, p.Model)) is { } g
            ? "VRAM " + SvgPlot.F(g.VramGb, "0.#") + "GB · 드라이버 " + g.DriverVersion : "-",
        PartKind.Storage => FindBy(s.Storage, x => x.Model, p.Model) is { } st
            ? $"{SvgPlot.F(st.SizeGb, "0")}GB · {st.BusType} {st.MediaType}" : "-",
        _ => "PC 와 통신하지 않는 부품"
    };

    /// <summary>
    /// 확인 표의 부품 이름은 사람이 적은 것이라 PC가 읽은 값과 모양이 다릅니다.
    /// ("Intel..." 와 "Intel(R) Core(TM) i5-13505H") 그대로 비교하면 사양이 반드시 빠집니다.
    /// 정확히 같은 것을 먼저 고르고, 포함 관계로는 하나로만 맞을 때만 고릅니다.
    /// 애매하게 맞추면 엉뚱한 부품의 사양을 붙일 수 있습니다.
    /// </summary>
    private static T? FindBy<T>(IReadOnlyList<T> items, Func<T, string?> key, string? model) where T : class
    {
        // A blank model never matches, even an item whose key is also blank.
        if (string.IsNullOrWhiteSpace(model)) return null;
        // The first case-insensitive exact match wins, even when later items would also match.
        foreach (var it in items)
        {
            var k = key(it);
            if (!string.IsNullOrWhiteSpace(k) && k.Equals(model, StringComparison.OrdinalIgnoreCase)) return it;
        }
        // 한쪽이 다른 쪽에 포함되는 경우는 한 줄로만 맞출 수 있을 때만 고릅니다.
        var partial = items.Where(it =>
        {
            var k = key(it);
            // Containment works both ways. For example, the model "i5-13505H" is contained in the
            // key "Intel(R) Core(TM) i5-13505H". Blank keys are skipped.
            return !string.IsNullOrWhiteSpace(k)
                && (model.Contains(k!, StringComparison.OrdinalIgnoreCase)
                    || k!.Contains(model, StringComparison.OrdinalIgnoreCase));
        }).ToList();
        // Two or more partial matches return null rather than guessing.
        return partial.Count == 1 ? partial[0] : null;
    }

    private static void PartRow(StringBuilder sb, string label, string? model, string spec, SerialEntry p, ReportData d)
    {
        // Any source not listed falls to the "not entered" badge.
        string pill = p.Source switch
        {
            SerialSource.Auto => "<span class=\"pill pass\">자동 판독</span>",
            SerialSource.Manual => "<span class=\"pill neutral\">직접 입력</span>",
            SerialSource.Fallback => "<span class=\"pill warn\">라벨 대조 필요</span>",
            SerialSource.FallbackBlocked => "<span class=\"pill neutral\">라벨 확인 후 사용</span>",
            _ => "<span class=\"pill neutral\">미입력</span>"
        };
        // 책임을 숨기지 않도록 출처를 같은 표 안에 둡니다
        if (p.ModelCorrected) pill += "<div class=\"uid\">모델명 수정됨</div>";

        // A missing serial shows "-". The unique ID is passed through Trim with 42 before it is
        // escaped.
        var serial = SvgPlot.Esc(p.Serial ?? "-");
        if (!string.IsNullOrWhiteSpace(p.UniqueId))
            serial += $"<div class=\"uid\">고유 {SvgPlot.Esc(Trim(p.UniqueId!, 42))}</div>";
        // 고친 이유를 같은 칸에 둡니다. 숨겨 두면 어느 쪽이 틀렸는지 따져 볼 근거가 없습니다.
        var modelCell = SvgPlot.Esc(string.IsNullOrWhiteSpace(model) ? "-" : model!);
        // This assumes DetectedModel is set whenever ModelCorrected is.
        if (p.ModelCorrected)
            modelCell += $"<div class=\"uid\">프로그램이 읽은 값 · {SvgPlot.Esc(p.DetectedModel!)}</div>";

        // modelCell, serial and pill already hold escaped text plus markup, so they are inserted
        // as they are. Only the label and spec are escaped here.
        sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(label)).Append("</td>")
          .Append($"<td>{modelCell}</td>")
          .Append($"<td class=\"dim\">{SvgPlot.Esc(spec)}</td>")
          .Append($"<td class=\"mono\">{serial}</td>")
          .Append($"<td>{pill}</td></tr>");
    }

    /// <summary>
    /// Same five columns as PartRow, but every argument is escaped as plain text, so none of them
    /// can carry markup.
    /// </summary>
    private static void SpecRow(StringBuilder sb, string part, string model, string spec, string serial, string how)
    {
        sb.Append("<tr><td class=\"part\">").Append(SvgPlot.Esc(part)).Append("</td>")
          .Append($"<td>{SvgPlot.Esc(model)}</td>")
          .Append($"<td class=\"dim\">{SvgPlot.Esc(spec)}</td>")
          .Append($"<td class=\"mono\">{SvgPlot.Esc(serial)}</td>")
          .Append($"<td>{SvgPlot.Esc(how)}</td></tr>");
    }
}
