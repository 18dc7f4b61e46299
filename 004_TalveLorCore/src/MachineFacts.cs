namespace TalveLor.Core;

/// <summary>
/// 소요 시간 추정에 쓰는 이 PC 의 규모 — 코어 수, 메모리 검사량, 그래픽 부하 여부, VRAM 검사량.
/// </summary>
public sealed record MachineFacts(int PhysicalCores, int MemoryTestMb, bool HasGpuLoad, int VramTestMb)
{
    /// <summary>스캔 전 — 등급이 정한 양과 .NET 이 아는 프로세서 수로 어림한다.</summary>
    public static MachineFacts Unknown(GradeProfile grade)
        => new(Environment.ProcessorCount, grade.MemoryFloorMb, true, 0);

    /// <summary>스캔한 PC 로 — 메모리는 등급의 최소 검사량을 설치량 안에서, VRAM 은 주 그래픽카드만큼.</summary>
    public static MachineFacts Probe(GradeProfile grade, SystemSnapshot sys)
    {
        var installedMb = (int)(sys.Memory.Sum(m => (double)m.CapacityBytes) / (1024 * 1024));
        return new(
            sys.Cpu.PhysicalCores > 0 ? sys.Cpu.PhysicalCores : Environment.ProcessorCount,
            installedMb > 0 ? Math.Min(grade.MemoryFloorMb, installedMb) : grade.MemoryFloorMb,
            sys.Gpus.Count > 0,
            (int)((sys.PrimaryGpu?.VramBytes ?? 0) / (1024 * 1024)));
    }
}
