/*
 * Schedules removal of the installed program after this process exits. The product code comes from
 * the first Windows uninstall entry, in either the native or the 32-bit view, whose display name
 * contains the product name and whose key is a braced GUID. Schedule writes a batch script built
 * by ScriptFor to the temp folder and starts it hidden. The script waits for this process, runs a
 * silent MSI uninstall, optionally shuts down or restarts, then deletes itself.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace TalveLor.Core;

public static class SelfUninstall
{
    /// <summary>
    /// The scan delegate can replace registry reading. It receives each uninstall root and yields
    /// key names with their display name and uninstall string.
    /// </summary>
    public static string? FindProductCode(Func<string, IEnumerable<(string code, string? name, string? uninstall)>>? scan = null)
    {
        if (!OperatingSystem.IsWindows()) return null;
        scan ??= ScanRegistry;

        foreach (var root in new[] { "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall" })
        {
            foreach (var (code, name, uninstall) in scan(root))
            {
                // Key names must be exactly 38 characters, braced, and parse as a GUID, which
                // matches the form of MSI product codes.
                if (name is not null
                    && name.Contains("TalveLor", StringComparison.OrdinalIgnoreCase)
                    && code.Length == 38 && code[0] == '{' && code[^1] == '}'
                    && Guid.TryParse(code, out _))
                {
                    return code;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// This method is lazy, so the root key stays open while the caller enumerates. A subkey that
    /// can't be read still yields its name with null values, which FindProductCode then ignores.
    /// </summary>
    private static IEnumerable<(string code, string? name, string? uninstall)> ScanRegistry(string root)
    {
        if (!OperatingSystem.IsWindows()) yield break;
        using var key = Registry.LocalMachine.OpenSubKey(root);
        if (key is null) yield break;
        foreach (var sub in key.GetSubKeyNames())
        {
            string? name = null, uninstall = null;
            try
            {
                using var k = key.OpenSubKey(sub);
                name = k?.GetValue("DisplayName") as string;
                uninstall = k?.GetValue("UninstallString") as string;
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
            yield return (sub, name, uninstall);
        }
    }

    public static string ScriptFor(string productCode, int pid, bool alsoShutdown, bool reboot)
    {
        var sb = new StringBuilder();
        sb.Append("@echo off\r\n");
        sb.Append("rem TalveLor 자동 삭제 — 검사 종료 후 실행됩니다. 남아 있으면 지우셔도 됩니다.\r\n");
        sb.Append("set /a n=0\r\n");
        sb.Append(":wait\r\n");
        // Polls once a second while the PID is listed; after 60 polls it goes on to uninstall
        // anyway.
        sb.Append($"tasklist /fi \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul\r\n");
        sb.Append("if errorlevel 1 goto gone\r\n");
        sb.Append("set /a n+=1\r\n");
        sb.Append("if %n% gtr 60 goto gone\r\n");
        sb.Append("timeout /t 1 /nobreak >nul\r\n");
        sb.Append("goto wait\r\n");
        sb.Append(":gone\r\n");
        sb.Append($"msiexec /x {productCode} /qn /norestart\r\n");
        // Reboot takes precedence when both flags are set.
        if (reboot)
            sb.Append("shutdown /r /t 5 /c \"TalveLor 검사 완료\"\r\n");
        else if (alsoShutdown)
            sb.Append("shutdown /s /t 5 /c \"TalveLor 검사 완료\"\r\n");
        // Lets the script delete its own file as it ends.
        sb.Append("(goto) 2>nul & del \"%~f0\"\r\n");
        return sb.ToString();
    }

    public static Result Schedule(FinishPower power = FinishPower.None, string? dir = null)
    {
        if (!OperatingSystem.IsWindows()) return new Result(false, "윈도우가 아닙니다");
        var productCode = FindProductCode();
        if (productCode is null) return new Result(false, "설치본이 아니라 지우지 않았습니다 (휴대판은 폴더를 지우시면 됩니다)");

        try
        {
            string temp = dir ?? System.IO.Path.GetTempPath();
            string path = Path.Combine(temp, $"talvelor-uninstall-{Environment.ProcessId}.cmd");
            // The file name carries this process id. The file is written as UTF-8 without a
            // byte-order mark, which cmd would otherwise read as part of the first line.
            File.WriteAllText(path, ScriptFor(productCode, Environment.ProcessId,
                alsoShutdown: power == FinishPower.Shutdown, reboot: power == FinishPower.Reboot),
                new UTF8Encoding(false));

            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c \"{path}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = System.IO.Path.GetTempPath(),
            });
            return new Result(true, "검사 종료 후 TalveLor 를 지웁니다");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return new Result(false, "삭제를 예약하지 못했습니다 — " + ex.Message);
        }
    }

    public sealed record Result(bool Ok, string? Why);
}
