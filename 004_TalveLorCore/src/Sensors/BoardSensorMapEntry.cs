/*
 * Immutable records for the map: one sensor's kind, raw name and role, and one board's entry.
 */
namespace TalveLor.Core.Sensors;

public sealed record BoardSensorEntry(SensorKind Kind, string Raw, SensorRole Role);

public sealed record BoardSensorMapEntry(string Board, string Chip, string Source, string Evidence,
  string AddedAt, IReadOnlyList<BoardSensorEntry> Sensors, string? NoVrm = null);
