/*
 * Turns driver-reported GPU names into display names by stripping trademark marks and collapsing
 * spaces. For discrete cards, it prefers the PCI lookup's card name over the driver name when that
 * name is distinct and not vendor-led. Generic integrated names become a vendor plus "내장 그래픽",
 * with a short device caption. DisplayFor first looks for a listed GPU with the same name and uses
 * its DisplayName.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace TalveLor.Core;

/// <summary>GPU 표시 이름 정규화 — 드라이버가 부르는 이름을 보기 좋게 손본다</summary>
public static class GpuNaming
{
    public static string Display(GpuInfo g) => Display(g.Name, g.PnpDeviceId, g.IsDiscrete);

    /// <summary>현재 PC 목록에서 드라이버가 부르는 이름으로 카드를 찾아 보기 이름을 돌려준다.</summary>
    public static string DisplayFor(IEnumerable<GpuInfo>? gpus, string? raw)
    {
        var key = (raw ?? "").Trim();
        // An empty or null raw name skips the list lookup, and the fallback then returns the empty
        // key.
        if (gpus is not null && key.Length > 0)
            foreach (var g in gpus)
                if (string.Equals((g.Name ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return g.DisplayName;
        var cleaned = Regex.Replace(Marks.Replace(key, ""), @"\s{2,}", " ").Trim();
        return cleaned.Length > 0 ? cleaned : key;
    }

    public static string Display(string? name, string? pnpId, bool discrete)
    {
        // 상표 표기("(R)", "(TM)")를 지우고 공백을 접는다
        var cleaned = Marks.Replace(name ?? "", "").Trim();
        cleaned = Regex.Replace(cleaned, @"\s{2,}", " ");
        if (cleaned.Length == 0) cleaned = "(알 수 없음)";
        var pnp = PciNames.Lookup(pnpId);
        if (discrete && pnp is { Card: { Length: > 0 } card })
        {
            // Drops one final parenthesized token, so "RTX 3070 (GA104-A1)" becomes "RTX 3070".
            var friendly = TrailingSku.Replace(card, "").Trim();
            // 제조사 이름으로 시작하거나 드라이버 이름과 같으면 드라이버 이름을 쓴다
            var vendorOnly = Regex.IsMatch(friendly, "^(NVIDIA|AMD|Intel)\\b", RegexOptions.IgnoreCase);
            // Norm ignores case and punctuation, so "GeForce RTX-3070" counts as equal to "geforce
            // rtx 3070" and the driver name wins.
            if (friendly.Length > 0
             && !vendorOnly
             && !string.Equals(Norm(friendly), Norm(cleaned), StringComparison.OrdinalIgnoreCase))
                return friendly;
            return cleaned;
        }
        if (!discrete && IsGenericIgpu(cleaned))
        {
            var vendor = cleaned.StartsWith("AMD", StringComparison.OrdinalIgnoreCase) ? "AMD Radeon"
                : cleaned.StartsWith("Intel", StringComparison.OrdinalIgnoreCase) ? "Intel" : cleaned;
            // The caption is added only for a device name of 1 to 24 characters that contains no
            // '['.
            var caption = pnp?.Device is { Length: > 0 and <= 24 } d && !d.Contains('[')
                ? " (" + d + ")" : "";
            return vendor + " 내장 그래픽" + caption;
        }
        return cleaned;
    }

    internal static bool IsGenericIgpu(string cleaned) =>
        Regex.IsMatch(cleaned.Trim(), @"^(AMD\s+Radeon\s+Graphics|Intel\s+(UHD|HD|Iris(\s+Xe)?)\s+Graphics)$", RegexOptions.IgnoreCase);

    /// <summary>비교용: 영숫자·한글만 남기고 소문자로</summary>
    private static string Norm(string s) =>
        Regex.Replace(s, "[^A-Za-z0-9가-힣]", "").ToLowerInvariant();

    /// <summary>
    /// Removes "(R)", "(r)", "(TM)" and "(tm)" wherever they appear.
    /// </summary>
    private static readonly Regex Marks = new(@"\((?:R|TM|tm|r)\)", RegexOptions.Compiled);
    private static readonly Regex TrailingSku = new(@"\s*\([A-Za-z0-9\-_/.]+\)\s*$", RegexOptions.Compiled);
}
