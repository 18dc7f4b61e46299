namespace TalveLor.Core.Stutter;

/// <summary>끊긴 프레임 하나. AtMs 는 끊김이 끝난 시각, LenMs 는 그 프레임 간격.</summary>
public readonly record struct Hitch(int Pid, string Proc, double AtMs, double LenMs);

/// <summary>끊김 하나에 대한 원인 한 표. Weight 는 그 원인이 차지한 시간(ms) 또는 건수.</summary>
public readonly record struct CauseVote(Cause Cause, string Detail, double Weight);

/// <summary>한 프로그램의 끊김 판정: 본 프레임 수, 끊김 수, 원인과 그 대상, 저장장치 판정.</summary>
public sealed record StutterVerdict(int Frames, int Hitches, Cause Cause, string Detail, DiskVerdict Disk);
