using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D12;
using Vortice.DXGI;

namespace TalveLor.Core.Gpu;

/// <summary>
/// 그래픽카드 고유 능력을 직접 묻는다(WMI가 못 주는 것). Direct3D에게 "이 장치는 레이트레이싱 몇 단계냐"를 물으면
/// 드라이버·런타임이 답한다 — 추측이 아니라 이 GPU가 "할 수 있다"고 *선언한* 값이다.
///
/// 읽지 못하면 조용히 비우지 않고 이유와 함께 *표시*한다.
/// </summary>
public sealed record GpuCapabilities(
    string Adapter,
    ulong DedicatedVramBytes,
    string RaytracingTier,      // "0" / "1.0" / "1.1" / "?" — 읽지 못할 땐 "?"
    string ShaderModel,         // "6.7" … 이 장치가 지원하는 가장 높은 셰이더 모델
    string FeatureLevel,        // "12_2" 같은 DirectX 기능 수준
    uint TotalLaneCount,        // 하드웨어 연산 레인 수 — WMI에 없는 직접 사실
    uint WaveLaneCountMin,      // 내부 실행 묶음 크기 범위(드라이버가 흔들리는 구간)
    uint WaveLaneCountMax,
    bool MeshShader,            // Mesh Shader 지원 여부
    bool VariableRateShading,   // VRS 지원 여부
    string HardwareId,          // VEN_xxxx&DEV_xxxx — 그래픽카드 웹DB(TechPowerUp) 조회의 키값
    string? Unavailable = null, // 왜 못 읽었나 — null이면 정상
    long Luid = 0)              // Windows가 각 GPU에게 부여한 고유 주소 — DXGI가 나열할 때 이것으로 중복을 걸러낸다
{
    public bool Ok => Unavailable is null;

    public double VramGb => DedicatedVramBytes / 1024.0 / 1024.0 / 1024.0;

    /// <summary>레이트레이싱 지원 여부. true=지원, false=비지원, null=회색지대(판단하지 않음).</summary>
    public bool? HasRaytracing => RaytracingTier switch
    {
        "?" or "" => null,
        "0" => false,
        _ => true,
    };

    /// <summary>화면에 보일 한 줄.</summary>
    public string Describe()
    {
        // Failure records carry empty tier and level strings, so the reason replaces the summary.
        if (!Ok) return Unavailable!;
        var parts = new List<string>
        {
            $"VRAM {VramGb:0.#}GB",
            "DirectX " + FeatureLevel,
            "셰이더 " + ShaderModel,
            HasRaytracing switch
            {
                true => "레이트레이싱 " + RaytracingTier,
                false => "레이트레이싱 없음",
                null => "레이트레이싱 확인 불가",
            },
        };
        // Zero lanes means the Options1 read failed or reported nothing, so the part is left out
        // rather than shown as 0.
        if (TotalLaneCount > 0) parts.Add($"연산 레인 {TotalLaneCount:N0}개");
        return string.Join(" · ", parts);
    }
}

public static class GpuCapabilityProbe
{
    public static IReadOnlyList<GpuCapabilities> Read()
    {
        var list = new List<GpuCapabilities>();
        IDXGIFactory4? factory = null;
        try
        {
            var r = DXGI.CreateDXGIFactory1<IDXGIFactory4>(out factory);
            if (r.Failure || factory is null)
                return new[] { Fail("그래픽 시스템을 열지 못했습니다") };
            for (uint i = 0; ; i++)
            {
                var result = ((IDXGIFactory1)factory).EnumAdapters1(i, out var adapter);
                // EnumAdapters1 fails once the index passes the last adapter, which ends the loop.
                if (result.Failure || adapter is null) break;
                try
                {
                    var desc = adapter.Description1;
                    // Skipped adapters still dispose through the finally, because continue runs it
                    // before the next index.
                    if ((desc.Flags & AdapterFlags.Software) != 0) continue;   // WARP 같은 소프트웨어 렌더러는 '그래픽카드'가 아니다
                    list.Add(ReadOne(adapter, desc));
                }
                finally { adapter.Dispose(); }
            }
            // An empty result becomes one explained failure, so the caller never gets a silently
            // empty list.
            if (list.Count == 0) list.Add(Fail("그래픽카드를 찾지 못했습니다"));
            return Dedupe(list);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException or SharpGen.Runtime.SharpGenException)
        {
            // Only interop and loading failures become a failure record; other exceptions
            // propagate to the caller.
            return new[] { Fail("그래픽 사양을 읽지 못했습니다 — " + e.GetType().Name) };
        }
        finally { factory?.Dispose(); }
    }

    /// <summary>DXGI가 같은 장치를 여러 번 보고하는 일을 걸러낸다.
    ///
    /// 1차: 같은 Luid(DXGI가 각 어댑터에 부여하는 고유 식별자)는 한 번만 남긴다. Luid가 0인 항목은 그대로 둔다.
    /// 2차: 물리 장치 개체수(Engines.GpuAdapters)를 알면, 이름이 같은 항목이 그 개체수보다 많을 때
    ///   개체수만큼만 남긴다. 개체수를 모르면 1차 결과를 그대로 돌려준다.
    /// 원래 순서는 보존한다.</summary>
    internal static IReadOnlyList<GpuCapabilities> Dedupe(IReadOnlyList<GpuCapabilities> raw)
    {
        var byLuid = new List<GpuCapabilities>();
        var seen = new HashSet<long>();
        foreach (var g in raw)
            if (g.Luid == 0 || seen.Add(g.Luid)) byLuid.Add(g);
        // With fewer than two entries there is nothing left to merge, so the physical device count
        // is not queried.
        if (byLuid.Count < 2) return byLuid;

        // 이름별 물리 장치 개체수 — 모르면 더 줄이지 않는다
        var physicalCounts = TalveLor.Core.Engines.GpuAdapters.PhysicalNameCounts();
        if (physicalCounts is null) return byLuid;

        var result = new List<GpuCapabilities>();
        foreach (var group in byLuid.GroupBy(a => TalveLor.Core.Engines.GpuAdapters.NormName(a.Adapter)))
        {
            // An unknown name, a count below 1, or no more entries than physical devices leaves
            // the group untouched; only a surplus is trimmed, keeping the earliest entries.
            if (!physicalCounts.TryGetValue(group.Key, out var expected)
                || expected < 1
                || group.Count() <= expected)
            {
                // 개체수 모름 / 중복이 없음 → 그대로 둠
                result.AddRange(group);
            }
            else
            {
                // 이름이 같은 장치가 개체수보다 많이 잡힘 → 개체수만큼만 남김
                result.AddRange(group.Take(expected));
            }
        }
        // 원래 순서 보존
        return [.. byLuid.Where(result.Contains)];
    }

    private static GpuCapabilities ReadOne(IDXGIAdapter1 adapter, AdapterDescription1 desc)
    {
        var name = desc.Description?.Trim() ?? "(이름 없음)";
        // VEN_제조사-ID&DEV_장치-ID — 이게 있어야 그래픽카드 웹DB(TechPowerUp)를 찾아 갈 수 있다
        var hwId = $"VEN_{desc.VendorId:X4}&DEV_{desc.DeviceId:X4}";
        ID3D12Device? dev = null;
        try
        {
            // 11_0 is the lowest level D3D12 accepts; asking for it lets any D3D12-capable card
            // produce a device so that its real top level can be queried.
            var r = D3D12.D3D12CreateDevice<ID3D12Device>(adapter, FeatureLevel.Level_11_0, out dev);
            if (r.Failure || dev is null)
                return Fail("이 카드는 DirectX 12 장치를 만들지 못했습니다", name, desc.DedicatedVideoMemory, hwId);

            string rt; bool mesh, vrs;
            uint lanes = 0, waveMin = 0, waveMax = 0;
            // Each optional capability is read on its own, so one failed query gives "?" or false
            // for that field alone instead of failing the whole card.
            try { rt = RtTierText((int)dev.Options5.RaytracingTier); } catch (SharpGen.Runtime.SharpGenException) { rt = "?"; }
            try { mesh = (uint)dev.Options7.MeshShaderTier != 0; } catch (SharpGen.Runtime.SharpGenException) { mesh = false; }
            try { vrs = (uint)dev.Options6.VariableShadingRateTier != 0; } catch (SharpGen.Runtime.SharpGenException) { vrs = false; }
            try
            {
                var o1 = dev.Options1;
                lanes = o1.TotalLaneCount;
                waveMin = o1.WaveLaneCountMin;
                waveMax = o1.WaveLaneCountMax;
            }
            catch (SharpGen.Runtime.SharpGenException) { }

            // The LUID is packed as HighPart in the upper 32 bits and LowPart in the lower, so two
            // adapters compare equal only when both halves match.
            return new GpuCapabilities(name, desc.DedicatedVideoMemory, rt, ShaderModelOf(dev), FeatureLevelOf(dev), lanes, waveMin, waveMax, mesh, vrs, hwId,
                Luid: ((long)desc.Luid.HighPart << 32) | desc.Luid.LowPart);
        }
        catch (Exception e) when (e is SharpGen.Runtime.SharpGenException or InvalidOperationException)
        {
            return Fail("사양 조회 실패 — " + e.GetType().Name, name, desc.DedicatedVideoMemory, hwId);
        }
        finally { dev?.Dispose(); }
    }

    /// <summary>D3D12 티어값(10=1.0, 11=1.1)을 사람이 읽는 형식으로.</summary>
    public static string RtTierText(int tier) => tier > 0 ? $"{tier / 10}.{tier % 10}" : "0";

    private static string ShaderModelOf(ID3D12Device dev)
    {
        // 높은 것부터 찍어 보다가 처음 통과하는 값을 받는다
        foreach (var (sm, text) in new[] {
            (ShaderModel.Model6_7, "6.7"), (ShaderModel.Model6_6, "6.6"), (ShaderModel.Model6_5, "6.5"),
            (ShaderModel.Model6_4, "6.4"), (ShaderModel.Model6_3, "6.3"), (ShaderModel.Model6_2, "6.2"),
            (ShaderModel.Model6_1, "6.1"), (ShaderModel.Model6_0, "6.0") })
        {
            // CheckHighestShaderModel reports the highest model the device supports up to the
            // requested one, so the first request answered at or above itself is the top level; a
            // throw just moves on to the next lower model.
            try { if ((int)dev.CheckHighestShaderModel(sm) >= (int)sm) return text; }
            catch (SharpGen.Runtime.SharpGenException) { }
        }
        return "(알 수 없음)";
    }

    private static string FeatureLevelOf(ID3D12Device dev)
    {
        var levels = new[] {
            (FeatureLevel.Level_12_2, "12_2"), (FeatureLevel.Level_12_1, "12_1"), (FeatureLevel.Level_12_0, "12_0"),
            (FeatureLevel.Level_11_1, "11_1"), (FeatureLevel.Level_11_0, "11_0") };
        try
        {
            var supported = dev.CheckMaxSupportedFeatureLevel(levels.Select(l => l.Item1).ToArray());
            foreach (var (fl, text) in levels) if (supported == fl) return text;
        }
        catch (SharpGen.Runtime.SharpGenException) { }
        return "(알 수 없음)";
    }

    /// <summary>
    /// Empty capability strings make HasRaytracing return null, and Luid keeps its default 0, so
    /// Dedupe keeps every failure record.
    /// </summary>
    private static GpuCapabilities Fail(string why, string name = "(알 수 없음)", ulong vram = 0, string hwId = "") =>
        new(name, vram, "", "", "", 0, 0, 0, false, false, hwId, why);
}
