// Part of the stand-in server (see Program.cs): the ranking service at /api/rank, as
// Bench/Ranking/RankUploader.cs calls it. Standings are computed from the scores it was sent.
using System.Globalization;
using System.Text.Json;
using TalveLor.Core.Bench.Ranking;

namespace TalveLor.StandIn;

sealed class Ranking
{
    readonly List<RankSubmission> _rows = new();

    public void Map(WebApplication app)
    {
        app.MapPost("/api/rank", (Batch b) =>
        {
            var good = (b.Items ?? []).Where(i => i.ValueKind == JsonValueKind.Object)
                .Select(i => i.Deserialize<RankSubmission>())
                .Where(s => s is { Part.Length: > 0, Scores.Count: > 0 }).ToList();
            lock (_rows) _rows.AddRange(good!);
            return Results.Ok(new { ok = true, accepted = good.Count });
        });
        app.MapGet("/api/rank/standing", (HttpRequest req) =>
        {
            var q = req.Query;
            string part = q["part"].ToString(), metric = q["metric"].ToString();
            if (!double.TryParse(q["score"], NumberStyles.Float, CultureInfo.InvariantCulture, out var mine)) return Results.BadRequest();
            // Only rows measured under the same key facts are compared.
            var facts = q.Where(kv => kv.Key is not ("part" or "metric" or "score")).ToList();
            List<(RankSubmission S, double V)> pool;
            lock (_rows)
                pool = _rows.Where(r => r.Scores.ContainsKey(metric) && facts.All(f => r.Facts.TryGetValue(f.Key, out var v) && v == f.Value))
                    .Select(r => (r, r.Scores[metric])).ToList();
            if (pool.Count == 0)
                return Results.Ok(new RankStanding { Mine = mine, Metric = metric, Part = part, Why = "아직 이 지표로 올라온 기록이 없습니다" });
            var rows = pool.GroupBy(p => p.S.Part).Select(g => new RankRow
            {
                Part = g.Key, Name = g.Last().S.Name, Score = Median(g.Select(p => p.V)),
                Units = g.Select(p => p.S.Install).Distinct().Count(), Runs = g.Count(), IsMine = g.Key == part,
            }).OrderByDescending(r => r.Score).ToList();
            var my = rows.FirstOrDefault(r => r.IsMine);
            int at = my is null ? rows.Count(r => r.Score > mine) : rows.IndexOf(my);
            return Results.Ok(new RankStanding
            {
                Mine = mine, Typical = my?.Score ?? 0, Percentile = Percentile.Of(pool.Select(p => p.V).ToList(), mine) ?? 0,
                Units = my?.Units ?? 0, Runs = my?.Runs ?? 0, Rank = at + 1, Of = rows.Count,
                Metric = metric, Part = part, Name = my?.Name ?? "", Near = rows.Skip(Math.Max(0, at - 2)).Take(5).ToList(),
            });
        });
    }

    static double Median(IEnumerable<double> values)
    {
        var v = values.Order().ToArray();
        return v.Length % 2 == 1 ? v[v.Length / 2] : (v[v.Length / 2 - 1] + v[v.Length / 2]) / 2;
    }
}
