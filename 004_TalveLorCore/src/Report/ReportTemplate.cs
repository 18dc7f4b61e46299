/*
 * Holds the report's formatting choices as they are stored in JSON, and exposes Safe* properties
 * that reduce each raw value to an accepted form or a default. Parse falls back to Default for
 * empty, null or malformed JSON, and ToJson writes back with the same options. Resolve merges the
 * stored section list with the fixed AllSections catalogue into the order the report uses.
 * SafeTheme and SafeAccent are what ReportTheme.Apply reads when recolouring.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TalveLor.Core.Report;

/// <summary>
/// 보고서 양식. 판정·측정값·서명은 여기에 없다 — 이것은 <b>형식</b>만 바꾼다.
/// </summary>
public sealed class ReportTemplate
{
    public const string LegacySummaryLayout = "glance";

    /// <summary>
    /// Only "lucian", after trimming and ignoring case, selects Lucian. Anything else, including
    /// null or an unknown name, yields Classic.
    /// </summary>
    [JsonIgnore] public string SafeTheme => string.Equals((Theme ?? "").Trim(), ReportTheme.Lucian, StringComparison.OrdinalIgnoreCase) ? ReportTheme.Lucian : ReportTheme.Classic;

    public bool? SummarySheet { get; set; }

    /// <summary>알려지지 않은 값은 정밀형이다.</summary>
    public string SafeLayout
    {
        get
        {
            var v = (Layout ?? "").Trim().ToLowerInvariant();
            // The value is returned in its lowercased form. For example, " A4 " gives "a4", while
            // "glance" is not in Layouts and falls back to "classic", which is also the first
            // Layouts id.
            return Layouts.Any(l => l.Id == v) ? v : ReportTheme.Classic;
        }
    }

    // 정해지지 않았으면 예전 "glance" 양식일 때만 요약 시트를 켠다.
    [JsonIgnore] public bool SummarySheetOn =>
        SummarySheet ?? string.Equals((Layout ?? "").Trim(), LegacySummaryLayout, StringComparison.OrdinalIgnoreCase);

    /// <summary>모든 섹션이 보이는 기본 양식.</summary>
    public static ReportTemplate Default => new()
    {
        Sections = AllSections.Select(s => new SectionLayout { Id = s.Id, Visible = true }).ToList(),
    };

    public int Version { get; set; } = 1;

    public string Logo { get; set; } = "";

    public string FontFamily { get; set; } = "";

    public double FontScale { get; set; } = 1;

    /// <summary>
    /// A zero or negative scale counts as 1, and the result is then held to 0.85–1.3. So 2.0
    /// becomes 1.3 and 0.5 becomes 0.85.
    /// </summary>
    public double SafeFontScale => Math.Clamp(FontScale <= 0 ? 1 : FontScale, 0.85, 1.3);

    /// <summary>보고서 강조 색(#RRGGBB).</summary>
    public string Accent { get; set; } = "";

    /// <summary>
    /// Accent is returned untrimmed only when it is exactly '#' plus six hex digits. So "#abc" or "
    /// #AABBCC" give "", and ReportTheme.Apply then adds no accent variables.
    /// </summary>
    public string SafeAccent => Regex.IsMatch(Accent ?? "", @"^#[0-9A-Fa-f]{6}$") ? Accent : "";

    public string Theme { get; set; } = "";

    public List<SectionLayout> Sections { get; set; } = new();

    public string FooterNote { get; set; } = "";

    public string Layout { get; set; } = "";

    public string SafeLogo
    {
        get
        {
            var v = (Logo ?? "").Trim();
            // data:image/ URI 만 받는다.
            return v.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) ? v : "";
        }
    }

    /// <summary>
    /// 글자·숫자·' '·'-'·'_' 로만 된 40자 이하의 서체 이름. 그 밖에는 빈 문자열(기본 서체).
    /// </summary>
    public string SafeFontFamily
    {
        get
        {
            var v = (FontFamily ?? "").Trim();
            // The length limit is checked after trimming, so surrounding spaces do not count
            // toward the 40.
            if (v.Length > 40 || v.Length == 0) return "";
            return v.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '_') ? v : "";
        }
    }

    public static IReadOnlyList<(string Id, string Label)> Layouts { get; } = new[]
    {
        (ReportTheme.Classic, "정밀형 — 판정·KPI·표 (지금까지의 양식)"),
        ("a4", "A4 도면형 — 쪽마다 머리띠·쪽번호, 차트 중심, 측정값 전부"),
    };

    /// <summary>
    /// The order here is the default section order that Resolve uses to place missing sections. The
    /// third value marks sections that are always shown.
    /// </summary>
    public static IReadOnlyList<(string Id, string Label, bool Locked)> AllSections { get; } = new[]
    {
        ("verdict", "판정", true),
        ("00", "부품별 검사 결과", true),
        ("01", "구성 진단도", false),
        ("02", "부품 명세", false),
        ("03", "검사 항목", true),
        ("04", "성능 실측", false),
        ("05", "체감 성능 — 게임 프레임", false),
        ("06", "온도 거동 및 판정 근거", true),
        ("07", "저장장치 — 상태 및 사용 이력", true),
        ("08", "판정 기준 및 검사의 한계", true),
        ("shop", "검사업체 · 무결성", true),
    };

    public static IReadOnlySet<string> Locked { get; } =
        AllSections.Where(s => s.Locked).Select(s => s.Id).ToHashSet();

    public static bool IsLocked(string id) => Locked.Contains(id);

    /// <summary>비었거나 읽지 못하면 기본 양식.</summary>
    public static ReportTemplate Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Default;
        // JSON that is the literal null deserializes to null and also falls back to Default.
        // Default builds a new instance on each access.
        try { return JsonSerializer.Deserialize<ReportTemplate>(json, Json) ?? Default; }
        catch (JsonException) { return Default; }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <remarks>
    /// 알려진 섹션만 중복 없이 남기고, 빠진 섹션은 기본 순서의 자리에 보이게 넣는다.
    /// 판정은 맨 앞, "00" 은 둘째, "shop" 은 맨 끝에 둔다.
    /// </remarks>
    public IReadOnlyList<SectionLayout> Resolve()
    {
        var known = new HashSet<string>(AllSections.Select(s => s.Id), StringComparer.OrdinalIgnoreCase);

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var architecture = new List<SectionLayout>();
        foreach (var s in Sections ?? new List<SectionLayout>())
        {
            // Null entries, unknown ids and later duplicates are dropped, with ids compared
            // ignoring case. The first occurrence keeps its position and settings.
            if (s == null || !known.Contains(s.Id) || !seen.Add(s.Id)) continue;
            architecture.Add(new SectionLayout
            {
                Id = Canonical(s.Id),
                Visible = IsLocked(s.Id) || s.Visible,
                Note = s.Note ?? "",
            });
        }

        var order = AllSections.Select(x => x.Id).ToList();
        foreach (var (id, _, _) in AllSections)
        {
            // seen.Add both tests and records, so only sections absent from the stored list are
            // inserted here.
            if (!seen.Add(id)) continue;
            int at = architecture.Count;
            // Walks back through the default order to the nearest earlier section already present,
            // and inserts right after it. If none is present, the section goes to the end. For
            // example, stored ["02","01"] gets "03" inserted directly after "02".
            for (int back = order.IndexOf(id) - 1; back >= 0; back--)
            {
                int prev = architecture.FindIndex(x => Is(x.Id, order[back]));
                if (prev >= 0) { at = prev + 1; break; }
            }
            architecture.Insert(at, new SectionLayout { Id = id, Visible = true });
        }

        // The fixed positions are enforced last, after every catalogue section is present. Verdict
        // goes to index 0, "00" to index 1 when it sits later, and "shop" to the end.
        int vi = architecture.FindIndex(x => Is(x.Id, "verdict"));
        if (vi > 0) { var v = architecture[vi]; architecture.RemoveAt(vi); architecture.Insert(0, v); }
        int si = architecture.FindIndex(x => Is(x.Id, "00"));
        if (si > 1) { var v = architecture[si]; architecture.RemoveAt(si); architecture.Insert(Math.Min(1, architecture.Count), v); }
        int sh = architecture.FindIndex(x => Is(x.Id, "shop"));
        if (sh >= 0 && sh != architecture.Count - 1)
        {
            var v = architecture[sh]; architecture.RemoveAt(sh); architecture.Add(v);
        }
        return architecture;
    }

    /// <summary>
    /// Returns the catalogue spelling of an id, so "VERDICT" becomes "verdict" and resolved ids
    /// come out in one case.
    /// </summary>
    private static string Canonical(string id)
    {
        foreach (var (canon, _, _) in AllSections)
            if (string.Equals(canon, id, StringComparison.OrdinalIgnoreCase)) return canon;
        return id;
    }

    internal static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Property names are matched ignoring case on read. Null values are omitted on write, so an
    /// unset SummarySheet stays unset after a round trip. Relaxed escaping leaves non-ASCII text
    /// such as Korean labels unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

/// <summary>
/// A section entry added without settings defaults to visible with an empty note.
/// </summary>
public sealed class SectionLayout { public string Id { get; set; } = ""; public bool Visible { get; set; } = true; public string Note { get; set; } = ""; }
