/*
 * Writes the rendered patch-notes page to a file and prints how many versions it lists. Directory
 * or write failures print a message and return 1 instead of throwing.
 */
using TalveLor.Core.Update;

namespace TalveLor.Cli;

partial class Program
{
    /// <summary>--changelog-page [경로]: 패치 노트 웹 페이지를 파일로 쓴다. 경로가 없으면 지금 폴더의 changelog.html.</summary>
    static int WriteChangelogPage(string[] args)
    {
        int i = Array.FindIndex(args, a => a.Equals("--changelog-page", StringComparison.OrdinalIgnoreCase));
        // The next argument is the path unless it starts with "--". So "--changelog-page
        // --no-pause" writes changelog.html in the current folder.
        var path = Path.GetFullPath(i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[i + 1] : "changelog.html");
        try
        {
            if (Path.GetDirectoryName(path) is { Length: > 0 } dir) Directory.CreateDirectory(dir);
            File.WriteAllText(path, ChangelogPage.Render());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"  패치 노트를 쓰지 못했습니다: {ex.Message}");
            return 1;
        }
        Console.WriteLine($"[패치 노트] {Changelog.All.Count}개 버전 → {path}");
        return 0;
    }
}
