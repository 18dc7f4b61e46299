namespace TalveLor.Core.Report;

/// <summary>One moment in the machine's temperature history. The key fields are still
/// Cpu/Gpu/Vrm; the new ones are only filled in for some sessions, so the rest default
/// to null. CpuW/GpuW carry the CPU and GPU power draw, CpuMhz and the per-core
/// spread show whether a package is flat or sitting hot and uneven, and Mem holds the
/// memory temperature where it was read.</summary>
public sealed record TempSample(
    DateTime At,
    float? Cpu,
    float? Gpu,
    float? Vrm,
    float? CpuW = null,
    float? GpuW = null,
    float? CpuMhz = null,
    float? Mem = null,
    float? GpuMem = null,
    float? CoreSpread = null,
    float? CpuCoreMax = null,
    // ── Cooling and spare sensors. All optional, like the fields above: a sample
    // may be missing any of these. ──
    float? CpuFan = null,
    float? Pump = null,
    float? GpuFan = null,
    float? GpuHot = null,
    float? GpuVrm = null,
    float? Chipset = null,
    float? ChipsetFan = null,
    float? IGpu = null)
{
    /// <summary>센서 한 번 읽은 값으로 만든 표본.</summary>
    public static TempSample Of(SafetyReadings r, DateTime at) => new(
        at, r.CpuTemp, r.GpuTemp, r.VrmTemp, r.CpuPower, r.GpuPower, r.CpuClockMhz, r.MemoryTemp, r.GpuMemoryTemp,
        r.CoreSpread, r.CoreTemps is { Count: > 0 } c ? c.Max() : null, r.CpuFanRpm, r.PumpRpm, r.GpuFanRpm,
        r.GpuHotspot, r.GpuVrmTemp, r.ChipsetTemp, r.ChipsetFanRpm, r.IGpuTemp);

    /// <summary>CPU and GPU draw added together, where both were read.</summary>
    public float? TotalW => CpuW is { } c && GpuW is { } g ? c + g : null;

    /// <summary>The CPU package draw on its own, for the sessions that reported it.</summary>
    public float? CpuOnlyW => CpuW;

    /// <summary>And the GPU board power on its own, where it was read.</summary>
    public float? GpuOnlyW => GpuW;
}
