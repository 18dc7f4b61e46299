using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLor.Core.Bench.Ranking;

/// <summary>
/// 서버가 돌려준 이 측정의 순위 — 같은 부품 대표값과의 비교, 가까운 행들, 견주지 못한 까닭.
/// </summary>
public sealed class RankStanding
{
    /// <summary>순위를 말하려면 있어야 하는 최소 기기 수.</summary>
    public const int MinUnits = 3;
    /// <summary>순위를 말하려면 있어야 하는 최소 부품 종 수.</summary>
    public const int MinParts = 3;

    /// <summary>이 측정의 점수.</summary>
    [JsonPropertyName("mine")] public double Mine { get; set; }
    /// <summary>같은 부품의 대표값.</summary>
    [JsonPropertyName("typical")] public double Typical { get; set; }
    /// <summary>백분위.</summary>
    [JsonPropertyName("pct")] public double Percentile { get; set; }
    /// <summary>낮을수록 좋은 지표인가.</summary>
    [JsonPropertyName("lowerIsBetter")] public bool LowerIsBetter { get; set; }
    /// <summary>같은 부품으로 잰 기기 수.</summary>
    [JsonPropertyName("units")] public int Units { get; set; }
    /// <summary>같은 부품의 측정 횟수.</summary>
    [JsonPropertyName("runs")] public int Runs { get; set; }
    /// <summary>부품 가운데 순위.</summary>
    [JsonPropertyName("rank")] public int Rank { get; set; }
    /// <summary>견준 부품 종 수.</summary>
    [JsonPropertyName("of")] public int Of { get; set; }
    /// <summary>순위를 말할 만큼 자료가 있는가.</summary>
    [JsonIgnore] public bool Enough => Why.Length == 0 && Units >= MinUnits && Of >= MinParts;
    /// <summary>화면에 보일 한 줄.</summary>
    public string Text => Why.Length > 0 ? Why
        : !Enough ? "아직 견줄 자료가 모자랍니다"
        : $"우리 검사에 오른 {Of}종 가운데 {Rank}번째 · {VersusTypical}";
    /// <summary>같은 부품 대표값과의 비교.</summary>
    [JsonIgnore] public string VersusTypical {
        get {
            // A typical or own score of zero or less gives no comparison, which also rules out
            // dividing by zero below.
            if (Typical <= 0 || Mine <= 0) return "같은 부품 대표값을 아직 못 냈습니다";
            bool better = LowerIsBetter ? Mine < Typical : Mine > Typical;
            // The gap is relative to the typical value: mine 110 against typical 100 gives 10%.
            // Gaps under 3% are reported as about the same.
            double percentGap = Math.Abs(Mine - Typical) / Typical * 100.0;
            // "Faster" and "slower" follow LowerIsBetter, so for a lower-is-better metric a lower
            // score reads as faster.
            return percentGap < 3.0 ? "같은 부품 대표값과 비슷합니다"
                : !better ? $"같은 부품 대표값보다 {percentGap:0}% 느립니다"
                : $"같은 부품 대표값보다 {percentGap:0}% 빠릅니다";
        }
    }

    /// <summary>지표 이름.</summary>
    [JsonPropertyName("metric")] public string Metric { get; set; } = "";
    /// <summary>지표 표시 이름.</summary>
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    /// <summary>부품 열쇠.</summary>
    [JsonPropertyName("part")] public string Part { get; set; } = "";
    /// <summary>부품 표시 이름.</summary>
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    /// <summary>측정 조건.</summary>
    [JsonPropertyName("cond")] public string Condition { get; set; } = "";
    /// <summary>순위표에서 가까운 행들.</summary>
    [JsonPropertyName("near")] public List<RankRow> Near { get; set; } = new();
    /// <summary>견주지 못한 까닭. 비어 있으면 견줬다.</summary>
    [JsonPropertyName("why")] public string Why { get; set; } = "";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>서버 응답 → 순위. 읽지 못하면 null.</summary>
    public static RankStanding? FromJson(string json)
    {
        // Only JsonException is caught; a null json string throws ArgumentNullException. A "null"
        // JSON body gives null.
        try { return System.Text.Json.JsonSerializer.Deserialize<RankStanding>(json, Json); }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
