namespace TalveLor.Core.Stutter;

/// <summary>끊김 때 디스크가 어떤 상태였는지.</summary>
public enum DiskVerdict { Unknown, Fine, SlowDevice, LongQueue, Contended, Capacity }

/// <summary>끊김 한 번의 원인.</summary>
public enum Cause { Unknown, Driver, Memory, Storage, OtherApp, SelfCpu }

/// <summary>부하 표본이 가리키는 병목.</summary>
public enum Bottleneck { Unknown, None, Cpu, Gpu, GpuAndCpu, Memory, Storage, ThermalPower }

/// <summary>화면을 그리는 프로그램의 종류.</summary>
public enum ProgramKind { Other, Game }
