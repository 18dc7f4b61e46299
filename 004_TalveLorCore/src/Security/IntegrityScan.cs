/*
 * Declares the JSON-mapped records for integrity checks: single rules, a rule pack that bundles
 * them with a version and date, and a manifest describing a downloadable pack. Each rule pairs a
 * target kind with a case-insensitive regex pattern and a label, and optionally marks matches as
 * expected. RulePack exposes Usable and a one-line Describe summary, and provides a built-in pack
 * of the same shape as the downloaded ones.
 */
using System.Text.Json.Serialization;

namespace TalveLor.Core.Security;

/// <summary>
/// 무결성 점검 규칙 한 항목.
/// 점검 대상 종류(<see cref="Kind"/>: 예약 작업·서비스·자동 실행·hosts)에서
/// <see cref="Pattern"/>과 맞는 항목을 <see cref="Label"/>로 보고한다.
/// <see cref="Expected"/>가 참이면 정상으로 예상되는 항목이다.
/// </summary>
public sealed record IntegrityRule(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("pattern")] string Pattern,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("note")] string Note = "",
    [property: JsonPropertyName("expected")] bool Expected = false);

/// <summary>
/// 점검 규칙 묶음. 판 번호와 갱신일을 함께 가진다.
/// </summary>
public sealed record RulePack
{
    /// <summary>
    /// Defaults to empty when "version" is absent from the JSON, which makes Describe use its
    /// no-version wording.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    /// <summary>
    /// Stays null when the JSON omits "updatedAt", and Describe then appends no date.
    /// </summary>
    [JsonPropertyName("updatedAt")] public DateOnly? UpdatedAt { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a pack without "rules" has Count 0 and Usable is false
    /// instead of hitting a null list.
    /// </summary>
    [JsonPropertyName("rules")] public IReadOnlyList<IntegrityRule> Rules { get; init; } = Array.Empty<IntegrityRule>();

    /// <summary>규칙이 하나라도 있는가.</summary>
    public bool Usable => Rules.Count > 0;

    /// <summary>보고서 머리·불러오기 창에 넣는 한 줄.</summary>
    public string Describe()
    {
        // Version "3" yields "규칙 3판", while an empty version yields the fixed no-version phrase.
        string v = Version.Length > 0 ? "규칙 " + Version + "판" : "규칙 판 번호 없음";
        // The property pattern binds d only when UpdatedAt has a value, appending " (yyyy-MM-dd)";
        // otherwise nothing is added.
        return v + (UpdatedAt is { } d ? $" ({d:yyyy-MM-dd})" : "");
    }

    /// <summary>
    /// 내장 규칙. 외부 규칙을 받지 못했을 때 쓴다.
    /// </summary>
    public static RulePack Builtin { get; } = new()
    {
        Version = "0",
        UpdatedAt = new DateOnly(2026, 8, 8),
        Rules = new[]
        {
            new IntegrityRule("ACT-01", "task", @"(?i)\b(kms|hwid|massgrave|mas_?aio|autopico|kmspico|slic)\b",
                "정품 인증 우회 도구", "윈도우 인증을 정식 절차가 아닌 방법으로 유지하는 예약 작업입니다."),
            new IntegrityRule("ACT-02", "service", @"(?i)\b(kms|kmspico|autokms)\b",
                "정품 인증 우회 서비스", "인증을 주기적으로 다시 걸어 주는 서비스입니다."),
            new IntegrityRule("UPD-01", "autorun", @"(?i)\bkb\d{6,8}\.exe\b",
                "윈도우 업데이트 위장 파일", "진짜 윈도우 업데이트는 .exe 로 배포되지 않습니다."),
            new IntegrityRule("UPD-02", "task", @"(?i)\bkb\d{6,8}\.exe\b",
                "윈도우 업데이트 위장 파일이 예약 실행됨"),
            new IntegrityRule("MIN-01", "autorun", @"(?i)\b(xmrig|nbminer|phoenixminer|lolminer|t-rex|gminer|nicehash)\b",
                "암호화폐 채굴 프로그램", "PC 가 켜질 때마다 자동으로 실행되도록 등록돼 있습니다."),
            new IntegrityRule("MIN-02", "service", @"(?i)\b(xmrig|nicehash|miner)\b",
                "암호화폐 채굴 서비스"),
            new IntegrityRule("OK-01", "autorun", @"(?i)\b(rustdesk|solveria|anydesk|teamviewer|parsec)\b",
                "원격지원 프로그램", "매장이 A/S 를 위해 설치하는 도구입니다.", Expected: true),
            new IntegrityRule("OK-02", "autorun", @"(?i)\b(nvidia|amd|realtek|intel|asus|msi|gigabyte|asrock)\b",
                "제조사 드라이버·유틸리티", Expected: true),
            new IntegrityRule("OK-03", "autorun", @"(?i)\b(talvelor)\b",
                "TalveLor 검사 프로그램", "이 검사 프로그램 자신입니다.", Expected: true),
            new IntegrityRule("HST-01", "hosts", @"(?i)(microsoft\.com|windowsupdate|activation|sls\.)",
                "윈도우 인증·업데이트 주소 차단",
                "hosts 파일이 마이크로소프트 주소를 다른 곳으로 돌리고 있습니다."),
            new IntegrityRule("HST-02", "hosts", @"(?i)(ahnlab|v3|estsecurity|alyac|avast|kaspersky|bitdefender)",
                "백신 주소 차단", "hosts 파일이 백신 프로그램의 주소를 막고 있습니다."),
        },
    };
}

/// <summary>
/// 점검 규칙 갱신 안내(판 번호·내려받을 주소·SHA-256·갱신일).
/// </summary>
public sealed record RulePackManifest
{
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("url")] public string Url { get; init; } = "";
    /// <summary>
    /// Kept as plain text with an empty default; nothing here checks its length or hex format.
    /// </summary>
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    /// <summary>
    /// Unlike RulePack.UpdatedAt, this is a string, so any text in the JSON is accepted without
    /// date parsing.
    /// </summary>
    [JsonPropertyName("updatedAt")] public string? UpdatedAt { get; init; }
}
