using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core;

/// <summary>Presence / measurement of each guarded reading; absence must never read as "≤ limit".</summary>
public sealed partial record SafetyReadings
{
    /// <summary>아무것도 읽지 못한 상태 — 허브가 없을 때.</summary>
    public SafetyReadings() : this(null, null, null, null, null, null, null) { }

    /// <summary>
    /// One row per guarded reading: its key, whether it is missing, and the text that says so.
    /// The GPU rows are left out when the scan found no discrete card; the memory row carries the
    /// reason it is usually missing, when there is one.
    /// </summary>
    public IReadOnlyList<(string Key, bool Missing, string Desc)> Availability(SystemSnapshot? sys)
    {
        bool gpu = sys is null || sys.HasDiscreteGpu;
        var rows = new List<(string Key, float? Value, string? Why)>
        {
            ("CpuTemp", CpuTemp, null), ("VrmTemp", VrmTemp, null), ("Rail12V", Rail12V, null), ("CpuPower", CpuPower, null),
            ("MemoryTemp", MemoryTemp, sys is null ? null : MissingValueReason.MemoryTemp(sys)),
        };
        if (gpu)
            rows.AddRange([("GpuTemp", GpuTemp, null), ("GpuHotspot", GpuHotspot, null),
                           ("GpuPower", GpuPower, null), ("GpuMemoryTemp", GpuMemoryTemp, null)]);
        return rows.Select(r => (r.Key, r.Value is null, r.Value is not null ? KoreanOf(r.Key)
            : $"{KoreanOf(r.Key)}: 읽지 못했습니다" + (r.Why is null ? "" : $" — {r.Why}"))).ToList();
    }

    /// <summary>Descriptions of the guarded readings that are missing or not measured OK.</summary>
    public IReadOnlyList<string> Unavailable(SystemSnapshot? sys = null)
        => Availability(sys).Where(x => x.Missing).Select(x => x.Desc).ToList();

    /// <summary>Korean label of a guarded key for user-visible text; unknown keys are returned as-is.</summary>
    public static string KoreanOf(string key) => key switch
    {
        "CpuTemp" => "CPU 온도",
        "GpuTemp" => "그래픽카드 온도",
        "GpuHotspot" => "그래픽카드 가장 뜨거운 지점",
        "VrmTemp" => "전원부 온도",
        "Rail12V" => "12V 전압",
        "CpuPower" => "CPU 전력",
        "GpuPower" => "그래픽카드 전력",
        "MemoryTemp" => "램 온도",
        "GpuMemoryTemp" => "그래픽카드 메모리 온도",
        _ => key,
    };
}
