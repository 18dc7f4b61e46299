/*
 * Holds one timestamped reading from a hardware sensor, derives its display unit from the sensor
 * kind, and treats a null value as an unavailable sensor.
 */
namespace TalveLor.Core;

/// <summary>A single sensor reading (temperature/load/power/fan/freq/timing/data).</summary>
public sealed record SensorReading(
    string Hardware,
    HardwareKind HardwareKind,
    string Name,
    SensorKind Kind,
    float? Value,
    DateTime At,
    string? RawName = null)
{
    /// <summary>
    /// Any kind not listed here yields an empty unit string.
    /// </summary>
    public string Unit => Kind switch
    {
        SensorKind.Temperature => "°C",
        SensorKind.Voltage => "V",
        SensorKind.Power => "W",
        SensorKind.Fan => "RPM",
        SensorKind.Clock => "MHz",
        SensorKind.Load => "%",
        SensorKind.Level => "%",
        SensorKind.Timing => "ns",
        SensorKind.Data => "GB",
        _ => ""
    };

    public bool IsUnavailable => Value is null;
}
