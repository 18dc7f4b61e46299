namespace TalveLor.Core;

/// <summary>
/// PCIe 장치 하나가 신고한 연결 — 지금의 세대·폭과 최대 세대·폭. 모르는 값은 null.
/// </summary>
/// <param name="LinkKey">같은 물리 연결을 가리키는 열쇠 — 한 카드의 여러 기능(그래픽·HDMI 오디오)이 같은 값을 갖는다.</param>
/// <param name="IsPrimaryFunction">장치의 첫 기능(function 0)인가.</param>
public sealed record PcieLink(
    string Device, string InstanceId, string LinkKey, bool IsPrimaryFunction,
    int? CurrentSpeedGen, int? MaxSpeedGen, int? CurrentWidth, int? MaxWidth)
{
    /// <summary>최대보다 낮은 세대로 연결됨. 어느 한쪽을 모르면 false.</summary>
    public bool SpeedBelowMax => CurrentSpeedGen < MaxSpeedGen;

    /// <summary>최대보다 좁은 폭으로 연결됨. 어느 한쪽을 모르면 false.</summary>
    public bool WidthDegraded => CurrentWidth < MaxWidth;

    /// <summary>예: "Gen4 x8 (최대 Gen4 x16)". 최대와 같으면 지금 값만.</summary>
    public string Describe()
    {
        var now = $"Gen{CurrentSpeedGen?.ToString() ?? "?"} x{CurrentWidth?.ToString() ?? "?"}";
        var max = $"Gen{MaxSpeedGen?.ToString() ?? "?"} x{MaxWidth?.ToString() ?? "?"}";
        return now == max ? now : $"{now} (최대 {max})";
    }
}

/// <summary>PCIe 연결 소견의 종류.</summary>
public enum PcieIssue
{
    /// <summary>신고된 최대보다 훨씬 좁게 연결됨</summary>
    WidthNarrow,
    /// <summary>더 빠른 슬롯이 있는데 느린 슬롯에 꽂힘</summary>
    SpeedDegradedBySlot,
}

/// <summary>PCIe 연결 소견 한 건.</summary>
public sealed record PcieFinding(string Device, PcieIssue Issue, string Detail);
