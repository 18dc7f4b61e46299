using System.IO;
using TalveLor.Core.Persistence;

namespace TalveLor.Core.Bench.Ranking;

/// <summary>
/// 순위표로 보낼 측정의 대기함 — 한 줄에 한 덩이인 JSONL 파일과, 어디까지 보냈는지 적는 커서 파일.
/// </summary>
public static class RankQueue
{
    public const string OutboxName = "rank-outbox.jsonl";
    public const string CursorName = "rank-outbox.cursor";

    /// <summary>대기함에 두는 최대 줄 수. 넘으면 오래된 앞쪽을 버린다.</summary>
    public const int MaxLines = 2000;

    /// <summary>대기함에 한 덩이 덧붙인다. 개인 정보가 섞였거나 부품 열쇠가 없으면 던진다.</summary>
    public static void Enqueue(string dir, RankSubmission item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The personal-data check comes before any write, so rejected items never reach the disk.
        var leaks = item.AuditForPii();
        if (leaks.Count > 0)
            throw new ArgumentException("405 로 보낼 수 없는 자료입니다: " + string.Join(" / ", leaks), nameof(item));
        if (string.IsNullOrWhiteSpace(item.Part))
            throw new ArgumentException("부품 열쇠가 없는 기록은 보내지 않습니다", nameof(item));
        Directory.CreateDirectory(dir);
        // Compact removes line breaks so each submission stays on one JSONL line. It also
        // collapses double spaces, including any inside string values.
        var json = Compact(item.ToJson());
        File.AppendAllText(Outbox(dir), json + "\n", new System.Text.UTF8Encoding(false));
        TrimIfTooLong(dir);
    }

    /// <summary>아직 보내지 않은 덩이. 읽지 못하면 빈 목록.</summary>
    public static IReadOnlyList<string> Pending(string dir)
    {
        string path = Outbox(dir);
        if (!File.Exists(path)) return Array.Empty<string>();
        try
        {
            // The cursor counts non-blank lines, the same way MarkSent and TrimIfTooLong count
            // them, so blank lines never shift it.
            int cursor = ReadCursor(dir);
            return File.ReadLines(path)
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Skip(cursor)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    public static int PendingCount(string dir) => Pending(dir).Count;

    /// <summary>
    /// 보내지 않은 것의 앞에서부터 `count` 줄을 보낸 것으로 친다 — 커서를 옮길 뿐 줄은 지우지 않는다.
    /// </summary>
    public static void MarkSent(string dir, int count)
    {
        if (count <= 0) return;
        int lines = LineCount(dir);
        // The cursor is capped at the current line count, so a count larger than the pending lines
        // cannot push it past the end.
        int next = Math.Min(ReadCursor(dir) + count, lines);
        AtomicFile.WriteAllText(Cursor(dir), next.ToString());
    }

    /// <summary>
    /// 대기가 다 나갔으면 대기함과 커서 파일을 지운다. 지웠으면 true.
    /// </summary>
    public static bool CompactIfDrained(string dir)
    {
        // The outbox is counted inside the try, so a read failure keeps both files.
        try
        {
            if (LineCount(dir) > ReadCursor(dir)) return false;
            if (File.Exists(Outbox(dir))) File.Delete(Outbox(dir));
            if (File.Exists(Cursor(dir))) File.Delete(Cursor(dir));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// 대기함이 한계를 넘으면 오래된 앞쪽을 버리고 최신 측정을 남긴다.
    /// </summary>
    internal static void TrimIfTooLong(string dir)
    {
        try
        {
            string path = Outbox(dir);
            if (!File.Exists(path)) return;
            var lines = File.ReadAllLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            if (lines.Count <= MaxLines) return;
            int drop = lines.Count - MaxLines;
            var keptLines = lines.Skip(drop).ToList();
            // The outbox is rewritten before the cursor. If the cursor write fails, the old cursor
            // stays and is off by up to drop lines.
            AtomicFile.WriteAllText(path, string.Join("\n", keptLines) + "\n");
            string cursor = Cursor(dir);
            // With 2005 lines and the cursor at 10, drop is 5 and the cursor becomes 5, so the
            // same unsent lines stay pending.
            int next = Math.Max(0, ReadCursor(dir) - drop);     // 버린 줄만큼 커서를 당긴다
            AtomicFile.WriteAllText(cursor, next.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static string Outbox(string dir) => Path.Combine(dir, OutboxName);
    private static int LineCount(string dir)
        => File.Exists(Outbox(dir)) ? File.ReadLines(Outbox(dir)).Count(l => !string.IsNullOrWhiteSpace(l)) : 0;
    private static string Cursor(string dir) => Path.Combine(dir, CursorName);

    private static int ReadCursor(string dir)
    {
        try
        {
            string path = Cursor(dir);
            // A missing, unreadable, non-numeric or negative cursor counts as 0, so every line is
            // pending again.
            return File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out int v) && v >= 0 ? v : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>JSON 을 한 줄로 편다.</summary>
    private static string Compact(string json) => json.Replace("\r", "").Replace("\n", "").Replace("  ", " ");
}
