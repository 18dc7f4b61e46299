/*
 * Holds one decoded or averaged meter sample: named per-channel readings, summary powers in watts,
 * temperatures in °C and HPWR wire totals. Every property is required, so a reading is always
 * fully populated.
 */
namespace TalveLor.Core.Power.Pmd;

public sealed record PmdReading
{
    public required IReadOnlyList<PmdChannel> Channels { get; init; }
    public required double EpsWatts { get; init; }
    public required double PcieWatts { get; init; }
    public required double BoardWatts { get; init; }
    public required double TotalWatts { get; init; }
    public required double ChipTempC { get; init; }
    public required double? Ts1C { get; init; }
    public required double? Ts2C { get; init; }
    public required double HpwrWatts { get; init; }
    public required double HpwrMaxWireWatts { get; init; }
    /// <summary>HPWR 와이어 사이의 W 차이.</summary>
    public required double HpwrSpreadWatts { get; init; }
    public required bool AnyOverCurrent { get; init; }
}

/// <summary>
/// Being a value type, the parser's with-expression makes a changed copy.
/// </summary>
public readonly record struct PmdChannel(
    string Name,
    double Volts,
    double Amps,
    double Watts,
    bool OverCurrent);
