using System.IO;
using System.Text;
using TalveLor.Core.Persistence;

namespace TalveLor.Core.Field;

/// <summary>리포트를 파일에 대기시켰다가 다음에 전송이 성공할 때 같이 보내는 장부.
///
/// 한 줄이 리포트 하나(JSON)이다. 빈 줄은 건너뛴다 — 전송이 막혀도 갈무리·표시가 멈추면 안 된다.</summary>
public static class FieldReportQueue
{
    /// <summary>
    /// Each line holds one report serialized to JSON; Pending drops blank lines, so a stray empty
    /// line costs nothing.
    /// </summary>
    public const string OutboxName = "field-outbox.jsonl";
    public const int MaxLines = 2000;     // 넘치면 오래된 건 잘려 나간다

    private static string Outbox(string dir) => Path.Combine(dir, OutboxName);

    /// <summary>보낼 가치가 있는 리포트만 대기열에 쌓는다.</summary>
    public static bool Enqueue(string dir, FieldReport report)
    {
        // PII is checked before any I/O, so a report carrying personal data throws instead of ever
        // reaching the file.
        ArgumentNullException.ThrowIfNull(report);
        if (!report.WorthSending()) return false;

        var pii = report.AuditForPii();
        if (pii.Count > 0)
            throw new ArgumentException("필드 리포트에 개인정보가 섞여 보내지 않습니다: " + string.Join(" / ", pii), nameof(report));
        try
        {
            Directory.CreateDirectory(dir);
            // Newlines are flattened to spaces because one line must hold exactly one report; an
            // embedded newline would split it into two unreadable entries.
            var line = report.ToJson().Replace("\n", " ").Replace("\r", " ");
            File.AppendAllText(Outbox(dir), line + "\n", new UTF8Encoding(false));
            // Trimming runs after the append, so the newest report is never the one cut; with 2001
            // lines the oldest one goes.
            TrimIfHuge(dir);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A disk failure returns false rather than throwing, so a blocked outbox never stops
            // the run.
            return false;
        }
    }

    /// <summary>대기 중인 줄들(빈 줄은 뺀다) — 보낼 순서대로.</summary>
    public static IReadOnlyList<string> Pending(string dir)
    {
        var p = Outbox(dir);
        if (!File.Exists(p)) return Array.Empty<string>();
        try
        {
            // ToArray reads the whole file now, so the file handle is released before the caller
            // sends anything.
            return File.ReadLines(p).Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    public static int PendingCount(string dir) => Pending(dir).Count;

    /// <summary>남은 줄로 큐를 교체한다(전송이 일부 성공했을 때). 비우면 파일을 없앤다.</summary>
    public static void Replace(string dir, IReadOnlyList<string> keep)
    {
        var p = Outbox(dir);
        try
        {
            // An empty keep list deletes the file instead of writing a lone newline.
            if (keep.Count == 0)
            {
                if (File.Exists(p)) File.Delete(p);
                return;
            }
            // Written atomically so a crash mid-write leaves either the old queue or the new one,
            // never half of each.
            AtomicFile.WriteAllText(p, string.Join('\n', keep) + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* 엎지 못함 — 다음번에 다시 시도 */ }
    }

    public static void Clear(string dir)
    {
        try { if (File.Exists(Outbox(dir))) File.Delete(Outbox(dir)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>큐가 한계(MaxLines)를 넘으면 오래된 줄부터 잘라낸다.</summary>
    private static void TrimIfHuge(string dir)
    {
        try
        {
            var p = Outbox(dir);
            var all = File.ReadAllLines(p);
            if (all.Length <= MaxLines) return;
            // Skip keeps the last MaxLines lines, e.g. 2005 lines keeps lines 6 to 2005.
            var kept = all.Skip(all.Length - MaxLines).ToArray();
            AtomicFile.WriteAllText(p, string.Join("\n", kept) + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
