namespace TalveLor.Core.Bench.Ray;

/// <summary>
/// Turns raw counts into rates and display text; a rate of null always means not measured.
/// </summary>
public static class RayBench
{
    /// <summary>광선 수/걸린 시간(초) → 초당 광선 수. 광선 수가 0 이하이거나 시간이 0 이하면 잴 수 없다(null).</summary>
    public static double? RaysPerSec(long rays, TimeSpan elapsed)
    {
        // Zero or negative rays or elapsed time yields null instead of dividing by zero or
        // reporting a negative rate.
        if (rays <= 0 || elapsed.TotalSeconds <= 0) return null;
        return rays / elapsed.TotalSeconds;
    }

    /// <summary>사람이 읽는 초당 광선 수. 1,000 미만은 광선/초, 1,000 이상은 K광선/초, 1,000,000 이상은 M광선/초로.</summary>
    public static string Human(double? raysPerSec)
    {
        // Null, zero and negative rates all show the same unmeasured text.
        if (raysPerSec is not > 0) return "측정 못 함";
        var v = raysPerSec.Value;
        // Example: 2,345,678 rays per second prints as "2.35 M광선/초" and 12,345 prints as "12.3
        // K광선/초".
        if (v >= 1_000_000) return $"{v / 1_000_000:0.00} M광선/초";
        if (v >= 1_000) return $"{v / 1_000:0.0} K광선/초";
        return $"{v:0} 광선/초";
    }

    /// <summary>실행할 스레드 수.</summary>
    public static int ThreadsFor(int logicalProcessors) => Math.Max(1, logicalProcessors);
}
