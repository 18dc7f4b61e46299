/*
 * Records the hardware seen when a run starts, and compares it with a later snapshot after a
 * reboot. BootBaseline.From reduces a SystemSnapshot to CPU name, memory module count and size,
 * and sorted GPU and storage names. NotCompared lists the parts that could not be checked because
 * the new reading came back empty, and Missing lists the parts that shrank or disappeared. The two
 * methods split the cases, so an unreadable list is never reported as a missing part. JournalState
 * is the serializable run journal that holds this baseline together with stage records and power
 * and sleep flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TalveLor.Core.Account;
using TalveLor.Core.Field;
namespace TalveLor.Core.Persistence;
public sealed record BootBaseline(
    string Cpu,
    int MemoryModules,
    double MemoryGb,
    IReadOnlyList<string> Gpus,
    IReadOnlyList<string> Storage)
{
    /// <summary>
    /// Missing data becomes "", 0 or an empty list. Memory is rounded to one decimal place, so
    /// 15.94 GB becomes 15.9. Names are sorted by ordinal comparison, so enumeration order does not
    /// affect later comparisons.
    /// </summary>
    public static BootBaseline From(SystemSnapshot? s) => new(
        Cpu: s?.Cpu?.Name ?? "",
        MemoryModules: s?.Memory?.Count ?? 0,
        MemoryGb: Math.Round(s?.TotalMemoryGb ?? 0, 1),
        Gpus: s?.Gpus?.Select(g => g.Name).OrderBy(x => x, StringComparer.Ordinal).ToList()
              ?? [],
        Storage: s?.Storage?.Select(d => d.Model).OrderBy(x => x, StringComparer.Ordinal)
                 .ToList() ?? []);
    /// <summary>이번에는 대조하지 않는 항목. 읽지 못한 것을 빠졌다고 알리지 않는다.</summary>
    public IReadOnlyList<string> NotCompared(SystemSnapshot? now)
    {
        var notes = new List<string>();
        if (now is null)
        {
            // Without a snapshot, one note covers all parts instead of one note per category.
            return ["재부팅 후 부품 대조 — 구성을 다시 읽지 못했습니다"];
        }
        BootBaseline b = From(now);
        // A note is added only when the baseline had entries and the new reading has none. Missing
        // skips exactly this case.
        if (MemoryModules > 0 && b.MemoryModules == 0)
        {
            notes.Add("재부팅 후 메모리 대조 — 목록을 읽지 못했습니다");
        }
        if (Gpus.Count > 0 && b.Gpus.Count == 0)
        {
            notes.Add("재부팅 후 그래픽카드 대조 — 목록을 읽지 못했습니다");
        }
        if (Storage.Count > 0 && b.Storage.Count == 0)
        {
            notes.Add("재부팅 후 저장장치 대조 — 목록을 읽지 못했습니다");
        }
        return notes;
    }

    /// <summary>처음과 지금이 달라진 부품.</summary>
    public IReadOnlyList<string> Missing(SystemSnapshot? now)
    {
        var notes = new List<string>();
        if (now is null)
        {
            return notes;
        }
        BootBaseline b = From(now);
        // Both counts must be positive, so an unreadable list, which reads as 0 modules, is never
        // reported as fewer modules.
        if (MemoryModules > 0 && b.MemoryModules > 0 && b.MemoryModules < MemoryModules)
        {
            notes.Add($"메모리 모듈이 {MemoryModules}개에서 {b.MemoryModules}개로 줄었습니다");
        }
        // Allows a 0.5 GB difference. From a 16.0 baseline, 15.6 gives no note because 15.6 is not
        // below 15.5, while 15.4 produces a note.
        if (MemoryGb > 0 && b.MemoryGb > 0 && b.MemoryGb < MemoryGb - 0.5)
        {
            notes.Add($"메모리 용량이 {MemoryGb:0.#}GB 에서 {b.MemoryGb:0.#}GB 로 줄었습니다");
        }
        foreach (string gpu in Gpus)
        {
            // Names must match exactly. The count checks skip the comparison when the new list is
            // empty, which NotCompared reports instead.
            if (Gpus.Count > 0 && b.Gpus.Count > 0 && !b.Gpus.Contains(gpu))
            {
                notes.Add("그래픽카드가 보이지 않습니다 — " + gpu);
            }
        }
        foreach (string disk in Storage)
        {
            if (Storage.Count > 0 && b.Storage.Count > 0 && !b.Storage.Contains(disk))
            {
                notes.Add("저장장치가 보이지 않습니다 — " + disk);
            }
        }
        return notes;
    }
}

/// <summary>
/// One journal entry for a stage, with its status and start and end times.
/// </summary>
public sealed class StageRecord
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public StageStatus Status { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public string? Note { get; set; }
}

/// <summary>
/// Run state that is persisted between boots: heartbeat, boot count, stage list, soak window,
/// reboot and sleep flags, and the hardware baseline.
/// </summary>
public sealed class JournalState
{
    public string Serial { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime LastHeartbeat { get; set; }
    public string Grade { get; set; } = "";
    public string? GradeKey { get; set; }
    public string? Operator { get; set; }
    public ShopInfo? Shop { get; set; }
    public int BootCount { get; set; }
    public List<StageRecord> Stages { get; set; } = [];
    public DateTime? SoakFrom { get; set; }
    public DateTime? SoakTo { get; set; }
    public bool RebootExpected { get; set; }
    public bool SleepCycleDone { get; set; }
    public bool SleepExpected { get; set; }
    public double? IdleTempBaseline { get; set; }
    public bool SleepAttempted { get; set; }
    public BootBaseline? Boot { get; set; }
    public RigNote? Rig { get; set; }
    public TalveLor.Core.Power.AutoLogonRestore? AutoLogon { get; set; }

    /// <summary>
    /// Derived from Stages, so it is kept out of the JSON. Returns the first Running stage, or null
    /// when none is running.
    /// </summary>
    [JsonIgnore]
    public StageRecord? Current =>
        Stages.FirstOrDefault(s => s.Status == StageStatus.Running);
}
