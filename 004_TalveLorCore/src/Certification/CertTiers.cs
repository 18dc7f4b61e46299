/*
 * Builds the fixed catalogue of certification tiers. For turns each CertTier into a
 * CertTierProfile that holds its Korean and English labels, a hex colour, a Total and a Cap
 * duration, what the tier newly catches and, for Gold and above, a caution. Parse trims a
 * command-line word, lower-cases it with invariant culture and maps English or Korean spellings to
 * a tier, returning null for anything else. All and LongRuns are computed once from For when the
 * class first loads. All must stay above LongRuns, which filters it, because static initializers
 * run in textual order.
 */
using System;
using System.Linq;

namespace TalveLor.Core.Certification;

/// <summary>인증 번들 프로파일 카탈로그</summary>
public static class CertTiers
{
    // 색·이름. 이름은 이 한 곳에서만 정한다.
    private const string BronzeC = "#A4632B";
    /// <summary>
    /// Each colour is a #RRGGBB hex string handed unchanged to the matching profile in For.
    /// </summary>
    private const string SilverC = "#7C8388";
    private const string GoldC = "#B8860B";
    private const string PlatinumC = "#4A6E7E"; // 깊은 청회색·비금속 — 금속처럼 보이지 않는다

    private const string DiamondC = "#2E7D8F"; // 짙은 청녹색·비금속 — 보석 톤이 아닌 차분한 시안

    /// <summary>
    /// In every tier Cap is larger than Total: about a quarter more for the three shorter tiers
    /// (30→38, 60→75, 110→138 minutes) and one hour more for Platinum and Diamond (12→13, 18→19
    /// hours). A CertTier value with no arm here throws ArgumentOutOfRangeException. All calls For
    /// on every enum value when the class loads, so adding a tier without an arm makes that load
    /// fail.
    /// </summary>
    public static CertTierProfile For(CertTier t) => t switch
    {
        CertTier.Bronze => new CertTierProfile(CertTier.Bronze, "브론즈", "BRONZE", BronzeC,
            Total: TimeSpan.FromMinutes(30), Cap: TimeSpan.FromMinutes(38),
            NewlyCatches: "덜 꽂힌 카드 · 죽은 메모리 셀 · 쿨러 미밀착 · 중고 저장장치 — 켜자마자 드러나는 것"),
        CertTier.Silver => new CertTierProfile(CertTier.Silver, "실버", "SILVER", SilverC,
            Total: TimeSpan.FromMinutes(60), Cap: TimeSpan.FromMinutes(75),
            NewlyCatches: "코어 하나만 불량인 CPU (전체 부하로는 원리상 안 잡힌다) · 열평형을 처음으로 판정"),
        CertTier.Gold => new CertTierProfile(CertTier.Gold, "골드", "GOLD", GoldC,
            Total: TimeSpan.FromMinutes(110), Cap: TimeSpan.FromMinutes(138),
            NewlyCatches: "메모리 프로파일(XMP·EXPO) 한계 · 부품 문제인가 케이스 배기 문제인가 · 최고 클럭 구간 불량 · 표시 용량 사기",
            Caution: "전원부에 방열판이 없는 보드에서는 권하지 않습니다. 두 시간 가까이 최고 클럭 구간과 열평형 유지를 이어 돌리므로 CPU 보다 메인보드 전원부가 먼저 뜨거워집니다. 기본 번들 쿨러이거나 케이스 흡배기가 막혀 있으면 부품이 아니라 환경 때문에 온도가 먼저 올라갑니다."),
        CertTier.Platinum => new CertTierProfile(CertTier.Platinum, "플래티넘", "PLATINUM", PlatinumC,
            Total: TimeSpan.FromHours(12), Cap: TimeSpan.FromHours(13),
            NewlyCatches: "밤새 돌려야 한 번 나는 메모리 오류 · 여러 번 껐다 켜야 재현되는 것 · 다음 날 첫 부팅 무화면 · 절전에서 깨어난 뒤 저장장치 소실 — 하룻밤을 그대로 돌린다",
            Caution: "상급 메인보드와 냉각장치가 아니거나, 환기가 되지 않는 곳에서는 절대 권하지 않습니다. 열두 시간 동안 부하와 재부팅·절전을 되풀이해 전원부와 쿨러가 쉴 틈이 없고, 케이스 안 공기가 빠지지 않으면 부품이 아니라 환경 때문에 검사가 중단됩니다. 전원부 용량과 방열판 · 쿨러 등급 · 케이스 환기 셋을 먼저 확인하십시오."),
        CertTier.Diamond => new CertTierProfile(CertTier.Diamond, "다이아몬드", "DIAMOND", DiamondC,
            Total: TimeSpan.FromHours(18), Cap: TimeSpan.FromHours(19),
            NewlyCatches: "메모리 전량을 여러 번 훑어야 잡히는 오류 · 반나절을 뜨거워야 처지는 쿨러 · 저장장치 전 영역 · 재부팅을 거듭해야 나오는 것 — 손님의 하루를 통째로 돌린다",
            Caution: "전원부 열평형 온도가 높은 구성에서는 제품에 따라 견디기 어려운 검사입니다. 열여덟 시간은 전원부에 방열판이 없거나 용량이 빠듯한 보드, 기본 번들 쿨러, 흡배기가 막힌 케이스가 버티는 시간이 아닙니다. 상급 보드와 냉각장치를 갖추고 환기가 되는 곳에서만 걸어 주십시오. 구성이 여기에 못 미치면 플래티넘 이하를 권합니다."),
        _ => throw new ArgumentOutOfRangeException(nameof(t), t, "모르는 인증 등급입니다"),
    };

    /// <summary>CLI에서 등급 이름 → 등급. 한글·영문 다 받는다.</summary>
    public static CertTier? Parse(string? s) => s?.Trim().ToLowerInvariant() switch
    {
        "bronze" or "브론즈" => CertTier.Bronze,
        "silver" or "실버" => CertTier.Silver,
        "gold" or "골드" => CertTier.Gold,
        "platinum" or "플래티넘" or "플래티늄" => CertTier.Platinum,
        "diamond" or "다이아" or "다이아몬드" => CertTier.Diamond,
        _ => null,
    };

    /// <summary>카탈로그 전체 — enum 순.</summary>
    public static System.Collections.Generic.IReadOnlyList<CertTierProfile> All { get; } =
        Enum.GetValues<CertTier>().Distinct().Select(For).ToArray();

    /// <summary>긴 번들.</summary>
    public static System.Collections.Generic.IReadOnlyList<CertTierProfile> LongRuns { get; } =
        All.Where(p => p.LongRun).ToArray();
}
