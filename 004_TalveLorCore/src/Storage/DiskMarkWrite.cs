using System.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace TalveLor.Core.Storage;

/// <summary>
/// 디스크 측정의 쓰기 쪽 — 드라이브 안 임시 파일 하나에 캐시를 거치지 않고(무버퍼·즉시 기록) 줄마다 모양대로
/// 써서 MB/s 를 잰다. 파일은 닫힐 때 지워진다. 쓰기 판정(<see cref="DiskMark.MayWrite"/>)을 거친 뒤에만 부른다.
/// </summary>
public static class DiskMarkWrite
{
    // FILE_FLAG_NO_BUFFERING: .NET passes it through to CreateFile on Windows.
    private const FileOptions NoBuffering = (FileOptions)0x20000000;
    private const int Align = 4096;

    /// <summary>
    /// <paramref name="root"/> 드라이브에 <paramref name="sizeMb"/> MiB 짜리 파일을 한 번 끝까지 써 두고, 줄마다
    /// 그 안에서 <paramref name="secondsPerTest"/> 초 또는 파일 크기만큼 쓴다. 읽기 칸은 비운다.
    /// </summary>
    public static IReadOnlyList<DiskMarkRow> Run(string root, IReadOnlyList<DiskMarkTest> plan, long sizeMb,
        double secondsPerTest, CancellationToken ct = default)
    {
        // Unbuffered, write-through I/O is the Windows file system's; elsewhere the page cache would
        // be measured instead of the drive.
        if (!OperatingSystem.IsWindows()) return Blank(plan, "캐시를 거치지 않는 쓰기는 Windows 에서만 잽니다");
        string path = Path.Combine(root, $"talvelor-mark-{Guid.NewGuid():N}.tmp");
        var rows = new List<DiskMarkRow>(plan.Count);
        try
        {
            using var h = File.OpenHandle(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                NoBuffering | FileOptions.WriteThrough | FileOptions.Asynchronous | FileOptions.DeleteOnClose);
            long size = Math.Max(1, sizeMb) << 20;
            // Written end to end first, so no timed write lands past the written part and makes the
            // file system zero-fill the gap inside the measurement.
            Write(h, size, new DiskMarkTest("", "", 1 << 20, 1, false), double.MaxValue, ct);
            foreach (var test in plan)
            {
                ct.ThrowIfCancellationRequested();
                var mbps = Write(h, size, test, secondsPerTest, ct);
                rows.Add(new DiskMarkRow(test, null, mbps, mbps is null ? "이 줄은 쓰기를 재지 못했습니다" : ""));
            }
            return rows;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Rows already measured stand; the rest get no row, as in the read side.
            return rows.Count > 0 ? rows : Blank(plan, "쓰기를 재지 못했습니다 — " + ex.GetType().Name);
        }
        finally
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>한 줄의 모양대로 쓴다 — 큐 깊이만큼 겹쳐 던지고 다 끝나기를 기다리기를, 시간이나 파일 크기가 찰 때까지.</summary>
    private static double? Write(SafeFileHandle h, long size, DiskMarkTest t, double seconds, CancellationToken ct)
    {
        int b = t.BlockBytes, qd = Math.Max(1, t.QueueDepth);
        // Room for one whole batch at the end, so no write runs past the file.
        long span = size - (long)b * qd;
        if (span < 0) return null;
        var buf = StorageBench.Aligned(b);
        WriteBench.FillIncompressible(buf.Span);
        var rng = new Random(20260817);
        var inflight = new ValueTask[qd];
        long bytes = 0, off = 0;
        var sw = Stopwatch.StartNew();
        while (!ct.IsCancellationRequested && bytes < size && sw.Elapsed.TotalSeconds < seconds)
        {
            for (int i = 0; i < qd; i++)
                inflight[i] = RandomAccess.WriteAsync(h, buf, t.Random ? rng.NextInt64(span / Align + 1) * Align
                                                                       : off + (long)i * b, ct);
            foreach (var w in inflight) w.AsTask().GetAwaiter().GetResult();
            bytes += (long)b * qd;
            // Sequential batches wrap to the start rather than writing past the file.
            if (!t.Random && (off += (long)b * qd) > span) off = 0;
        }
        return DiskMark.Mbps(bytes, sw.Elapsed);
    }

    private static IReadOnlyList<DiskMarkRow> Blank(IReadOnlyList<DiskMarkTest> plan, string why)
        => plan.Select(t => new DiskMarkRow(t, null, null, why)).ToList();
}
