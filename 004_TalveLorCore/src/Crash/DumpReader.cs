namespace TalveLor.Core.Crash;


/// <summary>
/// 크래시 덤프 한 건.
/// </summary>
public sealed record CrashDump(
    string Path,
    DateTime WrittenAt,
    uint BugCheckCode,
    ulong P1, ulong P2, ulong P3, ulong P4);

/// <summary>
/// 덤프 헤더 직접 읽기. 외부 도구를 띄우지 않는다.
/// </summary>
public static partial class DumpReader
{
    /// <summary>
    /// The first four header bytes must equal this value, read as a little-endian uint; the text in
    /// the comment is those bytes in file order.
    /// </summary>
    private const uint SigPage = 0x45474150;   // 'PAGE'
    /// <summary>
    /// Second header uint for a 64-bit dump; Valid32 marks the 32-bit layout.
    /// </summary>
    private const uint Valid64 = 0x34365544;   // 'DU64'
    private const uint Valid32 = 0x504D5544;   // 'DUMP'
    /// <summary>
    /// Bytes read from the start of the file for the header; both field offsets below must fall
    /// inside this span.
    /// </summary>
    private const int HeaderBytes = 0x60;
    /// <summary>
    /// The bugcheck code sits at 0x38 and the four parameters start at 0x40, so P1 to P4 come one
    /// after another at 8-byte spacing.
    /// </summary>
    private const int OffBugCheck = 0x38, OffP1 = 0x40;

    public static IReadOnlyList<CrashDump> ReadAll(string directory)
    {
        if (!Directory.Exists(directory)) return Array.Empty<CrashDump>();
        try
        {
            // Files that Read rejects come back null and are dropped by OfType, so one bad dump
            // does not empty the whole list.
            return Directory.EnumerateFiles(directory, "*.dmp")
                .Select(Read)
                .OfType<CrashDump>()
                .OrderByDescending(d => d.WrittenAt)
                .ToArray();
        }
        // 폴더가 밀렸거나(IOException) 권한이 없거나(UnauthorizedAccessException) — 정보를 못 얻었을 뿐, 크래시가 없었다는 뜻이 아니다.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An empty result here means "could not read", not "no crashes"; callers cannot tell
            // the two apart.
            return Array.Empty<CrashDump>();
        }
    }

    /// <summary>
    /// 시스템 덤프 폴더 기준 — C:\Windows\Minidump 와 C:\Windows\MEMORY.DMP.
    /// </summary>
    public static IReadOnlyList<CrashDump> ReadSystemDumps()
    {
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Off Windows the folder comes back empty; the paths below would then point into the
        // working directory.
        if (win.Length == 0) return Array.Empty<CrashDump>();
        // A missing Minidump folder gives an empty list, and MEMORY.DMP is still checked after it.
        var list = new List<CrashDump>(ReadAll(System.IO.Path.Combine(win, "Minidump")));

        // MEMORY.DMP 는 Minidump 폴더 밖이라 따로 — 크기로 거르지 않는다.
        if (Read(System.IO.Path.Combine(win, "MEMORY.DMP")) is { } mem) list.Add(mem);

        // Sorted again because MEMORY.DMP is appended after the already ordered Minidump entries.
        return list.OrderByDescending(d => d.WrittenAt).ToArray();
    }

    /// <summary>since 이후(포함)의 시스템 덤프.</summary>
    public static IReadOnlyList<CrashDump> SinceInclusive(DateTime since)
        => ReadSystemDumps().Where(d => d.WrittenAt >= since).ToArray();
}
