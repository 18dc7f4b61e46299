using TalveLor.Core.Report;

namespace TalveLor.Core;

/// <summary>One run's raw outcome — no rating yet, just what the run produced. The
/// <see cref="MemoryModulePeaks"/> lane rides along for the Journey's per-stick view, never the verdict.</summary>
public sealed record RunOutcome(bool Completed, bool LoadWasRun, string Summary,
    IReadOnlyList<string> Findings, IReadOnlyList<TempSample> Temps, IReadOnlyList<string> Unmeasured,
    IReadOnlyList<string>? SkippedCore = null, IReadOnlyList<string>? Observations = null,
    IReadOnlyList<string>? SensorFlakes = null, IReadOnlyList<string>? EnvironmentNotes = null,
    IReadOnlyList<(string Label, float DeltaC)>? MemoryModulePeaks = null)
{
    /// <summary>Derived here rather than when counting — so an imported report can never
    /// rank differently than one this app just produced.</summary>
    public Verdict Verdict =>
        Findings.Count > 0 ? (Completed ? Verdict.Failed : Verdict.Aborted) :
        !Completed ? Verdict.Aborted :
        LoadWasRun && (SkippedCore?.Count ?? 0) == 0 && (Observations?.Count ?? 0) == 0 ? Verdict.Passed :
        Verdict.Conditional;
}
