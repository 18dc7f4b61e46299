using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;

namespace TalveLor.Cli;

/// <summary>
/// 측정에 관리자 권한이 필요하면 UAC로 자신을 승격해 다시 띄운다.
/// </summary>
public static class Elevation
{
    /// <summary>승격을 이미 시도했다는 표식 — 거부·실패 뒤 재실행 고리를 끊는다.</summary>
    public const string TriedArg = "--elevated";

    private const string OffVar = "TALVELOR_NO_ELEVATE";

    /// <summary>현재 프로세스가 관리자 권한이면 true(판단 실패도 false).</summary>
    public static bool IsAdmin()
    {
        try
        {
            using var id = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    /// <summary>
    /// 인자가 측정을 요구하는지 — 도움말·버전 확인·
    /// 보고서 미리보기(합성값)·작업목록 편집(측정 없음)은 UAC 없이 끝낸다.
    /// </summary>
    public static bool NeedsAdmin(IReadOnlyList<string> args)
    {
        foreach (var a in args)
            switch (a)
            {
                // Any one of these flags skips elevation, wherever it appears in the argument
                // list.
                case "--as":
                case "--preview-report":
                case "--changelog-page":
                case "--help": case "-h": case "/?":
                case "--version":
                case "--probe-elevation":
                    return false;
            }
        // An empty argument list counts as a measurement run and needs admin rights.
        return true;
    }

    /// <summary>
    /// 재실행 명령줄의 앞머리 — dotnet 실행에선 entry .dll을 넘긴다.
    /// dotnet 호스트가 아닐 땐 없음(비움), dotnet인데 entry .dll이 없으면 null(재실행 불가).
    /// </summary>
    internal static IReadOnlyList<string>? LeadArgs(string processPath, string? entryAssembly)
    {
        // 확장자를 뺀 파일명이 dotnet이면 호스트로 보고 entry .dll을 넘긴다.
        var host = Path.GetFileNameWithoutExtension(processPath);
        if (!string.Equals(host, "dotnet", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<string>();
        // Returns null rather than an empty list, so the caller can tell "no host" from "host with
        // no entry .dll to relaunch".
        return string.IsNullOrEmpty(entryAssembly) ? null : new[] { entryAssembly };
    }

    /// <summary>
    /// 필요하면 runas로 자신을 다시 띄운다. 종료 코드를 돌려준다(null = 승격 불필요·불가 →
    /// 평소대로 진행). 승격본이 TriedArg를 달고 다시 들어오면 고리 방지로 건너뛴다(또 물으면 3).
    /// </summary>
    public static int? RelaunchIfNeeded(string[] args)
    {
        if (!NeedsAdmin(args)) return null;
        if (IsAdmin()) return null;
        // Only the exact value "1" turns elevation off. Any other value is ignored.
        if (Environment.GetEnvironmentVariable(OffVar) == "1") return null;   // 끄기 창구
        // This check comes after IsAdmin. An elevated child carrying the marker therefore runs
        // normally, and only a child that is still not admin ends up here.
        if (args.Contains(TriedArg, StringComparer.OrdinalIgnoreCase))
        {
            // 승격했는데도 관리자가 아님 — 재실행 고리는 끊고 안내만 한다
            Console.WriteLine();
            Console.WriteLine("  관리자 권한을 받지 못했습니다. 온도·전압 센서를 못 읽습니다.");
            Console.WriteLine("  이 창을 닫고 프로그램을 마우스 오른쪽으로 눌러");
            Console.WriteLine("  「관리자 권한으로 실행」을 골라 주십시오.");
            return 3;
        }

        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return null;
        var lead = LeadArgs(exe, Assembly.GetEntryAssembly()?.Location);
        if (lead is null) return null;                             // 이상한 형태 — 평소대로

        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Environment.CurrentDirectory,
        };
        foreach (var a in lead) psi.ArgumentList.Add(a);
        foreach (var a in args) psi.ArgumentList.Add(a);
        // The marker goes last, so the child's checks see the parent's own arguments unchanged.
        psi.ArgumentList.Add(TriedArg);

        try
        {
            using var p = Process.Start(psi);
            if (p is null) return null;
            // The elevated child's exit code becomes this process's result. The caller is expected
            // to exit with it instead of measuring.
            p.WaitForExit();                                       // 같은 창에서 이어받는다
            return p.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED — 사용자가 UAC를 거부
            Console.WriteLine();
            Console.WriteLine("  관리자 권한을 허용하지 않으셨습니다. 아무것도 하지 않고 닫습니다.");
            return 4;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Console.WriteLine();
            Console.WriteLine($"  관리자 권한으로 다시 띄우지 못했습니다 ({ex.Message}).");
            Console.WriteLine("  이대로 진행하면 센서를 못 읽습니다.");
            return 3;
        }
    }
}
