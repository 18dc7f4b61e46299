namespace TalveLor.Core.Update;

/// <summary>
/// 이 프로그램이 Program Files 밑에 설치된 판인지, 그 밖의 곳에서 도는 휴대용 판인지 가린다.
/// 한 번 판정하면 프로세스가 끝날 때까지 그 값을 쓴다.
/// </summary>
public static class InstallKind
{
    /// <summary>
    /// The value is not locked: two threads may both run Detect, and the last write wins.
    /// </summary>
    private static InstallShape? _cached;

    public static InstallShape Current => _cached ??= Detect();

    public static bool IsPortable => Current == InstallShape.Portable;

    /// <summary>
    /// exeDir, when given, replaces AppContext.BaseDirectory as the folder tested.
    /// </summary>
    internal static InstallShape Detect(string? exeDir = null)
    {
        try
        {
            string dir = exeDir ?? AppContext.BaseDirectory;
            if (string.IsNullOrWhiteSpace(dir)) return InstallShape.Portable;

            foreach (Environment.SpecialFolder folder in new[]
                     { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string root = Environment.GetFolderPath(folder);
                // GetFolderPath returns an empty string for a folder that does not exist on this
                // system. Skipping it keeps an empty root from matching every path.
                if (root.Length > 0 && Under(dir, root)) return InstallShape.Installed;
            }
            return InstallShape.Portable;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException
                                       or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // 경로를 못 읽으면 휴대용으로 본다.
            return InstallShape.Portable;
        }
    }

    /// <summary><paramref name="dir"/> 가 <paramref name="root"/> 아래(같은 폴더 제외)에 있는가.</summary>
    internal static bool Under(string dir, string root)
    {
        string d = Norm(dir);
        string r = Norm(root);
        // The separator check stops "C:\Program Files Extra\x" from counting as under "C:\Program
        // Files". The length check excludes the root itself.
        return d.Length > r.Length
            && d.StartsWith(r, StringComparison.OrdinalIgnoreCase)
            && d[r.Length] == Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// GetFullPath resolves relative parts and separators, and the trailing separator is trimmed so
    /// "C:\Program Files\" and "C:\Program Files" compare alike.
    /// </summary>
    private static string Norm(string p) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p));
}
