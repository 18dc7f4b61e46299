/*
 * Turns a ray score into a benchmark snapshot keyed by CPU, scene version and plan, with one
 * higher-is-better metric per entry from RayMetrics.Of, or null when there is none.
 */
namespace TalveLor.Core.Bench.Ray;

public static class RaySubmit
{
    public static BenchSnapshot? Snapshot(RayScore score, RayPlan plan, string cpu,
        string programVersion, string? measuredOn = null)
    {
        var ms = RayMetrics.Of(score);
        if (ms.Count == 0) return null;
        var snap = new BenchSnapshot
        {
            ConfigKey = RayStandings.ConfigKey(cpu, plan, score.SceneVersion),
            Cpu = cpu,
            ProgramVersion = programVersion,
            MeasuredOn = measuredOn ?? DateTime.Now.ToString("yyyy-MM-dd"),
        };
        foreach (var (k, v) in ms)
            snap.Metrics.Add(new BenchMetric
            {
                Key = k,
                Label = k == "ray.single" ? "한 코어 레이트레이싱" : "전체 코어 레이트레이싱",
                Unit = "광선/초",
                Samples = { v },
                LowerIsBetter = false,
                Comparable = true,
            });
        return snap;
    }
}
