/*
 * Keeps signed reports that have not been uploaded as file pairs in one directory: an HTML body
 * and a JSON metadata file, both named by the item's token. Enqueue first prunes entries older
 * than MaxAge, measured from the new item's QueuedAt. It then refuses once MaxItems readable
 * entries are waiting, and writes the body before the metadata. Pending rebuilds the queue on
 * every call from the metadata files, skipping unreadable ones and any whose body is gone, and
 * sorts by QueuedAt. Remove deletes both files of a token, and Prune combines Pending and Remove
 * to drop stale entries.
 */
using System.IO;
using System.Text.Json;

namespace TalveLor.Core.Report;

/// <summary>
/// 서버로 아직 올리지 못한 서명된 보고서를 담아 두는 상자.
/// </summary>
public static class ReportOutbox
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(60);

    public const int MaxItems = 500;

    public sealed record Item(string Token, string Serial, string Grade, string Verdict,
                              DateTime FinishedAt, string Operator, DateTime QueuedAt);

    /// <summary>서명된 보고서 한 장을 상자에 넣는다.</summary>
    /// <returns>저장됨. 상자가 가득 찼거나 쓰지 못하면 false.</returns>
    public static bool Enqueue(string dir, Item item, string html)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrWhiteSpace(item.Token)) return false;
        if (string.IsNullOrEmpty(html)) return false;
        try
        {
            Directory.CreateDirectory(dir);
            // Pruning before the count lets stale entries free room, so the cap counts only
            // entries younger than MaxAge relative to item.QueuedAt. For example, with 500 waiting
            // and one of them queued 61 days earlier, the new item is accepted.
            Prune(dir, item.QueuedAt);
            if (Pending(dir).Count >= MaxItems) return false;
            // The body is written first. If the metadata write then fails, the lone body file is
            // never listed, because Pending starts from .json files only. An existing token has
            // both of its files overwritten.
            File.WriteAllText(Body(dir, item.Token), html, new System.Text.UTF8Encoding(false));
            File.WriteAllText(Meta(dir, item.Token), JsonSerializer.Serialize(item, Json),
                new System.Text.UTF8Encoding(false));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or NotSupportedException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>올릴 차례를 기다리는 항목, 넣은 순서대로. 본문이 사라진 항목은 보이지 않는다 — 올릴 수 없는 줄은 없는 줄이다.</summary>
    public static IReadOnlyList<Item> Pending(string dir)
    {
        if (!Directory.Exists(dir)) return Array.Empty<Item>();
        var list = new List<Item>();
        foreach (var file in Directory.EnumerateFiles(dir, "*.json"))
        {
            try
            {
                var i = JsonSerializer.Deserialize<Item>(File.ReadAllText(file));
                // Metadata that parses to null or has no token is passed over.
                if (i == null || string.IsNullOrWhiteSpace(i.Token)) continue;
                // Metadata whose body file is missing is hidden rather than reported.
                if (!File.Exists(Body(dir, i.Token))) continue;
                list.Add(i);
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { _ = 0; }
        }
        return list.OrderBy(i => i.QueuedAt).ToList();
    }

    public static int PendingCount(string dir) => Pending(dir).Count;

    /// <summary>서명된 보고서 본문. 없거나 읽지 못하면 null.</summary>
    public static string? ReadBody(string dir, string token)
    {
        try
        {
            var p = Body(dir, token);
            return File.Exists(p) ? File.ReadAllText(p) : null;
        }
        // 그런 종이가 없다.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static void Remove(string dir, string token)
    {
        foreach (var p in new[] { Meta(dir, token), Body(dir, token) })
        {
            try { if (File.Exists(p)) File.Delete(p); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _ = 0; }
        }
    }

    /// <summary><see cref="MaxAge"/> 보다 오래 기다린 항목을 버린다.</summary>
    /// <param name="now">나이를 잴 기준 시각.</param>
    /// <returns>버린 항목 수.</returns>
    public static int Prune(string dir, DateTime now)
    {
        var n = 0;
        foreach (var i in Pending(dir))
            if (now - i.QueuedAt > MaxAge) { Remove(dir, i.Token); n++; }
        return n;
    }

    private static string Meta(string dir, string token) => Path.Combine(dir, token + ".json");
    private static string Body(string dir, string token) => Path.Combine(dir, token + ".html");

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
}
