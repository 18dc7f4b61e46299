using System.IO;
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace TalveLor.Core.Storage;

/// <summary>한 저장장치의 자체 진단 기록.</summary>
public sealed record DiskSelfTest(int DriveIndex, string Model, SelfTestLog Log);

/// <summary>한 저장장치의 실제 읽기 속도·지연 측정 결과.</summary>
public sealed record StorageSpeed(
    int DriveIndex,
    string Model,
    double? SequentialReadMbps,
    double? Random4kLatencyUs,
    double? Random4kIops,
    string? Unavailable = null)
{
    public bool Ok => Unavailable is null;

    public string Describe()
    {
        // When Ok is false, Unavailable is non-null, so the `!` holds.
        if (!Ok) return Unavailable!;
        var parts = new List<string>();
        if (SequentialReadMbps is { } s) parts.Add($"순차 읽기 {s:N0}MB/s");
        if (Random4kLatencyUs is { } l) parts.Add($"4K 지연 {l:0.0}µs");
        // IOPS is shown in thousands. For example, 45,300 appears as 45.3K.
        if (Random4kIops is { } i) parts.Add($"4K 묶음 읽기 {i / 1000.0:0.0}K건/초");
        // This text appears when the device opened but every measurement came back null.
        return parts.Count > 0 ? string.Join(" · ", parts) : "측정하지 못했습니다";
    }
}

/// <summary>
/// 저장장치의 실제 읽기 성능을 재는 비파괴 측정 — 물리 드라이브를 읽기 전용으로 열어 순차 읽기
/// 속도와 4KB 무작위 읽기의 지연·묶음 처리량을 잰다. 기록·삭제·컨트롤러 명령은 일절 없다.
///
/// 파일 캐시를 거치지 않는 무버퍼 읽기를 쓰며, 정렬 버퍼는 관리 힙이 아닌 비관리 메모리에서
/// 할당한다. 표본은 장치 앞쪽(최대 1GB, 장치 크기의 1/4 이내)을 건너뛴 영역에서 뜬다.
/// </summary>
public static class StorageBench
{
    private const uint GenericRead = 0x80000000;
    private const uint ShareReadWrite = 0x3;
    private const uint OpenExisting = 3;
    private const uint FileFlagNoBuffering = 0x20000000;
    private const uint FileFlagOverlapped = 0x40000000;
    /// <summary>
    /// Unbuffered reads need sector-aligned offsets, lengths and buffer addresses. 4096 is a
    /// multiple of both 512-byte and 4K sectors.
    /// </summary>
    private const int Align = 4096;          // 무버퍼 I/O 정렬 단위
    private const int SequentialChunk = 1 << 20;
    private const int RandomBlock = 4096;    // 표준 4K
    private const uint IoctlDiskGetLengthInfo = 0x0007405C;

    /// <summary>드라이브 한 대에 줄 최소 측정 시간(초).</summary>
    public const double MinSeconds = 2;

    public static double BudgetSecondsFor(CheckGrade grade) => grade switch
    {
        CheckGrade.Precision => 20,
        CheckGrade.Certified => 30,
        CheckGrade.Standard => 12,
        _ => 10,
    };

    /// <summary>드라이브 한 대에 줄 시간 — 예산을 드라이브 수로 나누되 너무 짧지 않게.</summary>
    public static double SecondsPerDrive(CheckGrade grade, int driveCount) =>
        Math.Max(MinSeconds, Math.Min(3, BudgetSecondsFor(grade) / Math.Max(1, driveCount)));

    public static StorageSpeed Measure(int driveIndex, string model, double seconds = 3, CancellationToken ct = default)
    {
        SafeFileHandle? handle = null;
        try
        {
            // 읽기 전용 + 공유 + 무버퍼 + 중첩. 쓰기 요청은 여기에 섞지 않는다.
            handle = CreateFileW(@"\\.\PhysicalDrive" + driveIndex,
                GenericRead, ShareReadWrite, IntPtr.Zero, OpenExisting,
                FileFlagNoBuffering | FileFlagOverlapped, IntPtr.Zero);
            // An invalid handle usually means there are no administrator rights or the path
            // doesn't exist. Nothing is thrown here.
            if (handle.IsInvalid)
                return Fail(driveIndex, model, "장치를 열지 못했습니다 (관리자 권한 또는 컨트롤러 제약)");

            var size = LengthOf(handle);
            // The device must be at least 64 MiB, because `*` binds tighter than `<<` and this
            // evaluates to 64 << 20.
            if (size is null || size.Value < 64L * 1 << 20)
                return Fail(driveIndex, model, "장치 크기를 확인하지 못했습니다");

            // The three measurements run one after another, each for `seconds`, so one drive takes
            // about three times that.
            return new StorageSpeed(driveIndex, model,
                SequentialRead(handle, size.Value, seconds, ct),
                RandomLatency(handle, size.Value, seconds, ct),
                RandomIops(handle, size.Value, seconds, ct));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OutOfMemoryException)
        {
            // Only the exception type name is reported.
            return Fail(driveIndex, model, "측정하지 못했습니다 — " + ex.GetType().Name);
        }
        finally { handle?.Dispose(); }
    }

    // ---- DiskMark 4행 측정 ----

    /// <summary>DiskMark 행들을 잰다. 읽기 문양(순차/무작위)은 무버퍼 읽기로 재고, 쓰기 문양은
    /// 쓰기가 필요해 여기서 재지 않는다. 큐 깊이 1인 행은 읽기 한 건마다 지연을 모아
    /// 지연 요약을 함께 붙인다.</summary>
    public static IReadOnlyList<DiskMarkRow> RunDiskMark(int driveIndex, IReadOnlyList<DiskMarkTest>? tests = null,
        double secondsPerTest = 3, Action<DiskMarkRow>? onRow = null, CancellationToken ct = default,
        long? sizeMb = null, int loops = 1)
    {
        var plan = tests ?? DiskMark.Default;
        var rows = new List<DiskMarkRow>(plan.Count);
        SafeFileHandle? handle = null;
        try
        {
            // 읽기 전용 + 무버퍼 + 중첩 — 기록 요청은 섞지 않는다.
            handle = CreateFileW(@"\\.\PhysicalDrive" + driveIndex,
                GenericRead, ShareReadWrite, IntPtr.Zero, OpenExisting,
                FileFlagNoBuffering | FileFlagOverlapped, IntPtr.Zero);
            if (handle.IsInvalid)
                return Blank(plan, "장치를 열지 못했습니다 (관리자 권한 또는 컨트롤러 제약)");
            var size = LengthOf(handle);
            if (size is null || size.Value < 64L * 1 << 20)
                return Blank(plan, "장치 크기를 확인하지 못했습니다");

            foreach (var test in plan)
            {
                ct.ThrowIfCancellationRequested();
                // A latency list is created only for QD1 tests. A batch timing would mix the waits
                // of several reads.
                var latencies = test.QueueDepth == 1 ? new List<double>() : null;
                var read = ReadShaped(handle, size.Value, test, secondsPerTest, ct,
                    sizeMb, Math.Max(1, loops), out var capped, latencies);
                var row = new DiskMarkRow(test, read, null,
                    read is null ? "이 줄은 재지 못했습니다"
                        : capped ? "쓰기는 재지 않았습니다 (읽기 전용 측정) · 고른 크기를 다 옮기기 전에 시간 상한에 걸렸습니다 — 속도 값은 그대로 유효합니다"
                        : "쓰기는 재지 않았습니다 (읽기 전용 측정)",
                    latencies is { Count: > 0 } ? Latency.Summarize(latencies) : null);
                rows.Add(row);
                onRow?.Invoke(row);
            }
            return rows;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OutOfMemoryException)
        {
            // If some rows were already measured, they are returned as they are. Tests after the
            // failure get no row at all.
            return rows.Count > 0 ? rows : Blank(plan, "측정하지 못했습니다 — " + ex.GetType().Name);
        }
        finally { handle?.Dispose(); }
    }

    private static IReadOnlyList<DiskMarkRow> Blank(IReadOnlyList<DiskMarkTest> plan, string why) =>
        plan.Select(t => new DiskMarkRow(t, null, null, why)).ToList();

    /// <summary>읽기 문양 하나를 잰다 — 무버퍼 읽기, 장치 앞쪽을 건너뛴 영역에서 표본을 뜬다.
    /// 반복마다 시작 위치와 무작위 시드를 바꾸고, 가장 빠른 반복의 값을 쓴다.
    /// sizeMb가 주어지면 그 크기를 다 옮길 때까지 읽고, 시간 상한에 먼저 걸리면 hitCap을 세운다.</summary>
    private static double? ReadShaped(SafeFileHandle h, long size, DiskMarkTest t, double seconds,
        CancellationToken ct, long? sizeMb, int loops, out bool hitCap, List<double>? latencyUs = null)
    {
        hitCap = false;
        // The cap uses decimal megabytes, so 1000 MB is 1,000,000,000 bytes, matching the MB/s
        // figures.
        long? cap = sizeMb is > 0 ? sizeMb.Value * 1000 * 1000 : null;
        int b = t.BlockBytes;
        int qd = Math.Max(1, t.QueueDepth); // 묶음 깊이 — 같은 스레드에서 겹쳐 요청해 비동기 경로를 쓴다
        // Samples start past the first min(1 GiB, size/4) bytes, aligned down to 4096. A 500 GB
        // drive skips 1 GiB, and a 2 GiB drive skips 512 MiB.
        long lo = AlignDown(Math.Min(1L << 30, size / 4)); // 앞쪽 최대 1GB는 제외
        // This leaves room for one whole batch at the end. With b = 4096 and qd = 32, the last 128
        // KiB, aligned down, is never a batch start, so no read runs past the device end.
        long readEnd = AlignDown(size - b * (long)qd);     // 무작위 건 최대 위치 + 읽기 길이
        if (readEnd <= lo) return null;
        var mems = new Memory<byte>[qd];
        for (int i = 0; i < qd; i++) mems[i] = Aligned(b);
        long span = readEnd - lo;
        double? freshest = null;
        var inflight = new Task<int>[qd];
        try
        {
            for (int pass = 0; pass < loops; pass++)
            {
                ct.ThrowIfCancellationRequested();
                var rng = new Random(20260817 + pass);
                long bytes = 0;
                // Each pass starts at its own fraction of the span. With loops = 4, pass 2 starts
                // at lo + span/2, so repeated passes don't reread the same region.
                long off = lo + AlignDown(span / Math.Max(1, loops) * pass);
                // A start past the readable end falls back to lo.
                if (off >= readEnd) off = lo;
                var sw = Stopwatch.StartNew();
                while (!ct.IsCancellationRequested)
                {
                    if (cap is { } limitBytes && bytes >= limitBytes) break; // 고른 크기를 다 옮기면 끝
                    if (sw.Elapsed.TotalSeconds >= seconds)                  // 시간 상한
                    {
                        // Without a size cap, reaching the time limit is the normal end of a pass,
                        // so hitCap stays false.
                        if (cap is null) break; // 크기 제한이 없으면 시간 상한에서 끝낸다
                        hitCap = true;
                        break;                  // 크기를 다 옮기기 전에 시간 상한에 걸렸다
                    }
                    for (int i = 0; i < qd; i++)
                    {
                        // Random positions are 4096-aligned and below span − b, as unbuffered I/O
                        // requires. Sequential reads lay the qd blocks back to back from off.
                        long pos = t.Random ? lo + AlignDown(rng.NextInt64(span - b))
                                            : off + (long)i * b;
                        inflight[i] = RandomAccess.ReadAsync(h, mems[i], pos, ct).AsTask(); // ValueTask는 1회 소비
                    }
                    // 읽기 한 건의 지연(µs) — 묶음(QD>1)은 묶음 전체 시간이라 QD1만 잰다.
                    long stepT0 = latencyUs is not null && qd == 1 ? Stopwatch.GetTimestamp() : 0;
                    for (int i = 0; i < qd; i++)
                    {
                        // Each ValueTask was converted once with AsTask() when issued; here the
                        // thread blocks until the read completes.
                        int r = inflight[i].GetAwaiter().GetResult();
                        // Zero-byte results add nothing to the byte count, but the loop continues.
                        if (r > 0) bytes += r;
                    }
                    if (stepT0 != 0)
                        latencyUs!.Add((Stopwatch.GetTimestamp() - stepT0) * 1e6 / Stopwatch.Frequency);
                    if (!t.Random)
                    {
                        off += (long)b * qd;
                        // Sequential batches wrap to lo rather than reading beyond readEnd.
                        if (off >= readEnd) off = lo;
                    }
                }
                sw.Stop();
                // Only the fastest pass is kept. A null result from Mbps leaves the previous best
                // unchanged.
                if (DiskMark.Mbps(bytes, sw.Elapsed) is { } v && (freshest is not { } prev || v > prev)) freshest = v;
            }
            return freshest;
        }
        catch (OperationCanceledException) { throw; }
        catch (IOException) { return freshest; } // 컨트롤러가 읽기 전용 핸들의 일부 요청을 거부 — 먼저 잰 값은 쓴다
        finally { ReleaseAfter(inflight, mems); }
    }

    private static long? LengthOf(SafeFileHandle h)
    {
        var buf = new byte[8];
        // IOCTL_DISK_GET_LENGTH_INFO returns the device length as a 64-bit value in the first 8
        // bytes. A shorter reply is treated as unknown.
        return DeviceIoControl(h.DangerousGetHandle(), IoctlDiskGetLengthInfo,
                   IntPtr.Zero, 0, buf, buf.Length, out int ret, IntPtr.Zero) && ret >= 8
            ? BitConverter.ToInt64(buf, 0) : null;
    }


    /// <summary>1MB 순차 읽기로 처리량(MB/s) — 끝에 닿으면 시작 위치로 되돌아간다.</summary>
    private static double? SequentialRead(SafeFileHandle h, long size, double seconds, CancellationToken ct)
    {
        var mem = Aligned(SequentialChunk);
        long lo = AlignDown(Math.Min(1L << 30, size / 4));
        long hiBase = AlignDown(size - SequentialChunk);
        if (hiBase <= lo) { Release(mem); return null; }
        long bytes = 0; long off = lo;
        var sw = Stopwatch.StartNew();
        try
        {
            while (sw.Elapsed.TotalSeconds < seconds && !ct.IsCancellationRequested)
            {
                int r = RandomAccess.Read(h, mem.Span, off);
                if (r <= 0) break;
                bytes += r;
                off += SequentialChunk;
                // The sequential read wraps back to lo before a 1 MiB chunk could pass the device
                // end.
                if (off >= hiBase) off = lo;
            }
        }
        catch (IOException) { return null; } // 컨트롤러가 읽기 전용 핸들의 일부 요청을 거부
        finally { Release(mem); }
        sw.Stop();
        if (bytes <= 0 || sw.Elapsed.TotalSeconds <= 0) return null;
        // Throughput is in decimal MB per second.
        return bytes / 1e6 / sw.Elapsed.TotalSeconds;
    }

    /// <summary>4KB 무작위 읽기 1건의 평균 지연(µs).</summary>
    private static double? RandomLatency(SafeFileHandle h, long size, double seconds, CancellationToken ct)
    {
        var mem = Aligned(RandomBlock);
        long blocks = size / RandomBlock;
        if (blocks < 1024) { Release(mem); return null; }
        var rng = new Random(20260731);
        long n = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            while (sw.Elapsed.TotalSeconds < seconds && !ct.IsCancellationRequested)
            {
                // NextInt64 excludes its upper bound, so the last block is never picked and every
                // 4K read fits within the device.
                long off = rng.NextInt64(blocks - 1) * RandomBlock;
                if (RandomAccess.Read(h, mem.Span, off) <= 0) break;
                n++;
            }
        }
        catch (IOException) { return null; } // 컨트롤러가 읽기 전용 핸들의 일부 요청을 거부
        finally { Release(mem); }
        sw.Stop();
        if (n <= 0) return null;
        // This is the mean wall time per read, including loop overhead, in microseconds.
        return sw.Elapsed.TotalMicroseconds / n;
    }

    /// <summary>깊이 32로 묶음 읽기 — 4KB 처리량의 근사(건/초). 방해를 줄이려 무버퍼로 읽는다.</summary>
    private static double? RandomIops(SafeFileHandle h, long size, double seconds, CancellationToken ct)
    {
        long blocks = size / RandomBlock;
        if (blocks < 1024) return null;
        var mems = new Memory<byte>[32];
        for (int i = 0; i < 32; i++) mems[i] = Aligned(RandomBlock);
        var tasks = new Task<int>[32];
        var rng = new Random(20260731);
        long n = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            while (sw.Elapsed.TotalSeconds < seconds && !ct.IsCancellationRequested)
            {
                for (int i = 0; i < 32; i++)
                {
                    long off = rng.NextInt64(blocks - 1) * RandomBlock;
                    tasks[i] = RandomAccess.ReadAsync(h, mems[i], off, ct).AsTask();
                }
                // Only reads that returned data count toward the operation total.
                for (int i = 0; i < 32; i++) if (tasks[i].GetAwaiter().GetResult() > 0) n++;
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException) { return null; }
        finally { ReleaseAfter(tasks, mems); }
        sw.Stop();
        if (n <= 0 || sw.Elapsed.TotalSeconds <= 0) return null;
        return n / sw.Elapsed.TotalSeconds;
    }

    // ---- 무버퍼/정렬 메모리 ----

    internal static unsafe Memory<byte> Aligned(int size)
    {
        // 비관리 정렬 할당 — 무버퍼 읽기용 4KB 정렬 버퍼를 관리 힙 밖에 둔다.
        nint p = (nint)NativeMemory.AlignedAlloc((nuint)size, (nuint)Align);
        return new UnmanagedMemoryManager(p, size).Memory;
    }

    private static void Release(Memory<byte> m)
    {
        if (MemoryMarshal.TryGetMemoryManager<byte, UnmanagedMemoryManager>(m, out var mm)) ((IDisposable)mm).Dispose();
    }

    // 진행 중인 읽기가 모두 끝난 뒤에 버퍼를 돌려준다.
    private static void ReleaseAfter(Task<int>?[] pending, Memory<byte>[] mems)
    {
        foreach (var task in pending)
        {
            try { task?.Wait(); } catch (AggregateException) { }
        }
        foreach (var m in mems) Release(m);
    }

    private sealed unsafe class UnmanagedMemoryManager(nint p, int len) : MemoryManager<byte>
    {
        readonly byte* _p = (byte*)p; readonly int _len = len;
        public override Span<byte> GetSpan() => new(_p, _len);
        public override MemoryHandle Pin(int elementIndex = 0) => new(_p + elementIndex);
        /// <summary>
        /// The buffer lives outside the managed heap and the GC never moves it, so pinning needs no
        /// bookkeeping.
        /// </summary>
        public override void Unpin() { }
        protected override void Dispose(bool disposing) { NativeMemory.AlignedFree(_p); }
    }

    /// <summary>
    /// This rounds down to a multiple of 4096. For example, 10,000 becomes 8,192.
    /// </summary>
    private static long AlignDown(long v) => v / Align * Align;

    private static StorageSpeed Fail(int idx, string model, string why) =>
        new(idx, model, null, null, null, why);

    // ---- P/Invoke ----

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        IntPtr sa, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(IntPtr h, uint code,
        IntPtr inBuf, int inSize, byte[] outBuf, int outSize, out int returned, IntPtr overlapped);
}
