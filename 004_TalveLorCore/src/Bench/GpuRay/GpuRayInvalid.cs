namespace TalveLor.Core.Bench.GpuRay;

/// <summary>그래픽 점수를 내지 않은 까닭.</summary>
public enum GpuRayInvalid { None, Unavailable, Error, WrongImage, Throttled, Sustained, Cancelled, Blind, OnBattery }
