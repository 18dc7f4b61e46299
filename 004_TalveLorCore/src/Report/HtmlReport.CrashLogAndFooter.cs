/*
 * Writes the closing part of the HTML report: the recent-crash note, the limits section, and the
 * footer with shop details, signature, integrity value and instructions for checking it. Every
 * builder appends to the caller's StringBuilder in place. Limits opens a numbered section with
 * Section, places the CrashLog output inside it, then closes it with SectionEnd. Footer prints the
 * value from IntegrityOf, a hash over a pipe-joined list of report fields, so changing any field
 * that feeds the hash changes the printed value. Particle picks the Korean subject particle that
 * follows the company name in the signature sentence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TalveLor.Core.Bench;
using TalveLor.Core.Engines;
using TalveLor.Core.Safety;
using TalveLor.Core.Storage;
using TalveLor.Core.Thermal;

namespace TalveLor.Core.Report;

/// <summary>
/// 성적서 HTML.
/// </summary>
public static partial class HtmlReport
{
    /// <summary>리포트 "지난 30일 기록" 섹션.
    ///
    /// 정전·멀티탭 끄기·콘센트 뽑기·전원 버튼 장기 누름도 같은 기록을 남기므로 합계 하나로 적지 않고
    /// 종류별로 따로 적는다. 기록이 없을 때도 "정상입니다"라고 하지 않고, 보이는 범위가 며칠인지 적는다.</summary>
    internal static void CrashLog(StringBuilder sb, ReportData d)
    {
        // A null crash list is treated as empty so the count checks below need no null guard.
        IReadOnlyList<CrashEvent> crashes = d.Crashes ?? Array.Empty<CrashEvent>();
        // There are three outcomes: no events and no note gives a coverage message, a note alone
        // is printed as-is, and any events produce the grouped table.
        if (crashes.Count == 0 && string.IsNullOrEmpty(d.CrashNote))
        {
            // The visible history window is rounded to whole days, and -1 marks an unknown oldest
            // record. For example, an oldest record 2.4 days old gives 2, and one 0.4 days old
            // gives 0.
            int days = d.CrashOldestSeen is DateTime oldest
                ? (int)Math.Round((DateTime.Now - oldest).TotalDays)
                : -1;
            sb.Append("<div class=\"note\"><b>지난 기록</b> — ");
            // Branch order matters: negative means the log could not be read, under 3 gives the
            // short-window wording (0 or 1 reads as "하루"), otherwise the figure is capped at 30,
            // so 45 days prints as 30.
            if (days < 0)
                sb.Append("이 PC 의 기록을 읽지 못해 <b>확인하지 못했습니다.</b>");
            else if (days < 3)
                sb.Append("이 PC 에는 <b>최근 ").Append(days <= 1 ? "하루" : days + "일")
                  .Append("치 기록밖에 남아 있지 않습니다</b> — 그 안에는 갑자기 꺼진 기록이 없습니다. ")
                  .Append("그 이전은 <b>확인할 수 없습니다.</b>");
            else
                sb.Append("최근 <b>").Append(Math.Min(days, 30))
                  .Append("일</b>치를 봤고, 갑자기 꺼지거나 파란 화면이 뜬 기록이 <b>없습니다.</b>");
            sb.Append("</div>");
            return;
        }

        // Reached only when a note exists, so the note replaces the table.
        if (crashes.Count == 0)
        {
            sb.Append("<div class=\"note\"><b>지난 30일 기록</b> — ").Append(SvgPlot.Esc(d.CrashNote)).Append("</div>");
            return;
        }

        // GroupBy keeps the order in which each kind first appears. The header reads, for example,
        // "KindA 3건 · KindB 1건".
        var kinds = crashes.GroupBy(x => x.Kind).Select(g => $"{g.Key} {g.Count()}건").ToList();
        sb.Append("<div class=\"note obs\"><b>지난 30일 기록 — ").Append(SvgPlot.Esc(string.Join(" · ", kinds)))
          .Append("</b><div class=\"dim\">이 PC 가 윈도우에 남긴 기록입니다. ")
          .Append("<b>이 검사에서 나온 것이 아니고, 불량이라는 뜻도 아닙니다</b> — ")
          .Append("정전이나 전원 버튼을 길게 눌러 끈 경우도 같은 기록이 남습니다.</div>");
        sb.Append("<table class=\"tbl\"><thead><tr><th>시각</th><th>종류</th><th>비고</th></tr></thead><tbody>");
        foreach (var c in crashes.Take(12))
            Row(sb, c.At.ToString("yyyy-MM-dd HH:mm"), c.Kind, c.Detail);
        sb.Append("</tbody></table>");
        if (crashes.Count > 12)
            sb.Append("<div class=\"dim\">그 밖에 ").Append(crashes.Count - 12).Append("건 더 있습니다.</div>");
        if (!string.IsNullOrEmpty(d.CrashNote))
            sb.Append("<div class=\"dim\">").Append(SvgPlot.Esc(d.CrashNote)).Append("</div>");

        // These counts match substrings of the Kind text with ordinal comparison. An event whose
        // kind contains several phrases is counted in each, and the counts choose which
        // explanation sentences follow.
        int unexplained = crashes.Count(x => x.Kind.Contains("원인이 기록되지", StringComparison.Ordinal));
        int sleep = crashes.Count(x => x.Kind.Contains("절전", StringComparison.Ordinal));
        int button = crashes.Count(x => x.Kind.Contains("전원 버튼", StringComparison.Ordinal));

        sb.Append("<div class=\"dim\">");
        if (unexplained > 0)
            sb.Append("원인이 기록되지 않은 종료가 <b>").Append(unexplained)
              .Append("건</b> 있습니다. <b>정전·멀티탭 끄기·콘센트 뽑기도 같은 기록을 남깁니다</b> — ")
              .Append("윈도우는 전기가 끊긴 것과 부품이 꺼진 것을 구별해 적지 못하므로 ")
              .Append("<b>이 기록만으로는 고장인지 알 수 없습니다</b>. ")
              .Append("다만 <b>전원을 건드리지 않았는데도 게임 중에 꺼진다면</b> 이야기가 다릅니다 — ")
              .Append("이 검사는 부하를 <b>꾸준히</b> 거는데 게임은 전력이 순간순간 크게 흔들려 ")
              .Append("<b>이 검사로는 재현되지 않습니다</b>. 그때는 파워서플라이를 먼저 확인합니다. ");
        if (sleep > 0)
            sb.Append("절전에서 깨어나지 못한 기록이 <b>").Append(sleep)
              .Append("건</b> 있습니다 — 파워보다 <b>메인보드 바이오스와 저장장치 펌웨어</b>를 먼저 봅니다. ");
        if (button > 0)
            sb.Append("전원 버튼을 길게 눌러 끈 기록이 <b>").Append(button)
              .Append("건</b> 있습니다 — 사람이 끈 것이라 고장의 증거가 아닙니다. ");
        // This fallback sentence appears only when no kind matched any of the three phrases, so
        // the paragraph is never empty.
        if (unexplained == 0 && sleep == 0 && button == 0)
            sb.Append("기록의 종류는 위 표에 그대로 적었습니다. ");
        sb.Append("</div></div>");
    }

    /// <summary>판정 기준 및 검사의 한계 섹션 — 측정하지 못한 항목, 참고 사항, 부하 검사를 하지 않은 사실을 적는다.</summary>
    internal static void Limits(StringBuilder sb, ReportData d)
    {
        // Section number "08" with no hint. The crash note goes first in the section body, ahead
        // of the list.
        Section(sb, "08", "판정 기준 및 검사의 한계", null);
        CrashLog(sb, d);
        sb.Append("<ul class=\"lim\">")
          .Append("<li>본 성적서는 <b>검사 시점의 동작 상태를 기록</b>한 것으로, 이후 고장이 ")
          .Append("발생하지 않음을 보증하지 않습니다. 각 부품의 제조사 보증은 별도로 적용됩니다.</li>")
          .Append("<li>온도·전압은 <b>절대 수치가 아니라 평형 도달 여부와 성능 저하 발생 여부</b>로 ")
          .Append("판정합니다. 최신 부품은 설계상 높은 온도에서 동작합니다.</li>")
          .Append("<li>파워 서플라이는 통신 기능이 없어 <b>간접 검증</b>했습니다. 내부 부품 열화는 ")
          .Append("소프트웨어로 판단할 수 없습니다.</li>");
        // Each optional list item is added only when its collection has entries. Sensor flakes and
        // environment notes are labelled as not used in the verdict.
        if (d.Unmeasured.Count > 0)
            sb.Append("<li><b>측정하지 못한 항목</b>: ").Append(SvgPlot.Esc(string.Join(", ", d.Unmeasured)))
              .Append(". <b>정상으로 처리하지 않고 측정 불가로 표기</b>합니다.</li>");
        if (d.SensorFlakes is { Count: > 0 } flakes)
            sb.Append("<li><b>간헐적으로 판독에 실패한 센서</b>(참고): ").Append(SvgPlot.Esc(string.Join(" / ", flakes)))
              .Append(" 값을 확인한 항목이므로 <b>측정 불가로 세지 않으며, 판정에도 쓰지 않습니다.</b></li>");
        if (d.EnvironmentNotes is { Count: > 0 } env)
            sb.Append("<li><b>검사 환경에서 본 것</b>(참고): ").Append(SvgPlot.Esc(string.Join(" / ", env)))
              .Append(" — <b>제품 문제로 보지 않으며, 판정에도 쓰지 않습니다.</b></li>");
        // The load-test notice depends only on this flag.
        if (!d.LoadWasRun)
            sb.Append("<li><b>부하 검사를 진행하지 않았습니다.</b> 사전 점검에서 부하를 걸 수 없는 ")
              .Append("상태로 판단했습니다 — 위 판정 사유를 확인하세요.</li>");
        sb.Append("</ul>").Append(SectionEnd);
    }

    /// <summary>이름 받침에 따른 조사. 한글로 끝나지 않는 이름에는 "이(가)"를 쓴다.</summary>
    internal static string Particle(string? name)
    {
        // Trailing whitespace is trimmed so a padded name still ends on its real last letter.
        // Null, empty or non-Hangul endings get the neutral "이(가)".
        var s = (name ?? "").TrimEnd();
        if (s.Length == 0) return "이(가)";
        char last = s[s.Length - 1];
        if (last < '가' || last > '힣') return "이(가)";
        // In the Hangul syllable block, (code − '가') % 28 is the final-consonant index, and 0
        // means no final consonant. For example, '터' gives 9520 % 28 = 0 → "가", and '점' gives 7184
        // % 28 = 16 → "이".
        return (last - '가') % 28 != 0 ? "이" : "가";
    }

    /// <summary>
    /// Builds the footer from the shop record, the operator, the integrity value and the optional
    /// lookup code.
    /// </summary>
    internal static void Footer(StringBuilder sb, ReportData d)
    {
        var shop = d.ShopOrNone;
        sb.Append("<div class=\"foot\"><div>");
        // With no registered shop, a registration prompt and a shortened link are printed instead
        // of company details.
        if (shop.IsEmpty)
        {
            sb.Append("<b>검사업체 미등록</b><br>")
              .Append("account.example 계정으로 로그인하고 업체 정보를 등록하면 여기에 인쇄됩니다.<br>")
              .Append("<span class=\"mono\">").Append(SvgPlot.Esc(Short("https://account.example/auth"))).Append("/shop</span>");
        }
        else
        {
            sb.Append("<b>").Append(SvgPlot.Esc(shop.Company)).Append("</b>");
            if (!string.IsNullOrWhiteSpace(shop.Ceo))
                sb.Append(" · 대표 ").Append(SvgPlot.Esc(shop.Ceo));
            sb.Append("<br>");
            var contact = new List<string>();
            // Address and phone are joined on one line only when at least one is non-blank, so no
            // empty separator line appears.
            if (!string.IsNullOrWhiteSpace(shop.Address)) contact.Add(shop.Address);
            if (!string.IsNullOrWhiteSpace(shop.Phone)) contact.Add(shop.Phone);
            if (contact.Count > 0)
                sb.Append(SvgPlot.Esc(string.Join(" · ", contact))).Append("<br>");
            if (!string.IsNullOrWhiteSpace(shop.BizNo))
                sb.Append("사업자등록번호 ").Append(SvgPlot.Esc(shop.BizNo));
        }

        // A QR code of the shop's public URL is rendered only for a registered shop, and 104 is
        // passed as its size argument.
        string? qr = shop.IsEmpty ? null : QrSvg.Render(shop.PublicUrl, 104);
        if (qr != null || shop.HasSquare2)
            sb.Append("</div>");
        if (shop.HasSquare2)
            sb.Append("<div class=\"footsq\"><img src=\"").Append(shop.LogoSq2Png).Append("\" alt=\"업체 로고\"></div>");
        if (qr != null)
            sb.Append("<div class=\"footqr\">").Append(qr)
              .Append("<div class=\"qrcap\">검사업체 확인<br><span class=\"mono\">")
              .Append(SvgPlot.Esc(Short(shop.PublicUrl))).Append("</span></div>");

        // The company name is trimmed. If it is empty, the signature sentence drops the name and
        // its particle.
        string company = shop.IsEmpty ? "" : (shop.Company ?? "").Trim();
        sb.Append("</div><div class=\"sig\">");
        sb.Append(company.Length > 0
            ? $"본 성적서는 <b>{SvgPlot.Esc(company)}</b>{Particle(company)} 테스트 후 작성하였습니다."
            : "본 성적서는 테스트 후 작성하였습니다.");
        sb.Append("<br><span class=\"signer\"><span class=\"mono\">검사자 ").Append(SvgPlot.Esc(d.Operator)).Append("</span>");
        if (shop.HasStamp)
            sb.Append("<img class=\"sigstamp\" src=\"").Append(shop.StampPng).Append("\" alt=\"검사자 직인\">");
        // The integrity value printed here is the one a reader compares against the lookup page.
        sb.Append("</span><br>").Append("<span class=\"hash\">무결성 ").Append(SvgPlot.Esc(Integrity(d))).Append("</span></div></div>");

        // The reissue note appears only when a non-empty lookup code exists.
        if (d.LookupCode is { Length: > 0 } code)
            sb.Append("<div class=\"note\"><b>이 성적서를 다시 보려면</b> ")
              .Append("<span class=\"mono\">").Append(SvgPlot.Esc(LookupToken.UrlFor(code))).Append("</span> 를 여세요. ")
              .Append("종이를 잃어버려도 같은 내용을 확인할 수 있습니다. ")
              .Append("이 문서에는 <b>구매자 정보가 들어 있지 않습니다</b> — ")
              .Append("검사자·업체·부품 시리얼·측정값뿐입니다.</div>");

        sb.Append("<div class=\"note\"><b>이 성적서가 원본인지 확인하는 법</b><br>")
          .Append("위 <b>무결성</b> 값은 시리얼 · 판정 · 온도 · 전력 · ")
          .Append("<b>저장장치 통전시간과 기록량</b> · <b>부품 시리얼</b> · 검사 조건 · ")
          .Append("「확인하지 못한 것」을 모두 넣어 계산합니다. ")
          .Append("<b>숫자 하나만 고쳐도 이 값이 달라집니다.</b><br>");
        // With a lookup code, the verification text points to the same lookup URL and returns
        // early, skipping the fallback sentence.
        if (d.LookupCode is { Length: > 0 } lookup)
        {
            sb.Append("종이의 무결성 값과 ").Append("<span class=\"mono\">").Append(SvgPlot.Esc(LookupToken.UrlFor(lookup)))
              .Append("</span> 에 나오는 값이 <b>같으면 원본</b>, 다르면 고쳐진 문서입니다.</div>");
            return;
        }
        sb.Append("검사업체에 이 값을 알려 주면 발급 기록과 대조할 수 있습니다.</div>");
    }

    /// <summary>성적서에 남는 무결성 값.</summary>
    private static string Integrity(ReportData d) => IntegrityOf(d);

    /// <summary>무결성 값 — 이 리포트에 찍히는 모든 숫자를 포함한다.
    ///
    /// <para>시리얼·판정·온도·전력에 더해 프로그램 버전·바이너리 해시·검사업체·검사자·조회 코드,
    /// 저장장치 통전시간/기록량, 부품 시리얼, 검사 조건, 확인하지 못한 것까지 넣어 SHA-256 의 앞 16자리를 쓴다.
    /// 온도/전력이 없으면 0으로 넣는다.</para></summary>
    public static string IntegrityOf(ReportData d)
    {
        // Field order in this list is part of the hash input. Missing peak temperature or power is
        // written as 0, so an absent value and a real zero produce the same hash.
        var s = new List<string>
        {
            d.Serial, d.CertNo, d.Grade.Grade.ToString(), d.StartedAt.ToString("O"),
            d.FinishedAt.ToString("O"), d.Verdict.ToString(), d.WheaFatal.ToString(),
            d.WheaCorrected.ToString(), d.Passed.ToString(), d.Total.ToString(),
            SvgPlot.F(d.PeakCpu ?? 0, "0.0"), SvgPlot.F(d.PeakPowerW ?? 0, "0"),
            d.ProgramVersion, d.ShopOrNone.Username, d.Operator, d.LookupCode,
        };

        // 저장장치 통전시간·기록량과 부품 시리얼 전부 포함.
        foreach (var t in (d.Disks ?? Array.Empty<SmartLife>()).OrderBy(x => x.DriveIndex))
            s.Add($"{t.DriveIndex}:{t.Model}:{t.PowerOnHours}:{t.PowerCycles}:" +
                  $"{SvgPlot.F(t.WrittenGb ?? 0, "0")}:{t.PercentUsed}");
        // Disks are ordered by index, and parts by kind then slot with ordinal comparison, so the
        // order of the input collections does not change the hash. Null text fields become empty
        // strings.
        foreach (var p in (d.Serials?.Parts ?? new List<SerialEntry>()).OrderBy(p => p.Kind).ThenBy(p => p.Slot, StringComparer.Ordinal))
            s.Add($"{p.Kind}:{OrEmpty(p.Slot)}:{OrEmpty(p.Model)}:{OrEmpty(p.DetectedModel)}:{OrEmpty(p.Serial)}");

        // 검사 조건 — 바꿔치면 결과의 의미가 바뀌므로 무결성에 포함한다.
        var cond = d.Conditions ?? TestConditions.Empty;
        // The ambient temperature, cooler and thermal paste are included, so editing the stated
        // conditions changes the value.
        s.Add($"{cond.AmbientC}:{cond.CoolerModel}:{cond.ThermalPaste}");

        // 확인하지 못한 것도 포함한다.
        s.AddRange(d.Unmeasured.OrderBy(u => u, StringComparer.Ordinal));
        s.AddRange((d.SensorFlakes ?? Array.Empty<string>()).OrderBy(f => f, StringComparer.Ordinal));
        s.AddRange((d.EnvironmentNotes ?? Array.Empty<string>()).OrderBy(f => f, StringComparer.Ordinal));
        s.AddRange((d.Observations ?? Array.Empty<string>()).OrderBy(o => o, StringComparer.Ordinal));
        s.Add(d.ProgramHash ?? "");
        // The grade's plan fingerprint ties the hash to the test plan used.
        s.Add(RunEvidence.PlanFingerprint(d.Grade));

        // Fields are joined with "|", UTF-8 encoded and hashed with SHA-256. Only the first 16 hex
        // characters (64 bits) are kept, in lower case.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes(string.Join("|", s)))).Substring(0, 16).ToLowerInvariant();
    }

    /// <summary>null을 빈 문자열로 접는다.</summary>
    internal static string OrEmpty(string? s) => s ?? "";

    /// <summary>번호·제목·힌트가 붙은 섹션 머리를 쓰고 본문 div 를 연다. 닫는 것은 <see cref="SectionEnd"/>.</summary>
    internal static void Section(StringBuilder sb, string no, string title, string? hint)
    {
        // This opens the section and its body div, which are closed later by appending SectionEnd.
        // The title and hint are escaped.
        sb.Append("<section><div class=\"sh\"><span class=\"sn\">").Append(no).Append("</span>")
          .Append("<h3>").Append(SvgPlot.Esc(title)).Append("</h3>");
        if (hint != null) sb.Append("<span class=\"hint\">").Append(SvgPlot.Esc(hint)).Append("</span>");
        sb.Append("</div><div class=\"sb\">");
    }

    // 소크 결과 헬퍼.
    private static SoakRun? Soak(SoakKind k, IEnumerable<SoakRun> soaks)
        => soaks.FirstOrDefault(x => x.Kind == k);
    /// <summary>
    /// A null run or a missing V yields false for both checks.
    /// </summary>
    internal static bool EquilibriumOk(SoakRun? r) => r?.V?.End == SoakEnd.Equilibrium;
    internal static bool CapReached(SoakRun? r) => r?.V?.End == SoakEnd.CapReached;
}
