using System.Runtime.InteropServices;
using TalveLor.Core.Persistence;
using Microsoft.Win32;

namespace TalveLor.Core.Power;

/// <summary>
/// Undo record for the Winlogon values this code overwrites. A null Prev value means the value was
/// absent, and Restore deletes it rather than writing an empty string.
/// </summary>
public sealed class AutoLogonRestore
{
    /// <summary>
    /// Restore acts only when this is true. After a successful restore it is written back as false,
    /// so a second Restore call does nothing.
    /// </summary>
    public bool WeSet { get; set; }
    public string? PrevAutoAdminLogon { get; set; }
    public string? PrevDefaultUserName { get; set; }
    public string? PrevDefaultDomainName { get; set; }
    /// <summary>
    /// Only presence is kept. A pre-existing AutoLogonCount is left as the value Arrange wrote, and
    /// one that was absent is deleted.
    /// </summary>
    public bool HadAutoLogonCount { get; set; }
    public DateTime SetAt { get; set; }
}

public sealed record AutoLogonPlan(AutoLogonMode Mode, string Note)
{
    /// <summary>
    /// Both AlreadyOn and ArsoOnly still permit reboot checks. Only Impossible rules them out.
    /// </summary>
    public bool CanReboot => Mode != AutoLogonMode.Impossible;
}

/// <summary>
/// 재부팅 검사 동안의 자동 로그인을 맡는다.
///
/// 재부팅 뒤 잠금 화면에서 멈추지 않도록 다음 순서로 판단한다:
/// - 자동 로그인이 이미 켜져 있으면 그대로 둔다.
/// - 계정에 암호가 없으면 검사 동안만 자동 로그인(AutoAdminLogon)을 켠다.
/// - 암호가 있으면 자동 로그인은 켜지 않고, 정책이 막지 않았다면
///   윈도우의 자동 재로그인(ARSO)에 맡긴다.
/// - ARSO 도 정책으로 막혀 있으면 재부팅 검사를 건너뛴다.
///
/// 되돌리기를 놓치면 그 PC 는 암호 없이 자동으로 켜지는 채 남는다. 그래서 켤 때
/// 원래 값을 저널에 적어 두고, 끝날 때 <see cref="Restore"/> 가 되돌린다.
/// </summary>
public static class AutoLogonSwitch
{
    private const string WinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    private const string PolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

    /// <summary>
    /// Order matters: existing auto sign-in wins over a blank password, and a blank password wins
    /// over ARSO. Arrange only ever registry-writes for EnabledBlankPassword.
    /// </summary>
    public static AutoLogonMode Decide(bool autoLogonOn, bool passwordBlank, bool arsoAllowed)
    {
        if (autoLogonOn) return AutoLogonMode.AlreadyOn;
        if (passwordBlank) return AutoLogonMode.EnabledBlankPassword;
        if (arsoAllowed) return AutoLogonMode.ArsoOnly;
        return AutoLogonMode.Impossible;
    }

    public static string Describe(AutoLogonMode mode) => mode switch
    {
        AutoLogonMode.AlreadyOn =>
            "자동 로그인이 켜져 있어 부팅 후 사람 없이 이어집니다",
        AutoLogonMode.EnabledBlankPassword =>
            "계정에 암호가 없어 검사 동안만 자동 로그인을 켰습니다 — 검사가 끝나면 원래대로 되돌립니다",
        AutoLogonMode.ArsoOnly =>
            "계정에 암호가 있어 자동 로그인은 켜지 않습니다 — 윈도우의 자동 재로그인(ARSO)으로 재시작 뒤 이어집니다",
        AutoLogonMode.Impossible =>
            "계정에 암호가 있고 윈도우 자동 재로그인(ARSO)도 정책으로 막혀 있습니다 — " +
            "재부팅하면 잠금 화면에서 멈추므로 재부팅 검사를 건너뜁니다",
        _ => ""
    };

    /// ARSO(자동 재로그인) 가 정책(DisableAutomaticRestartSignOn)으로 막혀 있지 않은가.
    public static bool ArsoAllowed()
    {
        try
        {
            using var k = OperatingSystem.IsWindows() ? Registry.LocalMachine.OpenSubKey(PolicyKey) : null;
            var v = k?.GetValue("DisableAutomaticRestartSignOn");
            // Only a DWORD of exactly 1 counts as blocked. A missing key, a missing value, another
            // number or a string value all count as allowed.
            return !(v is int i && i == 1);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return true;   // 못 읽으면 막혀 있다고 단정하지 않는다
        }
    }

    /// 이 계정의 암호가 비어 있는가. 빈 암호로 대화형 로그온을 시도해 본다.
    /// 틀리면 실패하고, 맞으면 성공한다.
    [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUserW(string user, string? domain, string password,
                                          int logonType, int logonProvider, out nint token);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    private const int LOGON32_LOGON_INTERACTIVE = 2;
    private const int LOGON32_PROVIDER_DEFAULT = 0;

    public static bool PasswordBlank(string user, string? domain)
    {
        if (string.IsNullOrWhiteSpace(user)) return false;
        try
        {
            // A blank domain becomes "." so the logon targets the local account database. Any
            // failure, including a wrong password or a disabled account, reads as "not blank".
            if (!LogonUserW(user, string.IsNullOrWhiteSpace(domain) ? "." : domain, "",
                            LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out var token))
                return false;
            // A successful logon yields a real token, and it must be closed so a handle does not
            // leak for each probe.
            if (token != nint.Zero) CloseHandle(token);
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// 재부팅 검사를 위해 자동 로그인 경로를 정하고, 암호가 없는 계정이면 자동 로그인을 켠다.
    ///
    /// <paramref name="journal"/> : 여기서 적는 되돌리기 표식이 그 저널에 남는다 —
    ///   끝날 때 <see cref="Restore"/> 가 읽는 바로 그 저널이다.
    /// <paramref name="rebootsLeft"/> : 남은 재부팅 수. AutoLogonCount 로 쓰며 최소 1 이다.
    /// </summary>
    public static AutoLogonPlan Arrange(CheckJournal journal, int rebootsLeft)
    {
        ArgumentNullException.ThrowIfNull(journal);

        var autoLogonOn = SignOnAfterReboot.IsOn() is true;
        var user = Environment.UserName;
        var domain = Environment.UserDomainName;
        // The logon probe is skipped when auto sign-in is already on, because Decide would ignore
        // its result anyway.
        var blank = !autoLogonOn && PasswordBlank(user, domain);

        var mode = Decide(autoLogonOn, blank, ArsoAllowed());

        if (mode != AutoLogonMode.EnabledBlankPassword)
            return new AutoLogonPlan(mode, Describe(mode));

        try
        {
            using var key = (OperatingSystem.IsWindows() ? Registry.LocalMachine.OpenSubKey(WinlogonKey, writable: true) : null)
                            ?? throw new IOException("Winlogon 키를 열 수 없습니다");

            // Previous values are captured before any SetValue, so the record always holds the
            // state from before this run touched the key.
            var restore = new AutoLogonRestore
            {
                WeSet = true,
                PrevAutoAdminLogon = key.GetValue("AutoAdminLogon") as string,
                PrevDefaultUserName = key.GetValue("DefaultUserName") as string,
                PrevDefaultDomainName = key.GetValue("DefaultDomainName") as string,
                HadAutoLogonCount = key.GetValue("AutoLogonCount") is not null,
                SetAt = DateTime.Now,
            };

            key.SetValue("AutoAdminLogon", "1", RegistryValueKind.String);
            key.SetValue("DefaultUserName", user, RegistryValueKind.String);
            key.SetValue("DefaultDomainName", domain, RegistryValueKind.String);
            key.SetValue("DefaultPassword", "", RegistryValueKind.String);
            // Clamped to at least 1. For example, rebootsLeft 0 or -2 still writes 1, so Windows
            // performs at least one automatic sign-in.
            key.SetValue("AutoLogonCount", Math.Max(1, rebootsLeft), RegistryValueKind.DWord);

            // 쓴 뒤에 저널에 적는다.
            journal.RememberAutoLogon(restore);
            journal.Log("INFO", "power", $"자동 로그인을 검사 동안만 켰습니다(남은 재부팅 {Math.Max(1, rebootsLeft)}회) — 끝나면 되돌립니다");
            return new AutoLogonPlan(mode, Describe(mode));
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                   or UnauthorizedAccessException or IOException)
        {
            // 켜지 못했으면 암호가 있는 계정과 같이 ARSO 허용 여부로 경로를 다시 정한다.
            var fallback = ArsoAllowed() ? AutoLogonMode.ArsoOnly : AutoLogonMode.Impossible;
            journal.Log("WARN", "power", $"자동 로그인을 켜지 못했습니다({ex.GetType().Name}) — {Describe(fallback)}");
            return new AutoLogonPlan(fallback, Describe(fallback));
        }
    }

    /// <summary>
    /// 원래 값으로 되돌린다. 저널에 적어 둔 것이 있을 때만 움직인다.
    /// </summary>
    public static bool Restore(CheckJournal journal)
    {
        ArgumentNullException.ThrowIfNull(journal);

        var r = journal.State.AutoLogon;
        if (r is null || !r.WeSet) return false;

        try
        {
            using var key = (OperatingSystem.IsWindows() ? Registry.LocalMachine.OpenSubKey(WinlogonKey, writable: true) : null)
                            ?? throw new IOException("Winlogon 키를 열 수 없습니다");

            // A missing previous AutoAdminLogon is written as "0" rather than deleted, which
            // leaves auto sign-in explicitly off.
            Put(key, "AutoAdminLogon", r.PrevAutoAdminLogon ?? "0");
            Put(key, "DefaultUserName", r.PrevDefaultUserName);
            Put(key, "DefaultDomainName", r.PrevDefaultDomainName);
            // DefaultPassword is always removed, because the snapshot never captures a previous
            // value for it.
            key.DeleteValue("DefaultPassword", throwOnMissingValue: false);

            if (!r.HadAutoLogonCount)
                key.DeleteValue("AutoLogonCount", throwOnMissingValue: false);

            // Clearing the record comes only after every registry step has succeeded. A failure
            // leaves WeSet true, so a later call can retry.
            journal.RememberAutoLogon(new AutoLogonRestore { WeSet = false });
            journal.Log("INFO", "power", "검사 동안 켜 두었던 자동 로그인을 원래대로 되돌렸습니다");
            return true;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // AutoLogonCount 가 남아 있으면 정해진 수만큼 돈 뒤 윈도우가 스스로 끄므로
            // 영구 설정으로 굳지는 않는다. 못 돌린 사실만 남긴다.
            journal.Log("WARN", "power", $"자동 로그인을 되돌리지 못했습니다({ex.GetType().Name}) — AutoLogonCount 가 0 이 되면 윈도우가 스스로 끕니다");
            return false;
        }
    }

    /// <summary>
    /// A null value deletes the registry value so an absent original stays absent. A missing value
    /// is not an error.
    /// </summary>
    private static void Put(RegistryKey key, string name, string? value)
    {
        if (value is null) key.DeleteValue(name, throwOnMissingValue: false);
        else key.SetValue(name, value, RegistryValueKind.String);
    }
}
