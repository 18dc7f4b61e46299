using System.Text.Json.Serialization;

namespace TalveLor.Core.Bench.Ray;

/// <summary>
/// One ray measurement, as it is submitted.
///
/// <para>
/// Which chip, the two scores, and the peak heat and power the run reached.
/// </para>
/// </summary>
public sealed class RayRecord
{
    /// <summary>The scene version the numbers are from.</summary>
    [JsonPropertyName("scene")] public int SceneVersion { get; set; }
    /// <summary>The picture size and sample count the numbers were measured at.</summary>
    [JsonPropertyName("plan")] public string Plan { get; set; } = "";
    /// <summary>
    /// Free text copied as given by the caller; nothing here checks or trims it.
    /// </summary>
    [JsonPropertyName("app")] public string AppVersion { get; set; } = "";
    [JsonPropertyName("cpu")] public string Cpu { get; set; } = "";
    [JsonPropertyName("cores")] public int Cores { get; set; }
    [JsonPropertyName("threads")] public int Threads { get; set; }
    [JsonPropertyName("board")] public string Board { get; set; } = "";
    [JsonPropertyName("ramGb")] public double RamGb { get; set; }
    /// <summary>
    /// Single is rays per second on one thread, and Multi is rays per second on Threads workers.
    /// </summary>
    [JsonPropertyName("single")] public double Single { get; set; }
    [JsonPropertyName("multi")] public double Multi { get; set; }
    /// <summary>The peak temperature and power during the run.</summary>
    [JsonPropertyName("cpuC")] public double? CpuPeakC { get; set; }
    [JsonPropertyName("cpuW")] public double? CpuPeakW { get; set; }
    /// <summary>
    /// Round-trip "o" text of the run time, which is UtcNow when no time is passed in.
    /// </summary>
    [JsonPropertyName("at")] public string At { get; set; } = "";
    [JsonPropertyName("install")] public string InstallId { get; set; } = "";

    /// <summary>
    /// From a finished ray run — or null when the score is not usable.
    /// </summary>
    public static RayRecord? From(RayScore score, RayPlan plan, string appVersion, string cpu, int cores,
        string board, double ramGb, string installId,
        double? cpuPeakC = null, double? cpuPeakW = null, DateTime? at = null)
    {
        // An unusable score has null rates, and the forced reads of both rates below would throw
        // on it.
        if (!score.Usable) return null;
        return new RayRecord
        {
            SceneVersion = score.SceneVersion,
            Plan = PlanTag(plan),
            AppVersion = appVersion, Cpu = cpu, Cores = cores,
            Threads = score.Threads, Single = score.SingleRaysPerSec!.Value, Multi = score.MultiRaysPerSec!.Value,
            CpuPeakC = cpuPeakC, CpuPeakW = cpuPeakW,
            Board = board, RamGb = ramGb,
            At = (at ?? DateTime.UtcNow).ToString("o"),
            InstallId = installId,
        };
    }

    /// <summary>Size and samples — what decides whether two ray numbers rank the same picture.</summary>
    public static string PlanTag(RayPlan p) => $"{p.Width}x{p.Height}s{p.MultiSamples}";
}
