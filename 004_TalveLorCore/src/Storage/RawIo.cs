/*
 * Reads a physical drive without writing to it. The handle is opened with GENERIC_READ and
 * unbuffered I/O. OpenForRead hands such a handle to callers, or null on failure. Scan opens its
 * own handle and takes offsets from SurfaceScan. It reads 4 MiB at each offset into a buffer
 * aligned to 4096 bytes, timing each read, until cancellation or the time budget stops it. It then
 * packs the timings and failed offsets into a SurfaceScanResult, and the handle is disposed in
 * every path.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TalveLor.Core.Storage;

/// <summary>
/// <b>장치를 읽는 이 파일에 있는 I/O 는 읽기뿐입니다.</b> 여기 메서드들이 "쓰기 없음"을 지키는
/// 구체적인 자리입니다.
/// </summary>
internal static class RawIo
{
    /// <summary>
    /// These Win32 values request read access only, open the device only if it exists and bypass
    /// the system cache. The share mode of 3 lets other processes keep reading and writing the
    /// drive while it is open.
    /// </summary>
    private const uint GenericRead      = 0x80000000;
    private const uint ShareReadWrite   = 3;
    private const uint OpenExisting     = 3;
    private const uint FileFlagNoBuffering = 0x20000000;

    // 정렬 요구 기준 4096 바이트: 이것의 잘못된 정렬은 전체 읽기를 실패로 만듭니다.
    private const int Align = 4096;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
        nint sec, uint disposition, uint flags, nint template);

    /// 이 파일이 쓰는 장치 핸들. 읽기 전용으로 엽니다.
    internal static SafeFileHandle? OpenForRead(int driveIndex)
    {
        try
        {
            var h = CreateFileW($@"\\.\PhysicalDrive{driveIndex}",
                GenericRead, ShareReadWrite, 0, OpenExisting,
                FileFlagNoBuffering, 0);
            // An invalid handle becomes null instead of an exception, so callers test only for
            // null.
            return h.IsInvalid ? null : h;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return null; }
    }

    internal static SurfaceScanResult Scan(int driveIndex, string model, long totalBytes,
        int budgetSeconds, CancellationToken ct, WriteBudget.Media media = WriteBudget.Media.Unknown)
    {
        // Sizes are decimal gigabytes; for example, 500107862016 bytes gives 500.1.
        var gb = totalBytes / 1e9;
        SafeFileHandle? handle = null;
        try
        {
            handle = CreateFileW($@"\\.\PhysicalDrive{driveIndex}",
                GenericRead, ShareReadWrite, 0, OpenExisting, FileFlagNoBuffering, 0);
            if (handle.IsInvalid)
                return SurfaceScan.Cannot(model, gb, "장치를 열지 못했습니다 (관리자 권한 또는 컨트롤러 제약)");

            // 시간에 비례해서 지점을 잡는다: 초당 약 40점.
            var pointCount = Math.Clamp(budgetSeconds * 40, 32, 20000);
            // With a budget of 60 seconds the clamp gives 2400 points, a budget of 0 gives the
            // floor of 32, and 600 seconds gives the ceiling of 20000.
            var offsets = SurfaceScan.OrderForBudget(SurfaceScan.PlanOffsets(totalBytes, pointCount));
            var bad = new List<long>();
            var samples = new List<(long offset, double ms)>();
            long bytesRead = 0;
            // The flag turns true once the loop reaches an offset equal to the first planned one.
            // It stays false when cancellation or a zero budget ends the loop before any read.
            long firstStall = offsets.Count > 0 ? offsets[0] : -1;
            bool sawFirstStall = false;

            // Each read asks for 4 MiB, and unbuffered reads require a sector-aligned buffer.
            var buffer = AlignedBuffer(4 * 1024 * 1024);
            var watch = Stopwatch.StartNew();

            for (int i = 0; i < offsets.Count; i++)
            {
                if (ct.IsCancellationRequested) break;
                // The budget is checked only before a read, so the last read can run past it.
                if (watch.Elapsed.TotalSeconds >= budgetSeconds) break;

                var sw = Stopwatch.StartNew();
                if (offsets[i] == firstStall) sawFirstStall = true;
                try
                {
                    int read = RandomAccess.Read(handle, buffer.Span, offsets[i]);
                    sw.Stop();
                    // A zero-length read marks the offset bad without adding a timing sample.
                    if (read <= 0) { bad.Add(offsets[i]); continue; }
                    bytesRead += read;
                    samples.Add((offsets[i], sw.Elapsed.TotalMilliseconds));
                }
                catch (IOException) { sw.Stop(); bad.Add(offsets[i]); }
                catch (UnauthorizedAccessException) { return SurfaceScan.Cannot(model, gb, "장치 읽기 권한이 없습니다"); }
            }

            // If no read was attempted, the result is a Cannot result rather than an empty clean
            // scan.
            bool started = samples.Count > 0 || bad.Count > 0;
            if (!started)
                return SurfaceScan.Cannot(model, gb, "읽기를 한 번도 수행하지 못했습니다");
            // Planned minus attempted gives the offsets skipped when the loop stopped early.
            var probed = offsets.Count;
            var sampled = samples.Count + bad.Count;
            return new SurfaceScanResult(model, bytesRead / 1e9, gb, bad,
                SurfaceScan.PickSlow(samples), null, probed, sampled, sawFirstStall, media);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
            || e is OutOfMemoryException)
        { return SurfaceScan.Cannot(model, gb, "검사하지 못했습니다 — " + e.GetType().Name); }
        finally { handle?.Dispose(); }
    }

    /// In-memory aligned buffer backed by unmanaged memory. The runtime offers no
    /// managed-memory alignment guarantee, but <b>an unbuffered read rejects a buffer that is not
    /// sector-aligned</b>.
    internal static unsafe Memory<byte> AlignedBuffer(int size)
    {
        // NativeMemory.AlignedAlloc returns memory aligned to the 4096-byte Align value.
        var p = (byte*)NativeMemory.AlignedAlloc((nuint)size, Align);
        var manager = new Unmanaged(p, size);
        return manager.Memory;
    }

    private sealed class Unmanaged : MemoryManager<byte>
    {
        private readonly unsafe byte* _p;
        private readonly int _len;
        public unsafe Unmanaged(byte* p, int len) { _p = p; _len = len; }
        public override unsafe Span<byte> GetSpan() => new(_p, _len);
        /// <summary>
        /// Native memory is not moved by the garbage collector, so pinning only returns the address
        /// at the requested index.
        /// </summary>
        public override unsafe MemoryHandle Pin(int elementIndex = 0)
            => new(_p + elementIndex);
        public override void Unpin() { }
        protected override void Dispose(bool disposing) { }
    }
}
