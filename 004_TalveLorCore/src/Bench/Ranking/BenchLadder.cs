/*
 * Parses a JSON array of benchmark results into LadderEntry records and ranks them. Entries
 * missing kind, part, run or metric, or with a score that is not a finite positive number, are
 * dropped. For keeps the entries that match kind, run and metric exactly, keeps the best one per
 * part, and sorts them by score in the chosen direction. InsertAt counts how many entries in that
 * ladder beat a given score, which is the rank the score would take. Data flows from Parse to For
 * to InsertAt.
 */
using System.Text.Json.Serialization;

namespace TalveLor.Core.Bench.Ranking;

public static class BenchLadder
{
    private sealed class EntryDto
    {
        [JsonPropertyName("kind")]   public string? Kind { get; set; }
        [JsonPropertyName("part")]   public string? Part { get; set; }
        [JsonPropertyName("name")]   public string? Name { get; set; }
        [JsonPropertyName("run")]    public string? Run { get; set; }
        [JsonPropertyName("metric")] public string? Metric { get; set; }
        [JsonPropertyName("score")]  public double Score { get; set; }
        [JsonPropertyName("cond")]   public string? Cond { get; set; }
        [JsonPropertyName("at")]     public string? At { get; set; }
    }

    public static IReadOnlyList<LadderEntry> Parse(string? json)
    {
        // Null, empty or whitespace input returns an empty list without any attempt to
        // deserialize.
        if (string.IsNullOrWhiteSpace(json)) return Array.Empty<LadderEntry>();
        List<EntryDto>? raw;
        try
        {
            raw = System.Text.Json.JsonSerializer.Deserialize<List<EntryDto>>(json);
        }
        catch (System.Text.Json.JsonException)
        {
            // Неожиданная раскладка JSON — вернём пустой список вместо падения.
            return Array.Empty<LadderEntry>();
        }
        // A literal JSON null deserializes to a null list, which is treated like empty input.
        if (raw is null) return Array.Empty<LadderEntry>();

        var result = new List<LadderEntry>();
        foreach (var e in raw)
        {
            if (string.IsNullOrEmpty(e.Kind) || string.IsNullOrEmpty(e.Part) ||
                string.IsNullOrEmpty(e.Run) || string.IsNullOrEmpty(e.Metric)) continue;
            // This rejects NaN, infinities, zero and negatives; a missing "score" deserializes to
            // 0, so it is dropped here too.
            if (!double.IsFinite(e.Score) || e.Score <= 0) continue;
            // A missing Name, Cond or At becomes an empty string, so LadderEntry never holds null
            // for them.
            result.Add(new LadderEntry(e.Kind, e.Part, e.Name ?? "", e.Run, e.Metric, e.Score, e.Cond ?? "", e.At ?? ""));
        }
        return result;
    }

    /// <summary>Записи с заданными kind/run/metric, по одной лучшей на модель,
    /// отсортированные от лучшего к худшему (lowerIsBetter — меньше = лучше).</summary>
    public static IReadOnlyList<LadderEntry> For(IReadOnlyList<LadderEntry> all, string kind, string run, string metric, bool lowerIsBetter)
    {
        var filtered = all.Where(e => string.Equals(e.Kind, kind, StringComparison.Ordinal)
                                      && string.Equals(e.Run, run, StringComparison.Ordinal)
                                      && string.Equals(e.Metric, metric, StringComparison.Ordinal))
                          .ToList();

        var byPart = new Dictionary<string, LadderEntry>();
        foreach (var e in filtered)
        {
            // Replacement needs a strictly better score, so ties keep the entry seen first: with
            // lowerIsBetter, scores 12, 10, 10 for one part keep the first 10.
            if (!byPart.TryGetValue(e.Part, out var existing)) { byPart[e.Part] = e; continue; }
            if (lowerIsBetter ? e.Score < existing.Score : e.Score > existing.Score) byPart[e.Part] = e;
        }

        var sorted = byPart.Values.ToList();
        // List.Sort is not stable, so entries with equal scores may come out in any order.
        if (lowerIsBetter) sorted.Sort((a, b) => a.Score.CompareTo(b.Score));
        else sorted.Sort((a, b) => b.Score.CompareTo(a.Score));
        return sorted;
    }

    /// <summary>Позиция (0-based), куда встал бы мой score в уже отсортированном списке.</summary>
    public static int InsertAt(IReadOnlyList<LadderEntry> sorted, double mine, bool lowerIsBetter)
    {
        int pos = 0;
        foreach (var e in sorted)
        {
            // Only strictly better scores are counted, so the score is placed ahead of ties: a
            // higher-is-better ladder of 90, 80, 80, 70 with mine = 80 gives 1.
            bool better = lowerIsBetter ? e.Score < mine : e.Score > mine;
            if (better) pos++;
        }
        return pos;
    }
}
