namespace TalveLor.Core.Safety;

/// <summary>부하 전 대기 온도의 판정.</summary>
public enum IdleVerdict { Fine, Warn, Block }

/// <summary>메인보드 전원 레일.</summary>
public enum RailKind { V3P3, V5, V12 }

/// <summary>이름 없는 전압 채널 중 값으로 고른 레일 — 그 값과 센서 이름.</summary>
public sealed record RailGuess(float Value, string SensorName);
