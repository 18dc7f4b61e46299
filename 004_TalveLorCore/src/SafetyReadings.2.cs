using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core;

/// <summary>Presence / measurement of each guarded reading; absence must never read as "≤ limit".</summary>
public sealed partial record SafetyReadings
{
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
