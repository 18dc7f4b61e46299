namespace TalveLor.Core.Report;

// <summary>
// 문서본 자동 저장 (인쇄 규격서 §10, UX 사양서 §9.6). 보고서 파일을 사용자에게 보이는 자리에
// 복사해 둔다. 폴더를 만들 수 없어도 성적서는 이미 기록 폴더에 남아 있으니, 실패해도 알림만 남기고
// 검사는 끝난다.
// </summary>
public static class Delivery
{
    /// <summary>
    /// 바탕화면에 만드는 문서본 폴더 이름(UX 사양서 §9.1, 인쇄 규격서 §10.1 — 한국어 고정).
    /// 기능이 열리지 않은 상점에서는 이전 이름을 그대로 두어 옛 설치를 건드리지 않는다.
    /// </summary>
    public static string FolderName => FeatureGate.CanIssueCertificate ? "출고보고서" : "럭스체크 결과";

    /// <summary>
    /// 문서본 폴더 위치 재정의(설정의 「저장 폴더」). 비어 있으면 바탕화면 기본.
    /// 기록 폴더는 옮기지 않는다.
    /// </summary>
    public static string? Override
    {
        get;
        set;
    }

    /// <summary>문서본을 모으는 최상위 폴더 — 바탕화면 또는 설정으로 옮긴 자리.</summary>
    public static string RootFolder() => RootFolder(Override);

    /// <summary>문서본 최상위 폴더. overrideDir이 비어 있지 않으면 그 자리 아래에 만든다.
    /// 설정 화면이 실제 기본 자리를 코드와 같은 좌표로 보여 주도록 열어 둔다.</summary>
    public static string RootFolder(string? overrideDir)
    {
        // Only a null or empty override falls back to the desktop; a whitespace-only override
        // trims to empty and Path.Combine then yields a relative folder name.
        string root = !string.IsNullOrEmpty(overrideDir) ? overrideDir.Trim()
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        return Path.Combine(root, FolderName);
    }

    /// <summary>출고일 날짜 폴더.</summary>
    public static string DayFolder(DateTime when) =>
        Path.Combine(RootFolder(), when.ToString("yyyy-MM-dd"));

    /// <summary>파일 이름 — 금지 문자는 '_'로 바꾸고, 시리얼이 비면 "무번호", 꼬리표는 비면 안 붙는다.</summary>
    public static string FileNameFor(string? serial, DateTime when, string ext, string tag = "")
    {
        var bad = Path.GetInvalidFileNameChars();
        string part(string? s) =>
            new string((s ?? "").Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
        var name = part(serial);
        if (name.Length == 0) name = "무번호";
        var tagged = part(tag);
        return tagged.Length == 0
            ? $"{when:yyyy-MM-dd}_{name}{ext}"
            : $"{when:yyyy-MM-dd}_{name}_{tagged}{ext}";
    }

    /// <summary>
    /// 보고서가 썼던 파일을 날짜별 문서본 폴더로 복사한다. 복사할 수 없으면
    /// 그 파일은 검사 기록 폴더에 그대로 있다고 알린다.
    /// </summary>
    /// <param name="sourceFiles">보고서에 적은 파일 — 존재하지 않는 경로는 건너뛴다.</param>
    /// <param name="serial">보드 시리얼 — 파일 이름에 쓴다(비어 있으면 "무번호").</param>
    /// <param name="when">검사 시각 — 날짜 폴더와 파일 이름에 쓴다.</param>
    public static Delivered Copy(IEnumerable<ReportFile>? sourceFiles, string? serial, DateTime when)
    {
        // Uses the configured root through Override; the fallback below passes null to force the
        // desktop.
        string folder = DayFolder(when);
        var files = new List<string>();
        var blocked = new List<string>();
        string? note = null;

        if (!TryMakeFolder(folder))
        {
            string attempted = folder;
            // The fallback keeps the same date folder name, only the root changes.
            folder = Path.Combine(RootFolder(null), when.ToString("yyyy-MM-dd"));   // 바탕화면으로 되돌린다
            if (!TryMakeFolder(folder))
                return new Delivered(folder, [], "「" + FolderName + "」 폴더를 만들지 못했습니다 — 성적서는 검사 기록 폴더에 그대로 있습니다");
            // This note is reported only if no file is blocked; a blocked-file message replaces
            // it.
            note = "설정하신 폴더(" + attempted + ")를 쓸 수 없어 바탕화면에 저장했습니다";
        }

        // Missing or blank paths are dropped silently and are not listed as blocked.
        var sources = (sourceFiles ?? []).Where(x => !string.IsNullOrWhiteSpace(x.Path) && File.Exists(x.Path)).ToList();

        // 다시 검사하면 같은 이름이 있다 — 이전 보고서를 덮어쓰지 않고 한 벌 전체에 같은 번호를 붙인다.
        int? suffix = FreeSuffix(folder, serial, when, sources);

        foreach (var src in sources)
        {
            try
            {
                // Suffix 1 adds nothing, so the first copy of a day has the plain name.
                var dest = suffix == null ? null : Path.Combine(folder, Numbered(FileNameFor(serial, when, Path.GetExtension(src.Path), src.Tag), suffix.Value));
                if (dest == null)
                {
                    blocked.Add(Path.GetFileName(src.Path));
                    continue;   // 1~99번을 다 썼으면 — 쓰던 보고서를 덮어쓰지 말고 검사 기록 폴더에 남긴다.
                }
                // overwrite false keeps an earlier copy if a file appeared after FreeSuffix
                // checked; that raises IOException and the file is reported as blocked.
                File.Copy(src.Path, dest, overwrite: false);
                files.Add(dest);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                blocked.Add(Path.GetFileName(src.Path));
            }
        }

        string? error = blocked.Count > 0
            ? $"{blocked.Count}개 파일을 옮기지 못했습니다 ({string.Join(" · ", blocked)}) — " +
              "원본은 검사 기록 폴더에 그대로 있습니다"
            : note;
        // Folder is the one actually used, which may be the desktop fallback.
        return new Delivered(folder, files, error);
    }

    // <summary>
    // 보고서 한 벌의 파일 — 파일명 꼬리표(Tag)를 붙들어 둔다(선택 보고서는 "경량"·"최종" 표식이 있어야 한다,
    // 인쇄 규격서 §1.5).
    // </summary>
    public readonly record struct ReportFile(string Path, string Tag = "");

    /// <summary>복사 결과 — 폴더, 복사한 파일, 알릴 말(없으면 null).</summary>
    public sealed record Delivered(string Folder, IReadOnlyList<string> Files, string? Error)
    {
        /// <summary>
        /// Ok needs at least one copied file, so an empty source list is not Ok even without error.
        /// </summary>
        public bool Ok => Error == null && Files.Count > 0;
    }

    // <summary>만들 수 없으면 false — 원시 예외가 인쇄 종료까지 번지게 두지 않는다(인쇄 규격서 §10.2; 폴더 자리가
    // 파일로 막혀 있어도 여기서 받아낸다).</summary>
    private static bool TryMakeFolder(string folder)
    {
        try
        {
            // CreateDirectory succeeds if the folder already exists, so a repeated run reuses the
            // day folder.
            Directory.CreateDirectory(folder);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>파일명 중복 방지 — 1번이면 그대로, 그 밖에는 확장자 앞에 "-번호"를 끼워 넣는다.</summary>
    internal static string Numbered(string fileName, int n) =>
        n <= 1 ? fileName : Path.GetFileNameWithoutExtension(fileName) + "-" + n + Path.GetExtension(fileName);

    /// <summary>보고서 한 벌의 파일이 모두 비어 있는 첫 번호(1~99)를 찾는다. 없으면 null.</summary>
    private static int? FreeSuffix(string folder, string? serial, DateTime when, IReadOnlyList<ReportFile> sources)
    {
        // With no sources, 1 is returned without looking at the folder.
        if (sources.Count == 0) return 1;
        // A number is taken only if no file of the set exists under it; names for n = 1 have no
        // suffix, then "-2" up to "-99".
        for (int n = 1; n <= 99; n++)
        {
            bool clear = true;
            foreach (var src in sources)
            {
                var name = Numbered(FileNameFor(serial, when, Path.GetExtension(src.Path), src.Tag), n);
                if (File.Exists(Path.Combine(folder, name))) { clear = false; break; }
            }
            if (clear) return n;
        }
        return null;
    }
}
