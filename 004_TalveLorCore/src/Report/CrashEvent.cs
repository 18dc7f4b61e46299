namespace TalveLor.Core.Report;

public sealed record CrashEvent(DateTime At, string Kind, string Detail);
