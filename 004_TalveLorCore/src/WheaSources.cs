using System.Diagnostics.Eventing.Reader;

namespace TalveLor.Core;

/// <summary>
/// 오류원 식별 서비스 — WHEA 이벤트의 <b>오류원(ErrorSource ID)</b>을 원천 분류로 매핑·집계한다.
/// 오류원 ID는 WHEA-Logger 이벤트 본문의 Data 항목에서 꺼낸다.
/// </summary>
public static class WheaSources
{
    /// <summary>PCIe 계열 '정정된' 이벤트가 이 건수 이상이면 장치 연결 상태 점검을 권한다.</summary>
    public const int PcieAttentionCount = 5;

    /// <summary>ErrorSource ID → 원천 분류.</summary>
    public static WheaSource FromCode(string? code) => int.TryParse(code, out var n)
        ? n switch
        {
            0 => WheaSource.Cpu,          // 머신 체크
            1 => WheaSource.CpuCorrected, // 정정된 머신 체크
            2 => WheaSource.Platform,     // 플랫폼 하드웨어 오류
            3 => WheaSource.Cpu,          // CPU로 집계
            4 => WheaSource.Pcie,         // PCI Express 오류
            5 => WheaSource.Generic,      // 일반 하드웨어 오류
            6 or 7 => WheaSource.Cpu,
            8 => WheaSource.Generic,
            9 or 10 or 11 => WheaSource.Cpu,
            12 => WheaSource.Generic,
            _ => WheaSource.Unknown
        }
        : WheaSource.Unknown;

    public static string Name(WheaSource s) => s switch
    {
        WheaSource.Cpu => "CPU",
        WheaSource.CpuCorrected => "CPU (스스로 고침)",
        WheaSource.Platform => "칩셋·보드",
        WheaSource.Pcie => "PCIe 연결",
        WheaSource.Memory => "메모리 ECC",
        WheaSource.Generic => "일반",
        _ => "알 수 없음",
    };

    /// <summary>WHEA 이벤트 목록 → 오류원별 집계표(치명 건수↓, 합계↓ 순). 표본이 없으면 빈 목록.</summary>
    public static IReadOnlyList<WheaTally> Tally(IEnumerable<WheaEvent> records)
    {
        // Null input yields an empty table, which Describe turns into no report line.
        if (records == null) return Array.Empty<WheaTally>();
        var counts = new Dictionary<WheaSource, (int Fatal, int Corrected)>();
        foreach (var r in records)
        {
            var src = FromCode(r.ErrorSource);
            // A missing key leaves c at (0, 0), so the first event for a source starts the count
            // from zero.
            counts.TryGetValue(src, out var c);
            // Anything not fatal, including Unknown severity, is counted as corrected.
            counts[src] = r.IsFatal ? (c.Fatal + 1, c.Corrected) : (c.Fatal, c.Corrected + 1);
        }
        // Sources with fatal events sort first; ties are broken by total count, e.g. (0 fatal, 9
        // total) ranks below (1 fatal, 1 total).
        return counts
            .Select(kv => new WheaTally(kv.Key, kv.Value.Fatal, kv.Value.Corrected))
            .OrderByDescending(x => x.Fatal)
            .ThenByDescending(x => x.Total)
            .ToList();
    }

    /// <summary>보고서의 "WHEA 오류 기록" 행 표현 — 표본이 없으면 null(행 생략).</summary>
    public static string? Describe(IReadOnlyList<WheaTally> tallies)
    {
        if (tallies.Count == 0) return null;
        var parts = tallies
            .Where(t => t.Total > 0)
            .Select(t => t.Fatal > 0
                ? $"{Name(t.Source)} 치명 {t.Fatal}건" + (t.Corrected > 0 ? $"·정정 {t.Corrected}건" : "")
                : $"{Name(t.Source)} 정정 {t.Corrected}건")
            .ToList();
        // Every tally from Tally has Total of at least 1, so this guards only tables built
        // elsewhere.
        if (parts.Count == 0) return null;
        var s = "하드웨어 오류 기록 — " + string.Join(" · ", parts) + ".";
        // PCIe에서 정정(Corrected) 이벤트가 밀집되면 연결 상태 별도 점검 권고.
        var pcie = tallies.FirstOrDefault(t => t.Source == WheaSource.Pcie);
        // The PCIe advice needs at least 5 corrected and no fatal events; with any fatal event it
        // is left out.
        if (pcie is not null && pcie.Corrected >= PcieAttentionCount && pcie.Fatal == 0)
            s += " <b>PCIe 연결에서 정정된 오류가 여러 건 쌓였습니다</b> — 카드가 덜 꽂혔거나 라이저·슬롯이 나쁠 때 이렇게 됩니다. 다시 꽂아 보고 재검사해 보시기를 권합니다."
                + " (정정된 오류는 시스템이 스스로 복구한 것이라 <b>고장이라는 뜻은 아닙니다.</b>)";
        var mem = tallies.FirstOrDefault(t => t.Source == WheaSource.Memory);
        // The ECC note appears only when no fatal memory event exists.
        if (mem is not null && mem.Corrected > 0 && mem.Fatal == 0)
            s += " 메모리 ECC 정정은 ECC 메모리의 <b>정상 동작</b>입니다.";
        return s;
    }
}

public sealed record WheaTally(WheaSource Source, int Fatal, int Corrected)
{
    public int Total => Fatal + Corrected;
}
