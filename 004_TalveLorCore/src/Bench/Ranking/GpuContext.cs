#nullable enable

namespace TalveLor.Core.Bench.Ranking
{
    /// <summary>
    /// 나눠 담기에 쓰는 맥락.
    /// </summary>
    public sealed record GpuContext(
        GpuInfo Gpu,
        PcieLink? Link = null,
        bool? ResizableBar = null,
        bool? IsLaptop = null,
        double? PeakTempC = null,
        double? PeakPowerW = null,
        double? PeakClockMhz = null,
        string? PowerPlan = null,
        bool ThrottledDuringRun = false,
        bool? OnBattery = null,
        bool? SharedWithDisplay = null,
        string? Board = null,
        string? BiosVersion = null);
}
