using System.Management;

namespace TalveLor.Core;

/// <summary>
/// 소리 출력(재생) 단자의 상태. 쓸 수 있는 것과, 기기가 안 꽂혀 기다리는 것을 따로 센다.
/// <see cref="Why"/> 가 있으면 확인하지 못한 것이다.
/// </summary>
public sealed record AudioEndpointScan(
    int ActiveRenderCount, int UnpluggedRenderCount, string? DefaultRenderName, string? Why = null)
{
    public bool Unknown => Why is not null;

    /// <summary>쓸 수 있는 출력도, 꽂기를 기다리는 출력도 없다 — 꺼 두었거나 드라이버가 없다.</summary>
    public bool NeedsAttention => !Unknown && ActiveRenderCount == 0 && UnpluggedRenderCount == 0;

    public static AudioEndpointScan Unreadable(string why = "조회에 실패했습니다") => new(0, 0, null, why);

    public string Describe() =>
        Unknown ? Why!
        : ActiveRenderCount > 0 ? $"재생 장치 {ActiveRenderCount}개를 쓸 수 있습니다"
        : UnpluggedRenderCount > 0 ? $"재생 단자 {UnpluggedRenderCount}개에 꽂힌 기기가 없습니다"
        : "쓸 수 있는 재생 장치가 없습니다";

    /// <summary>
    /// 재생 단자를 <c>Win32_PnPEntity</c> 의 <c>AudioEndpoint</c> 클래스에서 읽는다.
    /// </summary>
    public static AudioEndpointScan Read()
    {
        if (!OperatingSystem.IsWindows()) return Unreadable("윈도우에서만 확인합니다");
        var active = new List<string>();
        int unplugged = 0;
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID, ConfigManagerErrorCode, Present FROM Win32_PnPEntity " +
                "WHERE PNPClass = 'AudioEndpoint'");
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                // Endpoint IDs read SWD\MMDEVAPI\{0.0.0.00000000}.{guid} for output and {0.0.1...} for input.
                if ((mo["PNPDeviceID"] as string)?.Contains("{0.0.0.00000000}") != true) continue;
                // The endpoint of an unplugged jack (or of a removed device) is not present; a disabled
                // one carries an error code.
                if (mo["Present"] is false) unplugged++;
                else if (mo["ConfigManagerErrorCode"] is 0u) active.Add((mo["Name"] as string ?? "").Trim());
            }
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException
                                     or System.Runtime.InteropServices.COMException)
        {
            return Unreadable();
        }
        // WMI does not name the default output; with only one usable output, that one is it.
        return new AudioEndpointScan(active.Count, unplugged, active.Count == 1 ? active[0] : null);
    }
}
