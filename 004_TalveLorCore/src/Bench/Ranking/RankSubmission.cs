using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLor.Core.Bench.Ranking;

/// 서버로 올라가는 페이로드.
///
/// 모양(shape)과 직렬화를 "전송본" 으로 못박아둔다 — RankUploader 가 큐에서 꺼내 보내는
/// 바이트가 곧 이 직렬화 결과다.
public sealed class RankSubmission
{
    [JsonPropertyName("schema")] public int Schema { get; set; } = 2;
    /// 커널 세대 — 키가 걸린 값은 전부 이 세대 안에서 비교가 된다. 세대가 바뀌면 키도 바뀌고,
    /// 서버는 서로 다른 약속의 숫자를 한 줄에 세우지 않는다.
    [JsonPropertyName("kernel")] public int Kernel { get; set; } = 3;
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";   // part_key 의 태그
    [JsonPropertyName("part")] public string Part { get; set; } = "";   // part_key 전체
    [JsonPropertyName("name")] public string Name { get; set; } = "";   // 표시명 v2
    [JsonPropertyName("facts")] public Dictionary<string, string> Facts { get; set; } = new();
    [JsonPropertyName("dq")] public List<string> Disqualifiers { get; set; } = new();
    [JsonPropertyName("scores")] public Dictionary<string, double> Scores { get; set; } = new();
    /// 점수별 오차 "창" — 나가는 점수에 붙은 것만 담는다.
    [JsonPropertyName("spread")] public Dictionary<string, double> Spread { get; set; } = new();
    /// 키에 들어간 인자 id들 — 팩트의 *파생*이라 보내지 않는다.
    [JsonIgnore] public List<string> KeyIds { get; set; } = new();
    [JsonPropertyName("on")] public string On { get; set; } = "";        // 날짜만
    [JsonPropertyName("v")] public string AppVersion { get; set; } = "";
    [JsonPropertyName("install")] public string Install { get; set; } = "";  // 기기 추정용, 비식별

    /// 보낼 인자표 — KeyIds 로 한 번 더 추린다(방어). 비어 있으면 전부 보낸다.
    [JsonIgnore]
    public IReadOnlyDictionary<string, string> AskFacts =>
        KeyIds.Count == 0
            ? Facts
            : Facts.Where(kv => KeyIds.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);

    static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,   // "한글" 이 \uXXXX 로 나가지 않게
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// 표시 숫자를 계산해서 담은 전송본을 만든다 — 이게 어떤 측정이든 서버에 나가는 유일한 길.
    /// 점수가 비정상(유한하지 않거나 0 이하)이면 빼고, 남는 점수가 없으면 **보내지 않는다**(null).
    public static RankSubmission? From(FactSet set, string displayName,
        IReadOnlyDictionary<string, double> scores, string appVersion, string installId,
        DateOnly on, IReadOnlyDictionary<string, double>? spread = null)
    {
        // Scores are rounded to three decimals here, so the uploaded value can differ slightly
        // from the raw measurement.
        var usable = scores.Where(kv => double.IsFinite(kv.Value) && kv.Value > 0)
                           .ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 3));
        // Returning null means no payload exists at all; callers must treat null as "nothing to
        // send", not as a failure.
        if (usable.Count == 0) return null;

        return new RankSubmission
        {
            Kind = PartKey.Tag(set.Part.Kind),
            Part = set.Part.Value,
            Name = Trim(displayName, 90),
            // 인자표는 "가진 것 전부" — 실격 사유와 빈 값만 뺀다.
            Facts = set.Facts.Where(f => f.Role != FactRole.Disqualify && !string.IsNullOrWhiteSpace(f.Value))
                             .ToDictionary(f => f.Id, f => Trim(f.Value, 60)),
            // 키에 든 인자의 id — 숫자 없이 id 만.
            KeyIds = set.Facts.Where(f => f.CountsInKey).Select(f => f.Id).ToList(),
            Disqualifiers = set.Disqualifiers.Select(d => Trim(d, 90)).ToList(),
            Scores = usable,
            // 같은 기준으로 거른다 — 창은 "점 위의 오차"라 그 점이 못 나가면 붙일 데도 없다.
            Spread = spread?.Where(kv => double.IsFinite(kv.Value) && usable.ContainsKey(kv.Key))
                           .ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 1))
                     ?? new(),
            On = on.ToString("yyyy-MM-dd"),
            AppVersion = Trim(appVersion, 24),
            Install = Trim(installId, 32),
        };
    }

    static string Trim(string? s, int max)
    {
        var t = (s ?? "").Trim();
        // Input is trimmed first and then cut to max characters, so a null or whitespace-only
        // input becomes an empty string.
        return t.Length <= max ? t : t[..max];
    }

    /// 전송 전 감사: 직렬화된 전송본 전체에서 **이 기기에서만 아는** 값(계정명·컴퓨터명)과
    /// 검사 시리얼 접두사를 찾고, 인자표에 시리얼 칸이 있는지 본다. 아무것도 없으면 빈 목록.
    public IReadOnlyList<string> AuditForPii()
    {
        var hits = new List<string>();
        // Auditing the serialized text rather than individual fields means any property added
        // later is checked without changing this method.
        var json = ToJson();   // 서버로 나가는 바이트 그대로 — 필드를 새로 넣어도 자동으로 포함된다.

        string user = System.Environment.UserName;
        // Names of two characters or fewer are skipped, since such short strings would match
        // unrelated text almost everywhere.
        if (user.Length > 2 && json.Contains(user, StringComparison.OrdinalIgnoreCase))
            hits.Add("사용자 계정명이 포함되어 있습니다");

        string machine = System.Environment.MachineName;
        if (machine.Length > 2 && json.Contains(machine, StringComparison.OrdinalIgnoreCase))
            hits.Add("컴퓨터 이름이 포함되어 있습니다");

        if (json.Contains("LUX-", StringComparison.OrdinalIgnoreCase))
            hits.Add("검사 시리얼이 포함되어 있습니다");
        // This checks the keys only; a serial stored under a different key is caught only by the
        // prefix scan above.
        if (Facts.ContainsKey("serial") || Facts.ContainsKey("sn"))
            hits.Add("인자 표에 시리얼이 들어 있습니다");

        return hits;
    }
}
