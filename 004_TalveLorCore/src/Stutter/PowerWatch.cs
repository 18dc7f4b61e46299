using System.Management;

namespace TalveLor.Core.Stutter;

/// <summary>전원 상태. Known 이 거짓이면 배터리 여부를 모른다.</summary>
public sealed record PowerState(bool Known, bool OnBattery, bool PowerSaver);

/// <summary>지금 배터리로 도는지, 윈도우 전원 계획이 「절전」인지.</summary>
public static class PowerWatch
{
    /// <summary>Windows' built-in Power saver plan.</summary>
    private const string SaverPlan = "{a1841308-3803-4b36-b4b8-c8d95dec5b43}";

    public static PowerState Read()
    {
        var battery = WallPower.OnBattery();
        return new PowerState(battery is not null, battery == true, SaverActive());
    }

    /// <summary>읽지 못하면 거짓 — 절전 안내를 달지 않을 뿐이다.</summary>
    private static bool SaverActive()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var s = new ManagementObjectSearcher(@"root\cimv2\power",
                "SELECT InstanceID FROM Win32_PowerPlan WHERE IsActive = TRUE");
            return s.Get().Cast<ManagementObject>().Any(mo =>
            {
                using (mo) return (mo["InstanceID"] as string ?? "").EndsWith(SaverPlan, StringComparison.OrdinalIgnoreCase);
            });
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException
                                     or System.Runtime.InteropServices.COMException)
        {
            return false;
        }
    }
}
