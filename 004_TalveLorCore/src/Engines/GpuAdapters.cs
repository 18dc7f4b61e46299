using System.Management;
using Vortice.DXGI;

namespace TalveLor.Core.Engines;

/// <summary>
/// 그래픽 장치의 표시 이름·VRAM 크기·제조사·LUID. Vortice.DXGI 로 어댑터를 열어 읽는다.
/// </summary>
public sealed record GpuAdapterInfo(
    int Index,
    string Name,
    /// <summary>전용 VRAM 바이트.</summary>
    ulong DedicatedVramBytes,
    ulong SharedVramBytes,
    /// <summary>PCI 제조사 코드 — 0x10DE=NVIDIA 0x1002=AMD 0x8086=Intel 0x1414=MS(소프트웨어 WARP)</summary>
    uint VendorId,
    /// <summary>모니터에 연결되는 출력(모니터 단자)이 있는지.</summary>
    bool HasOutput,
    /// <summary>
    /// DXGI 가 부여한 시스템 단위 고유 식별자(Luid.HighPart &lt;&lt; 32 | LowPart).
    /// </summary>
    long Luid = 0)
{
    /// <summary>진단용 한 줄 요약.</summary>
    public string Trace() =>
        $"#{Index} {Name} · VRAM {DedicatedVramBytes / 1024 / 1024}MB · "
        + $"vendor 0x{VendorId:X4} · LUID {Luid:X} · 모니터 {(HasOutput ? "연결" : "미연결")}";

    public double VramGb => DedicatedVramBytes / 1024.0 / 1024.0 / 1024.0;

    /// <summary>
    /// 외장 그래픽카드 판별 — 전용 VRAM 이 1GB 를 넘고 이름이 내장 그래픽 목록
    /// (`GpuInfo.IsIntegratedName`)에 없을 때.
    /// </summary>
    public bool IsDiscrete => !GpuInfo.IsIntegratedName(Name) && DedicatedVramBytes > 1024UL * 1024 * 1024;

    /// <summary>내장 / 외장 판별 문구.</summary>
    public string Kind => IsDiscrete ? "외장 그래픽카드" : "내장 그래픽";

    /// <summary>표시용 문구('외장 그래픽카드 · VRAM 6GB').</summary>
    public string Describe()
    {
        // Shows one decimal at most, e.g. 6442450944 bytes gives "VRAM 6GB".
        var vram = DedicatedVramBytes > 0 ? $"VRAM {VramGb:0.#}GB" : "전용 VRAM 없음";
        return Kind + " · " + vram + (HasOutput ? "" : " · 모니터 미연결");
    }
}

public static class GpuAdapters
{
    /// <summary>
    /// 내장 그래픽 판별 VRAM 임계(1GB).
    /// </summary>
    public const ulong IntegratedVramLimit = 1024UL * 1024 * 1024;

    /// <summary>
    /// 어댑터 목록 — DXGI 로 읽은 어댑터에서 같은 LUID 중복을 합치고, WMI 가 본 물리 장치 수를
    /// 넘는 같은 이름 항목을 덜어낸다.
    /// </summary>
    public static IReadOnlyList<GpuAdapterInfo> List() => Merge(Raw(), PhysicalNameCounts());

    /// <summary>
    /// DXGI 가 열거하는 어댑터 그대로. 소프트웨어(WARP) 어댑터는 뺀다.
    /// 외장 먼저, 그다음 전용 VRAM 큰 순.
    /// </summary>
    public static IReadOnlyList<GpuAdapterInfo> Raw()
    {
        var raw = new List<GpuAdapterInfo>();
        try
        {
            using var f = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint i = 0; ; i++)
            {
                var r = f.EnumAdapters1(i, out var a);
                if (r.Failure)
                    break; // DXGI_ERROR_NOT_FOUND = 끝
                try
                {
                    var d = a.Description1;
                    // Vendor 0x1414 or the Software flag marks the WARP renderer, which is not a
                    // physical card.
                    if (d.VendorId == 0x1414 || d.Flags.HasFlag(AdapterFlags.Software))
                        continue;
                    var h = false;
                    try
                    {
                        // Only output 0 is probed; any output at all means a monitor can be
                        // attached.
                        r = a.EnumOutputs(0, out var o);
                        h = r.Success;
                        o?.Dispose();
                    }
                    catch (SharpGen.Runtime.SharpGenException) { }
                    // LUID = 장치별 시스템 고유값 — Merge 가 중복을 이것으로 가려낸다.
                    var l = (long)d.Luid.HighPart << 32 | d.Luid.LowPart;
                    // Index keeps the DXGI enumeration position, so it stays usable to reopen the
                    // adapter after sorting and merging.
                    raw.Add(new GpuAdapterInfo((int)i, d.Description.Trim(), d.DedicatedVideoMemory, d.SharedSystemMemory, d.VendorId, h, l));
                }
                finally
                {
                    a.Dispose();
                }
            }
        }
        catch (Exception e) when (
            e is SharpGen.Runtime.SharpGenException or DllNotFoundException or EntryPointNotFoundException
        ) { } // DXGI 를 쓸 수 없으면 읽은 만큼만 돌려준다.
        return raw
            // 외장 그래픽 먼저, 그다음 전용 VRAM 큰 순.
            .OrderByDescending(static x => x.IsDiscrete)
            .ThenByDescending(static x => x.DedicatedVramBytes)
            .ToList();
    }

    /// <summary>
    /// 읽어낸 어댑터 목록을 정리한다:
    ///
    /// 1) 같은 LUID 의 중복은 하나로 합친다(어느 쪽이든 모니터 출력이 있으면 있는 것으로).
    /// 2) 같은 이름이 물리 장치 수보다 많으면 그 수만큼만 남긴다.
    /// </summary>
    public static IReadOnlyList<GpuAdapterInfo> Merge(
        IReadOnlyList<GpuAdapterInfo> raw,
        IReadOnlyDictionary<string, int>? physical = null)
    {
        var list = new List<GpuAdapterInfo>();
        var byLuid = new Dictionary<long, int>(); // LUID → list 위치
        // A null list is treated as empty.
        foreach (var v in raw ?? [])
        {
            // Luid 0 means unknown, so those entries are never merged with each other.
            if (v.Luid != 0 && byLuid.TryGetValue(v.Luid, out var k))
            {
                // 같은 LUID = 같은 장치. 모니터 출력 여부만 합친다.
                if (v.HasOutput && !list[k].HasOutput)
                    list[k] = list[k] with { HasOutput = true };
            }
            else
            {
                if (v.Luid != 0) byLuid[v.Luid] = list.Count;
                list.Add(v);
            }
        }
        return Cap(list, physical);
    }

    /// <summary>
    /// 이름별 항목 수를 물리 장치 수로 자른다 — 모니터 출력이 있는 것, 그다음 앞 순번을 남긴다.
    /// 물리 장치 수를 모르면 그대로 둔다.
    /// </summary>
    private static IReadOnlyList<GpuAdapterInfo> Cap(
        List<GpuAdapterInfo> list, IReadOnlyDictionary<string, int>? physical)
    {
        // Without WMI counts, or with a single adapter, there is nothing to cut.
        if (physical == null || physical.Count == 0 || list.Count < 2) return list;

        var keep = new List<GpuAdapterInfo>();
        foreach (var g in list.GroupBy(x => NormName(x.Name)))
        {
            // Names WMI did not see, or whose count is invalid, are kept whole.
            if (!physical.TryGetValue(g.Key, out var n) || n < 1 || g.Count() <= n)
            {
                keep.AddRange(g);
                continue;
            }
            keep.AddRange(g.OrderByDescending(x => x.HasOutput).ThenBy(x => x.Index).Take(n));
        }
        // Filtering the original list keeps the incoming order instead of group order.
        return list.Where(keep.Contains).ToList();
    }

    /// <summary>이름 비교에 쓸 정규형 — 상표 기호(™·®)와 공백 차이를 지우고 대문자로.</summary>
    internal static string NormName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var s = name
            .Replace("(TM)", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("(R)", " ", StringComparison.OrdinalIgnoreCase)
            .Replace("™", " ").Replace("®", " ");
        // Collapsing whitespace makes "Intel(R) UHD" and "Intel UHD" both end as "INTEL UHD".
        return string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    }

    /// <summary>
    /// WMI(Win32_VideoController) 로 본 이름(정규형)별 물리 장치 수 — 서로 다른 PnP ID 의 수.
    /// 읽지 못하거나 없으면 null.
    /// </summary>
    public static IReadOnlyDictionary<string, int>? PhysicalNameCounts()
    {
        try
        {
            var names = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            using var s = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_VideoController");
            foreach (var mo in s.Get().Cast<ManagementBaseObject>())
                using (mo)
                {
                    var name = mo["Name"] as string;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // 가상 디스플레이 어댑터는 세지 않는다.
                    if (SystemScanner.IsVirtualDisplay(name)) continue;
                    var pnp = mo["PNPDeviceID"] as string;
                    if (string.IsNullOrWhiteSpace(pnp)) continue;
                    // Uses the same normal form as Cap, so the keys line up with DXGI names.
                    var key = NormName(name);
                    if (!names.TryGetValue(key, out var ids))
                        names[key] = ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // One physical card can show up in several rows; counting distinct PnP IDs
                    // counts each card once.
                    ids.Add(pnp);
                }
            // Null rather than an empty map, so callers see the same "unknown" as on failure.
            if (names.Count == 0) return null;
            return names.ToDictionary(x => x.Key, x => x.Value.Count, StringComparer.Ordinal);
        }
        catch { return null; } // WMI 를 못 쓰면 자르지 않는다.
    }

    /// <summary>기본 선택 — 항상 모두.</summary>
    public static IReadOnlyList<int> DefaultSelection(IReadOnlyList<GpuAdapterInfo> all) =>
        all.Select(static x => x.Index).ToList();
}
