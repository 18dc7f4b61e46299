/*
 * An immutable record that pairs CPU information with optional memory, power, cooling, board,
 * thermal and run-condition details; every field except Cpu defaults to null or false.
 */
namespace TalveLor.Core.Bench.Ranking;

public sealed record CpuContext(
    CpuInfo Cpu,
    int? MemoryModules = null,
    uint? MemoryClockMhz = null,
    double? MemoryGb = null,
    string? PowerPlan = null,
    string? Cooler = null,
    double? AmbientC = null,
    string? BiosVersion = null,
    string? Board = null,
    double? PeakTempC = null,
    double? PeakPackageW = null,
    float? Tjmax = null,
    bool ThrottledDuringRun = false,
    int? BackgroundProcesses = null,
    bool? OnBattery = null);
