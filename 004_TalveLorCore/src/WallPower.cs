using System.Management;

namespace TalveLor.Core;

/// <summary>
/// 배터리가 있는지, 지금 배터리로 도는지. 읽지 못하면 null 이다.
/// 윈도우는 <c>Win32_Battery</c>, 리눅스는 <c>/sys/class/power_supply</c> 에서 읽는다.
/// </summary>
public static class WallPower
{
    public static bool? HasBattery() => Read()?.Has;

    /// <summary>배터리가 없으면 벽 전원으로 도는 것이라 false 다.</summary>
    public static bool? OnBattery() => Read()?.Discharging;

    private static (bool Has, bool Discharging)? Read()
    {
        bool has = false, discharging = false;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var s = new ManagementObjectSearcher("SELECT BatteryStatus FROM Win32_Battery");
                foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
                using (mo)
                {
                    has = true;
                    // 1 = discharging (2 = on AC); Low and Critical are discharging states too.
                    if (mo["BatteryStatus"] is ushort st && st is 1 or 4 or 5) discharging = true;
                }
                return (has, discharging);
            }
            catch (Exception e) when (e is ManagementException or UnauthorizedAccessException
                                         or System.Runtime.InteropServices.COMException)
            {
                return null;
            }
        }
        const string dir = "/sys/class/power_supply";
        if (!OperatingSystem.IsLinux() || !Directory.Exists(dir)) return null;
        try
        {
            foreach (var p in Directory.GetDirectories(dir))
            {
                // Scope "Device" marks the battery of a mouse or headset, not of this machine.
                if (Text(p, "type") != "Battery" || Text(p, "scope") == "Device") continue;
                has = true;
                if (Text(p, "status") == "Discharging") discharging = true;
            }
            return (has, discharging);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? Text(string dir, string name)
    {
        var f = Path.Combine(dir, name);
        return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
    }
}
