namespace TalveLor.Core.Bench.Ray;

/// <summary>점수를 내지 않은 까닭.</summary>
public enum RayInvalid { None, Throttled, Cancelled, TimedOut, Blind, OnBattery, Speed }

/// <summary>회차 점수가 자리 잡았는지.</summary>
public enum ScoreRest { TooFew, TooNoisy, Rising, Falling, Rested }
