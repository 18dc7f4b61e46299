namespace TalveLor.Core;

/// <summary>A monitor mode from the monitor's own EDID (theoretical limit, not current OS mode).</summary>
public sealed record MonitorMode(int WidthPx, int HeightPx, double RefreshHz);

/// <summary>Monitor EDID record: name + list of video modes.</summary>
public sealed record MonitorEdid(
    string Instance,
    string? Maker,
    string? Model,
    int? Year,
    IReadOnlyList<MonitorMode> Modes)
{
    /// <summary>
    /// Null or empty parts are dropped, so a missing maker gives just the model with no leading
    /// space.
    /// </summary>
    public string Title => string.Join(" ", new[] { Maker, Model }.Where(x => x is { Length: > 0 }));
    public double? MaxHzAt(int w, int h)
    {
        // Both width and height must match exactly. Null means no listed mode has that size.
        var modes = Modes.Where(m => m.WidthPx == w && m.HeightPx == h).ToArray();
        return modes.Length == 0 ? null : modes.Max(m => m.RefreshHz);
    }
    /// <summary>Maximum refresh across all known modes.</summary>
    public double? BestHz => Modes.Count == 0 ? null : Modes.Max(m => m.RefreshHz);
    /// <summary>Native (max area) mode with highest supported refresh.</summary>
    public MonitorMode? Native => Modes.Count == 0
        ? null
        : Modes.OrderByDescending(m => (long)m.WidthPx * m.HeightPx).ThenByDescending(m => m.RefreshHz).First();
}
