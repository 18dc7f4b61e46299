/*
 * Runs a GPU check of texture filtering and additive blending on the adapter with the most
 * dedicated video memory. Initialize must succeed before Run. It picks the adapter, creates the
 * device, compiles three entry points from one HLSL string, and builds the render target, texture,
 * sampler, blend and raster states. Run clears the target, draws Passes times with additive
 * blending, then calls Verify. Verify dispatches a compute shader that recomputes each pixel's
 * expected value and counts mismatches into a small buffer that is read back on the CPU.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using static Vortice.Direct3D11.D3D11;
using static Vortice.D3DCompiler.Compiler;

namespace TalveLor.Core.Engines;

/// <summary>
/// Checks the texture unit and the blend unit.
///
/// Everything other tests do moves data between memory and general-purpose
/// shader ALUs. Fixed-function hardware -- the texture samplers that do
/// bilinear filtering and the blend units that combine pixels -- is a
/// separate block of silicon. It gets zero coverage from a compute test.
///
/// A card with a fault in one of these can still run every shader a synthetic
/// test throws at it, because it just never uses that block.
///
/// WHAT IS CHECKED
///
///  1. Bilinear filtering. A point at the midpoint between four texels of
///     known value must return their average. This only happens if the TMU's
///     filter hardware works -- a loaded (unfiltered) fetch returns a single
///     texel instead.
///
///  2. Blending. The same quad is drawn 8 times with one-one additive blending,
///     so the render target accumulates. Every pixel must hold exactly
///     8 x its value. This exercises the ROP blend path actually writing the
///     render target rather than the ALUs producing it.
///
/// CHECK VALUES
///
/// Values are kept small integers so float32 can represent every intermediate
/// exactly. No rounding tolerance -- the filtered value is one exact average,
/// and the blended value is that average times 8.
/// </summary>
public sealed class GpuFixedFunction : IDisposable
{
    /// <summary>
    /// Dispose sets _device to null, so a disposed instance reports unavailable and Run returns a
    /// failed result without touching released objects.
    /// </summary>
    public bool Available => _device != null && _ps is not null && _verify is not null;
    public string? UnavailableReason { get; private set; }

    /// <summary>
    /// Size, TexSize and Passes must equal SIZE, TEXSIZE and PASSES in the HLSL below. The verify
    /// shader recomputes expected values from its own copies, so changing only one side produces
    /// false mismatches or unchecked pixels.
    /// </summary>
    public const int Size = 512;
    const int TexSize = 64;
    public const int Passes = 8;

    ID3D11Device? _device;
    ID3D11DeviceContext? _ctx;
    ID3D11VertexShader? _vs;
    ID3D11PixelShader? _ps;
    ID3D11ComputeShader? _verify;

    ID3D11Texture2D? _rt;
    ID3D11RenderTargetView? _rtv;
    ID3D11ShaderResourceView? _rtSrv;

    ID3D11Texture2D? _tex;
    ID3D11ShaderResourceView? _texSrv;
    ID3D11SamplerState? _linear;

    ID3D11BlendState? _add;
    ID3D11RasterizerState? _raster;

    bool _disposed;

    /// <summary>
    /// For pixel (0,0), baseValue is 0 and the four texels around uv (1/64, 1/64) are 0, 14, 26 and
    /// 40, so bilinear filtering gives 20 and after 8 passes the target must hold 160. Taking px
    /// and py modulo TEXSIZE - 1 keeps the right and lower neighbours at index 63 or less, so clamp
    /// addressing never alters the sample. A single pass writes at most 63 + 62 = 125, so the
    /// accumulated value never exceeds 1000 and stays exact in float32.
    /// </summary>
    const string Hlsl = """
Texture2D<float> Tex : register(t0);     // pixel shader: sampled (TMU filtering)
Texture2D<float> RT  : register(t1);     // verify: the blended render target
Texture2D<float> Tex2: register(t2);     // verify: same texture, point loads
SamplerState Lin     : register(s0);
RWByteAddressBuffer Counter : register(u0);

static const uint SIZE = 512;
static const uint TEXSIZE = 64;
static const uint PASSES = 8;

// Value written per draw. Small integers only, so float32 math is exact.
float baseValue(uint px, uint py)
{
    return (float)((px * 3u + py * 5u) & 63u);
}

// Sample exactly between two texels: bilinear must return their average.
// Texel centres sit at (i + 0.5) / TEXSIZE, so the midpoint of texel i and i+1
// is (i + 1.0) / TEXSIZE. Values are even integers, so the average is exact.
float2 midpointUv(uint px, uint py)
{
    uint tx = px % (TEXSIZE - 1u);
    uint ty = py % (TEXSIZE - 1u);
    return float2((tx + 1.0) / TEXSIZE, (ty + 1.0) / TEXSIZE);
}

float texelAt(uint x, uint y)
{
    return (float)(((x * 7u + y * 13u) & 31u) * 2u);
}

// What bilinear filtering must produce at that midpoint: average of 4 texels.
float expectedFiltered(uint px, uint py)
{
    uint tx = px % (TEXSIZE - 1u);
    uint ty = py % (TEXSIZE - 1u);
    float a = texelAt(tx, ty);
    float b = texelAt(tx + 1u, ty);
    float c = texelAt(tx, ty + 1u);
    float d = texelAt(tx + 1u, ty + 1u);
    return (a + b + c + d) * 0.25;
}

struct VSOut { float4 pos : SV_Position; };

VSOut VSMain(uint vid : SV_VertexID)
{
    VSOut o;
    float2 uv = float2((vid << 1) & 2, vid & 2);
    o.pos = float4(uv * 2.0 - 1.0, 0, 1);
    return o;
}

float PSMain(float4 pos : SV_Position) : SV_Target
{
    uint px = (uint)pos.x;
    uint py = (uint)pos.y;

    // Sampled (filtered) fetch -- this is the texture unit's interpolator.
    float filtered = Tex.SampleLevel(Lin, midpointUv(px, py), 0);

    return baseValue(px, py) + filtered;
}

[numthreads(16, 16, 1)]
void VerifyCS(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= SIZE || id.y >= SIZE) return;

    float got = RT.Load(int3(id.x, id.y, 0));

    // Blending added the same value PASSES times -- exact for small integers.
    float one = baseValue(id.x, id.y) + expectedFiltered(id.x, id.y);
    float expected = one * PASSES;

    // Exact comparison: every value here is representable in float32 without
    // rounding, so any difference means the hardware got it wrong.
    if (got != expected)
    {
        uint prev;
        Counter.InterlockedAdd(0, 1, prev);
        if (prev == 0) Counter.Store(4, id.y * SIZE + id.x);
    }
}
""";

    public bool Initialize()
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            using var adapter = PickAdapter(factory);
            if (adapter == null)
            {
                UnavailableReason = "검사할 그래픽 어댑터를 찾지 못했습니다";
                return false;
            }

            // Feature levels are tried in order, 11_1 first with 11_0 as the fallback; both
            // support the shader model 5.0 targets compiled below.
            var levels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
            var res = D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.None,
                levels, out var device, out _, out var ctx);
            if (res.Failure || device is null || ctx is null)
            {
                UnavailableReason = "Direct3D 11 장치를 만들지 못했습니다";
                return false;
            }
            _device = device;
            _ctx = ctx;

            // The render target is blended in R32_Float and the source texture is linearly sampled
            // in the same format, so the check cannot run without both capabilities.
            var rtSupport = _device.CheckFormatSupport(Format.R32_Float);
            if ((rtSupport & FormatSupport.Blendable) == 0)
            {
                UnavailableReason = "이 카드는 검사에 쓰는 형식의 블렌드를 지원하지 않습니다";
                return false;
            }
            if ((rtSupport & FormatSupport.ShaderSample) == 0)
            {
                UnavailableReason = "이 카드는 검사에 쓰는 형식의 텍스처 보간을 지원하지 않습니다";
                return false;
            }

            // All three stages come from one source, so the verify shader uses the same baseValue
            // and texel formulas as the pixel shader.
            _vs = _device.CreateVertexShader(Compile(Hlsl, "VSMain", "luxff.hlsl", "vs_5_0").Span);
            _ps = _device.CreatePixelShader(Compile(Hlsl, "PSMain", "luxff.hlsl", "ps_5_0").Span);
            _verify = _device.CreateComputeShader(Compile(Hlsl, "VerifyCS", "luxff.hlsl", "cs_5_0").Span);

            if (!BuildTargets()) return false;

            // Additive blend: out = RT + PS_out, with src factor 1 and dst factor 1.
            // The RT holds floats, so the hardware adds them as floats.
            var blend = new BlendDescription();
            blend.RenderTarget[0] = new RenderTargetBlendDescription
            {
                BlendEnable = true,
                SourceBlend = Blend.One,
                DestinationBlend = Blend.One,
                BlendOperation = BlendOperation.Add,
                SourceBlendAlpha = Blend.One,
                DestinationBlendAlpha = Blend.One,
                BlendOperationAlpha = BlendOperation.Add,
                RenderTargetWriteMask = ColorWriteEnable.All,
            };
            _add = _device.CreateBlendState(blend);

            // No culling -- the oversized triangle must be kept whatever its
            // winding ends up being after the NDC mapping.
            _raster = _device.CreateRasterizerState(new RasterizerDescription
            {
                FillMode = FillMode.Solid,
                CullMode = CullMode.None,
                DepthClipEnable = true,
            });

            return true;
        }
        catch (Exception ex)
        {
            // Dispose releases whatever was created before the failure and nulls _device, so
            // Available turns false.
            UnavailableReason = "고정 기능 검사를 초기화하지 못했습니다: " + ex.Message;
            Dispose();
            return false;
        }
    }

    public GpuTestResult Run(CancellationToken ct)
    {
        if (!Available)
            return new GpuTestResult(false, 0, -1, 0, 0, TimeSpan.Zero, UnavailableReason ?? "고정 기능 검사를 준비하지 않았습니다");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Clearing to zero is what makes the expected value exactly Passes times one draw;
            // without it, results of an earlier Run would be added on top.
            _ctx!.ClearRenderTargetView(_rtv!, new Vortice.Mathematics.Color4(0, 0, 0, 0));

            _ctx.VSSetShader(_vs!);
            _ctx.PSSetShader(_ps!);
            _ctx.PSSetShaderResource(0, _texSrv!);
            _ctx.PSSetSampler(0, _linear!);
            _ctx.RSSetState(_raster!);
            _ctx.RSSetViewport(0, 0, Size, Size, 0, 1);
            _ctx.OMSetRenderTargets(_rtv!);
            _ctx.OMSetBlendState(_add!, new Vortice.Mathematics.Color4(0, 0, 0, 0));
            _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);

            // One draw per pass; the blend unit accumulates them in the render target.
            for (int i = 0; i < Passes; i++)
            {
                ct.ThrowIfCancellationRequested();
                // No vertex or index buffer is bound. VSMain derives clip positions (-1,-1),
                // (3,-1) and (-1,3) from vertex IDs 0, 1 and 2, giving a triangle that covers the
                // whole 512 x 512 viewport, so each pixel is shaded once per draw.
                _ctx.Draw(3, 0);
            }

            // The render target must be unbound before Verify binds the same texture as a shader
            // resource, because Direct3D 11 does not allow one resource to be bound for output and
            // input at once.
            _ctx.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>());
            _ctx.Flush();

            var (mismatched, first) = Verify(ct);
            sw.Stop();

            return new GpuTestResult(mismatched == 0L, mismatched, first, 0, 0, sw.Elapsed,
                Note: mismatched == 0L ? null : "고정 기능 결과 불일치");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            sw.Stop();
            return new GpuTestResult(false, 0, -1, 0, 0, sw.Elapsed,
                Note: "고정 기능 검사를 마치지 못했습니다: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the number of pixels whose accumulated value differs from the expected one, plus the
    /// row-major index of one failing pixel, or -1 when none fail.
    /// </summary>
    unsafe (long Mismatched, long FirstIndex) Verify(CancellationToken ct)
    {
        // Two 32-bit words: word 0 is the mismatch count built by InterlockedAdd, and word 1 is
        // the pixel index stored by the thread whose add returned 0.
        using var counter = CreateRwBuffer(2);
        using var counterUav = CreateUav(counter, 2);
        using var staging = CreateStagingBuffer(2);

        // Zeroing both words restarts the count and makes the prev == 0 test pick exactly one
        // writer; that writer is whichever mismatching thread was counted first, not necessarily
        // the lowest index.
        _ctx!.ClearUnorderedAccessView(counterUav!, new Vortice.Mathematics.Int4(0, 0, 0, 0));
        _ctx.CSSetShader(_verify!);
        _ctx.CSSetShaderResource(1, _rtSrv!);
        _ctx.CSSetShaderResource(2, _texSrv!);
        _ctx.CSSetUnorderedAccessView(0, counterUav);
        // 32 x 32 groups of 16 x 16 threads give one thread per pixel of the 512 x 512 target; the
        // index stored is y * 512 + x.
        _ctx.Dispatch(Size / 16, Size / 16, 1);
        // Unbinding the target's view and the counter UAV lets the next Run bind the texture as a
        // render target again.
        _ctx.CSSetShaderResource(1, null!);
        _ctx.CSSetUnorderedAccessView(0, null!);
        ct.ThrowIfCancellationRequested();

        _ctx.CopyResource(staging!, counter);
        // Mapping the staging copy for reading waits until the GPU has finished the dispatch and
        // the copy, so the values read are final.
        var map = _ctx.Map(staging!, 0, MapMode.Read);
        try
        {
            var p = (uint*)map.DataPointer;
            ulong flag = *p;
            // With no failures, first is ulong.MaxValue, and the unchecked cast to long turns it
            // into -1.
            ulong first = flag != 0 ? *(p + 1) : ulong.MaxValue;
            return ((long)flag, (long)first);
        }
        finally { _ctx.Unmap(staging!, 0); }
    }

    /// <summary>
    /// Builds the 512 x 512 float render target with a render-target view and a shader-resource
    /// view, the 64 x 64 source texture and the linear sampler. It returns true only if the views
    /// and the sampler exist.
    /// </summary>
    unsafe bool BuildTargets()
    {
        _rt = _device!.CreateTexture2D(new Texture2DDescription
        {
            Width = Size,
            Height = Size,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.R32_Float,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
        });
        _rtv = _device.CreateRenderTargetView(_rt);
        _rtSrv = _device.CreateShaderResourceView(_rt);

        // Integer texture data, stored as R32_Float with values kept small --
        // exact and unambiguous.
        var data = new float[TexSize * TexSize];
        for (int y = 0; y < TexSize; y++)
            for (int x = 0; x < TexSize; x++)
                data[y * TexSize + x] = (x * 7 + y * 13 & 31) * 2;

        // Pinning keeps the array in place while CreateTexture2D copies it, since an immutable
        // texture takes its data only at creation. The row pitch is 64 floats of 4 bytes, which is
        // 256 bytes.
        fixed (float* ptr = data)
        {
            _tex = _device.CreateTexture2D(new Texture2DDescription
            {
                Width = TexSize,
                Height = TexSize,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.R32_Float,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource,
            }, new[]
            {
                new SubresourceData((nint)ptr, (uint)(TexSize * 4), 0),
            });
        }
        _texSrv = _device.CreateShaderResourceView(_tex);

        // Linear min, mag and mip filtering with MaxLOD 0 filters the single mip level bilinearly,
        // which is what the pixel shader's SampleLevel call relies on.
        _linear = _device.CreateSamplerState(new SamplerDescription
        {
            Filter = Filter.MinMagMipLinear,
            AddressU = TextureAddressMode.Clamp,
            AddressV = TextureAddressMode.Clamp,
            AddressW = TextureAddressMode.Clamp,
            MaxLOD = 0,
        });

        return _rtv is not null && _texSrv is not null && _linear is not null;
    }

    /// <summary>
    /// Raw buffer of n 32-bit words; BufferAllowRawViews is needed for the raw UAV behind the
    /// RWByteAddressBuffer.
    /// </summary>
    ID3D11Buffer CreateRwBuffer(int n) =>
        _device!.CreateBuffer(new Vortice.Direct3D11.BufferDescription
        {
            ByteWidth = (uint)(n * 4),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.UnorderedAccess,
            MiscFlags = ResourceOptionFlags.BufferAllowRawViews,
        });

    /// <summary>
    /// Raw UAVs require R32_Typeless with the Raw flag; NumElements counts 32-bit words.
    /// </summary>
    ID3D11UnorderedAccessView CreateUav(ID3D11Buffer b, int n) =>
        _device!.CreateUnorderedAccessView(b, new UnorderedAccessViewDescription
        {
            Format = Format.R32_Typeless,
            ViewDimension = UnorderedAccessViewDimension.Buffer,
            Buffer = new BufferUnorderedAccessView
            {
                FirstElement = 0,
                NumElements = (uint)n,
                Flags = BufferUnorderedAccessViewFlags.Raw,
            },
        });

    /// <summary>
    /// CPU-readable copy target for the counter, because a default-usage buffer cannot be mapped.
    /// </summary>
    ID3D11Buffer CreateStagingBuffer(int n) =>
        _device!.CreateBuffer(new Vortice.Direct3D11.BufferDescription
        {
            ByteWidth = (uint)(n * 4),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
        });

    // Picks the hardware adapter with the most dedicated video memory.
    static IDXGIAdapter1? PickAdapter(IDXGIFactory1 factory)
    {
        IDXGIAdapter1? best = null;
        ulong bestVram = 0;
        uint index = 0;
        while (factory.EnumAdapters1(index, out var a).Success)
        {
            var desc = a!.Description1;
            // Adapters with this vendor ID or with the Software flag are skipped. Of the rest, the
            // largest dedicated memory wins, an earlier adapter keeps ties, and every other
            // adapter is disposed. The result is null if none qualify.
            if (desc.VendorId == 0x1414 ||
                desc.Flags.HasFlag(AdapterFlags.Software))
            { a.Dispose(); index++; continue; }

            ulong vram = (ulong)desc.DedicatedVideoMemory;
            if (best == null || vram > bestVram) { best?.Dispose(); best = (IDXGIAdapter1?)a; bestVram = vram; }
            else a.Dispose();
            index++;
        }
        return best;
    }

    /// <summary>
    /// Views are released before their resources and the context before the device; after the first
    /// call, _disposed makes later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _raster?.Dispose();
        _add?.Dispose();
        _linear?.Dispose();
        _texSrv?.Dispose();
        _tex?.Dispose();
        _rtSrv?.Dispose();
        _rtv?.Dispose();
        _rt?.Dispose();
        _verify?.Dispose();
        _ps?.Dispose();
        _vs?.Dispose();
        _ctx?.Dispose();
        _device?.Dispose();
        _device = null;
        _ctx = null;
    }
}
