namespace TalveLor.Core;

/// <summary>모듈의 SPD 에 적힌 규격 시간값 하나 — 동작값이 아니다.</summary>
public sealed record SpdTiming(string Label, string Item, float Nanoseconds);

/// <summary>메모리 모듈 하나의 SPD 온도·스스로 알려온 한계·규격 시간값.</summary>
public sealed record MemorySpd(string Module, float? TempC, float? LimitC, IReadOnlyList<SpdTiming> Timings)
{
    /// <summary>한계까지 이만큼(°C) 안 남았으면 가깝다고 본다.</summary>
    public const float NearLimitMarginC = 10f;

    public float? HeadroomC => LimitC - TempC;

    public bool NearLimit => HeadroomC is < NearLimitMarginC;

    /// <summary>
    /// CL from the module's own tAA and tCKAVGmin: tAA / tCK rounded up after JEDEC's 2.5 %
    /// guard band (13.75 ns at 0.625 ns gives 22). Computed, never stored on the module.
    /// </summary>
    public int? EstimatedCas =>
        Find("tAA") is { } aa && Find("tCKAVGmin") is { Nanoseconds: > 0 } ck
            ? (int)Math.Ceiling(aa.Nanoseconds / ck.Nanoseconds - 0.025) : null;

    private SpdTiming? Find(string item) => Timings.FirstOrDefault(t => t.Item == item);
}

/// <summary>센서 목록에서 메모리 모듈별 SPD 자료를 모은다.</summary>
public static class MemorySpdFacts
{
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["tCKAVGmin"] = "최소 클럭 주기", ["tAA"] = "CAS 지연 시간", ["tRCD"] = "RAS→CAS 지연",
        ["tRP"] = "행 프리차지", ["tRAS"] = "활성→프리차지",
    };

    /// <summary>
    /// Memory readings grouped by module (hardware name), in the order the modules first appear.
    /// The temperature is the first one not named as a limit or resolution; the limit is the
    /// lowest "... High Limit"; timings are the module's Timing readings, "tAA (CAS Latency Time)"
    /// giving item tAA. Modules with none of these (the memory-load node) are left out.
    /// </summary>
    public static IReadOnlyList<MemorySpd> Read(IReadOnlyList<SensorReading>? readings)
    {
        var list = new List<MemorySpd>();
        foreach (var g in (readings ?? []).Where(r => r.HardwareKind == HardwareKind.Memory && r.Value is not null)
                                          .GroupBy(r => r.Hardware))
        {
            var temps = g.Where(r => r.Kind == SensorKind.Temperature).ToList();
            float? temp = temps.FirstOrDefault(r => !r.Name.Contains("Limit") && !r.Name.Contains("Resolution"))?.Value;
            float? limit = temps.Where(r => r.Name.Contains("High Limit") && r.Value > 0).Min(r => r.Value);
            var timings = g.Where(r => r.Kind == SensorKind.Timing).Select(r =>
            {
                int p = r.Name.IndexOf(" (");
                string item = p > 0 ? r.Name[..p] : r.Name;
                return new SpdTiming(Labels.GetValueOrDefault(item) ?? (p > 0 ? r.Name[(p + 2)..].TrimEnd(')') : item),
                                     item, r.Value!.Value);
            }).ToList();
            if (temp is not null || limit is not null || timings.Count > 0)
                list.Add(new MemorySpd(g.Key, temp, limit, timings));
        }
        return list;
    }
}
