/*
 * Checks a Direct3D 11 GPU by drawing a full-screen triangle whose pixel shader writes a value
 * built from the pixel coordinates, a frame number and a texture fetch into a 2048x2048 R32_UINT
 * target. A compute shader then recomputes that value for each pixel and counts mismatches in a
 * small buffer. Initialize picks an adapter, creates the device, compiles three entry points from
 * one HLSL source and builds the render target and a 256x256 lookup texture. It must succeed
 * before RunRenderVerify, which runs RenderFrame then VerifyFrame per frame until time runs out, a
 * mismatch appears or cancellation is requested. The C# Hash mirrors the shader hash, so the
 * texture contents and DebugPixel's expected value match the GPU's.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.D3DCompiler;
namespace TalveLor.Core.Engines
{
    /// <summary>
    /// GPU render+verify test. The GPU draws a deterministic value per pixel
    /// (texture read + per-frame hash) into a 2048x2048 R32_UINT render target,
    /// and a compute shader then recomputes every pixel and counts mismatches.
    /// Unlike a compute-only sum check, a bad rasterizer, render-target output path
    /// or texture unit will show up here.
    /// Mismatch = the display gets its colors wrong, the result fails.
    /// </summary>
    public sealed class GpuRenderEngine : IDisposable
    {
        /// <summary>
        /// Device and immediate context, created together in Initialize and released last in
        /// Dispose.
        /// </summary>
        ID3D11Device? _device;
        ID3D11DeviceContext? _ctx;
        ID3D11VertexShader? _vs;
        ID3D11PixelShader? _ps;
        ID3D11ComputeShader? _verify;
        /// <summary>
        /// Render target texture, seen through two views: _rtv while the pixel shader writes it and
        /// _rtSrv while the verify shader reads it.
        /// </summary>
        ID3D11Texture2D? _rt;
        ID3D11RenderTargetView? _rtv;
        ID3D11ShaderResourceView? _rtSrv;
        /// <summary>
        /// 256x256 lookup texture read by both the pixel and verify shaders through _texSrv.
        /// </summary>
        ID3D11Texture2D? _tex;
        ID3D11ShaderResourceView? _texSrv;
        ID3D11RasterizerState? _raster;
        /// <summary>
        /// Makes Dispose run once only.
        /// </summary>
        bool _disposed;

        /// <summary>
        /// Set from the adapter description before the device is created, so it can hold a value
        /// even when device creation then fails.
        /// </summary>
        public GpuInfoLite? Adapter { get; private set; }
        /// <summary>
        /// True only after the device, all three shaders and the render target view exist; Dispose
        /// clears the device, which turns this back to false.
        /// </summary>
        public bool Available
            => _device != null && _vs != null && _ps != null && _verify != null && _rtv != null;
        /// <summary>
        /// User-facing message set by whichever Initialize step failed, and passed back by
        /// RunRenderVerify when the engine is not available.
        /// </summary>
        public string? UnavailableReason { get; private set; }
        // Render target resolution and texture size. 2048x2048 = 4 Mpix.
        public const int Size = 2048;
        /// <summary>
        /// Also caps the per-pixel loop count in RunRenderVerify at 256.
        /// </summary>
        const int TexSize = 256;

        /// <summary>
        /// One source compiled three times with different entry points; the constant buffer layout
        /// (Frame, W, H, Loops) must match the four uints written by RenderFrame and VerifyFrame.
        /// </summary>
        const string Hlsl = @"// Register slots must NOT overlap: several shaders compiled from one source,
// so Tex(t0) and RT(t1) and Tex2(t2) get distinct slots even across stages.
Texture2D<uint> Tex : register(t0);      // pixel shader texture (TMU)
Texture2D<uint> RT  : register(t1);      // verify shader reads the render target
Texture2D<uint> Tex2: register(t2);      // verify shader texture
RWByteAddressBuffer Counter : register(u0);

cbuffer P : register(b0)
{
    uint Frame;
    uint W;
    uint H;
    uint Loops;
};

uint hashp(uint x, uint y, uint f)
{
    uint h = x * 73856093u ^ y * 19349663u ^ f * 83492791u;
    h ^= h >> 13; h *= 0x5bd1e995u; h ^= h >> 15;
    return h;
}

// Deterministic per-pixel value: mix a texture sample, spin ALU per load level.
uint pixelValue(uint px, uint py, uint texel)
{
    uint v = hashp(px, py, Frame) ^ texel;
    [loop] for (uint k = 0; k < Loops; k++) { v = v * 1664525u + 1013904223u; v ^= v >> 16; }
    return v;
}

// Vertex shader: full-screen triangle, no vertex buffer (uses SV_VertexID).
struct VSOut { float4 pos : SV_Position; };
VSOut VSMain(uint vid : SV_VertexID)
{
    VSOut o;
    float2 uv = float2((vid << 1) & 2, vid & 2);   // (0,0) (2,0) (0,2)
    o.pos = float4(uv * 2.0 - 1.0, 0, 1);          // large triangle covering the screen
    return o;
}

// Pixel shader: write the coordinate-defined value into the render target.
uint PSMain(float4 pos : SV_Position) : SV_Target
{
    uint px = (uint)pos.x;
    uint py = (uint)pos.y;
    uint texel = Tex.Load(int3(px & 255, py & 255, 0));   // texture unit (TMU) fetch
    return pixelValue(px, py, texel);
}

// Verify shader: recompute the render target and compare, inside the GPU.
[numthreads(16, 16, 1)]
void VerifyCS(uint3 id : SV_DispatchThreadID)
{
    if (id.x >= W || id.y >= H) return;

    uint got = RT.Load(int3(id.x, id.y, 0));
    uint texel = Tex2.Load(int3(id.x & 255, id.y & 255, 0));
    uint expected = pixelValue(id.x, id.y, texel);

    if (got != expected)
    {
        uint prev;
        Counter.InterlockedAdd(0, 1, prev);
        if (prev == 0) Counter.Store(4, id.y * W + id.x);
    }
}";

        /// <summary>
        /// Returns false with UnavailableReason set when no adapter or device can be had; any
        /// exception also disposes whatever was already created.
        /// </summary>
        public bool Initialize(int? adapterIndex = null)
        {
            try
            {
                using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
                IDXGIAdapter1? a;
                // An explicit index that the factory cannot enumerate becomes null and is reported
                // like a missing adapter.
                if (adapterIndex is { } idx)
                {
                    if (factory.EnumAdapters1((uint)idx, out a).Failure)
                        a = null;
                }
                else
                    a = PickAdapter(factory);
                // The adapter is released when Initialize returns; the device keeps its own
                // reference to it.
                using var adapter = a;
                if (adapter == null)
                {
                    UnavailableReason = adapterIndex is { } i ? $"{i}번 그래픽 어댑터를 찾지 못했습니다" : "검사할 그래픽 어댑터를 찾지 못했습니다";
                    return false;
                }
                var desc = adapter.Description1;
                Adapter = new GpuInfoLite(desc.Description.Trim(), desc.DedicatedVideoMemory, desc.VendorId);
                // Feature level 11_0, so NVIDIA/AMD both get 11_x or fail cleanly.
                FeatureLevel[] levels = { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
                // DriverType.Unknown is required when an explicit adapter is passed; the device
                // gets the highest level in the list that the hardware supports.
                var r = D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.None, levels, out var dev, out _, out var ctx);
                if (r.Failure || dev == null || ctx == null)
                {
                    UnavailableReason = "Direct3D 11 장치를 만들지 못했습니다";
                    return false;
                }
                _device = dev; _ctx = ctx;
                // Each stage gets its own compile of the same source, selected by entry point and
                // shader model 5.0 profile.
                _vs = _device.CreateVertexShader(Compiler.Compile(Hlsl, "VSMain", "luxrender.hlsl", "vs_5_0").Span);
                _ps = _device.CreatePixelShader(Compiler.Compile(Hlsl, "PSMain", "luxrender.hlsl", "ps_5_0").Span);
                _verify = _device.CreateComputeShader(Compiler.Compile(Hlsl, "VerifyCS", "luxrender.hlsl", "cs_5_0").Span);

                // Both resources need the device, so they can only be built after it exists.
                if (!BuildRenderTarget() || !BuildTexture()) return false;
                // Rasterizer: solid fill, no culling.
                _raster = _device.CreateRasterizerState(new RasterizerDescription
                {
                    FillMode = FillMode.Solid,
                    CullMode = CullMode.None,
                    DepthClipEnable = true
                });
                // CullMode None keeps the triangle drawn no matter which way its winding faces.
                return true;
            }
            catch (Exception ex)
            {
                UnavailableReason = "렌더링 검사를 초기화하지 못했습니다: " + ex.Message;
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// Runs render + per-frame verify for duration. Any per-pixel mismatch
        /// fails the result. loadLevel (0~1) scales the ALU loop count per pixel.
        /// </summary>
        public GpuTestResult? RunRenderVerify(TimeSpan duration, double loadLevel, IProgress<double>? progress,
                                              CancellationToken ct, Func<double>? scale = null)
        {
            // With no device there is nothing to run, so the call returns a failed result carrying
            // the reason from Initialize.
            if (!Available)
                return new GpuTestResult(false, 0, -1, 0, 0, TimeSpan.Zero, UnavailableReason);

            // Load is held in 0.05..1.0; for example 0.5 gives (int)(0.5*256)=128 loops, 0.05
            // gives 12, and 1.0 gives 256, the TexSize cap.
            loadLevel = Math.Clamp(loadLevel, 0.05, 1.0);
            // The pixel spin iterates Loops times, each one several multiplications.
            uint loops = (uint)Math.Clamp((int)(loadLevel * 256), 8, TexSize);

            var sw = Stopwatch.StartNew();
            // The throttle is gated once after each frame with TargetLoad as its target.
            var throttle = new DutyCycleThrottle(TimeSpan.FromMilliseconds(30))
            {
                TargetLoad = loadLevel,
            };

            // Two uints: mismatch count at byte 0 and the first mismatched pixel's linear index at
            // byte 4, created once and reused every frame.
            using var cnt = CreateRwBuffer(2);
            using var cntUav = CreateRawUav(cnt, 2);
            using var cntStage = CreateStagingBuffer(2);

            long totalFrames = 0;
            uint frame = 0;
            try
            {
                // Each frame uses a new frame number, so the hash and therefore every expected
                // pixel value change from frame to frame.
                while (sw.Elapsed < duration)
                {
                    ct.ThrowIfCancellationRequested();

                    RenderFrame(frame, loops);
                    var (badCount, firstBad) = VerifyFrame(frame, loops, cnt, cntUav, cntStage);
                    totalFrames++;
                    frame++;

                    // The first frame with any mismatch ends the run at once as a failure,
                    // reporting that frame's count and first bad index.
                    if (badCount > 0)
                    {
                        sw.Stop();
                        return new GpuTestResult(false, badCount, firstBad, Megapixels(), totalFrames, sw.Elapsed,
                            $"렌더링 결과 불일치 — 화면을 틀리게 그립니다");
                    }

                    // The optional scale callback is read each frame and can only move the load
                    // within the same 0.05..1.0 range.
                    if (scale != null)
                        throttle.TargetLoad = Math.Clamp(loadLevel * scale(), 0.05, 1.0);
                    throttle.Gate(ct);
                    progress?.Report(Math.Min(1.0, sw.Elapsed.TotalSeconds / duration.TotalSeconds));
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                sw.Stop();
                return new GpuTestResult(false, 0, -1, Megapixels(), totalFrames, sw.Elapsed,
                    $"렌더링 검사를 마치지 못했습니다: {ex.Message}");
            }
            sw.Stop();

            return new GpuTestResult(true, 0, -1, Megapixels(), totalFrames, sw.Elapsed);
        }

        /// <summary>
        /// 2048*2048/1e6 = 4.194304 megapixels per frame.
        /// </summary>
        double Megapixels() => (double)Size * Size / 1_000_000.0;

        /// <summary>Renders one frame and reads one pixel back, together with the value it should hold.</summary>
        public (uint gpu, uint expected) DebugPixel(int x, int y, uint frame = 0, uint loops = 8)
        {
            // Copy the render target to a CPU-readable staging texture, then read it.
            RenderFrame(frame, loops);
            // Staging copy with CPU read access, because the render target itself cannot be
            // mapped.
            var td = new Texture2DDescription
            {
                Width = Size, Height = Size, MipLevels = 1, ArraySize = 1,
                Format = Vortice.DXGI.Format.R32_UInt,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                CPUAccessFlags = CpuAccessFlags.Read
            };
            using var staging = _device.CreateTexture2D(td);
            _ctx.CopyResource(staging, _rt);
            MappedSubresource map = _ctx.Map(staging, 0, MapMode.Read);
            uint gpu;
            unsafe
            {
                byte* pt = (byte*)map.DataPointer;
                // Rows are addressed by RowPitch, which can be wider than Size*4 bytes.
                gpu = ((uint*)(pt + y * map.RowPitch))[x];
            }
            _ctx.Unmap(staging, 0);

            // Rebuilds the texel with the same seed as BuildTexture rather than reading the
            // texture back; for example pixel (300,10) uses texel (44,10).
            uint texel = Hash((uint)(x & 255), (uint)(y & 255), 0xABCD1234);
            uint expected = Hash((uint)x, (uint)y, frame) ^ texel;
            // Same LCG-and-shift loop as pixelValue in the shader; the default of 8 matches the
            // lowest loop count RunRenderVerify uses.
            for (uint k = 0; k < loops; k++) { expected = expected * 1664525u + 1013904223u; expected ^= expected >> 16; }
            return (gpu, expected);
        }
        // ------------------------------------------------------------------ render

        unsafe void RenderFrame(uint frame, uint loops)
        {
            // Frame, width, height and loop count in cbuffer P order; 16 bytes meets the constant
            // buffer size rule of a multiple of 16.
            uint* cb = stackalloc uint[4];
            cb[0] = frame; cb[1] = Size; cb[2] = Size; cb[3] = loops;
            // An immutable buffer needs its data at creation, so a new one is made and released
            // for each frame.
            using var cbuf = _device.CreateBuffer(new Span<uint>(cb, 4)!,
                new BufferDescription { ByteWidth = 16, Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ConstantBuffer });

            _ctx.OMSetRenderTargets(_rtv);
            _ctx.RSSetViewport(0, 0, Size, Size);
            _ctx.RSSetState(_raster);
            // No input layout or vertex buffer: VSMain builds positions from SV_VertexID, giving
            // clip-space corners (-1,-1), (3,-1) and (-1,3), which cover the viewport.
            _ctx.IASetInputLayout(null);
            _ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
            _ctx.VSSetShader(_vs);
            _ctx.PSSetShader(_ps);
            // Only the pixel shader reads Frame and Loops, so the buffer is bound to that stage
            // alone.
            _ctx.PSSetConstantBuffer(0, cbuf);
            _ctx.PSSetShaderResource(0, _texSrv);
            // Pixel centers arrive as px+0.5, so the shader's truncation gives the integer
            // coordinate the verify shader also uses.
            _ctx.Draw(3, 0);      // one triangle covering the screen

            // unbind so the next frame's verify pass can read the render target
            _ctx.OMSetRenderTargets(Array.Empty<ID3D11RenderTargetView>());
        }

        /// <summary>
        /// Returns the mismatch count and the first bad linear index; the index is only meaningful
        /// when the count is above zero.
        /// </summary>
        unsafe (long bad, long firstBad) VerifyFrame(uint frame, uint loops,
            ID3D11Buffer counter, ID3D11UnorderedAccessView counterUav, ID3D11Buffer staging)
        {
            // Zeroing both slots via a copy from a fresh buffer keeps the count and the first-bad
            // slot from carrying over from an earlier frame.
            uint* reset = stackalloc uint[2] { 0, 0 };
            using (var tmp = _device.CreateBuffer(new Span<uint>(reset, 2)!,
                new BufferDescription { ByteWidth = 8, Usage = ResourceUsage.Default,
                    BindFlags = BindFlags.UnorderedAccess, MiscFlags = ResourceOptionFlags.BufferAllowRawViews }))
            {
                _ctx.CopyResource(counter, tmp);
            }

            uint* cb = stackalloc uint[4];
            // Same values as RenderFrame, so the verify shader recomputes with the frame number
            // and loop count that were drawn.
            cb[0] = frame; cb[1] = Size; cb[2] = Size; cb[3] = loops;
            using var cbuf = _device.CreateBuffer(new Span<uint>(cb, 4)!,
                new BufferDescription { ByteWidth = 16, Usage = ResourceUsage.Immutable, BindFlags = BindFlags.ConstantBuffer });

            _ctx.CSSetShader(_verify);
            // Slots 1 and 2 match RT and Tex2 in the HLSL; Tex2 sees the same texture the pixel
            // shader read through slot 0.
            _ctx.CSSetShaderResource(1, _rtSrv);     // RT = render target as SRV
            _ctx.CSSetShaderResource(2, _texSrv);    // Tex2 = texture
            _ctx.CSSetUnorderedAccessView(0, counterUav);
            _ctx.CSSetConstantBuffer(0, cbuf);
            // 128x128 groups of 16x16 threads give one thread per pixel; the shader still returns
            // early for ids outside W and H.
            _ctx.Dispatch(Size / 16, Size / 16, 1);  // 2048x2048 / 16 = 128x128 groups
            // Unbinding lets the next RenderFrame bind the render target for output again.
            _ctx.CSSetUnorderedAccessView(0, null);
            _ctx.CSSetShaderResource(1, null);
            _ctx.CSSetShaderResource(2, null);

            // Map with read access waits for the copied counter, so the values read belong to this
            // frame's dispatch.
            _ctx.Flush();
            _ctx.CopyResource(staging, counter);
            MappedSubresource map = _ctx.Map(staging, 0, MapMode.Read);
            uint bad, first;
            // Slot 1 holds y*W+x of the pixel whose thread saw the count at zero; for example
            // pixel (5,2) gives 2*2048+5 = 4101.
            unsafe { uint* u = (uint*)map.DataPointer; bad = u[0]; first = u[1]; }
            _ctx.Unmap(staging, 0);
            return (bad, first);
        }

        // -------------------------------------------------------------- resources

        bool BuildRenderTarget()
        {
            // Bound as both render target and shader resource, so one texture is written by the
            // pixel shader and read by the verify shader.
            var td = new Texture2DDescription
            {
                Width = Size, Height = Size, MipLevels = 1, ArraySize = 1,
                Format = Vortice.DXGI.Format.R32_UInt,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
            };
            _rt = _device.CreateTexture2D(td);
            _rtv = _device.CreateRenderTargetView(_rt);
            _rtSrv = _device.CreateShaderResourceView(_rt);
            return _rt != null && _rtv != null && _rtSrv != null;
        }

        unsafe bool BuildTexture()
        {
            // Fill with hash values so the render path has a texture to read.
            var data = new uint[TexSize * TexSize];
            // Each texel is Hash(x, y) with a fixed seed; the shaders read it at (px & 255, py &
            // 255), tiling it 8x8 across the 2048-pixel target.
            for (int y = 0; y < TexSize; y++)
                for (int x = 0; x < TexSize; x++)
                    data[y * TexSize + x] = Hash((uint)x, (uint)y, 0xABCD1234);

            var td = new Texture2DDescription
            {
                Width = TexSize, Height = TexSize, MipLevels = 1, ArraySize = 1,
                Format = Vortice.DXGI.Format.R32_UInt,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ShaderResource
            };
            // The array is pinned only while the immutable texture copies its initial data; the
            // row pitch is 256*4 = 1024 bytes.
            fixed (uint* p = data)
            {
                var init = new SubresourceData((nint)p, (uint)(TexSize * 4));
                _tex = _device.CreateTexture2D(td, new[] { init });
            }
            _texSrv = _device.CreateShaderResourceView(_tex);
            return _tex != null && _texSrv != null;
        }

        /// <summary>
        /// Must stay bit-identical to hashp in the HLSL, relying on uint multiplication wrapping
        /// mod 2^32 as the GPU does.
        /// </summary>
        static uint Hash(uint x, uint y, uint f)
        {
            uint h = x * 73856093u ^ y * 19349663u ^ f * 83492791u;
            // Same as the shader's h ^= h >> 13 followed by h *= 0x5bd1e995u.
            h = (h ^ (h >> 13)) * 0x5bd1e995u;
            h ^= h >> 15;
            return h;
        }

        // --------------------------------------------------- IO buffers

        ID3D11Buffer CreateRwBuffer(int elementCount) => _device.CreateBuffer(
            new BufferDescription
            {
                ByteWidth = (uint)(elementCount * 4),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource,
                MiscFlags = ResourceOptionFlags.BufferAllowRawViews
            });

        /// <summary>
        /// Raw buffer views need the R32_Typeless format and a buffer created with
        /// BufferAllowRawViews, which CreateRwBuffer sets; the element count is in 4-byte units.
        /// </summary>
        ID3D11UnorderedAccessView CreateRawUav(ID3D11Buffer buffer, int elementCount)
            => _device.CreateUnorderedAccessView(buffer,
                new UnorderedAccessViewDescription
                {
                    Format = Vortice.DXGI.Format.R32_Typeless,
                    ViewDimension = UnorderedAccessViewDimension.Buffer,
                    Buffer = new BufferUnorderedAccessView
                    {
                        FirstElement = 0,
                        NumElements = (uint)elementCount,
                        Flags = BufferUnorderedAccessViewFlags.Raw
                    }
                });

        /// <summary>
        /// No bind flags and CPU read access, so it serves only as a copy target for reading the
        /// counter back.
        /// </summary>
        ID3D11Buffer CreateStagingBuffer(int elementCount) => _device.CreateBuffer(
            new BufferDescription
            {
                ByteWidth = (uint)(elementCount * 4),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read
            });

        // ---------------------------------------------------------- adapter pick

        static IDXGIAdapter1? PickAdapter(IDXGIFactory1 factory)
        {
            // Keeps the adapter with the most dedicated video memory, skipping software adapters
            // and those with vendor id 0x1414; on a tie the earlier one stays.
            IDXGIAdapter1? best = null;
            ulong bestMem = 0;
            for (uint i = 0; factory.EnumAdapters1(i, out var a).Success; i++)
            {
                var desc = a.Description1;
                if (desc.VendorId == 0x1414 || desc.Flags.HasFlag(AdapterFlags.Software))
                {
                    // Each rejected or outranked adapter is disposed here, so only the returned
                    // one stays alive.
                    a.Dispose();
                    continue;
                }
                var mem = (ulong)desc.DedicatedVideoMemory;
                if (best == null || mem > bestMem)
                {
                    best?.Dispose();
                    best = a;
                    bestMem = mem;
                }
                else a.Dispose();
            }
            // Null when every enumerated adapter was skipped.
            return best;
        }

        // --------------------------------------------------------------- dispose

        public void Dispose()
        {
            // Views are released before the resources they view, and the context before the
            // device; the device and context are nulled so Available reports false.
            if (_disposed) return;
            _disposed = true;
            _raster?.Dispose();
            _texSrv?.Dispose(); _tex?.Dispose();
            _rtSrv?.Dispose(); _rtv?.Dispose(); _rt?.Dispose();
            _verify?.Dispose(); _ps?.Dispose(); _vs?.Dispose();
            _ctx?.Dispose(); _device?.Dispose();
            _device = null; _ctx = null;
        }
    }
}
