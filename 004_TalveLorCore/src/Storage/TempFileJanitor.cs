using System.IO;

namespace TalveLor.Core.Storage;

/// <summary>
/// 쓰기 검사가 남긴 임시 파일을 치웁니다(기준 문서 §16.2).
/// </summary>
/// <remarks>수정 시각이 <see cref="MinAge"/>보다 오래된 파일만 지웁니다. 지금 굴림이나
/// 다른 프로세스가 쓰는 중인 파일을 지우지 않도록 하는 최소한의 안전장치입니다.</remarks>
public static class TempFileJanitor
{
    /// <summary>쓰기 검사 임시 파일 이름 패턴.</summary>
    public const string Pattern = "talvelor-write-*.tmp";
    /// <summary>
    /// 이보다 최근에 수정된 파일은 쓰는 중일 수 있어 지우지 않습니다.</summary>
    public static readonly TimeSpan MinAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// <paramref name="root"/> 바로 아래에서 수정 시각이 <paramref name="now"/>보다
    /// <see cref="MinAge"/> 넘게 지난 임시 파일을 지웁니다.
    /// </summary>
    public static SweepResult Sweep(string root, DateTime? now = null)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return default;
        // Local time is used both for the cutoff and for LastWriteTime, so callers passing now
        // must pass local time too.
        var cutoff = (now ?? DateTime.Now) - MinAge;
        int files = 0;
        long bytes = 0;
        int failed = 0;
        IEnumerable<string> names;
        // If the folder cannot be listed, the sweep reports nothing instead of counting a failure.
        try { names = Directory.GetFiles(root, Pattern, System.IO.SearchOption.TopDirectoryOnly); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return default; }
        foreach (var path in names)
        {
            try
            {
                var fi = new FileInfo(path);
                // The file may vanish between listing and inspection, which is skipped without
                // counting.
                if (!fi.Exists) continue;
                if (fi.LastWriteTime > cutoff) continue; // 아직 쓰는 중일 수 있습니다
                // Size is read before deletion because the length is unavailable afterwards.
                var size = fi.Length;
                fi.Delete();
                files++;
                // Bytes are counted only for files actually deleted.
                bytes += size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 잠긴 파일 등은 세기만 합니다.
                failed++;
            }
        }
        return new SweepResult(files, bytes, failed);
    }

    /// <summary>
    /// 임시 파일이 놓일 수 있는 폴더들: 대상 폴더, 그 아래 "TalveLor.tmp",
    /// 그리고 대상과 같은 드라이브에 있을 때의 시스템 임시 폴더.
    /// </summary>
    public static IReadOnlyList<string> LikelyRoots(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
            return Array.Empty<string>();
        var roots = new List<string> { root };
        try { roots.Add(Path.Combine(root, "TalveLor.tmp")); }
        catch (ArgumentException) { /* 잘못된 경로는 건너뜁니다 */ }
        // 시스템 임시 폴더는 같은 드라이브일 때만.
        try
        {
            var temp = Path.GetTempPath();
            // Paths are compared by their root only, case-insensitively, so any folder on the same
            // drive letter qualifies.
            if (string.Equals(Path.GetPathRoot(temp), Path.GetPathRoot(root),
                              StringComparison.OrdinalIgnoreCase))
                roots.Add(temp);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { /* 임시 폴더를 못 구하면 건너뜁니다 */ }
        return roots;
    }

    /// <summary>
    /// 여러 폴더에서 <see cref="Sweep"/>을 돌리고 합칩니다. 같은 폴더는 한 번만 봅니다.</summary>
    public static SweepResult SweepAll(IEnumerable<string> roots, DateTime? now = null)
    {
        if (roots == null) return default;
        int files = 0;
        long bytes = 0;
        int failed = 0;
        // Normalising first lets "C:\\x\\" and "c:\\x" merge into one sweep; unusable paths are
        // dropped.
        foreach (var root in roots.Select(Normalize).Where(x => x != null)
                                  .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var r = Sweep(root!, now);
            files += r.Files;
            bytes += r.Bytes;
            failed += r.Failed;
        }
        return new SweepResult(files, bytes, failed);
    }

    /// <summary>전체 경로로 바꾸고 끝 구분자를 뗍니다. 쓸 수 없는 경로면 null.</summary>
    internal static string? Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                   or PathTooLongException or IOException) { return null; }
    }
}

/// <summary>정리 결과. 치우거나 발견한 것이 없으면 Note는 null.</summary>
public readonly record struct SweepResult(int Files, long Bytes, int Failed)
{
    public bool Any => Files > 0 || Failed > 0;
    public string? Note
    {
        get
        {
            if (!Any) return null;
            double gb = Bytes / 1e9;
            var core = Files > 0
                ? $"이전 검사가 남긴 임시 파일 {Files}개({gb:0.##}GB)를 치웠습니다"
                : "이전 검사가 남긴 임시 파일을 발견했습니다";
            // Files not removed because of an I/O or access error are counted here, whatever the
            // actual cause.
            return Failed > 0
                ? $"{core} · {Failed}개는 다른 프로그램이 쓰고 있어 못 치웠습니다"
                : core;
        }
    }
}
