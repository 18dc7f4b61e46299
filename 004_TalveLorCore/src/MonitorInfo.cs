using System.Management;

namespace TalveLor.Core;

/// <summary>A monitor mode from the monitor's own EDID (theoretical limit, not current OS mode).</summary>
public sealed record MonitorMode(int WidthPx, int HeightPx, double RefreshHz);

/// <summary>Monitor EDID record: name + list of video modes.</summary>
public sealed record MonitorEdid(
    string Instance,
    string? Maker,
    string? Model,
    int? Year,
    IReadOnlyList<MonitorMode> Modes)
{
    /// <summary>
    /// Null or empty parts are dropped, so a missing maker gives just the model with no leading
    /// space.
    /// </summary>
    public string Title => string.Join(" ", new[] { Maker, Model }.Where(x => x is { Length: > 0 }));
    public double? MaxHzAt(int w, int h)
    {
        // Both width and height must match exactly. Null means no listed mode has that size.
        var modes = Modes.Where(m => m.WidthPx == w && m.HeightPx == h).ToArray();
        return modes.Length == 0 ? null : modes.Max(m => m.RefreshHz);
    }
    /// <summary>Maximum refresh across all known modes.</summary>
    public double? BestHz => Modes.Count == 0 ? null : Modes.Max(m => m.RefreshHz);
    /// <summary>Native (max area) mode with highest supported refresh.</summary>
    public MonitorMode? Native => Modes.Count == 0
        ? null
        : Modes.OrderByDescending(m => (long)m.WidthPx * m.HeightPx).ThenByDescending(m => m.RefreshHz).First();
}

/// <summary>
/// 모니터가 EDID 로 알려 준 이름과 화면 모드를 <c>root\wmi</c> 의 <c>WmiMonitorID</c>·
/// <c>WmiMonitorListedSupportedSourceModes</c> 에서 읽는다. 읽지 못하면 빈 목록이다.
/// </summary>
public static class MonitorInfo
{
    public static IReadOnlyList<MonitorEdid> Read()
    {
        var list = new List<MonitorEdid>();
        if (!OperatingSystem.IsWindows()) return list;
        var scope = new ManagementScope(@"\\.\root\wmi");
        var modes = new Dictionary<string, List<MonitorMode>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var s = new ManagementObjectSearcher(scope, new ObjectQuery(
                "SELECT InstanceName, MonitorSourceModes FROM WmiMonitorListedSupportedSourceModes WHERE Active = TRUE"));
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                var found = new List<MonitorMode>();
                foreach (var m in mo["MonitorSourceModes"] as ManagementBaseObject[] ?? [])
                {
                    uint num = Convert.ToUInt32(m["VerticalRefreshRateNumerator"]);
                    uint den = Convert.ToUInt32(m["VerticalRefreshRateDenominator"]);
                    if (den == 0) continue;
                    found.Add(new MonitorMode(Convert.ToInt32(m["HorizontalActivePixels"]),
                        Convert.ToInt32(m["VerticalActivePixels"]), (double)num / den));
                }
                modes[mo["InstanceName"] as string ?? ""] = found;
            }
        }
        // Without the mode list the monitors are still named below, with no modes.
        catch (Exception e) when (Refused(e)) { }
        try
        {
            using var s = new ManagementObjectSearcher(scope, new ObjectQuery(
                "SELECT InstanceName, ManufacturerName, UserFriendlyName, YearOfManufacture FROM WmiMonitorID WHERE Active = TRUE"));
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                var instance = mo["InstanceName"] as string ?? "";
                int? year = mo["YearOfManufacture"] is ushort y && y > 0 ? y : null;
                list.Add(new MonitorEdid(instance, Text(mo["ManufacturerName"]), Text(mo["UserFriendlyName"]), year,
                    modes.GetValueOrDefault(instance) ?? new List<MonitorMode>()));
            }
        }
        catch (Exception e) when (Refused(e)) { }
        return list;
    }

    private static bool Refused(Exception e) =>
        e is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException;

    /// <summary>EDID strings come as UInt16 arrays padded with zeros.</summary>
    private static string? Text(object? v) =>
        v is ushort[] a && new string(a.TakeWhile(c => c != 0).Select(c => (char)c).ToArray()).Trim() is { Length: > 0 } t
            ? t : null;
}
