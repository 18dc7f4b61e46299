using System.Diagnostics;

namespace TalveLor.Core.Report;

/// <summary>
/// 성적서 HTML 을 Microsoft Edge 의 headless 인쇄기능으로 PDF 로 바꾼다.
///
/// 별도 PDF 라이브러리 없이 Windows 에 깔린 Edge 를 쓴다. 그래서 브라우저로
/// 보이는 성적서와 PDF 사이에 차이가 없다.
///
/// HTML 단독 출력은 그대로 남는다. PDF 는 그 옆에 하나 더 생기는 것뿐이다.
/// </summary>
public static class PdfExport
{
    /// <summary>
    /// Edge 가 끝난 뒤 남은 정리가 마무리되도록 한 번 더 기다리는 시간(ms).
    /// </summary>
    public const int DrainMs = 2000;

    /// <summary>나중에 폴더를 정리할 때 우리가 만든 것만 고르기 위한 표식.</summary>
    private const string ProfilePrefix = "talvelor_edge_";

    /// <summary>
    /// 쓰기가 끝나기를 기다린다. 파일이 생기면 바로 돌아온다.
    /// 경로·시간을 인자로 받는 이유는 이 동작을 실제 지연 없이 검증하기 위해서다.
    /// </summary>
    internal static bool WaitForFile(string path, TimeSpan grace)
    {
        // The deadline is fixed once from grace, so a zero or negative grace skips the loop and
        // only the final check below runs.
        var until = DateTime.UtcNow + grace;
        while (DateTime.UtcNow < until)
        {
            try
            {
                if (File.Exists(path) && new FileInfo(path).Length > 0)
                    return true;
            }
            catch (IOException) { /* 또 다른 프로세스가 막 닫는 중 — 잠시 뒤 다시 본다 */ }
            // Polls every 150 ms; with the 5 s FileGrace that is at most about 33 checks.
            Thread.Sleep(150);
        }
        // One last look after the deadline so a file finished during the final sleep still counts.
        try { return File.Exists(path) && new FileInfo(path).Length > 0; }
        catch (IOException) { return false; }
    }

    /// <summary>쓰기가 끝나기를 기다리는 최대 시간.</summary>
    public static readonly TimeSpan FileGrace = TimeSpan.FromSeconds(5);

    /// <summary>
    /// 보통 32비트로 깔려 "x86" 경로에 있지만 64비트 표준 경로도 함께 본다.
    /// </summary>
    private static readonly string[] EdgeCandidates =
    {
        @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
        @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
    };

    /// <summary>Edge 실행 파일을 찾는다. 없으면 null — 호출부는 HTML 단독 출력으로 내려간다.</summary>
    public static string? FindEdge()
    {
        // The fixed install paths are tried before PATH, so a copy found on PATH is used only when
        // neither exists.
        foreach (var c in EdgeCandidates)
            if (File.Exists(c)) return c;

        // PATH 에 있으면 거기서도 찾는다(드문 설치 형태).
        foreach (var dir in Environment.GetEnvironmentVariable("PATH")?.Split(Path.PathSeparator)
                            ?? Array.Empty<string>())
        {
            try
            {
                // Trim drops stray spaces around PATH entries; an empty entry combines to a bare
                // "msedge.exe" relative to the working directory.
                var p = Path.Combine(dir.Trim(), "msedge.exe");
                if (File.Exists(p)) return p;
            }
            catch (ArgumentException) { /* 잘못된 PATH 항목 — 건너뜀 */ }
        }
        return null;
    }

    /// <summary>
    /// 변환이 한 번 실패해도 바로 포기하지 않고, 간격을 늘려 가며 다시 시도한다.
    /// 횟수에 한도가 있는 이유는 실패가 반복될 때 무한히 매달리지 않기 위해서다.
    /// </summary>
    public static PdfResult FromHtmlWithRetry(string htmlPath, string? pdfPath = null,
                                              TimeSpan? timeout = null, int attempts = 3)
    {
        var last = new PdfResult(false, null, "시도하지 않았습니다");
        // At least one attempt is made even if attempts is zero or negative, though the failure
        // message still reports the value passed in.
        for (var i = 0; i < Math.Max(1, attempts); i++)
        {
            // The wait grows linearly: 1.5 s before the second try, 3 s before the third, 4.5 s in
            // total for three attempts.
            if (i > 0)
                // 프로필 정리·파일 핸들 해제처럼, 시간이 지나면 풀리는 원인이 대부분이다.
                // 바로 다시 하면 같은 곳에서 또 넘어진다.
                Thread.Sleep(1_500 * i);

            last = FromHtml(htmlPath, pdfPath, timeout);
            if (last.Ok)
            {
                // A later success keeps Ok and the path but replaces Reason, so callers can tell a
                // retry was needed.
                if (i > 0) return last with { Reason = $"{i + 1}번째 시도에서 성공" };
                return last;
            }
        }
        return last with { Reason = $"{attempts}회 시도 실패 — {last.Reason}" };
    }

    /// <summary>
    /// HTML 을 PDF 로 변환한다. 변환기의 종료 코드를 믿지 않고 실제로 파일이
    /// 생겼는지로 판정한다.
    /// </summary>
    public static PdfResult FromHtml(string htmlPath, string? pdfPath = null,
                                     TimeSpan? timeout = null)
    {
        if (!File.Exists(htmlPath))
            return new PdfResult(false, null, "성적서 HTML 파일이 없습니다: " + htmlPath);

        var edge = FindEdge();
        if (edge is null)
            return new PdfResult(false, null, "Edge 를 찾지 못했습니다 — HTML 을 브라우저에서 열어 인쇄하면 같은 PDF 가 나옵니다");

        // By default the PDF lands next to the HTML with the same name, overwriting an earlier PDF
        // of that name.
        pdfPath ??= Path.ChangeExtension(htmlPath, ".pdf");
        var limit = timeout ?? TimeSpan.FromSeconds(60);

        // 이전에 우리가 만든 임시 폴더가 남아 있으면 지운다.
        SweepOldProfiles();

        // 매 변환마다 폴더를 따로 쓴다. 이미 떠 있는 다른 브라우저와 서로 영향이 없다.
        var userData = Path.Combine(Path.GetTempPath(),
            ProfilePrefix + Guid.NewGuid().ToString("N")[..10]);

        // Paths are wrapped in double quotes so spaces in the temp folder or output path do not
        // split arguments.
        var args = string.Join(' ', new[]
        {
            "--headless=new",        // 창을 띄우지 않고 렌더 엔진만 쓴다
            "--disable-gpu",         // 화면이 없는 환경에서 초기화가 멈추는 것을 막는다
            "--no-first-run",
            "--no-default-browser-check",

            // 렌더 단계의 지연 원인이 되지 않도록 꺼 둔다.
            "--disable-extensions",
            "--disable-sync",
            "--no-pdf-header-footer",

            // 성적서는 글자와 수치만으로 완결된다. 외부 리소스 요청을 막는다.
            "--host-resolver-rules=\"MAP * ~NOTFOUND\"",

            "--user-data-dir=\"" + userData + "\"",
            "--print-to-pdf=\"" + pdfPath + "\"",
            "\"" + ToFileUrl(htmlPath) + "\"",
        });

        // userData is created by Edge, not here; the finally block deletes it on every exit path,
        // including timeouts and exceptions.
        try
        {
            // 이전 실행의 PDF 가 남아 있으면 이번 결과로 오인하지 않도록 먼저 지운다.
            if (File.Exists(pdfPath)) File.Delete(pdfPath);

            // 종료하지 못한 이전 변환의 핸들을 정리한다.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = edge,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (p is null) return new PdfResult(false, null, "Edge 프로세스를 시작하지 못했습니다");

            // stdout·stderr 는 비동기로 받는다. 종료 코드는 출력 수령과 독립한다.
            var stdout = new System.Text.StringBuilder();
            var stderr = new System.Text.StringBuilder();
            // Handlers are attached before BeginOutputReadLine; a null Data marks end of stream
            // and is skipped.
            p.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();

            // TotalMilliseconds is cast to int, so timeouts above about 24.8 days would overflow.
            if (!p.WaitForExit((int)limit.TotalMilliseconds))
            {
                // Killing the whole tree matters because Edge spawns child processes that would
                // otherwise keep the profile folder locked.
                try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                return new PdfResult(false, null, $"PDF 변환이 {limit.TotalSeconds:0}초를 넘겼습니다");
            }

            // 종료와 파일 기록 완료가 순서대로 일어난다고 가정하지 않는다.
            try { p.WaitForExit(DrainMs); } catch (InvalidOperationException) { }

            // 종료 코드가 0이어도 기록이 끝나기 전일 수 있으므로 기다린다.
            // 파일이 생기면 대기는 바로 풀린다.
            WaitForFile(pdfPath, FileGrace);

            // 파일이 실제로 생겼는지 확인한다. 종료 코드를 단독 성공 기준으로 삼지 않는다.
            if (!File.Exists(pdfPath) || new FileInfo(pdfPath).Length == 0)
            {
                // Only the last three stderr lines go into the reason to keep it short.
                var tail = Tail(stderr.ToString());
                var why = string.IsNullOrEmpty(tail) ? " (Edge 가 아무 메시지도 남기지 않았습니다)" : " — " + tail;
                return new PdfResult(false, null, $"PDF 가 만들어지지 않았습니다 (종료 코드 {p.ExitCode}){why}");
            }

            return new PdfResult(true, pdfPath, null);
        }
        catch (Exception ex)
        {
            return new PdfResult(false, null, "PDF 변환 실패: " + ex.Message);
        }
        finally
        {
            // Deletion failures are left for SweepOldProfiles, which later removes folders with
            // this prefix.
            try { if (Directory.Exists(userData)) Directory.Delete(userData, recursive: true); }
            catch (IOException) { /* 다음 Sweep 에서 정리됨 */ }
            catch (UnauthorizedAccessException) { /* 같은 이유 */ }
        }
    }

    // file:// URL 로 바꾼다. 한글 경로가 깨지지 않도록 인코딩된다.
    public static string ToFileUrl(string path) =>
        new Uri(Path.GetFullPath(path)).AbsoluteUri;

    private static string Tail(string s, int lines = 3)
    {
        // Empty or whitespace-only stderr yields an empty string, which the caller turns into a
        // "no message" note.
        if (string.IsNullOrWhiteSpace(s)) return "";
        var arr = s.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return string.Join(" / ", arr.TakeLast(lines));
    }

    /// <summary>
    /// 이전 실행이 남긴 임시 프로필 폴더를 지운다.
    ///
    /// 실행마다 폴더가 새로 생기기 때문에, 지우지 않으면 %TEMP% 에 계속 쌓인다.
    ///
    /// 우리가 만든 것임을 아는 이름만 고르고, 최근에 쓰인 것은 지우지 않는다.
    /// 지우지 못한 폴더는 건너뛴다. 반환값은 지운 폴더 수다.
    /// </summary>
    public static int SweepOldProfiles(TimeSpan? olderThan = null)
    {
        // Local time is used because Directory.GetLastWriteTime returns local time; a folder
        // written within the last 10 minutes may belong to a running conversion.
        var cutoff = DateTime.Now - (olderThan ?? TimeSpan.FromMinutes(10));
        var removed = 0;
        try
        {
            var tmp = Path.GetTempPath();
            // The prefix filter keeps the sweep from touching any other folder in TEMP.
            foreach (var dir in Directory.EnumerateDirectories(tmp, ProfilePrefix + "*"))
            {
                try
                {
                    if (Directory.GetLastWriteTime(dir) > cutoff) continue;
                    Directory.Delete(dir, recursive: true);
                    removed++;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // 실행 중이거나 핸들이 남아 있으면 건너뛴다.
                    // 해당 폴더는 다음에 정리된다.
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // 정리는 보조 작업이다. 실패해도 변환은 계속한다.
        }
        return removed;
    }
}
