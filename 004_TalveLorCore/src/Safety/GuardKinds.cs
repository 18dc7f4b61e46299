/*
 * Holds guard limits, the breaches recorded against them and the resulting verdict; a limit can
 * only be lowered, and loading may continue unless the verdict is Aborted.
 */
using System.Collections.Concurrent;

namespace TalveLor.Core.Safety;

public sealed record GuardLimit(string Name, float Limit, bool Required = true)
{
    public GuardLimit Tightened(float by) => this with { Limit = Limit - by };   // no API to loosen
}

public sealed record GuardBreach(string Name, float Value, float Limit, DateTime At)
{
    public float Over => Value - Limit;
}

/// <summary>
/// Normal and Reduced have the same values as Clear and Warning, so comparisons cannot tell them
/// apart.
/// </summary>
public enum GuardState { Clear, Normal = Clear, Warning, Reduced = Warning, Aborted }

public sealed record GuardVerdict(GuardState State, IReadOnlyList<GuardBreach> Breaches, string? Reason)
{
    public bool CanContinueLoading => State != GuardState.Aborted;
}
