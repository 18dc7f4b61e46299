namespace TalveLor.Core.Safety;

/// <summary>부하 전 대기 온도의 판정.</summary>
public enum IdleVerdict { Fine, Warn, Block }

/// <summary>메인보드 전원 레일.</summary>
public enum RailKind { V3P3, V5, V12 }
