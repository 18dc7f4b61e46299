using TalveLor.Core.Report;

namespace TalveLor.Core.Bench.GpuRay;

/// <summary>
/// Packaging what the GPU ray core measured, shaped like the processor core's.
/// </summary>
public static class GpuRaySubmit
{
    /// <summary>
    /// null when the score has nothing usable to package.
    /// </summary>
    public static BenchSnapshot? Snapshot(GpuRayScore score, GpuRayPlan plan,
        string cpu, string programVersion, string? measuredOn = null)
    {
        var metrics = GpuRayMetrics.Of(score);
        // An unusable score, or one without a positive rate, gives no metrics, so nothing is
        // packaged.
        if (metrics.Count == 0) return null;

        var snap = new BenchSnapshot
        {
            ConfigKey      = GpuRayStandings.ConfigKey(score.Adapter, plan, score.SceneVersion),
            Cpu            = cpu,
            Gpu            = score.Adapter,
            ProgramVersion = programVersion,
            MeasuredOn     = measuredOn ?? DateTime.Now.ToString("yyyy-MM-dd")
        };

        // Each metric carries its single rate as its one sample. Higher is better, and it is
        // marked comparable with other machines.
        foreach (var (key, v) in metrics)
            snap.Metrics.Add(new BenchMetric
            {
                Key = key, Label = "그래픽 레이트레이싱", Unit = "광선/초",
                Samples = { v },
                LowerIsBetter = false, Comparable = true
            });
        return snap;
    }
}
