using System.Collections.Concurrent;
using System.Globalization;

namespace TalveLor.Core.Safety;

/// <summary>Tracks observed MIN/MAX values for unnamed voltage-rail channels while active.
/// A passive recorder: channels are fed in by the caller between Begin and End.</summary>
public sealed class RailSwingTracker
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (float Min, float Max)> _stats = new();
    private bool _active;

    /// <summary>
    /// Begin discards the previous run's min/max values, so each run starts fresh.
    /// </summary>
    public void Begin() { lock (_gate) { _active = true; _stats.Clear(); } }
    public void End() { lock (_gate) { _active = false; } }

    public void Observe(IEnumerable<(string Identifier, float Value)> channels)
    {
        lock (_gate)
        {
            // Readings fed in outside Begin…End are dropped.
            if (!_active) return;
            foreach (var (ident, v) in channels)
            {
                // Named rails and readings that are non-positive or non-finite never enter the
                // stats. A floor reading therefore cannot drag a channel's minimum to zero.
                if (ident is null || !RailNaming.LooksUnnamed(ident) || !float.IsFinite(v) || v <= 0f) continue;
                _stats[ident] = _stats.TryGetValue(ident, out var cur)
                    ? (Math.Min(cur.Min, v), Math.Max(cur.Max, v))
                    : (v, v);
            }
        }
    }

    /// <summary>Compact "이름 최소~최대 (변동%)" line, ordered by channel identifier.
    /// Null when nothing observed.</summary>
    public string? Hint(int maxChannels = 16)
    {
        lock (_gate)
        {
            if (_stats.Count == 0) return null;
            // Ordinal ordering makes the line stable between runs. Channels beyond maxChannels are
            // left out of the line, though still tracked.
            var parts = _stats.OrderBy(kv => kv.Key, StringComparer.Ordinal).Take(maxChannels)
                .Select(kv =>
                {
                    var (mn, mx) = kv.Value;
                    // The swing is taken relative to the maximum. For example, min 11.8 and max
                    // 12.2 give (12.2 - 11.8) / 12.2 * 100 ≈ 3.3 %.
                    float swing = mx == 0f ? 0f : (mx - mn) / mx * 100f;
                    return $"{kv.Key} {mn.ToString("0.000", CultureInfo.InvariantCulture)}" +
                           $"~{mx.ToString("0.000", CultureInfo.InvariantCulture)}" +
                           $" ({swing.ToString("0.0", CultureInfo.InvariantCulture)}%)";
                }).ToList();
            return string.Join(" · ", parts);
        }
    }
}

/// <summary>Process-wide handle for the rail swing tracker.</summary>
public static class RailSwing
{
    /// <summary>
    /// A single tracker shared by the whole process. Calling Begin from anywhere resets it for
    /// every caller.
    /// </summary>
    public static RailSwingTracker Current { get; } = new();
}
