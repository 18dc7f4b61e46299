namespace TalveLor.Core;

/// <summary>
/// Callers must not present Undetermined as fine.
/// </summary>
public enum WidthCall
{
    /// 알릴 것이 없음 — 폭이 제대로이거나, 설계상 그 폭이거나, 판별할 수 없음
    Fine,
    /// GPU 로 보이는데 모자람. 시스템 요약 한 줄로만.
    Note,
    /// 원인을 가리지 못함 — 이상 없음으로는 말하지 않는다.
    Undetermined,
}

public static class PcieWidthPolicy
{
    /// <summary>
    /// 설계상 좁게 나온 제품. (표시 이름에 든 모델 토막, 폭, 설계 폭을 돌려줄지)
    /// 공백과 '-'를 없앤 양쪽에서 비교한다 — "RTX 5060"과 공백 없는 "RTX5060"을 같은 카드로 잡는다.
    /// </summary>
    private static readonly (string Contains, int Width, bool AndBelow)[] NarrowByDesign =
    {
        ("RTX 5060",  8, true),
        ("RTX 4060",  8, true),
        ("RTX 3050",  8, false),
        ("RX 9060",   8, true),
        ("RX 7600",   8, true),
        ("RX 6600",   8, true),
        ("RX 6650",   8, true),
        ("RX 6500",   4, true),
        ("RX 6400",   4, true),
        ("Arc B580",  8, true),
        ("Arc B570",  8, true),
        ("Arc A380",  8, true),
    };

    /// <summary>GPU 로 보이는 것. 이름 대조의 출발점. Intel 은 "VGA compatible" 뿐이라 이름으로 잡는다.</summary>
    public static bool IsGpu(string device)
    {
        string[] k = { "nvidia", "geforce", "radeon", "intel arc", "arc a", "arc b" };
        // HDMI audio functions on a GPU carry the GPU's name, so they are excluded first.
        if (device.Contains("Audio", StringComparison.OrdinalIgnoreCase)) return false;
        return k.Any(s => device.Contains(s, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>설계상 맞는 폭. 목록에 없으면 null.</summary>
    public static int? DesignedLanes(string? device)
    {
        if (string.IsNullOrWhiteSpace(device)) return null;
        var k = device.Replace(" ", "").Replace("-", "");
        foreach (var (name, want, andBelow) in NarrowByDesign)
            if (andBelow && k.Contains(name.Replace(" ", ""), StringComparison.OrdinalIgnoreCase))
                return want;
        return null;
    }

    /// <summary>설계상 좁게 나온 카드가 제 폭 이상으로 연결돼 있는가</summary>
    public static bool NarrowOnPurpose(string device, int? currentWidth)
    {
        // An unknown current width can never count as narrow on purpose.
        if (currentWidth is not int cw) return false;
        foreach (var (name, want, _) in NarrowByDesign)
        {
            var d = device.Replace(" ", "").Replace("-", "");
            var k = name.Replace(" ", "");
            // The link must be at least the designed width; an x8 card at x4 still counts as
            // degraded.
            if (d.Contains(k, StringComparison.OrdinalIgnoreCase) && cw >= want)
                return true;
        }
        return false;
    }

    /// <summary>
    /// 대상을 '하나 아래 층'으로 골라 준다.
    /// 같은 연결(LinkKey)에 잡힌 신고 중 GPU 로 보이는 것, 폭이 넓은 것, 이름 순으로 하나만 남긴다.
    /// </summary>
    public static IReadOnlyList<PcieLink> Dedupe(IEnumerable<PcieLink> links) =>
        links.GroupBy(l => l.LinkKey)
             .Select(g => g.OrderByDescending(l => IsGpu(l.Device))    // GPU 로 보이는 것 먼저
                           .ThenByDescending(l => l.CurrentWidth ?? 0) // 폭이 넓은 것 먼저
                           .ThenBy(l => l.Device, StringComparer.Ordinal)
                           .First())
             .ToList();

    /// <summary>
    /// 이 신고의 폭을 판정한다. 폭이 모자라고, 설계상 좁은 제품이 아니고,
    /// GPU 가 하나뿐이며, 최대의 1/4 이하로 떨어진 것만 Note 다.
    /// </summary>
    public static WidthCall Call(PcieLink link, int gpuCount)
    {
        if (!link.WidthDegraded) return WidthCall.Fine;
        if (NarrowOnPurpose(link.Device, link.CurrentWidth)) return WidthCall.Fine;
        // With two or more GPUs, each one at half width is the expected split.
        if (gpuCount >= 2) return WidthCall.Fine;          // 듀얼 GPU의 ×8 은 설계상 값
        int cw = link.CurrentWidth ?? 0, mw = link.MaxWidth ?? 0;
        // Only a drop to a quarter of the maximum or below is noted. Example: max 16 and current 4
        // gives 16, which is not greater than 16, so it is a Note; current 8 stays Fine. An
        // unknown current width is Fine.
        if (cw <= 0 || cw * 4 > mw) return WidthCall.Fine; // 최대의 1/4 보다 넓으면 조용히
        return WidthCall.Note;
    }

    /// <summary>이 기기의 전체 장치를 넘겨 판정한다. 대상을 먼저 고른 뒤 GPU 개수를 센다.</summary>
    public static WidthCall CallIn(IReadOnlyList<PcieLink>? all, PcieLink link)
    {
        // With no list to count from, one GPU is assumed, so the single-GPU rule applies.
        if (all == null || all.Count == 0) return Call(link, 1);
        var view = Dedupe(all);
        return Call(link, view.Count(l => IsGpu(l.Device)));
    }
}
