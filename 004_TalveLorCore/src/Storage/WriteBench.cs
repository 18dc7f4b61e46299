using System.Buffers;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace TalveLor.Core.Storage;

/// <summary>
/// The read bench says whether a drive is quick. Write says whether it stays
/// that way once its cache is gone — which is the number an order is made on.
/// </summary>
public static class WriteBench
{
    // kernel32 directly, not FileStream. .NET has no flag for write-through,
    // and "will the drive slow down while a customer is using it" cannot be
    // answered by a cache that swallowed the whole sample.
    private const uint GenericWrite = 0x40000000, ShareRead = 1, CreateAlways = 2;
    /// <summary>
    /// DeleteOnClose removes the file when the handle closes, and the later File.Delete covers the
    /// case where the handle was never opened.
    /// </summary>
    private const uint FileFlagNoBuffering = 0x20000000, FileFlagWriteThrough = 0x80000000, FileFlagDeleteOnClose = 0x04000000;
    /// <summary>
    /// Chunk is 1 MiB and a multiple of Align, so every offset stays sector-aligned and each write
    /// adds exactly one MB to the count.
    /// </summary>
    private const int Align = 4096, Chunk = 1 << 20;
    private const double SampleSeconds = 0.25;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint sa, uint creation, uint flags, nint template);

    /// <summary>
    /// <paramref name="timeCap"/> bounds the run by wall time as well as budget.
    /// The budget defends the drive's endurance; this one defends the operator's
    /// patience — a budget alone can keep writing long after the number has
    /// stopped changing, which is not a thing anyone asked for.
    /// </summary>
    public static WriteSpeed Measure(WriteVerdict verdict, string root,
        Func<float?>? temperature = null, CancellationToken ct = default, TimeSpan? timeCap = null,
        bool stopAfterCliff = false)
    {
        if (!verdict.Allowed)
            return new WriteSpeed(root, 0, null, null, Array.Empty<WriteSample>(), verdict.Reason);

        // A fresh GUID in the name keeps concurrent or leftover runs from colliding on one file.
        string path = Path.Combine(root, $"talvelor-write-{Guid.NewGuid():N}.tmp");
        SafeFileHandle? h = null;
        try
        {
            h = CreateFileW(path, GenericWrite, ShareRead, 0, CreateAlways, FileFlagNoBuffering | FileFlagWriteThrough | FileFlagDeleteOnClose, 0);
            if (h.IsInvalid) return Fail(root, "쓰기용 임시 파일을 만들지 못했습니다");
            return Run(h, root, verdict.BudgetMb, temperature, ct, timeCap, stopAfterCliff);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OutOfMemoryException)
        {
            return Fail(root, $"측정하지 못했습니다 — {e.GetType().Name}");
        }
        finally
        {
            h?.Dispose();
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Budget and count are both in MB, one per chunk, so a 1024 MB budget stops after 1024 writes.
    /// </summary>
    private static WriteSpeed Run(SafeFileHandle h, string root, long budgetMb, Func<float?>? temperature, CancellationToken ct, TimeSpan? timeCap = null, bool stopAfterCliff = false)
    {
        // Incompressible on purpose — on a drive whose firmware compresses,
        // zeros would report the controller, or nothing, instead of the flash.
        Memory<byte> buf = Aligned(Chunk);
        FillIncompressible(buf.Span);

        var curve = new List<WriteSample>();
        long written = 0;
        long offset = 0;
        bool capped = false, ranOutOfSpace = false;
        double? cliffFoundAt = null;
        var sw = Stopwatch.StartNew();
        double lastSample = 0;
        long bytesAtLastSample = 0;

        try
        {
            // Cancellation is checked only between chunks, so a stop waits for at most one
            // in-flight 1 MB write.
            while (written < budgetMb && !ct.IsCancellationRequested)
            {
                // With FILE_FLAG_NO_BUFFERING every write must be at an aligned
                // *offset* — a sequential append that is not a multiple of 4096
                // is rejected outright ("Incorrect function" at 54 MB), which
                // would have ended every run at the same place a few seconds in.
                RandomAccess.Write(h, buf.Span, offset);
                offset += Chunk;
                written++;

                double t = sw.Elapsed.TotalSeconds;
                // The rate is MB since the last sample over the actual elapsed time: 60 MB over
                // 0.3 s records 200 MB/s.
                if (t - lastSample >= SampleSeconds)
                {
                    long delta = written - bytesAtLastSample;
                    curve.Add(new WriteSample(t, delta / (t - lastSample), temperature?.Invoke(), written));
                    lastSample = t;
                    bytesAtLastSample = written;

                    // The time cap is checked only on sampling ticks, so a run can overshoot it by
                    // up to one sample interval.
                    if (timeCap is { } cap && sw.Elapsed >= cap) { capped = true; break; }

                    // Stop once a cliff has been found and then confirmed by 90 s
                    // more of writing — not the instant it first appears, because a
                    // cliff seen once can be a blip.
                    if (stopAfterCliff)
                    {
                        if (cliffFoundAt is null)
                        {
                            // The cliff clock starts at the first sample where FindCliff reports
                            // one, and the run ends 90 seconds later.
                            if (WriteCurve.FindCliff(curve, written) is not null) cliffFoundAt = t;
                        }
                        else if (t - cliffFoundAt.Value >= 90) break;
                    }
                }
            }
        }
        catch (IOException)
        {
            // Full drive, full SD, write-protect — end with the
            // numbers that exist rather than discarding the whole run.
            ranOutOfSpace = true;
        }
        // The stopwatch is stopped before the fallback sample so its duration matches the bytes
        // written.
        sw.Stop();

        // Fewer than one sample interval written — a run short enough that no
        // sample was ever taken, or one that stopped before the first quarter
        // second. Record the crossing that actually ended it rather than
        // guessing a rate from data that was never gathered.
        if (curve.Count == 0 && written > 0 && sw.Elapsed.TotalSeconds > 0)
            curve.Add(new WriteSample(sw.Elapsed.TotalSeconds, written / sw.Elapsed.TotalSeconds, temperature?.Invoke(), written));

        if (curve.Count == 0)
            return new WriteSpeed(root, written, null, null, curve, "쓰기 구간이 너무 짧아 측정하지 못했습니다", capped);

        // A third either end, not start vs end: the cache is gone after seconds,
        // so a single point at the start would still be measuring the cache.
        int k = Math.Max(1, curve.Count / 3);
        // With 10 samples, k is 3: peak averages samples 0 to 2 and sustained averages samples 7
        // to 9.
        double peak = curve.Take(k).Average(c => c.Mbps);
        // Fewer than three samples leave no separate late window, so sustained stays null and
        // retention cannot be computed.
        double? sustained = curve.Count >= 3 ? curve.Skip(curve.Count - k).Average(c => c.Mbps) : null;

        return new WriteSpeed(root, written, peak, sustained, curve, ranOutOfSpace
            ? "저장 공간이 모자라 쓰기가 중간에 끊겼습니다 — 후반 속도는 저장장치 성능이 아닐 수 있습니다"
            : null, capped);
    }

    internal static void FillIncompressible(Span<byte> s)
    {
        // A fixed seed writes the same bytes every run, so results from different runs can be
        // compared.
        var rng = new Random(20260731); // fixed: reruns stay comparable
        for (int i = 0; i < s.Length; i++) s[i] = (byte)rng.Next(256);
    }

    /// <summary>Unmanaged, then pinned — no GC move under an in-flight syscall.</summary>
    private static unsafe Memory<byte> Aligned(int size)
        => new Unmanaged((byte*)System.Runtime.InteropServices.NativeMemory.AlignedAlloc((nuint)size, Align), size).Memory;

    /// <summary>
    /// The memory behind this manager is never freed, since Dispose is empty and the buffer is
    /// allocated fresh on each run.
    /// </summary>
    private sealed unsafe class Unmanaged(byte* p, int len) : MemoryManager<byte>
    {
        private readonly byte* _p = p;
        private readonly int _len = len;
        public override Span<byte> GetSpan() => new(_p, _len);
        /// <summary>
        /// Pin needs no work here because native memory never moves.
        /// </summary>
        public override MemoryHandle Pin(int i = 0) => new(_p + i);
        public override void Unpin() { }
        protected override void Dispose(bool disposing) { }
    }

    private static WriteSpeed Fail(string root, string why) => new(root, 0, null, null, Array.Empty<WriteSample>(), why);
}
