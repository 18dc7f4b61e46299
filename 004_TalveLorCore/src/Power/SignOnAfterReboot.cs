using Microsoft.Win32;

namespace TalveLor.Core.Power;

/// <summary>
/// 재부팅한 뒤에 검사가 이어지는지.
///
/// 이어받기는 프로그램을 다시 띄우는 기능이고, 띄우는 곳은 로그온 전이 아니라
/// 사용자 로그온 시점이다. 자동 로그인이 켜져 있지 않으면 재부팅 뒤 누군가
/// 로그인하기 전까지는 검사가 이어지지 않는다.
/// </summary>
public static class SignOnAfterReboot
{
    /// <summary>
    /// Only AutoAdminLogon equal to 1 with a stored account passes; a null value is reported as
    /// unreadable rather than off.
    /// </summary>
    public static ReadinessCheck Judge(int? autoAdminLogon, bool hasStoredCredential)
    {
        if (autoAdminLogon is null)
            return new("재부팅 뒤 로그인", false,
                "자동 로그인 설정을 읽지 못했습니다 — 재부팅 뒤 잠금 화면에서 멈출 수 있습니다. 자리를 비우실 거라면 먼저 확인해 주세요",
                Blocking: false);

        if (autoAdminLogon == 1 && hasStoredCredential)
            return new("재부팅 뒤 로그인", true,
                "자동 로그인이 켜져 있어 부팅 후 사람 없이 이어집니다",
                Blocking: false);

        if (autoAdminLogon == 1)
            return new("재부팅 뒤 로그인", false,
                "자동 로그인이 켜져 있지만 로그인할 계정이 비어 있습니다 — 재부팅 뒤 잠금 화면에서 멈춥니다",
                Blocking: false);

        return new("재부팅 뒤 로그인", false,
            "이 PC 는 자동 로그인이 꺼져 있습니다 — 재부팅한 뒤 사람이 로그인해야 검사가 이어집니다. " +
            "걸어 두고 자리를 비우면 90분이 아니라 로그인하실 때까지 멈춰 있습니다",
            Blocking: false);
    }

    /// <summary>
    /// Returns null when the key or value cannot be read, false when off, and true only when on
    /// with a non-blank DefaultUserName.
    /// </summary>
    public static bool? IsOn()
    {
        try
        {
            using var key = OperatingSystem.IsWindows() ? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon") : null;
            if (key is null) return null;   // 읽지 못했음 — 꺼짐으로 꾸미지 않는다

            var v = key.GetValue("AutoAdminLogon");
            // The value may be stored as a string or a DWORD; any other type counts as unreadable.
            bool? on = v switch
            {
                string s when int.TryParse(s.Trim(), out var i) => i == 1,
                int i => i == 1,
                _ => null,
            };
            // Off or unreadable is returned as is; only the on case goes on to check the user
            // name.
            if (!on.GetValueOrDefault()) return on;

            // 사용자 이름이 없으면 로그인 화면에서 멈춘다 — 켜져 있어도 걸어둔 채
            // 자리를 비우면 멈추는 것은 같다
            var user = key.GetValue("DefaultUserName") as string;
            return !string.IsNullOrWhiteSpace(user);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            return null;   // 권한이 없으면 읽지 못한 것
        }
    }

    /// <summary>
    /// 시스템에 기록된 자동 로그온 상태를 읽어 판단한다. 자동 로그온이 준비돼 있지
    /// 않으면 재부팅 동안 자동 로그온을 걸 수 있는 길이 있는지도 본다.
    /// </summary>
    public static ReadinessCheck Read()
    {
        int? value = null;
        bool hasUser = false;
        try
        {
            using var key = OperatingSystem.IsWindows() ? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon") : null;
            // The string form is trimmed first, so a value with surrounding spaces still parses.
            if (key?.GetValue("AutoAdminLogon") is string s && int.TryParse(s.Trim(), out var i)) value = i;
            else if (key?.GetValue("AutoAdminLogon") is int i2) value = i2;
            hasUser = !string.IsNullOrWhiteSpace(key?.GetValue("DefaultUserName") as string);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            // 읽지 못했으면 꺼진 것으로 꾸미지 않는다 — null 로 두어 Judge 가 「읽지 못함」으로 알린다
        }

        var judged = Judge(value, hasUser);
        if (judged.Ok) return judged;

        // 자동 로그인이 준비돼 있지 않아도, 재부팅 동안 자동 로그온을 걸 수 있는
        // 길이 있으면 그 길로 이어진다.
        var blank = AutoLogonSwitch.PasswordBlank(Environment.UserName, Environment.UserDomainName);
        var arso = AutoLogonSwitch.ArsoAllowed();
        var mode = AutoLogonSwitch.Decide(autoLogonOn: false, blank, arso);
        // Any auto-logon route other than Impossible makes the check pass, with the route
        // described instead of the registry state.
        if (mode != AutoLogonMode.Impossible)
            return new ReadinessCheck(judged.Item, true, AutoLogonSwitch.Describe(mode), Blocking: false);
        // 가능한 길이 하나도 없으면 자동 로그온으로는 아무것도 못 한다 — 그 이유를
        // 「꺼져 있다」로 꾸미지 않는다.
        return judged with { Detail = AutoLogonSwitch.Describe(mode) };
    }
}
