namespace TalveLor.Core;

/// <summary>값이 비어 있을 때, 고장이 아니라 이 PC 의 구성 탓인 이유.</summary>
public static class MissingValueReason
{
    /// <summary>그래픽이 CPU 내장뿐인가(스캔이 그렇게 판정했을 때만).</summary>
    public static bool IsIntegratedGraphics(SystemSnapshot sys) => sys.GpuClass == GpuClass.Integrated;

    /// <summary>그래픽카드 온도·전력·팬이 비는 이유. 내장 그래픽이 아니면 null.</summary>
    public static string? Graphics(SystemSnapshot sys) => IsIntegratedGraphics(sys)
        ? "CPU 내장 그래픽입니다 — 그래픽카드 온도·전력·팬 값은 따로 없고 CPU 쪽에 포함됩니다."
        : null;

    /// <summary>램 온도가 비는 이유. DDR5 모듈이 있으면 null — 그 온도는 읽혀야 한다.</summary>
    public static string? MemoryTemp(SystemSnapshot sys)
        => sys.Memory.Any(m => m.SmbiosMemoryType == MemoryModule.SmbiosDdr5) ? null
            : "램 온도 센서는 DDR5 모듈에만 기본으로 있습니다 — 이 PC 의 램은 온도를 알려 주지 않을 수 있습니다.";
}
