using System.Runtime.InteropServices;

namespace TalveLor.Core.Power;

/// <summary>
/// 이 PC 가 내주는 절전 상태. null 은 확인하지 못함. ModernStandby 면 S0 저전력 유휴라 명령으로 재울 수 없다.
/// </summary>
public sealed record PowerCapabilities(bool ModernStandby, bool? CanSuspend, bool? CanHibernate, string? Reason);

/// <summary>전원 기능 읽기 (GetPwrCapabilities — 이것을 답하는 WMI 클래스는 없다).</summary>
public static class PowerCapabilityProbe
{
    // Byte offsets in SYSTEM_POWER_CAPABILITIES (all BOOLEAN).
    private const int S1 = 3, S2 = 4, S3 = 5, S4 = 6, HiberFilePresent = 8, AoAc = 20;

    [DllImport("powrprof.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetPwrCapabilities([Out] byte[] capabilities);

    public static PowerCapabilities Read()
    {
        if (!OperatingSystem.IsWindows())
            return new(false, null, null, "윈도우가 아니라 확인하지 못했습니다");
        // The structure is 76 bytes; the buffer leaves room to spare.
        var caps = new byte[128];
        if (!GetPwrCapabilities(caps))
            return new(false, null, null, "전원 기능을 읽지 못했습니다");
        bool modern = caps[AoAc] != 0;
        bool suspend = caps[S1] != 0 || caps[S2] != 0 || caps[S3] != 0 || modern;
        bool hibernate = caps[S4] != 0 && caps[HiberFilePresent] != 0;
        return new(modern, suspend, hibernate, suspend ? null
            : "펌웨어나 드라이버가 절전 상태(S1~S3)를 내주지 않습니다 — 그래픽 드라이버가 없거나 BIOS 에서 꺼져 있을 수 있습니다");
    }
}
