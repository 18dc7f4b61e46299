using System.Text.RegularExpressions;

namespace TalveLor.Core.Safety;

/// <summary>
/// 이벤트 하나를 "어떤 부품이 망가졌는지"로 푼다 — "어떤
/// 부품인지" / "어디 있는지" / "어떤 오류인지"를 한 문장으로 묶는다. PV-5.
/// </summary>
public sealed record WheaExplained(string Part, string Where, string Sentence);

public static class WheaExplain
{
    /// <summary>
    /// 오류가 난 부품 이름. 설명에 "구성 요소:"(또는 "Component:") 줄이 있으면 그게 이기고,
    /// 없으면 이벤트 ID로 푼다 — PCI Express 46|47, 메모리 19, 프로세서 또는 메모리 17|18|20.
    /// </summary>
    internal static string PartOf(int eventId, string description)
    {
        // The Korean "구성 요소" label is tried before the English "Component" one; either form
        // accepts an ASCII or full-width colon, and a label with only blanks after it falls
        // through to the event-ID mapping.
        Match c = Regex.Match(description ?? "", @"구성\s*요소\s*[:：]\s*([^\r\n]+)");
        if (c.Success && c.Groups[1].Value.Trim().Length > 0) return c.Groups[1].Value.Trim();
        c = Regex.Match(description ?? "", @"Component\s*[:：]\s*([^\r\n]+)", RegexOptions.IgnoreCase);
        if (c.Success && c.Groups[1].Value.Trim().Length > 0) return c.Groups[1].Value.Trim();
        return eventId switch
        {
            46 or 47 => "PCI Express",
            19 => "메모리",
            17 or 18 or 20 => "프로세서 또는 메모리",
            _ => "",
        };
    }

    internal static string Data(string xml, string name)
    {
        // Reads only single-quoted Data attributes; the name is escaped so that regex characters
        // in it match literally. A missing or blank value yields null, so callers see one "absent"
        // case.
        Match m = Regex.Match(xml ?? "", "<Data Name='" + Regex.Escape(name) + "'>([^<]*)<");
        if (!m.Success || m.Groups[1].Value.Trim().Length <= 0) return null;
        return m.Groups[1].Value.Trim();
    }

    /// <summary>0x로 시작하면 16진, 아니면 10진으로 읽는다. 못 읽으면 null.</summary>
    private static long? Num(string raw)
    {
        if (raw == null) return null;
        string t = raw.Trim();
        try
        {
            // Hex is chosen by prefix alone, so "0x1F" gives 31 while "1F" fails the decimal parse
            // and returns null rather than throwing.
            return t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Convert.ToInt64(t[2..], 16)
                : long.Parse(t, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException) { return null; }
    }

    internal static string WhereOf(WheaEvent e)
    {
        var parts = new List<string>();
        // 값이 0이면 자리를 짚지 못한 것이라 붙이지 않는다.
        foreach (var (alt, label) in new[] { ("Module", "메모리 슬롯"), ("Bank", "뱅크"), ("RankNumber", "랭크"), ("Row", "행"), ("Column", "열") })
        {
            long? v = Num(Data(e.RawXml, alt));
            if (v is > 0) parts.Add($"{label} {v}");
        }
        // The APIC ID is added even when it is 0, unlike the memory fields, because 0 is a valid
        // core.
        long? apic = Num(e.ApicId);
        if (apic != null) parts.Add($"코어 {apic}");
        // The literal "0x0" is skipped, but another spelling of zero such as "0x00" is still
        // shown.
        if (Data(e.RawXml, "PhysicalAddress") is { } pa
            && pa != "0x0") parts.Add("번지 " + pa);
        return string.Join(" · ", parts);
    }

    public static WheaExplained Of(WheaEvent e)
    {
        string part = PartOf(e.EventId, e.Description);
        string where = WhereOf(e);
        string sev = e.Severity == WheaSeverity.Fatal ? "치명적" : "복구된";
        string body = part.Length > 0 ? $"{sev} 하드웨어 오류 — {part}" : $"{sev} 하드웨어 오류";
        string tail = where.Length > 0 ? $" ({where})" : "";
        return new WheaExplained(part, where, body + tail);
    }

    /// <summary>같은 부품·같은 자리의 오류는 한 줄로 묶고 횟수를 붙인다.</summary>
    public static IReadOnlyList<string> Summarize(IEnumerable<WheaEvent> events)
    {
        // Events are grouped on part and location only, so a fatal and a recovered error in the
        // same place merge, and the sentence of the first one seen is kept.
        var groups = new Dictionary<string, (WheaExplained Sample, int Count)>(StringComparer.Ordinal);
        foreach (var e in events)
        {
            WheaExplained x = Of(e);
            string key = x.Part + "|" + x.Where;
            groups[key] = groups.TryGetValue(key, out var g) ? (g.Sample, g.Count + 1) : (x, 1);
        }
        // Groups are ordered by count, highest first; ties keep the order in which each group
        // first appeared. A single occurrence gets no count suffix.
        return groups.Values.OrderByDescending(v => v.Count)
            .Select(v => v.Count > 1 ? $"{v.Sample.Sentence} — {v.Count}회" : v.Sample.Sentence)
            .ToList();
    }
}
