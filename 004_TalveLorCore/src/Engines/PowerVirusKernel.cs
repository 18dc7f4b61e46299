/*
 * Runs a fixed floating-point and integer workload on several threads for a set time, then reports
 * how much work was done and whether repeated blocks produced identical bits. Run starts one
 * background thread per worker, and each thread runs Loop. Loop pins its own seed, multiplier,
 * table and output buffers, then repeatedly calls Block, which dispatches to one of five unrolled
 * kernels by accumulator count. StepFor turns the caller's scale into that count before every
 * block, so the load can change while the run is in progress. No state is shared between threads,
 * and Run sums the per-thread Result records.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace TalveLor.Core.Engines;

public static class PowerVirusKernel
{
    /// <summary>
    /// The Block kernels call 256-bit Fma and Vector256 intrinsics, which need both instruction
    /// sets present on the running CPU.
    /// </summary>
    public static bool Available => Fma.IsSupported && Avx2.IsSupported;

    /// <summary>
    /// Each accumulator is updated twice per loop step, once in each of the two FMA groups of the
    /// unrolled body.
    /// </summary>
    private const int FmaPerStep = 2;
    private const int StepsPerBlock = 96;
    /// <summary>
    /// Must stay a power of two that matches the 0x1FF index mask in the kernels, so that every
    /// lookup stays inside the table.
    /// </summary>
    private const int TableWords = 512;

    /// <summary>
    /// <paramref name="threads"/> 개 스레드에서 Block 을 <paramref name="duration"/> 동안 돌린다(<see cref="Available"/> 일 때만).
    /// <paramref name="scale"/> 은 블록마다 누산기 수를 고르고(<see cref="StepFor"/>), 결과는 스레드 합계다.
    /// </summary>
    public static Result Run(int threads, TimeSpan duration, CancellationToken ct, Func<double>? scale = null,
        int ceiling = MaxAccumulators)
    {
        // A non-positive thread count still yields one worker. Each thread writes only its own
        // slot, so the array needs no locking.
        var parts = new Result[Math.Max(1, threads)];
        // The lambda captures the Select parameter i, so every thread gets its own index rather
        // than a shared loop variable.
        var workers = Enumerable.Range(0, parts.Length)
            .Select(i => new Thread(() => parts[i] = Loop(duration, ct, scale, ceiling)) { IsBackground = true })
            .ToList();
        workers.ForEach(t => t.Start());
        // Joining every worker before summing ensures each slot holds that thread's final Result.
        workers.ForEach(t => t.Join());
        // Elapsed is the longest thread time rather than a sum, so FmaPerSecond reports aggregate
        // throughput over wall time.
        return new Result(parts.Sum(p => p.Blocks), parts.Sum(p => p.Fma), parts.Sum(p => p.Mismatches),
            parts.Max(p => p.Elapsed), ct.IsCancellationRequested);
    }

    private static unsafe Result Loop(TimeSpan duration, CancellationToken ct, Func<double>? scale, int ceiling)
    {
        // Sized for the largest kernel: ten accumulators of four doubles each make 40 values.
        // Smaller kernels read only the prefix they need.
        var seed = new double[MaxAccumulators * 4];
        // Holds four 4-wide multiplier vectors, m0a, m0b, m1a and m1b, at offsets 0, 4, 8 and 12.
        var mul = new double[16];
        var table = new ulong[TableWords];
        Fill(seed, mul, table);
        var acc = new double[MaxAccumulators * 4];
        var ints = new ulong[4];
        // Every block starts from the same seed, so one step count must give the same bits every
        // time: the first block of each count is the reference, any later difference a mismatch.
        var want = new Dictionary<int, (double[] Acc, ulong[] Int)>();
        long blocks = 0, fma = 0;
        int mismatches = 0;
        var sw = Stopwatch.StartNew();
        // Pinning keeps the arrays at fixed addresses, because the kernels take raw pointers for
        // Vector256 loads and stores.
        fixed (double* s = seed, m = mul, a = acc)
        fixed (ulong* t = table, o = ints)
        {
            // The time and cancellation checks run only between blocks, so a stop request waits
            // for the current block to finish.
            while (sw.Elapsed < duration && !ct.IsCancellationRequested)
            {
                // The scale callback, when given, is read before every block. Without it, the
                // scale is 1.0, which selects the largest count the ceiling allows.
                int step = StepFor(scale?.Invoke() ?? 1.0, ceiling);
                Block(s, m, t, a, o, step);
                blocks++;
                // Counts vector FMA instructions, not lanes. For example, with step 10 one block
                // adds 96 × 2 × 10 = 1920.
                fma += (long)StepsPerBlock * FmaPerStep * step;
                // ToArray copies are required because acc and ints are overwritten by the next
                // block. Storing the arrays themselves would make the reference change with every
                // block.
                if (!want.TryGetValue(step, out var w)) want[step] = (acc.ToArray(), ints.ToArray());
                else if (!Same(acc, w.Acc, step) || !Same(ints, w.Int)) mismatches++;
            }
        }
        return new Result(blocks, fma, mismatches, sw.Elapsed, ct.IsCancellationRequested);
    }

    /// <summary>
    /// Walks AccumulatorSteps from largest to smallest, skips counts above the clamped ceiling, and
    /// returns the first count whose fraction of MaxAccumulators the scale reaches. With scale 0.75
    /// and ceiling 10: 10 needs 0.999 and 8 needs 0.799, so 6 is returned because 0.75 ≥ 0.599. The
    /// 0.001 slack lets a scale of exactly 0.8 still pick 8. A scale that is zero, negative or NaN
    /// falls through to the smallest count, 2.
    /// </summary>
    internal static int StepFor(double scale, int ceiling)
    {
        int cap = Clamp(ceiling);
        foreach (int step in AccumulatorSteps)
        {
            if (step > cap)
                continue;
            if (scale >= step / (double)MaxAccumulators - 0.001)
                return step;
        }
        return AccumulatorSteps[^1];
    }

    /// <summary>
    /// A ceiling that is not one of the listed counts, such as 7 or 0, is treated as
    /// MaxAccumulators rather than rounded to a neighbour.
    /// </summary>
    private static int Clamp(int accumulators)
        => AccumulatorSteps.Contains(accumulators) ? accumulators : MaxAccumulators;

    public const int MaxAccumulators = 10;

    /// <summary>
    /// Must stay in descending order for StepFor's first-match search. Every entry needs a matching
    /// case in Block, or that count runs Block2 instead.
    /// </summary>
    public static readonly int[] AccumulatorSteps = [MaxAccumulators, 8, 6, 4, 2];

    private static unsafe void Block(double* seed, double* mul, ulong* tab, double* outAcc, ulong* outInt, int accumulators)
    {
        // Any value other than 10, 8, 6 or 4 runs the two-accumulator kernel. StepFor returns only
        // listed counts.
        switch (accumulators)
        {
            case 10: Block10(seed, mul, tab, outAcc, outInt); break;
            case 8: Block8(seed, mul, tab, outAcc, outInt); break;
            case 6: Block6(seed, mul, tab, outAcc, outInt); break;
            case 4: Block4(seed, mul, tab, outAcc, outInt); break;
            default: Block2(seed, mul, tab, outAcc, outInt); break;
        }
    }

    /// <summary>
    /// Each kernel is a separate method that is never inlined. AggressiveOptimization makes the JIT
    /// compile it fully optimized from its first call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Block10(double* seed, double* mul, ulong* tab, double* outAcc, ulong* outInt)
    {
        var m0a = Vector256.Load(mul + 0);  var m0b = Vector256.Load(mul + 4);
        var m1a = Vector256.Load(mul + 8);  var m1b = Vector256.Load(mul + 12);
        var vA = Vector256.Load(seed + 0);  var vB = Vector256.Load(seed + 4);  var vC = Vector256.Load(seed + 8);  var vD = Vector256.Load(seed + 12);
        var vE = Vector256.Load(seed + 16); var vF = Vector256.Load(seed + 20); var vG = Vector256.Load(seed + 24); var vH = Vector256.Load(seed + 28);
        var vI = Vector256.Load(seed + 32); var vJ = Vector256.Load(seed + 36);
        // Every kernel starts its four integer chains from the same constants, so integer results
        // depend only on the table and can be compared across blocks of the same count.
        ulong i0 = 0x9E3779B97F4A7C15UL, i1 = 0xBF58476D1CE4E5B9UL, i2 = 0x94D049BB133111EBUL, i3 = 0x2545F4914F6CDD1DUL;

        // Each step runs two FMA groups over ten independent accumulators with four table-lookup
        // chains between them. All accumulators multiply the same m0 and m1 pairs, so they differ
        // only in their seed.
        for (int s = 0; s < StepsPerBlock; s++)
        {
            vA = Fma.MultiplyAdd(m0a, m1a, vA);
            vB = Fma.MultiplyAdd(m0b, m1b, vB);
            vC = Fma.MultiplyAdd(m0a, m1b, vC);
            vD = Fma.MultiplyAdd(m0b, m1a, vD);
            vE = Fma.MultiplyAdd(m0b, m1a, vE);
            vF = Fma.MultiplyAdd(m0a, m1b, vF);
            vG = Fma.MultiplyAdd(m0b, m1b, vG);
            vH = Fma.MultiplyAdd(m0a, m1a, vH);
            vI = Fma.MultiplyAdd(m0a, m1b, vI);
            vJ = Fma.MultiplyAdd(m0b, m1a, vJ);
            // The low nine bits of the current value pick the table word, so each lookup depends
            // on the previous result and the chain cannot be reordered or skipped.
            i0 = BitOperations.RotateLeft(i0 ^ tab[(int)(i0 & 0x1FF)], 13);
            i1 = BitOperations.RotateLeft(i1 ^ tab[(int)(i1 & 0x1FF)], 17);
            i2 = BitOperations.RotateLeft(i2 ^ tab[(int)(i2 & 0x1FF)], 23);
            i3 = BitOperations.RotateLeft(i3 ^ tab[(int)(i3 & 0x1FF)], 29);
            vA = Fma.MultiplyAdd(m0a, m1a, vA);
            vB = Fma.MultiplyAdd(m0b, m1b, vB);
            vC = Fma.MultiplyAdd(m0a, m1b, vC);
            vD = Fma.MultiplyAdd(m0b, m1a, vD);
            vE = Fma.MultiplyAdd(m0b, m1a, vE);
            vF = Fma.MultiplyAdd(m0a, m1b, vF);
            vG = Fma.MultiplyAdd(m0b, m1b, vG);
            vH = Fma.MultiplyAdd(m0a, m1a, vH);
            vI = Fma.MultiplyAdd(m0a, m1b, vI);
            vJ = Fma.MultiplyAdd(m0b, m1a, vJ);
        }

        Vector256.Store(vA, outAcc + 0);  Vector256.Store(vB, outAcc + 4);  Vector256.Store(vC, outAcc + 8);  Vector256.Store(vD, outAcc + 12);
        Vector256.Store(vE, outAcc + 16); Vector256.Store(vF, outAcc + 20); Vector256.Store(vG, outAcc + 24); Vector256.Store(vH, outAcc + 28);
        Vector256.Store(vI, outAcc + 32); Vector256.Store(vJ, outAcc + 36);
        // Integer results go to a separate buffer so Same can compare them independently of the
        // doubles.
        outInt[0] = i0; outInt[1] = i1; outInt[2] = i2; outInt[3] = i3;
    }

    /// <summary>
    /// Same structure as Block10 with eight accumulators. Only the first 32 doubles of outAcc are
    /// written.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Block8(double* seed, double* mul, ulong* tab, double* outAcc, ulong* outInt)
    {
        var m0a = Vector256.Load(mul + 0);  var m0b = Vector256.Load(mul + 4);
        var m1a = Vector256.Load(mul + 8);  var m1b = Vector256.Load(mul + 12);
        var vA = Vector256.Load(seed + 0);  var vB = Vector256.Load(seed + 4);  var vC = Vector256.Load(seed + 8);  var vD = Vector256.Load(seed + 12);
        var vE = Vector256.Load(seed + 16); var vF = Vector256.Load(seed + 20); var vG = Vector256.Load(seed + 24); var vH = Vector256.Load(seed + 28);
        ulong i0 = 0x9E3779B97F4A7C15UL, i1 = 0xBF58476D1CE4E5B9UL, i2 = 0x94D049BB133111EBUL, i3 = 0x2545F4914F6CDD1DUL;

        for (int s = 0; s < StepsPerBlock; s++)
        {
            vA = Fma.MultiplyAdd(m0a, m1a, vA);
            vB = Fma.MultiplyAdd(m0b, m1b, vB);
            vC = Fma.MultiplyAdd(m0a, m1b, vC);
            vD = Fma.MultiplyAdd(m0b, m1a, vD);
            vE = Fma.MultiplyAdd(m0b, m1a, vE);
            vF = Fma.MultiplyAdd(m0a, m1b, vF);
            vG = Fma.MultiplyAdd(m0b, m1b, vG);
            vH = Fma.MultiplyAdd(m0a, m1a, vH);
            i0 = BitOperations.RotateLeft(i0 ^ tab[(int)(i0 & 0x1FF)], 13);
            i1 = BitOperations.RotateLeft(i1 ^ tab[(int)(i1 & 0x1FF)], 17);
            i2 = BitOperations.RotateLeft(i2 ^ tab[(int)(i2 & 0x1FF)], 23);
            i3 = BitOperations.RotateLeft(i3 ^ tab[(int)(i3 & 0x1FF)], 29);
            vA = Fma.MultiplyAdd(m0a, m1a, vA);
            vB = Fma.MultiplyAdd(m0b, m1b, vB);
            vC = Fma.MultiplyAdd(m0a, m1b, vC);
            vD = Fma.MultiplyAdd(m0b, m1a, vD);
            vE = Fma.MultiplyAdd(m0b, m1a, vE);
            vF = Fma.MultiplyAdd(m0a, m1b, vF);
            vG = Fma.MultiplyAdd(m0b, m1b, vG);
            vH = Fma.MultiplyAdd(m0a, m1a, vH);
        }

        Vector256.Store(vA, outAcc + 0);  Vector256.Store(vB, outAcc + 4);  Vector256.Store(vC, outAcc + 8);  Vector256.Store(vD, outAcc + 12);
        Vector256.Store(vE, outAcc + 16); Vector256.Store(vF, outAcc + 20); Vector256.Store(vG, outAcc + 24); Vector256.Store(vH, outAcc + 28);
        outInt[0] = i0; outInt[1] = i1; outInt[2] = i2; outInt[3] = i3;
    }

    /// <summary>
    /// Six-accumulator variant. It writes the first 24 doubles of outAcc.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Block6(double* seed, double* mul, ulong* tab, double* outAcc, ulong* outInt)
    {
        var m0a = Vector256.Load(mul + 0);  var m0b = Vector256.Load(mul + 4);
        var m1a = Vector256.Load(mul + 8);  var m1b = Vector256.Load(mul + 12);
        var vA = Vector256.Load(seed + 0);  var vB = Vector256.Load(seed + 4);  var vC = Vector256.Load(seed + 8);
        var vD = Vector256.Load(seed + 12); var vE = Vector256.Load(seed + 16); var vF = Vector256.Load(seed + 20);
        ulong i0 = 0x9E3779B97F4A7C15UL, i1 = 0xBF58476D1CE4E5B9UL, i2 = 0x94D049BB133111EBUL, i3 = 0x2545F4914F6CDD1DUL;

        for (int s = 0; s < StepsPerBlock; s++)
        {
            vA = Fma.MultiplyAdd(m0a, m1a, vA);
            vB = Fma.MultiplyAdd(m0b, m1b, vB);
            vC = Fma.MultiplyAdd(m0a, m1b, vC);
            vD = Fma.MultiplyAdd(m0b, m1a, vD);
            vE = Fma.MultiplyAdd(m0b, m1a, vE);
            vF = Fma.MultiplyAdd(m0a, m1b, vF);
            i0 = BitOperations.RotateLeft(i0 ^ tab[(int)(i0 & 0x1FF)], 13);
            i1 = BitOperations.RotateLeft(i1 ^ tab[(int)(i1 & 0x1FF)], 17);
            i2 = BitOperations.RotateLeft(i2 ^ tab[(int)(i2 & 0x1FF)], 23);
            i3 = BitOperations.RotateLeft(i3 ^ tab[(int)(i3 & 0x1FF)], 29);
            vA = Fma.MultiplyAdd(m0a, m1a, vA);
            vB = Fma.MultiplyAdd(m0b, m1b, vB);
            vC = Fma.MultiplyAdd(m0a, m1b, vC);
            vD = Fma.MultiplyAdd(m0b, m1a, vD);
            vE = Fma.MultiplyAdd(m0b, m1a, vE);
            vF = Fma.MultiplyAdd(m0a, m1b, vF);
        }

        Vector256.Store(vA, outAcc + 0);  Vector256.Store(vB, outAcc + 4);  Vector256.Store(vC, outAcc + 8);
        Vector256.Store(vD, outAcc + 12); Vector256.Store(vE, outAcc + 16); Vector256.Store(vF, outAcc + 20);
        outInt[0] = i0; outInt[1] = i1; outInt[2] = i2; outInt[3] = i3;
    }

    /// <summary>
    /// Four-accumulator variant. It writes the first 16 doubles of outAcc.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Block4(double* seed, double* mul, ulong* tab, double* outAcc, ulong* outInt)
    {
        var m0a = Vector256.Load(mul + 0);  var m0b = Vector256.Load(mul + 4);
        var m1a = Vector256.Load(mul + 8);  var m1b = Vector256.Load(mul + 12);
        var vA = Vector256.Load(seed + 0);  var vB = Vector256.Load(seed + 4);
        var vC = Vector256.Load(seed + 8);  var vD = Vector256.Load(seed + 12);
        ulong i0 = 0x9E3779B97F4A7C15UL, i1 = 0xBF58476D1CE4E5B9UL, i2 = 0x94D049BB133111EBUL, i3 = 0x2545F4914F6CDD1DUL;

        for (int s = 0; s < StepsPerBlock; s++)
        {
            vA = Fma.MultiplyAdd(m0a, m1a, vA);
            vB = Fma.MultiplyAdd(m0b, m1b, vB);
            vC = Fma.MultiplyAdd(m0a, m1b, vC);
            vD = Fma.MultiplyAdd(m0b, m1a, vD);
            i0 = BitOperations.RotateLeft(i0 ^ tab[(int)(i0 & 0x1FF)], 13);
            i1 = BitOperations.RotateLeft(i1 ^ tab[(int)(i1 & 0x1FF)], 17);
            i2 = BitOperations.RotateLeft(i2 ^ tab[(int)(i2 & 0x1FF)], 23);
            i3 = BitOperations.RotateLeft(i3 ^ tab[(int)(i3 & 0x1FF)], 29);
            vA = Fma.MultiplyAdd(m0a, m1a, vA);
            vB = Fma.MultiplyAdd(m0b, m1b, vB);
            vC = Fma.MultiplyAdd(m0a, m1b, vC);
            vD = Fma.MultiplyAdd(m0b, m1a, vD);
        }

        Vector256.Store(vA, outAcc + 0);  Vector256.Store(vB, outAcc + 4);
        Vector256.Store(vC, outAcc + 8);  Vector256.Store(vD, outAcc + 12);
        outInt[0] = i0; outInt[1] = i1; outInt[2] = i2; outInt[3] = i3;
    }

    /// <summary>
    /// Two-accumulator variant and the fallback for unknown counts. It writes the first 8 doubles
    /// of outAcc.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.AggressiveOptimization)]
    private static unsafe void Block2(double* seed, double* mul, ulong* tab, double* outAcc, ulong* outInt)
    {
        var m0a = Vector256.Load(mul);     var m0b = Vector256.Load(mul + 4);
        var m1a = Vector256.Load(mul + 8); var m1b = Vector256.Load(mul + 12);
        var vA = Vector256.Load(seed);     var vB = Vector256.Load(seed + 4);
        ulong i0 = 0x9E3779B97F4A7C15UL, i1 = 0xBF58476D1CE4E5B9UL, i2 = 0x94D049BB133111EBUL, i3 = 0x2545F4914F6CDD1DUL;

        for (int s = 0; s < StepsPerBlock; s++)
        {
            vA = Fma.MultiplyAdd(m0a, m1a, vA);
            vB = Fma.MultiplyAdd(m0b, m1b, vB);
            i0 = BitOperations.RotateLeft(i0 ^ tab[(int)(i0 & 0x1FF)], 13);
            i1 = BitOperations.RotateLeft(i1 ^ tab[(int)(i1 & 0x1FF)], 17);
            i2 = BitOperations.RotateLeft(i2 ^ tab[(int)(i2 & 0x1FF)], 23);
            i3 = BitOperations.RotateLeft(i3 ^ tab[(int)(i3 & 0x1FF)], 29);
            vA = Fma.MultiplyAdd(m0a, m1a, vA);
            vB = Fma.MultiplyAdd(m0b, m1b, vB);
        }

        Vector256.Store(vA, outAcc);
        Vector256.Store(vB, outAcc + 4);
        outInt[0] = i0; outInt[1] = i1; outInt[2] = i2; outInt[3] = i3;
    }

    /// <summary>
    /// Compares only the first accumulators × 4 doubles, because slots above that still hold values
    /// from earlier blocks with a larger count. Comparing raw bits also treats NaN as equal to an
    /// identical NaN and distinguishes 0.0 from -0.0.
    /// </summary>
    private static bool Same(double[] got, double[] want, int accumulators)
    {
        int n = accumulators * 4;
        for (int i = 0; i < n; i++)
            if (BitConverter.DoubleToInt64Bits(got[i]) != BitConverter.DoubleToInt64Bits(want[i]))
                return false;
        return true;
    }

    /// <summary>
    /// Both arrays are the four-word integer outputs, so got.Length bounds both.
    /// </summary>
    private static bool Same(ulong[] got, ulong[] want)
    {
        for (int i = 0; i < got.Length; i++)
            if (got[i] != want[i])
                return false;
        return true;
    }

    private static void Fill(double[] seed, double[] mul, ulong[] table)
    {
        // Seeds cycle in 1/64 steps with period 17. For example, index 20 gives 1 + 3/64 =
        // 1.046875.
        for (int i = 0; i < seed.Length; i++)
            seed[i] = 1.0 + (i % 17) / 64.0;
        // Multipliers alternate just below and just above 1, so each product is close to 1. For
        // example, mul[0] = 1 − 1e-9 and mul[1] = 1 + 2e-9. After 192 FMAs an accumulator grows by
        // roughly 192 and stays finite.
        for (int i = 0; i < mul.Length; i++)
            mul[i] = (i % 2 == 0) ? (1.0 - 1e-9 * (i + 1)) : (1.0 + 1e-9 * (i + 1));

        ulong x = 0x243F6A8885A308D3UL;
        for (int i = 0; i < table.Length; i++)
        {
            // Xorshift with shifts 13, 7 and 17 is a fixed recurrence from one constant start, so
            // every thread builds an identical table.
            x ^= x << 13; x ^= x >> 7; x ^= x << 17;
            table[i] = x;
        }
    }

    public sealed record Result(long Blocks, long Fma, int Mismatches, TimeSpan Elapsed, bool Cancelled)
    {
        /// <summary>
        /// Returns 0 when no time has elapsed, which avoids dividing by zero.
        /// </summary>
        public double FmaPerSecond => Elapsed.TotalSeconds > 0 ? Fma / Elapsed.TotalSeconds : 0;

        /// <summary>
        /// True when no block differed from the first block of its accumulator count.
        /// </summary>
        public bool Clean => Mismatches == 0;
    }
}
