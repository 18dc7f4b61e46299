/*
 * Renders a path-traced image on a Direct3D 11 GPU in bands and turns the measured ray throughput
 * into a score. Initialize must succeed first: it picks an adapter, creates the device and
 * context, compiles both shaders from generated HLSL and creates a rasterizer state. Run then
 * makes the textures through EnsureTargets and draws unscored warm-up passes that feed preview
 * frames. It sizes a synchronisation group from one timed band and draws scored bands in groups,
 * blocking in WaitForGpu after each group. The final image is read back, handed to the frame
 * callback and checked by GpuRayVerify before a rays-per-second score is returned.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using TalveLor.Core.Bench.Ray;

namespace TalveLor.Core.Bench.GpuRay;

/// <summary>
/// Direct3D 11 pixel-shader path tracer (Windows only).
/// </summary>
public sealed partial class GpuRayRunner : IDisposable
{
    /// <summary>
    /// Stays empty until Initialize finds an adapter; every score Run returns carries it, including
    /// failure scores.
    /// </summary>
    public string AdapterName { get; private set; } = "";
    /// <summary>Reason shown to the user when <see cref="Available"/> stays false.</summary>
    public string? UnavailableReason { get; private set; }

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _ctx;
    private ID3D11VertexShader? _vs;
    private ID3D11PixelShader? _ps;
    private ID3D11RasterizerState? _raster;

    private ID3D11Texture2D? _rt;
    private ID3D11RenderTargetView? _rtv;
    private ID3D11Texture2D? _staging;
    private ID3D11Texture2D? _sync;
    private int _rtW, _rtH;
    /// <summary>
    /// -1 means no band has been drawn yet; Run writes it with Volatile.Write so CurrentBand can
    /// poll it from another thread.
    /// </summary>
    private int _band = -1;
    private bool _disposed;

    /// <summary>
    /// Only the device and the two shaders are checked, so a failure after the device exists still
    /// leaves this false.
    /// </summary>
    public bool Available => _device != null && _vs != null && _ps != null;

    public bool Initialize(int? adapterIndex = null)
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            IDXGIAdapter1? adapter;
            if (adapterIndex is int idx)
            {
                // When an index is given and enumeration fails, there is no fallback to
                // PickAdapter; the null adapter produces the unavailable reason below.
                if (factory.EnumAdapters1((uint)idx, out adapter).Failure) adapter = null;
            }
            else adapter = PickAdapter(factory);
            // Disposes the chosen adapter when Initialize returns, on every path including the
            // early failure returns.
            using var keep = adapter;
            if (adapter == null)
            {
                UnavailableReason = "검사할 그래픽 어댑터를 찾지 못했습니다";
                return false;
            }
            AdapterName = adapter.Description1.Description.Trim();

            // Level 11.1 is tried first, then 11.0; the vs_5_0 and ps_5_0 targets compiled below
            // run on both levels.
            var levels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
            var created = D3D11.D3D11CreateDevice(adapter, DriverType.Unknown,
                DeviceCreationFlags.None, levels, out var device, out _, out var ctx);
            if (created.Failure || device == null || ctx == null)
            {
                UnavailableReason = "Direct3D 11 장치를 만들지 못했습니다";
                return false;
            }
            // The device is stored before shader compilation, so if compilation throws, _vs and
            // _ps stay null and Available remains false.
            _device = device; _ctx = ctx;

            var hlsl = RayHlsl.Build();
            _vs = device.CreateVertexShader(Compiler.Compile(hlsl, "VSMain", "luxraybench.hlsl", "vs_5_0").Span);
            _ps = device.CreatePixelShader(Compiler.Compile(hlsl, "PSMain", "luxraybench.hlsl", "ps_5_0").Span);
            _raster = device.CreateRasterizerState(new RasterizerDescription
            {
                FillMode = FillMode.Solid, CullMode = CullMode.None, ScissorEnable = true
            });
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            UnavailableReason = "그래픽을 준비하지 못했습니다: " + ex.Message;   // surfaced to the user
            return false;
        }
    }

    private static IDXGIAdapter1? PickAdapter(IDXGIFactory1 factory)
    {
        IDXGIAdapter1? best = null;
        ulong bestMem = 0;
        // Enumeration stops at the first index that fails, so adapters are visited in order from
        // 0.
        for (uint i = 0; factory.EnumAdapters1(i, out var a).Success; i++)
        {
            var d = a.Description1;
            // software renderer literally named "Microsoft Basic Render Driver"
            // (vendor 0x1414 also covers WARP). Detect by vendor/flag, NOT by name —
            // any card/language named like that would otherwise be wrongly rejected.
            if (d.VendorId == 0x1414 || d.Flags.HasFlag(AdapterFlags.Software)) { a.Dispose(); continue; }
            var mem = (ulong)d.DedicatedVideoMemory;
            // Keeps the adapter with the most dedicated memory; on a tie the earlier one wins.
            // Losers are disposed at once, so only the returned adapter stays alive. Example: 2
            // GB, then 8 GB, then 8 GB keeps the second.
            if (best == null || mem > bestMem) { best?.Dispose(); best = a; bestMem = mem; }
            else a.Dispose();
        }
        return best;
    }

    // --------------------------------------------------------------- run

    /// <summary>0-based band being rendered right now — fed to the on-screen progress
    /// bar so the user sees the GPU moving (the pipeline is otherwise silent for the
    /// whole warm-up window).</summary>
    public int CurrentBand => Volatile.Read(ref _band);

    public GpuRayScore Run(GpuRayPlan plan, Action<GpuRayFrame>? onFrame = null,
        IProgress<double>? onProgress = null, Func<bool>? throttled = null, CancellationToken ct = default)
    {
        // Without a usable device, the score has no rate, zero completed passes and the reason
        // recorded by Initialize.
        if (!Available)
            return new GpuRayScore(null, AdapterName, RayHlsl.SceneVersion, 0, GpuRayInvalid.Unavailable,
                UnavailableReason ?? "");
        try
        {
            if (!EnsureTargets(plan.Width, plan.Height))
                return new GpuRayScore(null, AdapterName, RayHlsl.SceneVersion, 0, GpuRayInvalid.Unavailable,
                    "렌더 대상을 만들지 못했습니다");

            var wall = Stopwatch.StartNew();
            uint frame = 0;
            // Starting at -1 s makes the 250 ms gap already true after the first warm-up pass, so
            // a preview appears at once.
            var lastFrameAt = TimeSpan.FromSeconds(-1);

            // Waits on the GPU after every band, so CurrentBand tracks finished work. frame rises
            // once per full pass and is passed to every DrawBand call.
            void DrawPass()
            {
                for (int b = 0; b < plan.BandCount; b++)
                {
                    Volatile.Write(ref _band, b);
                    DrawBand(plan, b, frame);
                    WaitForGpu();
                }
                frame++;
            }

            // ---------- warm-up (not scored) — shows the rising preview & the GPU progress ----------
            while (wall.Elapsed.TotalSeconds < plan.WarmupSeconds)
            {
                if (ct.IsCancellationRequested) return Invalid(GpuRayInvalid.Cancelled);
                DrawPass();
                if (wall.Elapsed - lastFrameAt >= TimeSpan.FromMilliseconds(250))
                {
                    lastFrameAt = wall.Elapsed;
                    onFrame?.Invoke(new GpuRayFrame(ReadImage(plan), Warmup: true));
                }
                // Warm-up fills the first quarter of the bar; for example, 3 s into a 12 s warm-up
                // reports 3/12 × 0.25 = 0.0625.
                onProgress?.Report(Math.Min(0.25, wall.Elapsed.TotalSeconds / plan.WarmupSeconds * 0.25));
                if (throttled != null && throttled()) return Invalid(GpuRayInvalid.Throttled);
            }

            // ---------- self-calibrate the sync interval on the (still hot) warm-up ----------
            int group = SyncGroupSize(plan, frame);

            // ---------- measured pass ----------
            long totalRays = 0;
            // Rays from bands issued but not yet confirmed by a wait; they move into totalRays
            // only after WaitForGpu.
            long groupRays = 0;
            // Counts passes whose last band was issued, including the pass during which the budget
            // ran out.
            long completed = 0;
            int bandsInGroup = 0;
            var lastGroupAt = TimeSpan.Zero;
            var mwall = Stopwatch.StartNew();
            var budget = TimeSpan.FromSeconds(plan.MeasureSeconds);
            bool done = false;
            while (!done)
            {
                for (int b = 0; b < plan.BandCount; b++)
                {
                    if (ct.IsCancellationRequested) return Invalid(GpuRayInvalid.Cancelled);

                    DrawBand(plan, b, frame);
                    groupRays += plan.RaysInBand(b);
                    bandsInGroup++;
                    if (b == plan.BandCount - 1) completed++;

                    // bandsInGroup is not reset when a pass ends, so groups span passes. With 10
                    // bands and a group of 4, waits follow bands 3 and 7, then band 1 of the next
                    // pass.
                    if (bandsInGroup >= group)
                    {
                        WaitForGpu();
                        totalRays += groupRays;
                        groupRays = 0;
                        bandsInGroup = 0;
                        lastGroupAt = mwall.Elapsed;

                        if (throttled != null && throttled()) return Invalid(GpuRayInvalid.Throttled);
                        onProgress?.Report(Math.Min(1.0, 0.25 + lastGroupAt.TotalSeconds / plan.MeasureSeconds * 0.75));
                        // The budget is checked only at group boundaries, so measured time can run
                        // past it by up to one group.
                        if (lastGroupAt >= budget) { done = true; break; }
                    }
                }
                frame++;
            }
            mwall.Stop();
            if (bandsInGroup > 0) WaitForGpu();

            var image = ReadImage(plan);
            onFrame?.Invoke(new GpuRayFrame(image, Warmup: false));

            // ---------- anti-cheat: did the GPU really path-trace? ----------
            var check = GpuRayVerify.Check(image, plan.Width, plan.Height, RayScene.At(plan.SceneId));
            if (!check.Ok)
                return new GpuRayScore(null, AdapterName, RayHlsl.SceneVersion, completed,
                    GpuRayInvalid.WrongImage, check.Why);

            // Rays and time are both taken at the last synchronisation, so the rate counts only
            // finished work; for example, 3e9 rays in 10 s gives the rate for 3e9 over 10 s.
            return new GpuRayScore(GpuRayBench.RaysPerSec(totalRays, lastGroupAt), AdapterName,
                RayHlsl.SceneVersion, completed, GpuRayInvalid.None, "");
        }
        catch (OperationCanceledException) { return Invalid(GpuRayInvalid.Cancelled); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any other failure yields an Error score that carries the exception message.
            return new GpuRayScore(null, AdapterName, RayHlsl.SceneVersion, 0, GpuRayInvalid.Error, ex.Message);
        }
    }

    private GpuRayScore Invalid(GpuRayInvalid why)
        => new(null, AdapterName, RayHlsl.SceneVersion, 0, why, "");

    /// <summary>Maximise in-flight bands but keep each synchronised group near 60 ms,
    /// measured from one band, so no single blocking wait approaches the Windows
    /// GPU-driver TDR watchdog limit on slow GPUs.</summary>
    private int SyncGroupSize(GpuRayPlan plan, uint seed)
    {
        var sw = Stopwatch.StartNew();
        DrawBand(plan, 0, seed);
        WaitForGpu();
        sw.Stop();
        double bandSeconds = sw.Elapsed.TotalSeconds;
        // A zero reading would make the division below meaningless, so the whole pass becomes one
        // group.
        if (bandSeconds <= 0) return plan.BandCount;
        const double targetGroupSeconds = 0.06;   // no single wait approaches the 2 s TDR limit
        // Example: a 5 ms band gives round(0.06 / 0.005) = 12, capped at BandCount; a 200 ms band
        // gives round(0.3) = 0, raised to 1.
        return Math.Clamp((int)Math.Round(targetGroupSeconds / bandSeconds), 1, plan.BandCount);
    }

    /// <summary>Block until the GPU finished every queued draw (copy 1 px → map).</summary>
    private void WaitForGpu()
    {
        // Copying one texel of the render target into the CPU-readable sync texture and mapping it
        // for read makes the CPU wait until that copy, and the draws before it, have finished.
        // EnsureTargets must have created both textures.
        _ctx!.CopySubresourceRegion(_sync!, 0, 0, 0, 0, _rt!, 0,
            new Box(0, 0, 0, 1, 1, 1));
        _ctx.Map(_sync!, 0, MapMode.Read);
        _ctx.Unmap(_sync!, 0);
    }

    /// <summary>Copy the render target to the staging texture and convert row-padded,
    /// float4-per-pixel data to a tightly-packed RGB float[] (linear HDR).</summary>
    private unsafe float[] ReadImage(GpuRayPlan plan)
    {
        // The size is computed in long so that width × height × 3 cannot overflow int before the
        // allocation.
        var image = new float[(long)plan.Width * plan.Height * 3];
        _ctx!.CopyResource(_staging!, _rt!);
        var mapped = _ctx.Map(_staging!, 0, MapMode.Read);
        try
        {
            for (int y = 0; y < plan.Height; y++)
            {
                // Rows are addressed by RowPitch, not by Width × 16 bytes, because the mapped rows
                // may be padded.
                var row = (float*)(mapped.DataPointer + y * (long)mapped.RowPitch);
                for (int x = 0; x < plan.Width; x++)
                {
                    // Each source pixel is four floats (RGBA); alpha is skipped and three floats
                    // are written per pixel.
                    int src = x * 4, dst = (y * plan.Width + x) * 3;
                    image[dst] = row[src]; image[dst + 1] = row[src + 1]; image[dst + 2] = row[src + 2];
                }
            }
        }
        finally { _ctx.Unmap(_staging!, 0); }
        return image;
    }

    private bool EnsureTargets(int width, int height)
    {
        // The existing textures are reused when the size is unchanged, so repeated runs at one
        // size allocate nothing.
        if (_rt != null && _rtW == width && _rtH == height) return true;
        // References are nulled after disposal so that a throw during re-creation leaves no
        // disposed object in the fields.
        _staging?.Dispose(); _sync?.Dispose(); _rtv?.Dispose(); _rt?.Dispose();
        _staging = null; _sync = null; _rtv = null; _rt = null;

        var rtDesc = new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = Format.R32G32B32A32_Float,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
        };
        _rt = _device!.CreateTexture2D(rtDesc);
        _rtv = _device.CreateRenderTargetView(_rt);

        // The staging copy has the same size and format as the render target, as CopyResource in
        // ReadImage requires.
        var staging = rtDesc;
        staging.Usage = ResourceUsage.Staging;
        staging.BindFlags = BindFlags.None;
        staging.CPUAccessFlags = CpuAccessFlags.Read;
        _staging = _device.CreateTexture2D(staging);

        // Derived from the staging description, so it is also CPU-readable; 1×1 matches the
        // one-texel box in WaitForGpu.
        var sync = staging;
        sync.Width = 1;
        sync.Height = 1;
        _sync = _device.CreateTexture2D(sync);

        _rtW = width; _rtH = height;
        return _rt != null && _rtv != null && _staging != null && _sync != null;
    }

    public void Dispose()
    {
        // A second call returns at once, so resources are released only once.
        if (_disposed) return;
        _disposed = true;
        _sync?.Dispose(); _staging?.Dispose(); _rtv?.Dispose(); _rt?.Dispose();
        _params?.Dispose(); _raster?.Dispose(); _ps?.Dispose(); _vs?.Dispose();
        _ctx?.Dispose(); _device?.Dispose();
        // Clearing the device makes Available false after disposal, so Run reports Unavailable
        // instead of touching released objects.
        _device = null; _ctx = null;
    }
}
