namespace TalveLor.Core.Crash;

/// <summary>블루스크린 코드가 가리키는 원인 갈래.</summary>
public enum CrashCause { Unknown, Hardware, CpuOrOverclock, MemorySuspect, StorageSuspect, Software }
