namespace TalveLor.Core.Power;

/// <summary>
/// Something that keeps the PC awake: what kind it is, and who holds it.
/// </summary>
public sealed record SleepBlocker(string Kind, string Who);
