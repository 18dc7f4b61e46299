namespace TalveLor.Core.Stutter;

/// <summary>
/// 끊김이 일어난 순간의 부하 스냅숏: GPU·CPU(전체·최대 코어)·RAM·디스크 부하와
/// 열·전력 스로틀 여부. 읽지 못한 값은 null.
/// </summary>
public readonly record struct LoadSnapshot(
    double? GpuLoad,
    double? CpuLoadTotal,
    double? CpuLoadMax,
    double? RamLoad,
    double? DiskLoad,
    bool? ThrottleThermal,
    bool? ThrottlePower);
