/*
 * Runs memory and arithmetic checks on a graphics card through Direct3D 11 compute work.
 * Initialize picks an adapter, creates the device and context, and compiles the embedded HLSL.
 * Available turns true only once the device and the shader both exist; TestVram and RunCompute
 * return an unavailable result otherwise. Both tests allocate raw buffers. They call Dispatch,
 * which binds them with a fresh constant buffer that selects the shader mode, and ReadCounter,
 * which copies the GPU error counter into a staging buffer the CPU can read. Dispose releases the
 * shader, context and device, after which Available is false.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace TalveLor.Core.Engines
{
    // GPU 점검 엔진: Vortice.Direct3D11 기반 compute shader.
    public sealed class GpuLoadEngine : IDisposable
    {
        /// <summary>
        /// Must equal the numthreads X size in the shader, because Dispatch divides the element
        /// count by it, rounding up.
        /// </summary>
        const int GroupSize = 256;

        ID3D11Device? _device;                    // resources are created from this device, so it lives as long
        ID3D11DeviceContext? _ctx;                //   as anything Dispatch() touches
        ID3D11ComputeShader? _shader;
        /// <summary>
        /// Guards Dispose so its releases run once; a second call returns at once.
        /// </summary>
        bool _disposed;

        /// <summary>
        /// Mode selects the work. Mode 0 writes Pattern XOR a per-index product to each cell and
        /// mode 1 checks it. Mode 3 writes Pattern itself and mode 4 checks it. Any other value
        /// runs the compute chain. On a mismatch, byte 0 of Counter is atomically incremented, and
        /// only the thread that saw the old count 0 stores its index at byte 4. That slot holds the
        /// first thread to fail, not necessarily the lowest index. Threads with i &gt;= Count
        /// return, which trims the rounded-up last group.
        /// </summary>
        const string ShaderSource = @"RWByteAddressBuffer Data : register(u0);
RWByteAddressBuffer Counter : register(u1);

cbuffer Params : register(b0)
{
    uint Pattern;
    uint Count;
    uint Mode;
    uint Pad;
};

[numthreads(256, 1, 1)]
void CSMain(uint3 tid : SV_DispatchThreadID)
{
    uint i = tid.x;
    if (i >= Count) return;

    uint addr = i * 4;
    uint expected = Pattern ^ (i * 2654435761u);

    if (Mode == 0)
    {
        Data.Store(addr, expected);
    }
    else if (Mode == 1)
    {
        uint got = Data.Load(addr);
        if (got != expected)
        {
            uint prev;
            Counter.InterlockedAdd(0, 1, prev);
            if (prev == 0) Counter.Store(4, i);
        }
    }
    else if (Mode == 3)
    {
        // uniform pattern write: every cell gets Pattern (all-0, all-1, checkerboard)
        Data.Store(addr, Pattern);
    }
    else if (Mode == 4)
    {
        uint got = Data.Load(addr);
        if (got != Pattern)
        {
            uint prev;
            Counter.InterlockedAdd(0, 1, prev);
            if (prev == 0) Counter.Store(4, i);
        }
    }
    else
    {
        // compute load: deterministic FMA chain, verified by recomputation
        float a = (float)(i & 1023) + 1.0f;
        float b = 1.0000001f;
        float acc = a;

        [loop]
        for (uint k = 0; k < 512; k++)
        {
            acc = mad(acc, b, 0.5f);
        }

        // run the identical chain again; a shaky ALU makes the two diverge
        float acc2 = a;
        [loop]
        for (uint k2 = 0; k2 < 512; k2++)
        {
            acc2 = mad(acc2, b, 0.5f);
        }

        if (asuint(acc) != asuint(acc2))
        {
            uint prev;
            Counter.InterlockedAdd(0, 1, prev);
            if (prev == 0) Counter.Store(4, i);
        }

        Data.Store(addr, asuint(acc));
    }
}";

        public GpuInfoLite? Adapter { get; private set; }
        public bool Available => _device != null && _shader != null;
        /// <summary>
        /// Set by whichever step of Initialize fails; TestVram and RunCompute copy it into the Note
        /// of their unavailable result.
        /// </summary>
        public string? UnavailableReason { get; private set; }

        // adapterIndex로 어댑터를 지정할 수 있다. null이면
        // 전용 VRAM이 가장 큰 실제 GPU를 고른다(소프트웨어/가상 어댑터 제외).
        public bool Initialize(int? adapterIndex = null)
        {
            try
            {
                // The factory is released when Initialize exits; the adapter taken from it is
                // released separately below.
                using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
                IDXGIAdapter1? adapter;

                if (adapterIndex != null)
                {
                    // An index past the last adapter makes EnumAdapters1 fail, which becomes a
                    // null adapter and the "not found" message below.
                    var result = factory.EnumAdapters1((uint)adapterIndex.Value, out adapter);
                    if (result.Failure) adapter = null;
                }
                else
                {
                    adapter = PickAdapter(factory);
                }

                if (adapter == null)
                {
                    UnavailableReason = adapterIndex != null
                        ? $"{adapterIndex}번 그래픽 어댑터를 찾지 못했습니다"
                        : "검사할 그래픽 어댑터를 찾지 못했습니다";
                    return false;
                }

                // The adapter is needed only to create the device, so it is released here however
                // this block exits.
                using (adapter)
                {
                    var desc = adapter.Description1;
                    Adapter = new GpuInfoLite(
                        Name: desc.Description.Trim(),
                        DedicatedVramBytes: desc.DedicatedVideoMemory,
                        VendorId: desc.VendorId);

                    // Tried in order, 11.1 first and then 11.0; the cs_5_0 profile below needs at
                    // least 11.0.
                    var levels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
                    // D3D11 requires DriverType.Unknown whenever an explicit adapter is passed.
                    var result = D3D11.D3D11CreateDevice(
                        adapter, DriverType.Unknown, DeviceCreationFlags.None,
                        levels, out var device, out _, out var ctx);
                    if (result.Failure || device == null || ctx == null)
                    {
                        UnavailableReason = "Direct3D 11 장치를 만들지 못했습니다";
                        return false;
                    }
                    _device = device;
                    _ctx = ctx;
                }

                // HLSL은 런타임에 컴파일한다(빌드 시 fxc 의존을 빼려고).
                var compiled = Compiler.Compile(
                    ShaderSource, "CSMain", "talvelor.hlsl",
                    "cs_5_0", ShaderFlags.None, EffectFlags.None);
                // Compiling after device creation means a compile error throws into the catch
                // below, with the device already created.
                _shader = _device.CreateComputeShader(compiled.Span);
                return true;
            }
            catch (Exception ex)
            {
                UnavailableReason = "그래픽카드 검사를 초기화하지 못했습니다: " + ex.Message;
                // Releases whatever was created before the failure and nulls the fields, so
                // Available stays false. It also sets _disposed, so a later Dispose does nothing.
                Dispose();
                return false;
            }
        }

        static IDXGIAdapter1? PickAdapter(IDXGIFactory1 factory)
        {
            // 여러 어댑터가 뜰 수 있다(실제 그래픽카드 외에 소프트웨어 어댑터,
            // Microsoft Basic Display Adapter 등). 그중 전용
            // VRAM이 가장 큰 쪽이 실제 그래픽카드라 그걸 고른다.
            IDXGIAdapter1? best = null;
            ulong bestVram = 0;
            // The loop ends at the first index EnumAdapters1 fails for, which is one past the last
            // adapter.
            for (uint i = 0; factory.EnumAdapters1(i, out var candidate).Success; i++)
            {
                var desc = candidate.Description1;
                bool softwareOrVirtual = desc.VendorId == 0x1414 // Microsoft Basic Display Adapter
                    || desc.Flags.HasFlag(AdapterFlags.Software);

                if (softwareOrVirtual)
                {
                    candidate.Dispose();
                    continue;
                }

                var vram = desc.DedicatedVideoMemory;
                // The strict greater-than keeps the earlier adapter on a VRAM tie: 8 GiB at index
                // 0 and 8 GiB at index 1 keeps index 0. A replaced best is released, so only the
                // returned adapter stays alive, and the caller owns it.
                if (best == null || vram > bestVram)
                {
                    best?.Dispose();
                    best = candidate;
                    bestVram = vram;
                }
                else
                {
                    candidate.Dispose();
                }
            }
            // Null when no adapter is enumerated or every one is software or virtual.
            return best;
        }

        // ---------------------------------------------------------------
        // VRAM: write all cells with a pattern, read them back, compare.
        // ---------------------------------------------------------------
        public GpuTestResult TestVram(int budgetMb, IProgress<double>? progress, CancellationToken ct)
        {
            if (!Available)
                return new GpuTestResult(false, 0, -1, 0, 0, TimeSpan.Zero, UnavailableReason);

            var sw = Stopwatch.StartNew();

            const int BufferBytes = 128 * 1024 * 1024; // 128 MiB per buffer
            // Example: budgetMb 1000 gives 7 buffers (896 MiB). Any budget under 256, such as 100,
            // gives 1 buffer, so at least 128 MiB is attempted.
            int bufferCount = Math.Max(1, budgetMb / 128);
            int tested = 0;

            long errors = 0;
            long firstErr = -1;
            long dispatches = 0;

            // all-zero, all-one, checkerboard, inverse, then random-ish per-cell
            var passes = new (uint pattern, bool uniform)[]
            {
                (0x00000000, true), (0xFFFFFFFF, true), (0xAAAAAAAA, true), (0x55555555, true), (0, false),
            };

            // With 7 buffers this is 35, so progress advances by 1/35 after each pass.
            int totalChecks = bufferCount * passes.Length;
            int checksDone = 0;

            // Data buffers stay alive through the whole test: they are allocated per buffer
            // iteration but disposed only after all passes finish.
            using var held = new HeldBuffers();

            for (int bi = 0; bi < bufferCount; bi++)
            {
                ct.ThrowIfCancellationRequested();
                // 134,217,728 / 4 = 33,554,432 uint cells, dispatched as 131,072 groups of 256.
                int elements = BufferBytes / 4;

                ID3D11Buffer? dataBuffer = null;
                ID3D11UnorderedAccessView? dataUav = null;
                ID3D11Buffer? counterBuffer = null;
                ID3D11UnorderedAccessView? counterUav = null;
                ID3D11Buffer? staging = null;
                try
                {
                    dataBuffer = CreateRwBuffer(elements);
                    dataUav = CreateRawUav(dataBuffer, elements);
                    counterBuffer = CreateRwBuffer(2); // [0] count [1] first bad index
                    counterUav = CreateRawUav(counterBuffer, 2);
                    // An 8-byte CPU-readable copy target for ReadCounter.
                    staging = CreateStagingBuffer(2);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // a GPU with less free VRAM than budgeted fails the allocation even though
                    // the adapter reports the full dedicated size; test what we got
                    staging?.Dispose();
                    counterUav?.Dispose();
                    counterBuffer?.Dispose();
                    dataUav?.Dispose();
                    dataBuffer?.Dispose();
                    // Ends the loop over buffers; buffers already held keep their place and stay
                    // counted in tested.
                    break;
                }

                // Handed to held, which disposes them in reverse order when the method returns, so
                // each UAV goes before its buffer.
                held.Add(dataBuffer);
                held.Add(dataUav);

                // The counter, its view and the staging copy belong to this buffer only and are
                // released at the end of this iteration.
                using (counterBuffer)
                using (counterUav)
                using (staging)
                {
                    tested++;

                    foreach (var (pattern, uniform) in passes)
                    {
                        ct.ThrowIfCancellationRequested();

                        // In the per-cell pass the seed varies with bi, so different buffers get
                        // different cell values; bi 0 gives 0x55555555 itself.
                        uint used = uniform ? pattern : (uint)(0x55555555u ^ (uint)(bi * 0x9E3779B9u));

                        // write phase (mode 3 overwrites whatever a previous pass left)
                        Dispatch(dataUav, counterUav, elements, used, mode: uniform ? 3u : 0u);
                        // verify phase
                        Dispatch(dataUav, counterUav, elements, used, mode: uniform ? 4u : 1u);

                        dispatches += 2;

                        // Mapping the staging copy waits for the two dispatches queued before it,
                        // so the count covers this pass.
                        var (cnt, firstIdx) = ReadCounter(counterBuffer, staging);
                        errors += cnt;
                        // firstIdx is relative to the current buffer; adding bi*elements gives an
                        // index across the whole test. Example: bi 2 and firstIdx 10 give
                        // 67,108,874. Only the first pass with errors sets it.
                        if (cnt > 0 && firstErr < 0) firstErr = firstIdx + (long)bi * elements;

                        checksDone++;
                        progress?.Report(checksDone / (double)totalChecks);
                    }
                }
            }

            sw.Stop();
            // VramTestedMb is tested × 128, so 7 buffers report 896.0.
            return new GpuTestResult(
                Passed: errors == 0,
                ErrorCount: errors,
                FirstErrorIndex: firstErr,
                VramTestedMb: tested * (BufferBytes / (1024.0 * 1024.0)),
                Dispatches: dispatches,
                Elapsed: sw.Elapsed);
        }

        // mode 2: compute load — deterministic FMA chain, verified by recomputation
        // `scale` turns the target load down while it returns less than 1.
        public GpuTestResult RunCompute(
            TimeSpan duration,
            double loadLevel,
            IProgress<double>? progress,
            CancellationToken ct,
            Func<double>? scale = null,
            Func<bool>? stopWhen = null)
        {
            if (!Available)
                return new GpuTestResult(false, 0, -1, 0, 0, TimeSpan.Zero, UnavailableReason);

            // Example: 0.8 stays, 0 becomes 0.05 and 1.5 becomes 1.0.
            loadLevel = Math.Clamp(loadLevel, 0.05, 1.0);
            var sw = Stopwatch.StartNew();

            // 4,194,304 cells make 16 MiB, the 16 reported as VramTestedMb below, dispatched as
            // 16,384 groups.
            using var dataBuffer = CreateRwBuffer(4 * 1024 * 1024);
            using var dataUav = CreateRawUav(dataBuffer, 4 * 1024 * 1024);
            using var counterBuffer = CreateRwBuffer(2);
            using var counterUav = CreateRawUav(counterBuffer, 2);
            using var staging = CreateStagingBuffer(2);

            // Burn for a 30 ms spell, rest to hit the target.
            var throttle = new DutyCycleThrottle(TimeSpan.FromMilliseconds(30)) { TargetLoad = loadLevel };

            long dispatches = 0;
            long errors = 0;

            // warm-up dispatch
            Dispatch(dataUav, counterUav, 4 * 1024 * 1024, 0x12345678u, mode: 0u);

            var errorCheckEvery = TimeSpan.FromMilliseconds(50); // reading back the error counter is cheap, but need not be per-dispatch
            // Zero makes the first readback happen once 50 ms have elapsed.
            var nextErrorCheck = TimeSpan.Zero;

            while (sw.Elapsed < duration)
            {
                ct.ThrowIfCancellationRequested();

                Dispatch(dataUav, counterUav, 4 * 1024 * 1024, 0x12345678u, mode: 2u);
                _ctx!.Flush(); // submit the dispatch to the GPU without waiting for it
                dispatches++;

                if (sw.Elapsed - nextErrorCheck >= errorCheckEvery)
                {
                    // Because the interval restarts at each check, readbacks happen at most every
                    // 50 ms however many dispatches fit in between.
                    nextErrorCheck = sw.Elapsed;
                    var (cnt, firstIdx) = ReadCounter(counterBuffer, staging);
                    // The counter is not reset in this method, so any nonzero count ends the run
                    // with a failure at once; the index comes from the shader's second slot.
                    if (cnt > 0)
                    {
                        errors = cnt;
                        sw.Stop();
                        return new GpuTestResult(false, errors, firstIdx, 16, dispatches, sw.Elapsed,
                            "GPU 연산 결과 불일치");
                    }
                }

                // Example: loadLevel 0.8 with scale() 0.5 gives 0.4; scale() 0.01 gives 0.008,
                // raised to 0.05. Without scale, TargetLoad stays at the clamped loadLevel.
                if (scale != null) throttle.TargetLoad = Math.Clamp(loadLevel * scale(), 0.05, 1.0);
                throttle.Gate(ct);

                // Elapsed time can pass the duration, so progress is capped at 1; 15 s of 60 gives
                // 0.25.
                progress?.Report(Math.Min(1.0, sw.Elapsed.TotalSeconds / duration.TotalSeconds));

                // A true result leaves the loop the same way as running out of time, so the final
                // readback below still runs.
                if (stopWhen != null && stopWhen()) break;
            }

            // Catches mismatches from dispatches issued after the last periodic check, including a
            // run that ended before the first 50 ms.
            var (lastCount, lastIdx) = ReadCounter(counterBuffer, staging);
            if (lastCount > 0)
            {
                sw.Stop();
                return new GpuTestResult(false, lastCount, lastIdx, 16, dispatches, sw.Elapsed,
                    "GPU 연산 결과 불일치");
            }

            sw.Stop();
            // Nonzero counts return earlier, so errors is 0 here and the result passes with index
            // -1.
            return new GpuTestResult(errors == 0, errors, -1, 16, dispatches, sw.Elapsed);
        }

        // ---------------------------------------------------------------
        // Plumbing
        // ---------------------------------------------------------------
        ID3D11Buffer CreateRwBuffer(int elementCount)
        {
            // ByteWidth is four bytes per element: 2 elements give 8 bytes.
            var desc = new BufferDescription
            {
                ByteWidth = (uint)(elementCount * 4),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.BufferAllowRawViews, // byte-addressable via Load/Store, no strides to keep consistent
                StructureByteStride = 0,
            };
            return _device!.CreateBuffer(desc);
        }

        ID3D11UnorderedAccessView CreateRawUav(ID3D11Buffer buffer, int elementCount)
        {
            // Raw UAV (BufferFlags.Raw) lets the shader use Buffer.Load/Store/Add with 4-byte-aligned
            // byte offsets, so addressing stays `i * 4`.
            var desc = new UnorderedAccessViewDescription
            {
                Format = Vortice.DXGI.Format.R32_Typeless,
                ViewDimension = UnorderedAccessViewDimension.Buffer,
                Buffer = new BufferUnorderedAccessView
                {
                    FirstElement = 0,
                    NumElements = (uint)elementCount,
                    Flags = BufferUnorderedAccessViewFlags.Raw,
                },
            };
            return _device!.CreateUnorderedAccessView(buffer, desc);
        }

        ID3D11Buffer CreateStagingBuffer(int elementCount)
        {
            // Has no bind flags and serves only as a CopyResource destination that Map can read.
            var desc = new BufferDescription
            {
                ByteWidth = (uint)(elementCount * 4),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CPUAccessFlags = CpuAccessFlags.Read,
            };
            return _device!.CreateBuffer(desc);
        }

        unsafe void Dispatch(ID3D11UnorderedAccessView data, ID3D11UnorderedAccessView counter,
            int elements, uint pattern, uint mode)
        {
            // Four uints in the field order of the Params cbuffer; this order must match the HLSL.
            uint* recipes = stackalloc uint[4];
            recipes[0] = pattern;     // Pattern
            recipes[1] = (uint)elements; // Count
            recipes[2] = mode;        // Mode
            recipes[3] = 0;           // Pad
            var recipeSpan = new Span<uint>(recipes, 4);

            // An immutable buffer holding this call's parameters, created per dispatch and
            // disposed in the finally block below.
            var constantBuffer = _device!.CreateBuffer(recipeSpan, new BufferDescription
            {
                // D3D11 requires constant-buffer sizes be a multiple of 16 bytes.
                ByteWidth = (uint)((4 * sizeof(uint) + 15) & ~15),
                Usage = ResourceUsage.Immutable,
                BindFlags = BindFlags.ConstantBuffer,
            });

            try
            {
                _ctx!.CSSetShader(_shader);
                // The initial count of uint.MaxValue (-1) leaves the view's hidden counter
                // unchanged.
                _ctx.CSSetUnorderedAccessView(0, data, uint.MaxValue);
                _ctx.CSSetUnorderedAccessView(1, counter, uint.MaxValue);
                _ctx.CSSetConstantBuffer(0, constantBuffer);
                // Ceiling division: 1000 elements give 4 groups, 1024 threads, and the 24 extra
                // threads return early in the shader.
                _ctx.Dispatch((uint)((elements + GroupSize - 1) / GroupSize), 1, 1);

                // detach so the next dispatch can rebind both buffers without a hazard warning
                _ctx.CSSetUnorderedAccessView(0, null, uint.MaxValue);
                _ctx.CSSetUnorderedAccessView(1, null, uint.MaxValue);
            }
            finally
            {
                constantBuffer?.Dispose();
            }
        }

        unsafe (long count, long firstBadIndex) ReadCounter(ID3D11Buffer counter, ID3D11Buffer staging)
        {
            // The default-usage counter buffer cannot be mapped, so it is copied to staging first;
            // the copy is queued after earlier dispatches.
            _ctx!.CopyResource(staging, counter);
            // Mapping for read waits until the copy and the work before it finish, so this call
            // also syncs the CPU with the GPU.
            var mapped = _ctx.Map(staging, 0, MapMode.Read);
            try
            {
                uint* p = (uint*)mapped.DataPointer;
                // p[0] is the mismatch count from byte 0 and p[1] the index from byte 4, both
                // widened to long.
                return (p[0], p[1]);
            }
            finally
            {
                // Unmapping in finally frees the staging buffer for the next CopyResource even if
                // reading throws.
                _ctx.Unmap(staging, 0);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // Releases in the order shader, context, device; nulling the fields afterwards makes
            // Available false.
            _shader?.Dispose();
            _ctx?.Dispose();
            _device?.Dispose();

            _shader = null;
            _ctx = null;
            _device = null;
        }

        /// <summary>
        /// Collects resources that must outlive the loop iteration that created them.
        /// </summary>
        sealed class HeldBuffers : IDisposable
        {
            readonly List<IDisposable> _items = new();
            public void Add(IDisposable item) => _items.Add(item);
            public void Dispose()
            {
                // Disposes in reverse order, so each UAV goes before the buffer added just ahead
                // of it.
                for (int i = _items.Count - 1; i >= 0; i--) _items[i].Dispose();
                _items.Clear();
            }
        }

    }
}
