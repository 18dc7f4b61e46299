using System;
using System.Collections.Generic;

namespace TalveLor.Core;

/// <summary>
/// Everything a run needs, as one immutable value — operator mode plus every number the
/// runner reads. Tests construct them directly, and <see cref="From(GradeProfile,
/// RunMode)"/> is what derives one from a resolved grade.
/// </summary>
public sealed record RunOptions(
    RunMode Mode,
    CheckGrade Grade,
    TimeSpan CpuPerCore,
    int MemoryFloorMb,
    TimeSpan PreflightWindow,
    bool CpuPerCoreSequential = true,
    bool ComboPeak = false,
    bool ComboEquilibrium = true,
    bool HoldFullSoak = false,
    TimeSpan? ComboHoldTarget = null,
    TimeSpan? SoloHoldTarget = null,
    TimeSpan? GpuRenderPerLevel = null,
    bool SoloSoaks = false,
    bool SwingLoad = false,
    bool LowLoadJitter = false,
    IReadOnlyList<int>? Gpus = null,
    double? GpuMaxLevel = null,
    IReadOnlyList<double>? GpuLevels = null,
    int? VramBudgetMb = null,
    IReadOnlyList<int>? Disks = null,
    int Round = 1,
    bool MemoryWalkingOnes = true,
    double? MemorySecondsPerMb = null,
    IReadOnlyList<string>? Stages = null,
    FaultInjection Inject = FaultInjection.None)
{
    /// <summary>
    /// Maps a resolved <see cref="GradeProfile"/> onto runner options. Every option the
    /// grade does not carry keeps its default; Stages stays null.
    /// </summary>
    public static RunOptions From(GradeProfile grade, RunMode mode = RunMode.Factory) => new(
        mode,
        grade.Grade,
        grade.CpuPerCore,
        grade.MemoryFloorMb,
        grade.PreflightWindow,
        grade.CpuPerCoreSequential,
        grade.ComboPeak,
        grade.ComboEquilibrium,
        grade.HoldFullSoak,
        grade.ComboHoldTarget,
        grade.SoloHoldTarget,
        grade.GpuRenderPerLevel,
        grade.SoloSoaks,
        grade.SwingLoad,
        grade.LowLoadJitter,
        MemoryWalkingOnes: grade.MemoryWalkingOnes);
}
