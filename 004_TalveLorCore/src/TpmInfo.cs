using System.Management;

namespace TalveLor.Core;

/// <summary>
/// 보안 칩(TPM) 상태. <see cref="Present"/> 가 null 이면 확인하지 못한 것이고, 그 이유가 <see cref="Why"/> 에 있다.
/// </summary>
public sealed record TpmState(bool? Present, bool Enabled = false, string? Version = null, string? Why = null)
{
    public bool Unknown => Present is null;

    /// <summary>칩은 있는데 꺼져 있다 — BIOS 에서 켜야 한다.</summary>
    public bool NeedsAttention => Present == true && !Enabled;

    public static TpmState Unreadable(string why) => new(null, Why: why);

    public string Describe() => Present switch
    {
        null => Why ?? "확인하지 못했습니다",
        false => "TPM 이 보이지 않습니다",
        true => (Version is { Length: > 0 } v ? $"TPM {v}" : "TPM") + (Enabled ? " · 켜짐" : " · 꺼져 있음"),
    };
}

/// <summary>
/// TPM 을 <c>root\CIMV2\Security\MicrosoftTpm</c> 의 <c>Win32_Tpm</c> 에서 읽는다. 관리자 권한이 있어야 답한다.
/// </summary>
public static class TpmInfo
{
    public static TpmState Read()
    {
        if (!OperatingSystem.IsWindows()) return TpmState.Unreadable("윈도우에서만 확인합니다");
        try
        {
            using var s = new ManagementObjectSearcher(
                new ManagementScope(@"\\.\root\CIMV2\Security\MicrosoftTpm"),
                new ObjectQuery("SELECT IsEnabled_InitialValue, IsActivated_InitialValue, SpecVersion FROM Win32_Tpm"));
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                // SpecVersion reads like "2.0, 0, 1.59"; the first part is the TPM version.
                var version = (mo["SpecVersion"] as string)?.Split(',')[0].Trim();
                bool on = mo["IsEnabled_InitialValue"] is true && mo["IsActivated_InitialValue"] is true;
                return new TpmState(true, on, version);
            }
            // No instance: the firmware hides the chip (absent or switched off in the BIOS).
            return new TpmState(false);
        }
        catch (Exception e) when (e is UnauthorizedAccessException
                                     or ManagementException { ErrorCode: ManagementStatus.AccessDenied })
        {
            return TpmState.Unreadable("관리자 권한이 있어야 읽을 수 있습니다");
        }
        catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException)
        {
            return TpmState.Unreadable("조회에 실패했습니다");
        }
    }
}
