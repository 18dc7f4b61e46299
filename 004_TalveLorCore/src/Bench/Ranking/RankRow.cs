using System.Text.Json.Serialization;

namespace TalveLor.Core.Bench.Ranking;

/// <summary>순위표의 한 행 — 한 부품의 대표 점수와 표본 수.</summary>
public sealed class RankRow
{
    [JsonPropertyName("score")] public double Score { get; set; }
    [JsonPropertyName("units")] public int Units { get; set; }
    [JsonPropertyName("runs")] public int Runs { get; set; }
    /// <summary>이 측정의 부품 행인가.</summary>
    [JsonPropertyName("me")] public bool IsMine { get; set; }
    [JsonPropertyName("part")] public string Part { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
}
