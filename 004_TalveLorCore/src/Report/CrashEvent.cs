namespace TalveLor.Core.Report;

/// <summary>윈도우가 남긴 비정상 종료·절전 실패 기록 한 건 — 성적서 「지난 30일 기록」의 한 줄.</summary>
public sealed record CrashEvent(DateTime At, string Kind, string Detail);
