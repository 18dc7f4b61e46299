using System.ComponentModel;
using System.Diagnostics;

namespace TalveLor.Core.Stutter;

/// <summary>화면을 그리는 프로그램의 이름과 종류.</summary>
public static class ProgramCatalog
{
    /// <summary>Folders that game stores install into; a program started from one is a game.</summary>
    private static readonly string[] GameFolders =
    {
        @"\steamapps\common\", @"\Epic Games\", @"\Riot Games\", @"\XboxGames\", @"\GOG Galaxy\Games\",
    };

    /// <summary>
    /// 보여 줄 이름(실행 파일의 설명, 없으면 실행 파일 이름)과 종류. 프로세스를 읽지 못하면 실행 파일 이름과 Other.
    /// </summary>
    public static (string Label, ProgramKind Kind) Describe(int pid, string exe)
    {
        string? path = null, description = null;
        try
        {
            using var p = Process.GetProcessById(pid);
            path = p.MainModule?.FileName;
            description = p.MainModule?.FileVersionInfo.FileDescription;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException
                                     or Win32Exception or NotSupportedException) { }
        var kind = path is not null && GameFolders.Any(f => path.Contains(f, StringComparison.OrdinalIgnoreCase))
            ? ProgramKind.Game : ProgramKind.Other;
        return (string.IsNullOrWhiteSpace(description) ? exe : description.Trim(), kind);
    }

    /// <summary>종류의 이름. 따로 부를 이름이 없으면 빈 문자열.</summary>
    public static string KindName(ProgramKind kind) => kind == ProgramKind.Game ? "게임" : "";
}
