using TalveLor.Core.Report;

namespace TalveLor.Core.Bench.GpuRay;

/// <summary>
/// Reading the score as what it measures: a GPU ray-tracing rate, not another kind of
/// processor number.
/// </summary>
public static class GpuRayMetrics
{
    /// <summary>
    /// The key of the metric this core publishes.
    /// </summary>
    public const string Ray = "gpu.ray";

    /// <summary>
    /// The metrics of a score — none when the score is not usable.
    /// </summary>
    public static IReadOnlyList<(string Key, double Value)> Of(GpuRayScore score)
        => !score.Usable
            ? Array.Empty<(string, double)>()
            : new[] { (Ray, score.RaysPerSec!.Value) };
}
