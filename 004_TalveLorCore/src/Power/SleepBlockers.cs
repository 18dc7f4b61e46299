/*
 * Runs powercfg /requests, decoding its output with the console's OEM code page, and parses the
 * result into blockers. Parse tracks the current section heading and keeps only bracketed entries
 * under SYSTEM or AWAYMODE. Describe turns a given list, or a fresh detection, into one
 * user-facing sentence.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TalveLor.Core.Power;

public static class SleepBlockers
{
    [DllImport("kernel32.dll")]
    private static extern uint GetOEMCP();

    public static IReadOnlyList<SleepBlocker>? Detect(int timeoutMs = 5000)
    {
        ToolRun run = ConsoleTool.Run("powercfg.exe", "/requests", timeoutMs, OemEncoding());
        // A failed run gives null, which Describe reports as an unknown cause, unlike an empty
        // list.
        if (!run.Ok) { return null; }
        return Parse(run.StdOut);
    }

    private static Encoding? OemEncoding()
    {
        try
        {
            // Registering the code-pages provider lets GetEncoding resolve legacy OEM pages. If
            // the page can't be resolved, null is passed to ConsoleTool.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding((int)GetOEMCP());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or EntryPointNotFoundException or DllNotFoundException)
        {
            return null;
        }
    }

    public static IReadOnlyList<SleepBlocker> Parse(string output)
    {
        var blockers = new List<SleepBlocker>();
        if (string.IsNullOrWhiteSpace(output)) { return blockers; }

        var section = string.Empty;
        foreach (var raw in output.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0) { continue; }

            // 섹션 머리글은 ':'로 끝나고, 항목은 '['로 시작한다.
            if (line.EndsWith(':') && !line.StartsWith('['))
            {
                // Headings are upper-cased, so matching against Blocking ignores case; for
                // example, "System:" becomes "SYSTEM".
                section = line.TrimEnd(':').Trim().ToUpperInvariant();
                continue;
            }

            // Lines before any heading have an empty section, and those lines are skipped along
            // with entries from non-blocking sections.
            if (!Array.Exists(Blocking, s => s == section) || !line.StartsWith('[')) { continue; }

            var close = line.IndexOf(']');
            if (close < 0) { continue; }
            var kind = line[1..close];
            var detail = line[(close + 1)..].Trim();
            if (detail.Length == 0) { continue; }

            // Only the text after the last backslash is kept; for example, "[PROCESS]
            // C:\App\tool.exe" gives kind "PROCESS" and name "tool.exe".
            var name = detail.Contains('\\') ? detail[(detail.LastIndexOf('\\') + 1)..] : detail;
            blockers.Add(new SleepBlocker(section + "/" + kind, name));
        }
        return blockers;
    }

    private static readonly string?[] Blocking =
    [
        "SYSTEM",
        "AWAYMODE",
    ];

    /// <summary>사람이 읽을 한 줄.</summary>
    public static string Describe(IReadOnlyList<SleepBlocker>? blockers = null)
    {
        var current = blockers ?? Detect();
        if (current is null) { return "다른 프로그램이 절전을 막고 있을 수 있습니다 (원인을 확인하지 못했습니다)"; }
        if (current.Count == 0) { return "절전을 막는 프로그램은 찾지 못했습니다 — 전원 옵션 또는 메인보드 설정을 확인하세요"; }
        // Names are de-duplicated and capped at three.
        var names = string.Join(" · ", current.Select(static b => b.Who).Distinct().Take(3));
        return $"{names} 이(가) 절전을 막고 있습니다";
    }
}
