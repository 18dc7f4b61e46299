namespace TalveLor.Core.Engines;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

/// <summary>
/// CPU heavy load generator (AVX-512/AVX2 FMA) — maximum power/heat engine for the CPU
/// test, and the workload that lets idle-capable cores emit enough power to raise their
/// voltage.
/// <para>
/// Method (OCCT/Prime95-style): repeat a fixed FMA operation (a*b+c, double-precision
/// 512-bit vectors with AVX-512, 256-bit with AVX2) over a constant working set so the
/// FMA units stay saturated, and every verification round recompute the same FMA with scalar
/// double arithmetic and compare bit for bit (BitConverter.DoubleToInt64Bits equality).
/// Since FMA single-rounding results are defined by IEEE 754 bits, the vector path and
/// scalar path must produce identical 64-bit patterns — so any bit mismatch means a
/// computation error (a symptom of overheating, power shortage, or instability).
/// </para>
/// This is an inherently CPU- and cache-bound operation and does not use the disk or
/// network at all.
/// </summary>
public sealed class CpuHeavyLoad : IDisposable
{
    /// <summary>
    /// Number of FMA passes over the constant working set per single verification — the
    /// comparison is run once after these passes.
    /// </summary>
    public const int PassesPerVerify = 256;

    /// <summary>
    /// Constant data size (4096 double elements = 32KB). Well within the L1/L2 cache, so
    /// while the cache is hot there is no avoidable memory bandwidth wait during the FMA
    /// phase.
    /// </summary>
    public const int Elements = 4096;

    private readonly double[] _a = new double[Elements];
    private readonly double[] _b = new double[Elements];
    private readonly double[] _c = new double[Elements];
    private readonly double[] _ref = new double[Elements];
    private bool _seeded;

    [DllImport("kernel32.dll")]
    private static extern nint SetThreadAffinityMask(nint hThread, nint mask);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentThread();

    /// <summary>Reports the FMA path currently in use (AVX-512/AVX2/scalar).</summary>
    public static string PathName =>
        Avx512F.IsSupported ? "AVX-512 FMA (512비트)"
            : Avx2.IsSupported && Fma.IsSupported ? "AVX2 FMA (256비트)"
            : "스칼라 FMA (벡터 명령 없음)";

    private void Seed()
    {
        // Seeding runs once per instance; later runs continue from the evolved _c instead of the
        // initial pattern.
        if (_seeded) return;
        // Constant pattern so unlimited iterations are possible without overflow — the same
        // expression is applied by the vector and scalar paths in the same order, and comparison
        // only checks bit equality (it does not care about the computed value's size).
        var rnd = new Random(24301);
        for (var i = 0; i < Elements; i++)
        {
            // a stays within about 5e-10 of 1.0 and b is below 5e-13 in magnitude, so each pass
            // moves c (between 1 and 2) by roughly 1e-12 and c stays finite for any realistic run
            // length.
            _a[i] = 1.0 + (rnd.NextDouble() - 0.5) * 1e-9;
            _b[i] = (rnd.NextDouble() - 0.5) * 1e-12;
            _c[i] = 1.0 + rnd.NextDouble();
        }
        _seeded = true;
    }

    /// <param name="Passed">Finished without any bit mismatch (FMA results were all identical despite cancellation).</param>
    /// <param name="Iterations">Number of passes over the working set performed.</param>
    /// <param name="Verifies">Number of completed verification rounds (vector/scalar round-trip count).</param>
    /// <param name="Elapsed">Time spent running.</param>
    /// <param name="DivergedAt">Element index where divergence was first seen when not passed (-1 when passed).</param>
    public sealed record Result(bool Passed, long Iterations, long Verifies, TimeSpan Elapsed, int DivergedAt)
    {
        /// <summary>Actual observed FMA rate (FMA/s) — 4096 elements * Iterations ÷ Elapsed.</summary>
        public double FmaPerSecond => Elapsed.TotalSeconds > 0
            ? Iterations * (double)Elements / Elapsed.TotalSeconds : 0;
    }

    public Result Run(TimeSpan duration, CancellationToken ct, Func<double>? scale = null)
    {
        // The cancelled flag is thrown only here; RunKeepingPartial ignores it and returns the
        // partial result.
        var (r, cancelled) = Loop(duration, ct, scale);
        // Throw away partial results when cancelled. Callers that need partial results when
        // cancelled use RunKeepingPartial below instead.
        if (cancelled) ct.ThrowIfCancellationRequested();
        return r;
    }

    /// <summary>Completes without raising even on cancellation — partial results with Passed=true, for cancellation sync (used by RunAllCores).</summary>
    public Result RunKeepingPartial(TimeSpan duration, CancellationToken ct, Func<double>? scale = null)
        => Loop(duration, ct, scale).Result;

    private (Result Result, bool WasCancelled) Loop(TimeSpan duration, CancellationToken ct, Func<double>? scale)
    {
        Seed();
        var sw = Stopwatch.StartNew();
        DutyCycleThrottle? scaler = null;
        long iterations = 0, verifies = 0;
        // _ref must start from the same bits as _c; because _c keeps its evolved values across
        // calls on one instance, this copy resyncs the scalar reference on every Run rather than
        // reseeding.
        Array.Copy(_c, _ref, Elements);

        while (sw.Elapsed < duration)
        {
            // Cancellation is checked only between rounds, so it takes effect after at most one
            // round of 256 passes plus the throttle wait.
            if (ct.IsCancellationRequested)
            {
                sw.Stop();
                // A cancelled run reports Passed=true because no mismatch was seen in the
                // completed rounds.
                return (new Result(true, iterations, verifies, sw.Elapsed, -1), true);
            }

            // Each FMA pass advances _c one step, while _ref was copied from _c before the loop
            // and is advanced by the same number of scalar passes here, so the two stay in
            // lockstep across rounds; changing one pass count without the other makes every round
            // report a mismatch.
            for (var p = 0; p < PassesPerVerify; p++) { Fma256(_a, _b, _c); iterations++; }
            // Round-trip the same FMA with scalar arithmetic and verify bit for bit.
            for (var p = 0; p < PassesPerVerify; p++)
                Scalar(_a, _b, _ref);

            verifies++;
            var diverged = FirstDifference(_c, _ref);
            if (diverged >= 0)
            {
                sw.Stop();
                return (new Result(false, iterations, verifies, sw.Elapsed, diverged), false);
            }

            // Soft power scaling: creates a different power profile at the same FMA algorithm
            // without violating the bit-for-bit invariant.
            if (scale is not null)
            {
                // Created lazily so runs without a scale callback allocate nothing.
                scaler ??= new DutyCycleThrottle(TimeSpan.FromMilliseconds(30));
                // Scale values are clamped to 0.05..1.0, so the callback can neither stop the work
                // entirely nor exceed full load.
                scaler.TargetLoad = Math.Clamp(scale(), 0.05, 1.0);
                // Cancellation during the throttle wait is reported as a cancelled partial pass,
                // matching the check at the top of the loop.
                try { scaler.Gate(ct); } catch (OperationCanceledException) { sw.Stop(); return (new Result(true, iterations, verifies, sw.Elapsed, -1), true); }
            }
        }
        sw.Stop();

        return (new Result(true, iterations, verifies, sw.Elapsed, -1), false);
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void Fma256(double[] a, double[] b, double[] c)
    {
        ref double ra = ref MemoryMarshal.GetArrayDataReference(a);
        ref double rb = ref MemoryMarshal.GetArrayDataReference(b);
        ref double rc = ref MemoryMarshal.GetArrayDataReference(c);

        if (Avx512F.IsSupported)
        {
            // Loops stop at the last full vector; with Elements = 4096 both 8 and 4 divide it
            // exactly, so no tail element is left unprocessed.
            for (var i = 0; i + Vector512<double>.Count <= a.Length; i += Vector512<double>.Count)
            {
                var va = Vector512.LoadUnsafe(ref ra, (nuint)i);
                var vb = Vector512.LoadUnsafe(ref rb, (nuint)i);
                var vc = Vector512.LoadUnsafe(ref rc, (nuint)i);
                Vector512.StoreUnsafe(Avx512F.FusedMultiplyAdd(va, vb, vc), ref rc, (nuint)i);
            }
        }
        else if (Avx2.IsSupported && Fma.IsSupported)
        {
            for (var i = 0; i + Vector256<double>.Count <= a.Length; i += Vector256<double>.Count)
            {
                var va = Vector256.LoadUnsafe(ref ra, (nuint)i);
                var vb = Vector256.LoadUnsafe(ref rb, (nuint)i);
                var vc = Vector256.LoadUnsafe(ref rc, (nuint)i);
                Vector256.StoreUnsafe(Fma.MultiplyAdd(va, vb, vc), ref rc, (nuint)i);
            }
        }
        else
        {
            // Without vector FMA both paths run the same scalar code, so the comparison still runs
            // but always matches.
            Scalar(a, b, c);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void Scalar(double[] a, double[] b, double[] c)
    {
        for (var i = 0; i < a.Length; i++) c[i] = Math.FusedMultiplyAdd(a[i], b[i], c[i]);
    }

    private static int FirstDifference(double[] x, double[] y)
    {
        for (var i = 0; i < x.Length; i++)
        {
            // Comparing raw bits makes NaN payloads and signed zeros count as differences, unlike
            // ==.
            var bx = BitConverter.DoubleToInt64Bits(x[i]);
            var by = BitConverter.DoubleToInt64Bits(y[i]);
            if (bx != by) return i;
        }
        return -1;
    }

    /// <summary>
    /// Simultaneous run tied to specific cores, with a CPU affinity mask per thread. Passing
    /// an empty list falls back to a single run that doesn't lock any core (OS scheduling) —
    /// the single-core option — with the same result shape.
    /// </summary>
    public static Result RunAllCores(IReadOnlyList<int>? cores, TimeSpan duration, CancellationToken ct, Func<double>? scale = null)
    {
        // With no core list, a single engine runs unpinned and cancellation never throws.
        if (cores is null || cores.Count == 0)
        {
            using var engine = new CpuHeavyLoad();
            return engine.RunKeepingPartial(duration, ct, scale);
        }

        // Each thread writes only its own slot, so these arrays need no locking; they are read
        // only after every thread has joined.
        var results = new Result?[cores.Count];
        var failures = new Exception?[cores.Count];
        var threads = new Thread[cores.Count];
        for (var t = 0; t < cores.Count; t++)
        {
            var idx = t;
            var core = cores[t];
            threads[t] = new Thread(() =>
            {
                nint previousMask = 0;
                try
                {
                    // The mask 1L << core selects one logical processor; core must be below 64,
                    // and the previous mask is kept so it can be restored. A return of 0 means the
                    // call failed, and then nothing is restored.
                    if (OperatingSystem.IsWindows()) previousMask = SetThreadAffinityMask(GetCurrentThread(), (nint)(1L << core));
                    using var engine = new CpuHeavyLoad();
                    results[idx] = engine.RunKeepingPartial(duration, ct, scale);
                }
                catch (OperationCanceledException) { /* cancelled — discard this thread, still restore affinity in finally */}
                catch (Exception ex) { failures[idx] = ex; }
                finally
                {
                    if (OperatingSystem.IsWindows() && previousMask != 0) SetThreadAffinityMask(GetCurrentThread(), previousMask);
                }
            })
            { IsBackground = true, Priority = ThreadPriority.Normal };
        }

        foreach (var th in threads) th.Start();
        foreach (var th in threads) th.Join();

        var failure = failures.FirstOrDefault(f => f is not null);
        // Only the first recorded exception is rethrown; any others are dropped.
        if (failure is not null) throw failure;   // unexpected exception (not a cancellation-related one) is shared with the caller

        var completed = results.Where(r => r is not null).Select(r => r!).ToList();
        // With no completed result at all, the run is reported as not passed with zero work done.
        if (completed.Count == 0)
            return new Result(false, 0, 0, TimeSpan.Zero, -1);

        var failedOne = completed.FirstOrDefault(r => !r.Passed);
        // One failing core makes the whole run fail, and that core's own counts and index are
        // reported.
        if (failedOne is not null) return failedOne; // report the failure in preference

        return new Result(
            true,
            completed.Sum(r => r.Iterations),
            completed.Sum(r => r.Verifies),
            completed.Max(r => r.Elapsed),
            -1);
    }

    public void Dispose() { /* no unmanaged resources held */ }
}
