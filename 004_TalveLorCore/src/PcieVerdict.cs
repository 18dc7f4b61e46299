namespace TalveLor.Core;

public static class PcieVerdict
{
    /// <summary>
    /// Returns the generation the GPU link is running at, used as the board's baseline; null when
    /// no GPU name is given, no matching link reports a positive speed, or the match runs at Gen1/2
    /// while supporting Gen3+.
    /// </summary>
    private static int? PlatformGen(IReadOnlyList<PcieLink> links, string? gpuName)
    {
        if (string.IsNullOrWhiteSpace(gpuName)) return null;

        // Matching goes both ways because either name may be the shorter one; the first link that
        // matches wins.
        foreach (var l in links)
            if (l.CurrentSpeedGen is > 0 &&
                (l.Device.Contains(gpuName, StringComparison.OrdinalIgnoreCase) ||
                 gpuName.Contains(l.Device, StringComparison.OrdinalIgnoreCase)))
                return l.CurrentSpeedGen is <= 2 && l.MaxSpeedGen is >= 3 ? null : l.CurrentSpeedGen;

        return null;
    }
    public static IReadOnlyList<PcieFinding> Judge(IReadOnlyList<PcieLink> links, string? gpuName = null)
    {
        var result = new List<PcieFinding>();
        if (links == null || links.Count == 0) return result;

        // Only the deduplicated view is judged, so one physical link yields at most one finding.
        var view = PcieWidthPolicy.Dedupe(links);          // ← 한 층 아래만 고른다
        int? platform = PlatformGen(view, gpuName);

        foreach (var l in view)
        {
            // The width check gets the full list, not the view, because CallIn deduplicates and
            // counts GPUs itself.
            if (PcieWidthPolicy.CallIn(links, l) == WidthCall.Note)
            {
                result.Add(new PcieFinding(l.Device, PcieIssue.WidthNarrow,
                    $"지금 {l.CurrentWidth}레인으로 연결돼 있습니다(신고된 최대는 {l.MaxWidth}레인). " +
                    "카드가 원래 좁게 나온 제품이면 정상이지만, 덜 꽂혔거나 슬롯·라이저가 부실할 때도 같은 모습이 됩니다 — 한 번 확인해 보세요."));
                // A width note takes the place of any speed finding for the same link.
                continue;
            }
            // Flags only when the platform runs faster than this link and the faster of the two
            // limits still beats it. Example: cur 3, devMax 4, plat 4 gives min 4 > 3, so it is
            // flagged; with devMax 3 it is not.
            if (l.SpeedBelowMax && platform is int plat
                && l.CurrentSpeedGen is int cur && l.MaxSpeedGen is int devMax
                && plat > cur && Math.Min(devMax, plat) > cur)
                result.Add(new PcieFinding(l.Device, PcieIssue.SpeedDegradedBySlot,
                    $"Gen{cur} 로 연결됨 (이 장치는 Gen{devMax} 까지 되고, " +
                    $"이 PC 의 그래픽카드는 Gen{plat} 로 돌고 있습니다). " +
                    "메인보드에서 더 빠른 슬롯으로 옮기면 속도가 올라갑니다."));
        }
        return result;
    }

    /// <summary>연결 속도 판정의 '상태'.</summary>
    public enum SpeedState
    {
        /// <summary>모든 장치가 제 세대로 동작하거나, 확인을 마침</summary>
        Ok,
        /// <summary>이 PC의 그래픽카드도 같은 세대로 동작 — 보드의 한계이지 부품 문제가 아니다</summary>
        BoardLimit,
        /// <summary>이 기기가 연결 정보를 보고하지 않음</summary>
        NotMeasured,
        /// <summary>일부가 모자라는데 기준이 없어 원인을 가를 수 없음</summary>
        Undetermined,
    }

    /// <summary>
    /// CanSayOk treats BoardLimit as fine, because the slowdown matches what the board gives the
    /// GPU.
    /// </summary>
    public sealed record SpeedJudgement(SpeedState State, string Why)
    {
        /// <summary>"모두 제 세대로 동작합니다"를 말해도 되는가.</summary>
        public bool CanSayOk => State is SpeedState.Ok or SpeedState.BoardLimit;
        public bool IsUnmeasured => State == SpeedState.NotMeasured;
    }

    /// <summary>
    /// 연결 속도 판정.
    /// 연결 정보가 없으면 "이상 없음"이 아니라 NotMeasured 로 돌려준다.
    /// </summary>
    public static SpeedJudgement JudgeSpeed(IReadOnlyList<PcieLink> links, string? gpuName = null)
    {
        // No links means not measured; it must never read as Ok.
        if (links == null || links.Count == 0)
            return new(SpeedState.NotMeasured, "이 PC 는 PCIe 연결 정보를 제공하는 장치가 없어 연결 속도를 확인하지 못했습니다");

        var view = PcieWidthPolicy.Dedupe(links);      // ← 한 층 아래만 고른다
        var slow = view.Where(l => l.SpeedBelowMax).ToList();
        if (slow.Count == 0)
            return new(SpeedState.Ok, "모든 장치가 제 세대로 연결돼 있습니다");

        int? platform = PlatformGen(view, gpuName);
        // Without a GPU baseline, slow links cannot be put down to either the board or the slot.
        if (platform is not int max)
            return new(SpeedState.Undetermined,
                "일부 장치가 최대보다 낮은 세대로 연결돼 있으나, 기준이 되는 그래픽카드가 절전 상태이거나 " +
                "연결 정보를 제공하지 않아 원인(메인보드 한계 / 슬롯 배치)을 가리지 못했습니다");

        // Every slow link already runs at or above the GPU's generation, so the board is the
        // limit. A null current generation compares false and falls through to Ok.
        if (slow.All(l => l.CurrentSpeedGen >= max))
            return new(SpeedState.BoardLimit,
                $"이 PC 는 그래픽카드가 Gen{max} 로 동작합니다 — " +
                "메인보드가 지원하는 세대이며 부품 문제가 아닙니다");

        // Some links run below the platform; Judge reports those one by one, so the summary stays
        // Ok.
        return new(SpeedState.Ok, "연결 속도를 확인했습니다");
    }

    /// <summary>
    /// 이유 문자열 버전. Ok 이면 null, 아니면 그 이유를 돌려준다 —
    /// null 을 이상 없음으로 오해하기 쉬우므로 새 호출처는 JudgeSpeed 를 쓴다.
    /// </summary>
    [Obsolete("JudgeSpeed 를 쓸 것 — 이 함수는 못 본 것과 이상 없는 것을 구분하지 못한다")]
    public static string? WhyNotJudged(IReadOnlyList<PcieLink> links, string? gpuName = null)
    {
        var j = JudgeSpeed(links, gpuName);
        // Any state other than Ok, including BoardLimit, returns its reason string.
        return j.State == SpeedState.Ok ? null : j.Why;
    }
}
