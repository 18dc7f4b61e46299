using System.Management;
using System.Runtime.InteropServices;

namespace TalveLor.Core.Storage;

/// <summary>볼륨 암호화(BitLocker) 여부.</summary>
public static class DriveEncryption
{
    /// <summary>
    /// 드라이브 루트의 볼륨이 BitLocker 로 암호화돼 있나 — <c>Win32_EncryptableVolume.ConversionStatus</c>.
    /// 윈도우가 아니거나, 권한이 없거나, 볼륨이 목록에 없으면 null.
    /// </summary>
    public static bool? IsEncrypted(string? root)
    {
        if (DriveLetters.LetterOf(root) is not { } letter || !OperatingSystem.IsWindows()) return null;
        try
        {
            using var s = new ManagementObjectSearcher(@"\\.\root\CIMV2\Security\MicrosoftVolumeEncryption",
                $"SELECT ConversionStatus FROM Win32_EncryptableVolume WHERE DriveLetter = '{letter}'");
            foreach (ManagementObject mo in s.Get())
                using (mo)
                    // 0 is FullyDecrypted; encrypted, paused and in-progress states all have
                    // encrypted data on the volume.
                    return mo["ConversionStatus"] is { } v ? Convert.ToUInt32(v) != 0 : null;
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or COMException) { }
        return null;
    }
}
