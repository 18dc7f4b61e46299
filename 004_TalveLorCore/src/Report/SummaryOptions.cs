using System.Collections.Generic;

namespace TalveLor.Core.Report;

/// <summary>보고서에 어떤 요약 장을 넣을지 — 요약(built-in) + 게임 + 프로앱.</summary>
public sealed record SummaryOptions(bool Summary = false, bool Games = false, bool ProApps = false)
{
    /// <summary>요약본을 만들지 않습니다.</summary>
    public static SummaryOptions Off { get; } = new SummaryOptions(false, false, false);

    /// <summary>요약본을 켜면 항상 요약 장이 들어갑니다. 요약본이 꺼져 있으면 다른 장도 만들지 않습니다.</summary>
    public SummaryOptions Normalized() => Summary ? this : Off;

    /// <summary>실제로 만들어질 장 수.</summary>
    public int PageCount
    {
        get
        {
            // Normalize first so Games or ProApps set without Summary count as zero pages, not one
            // or two.
            var n = Normalized();
            if (!n.Summary) return 0;
            // Summary page plus one per optional chapter, e.g. Summary+Games+ProApps gives 3;
            // Summary alone gives 1.
            return 1 + (n.Games ? 1 : 0) + (n.ProApps ? 1 : 0);
        }
    }

    public bool Any => PageCount > 0;

    public string Describe()
    {
        int n = PageCount;
        if (n == 0) return "요약본을 만들지 않습니다";
        var parts = new List<string> { "요약" };
        // Use the normalized flags so the listed chapters always match the page count above.
        var norm = Normalized();
        if (norm.Games) parts.Add("게임");
        if (norm.ProApps) parts.Add("작업");
        return $"총 {n}장 — {string.Join(" · ", parts)}";
    }
}
