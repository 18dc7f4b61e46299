using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading;

namespace TalveLor.Core.Bench;

/// <summary>
/// Memory bandwidth/latency microbench. Reads & writes over a large array, single- and multi-thread
/// (falls out of L3 cache for a real DRAM number), and a chase-the-pointer random-access latency.
/// RAM OC stability is NOT provable in user mode (needs ring-0 + actual memtest) — this just gathers
/// bandwidth and latency numbers for review.
/// </summary>
public static class MemoryBench
{
    /// <summary>읽기: <c>repeats</c> 번 덧셈으로 훑는 대역폭. 합계는 <paramref name="checksum"/> 로 돌려 최적화 제거를 막는다.</summary>
    public static double ReadBandwidthGbps(int bufferMb, int repeats, out ulong checksum, CancellationToken ct = default)
    {
        // The first scan pulls the pages in and warms the code path, so the timed loop measures
        // steady-state reads rather than page faults or JIT.
        var buf = MakeBuffer(bufferMb);
        ulong sum = ScanSum(buf);               // warmup
        GC.Collect();
        GC.WaitForPendingFinalizers();
        var sw = Stopwatch.StartNew();
        for (int r = 0; r < repeats; r++) { ct.ThrowIfCancellationRequested(); sum += ScanSum(buf); }
        sw.Stop();
        checksum = sum;
        // Bytes moved over elapsed time: 64 MB scanned 10 times in 0.5 s gives 67108864*10/0.5/1e9
        // ≈ 1.34 GB/s.
        return buf.Length * 8.0 * repeats / sw.Elapsed.TotalSeconds / 1e9;
    }

    /// <summary>쓰기 대역폭(GB/s).</summary>
    public static double WriteBandwidthGbps(int bufferMb, int repeats, CancellationToken ct = default)
    {
        var buf = new ulong[Words(bufferMb)];
        // Filling once before timing commits every page, so the timed writes don't pay first-touch
        // faults.
        Fill(buf, 1);
        GC.Collect();
        GC.WaitForPendingFinalizers();
        var sw = Stopwatch.StartNew();
        // Each pass writes a different value (r + 2, never the 1 of the warmup), so no pass stores
        // what is already there.
        for (int r = 0; r < repeats; r++) { ct.ThrowIfCancellationRequested(); Fill(buf, (ulong)r + 2); }
        sw.Stop();
        return buf.Length * 8.0 * repeats / sw.Elapsed.TotalSeconds / 1e9;
    }

    /// <summary>무작위 접근 지연 시간(ns/access): 노드 하나가 캐시 라인 하나(64B)인 순환 연결 리스트를 따라간다.</summary>
    public static double LatencyNs(int bufferMb, CancellationToken ct = default)
    {
        // 각 노드 = int 16개(64B 라인 하나). 맨 앞 슬롯만 다음 노드를 가리키고 나머지 15개는 패딩이다.
        long words = Math.Max(256, bufferMb) * 1024L * 1024 / 8;       // 8바이트 단위 개수
        // One node per 64-byte line with at least 1024 nodes; the 256 MB floor above makes the
        // list far larger than any cache.
        int nodes = (int)Math.Max(1024, words / 8);                     // 64B 라인마다 노드 하나
        var order = BuildCycle(nodes, seed: 42);                        // 노드 순환 순서
        // Each node spans 16 ints, so nodes * 16 must fit an int array length.
        if ((long)nodes * 16 > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(bufferMb));
        var next = new int[nodes * 16];
        // Only slot 0 of each line is written; it holds the index of the next node's first slot,
        // so every hop lands on a new cache line.
        for (int i = 0; i < nodes; i++) next[i * 16] = order[i] * 16;

        int p = 0;                                                       // warmup chase
        for (int i = 0; i < nodes; i++) p = next[p];
        ct.ThrowIfCancellationRequested();
        GC.Collect();
        GC.WaitForPendingFinalizers();
        // At least two million hops, or four laps of the cycle, so timer resolution is small
        // beside the total.
        long iters = Math.Max(2_000_000, nodes * 4L);
        var sw = Stopwatch.StartNew();
        for (long i = 0; i < iters; i++) p = next[p];
        sw.Stop();
        // Using p after the loop keeps the dependent chain from being removed; no index in the
        // cycle is int.MinValue.
        if (p == int.MinValue) throw new InvalidOperationException();     // 최적화 제거 방지
        // Milliseconds times 1e6 gives nanoseconds: 200 ms over 2,000,000 hops is 100 ns per
        // access.
        return sw.Elapsed.TotalMilliseconds * 1e6 / iters;
    }

    /// <summary>다중 스레드 읽기 대역폭(GB/s). <paramref name="threads"/> 가 0 이하면 물리 코어마다 하나(최소 2), 최대 64.</summary>
    public static double ReadBandwidthGbpsMt(int bufferMb, int repeats, int threads = 0, CancellationToken ct = default)
    {
        if (threads <= 0)
        {
            var topology = CpuTopology.Detect();
            threads = Math.Max(2, topology.OnePerPhysicalCore().Count);
        }
        threads = Math.Min(threads, 64);
        var buf = MakeBuffer(bufferMb);
        int chunk = buf.Length / threads;
        // Under 4096 words per thread, fewer threads are used so each one still scans a useful
        // range; at least one thread remains.
        if (chunk < 4096)
        {
            threads = Math.Max(1, buf.Length / 4096);
            chunk = buf.Length / threads;
        }
        ScanSum(buf);                           // warmup
        GC.Collect();
        GC.WaitForPendingFinalizers();
        var sums = new ulong[threads];
        Exception? workerFail = null;
        // The extra participant is this thread, which releases all workers at once and waits for
        // all of them to finish.
        var barrier = new Barrier(threads + 1);
        var workers = new Thread[threads];
        for (int t = 0; t < threads; t++)
        {
            int id = t;
            int begin = id * chunk;
            // The last thread also takes the remainder left by the integer division into chunks.
            int end = id == threads - 1 ? buf.Length : begin + chunk;
            workers[t] = new Thread(() =>
            {
                barrier.SignalAndWait();
                try
                {
                    ulong s = 0;
                    for (int r = 0; r < repeats; r++) s += ScanRange(buf, begin, end);
                    sums[id] = s;
                }
                catch (Exception ex) { Interlocked.CompareExchange(ref workerFail, ex, null); }
                finally { barrier.SignalAndWait(); }
            }) { IsBackground = true };
            workers[t].Start();
        }
        barrier.SignalAndWait();                // 모든 스레드 출발
        // The clock starts only after every worker has passed the first barrier, so thread
        // start-up is not timed.
        var sw = Stopwatch.StartNew();
        barrier.SignalAndWait();                // 모든 스레드 끝
        sw.Stop();
        foreach (var w in workers) w.Join(5000);
        // The first worker failure is rethrown with its original stack.
        if (workerFail != null) ExceptionDispatchInfo.Capture(workerFail).Throw();
        ct.ThrowIfCancellationRequested();
        ulong total = 0;
        foreach (var s in sums) total += s;
        if (total == ulong.MaxValue) throw new InvalidOperationException();     // 최적화 제거 방지
        return buf.Length * 8.0 * repeats / sw.Elapsed.TotalSeconds / 1e9;
    }

    /// <summary>다중 스레드 쓰기 대역폭(GB/s). 캐시를 거치지 않는 저장으로 채운다. 스레드 수는 <see cref="ReadBandwidthGbpsMt"/> 와 같다.</summary>
    public static unsafe double WriteBandwidthGbpsMt(int bufferMb, int repeats, int threads = 0, CancellationToken ct = default)
    {
        if (threads <= 0)
        {
            var topology = CpuTopology.Detect();
            threads = Math.Max(2, topology.OnePerPhysicalCore().Count);
        }
        threads = Math.Min(threads, 64);
        var buf = new ulong[Words(bufferMb)];
        int chunk = buf.Length / threads;
        if (chunk < 4096)
        {
            threads = Math.Max(1, buf.Length / 4096);
            chunk = buf.Length / threads;
        }
        Fill(buf, 1);
        GC.Collect();
        GC.WaitForPendingFinalizers();
        ct.ThrowIfCancellationRequested();
        // Pinned so the raw pointer handed to workers stays valid while the GC runs; freed only
        // after all workers have been joined or timed out.
        var handle = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try
        {
            ulong* basePtr = (ulong*)handle.AddrOfPinnedObject();
            Exception? workerFail = null;
            var barrier = new Barrier(threads + 1);
            var workers = new Thread[threads];
            for (int t = 0; t < threads; t++)
            {
                int id = t;
                int begin = id * chunk;
                int end = id == threads - 1 ? buf.Length : begin + chunk;
                workers[t] = new Thread(() =>
                {
                    barrier.SignalAndWait();
                    try
                    {
                        for (int r = 0; r < repeats; r++) FillRangeNonTemporal(basePtr, begin, end, (ulong)r + 2);
                    }
                    catch (Exception ex) { Interlocked.CompareExchange(ref workerFail, ex, null); }
                    finally { barrier.SignalAndWait(); }
                }) { IsBackground = true };
                workers[t].Start();
            }
            barrier.SignalAndWait();            // 모든 스레드 출발
            var sw = Stopwatch.StartNew();
            barrier.SignalAndWait();            // 모든 스레드 끝
            sw.Stop();
            foreach (var w in workers) w.Join(5000);
            if (workerFail != null) ExceptionDispatchInfo.Capture(workerFail).Throw();
            ct.ThrowIfCancellationRequested();
            return buf.Length * 8.0 * repeats / sw.Elapsed.TotalSeconds / 1e9;
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>구간 [begin, end) 를 value 로 채운다. AVX2 면 32B 정렬까지 스칼라로 맞춘 뒤 비시간적(non-temporal) 저장, 꼬리는 스칼라.</summary>
    static unsafe void FillRangeNonTemporal(ulong* basePtr, int begin, int end, ulong value)
    {
        // Short ranges skip the vector path, where alignment and tail work would outweigh any
        // gain.
        if (!Avx2.IsSupported || end - begin < 32)
        {
            for (int i = begin; i < end; i++) basePtr[i] = value;
            return;
        }
        var v = Vector256.Create(value);
        int aligned = begin;
        while (aligned < end && ((nint)(basePtr + aligned) & 31) != 0) aligned++;
        for (int i = begin; i < aligned; i++) basePtr[i] = value;
        // Rounds the aligned part down to whole groups of 16 words (128 bytes): aligned 3, end 40
        // gives step 35.
        int step = aligned + (end - aligned) / 16 * 16;
        for (int i = aligned; i < step; i += 16)
        {
            Avx.StoreAlignedNonTemporal(basePtr + i, v);
            Avx.StoreAlignedNonTemporal(basePtr + i + 4, v);
            Avx.StoreAlignedNonTemporal(basePtr + i + 8, v);
            Avx.StoreAlignedNonTemporal(basePtr + i + 12, v);
        }
        for (int i = step; i < end; i++) basePtr[i] = value;
        // Non-temporal stores are weakly ordered; the fence makes them visible before the thread
        // signals it is done.
        Sse.StoreFence();
    }

    /// <summary>정렬되지 않은 경계를 포함한 여러 구간을 <see cref="FillRangeNonTemporal"/> 로 채워, 값이 정확히 들어갔는지 확인한다.</summary>
    public static unsafe bool VerifyNonTemporalFill(int words = 65536)
    {
        words = Math.Max(1024, words);
        var buf = new ulong[words];
        // Cut points give ranges that start and end on unaligned words, short ranges and a long
        // one; clamping and Distinct keep them valid for small buffers.
        int[] cuts = new[] { 0, 37, 1023, 4101, words / 2 + 3, words - 11, words }
            .Select(x => Math.Clamp(x, 0, words))
            .Distinct()
            .OrderBy(x => x)
            .ToArray();
        var handle = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try
        {
            ulong* ptr = (ulong*)handle.AddrOfPinnedObject();
            for (int i = 0; i + 1 < cuts.Length; i++)
            {
                if (cuts[i + 1] > cuts[i]) FillRangeNonTemporal(ptr, cuts[i], cuts[i + 1], (ulong)(i + 1));
            }
        }
        finally
        {
            handle.Free();
        }
        // Each range was filled with its own index plus one, so a store landing in the wrong range
        // shows up here.
        for (int i = 0; i + 1 < cuts.Length; i++)
        {
            ulong expected = (ulong)(i + 1);
            for (int k = cuts[i]; k < cuts[i + 1]; k++)
            {
                if (buf[k] != expected) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Megabytes to 8-byte words, at least one megabyte: 64 MB gives 8,388,608 words.
    /// </summary>
    static int Words(int mb) => Math.Max(1, mb) * 1024 * 1024 / 8;

    /// <summary>구간 [begin, end) 를 덧셈으로 훑는다. AVX2 가 되고 구간이 32 원소 이상이면 벡터 루프(ScanRangeAvx2)로,
    /// 아니면 누산기 여덟 개의 스칼라 루프로 더한다.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static ulong ScanRange(ulong[] buf, int begin, int end)
    {
        if (Avx2.IsSupported && end - begin >= 32) return ScanRangeAvx2(buf, begin, end);
        // Eight independent sums let loads overlap instead of waiting on one add chain.
        ulong a = 0, b = 0, c = 0, d = 0, e = 0, f = 0, g = 0, h = 0;
        int i = begin;
        // Last index that still allows a whole group of eight; the leftover words go into a.
        int step = end - (end - begin) % 8;
        for (; i < step; i += 8) { a += buf[i]; b += buf[i+1]; c += buf[i+2]; d += buf[i+3]; e += buf[i+4]; f += buf[i+5]; g += buf[i+6]; h += buf[i+7]; }
        for (; i < end; i++) a += buf[i];
        return a+b+c+d+e+f+g+h;
    }

    /// <summary>256비트 누산기 넷(회당 16 원소)으로 구간을 더한다. 16 원소 미만의 꼬리는 스칼라로 더한다.</summary>
    static ulong ScanRangeAvx2(ulong[] buf, int begin, int end)
    {
        // Loads go through a raw reference with no bounds checks, so begin and end must lie inside
        // buf.
        ref ulong floor = ref MemoryMarshal.GetArrayDataReference(buf);
        Vector256<ulong> a0 = Vector256<ulong>.Zero, a1 = Vector256<ulong>.Zero, a2 = Vector256<ulong>.Zero, a3 = Vector256<ulong>.Zero;
        int i = begin;
        int step = end - (end - begin) % 16;
        for (; i < step; i += 16)
        {
            a0 = Avx2.Add(a0, Vector256.LoadUnsafe(in floor, (uint)i));
            a1 = Avx2.Add(a1, Vector256.LoadUnsafe(in floor, (uint)(i + 4)));
            a2 = Avx2.Add(a2, Vector256.LoadUnsafe(in floor, (uint)(i + 8)));
            a3 = Avx2.Add(a3, Vector256.LoadUnsafe(in floor, (uint)(i + 12)));
        }
        var total = Avx2.Add(Avx2.Add(a0, a1), Avx2.Add(a2, a3));
        ulong s = total.GetElement(0) + total.GetElement(1) + total.GetElement(2) + total.GetElement(3);
        for (; i < end; i++) s += buf[i];                               // tail(16 원소 미만) 스칼라
        return s;
    }

    /// <summary>
    /// A non-zero pattern is written so the pages are committed and the sums are not trivially
    /// zero.
    /// </summary>
    static ulong[] MakeBuffer(int mb) { var b = new ulong[Words(mb)]; Fill(b, 0x9E3779B97F4A7C15UL); return b; }

    static ulong ScanSum(ulong[] buf) => ScanRange(buf, 0, buf.Length);

    /// <summary>버퍼 전체를 seed 로 채운다. AVX2 가 되면 벡터 저장(16 원소 미만의 꼬리는 스칼라), 아니면 스칼라로 채운다.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Fill(ulong[] buf, ulong seed)
    {
        if (Avx2.IsSupported && buf.Length >= 32)
        {
            ref ulong floor = ref MemoryMarshal.GetArrayDataReference(buf);
            var v = Vector256.Create(seed);
            int i = 0;
            int step = buf.Length - buf.Length % 16;
            for (; i < step; i += 16)
            {
                Vector256.StoreUnsafe(v, ref floor, (uint)i);
                Vector256.StoreUnsafe(v, ref floor, (uint)(i + 4));
                Vector256.StoreUnsafe(v, ref floor, (uint)(i + 8));
                Vector256.StoreUnsafe(v, ref floor, (uint)(i + 12));
            }
            for (; i < buf.Length; i++) buf[i] = seed;
            return;
        }
        for (int i = 0; i < buf.Length; i++) buf[i] = seed;
    }

    /// <summary>무작위 순열을 따라 모든 노드를 한 바퀴 도는 단일 순환을 만든다(d[x] = x 다음 노드).</summary>
    static int[] BuildCycle(int n, int seed)
    {
        var perm = new int[n];
        for (int i = 0; i < n; i++) perm[i] = i;
        var rnd = new Random(seed);
        // Fisher–Yates shuffle with a fixed seed, so every run chases the same order.
        for (int i = n - 1; i > 0; i--) { int j = rnd.Next(i + 1); (perm[i], perm[j]) = (perm[j], perm[i]); }
        // 순열의 k 번째 다음은 k+1 번째, 마지막 다음은 처음
        var d = new int[n];
        for (int k = 0; k < n - 1; k++) d[perm[k]] = perm[k + 1];
        // Closing the cycle means the chase never ends and visits all n nodes before repeating.
        d[perm[n - 1]] = perm[0];
        return d;
    }
}
