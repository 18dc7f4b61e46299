/*
 * Holds one disk's model and health readings, and derives two threshold flags from them: faulty,
 * and needing attention.
 */
namespace TalveLor.Core;

/// <summary>디스크 건강 상태.</summary>
public sealed record DiskHealth(
    string Model,
    DiskHealthState Health,
    ushort? OperationalStatus,
    bool? PredictFailure,
    float? TemperatureC,
    float? UsedPercent,
    float? SpareRemainPercent)
{
    /// <summary>
    /// A null reading never matches the pattern tests, so missing spare data alone never marks a
    /// disk faulty.
    /// </summary>
    public bool IsFaulty => Health == DiskHealthState.Unhealthy || PredictFailure == true
        || SpareRemainPercent is < 10;
    /// <summary>
    /// This does not exclude faulty disks: spare 9% sets both flags.
    /// </summary>
    public bool NeedsAttention => Health == DiskHealthState.Warning
        || UsedPercent is >= 80 || SpareRemainPercent is < 30;
}
