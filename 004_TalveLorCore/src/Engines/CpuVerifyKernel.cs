using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace TalveLor.Core.Engines;

public static class CpuVerifyKernel
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "SetThreadAffinityMask")]
    private static extern nint SetThreadAffinityMask(nint hThread, nint dwThreadAffinityMask);

    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetCurrentThread")]
    private static extern nint GetCurrentThread();

    public enum BenchPath { Scalar = 0, Vector256 = 1, ScalarPlain = 2 }

    private const ulong FnvOffset = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    public static bool VectorPathAvailable =>
        Avx2.IsSupported && System.Runtime.Intrinsics.X86.Fma.IsSupported;

    /// <summary>AVX-512 (512-bit) 경로 가용 여부.</summary>
    public static bool Wide512Available => Avx512F.IsSupported;

    /// <summary>선택한 경로의 FMA 루프를 duration 동안 돌린 반복 횟수. Vector256 경로를 쓸 수 없으면 0.
    /// scale 이 주어지고 목표 부하율이 1 미만이면 0 을 반환한다.</summary>
    public static long BenchIterations(BenchPath path, TimeSpan duration, int sizeElements, CancellationToken ct, Func<double>? scale = null)
    {
        if (sizeElements < 8) sizeElements = 8;
        // Rounding down to a multiple of 4 makes the length fit whole 256-bit vectors of doubles;
        // e.g. 10 becomes 8.
        sizeElements -= sizeElements % 4;
        if (path == BenchPath.Vector256 && !VectorPathAvailable) return 0;
        var a = new double[sizeElements];
        var b = new double[sizeElements];
        var c = new double[sizeElements];
        Seed(a, b, c);
        var sw = Stopwatch.StartNew();
        long count = 0;
        DutyCycleThrottle? throttle = null;
        while (sw.Elapsed < duration)
        {
            ct.ThrowIfCancellationRequested();
            switch (path)
            {
                case BenchPath.Vector256: VectorFma(a, b, c); break;
                case BenchPath.ScalarPlain: ScalarPlainMulAdd(a, b, c); break;
                default: ScalarFma(a, b, c); break;
            }
            count++;
            // 부하율 스로틀: 목표 부하율이 1 미만이면 측정을 중단하고 0 을 반환한다.
            // 그 밖에는 30ms 듀티사이클 게이트를 거친다. scale == null 이면 동작이 변하지 않는다.
            if (scale != null)
            {
                var target = Math.Clamp(scale(), 0.05, 1.0);
                // Any target below full load aborts the measurement with 0 rather than throttling,
                // so the gate below only ever runs at a target of 1.0.
                if (target < 1.0) return 0;
                throttle ??= new DutyCycleThrottle(TimeSpan.FromMilliseconds(30));
                throttle.TargetLoad = target;
                throttle.Gate(ct);
            }
        }
        return count;
    }

    public static CpuVerifyResult RunOnce(int sizeElements, CancellationToken ct)
    {
        if (sizeElements < 8) sizeElements = 8;
        // Same floor and multiple-of-4 rounding as BenchIterations, so both kernels see arrays of
        // the same shape.
        sizeElements -= sizeElements % 4;
        var sw = Stopwatch.StartNew();
        var a = new double[sizeElements];
        var b = new double[sizeElements];
        var c = new double[sizeElements];
        var d = new double[sizeElements];
        Seed(a, b, c);
        // d and w start as copies of c so all paths apply the FMA to identical inputs; the
        // checksums then compare bit-for-bit results.
        Array.Copy(c, d, sizeElements);

        // 512비트(AVX-512) 경로 — 비활성이면 배열 할당도 안 한다.
        double[]? w = null;
        if (Wide512Available)
        {
            w = new double[sizeElements];
            Array.Copy(c, w, sizeElements);
        }

        ct.ThrowIfCancellationRequested();
        // Without AVX2 and FMA, the vector slot falls back to scalar, so the comparison becomes
        // scalar against scalar.
        if (VectorPathAvailable) VectorFma(a, b, d); else ScalarFma(a, b, d);
        if (w != null) WideFma(a, b, w);
        // c is the scalar reference and is written last; the other paths only read a and b, which
        // no path modifies.
        ScalarFma(a, b, c);

        var vectorChecksum = Fnv1a(d);
        var scalarChecksum = Fnv1a(c);
        var wideChecksum = w != null ? Fnv1a(w) : (ulong?)null;

        // 3-경로 합의: 정상 CPU는 ISA에 무관하게 체크섬이 일치한다.
        var passed = vectorChecksum == scalarChecksum && (wideChecksum is null || wideChecksum == scalarChecksum);
        sw.Stop();
        return new CpuVerifyResult(passed, vectorChecksum, scalarChecksum, 1, sw.Elapsed, WideChecksum: wideChecksum);
    }

    public static CpuVerifyResult RunFor(TimeSpan duration, int sizeElements, IProgress<double>? progress, CancellationToken ct, Func<double>? scale = null)
    {
        var sw = Stopwatch.StartNew();
        DutyCycleThrottle? throttle = null;
        long iterations = 0;
        var aggregate = RunOnce(sizeElements, ct);
        iterations++;
        // The first round is checked before the loop, so even a zero duration runs one full
        // verification.
        if (!aggregate.Passed) return aggregate with { Iterations = iterations, Elapsed = sw.Elapsed };
        while (sw.Elapsed < duration)
        {
            ct.ThrowIfCancellationRequested();
            aggregate = RunOnce(sizeElements, ct);
            iterations++;
            if (!aggregate.Passed) return aggregate with { Iterations = iterations, Elapsed = sw.Elapsed };
            // scale 이 주어지면 듀티사이클 게이트로 부하율을 낮춘다. scale 생략(null) 시 무스로틀 동작.
            if (scale != null)
            {
                throttle ??= new DutyCycleThrottle(TimeSpan.FromMilliseconds(30));
                throttle.TargetLoad = Math.Clamp(scale(), 0.05, 1.0);
                throttle.Gate(ct);
            }
            // Progress is capped at 1.0 because the last round can finish after duration has
            // passed.
            progress?.Report(Math.Min(1.0, sw.Elapsed.TotalSeconds / duration.TotalSeconds));
        }
        sw.Stop();
        return aggregate with { Iterations = iterations, Elapsed = sw.Elapsed };
    }

    /// <summary>논리 코어 logicalCore (0-based) 에 고정(SetThreadAffinityMask)한 스레드에서 RunFor 를
    /// 실행. 체크섬-실패 결과는 예외 대신 그대로 반환(RunFor 계약과 동일); 예외는 호출자로 전파된다.</summary>
    public static CpuVerifyResult RunOnCore(int logicalCore, TimeSpan duration, int sizeElements, CancellationToken ct, Func<double>? scale = null)
    {
        CpuVerifyResult? result = null;
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            nint previous = 0;
            try
            {
                if (OperatingSystem.IsWindows())
                    previous = SetThreadAffinityMask(GetCurrentThread(), (nint)(1L << logicalCore));
                result = RunFor(duration, sizeElements, progress: null, ct, scale) with { CoreIndex = logicalCore };
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                if (OperatingSystem.IsWindows() && previous != 0)
                    SetThreadAffinityMask(GetCurrentThread(), previous);
            }
        })
        { IsBackground = true, Priority = ThreadPriority.Normal };
        thread.Start();
        thread.Join();
        // The worker's exception is rethrown on the calling thread after Join, so failures are
        // never lost in the background thread.
        if (failure is not null) throw failure;
        return result!;
    }

    // ====== 캐시 스레싱 커널 ======

    /// <summary>BenchIterations 의 캐시 스레싱 변형. bufferKb 크기 qword 버퍼를 캐시라인 단위로
    /// 읽는 루프를 duration 동안 돌린 반복 횟수를 반환한다. scale 이 주어지고 목표 부하율이
    /// 1 미만이면 0 을 반환한다.</summary>
    public static long BenchCacheIterations(TimeSpan duration, int bufferKb, CancellationToken ct, Func<double>? scale = null)
    {
        if (bufferKb < 64) bufferKb = 64;
        // Each qword is 8 bytes, so 64 KB gives 8192 elements.
        int n = bufferKb * 1024 / 8;
        var data = new ulong[n];
        for (int i = 0; i < n; i++) data[i] = (ulong)i * 11400714819323198485UL;
        var sw = Stopwatch.StartNew();
        long count = 0;
        ulong acc0 = 0, acc1 = 0, acc2 = 0, acc3 = 0;
        DutyCycleThrottle? throttle = null;
        while (sw.Elapsed < duration)
        {
            ct.ThrowIfCancellationRequested();
            // Stride 32 qwords is 256 bytes; the four reads sit 8 qwords apart, one per 64-byte
            // line, and off + 24 < n keeps the last read in bounds.
            for (int off = 0; off + 24 < n; off += 32)
            {
                // 독립 누산기 4개 — 반복마다 서로 다른 캐시라인 4개를 읽는다.
                acc0 += data[off];
                acc1 += data[off + 8];
                acc2 += data[off + 16];
                acc3 += data[off + 24];
            }
            count++;
            if (scale != null)
            {
                var target = Math.Clamp(scale(), 0.05, 1.0);
                if (target < 1.0) return 0;
                throttle ??= new DutyCycleThrottle(TimeSpan.FromMilliseconds(30));
                throttle.TargetLoad = target;
                throttle.Gate(ct);
            }
        }
        // 누산기를 반환값에 묶어 두되 카운트는 바꾸지 않는다
        ulong ch = acc0 ^ acc1 ^ acc2 ^ acc3;
        // ANDing with 0 keeps the accumulators live so the read loop is not dropped, while the
        // returned count stays unchanged.
        return count + (long)(ch & 0);
    }

    /// <summary>코어별 다중 스레드 부하기 — 각 코어에 고정한 스레드가 BenchIterations 를 돌린다.
    /// 모든 스레드의 반복 횟수 합을 반환하며, 한 스레드라도 0 이하(실패 포함)면 0 을 반환한다.
    /// cores 가 비어 있으면 단일 스레드 BenchIterations 로 돌아간다.</summary>
    public static long BenchIterationsAllCores(BenchPath path, IReadOnlyList<int> cores, TimeSpan duration, int sizeElements, CancellationToken ct, Func<double>? scale = null)
    {
        if (cores is null || cores.Count == 0) return BenchIterations(path, duration, sizeElements, ct, scale);
        // Vector256 경로를 쓸 수 없으면 스레드를 만들기 전에 0 을 반환한다.
        if (path == BenchPath.Vector256 && !VectorPathAvailable) return 0;
        var counts = new long[cores.Count];
        var threads = new Thread[cores.Count];
        for (int t = 0; t < cores.Count; t++)
        {
            int idx = t, core = cores[t];
            threads[t] = new Thread(() =>
            {
                nint previous = 0;
                try
                {
                    // The mask is a single bit, so core must be 0 to 63; a previous value of 0
                    // means the call failed and nothing is restored.
                    if (OperatingSystem.IsWindows()) previous = SetThreadAffinityMask(GetCurrentThread(), (nint)(1L << core));
                    counts[idx] = BenchIterations(path, duration, sizeElements, ct, scale);
                }
                catch { counts[idx] = 0; }
                finally
                {
                    if (OperatingSystem.IsWindows() && previous != 0) SetThreadAffinityMask(GetCurrentThread(), previous);
                }
            })
            { IsBackground = true };
        }
        foreach (var th in threads) th.Start();
        foreach (var th in threads) th.Join();
        // 스레드 하나라도 0(실패/지원 불가)이면 전체 결과를 0 으로 본다.
        foreach (var c in counts) if (c <= 0) return 0;
        return counts.Sum();
    }

    /// <summary>코어별 RunFor — 각 코어에 고정한 스레드가 독립적으로 검증 루프를 돈다.
    /// 한 코어라도 체크섬이 어긋나면 그 결과를 반환하고, 아니면 반복 횟수를 합치고 가장 긴
    /// 경과 시간을 쓴다. cores 가 비어 있으면 단일 스레드 RunFor 로 돌아간다.</summary>
    public static CpuVerifyResult RunAllCores(IReadOnlyList<int> cores, TimeSpan duration, int sizeElements, CancellationToken ct, Func<double>? scale = null)
    {
        if (cores is null || cores.Count == 0) return RunFor(duration, sizeElements, progress: null, ct, scale);
        var results = new CpuVerifyResult?[cores.Count];
        var failures = new Exception?[cores.Count];
        var threads = new Thread[cores.Count];
        for (int t = 0; t < cores.Count; t++)
        {
            int idx = t, core = cores[t];
            threads[t] = new Thread(() =>
            {
                nint previous = 0;
                try
                {
                    if (OperatingSystem.IsWindows()) previous = SetThreadAffinityMask(GetCurrentThread(), (nint)(1L << core));
                    results[idx] = RunFor(duration, sizeElements, progress: null, ct, scale) with { CoreIndex = core };
                }
                catch (Exception ex) { failures[idx] = ex; }
                finally
                {
                    if (OperatingSystem.IsWindows() && previous != 0) SetThreadAffinityMask(GetCurrentThread(), previous);
                }
            })
            { IsBackground = true, Priority = ThreadPriority.Normal };
        }
        foreach (var th in threads) th.Start();
        foreach (var th in threads) th.Join();
        // 취소는 다른 예외보다 먼저 다시 던진다.
        foreach (var e in failures) if (e is OperationCanceledException oce) throw oce;
        foreach (var e in failures) if (e is not null) throw e;
        foreach (var r in results)
            if (r is not null && !r.Passed) return r; // 체크섬 불일치 — 그대로 전파된다
        long iterations = 0;
        var elapsed = TimeSpan.Zero;
        foreach (var r in results)
            if (r is not null) { iterations += r.Iterations; if (r.Elapsed > elapsed) elapsed = r.Elapsed; }
        // CoreIndex -1 marks an aggregate of all cores; the checksums come from the first core's
        // last round.
        return results[0]! with { Iterations = iterations, Elapsed = elapsed, CoreIndex = -1 };
    }

    /// <summary>캐시 스레싱 정합성 검사: bufferKb 버퍼를 캐시라인 간격으로 정방향 검증한 뒤
    /// 역방향으로 다시 읽으며 FNV 체크섬을 누적한다. 기대값과 다른 qword 를 만나면 즉시 실패를 반환한다.</summary>
    public static CpuVerifyResult RunCacheThrash(TimeSpan duration, int bufferKb, CancellationToken ct, Func<double>? scale = null)
    {
        var sw = Stopwatch.StartNew();
        // The throttle exists only when scale is given, which is why scale! below cannot be null.
        DutyCycleThrottle? throttle = scale is not null ? new DutyCycleThrottle(TimeSpan.FromMilliseconds(30)) : null;
        if (bufferKb < 64) bufferKb = 64;
        int n = bufferKb * 1024 / 8;
        var data = new ulong[n];
        for (int i = 0; i < n; i++) data[i] = Mix((ulong)i + 0x1234567UL);
        long iterations = 0;
        ulong vectorChecksum = FnvOffset;
        while (sw.Elapsed < duration)
        {
            ct.ThrowIfCancellationRequested();
            if (throttle is not null) { throttle.TargetLoad = Math.Clamp(scale!(), 0.05, 1.0); throttle.Gate(ct); }
            // Only every eighth qword, one per 64-byte line, is checked against the value
            // regenerated from its index.
            for (int off = 0; off < n; off += 8)
            {
                ulong expected = Mix((ulong)off + 0x1234567UL);
                if (data[off] != expected)
                {
                    sw.Stop();
                    // On mismatch the observed qword goes in VectorChecksum and the expected one
                    // in ScalarChecksum, so Divergence shows the flipped bits.
                    return new CpuVerifyResult(false, data[off], expected, iterations, sw.Elapsed);
                }
                vectorChecksum = (vectorChecksum ^ data[off]) * FnvPrime;
            }
            // The backward pass reads the same lines in reverse order; it adds to the checksum but
            // is not compared against expected values.
            for (int off = n - 8; off >= 0; off -= 8) vectorChecksum = (vectorChecksum ^ data[off]) * FnvPrime;
            iterations++;
        }
        sw.Stop();
        // Both checksum fields get the same value so that a passing result has a Divergence of 0.
        return new CpuVerifyResult(true, vectorChecksum, vectorChecksum, iterations, sw.Elapsed);
    }

    private static void VectorFma(double[] a, double[] b, double[] c)
    {
        // 256비트 FMA3 경로. 나머지 원소는 Math.FusedMultiplyAdd 로 처리한다.
        int width = Vector256<double>.Count;
        int i = 0;
        ref double ra = ref MemoryMarshal.GetArrayDataReference(a);
        ref double rb = ref MemoryMarshal.GetArrayDataReference(b);
        ref double rc = ref MemoryMarshal.GetArrayDataReference(c);
        // i + width <= Length keeps every 4-wide load inside the array, which the unchecked
        // LoadUnsafe relies on.
        for (; i + width <= a.Length; i += width)
        {
            // 배열 참조 + 오프셋 — LoadUnsafe/StoreUnsafe 로 바운드 체크 없이 적재/저장
            var va = Vector256.LoadUnsafe(in ra, (nuint)i);
            var vb = Vector256.LoadUnsafe(in rb, (nuint)i);
            var vc = Vector256.LoadUnsafe(in rc, (nuint)i);
            Vector256.StoreUnsafe(Fma.MultiplyAdd(va, vb, vc), ref rc, (nuint)i);
        }
        for (; i < a.Length; i++) c[i] = Math.FusedMultiplyAdd(a[i], b[i], c[i]);
    }

    /// <summary>512비트(AVX-512) FMA 루프. 나머지 원소는 Math.FusedMultiplyAdd 로 처리한다.</summary>
    private static void WideFma(double[] a, double[] b, double[] c)
    {
        int width = Vector512<double>.Count;
        int i = 0;
        ref double ra = ref MemoryMarshal.GetArrayDataReference(a);
        ref double rb = ref MemoryMarshal.GetArrayDataReference(b);
        ref double rc = ref MemoryMarshal.GetArrayDataReference(c);
        // Eight doubles per step; a length that is a multiple of 4 but not 8 leaves four elements
        // for the scalar tail.
        for (; i + width <= a.Length; i += width)
        {
            var va = Vector512.LoadUnsafe(in ra, (nuint)i);
            var vb = Vector512.LoadUnsafe(in rb, (nuint)i);
            var vc = Vector512.LoadUnsafe(in rc, (nuint)i);
            Vector512.StoreUnsafe(Avx512F.FusedMultiplyAdd(va, vb, vc), ref rc, (nuint)i);
        }
        for (; i < a.Length; i++) c[i] = Math.FusedMultiplyAdd(a[i], b[i], c[i]);
    }

    private static void ScalarFma(double[] a, double[] b, double[] c)
    {
        for (int i = 0; i < a.Length; i++) c[i] = Math.FusedMultiplyAdd(a[i], b[i], c[i]);
    }

    /// <summary>FMA 없이 곱셈 후 덧셈하는 스칼라 경로.</summary>
    private static void ScalarPlainMulAdd(double[] a, double[] b, double[] c)
    {
        // Two roundings here, unlike the fused paths, so its results may differ from them in the
        // last bit.
        for (int i = 0; i < a.Length; i++) c[i] = a[i] * b[i] + c[i];
    }

    // ====== 정수 ALU 경로 ======
    // 곱셈·덧셈·시프트·AND·XOR·OR 조합을 벡터와 스칼라로 각각 계산해 체크섬을 비교한다.

    /// <summary>AVX2 256비트 정수 경로 가용 여부. 없으면 두 체크섬 모두 스칼라로 계산된다.</summary>
    public static bool IntegerVectorAvailable => Avx2.IsSupported;

    /// <summary>한 라운드: 시드한 정수 배열에 같은 정수 연산을 벡터·스칼라 경로로 적용하고
    /// 두 결과의 체크섬을 반환한다. sizeElements 는 최소 16, 8의 배수로 맞춘다.</summary>
    public static (ulong Vector, ulong Scalar) IntegerRound(int sizeElements)
    {
        if (sizeElements < 16) sizeElements = 16;
        // Rounds to a multiple of 8, so the vector loop covers every element and the scalar tail
        // does not run.
        sizeElements -= sizeElements % 8;
        var a = new int[sizeElements];
        var b = new int[sizeElements];
        var c = new int[sizeElements];
        var d = new int[sizeElements];
        SeedInt(a, b);
        if (IntegerVectorAvailable) VectorInt(a, b, c); else ScalarInt(a, b, c);
        ScalarInt(a, b, d);
        return (Fnv1a(c), Fnv1a(d));
    }

    /// <summary>ScalarStep 과 같은 식을 AVX2 로 8개씩 계산한다.</summary>
    private static void VectorInt(int[] a, int[] b, int[] c)
    {
        int width = Vector256<int>.Count;
        int i = 0;
        for (; i <= a.Length - width; i += width)
        {
            var va = Vector256.Create(a, i);
            var vb = Vector256.Create(b, i);
            // Each intrinsic mirrors an operator in ScalarStep, in the same C# precedence:
            // multiply and add, logical shift by 3, XOR with the AND, then OR.
            var term = Avx2.Or(Avx2.Xor(Avx2.ShiftRightLogical(Avx2.Add(Avx2.MultiplyLow(va, vb), va), 3), Avx2.And(va, vb)), Avx2.ShiftLeftLogical(vb, 2));
            term.CopyTo(c, i);
        }
        for (; i < a.Length; i++) c[i] = ScalarStep(a[i], b[i]);
    }

    private static void ScalarInt(int[] a, int[] b, int[] c)
    {
        for (int i = 0; i < a.Length; i++) c[i] = ScalarStep(a[i], b[i]);
    }

    private static int ScalarStep(int a, int b)
    {
        // Precedence makes this ((a*b + a) >>> 3) ^ (a & b), then OR (b << 2); the multiply wraps
        // on overflow, like MultiplyLow.
        return (a * b + a >>> 3) ^ (a & b) | (b << 2);
    }

    private static void SeedInt(int[] a, int[] b)
    {
        ulong state = 0xD1B54A32D192ED03UL; // 부동소수점 경로와 다른 시드
        for (int i = 0; i < a.Length; i++)
        {
            state = state * 6364136223846793005UL + 1442695040888963407UL;
            a[i] = (int)(state >> 32);
            // ORing in 1 keeps b odd and never zero.
            b[i] = (int)(state >> 8) | 1;
        }
    }

    private static ulong Fnv1a(int[] values)
    {
        // The hash runs over the raw bytes, so any bit difference, including a different NaN
        // payload, changes the checksum.
        var bytes = MemoryMarshal.AsBytes(values.AsSpan());
        ulong h = FnvOffset;
        foreach (var by in bytes)
        {
            h ^= by;
            h *= FnvPrime;
        }
        return h;
    }

    private static void Seed(double[] a, double[] b, double[] c)
    {
        ulong state = 0x9E3779B97F4A7C15UL;
        for (int i = 0; i < a.Length; i++)
        {
            state = Mix(state);
            // The top 52 bits times 2^-52 give a value in [1, 2), so products stay finite and FMA
            // results are repeatable.
            a[i] = 1.0 + (state >> 12) * 2.220446049250313e-16;
            state = Mix(state);
            b[i] = 1.0 + (state >> 12) * 2.220446049250313e-16;
            // c starts at 0, so one FMA pass leaves c[i] = a[i] * b[i] exactly rounded once.
            c[i] = 0;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ulong Mix(ulong x)
    {
        x ^= x >> 30;
        x *= 0xBF58476D1CE4E5B9UL;
        x ^= x >> 27;
        x *= 0x94D049BB133111EBUL;
        x ^= x >> 31;
        return x;
    }

    private static ulong Fnv1a(double[] values)
    {
        var bytes = MemoryMarshal.AsBytes(values.AsSpan());
        ulong h = FnvOffset;
        foreach (var b in bytes)
        {
            h ^= b;
            h *= FnvPrime;
        }
        return h;
    }
}
