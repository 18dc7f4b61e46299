using System.Text.RegularExpressions;
using TalveLor.Core.Bench.Ray;

namespace TalveLor.Core.Bench.GpuRay;

/// <summary>
/// Where a GPU ray score stands against the expectation for its configuration, and the key
/// that configuration is filed under.
/// </summary>
public static class GpuRayStandings
{
    public static RayStanding Of(BaselineExpectation expectation, double? mine)
        => RayStandings.Of(expectation, mine);

    /// <summary>
    /// For a chip named "X GPU" with version 3 and a 1920×1080 plan at 4 samples, the key is "X
    /// GPU|gray3|1920x1080s4". Any change to the name, scene version or plan files the result
    /// apart.
    /// </summary>
    public static string ConfigKey(string gpu, GpuRayPlan plan, int sceneVersion)
        => $"{Norm(gpu)}|gray{sceneVersion}|{PlanTag(plan)}";

    /// <summary>Case and spacing are not a different chip; a trademark symbol is not a different card.</summary>
    public static string Norm(string gpu)
    {
        // A blank adapter name gives an empty name part, so all such adapters share one key
        // prefix.
        if (string.IsNullOrWhiteSpace(gpu)) return "";
        // Trademark marks are removed in both their text and symbol forms. The text forms are
        // matched ignoring case.
        var s = gpu.Replace("(R)", "", StringComparison.OrdinalIgnoreCase)
                   .Replace("(TM)", "", StringComparison.OrdinalIgnoreCase)
                   .Replace("®", "", StringComparison.Ordinal)
                   .Replace("™", "", StringComparison.Ordinal);
        // Spacing left by the removals is collapsed and trimmed. For example, "A  (TM)  B" becomes
        // "A B".
        return Regex.Replace(s, @"\s+", " ").Trim();
    }

    /// <summary>The plan's shape, for the config key — a larger image or more samples is a
    /// different measurement.</summary>
    public static string PlanTag(GpuRayPlan p) => $"{p.Width}x{p.Height}s{p.Samples}";
}
