namespace TalveLor.Core.Persistence;

/// <summary>검사 단계 하나의 상태.</summary>
public enum StageStatus { Pending, Running, Passed, Failed, Skipped, Aborted }

/// <summary>시작할 때 이어 갈 검사가 있는지.</summary>
public enum ResumeKind { None, PlannedReboot }
