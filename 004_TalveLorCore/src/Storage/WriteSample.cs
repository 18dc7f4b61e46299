namespace TalveLor.Core.Storage;

/// <summary>
/// One point on the write curve: when it was taken, the throughput since the
/// previous point, the drive temperature if it could be read, and the total written so far.
/// </summary>
public sealed record WriteSample(double AtSecond, double Mbps, float? TemperatureC, long CumulativeMb = 0);
