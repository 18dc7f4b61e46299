// Stand-in for the Vortice.Direct3D12 library (Direct3D 12 bindings), which no package registry
// serves. It carries only the members GpuCapabilityProbe calls, with the library's names. There is
// no Direct3D 12 runtime behind it: creating a device always fails, so the probe reports that it
// could not create one.
using System;
using SharpGen.Runtime;
using Vortice.Direct3D;

namespace Vortice.Direct3D12;

public static class D3D12
{
    /// <summary>Always fails with E_NOTIMPL and gives no device.</summary>
    public static Result D3D12CreateDevice<T>(IUnknown? adapter, FeatureLevel minFeatureLevel, out T? device)
        where T : class, ID3D12Device
    {
        device = null;
        return Result.NotImplemented;
    }
}

/// <summary>The device the probe queries. Nothing here creates one.</summary>
public interface ID3D12Device : IDisposable
{
    FeatureDataD3D12Options1 Options1 { get; }
    FeatureDataD3D12Options5 Options5 { get; }
    FeatureDataD3D12Options6 Options6 { get; }
    FeatureDataD3D12Options7 Options7 { get; }
    ShaderModel CheckHighestShaderModel(ShaderModel highestShaderModel);
    FeatureLevel CheckMaxSupportedFeatureLevel(FeatureLevel[] featureLevels);
}

// The library types the tiers as enums; the probe only reads their numbers.
public readonly record struct FeatureDataD3D12Options1(uint WaveLaneCountMin, uint WaveLaneCountMax, uint TotalLaneCount);
public readonly record struct FeatureDataD3D12Options5(int RaytracingTier);
public readonly record struct FeatureDataD3D12Options6(uint VariableShadingRateTier);
public readonly record struct FeatureDataD3D12Options7(uint MeshShaderTier);

/// <summary>D3D_SHADER_MODEL values.</summary>
public enum ShaderModel
{
    Model6_0 = 0x60, Model6_1 = 0x61, Model6_2 = 0x62, Model6_3 = 0x63,
    Model6_4 = 0x64, Model6_5 = 0x65, Model6_6 = 0x66, Model6_7 = 0x67,
}
