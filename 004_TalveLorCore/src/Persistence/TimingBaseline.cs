using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLor.Core.Persistence;

/// <summary>
/// 이 PC의 검사 시간 기준.
/// 단계마다 '실제로 걸린 시간'을 등급별로 누적해 다음 예상에 섞는다.
/// </summary>
public sealed class TimingBaseline
{
    /// <summary>등급 → (단계 id → 기대 초). 여기엔 학습값만 둔다.</summary>
    public Dictionary<string, Dictionary<string, double>> Grades { get; set; } = new();

    /// <summary>
    /// 등급별로 메모리 단계("memory")의 검사 용량(MB)을 적습니다. 메모리 단계의 기대 초는
    /// 용량에 비례하므로, 용량이 다른 검사끼리는 이 값으로 나눠 비교합니다.
    /// </summary>
    public Dictionary<string, int> MemoryMb { get; set; } = new();

    /// <summary>이번 검사의 메모리 검사 용량을 기억합니다. 0 이하는 무시.</summary>
    public void RecordMemoryMb(CheckGrade grade, int mb)
    {
        if (mb > 0) MemoryMb[grade.ToString()] = mb;
    }

    /// <summary>
    /// 메모리 단계의 <b>MB 당 초</b>를 돌려줍니다. 기대 초를 기준 용량으로 나눈 값입니다.
    /// 기대 초나 기준 용량이 없으면 null.
    /// </summary>
    public double? MemorySecondsPerMb(CheckGrade grade)
    {
        if (SecondsFor(grade, "memory") is not { } sec) return null;
        // For example, 120 expected seconds over 2048 MB gives about 0.0586 s/MB, which can then
        // be scaled to a different capacity.
        return MemoryMb.TryGetValue(grade.ToString(), out var mb) && mb > 0
            ? sec / mb
            : null;
    }

    /// <summary>
    /// Returns null for an unknown grade, an unknown phase or a stored value of zero or less, so a
    /// corrupt file cannot yield a non-positive expectation.
    /// </summary>
    public double? SecondsFor(CheckGrade grade, string phaseId)
        => Grades.TryGetValue(grade.ToString(), out var phases)
           && phases.TryGetValue(phaseId, out var s) && s > 0
           ? s
           : null;

    /// <summary>새 관측치를 기존 기대값과 <see cref="Blend"/> 비율로 섞는다 (지수이동평균).</summary>
    public void Record(CheckGrade grade, IReadOnlyDictionary<string, TimeSpan> actual)
    {
        var key = grade.ToString();
        if (!Grades.TryGetValue(key, out var phases)) Grades[key] = phases = new();
        foreach (var (id, span) in actual)
        {
            var observed = span.TotalSeconds;
            // 0 이하·NaN·무한대 값은 기대값을 망가뜨린다.
            if (observed <= 0 || double.IsNaN(observed) || double.IsInfinity(observed)) continue;
            // With Blend 0.5, a previous 100 s and an observation of 60 s give 80 s. A missing or
            // non-positive previous value is simply replaced by the observation.
            phases[id] = phases.TryGetValue(id, out var prev) && prev > 0
                ? prev * (1 - Blend) + observed * Blend
                : observed;
        }
    }

    /// <summary>단계 기록(StageRecord)에서 걸린 시간을 뽑는다 — 통과·실패로 끝났고 6시간 이내인 것만 친다.</summary>
    public static Dictionary<string, TimeSpan> FromStages(IEnumerable<StageRecord> stages)
    {
        var dict = new Dictionary<string, TimeSpan>();
        foreach (var s in stages)
        {
            if (s.StartedAt is not { } b || s.EndedAt is not { } e) continue;
            // Skipped or unfinished stages are left out because their duration does not reflect a
            // full run of the step.
            if (s.Status is not (StageStatus.Passed or StageStatus.Failed)) continue;
            var span = e - b;
            // Spans of zero or less, and spans over 6 hours, are dropped as clock jumps or stale
            // records. If an id repeats, the later stage overwrites the earlier one.
            if (span <= TimeSpan.Zero || span > TimeSpan.FromHours(6)) continue;
            dict[s.Id] = span;
        }
        return dict;
    }

    public const double Blend = 0.5;

    public static string PathFor(string dataRoot) => Path.Combine(dataRoot, "timing-baseline.json");

    public static TimingBaseline Load(string dataRoot)
    {
        try
        {
            var path = PathFor(dataRoot);
            if (!File.Exists(path)) return new TimingBaseline();
            // A JSON "null" document deserializes to null, so it falls back to an empty baseline
            // just like a missing or corrupt file.
            return JsonSerializer.Deserialize<TimingBaseline>(File.ReadAllText(path)) ?? new TimingBaseline();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new TimingBaseline();
        }
    }

    public void Save(string dataRoot)
    {
        try
        {
            AtomicFile.WriteAllText(PathFor(dataRoot), JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 기준 저장 실패는 검사 결과에 영향이 없다 — 다음에 다시 쌓인다.
        }
    }
}
