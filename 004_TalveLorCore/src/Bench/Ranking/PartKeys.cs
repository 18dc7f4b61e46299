using System.Text.RegularExpressions;

namespace TalveLor.Core.Bench.Ranking;

/// <summary>
/// 부품 이름을 순위표의 열쇠 `{부품}:{제조사}/{이름}` 으로 빚는다.
///
/// 브랜드·코어 수·클럭 표찰·세대 표기를 떼어 내고 소문자 단어를 `-` 로 잇는다. `amd/ryzen-ryzen-7-5700x3d`
/// 처럼 이름에 브랜드가 두 번 들어가던 순위표를 이 규칙이 닫는다.
/// </summary>
public static partial class PartKeys
{
    /// <summary>CPU 이름 → 열쇠. 이름이 비거나 남는 것이 없으면 null.</summary>
    public static PartKey? Cpu(string? name)
    {
        // Clean turns a null, empty or all-space name into "", so the early return below covers
        // null input.
        string s = Clean(name);
        if (s.Length == 0) return null;
        // The vendor is read from the cleaned full text before any words are stripped, so a brand
        // removed later by LeadBrandRegex still sets the vendor.
        string vendor = VendorOf(s, "amd", "intel", "qualcomm", "apple", "via");
        // The generation prefix must go first, since the regex is anchored at the start; "14th Gen
        // Intel Core i7-14700K" leaves "Intel Core i7-14700K".
        s = GenerationRegex().Replace(s, " ").TrimStart();
        s = CpuTailRegex().Replace(s, " ");
        s = ClockSuffixRegex().Replace(s, " ");
        // LeadBrandRegex removes only one leading word per call, so "Intel Core i7-14700K" becomes
        // "Core i7-14700K" and the slug keeps "core".
        s = LeadBrandRegex().Replace(s, " ");
        string slug = Slug(s);
        return slug.Length == 0 ? null : new PartKey(RankKind.Cpu, vendor, slug);
    }

    public static PartKey? Gpu(string? name)
    {
        string s = Clean(name);
        if (s.Length == 0) return null;
        string vendor = VendorOf(s, "nvidia", "amd", "intel", "ati", "qualcomm");
        // Tail words are removed before the leading brand, so a name that becomes empty or generic
        // here is caught by the TooGeneric check.
        s = GpuTailRegex().Replace(s, " ");
        s = LeadBrandRegex().Replace(s, " ");
        string slug = Slug(s);
        if (slug.Length == 0 || TooGeneric.Contains(slug)) return null;   // "radeon" 만으로는 한 부품을 가리키지 못한다
        return new PartKey(RankKind.Gpu, vendor, slug);
    }

    public static PartKey? Storage(string? model)
    {
        string s = Clean(model);
        if (s.Length == 0) return null;
        // Short names like "hp", "lg" or "wd" match anywhere as substrings, because VendorOf uses
        // Contains and not whole words.
        string vendor = VendorOf(s,
            "samsung", "wd", "western digital", "sandisk", "seagate", "crucial", "micron",
            "kingston", "sk hynix", "hynix", "intel", "solidigm", "adata", "teamgroup", "corsair",
            "msi", "gigabyte", "asus", "lexar", "pny", "transcend", "toshiba", "kioxia",
            "phison", "silicon power", "patriot", "netac", "hp", "dell", "lenovo",
            "apacer", "essencore", "klevv", "tammuz", "sunpower", "lg",
            "shpp", "shgp", "hfm", "hfs");                                 // sk hynix 모델명의 앞머리
        s = StorageTailRegex().Replace(s, " ");
        s = LeadBrandRegex().Replace(s, " ");
        string slug = Slug(s);
        return slug.Length == 0 ? null : new PartKey(RankKind.Storage, vendor, slug);
    }

    // ---------------- 제조사 표기법 ----------------

    /// <summary>본문에 이름이 든 제조사 — 긴 이름부터 맞춰 짧은 이름이 긴 이름 안에서 먼저 걸리지 않게 한다.</summary>
    internal static string VendorOf(string text, params string[] names)
    {
        string low = text.ToLowerInvariant();
        // Longer names are tried first: "sk hynix" has to win over "hynix", and "western digital"
        // over shorter names found inside it.
        foreach (string name in names.OrderByDescending(s => s.Length))
            if (low.Contains(name, StringComparison.Ordinal)) return Canon(name);
        // "etc" is a vendor bucket of its own, so parts without a recognised brand still get a
        // key, all under one vendor.
        return "etc";                                                      // 브랜드를 못 찾은 표본까지 버리지는 않는다
    }

    /// <summary>같은 회사의 여러 표기를 한 이름으로 모은다.</summary>
    internal static string Canon(string vendor) => vendor switch
    {
        "western digital" or "sandisk" => "wd",
        "sk hynix" or "hynix" or "shpp" or "shgp" or "hfm" or "hfs" => "skhynix",
        "micron" => "crucial",
        "ati" => "amd",
        "toshiba" => "kioxia",                  // KIOXIA 로 사명을 바꿨지만 제품명에는 TOSHIBA/KIOXIA 가 섞여 나온다
        "essencore" => "klevv",                 // KLEVV 는 ESSENCORE 의 상표다
        "silicon power" => "siliconpower",      // 공백은 slug 에서 하이픈이 된다 — 열쇠는 붙여 쓴다
        _ => vendor.Replace(" ", ""),
    };

    /// <summary>
    /// 창 이름·모델명의 상표 기호를 떼고 한 줄로 편다.
    /// </summary>
    internal static string Clean(string? s)
    {
        // Only these exact casings are removed; a form such as "(Tm)" stays in the text and
        // becomes a hyphen in the slug.
        if (string.IsNullOrWhiteSpace(s)) return "";
        var t = s.Replace("(R)", " ").Replace("(r)", " ").Replace("(TM)", " ")
                 .Replace("(tm)", " ").Replace("®", " ").Replace("™", " ")
                 .Replace("(C)", " ").Replace("©", " ");
        return SpacesRegex().Replace(t, " ").Trim();
    }

    /// <summary>영문 소문자·숫자만 두고 나머지는 `-` 로 잇는다. 60자에서 자른다.</summary>
    internal static string Slug(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        bool dash = false;
        // Every run of non-alphanumeric characters, including non-ASCII letters, becomes one
        // hyphen; "Ryzen 7 5700X3D" gives "ryzen-7-5700x3d".
        foreach (char c in s.Trim())
        {
            char l = char.ToLowerInvariant(c);
            bool keep = l is >= 'a' and <= 'z' || l is >= '0' and <= '9';
            if (keep) { sb.Append(l); dash = false; }
            else if (!dash && sb.Length > 0) { sb.Append('-'); dash = true; }
        }
        string slug = sb.ToString().Trim('-');
        // Trim('-') runs after the cut, so a hyphen at position 60 is not left at the end and the
        // slug can be shorter than 60.
        return slug.Length <= 60 ? slug : slug[..60].Trim('-');
    }

    [GeneratedRegex(@"\s{2,}")] private static partial Regex SpacesRegex();

    /// <summary>뒤붙이 — 코어 수·processor/cpu·내장 그래픽 표기.</summary>
    [GeneratedRegex(@"\b(\d+[\-\s]?core|(two|three|four|six|eight|ten|twelve|fourteen|sixteen|eighteen|twenty|twenty[\-\s]?four|thirty[\-\s]?two|dual|quad|hexa|octa)[\-\s]?core|processor|cpu|with\s+.*?\bgraphics\b)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex CpuTailRegex();

    /// <summary>`14th Gen Intel(R) Core(TM) i7-14700K` — 세대가 뒤의 i7-14700K 와 겹치면 둘로 갈라진다.</summary>
    [GeneratedRegex(@"^\s*\d+(st|nd|rd|th)\s+gen(eration)?\s+", RegexOptions.IgnoreCase)]
    private static partial Regex GenerationRegex();

    /// <summary>`@ 5.4GHz` 같은 클럭 표찰.</summary>
    [GeneratedRegex(@"@\s*[\d.]+\s*[gm]hz", RegexOptions.IgnoreCase)]
    private static partial Regex ClockSuffixRegex();

    [GeneratedRegex(@"\b(graphics|adapter|series|family|controller|\d+\s?gb|\d+\s?mb|oc\s+edition|edition)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex GpuTailRegex();

    /// <summary>
    /// The capacity pattern accepts decimals, so "1.92TB" is removed whole and no "1-92" is left in
    /// the slug.
    /// </summary>
    [GeneratedRegex(@"\b(\d+(\.\d+)?\s?[tgm]b|nvme|ssd|hdd|m\.?2|2\.5""?|pcie(\s?gen)?\s?\d?(\s?x\d)?|sata\s?(iii|3)?|solid\s?state\s?dri?ve)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex StorageTailRegex();

    /// <summary>제품명에 제조사가 두 번 오는 순위표를 막는다 — 앞에 온 것만 떼고 뒤따르는 단어가 이어져야 한다.</summary>
    [GeneratedRegex(@"^\s*(amd|intel|nvidia|ati|samsung|western\s+digital|wd|sandisk|seagate|crucial|micron|kingston" +
                    @"|sk\s*hynix|hynix|solidigm|adata|teamgroup|corsair|msi|gigabyte|asus|lexar|pny" +
                    @"|transcend|toshiba|kioxia|phison|silicon\s+power|patriot|netac|apacer" +
                    @"|essencore|klevv|tammuz" +
                    // --- 품목 명 ---
                    @"|geforce|radeon|arc|core|ryzen|athlon|xeon|epyc|threadripper|pentium|celeron" +
                    @"|quadro|tesla|firepro|iris|uhd|hd)\s+", RegexOptions.IgnoreCase)]
    private static partial Regex LeadBrandRegex();

    /// <summary>
    /// 한 제품을 가리키지 못하는 이름 — 이런 열쇠는 만들지 않는다.
    /// </summary>
    internal static readonly HashSet<string> TooGeneric = new(StringComparer.Ordinal)
    { "radeon", "hd", "uhd", "iris", "arc", "geforce", "vega", "graphics" };
}
