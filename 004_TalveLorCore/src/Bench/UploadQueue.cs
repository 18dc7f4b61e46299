using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using TalveLor.Core.Persistence;

namespace TalveLor.Core.Bench;

/// <summary>
/// The outbound upload queue.
///
/// <para>
/// A snapshot is written to a local outbox before any network attempt, and the
/// sender acknowledges leading lines once the server has taken them. The queue
/// itself carries no network code, so the durability decision is here and is
/// testable.
/// </para>
///
/// <para>
/// <c>AuditForUpload</c> is the last line: a snapshot it refuses never reaches
/// this file.
/// </para>
/// </summary>
public static class UploadQueue
{
    /// <summary>One JSON object per line.</summary>
    public const string OutboxName = "outbox.jsonl";

    /// <summary>How many leading lines have been confirmed sent.</summary>
    public const string CursorName = "outbox.cursor";

    /// <summary>
    /// Persists a snapshot before any network attempt. After this returns, a lost
    /// connection or a crash cannot lose the record.
    ///
    /// <para>
    /// Compacted to one line, so each record is one line of the outbox.
    /// </para>
    /// </summary>
    public static void Enqueue(string dir, BenchSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The audit runs before anything is written, so a refused snapshot never touches the
        // outbox.
        if (snapshot.AuditForUpload() is { Count: > 0 } refused)
            throw new ArgumentException("405 로 보낼 수 없는 데이터입니다: " + string.Join(" / ", refused), nameof(snapshot));
        if (string.IsNullOrWhiteSpace(snapshot.ConfigKey))
            throw new ArgumentException("구성 열쇠가 없는 기록은 보내지 않습니다", nameof(snapshot));

        Directory.CreateDirectory(dir);
        // Appending keeps earlier lines in place, so the cursor's count of leading lines stays
        // valid. The UTF-8 encoding is created without a BOM, so no marker bytes end up in the
        // outbox.
        File.AppendAllText(Outbox(dir), Compact(snapshot.ToJson()) + "\n", new UTF8Encoding(false));
    }

    /// <summary>Non-blank lines past the cursor, oldest first.</summary>
    public static IReadOnlyList<string> Pending(string dir)
    {
        var path = Outbox(dir);
        if (!File.Exists(path)) return Array.Empty<string>();
        try
        {
            int skip = ReadCursor(dir);
            // Blank lines are filtered out before skipping, matching how MarkSent counts, so the
            // cursor and the pending list agree.
            return File.ReadLines(path)
                       .Where(l => !string.IsNullOrWhiteSpace(l))
                       .Skip(skip)
                       .ToArray();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // When the outbox cannot be read, it reports nothing pending instead of throwing into
            // the sender.
            return Array.Empty<string>();
        }
    }

    public static int PendingCount(string dir) => Pending(dir).Count;

    /// <summary>
    /// Acknowledges leading lines the server took. Written atomically; a lost
    /// cursor only re-sends records.
    /// </summary>
    public static void MarkSent(string dir, int count)
    {
        if (count <= 0) return;
        int total = LineCount(dir);
        // The cursor is capped at the number of real lines, so over-acknowledging cannot skip
        // records appended later.
        int acked = Math.Min(ReadCursor(dir) + count, total);
        AtomicFile.WriteAllText(Cursor(dir), acked.ToString());
    }

    /// <summary>Removes both files once drained; returns whether it did. Ack alone leaves the file growing forever.</summary>
    public static bool CompactIfDrained(string dir)
    {
        // Deleting while anything is still pending would lose unsent records.
        try
        {
            if (LineCount(dir) > ReadCursor(dir)) return false;
            if (File.Exists(Outbox(dir))) File.Delete(Outbox(dir));
            if (File.Exists(Cursor(dir))) File.Delete(Cursor(dir));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string Outbox(string dir) => Path.Combine(dir, OutboxName);
    private static int LineCount(string dir)
        => File.Exists(Outbox(dir)) ? File.ReadLines(Outbox(dir)).Count(l => !string.IsNullOrWhiteSpace(l)) : 0;
    private static string Cursor(string dir) => Path.Combine(dir, CursorName);
    private static int ReadCursor(string dir)
    {
        try
        {
            // An unreadable, garbled or negative cursor reads as zero, which only leads to records
            // being sent again.
            return File.Exists(Cursor(dir)) && int.TryParse(File.ReadAllText(Cursor(dir)).Trim(), out int n) && n > 0 ? n : 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>Re-serializes as UTF-8 with no indentation, so the record is one line.</summary>
    private static string Compact(string json)
    {
        using var doc = JsonDocument.Parse(json);
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            doc.WriteTo(w);
        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
