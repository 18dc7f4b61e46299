using System.Globalization;

namespace TalveLor.Core.Bench.Ranking;

/// 분포가 *같은 측정끼리* 비교되게 하는 이름표. 손으로 치는 이름은 어차피 공백·기호가 흔들리니
/// **슬러그를 코어가 만든다** — 여러 기기의 이름표가 서버에서 같게 묶이려면 이 자리가 정해져 있어야 한다.
public static class RunTag
{
    /// 스위트 — 커널이 바뀌면 의미가 바뀌므로 세대 표식을 붙인다.
    public static string Suite(int kernel = 3) => $"suite-k{kernel}";

    /// 렌더 도구(CPU) — 장면·해상도·멀티/싱글 샘플 수·타일·커널 세대, 있으면 모드 슬러그.
    public static string CpuRay(int scene, int width, int height, int multiSamples, int singleSamples,
        int tile, int kernel = 3, string? mode = null)
    {
        // The kernel generation is part of every tag, so runs from different kernels never land in
        // the same group.
        var t = $"ray{scene}-{width}x{height}m{multiSamples}s{singleSamples}t{tile}-k{kernel}";
        return string.IsNullOrWhiteSpace(mode) ? t : t + "-" + Slug(mode);
    }

    /// 렌더 도구(GPU) — 장면·해상도·샘플 수·커널 세대, 있으면 모드 슬러그.
    public static string GpuRay(int scene, int width, int height, int samples, int kernel = 3,
        string? mode = null)
    {
        var t = $"gray{scene}-{width}x{height}s{samples}-k{kernel}";
        return string.IsNullOrWhiteSpace(mode) ? t : t + "-" + Slug(mode);
    }

    /// 디스크 — 프리셋 슬러그에 크기·반복 횟수, 상한이 걸렸으면 "-capped" 를 붙인다.
    /// 같은 "순차 읽기" 라벨이라도 조건이 다른 측정을 같은 줄에 세우지 않도록.
    public static string Disk(string preset, int sizeMib, int loops, bool capped = false)
    {
        var p = Slug(preset);
        var c = capped ? "-capped" : "";
        // The "회" suffix is Korean, so these tags are non-ASCII; that is allowed because IsValid
        // checks only length and certain characters.
        return $"{p}-{sizeMib}mib-{loops}회{c}";
    }

    /// 공백·기호를 뺀 슬러그. 비면 "기본", 24자를 넘으면 자른다.
    internal static string Slug(string? preset)
    {
        var s = (preset ?? "").Trim();
        if (s.Length == 0) return "기본";
        // 공백·기호를 전부 뺀다 — 이 슬러그가 *키*의 일부가 되므로 표기 차이로 키 칸이 갈라지지 않게.
        var sb = new System.Text.StringBuilder(s.Length);
        // Only these characters are removed, so other punctuation and differences in letter case
        // still produce separate slugs.
        var skip = new[] { '\t', ' ', '-', '/', '|', '·' };
        foreach (var ch in s)
            if (Array.IndexOf(skip, ch) < 0) sb.Append(ch);
        var slug = sb.ToString();
        // A preset made up only of skipped characters also falls back to "기본".
        return slug.Length == 0 ? "기본" : slug.Length <= 24 ? slug : slug[..24];
    }

    /// 저장과 조회가 같은 판정을 쓰도록 — 서버에 닿는 이름표는 이 조건을 통과한 것뿐.
    ///
    /// 대소문자는 구분한다: 이름표는 손으로 치는 자유 문자열이라 바꾸지 않고 그대로 비교한다.
    public static bool IsValid(string? tag)
    {
        string t = (tag ?? "").Trim();
        // The length limit is applied after trimming, so surrounding whitespace does not count
        // toward the 60 characters.
        if (t.Length is > 60 or 0) return false;
        // 길이만 막을 일이 아니다 — 화이트스페이스·따옴표·앰퍼샌드·등호·역슬래시·콘트롤 문자도 거른다.
        foreach (char c in t) if (char.IsWhiteSpace(c) || c is '"' or '&' or '\'' or '=' or '\\' || char.IsControl(c)) return false;
        return true;
    }

    internal static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
