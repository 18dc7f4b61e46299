using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace TalveLor.Core.Storage;

/// <summary>동시 부하의 결과. 시도하지 않았다(<c>Ran</c> = false)를 "부하 없음"으로 숨기지 않습니다.</summary>
public sealed record ChipsetLoadResult(int Drives, double TotalMbps, double Seconds, string? Note = null)
{
    /// <summary>
    /// A result only counts as a run when drives were loaded and no note explains a refusal, so a
    /// zero total is never mistaken for "no load".
    /// </summary>
    public bool Ran => Drives > 0 && Note is null;
}

/// <summary>
/// 모든 저장장치에 <b>동시에</b> 읽기 부하를 걸어 칩셋 경로(DMI)의 한계를 건드립니다.
///
/// <para>
/// 하나씩 재면 각 드라이브는 빠릅니다. 동시에 걸었을 때 합계가 뛰지 않으면,
/// 그 병목은 드라이브들이 함께 쓰는 경로에 있습니다.
/// <b>하나씩만 재는 도구는 이 결함을 보여 줄 수 없습니다.</b>
/// </para>
/// </summary>
public static class ChipsetLoad
{
    const int BlockBytes = 4 << 20;

    public static ChipsetLoadResult Run(IReadOnlyList<(int Index, string Path, long SizeBytes)> drives,
        TimeSpan duration, Action<double>? onProgress, System.Threading.CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            return new(0, 0, 0, "윈도우에서만 할 수 있습니다");

        // 파일이 아닌 저장장치에 직접 읽기 부하를 겁니다.
        // 쓰는 부하는 걸지 않습니다.
        var eligible = drives.Where(d => d.SizeBytes > 64L << 20).ToList();
        // With a single drive, the shared path cannot be told apart from that drive's own limit.
        if (eligible.Count < 2)
            return new(0, 0, 0, "저장장치가 2개 미만이라 동시 부하 조건을 만들 수 없습니다");

        var sw = Stopwatch.StartNew();
        var readBytes = new long[eligible.Count];
        var threads = new Thread[eligible.Count];
        var failures = new Exception?[eligible.Count];
        for (int t = 0; t < eligible.Count; t++)
        {
            int idx = t; var d = eligible[t];
            threads[t] = new Thread(() =>
            {
                // Each thread writes only its own slot, so the arrays need no lock. A cancellation
                // ends a stream quietly, while other errors are kept per drive.
                try { readBytes[idx] = ReadLoop(d.Index, d.SizeBytes, duration, sw, ct); }
                catch (OperationCanceledException) { }
                catch (Exception ex) { failures[idx] = ex; }
            }) { IsBackground = true, Priority = ThreadPriority.Normal };
        }
        foreach (var th in threads) th.Start();

        while (threads.Any(t => t.IsAlive))
        {
            Thread.Sleep(500);
            if (onProgress is not null)
            {
                // The progress figure is the running total throughput; reading the array while
                // threads write it gives an approximate value that is good enough for display.
                double mbps = readBytes.Sum() / 1024.0 / 1024.0 / Math.Max(0.001, sw.Elapsed.TotalSeconds);
                onProgress(mbps);
            }
        }
        foreach (var th in threads) th.Join();
        sw.Stop();

        // The run fails only when every drive failed. A partial failure still reports, but the
        // drive count includes the drives that failed.
        if (failures.All(f => f is not null))
            return new(0, 0, sw.Elapsed.TotalSeconds, "저장장치를 열지 못했습니다");

        double totalMb = readBytes.Sum() / 1024.0 / 1024.0;
        double seconds = Math.Max(0.001, sw.Elapsed.TotalSeconds);
        return new ChipsetLoadResult(eligible.Count, totalMb / seconds, sw.Elapsed.TotalSeconds);
    }

    // 쓰기가 아니라 읽기입니다 — 어떤 드라이브의 데이터도 잃지 않습니다.
    static long ReadLoop(int driveIndex, long totalBytes, TimeSpan duration, Stopwatch sw, System.Threading.CancellationToken ct)
    {
        using var handle = RawIo.OpenForRead(driveIndex);
        if (handle is null || handle.IsInvalid) throw new IOException("저장장치를 열지 못했습니다");
        var buf = RawIo.AlignedBuffer(BlockBytes);
        long read = 0;

        // 드라이브를 넘지 않는 오프셋에서 읽습니다 — 끝에 닿으면 0에서 다시 시작합니다.
        long upper = Math.Max(BlockBytes, totalBytes - BlockBytes);
        // 4096 에 정렬합니다 — 512 로 맞추면 4Kn(NVMe 의 사실상 표준 LBA)에서 ERROR_INVALID_PARAMETER 가 납니다.
        long step = Math.Max(BlockBytes, (upper / 512) & ~4095L);
        if (step <= 0) step = BlockBytes;
        long offset = 0;

        while (sw.Elapsed < duration)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                int n = RandomAccess.Read(handle, buf.Span, offset);
                if (n > 0) read += n;
            }
            catch (IOException) { /* 이 블록만 놓친다 — 나머지 스트림은 계속한다. */ }
            // Offsets wrap to zero, so reads continue until the shared stopwatch passes the
            // duration.
            offset += step;
            if (offset >= upper) offset = 0;
        }
        return read;
    }
}
