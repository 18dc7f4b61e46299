/*
 * Gathers kernel trace events and per-process present events from a live ETW session into a ring
 * of 6000 buckets of 10 ms each, then explains frame hitches from them. Start opens the session,
 * Wire attaches the handlers, and a background thread runs Process. Every handler and every query
 * takes _lock, so the buckets, the Drawer records and the image list are shared safely between
 * that thread and callers. Present events build each process's frame gaps. Analyze and SharesOf
 * turn each hitch into a bucket span through Span and sum the counters over it; ExplainOne also
 * compares those sums with Median baselines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace TalveLor.Core.Stutter;

/// <summary>
/// 화면에 프레임을 내는 프로그램과 커널 이벤트(DPC·하드 폴트·디스크·문맥 전환)를 10ms 칸으로 모아 끊김 원인을 가린다.
/// </summary>
public sealed class FrameWatch : IDisposable
{
    internal const double BucketMs = 10d;
    internal const int KeepSeconds = 60;
    /// <summary>
    /// Matches KeepSeconds * 1000 / BucketMs (60 * 1000 / 10 = 6000), so the ring holds exactly one
    /// minute.
    /// </summary>
    internal const int BucketCount = 6000;
    /// <summary>
    /// A program with fewer gaps than this is left out of Snapshot, and Analyze and SharesOf return
    /// empty results for it.
    /// </summary>
    internal const int MinFrames = 30;
    /// <summary>
    /// A gap is a hitch when it exceeds the median gap times this ratio; with a median of 16 ms,
    /// only gaps over 40 ms count.
    /// </summary>
    internal const double StallRatio = 2.5;
    const int PresentInfoId = 184;
    static readonly Guid DxgKrnl = new("802EC45A-1E99-4B83-9920-87C98277BA9D");

    TraceEventSession? _session;
    Thread? _pump;

    /// <summary>
    /// Slots are addressed by absolute bucket number modulo BucketCount and are cleared for reuse,
    /// never reallocated.
    /// </summary>
    readonly Bucket[] _buckets = new Bucket[BucketCount];
    readonly Dictionary<int, Drawer> _drawers = new();
    /// <summary>
    /// Capped at 4000 entries in OnImageLoad and searched linearly by Who.
    /// </summary>
    readonly List<(ulong Base, ulong Size, string File)> _images = new();
    readonly object _lock = new();
    /// <summary>
    /// _baseBucket is the absolute number of the oldest bucket still held; all three stay -1 until
    /// Index sees its first timestamp, and Median reads _firstBucket and _lastBucket.
    /// </summary>
    long _baseBucket = -1;
    long _firstBucket = -1;
    long _lastBucket = -1;
    /// <summary>
    /// Present events from this process are ignored in OnEvent.
    /// </summary>
    readonly int _selfPid = Environment.ProcessId;

    public static bool CanRun()
    {
        // A null answer or an exception both count as not elevated.
        try { return TraceEventSession.IsElevated() ?? false; }
        catch { return false; }
    }

    public bool Running { get; private set; }

    public string StartError { get; private set; } = "";

    public FrameWatch()
    {
        for (int i = 0; i < BucketCount; i++)
            _buckets[i] = new Bucket();
    }

    public bool Start()
    {
        // A second call while the pump runs does nothing.
        if (Running) return true;
        if (!CanRun())
        {
            StartError = "관리자 권한이 필요합니다.";
            return false;
        }
        try
        {
            // Clears data from an earlier run under the lock before the new session can deliver
            // events.
            lock (_lock)
            {
                foreach (var b in _buckets) b.Clear();
                _drawers.Clear();
                _baseBucket = _firstBucket = _lastBucket = -1;
            }
            // StopOnDispose makes disposing the session also stop tracing.
            _session = new TraceEventSession("TalveLorFrameWatch", TraceEventSessionOptions.Create) { StopOnDispose = true };
            _session.EnableKernelProvider(
                KernelTraceEventParser.Keywords.ImageLoad
                | KernelTraceEventParser.Keywords.ContextSwitch
                | KernelTraceEventParser.Keywords.DeferedProcedureCalls
                | KernelTraceEventParser.Keywords.DiskIO
                | KernelTraceEventParser.Keywords.DiskFileIO
                | KernelTraceEventParser.Keywords.MemoryHardFaults,
                KernelTraceEventParser.Keywords.None);
            // The handlers must be attached before Process starts on the pump thread, or events
            // would pass unhandled.
            Wire(_session);
            // OnEvent keeps only events from this provider whose id is PresentInfoId.
            _session.EnableProvider(DxgKrnl, TraceEventLevel.Informational, 0x4000000008000001UL);
            // Set before the thread starts; the pump's finally clears it when Process returns or
            // throws.
            Running = true;
            var src = _session.Source;
            _pump = new Thread(() =>
            {
                // Process blocks until the session stops; a failure here is reported through
                // StartError, not thrown to the caller.
                try { src.Process(); }
                catch (Exception ex) { StartError = ex.Message; }
                finally { Running = false; }
            })
            { IsBackground = true, Name = "TalveLor.FrameWatch" };
            _pump.Start();
            return true;
        }
        catch (Exception ex)
        {
            StartError = ex.Message;
            // Releases a half-built session so a later Start can create it again.
            try { _session?.Dispose(); } catch { }
            _session = null;
            Running = false;
            return false;
        }
    }

    void Wire(TraceEventSession s)
    {
        s.Source.Kernel.ImageLoadGroup += OnImageLoad;
        s.Source.Kernel.PerfInfoDPC += OnDpc;
        s.Source.Kernel.MemoryHardFault += OnHardFault;
        s.Source.Kernel.DiskIORead += OnDiskIO;
        s.Source.Kernel.DiskIOWrite += OnDiskIO;
        s.Source.Kernel.ThreadCSwitch += OnContextSwitch;
        s.Source.Dynamic.All += OnEvent;
    }

    void Disk(double at, double totalMs, double serviceMs, string file)
    {
        // Total elapsed time is preferred; when it is zero or less the service time stands in,
        // e.g. total 0 and service 3 gives 3 ms.
        double len = totalMs > 0 ? totalMs : serviceMs;
        lock (_lock)
        {
            var b = At(at);
            if (b is null) return;
            b.StorageMs += len;
            b.StorageServiceMs += serviceMs;
            if (len > b.StorageTopLen)
            {
                b.StorageTopLen = len;
                // Only the file name is kept, for the bucket's longest request.
                b.StorageTopFile = string.IsNullOrEmpty(file) ? "" : Path.GetFileName(file);
            }
        }
    }

    /// <summary>최근 60초보다 오래된 프레임을 버린다.</summary>
    internal static void Trim(Drawer d, double nowMs)
    {
        // With nowMs at 70000, frames before 10000 ms are dropped.
        double cutoff = nowMs - KeepSeconds * 1000d;
        int n = 0;
        while (n < d.Times.Count && d.Times[n] < cutoff) n++;
        if (n > 0)
        {
            d.Times.RemoveRange(0, n);
            // OnEvent appends to Gaps and Times in pairs, so both lose the same leading entries.
            d.Gaps.RemoveRange(0, Math.Min(n, d.Gaps.Count));
        }
    }

    /// <summary>
    /// Maps a timestamp to a ring slot and slides the window forward when the time is newer than
    /// it, or returns -1 when the time is negative or older than the window.
    /// </summary>
    int Index(double ms)
    {
        if (ms < 0) return -1;
        long abs = (long)(ms / BucketMs);
        if (_baseBucket < 0) _baseBucket = abs;
        if (abs >= _baseBucket + BucketCount)
        {
            // With _baseBucket 100 and abs 6105, advance is 6105 - 6100 + 1 = 6; six slots are
            // cleared and the base becomes 106.
            long advance = abs - (_baseBucket + BucketCount) + 1;
            if (advance >= BucketCount)
            {
                // A jump of a full ring or more leaves nothing valid, so every slot is cleared.
                for (int i = 0; i < BucketCount; i++) ClearSlot(i);
                _baseBucket = abs - BucketCount + 1;
            }
            else
            {
                for (long i = 0; i < advance; i++)
                    ClearSlot((int)((_baseBucket + i) % BucketCount));
                _baseBucket += advance;
            }
        }
        if (abs < _baseBucket) return -1;
        if (_firstBucket < 0) _firstBucket = abs;
        // Keeps the first recorded bucket inside the window after it slides.
        if (_firstBucket < _baseBucket) _firstBucket = _baseBucket;
        if (abs > _lastBucket) _lastBucket = abs;
        return (int)(abs % BucketCount);
    }

    /// <summary>
    /// Also zeroes each drawer's switch count for the slot, so a reused slot starts empty
    /// everywhere.
    /// </summary>
    void ClearSlot(int index)
    {
        _buckets[index].Clear();
        foreach (var d in _drawers.Values) d.CsPerBucket[index] = 0;
    }

    Bucket? At(double ms)
    {
        int i = Index(ms);
        return i >= 0 ? _buckets[i] : null;
    }

    /// <summary>
    /// Returns the file name of the first loaded image whose range holds the address, or an empty
    /// string.
    /// </summary>
    string Who(ulong addr)
    {
        foreach (var img in _images)
            if (addr >= img.Base && addr < img.Base + img.Size)
                return Path.GetFileName(img.File);
        return "";
    }

    public IReadOnlyList<DrawingProgram> Snapshot()
    {
        lock (_lock)
        {
            var list = new List<DrawingProgram>();
            foreach (var (pid, d) in _drawers)
            {
                if (d.Gaps.Count < MinFrames) continue;
                var sorted = d.Gaps.ToList();
                sorted.Sort();
                // For an even count this takes the upper middle value, e.g. sorted[15] of 30 gaps.
                double median = sorted[sorted.Count / 2];
                double total = d.Gaps.Sum();
                // Sixty gaps summing to 1000 ms give 60 fps.
                double fps = total > 0 ? 1000d * d.Gaps.Count / total : 0;
                int hitches = d.Gaps.Count(g => g > median * StallRatio);
                var (label, kind) = ProgramCatalog.Describe(pid, d.Exe);
                list.Add(new DrawingProgram(pid, d.Exe, label, kind, d.Gaps.Count, fps, median, hitches));
            }
            // Programs with the most frames come first.
            list.Sort((a, b) => b.Frames.CompareTo(a.Frames));
            return list;
        }
    }

    public StutterVerdict Analyze(int pid)
    {
        lock (_lock)
        {
            if (!_drawers.TryGetValue(pid, out var d) || d.Gaps.Count < MinFrames)
                return new StutterVerdict(0, 0, Cause.Unknown, "", DiskVerdict.Unknown);

            var sorted = d.Gaps.ToList();
            sorted.Sort();
            double median = sorted[sorted.Count / 2];

            var hitches = new List<Hitch>();
            // Bounded by both lists, pairing each gap with the time of the present that ended it.
            for (int i = 0; i < d.Gaps.Count && i < d.Times.Count; i++)
                if (d.Gaps[i] > median * StallRatio)
                    hitches.Add(new Hitch(pid, d.Exe, d.Times[i], d.Gaps[i]));

            if (hitches.Count == 0)
                return new StutterVerdict(d.Gaps.Count, 0, Cause.Unknown, "", DiskVerdict.Unknown);

            var votes = new List<IReadOnlyList<CauseVote>>();
            foreach (var h in hitches)
                votes.Add(ExplainOne(h, d));

            var (cause, detail) = StutterExplain.Decide(votes);
            var disk = DiskVerdict.Unknown;
            // Only a storage verdict looks at disk wait, summing total and service time over every
            // hitch span.
            if (cause == Cause.Storage)
            {
                double total = 0, service = 0;
                foreach (var h in hitches)
                {
                    // A hitch span runs from the previous present (AtMs - LenMs) to the present
                    // that ended the gap.
                    var (from, to) = Span(h.AtMs - h.LenMs, h.AtMs);
                    if (from < 0) continue;
                    for (int s = from; s <= to; s++)
                    {
                        var b = _buckets[s % BucketCount];
                        total += b.StorageMs;
                        service += b.StorageServiceMs;
                    }
                }
                disk = DiskWaitRule.Judge(new DiskWait(total, service), 0);
            }
            return new StutterVerdict(d.Gaps.Count, hitches.Count, cause, detail, disk);
        }
    }

    /// <summary>끊긴 프레임마다 드라이버·메모리·저장장치가 차지한 시간 비율의 평균과 표본 수.</summary>
    internal (double Driver, double Memory, double Storage, int Count) SharesOf(int pid)
    {
        lock (_lock)
        {
            if (!_drawers.TryGetValue(pid, out var d) || d.Gaps.Count < MinFrames)
                return (0, 0, 0, 0);

            var sorted = d.Gaps.ToList();
            sorted.Sort();
            double median = sorted[sorted.Count / 2];

            double driver = 0, memory = 0, storage = 0;
            int count = 0;
            for (int i = 0; i < d.Gaps.Count && i < d.Times.Count; i++)
            {
                if (d.Gaps[i] <= median * StallRatio) continue;
                double gap = d.Gaps[i];
                var (from, to) = Span(d.Times[i] - gap, d.Times[i]);
                // Hitches whose span has left the ring are skipped and not counted.
                if (from < 0 || gap <= 0) continue;
                double dr = 0, mem = 0, st = 0;
                for (int s = from; s <= to; s++)
                {
                    var b = _buckets[s % BucketCount];
                    dr += b.DriverMs;
                    mem += b.MemoryMs;
                    st += b.StorageMs;
                }
                // A 50 ms gap whose buckets hold 20 ms of DPC time adds 0.4; whole buckets at both
                // ends are summed, so a share can exceed 1.
                driver += dr / gap;
                memory += mem / gap;
                storage += st / gap;
                count++;
            }
            // Averages over the hitches that had bucket data, not over all hitches.
            return count == 0 ? (0, 0, 0, 0) : (driver / count, memory / count, storage / count, count);
        }
    }

    /// <summary>
    /// Sums the counters over one hitch span and turns each category into a single event at the
    /// hitch time, with same-width medians as the baseline.
    /// </summary>
    IReadOnlyList<CauseVote> ExplainOne(Hitch h, Drawer d)
    {
        var (from, to) = Span(h.AtMs - h.LenMs, h.AtMs);
        if (from < 0) return Array.Empty<CauseVote>();

        double driver = 0, memory = 0, storage = 0;
        double driverTop = 0, storageTop = 0;
        ulong routine = 0;
        string topFile = "";
        int others = 0;
        for (int s = from; s <= to; s++)
        {
            int slot = s % BucketCount;
            var b = _buckets[slot];
            driver += b.DriverMs;
            memory += b.MemoryMs;
            storage += b.StorageMs;
            if (b.DriverTopLen > driverTop)
            {
                driverTop = b.DriverTopLen;
                routine = b.DriverTopRoutine;
            }
            if (b.StorageTopLen > storageTop)
            {
                storageTop = b.StorageTopLen;
                topFile = b.StorageTopFile;
            }
            // Counts switches to threads of other processes in the slot, taken as all switches
            // minus this drawer's, floored at 0.
            others += Math.Max(0, b.CsAll - d.CsPerBucket[slot]);
        }

        // The baselines use windows of this same width, so span sums and medians compare directly.
        int width = to - from + 1;
        var baseline = new Baseline(
            Median(b => b.DriverMs, width),
            Median(b => b.MemoryMs, width),
            Median(b => b.StorageMs, width),
            Median(b => b.CsAll, width));

        // Who resolves the routine address of the longest DPC seen in the span.
        var dpcs = driver > 0 ? new[] { new DpcEvt(h.AtMs, driver, Who(routine)) } : Array.Empty<DpcEvt>();
        var faults = memory > 0 ? new[] { new FaultEvt(h.AtMs, memory) } : Array.Empty<FaultEvt>();
        var disks = storage > 0 ? new[] { new DiskEvt(h.AtMs, storage, topFile) } : Array.Empty<DiskEvt>();
        // Caps the synthetic switch events at 4096.
        int switches = Math.Min(others, 4096);
        var cs = new List<CsEvt>(switches);
        for (int i = 0; i < switches; i++)
            cs.Add(new CsEvt(h.AtMs, "", h.Proc));

        return StutterExplain.Explain(h, dpcs, cs, faults, disks, baseline);
    }

    /// <summary>기록된 구간을 width 칸씩 잘라 합한 값의 중앙값.</summary>
    double Median(Func<Bucket, double> pick, int width)
    {
        // Nothing is recorded yet, or the width is not positive.
        if (width <= 0 || _firstBucket < 0 || _lastBucket < 0) return 0;
        long first = Math.Max(_firstBucket, _baseBucket);
        long last = _lastBucket;
        // At least one full window must fit; with buckets 0 to 99 and width 5, twenty window sums
        // are taken.
        if (last - first + 1 < width) return 0;

        var sums = new List<double>();
        for (long start = first; start + width - 1 <= last; start += width)
        {
            double sum = 0;
            for (long i = start; i < start + width; i++)
                sum += pick(_buckets[(int)(i % BucketCount)]);
            sums.Add(sum);
        }
        if (sums.Count == 0) return 0;
        sums.Sort();
        return sums[sums.Count / 2];
    }

    (int From, int To) Span(double fromMs, double toMs)
    {
        int from = Index(fromMs);
        int to = Index(toMs);
        if (from < 0 || to < 0) return (-1, -1);
        // Handles ring wrap: from 5998 to 2 becomes 5998 to 6002, reading slots 5998, 5999, 0, 1,
        // 2.
        if (to < from) to += BucketCount;
        return (from, to);
    }

    public void Stop()
    {
        // Errors from stopping are ignored so Dispose can still go on.
        try { _session?.Stop(false); } catch { }
        Running = false;
    }

    public void Dispose()
    {
        Stop();
        try { _session?.Dispose(); } catch { }
        _session = null;
    }

    void OnImageLoad(ImageLoadTraceData e)
    {
        lock (_lock)
        {
            if (_images.Count < 4000)
                _images.Add((e.ImageBase, (ulong)e.ImageSize, e.FileName ?? ""));
        }
    }

    void OnDpc(DPCTraceData e)
    {
        lock (_lock)
        {
            var b = At(e.TimeStampRelativeMSec);
            if (b is null) return;
            b.DriverMs += e.ElapsedTimeMSec;
            if (e.ElapsedTimeMSec > b.DriverTopLen)
            {
                b.DriverTopLen = e.ElapsedTimeMSec;
                b.DriverTopRoutine = e.Routine;
            }
        }
    }

    void OnHardFault(MemoryHardFaultTraceData e)
    {
        lock (_lock)
        {
            var b = At(e.TimeStampRelativeMSec);
            if (b is null) return;
            // Page-file faults count as memory stalls; faults on any other file count as storage
            // time.
            if (MemoryStallRule.IsPageFile(e.FileName))
            {
                b.MemoryMs += e.ElapsedTimeMSec;
                return;
            }
            b.StorageMs += e.ElapsedTimeMSec;
        }
    }

    void OnDiskIO(DiskIOTraceData e)
        => Disk(e.TimeStampRelativeMSec, e.ElapsedTimeMSec, e.DiskServiceTimeMSec, e.FileName);

    void OnContextSwitch(CSwitchTraceData e)
    {
        lock (_lock)
        {
            int slot = Index(e.TimeStampRelativeMSec);
            if (slot < 0) return;
            _buckets[slot].CsAll++;
            // Per-slot counts are kept only for processes already tracked as drawers.
            if (_drawers.TryGetValue(e.NewProcessID, out var d))
                d.CsPerBucket[slot]++;
        }
    }

    void OnEvent(TraceEvent e)
    {
        // Filtered before taking the lock, since the dynamic handler sees every event that has no
        // kernel handler.
        if (e.ProviderGuid != DxgKrnl || (int)e.ID != PresentInfoId) return;
        int pid = e.ProcessID;
        if (pid == _selfPid || pid <= 0) return;
        lock (_lock)
        {
            double at = e.TimeStampRelativeMSec;
            // Also slides the window; presents older than it are dropped.
            if (At(at) is null) return;
            if (!_drawers.TryGetValue(pid, out var d))
            {
                // No more than 64 programs are tracked; later ones are ignored.
                if (_drawers.Count >= 64) return;
                d = new Drawer { Exe = e.ProcessName ?? "" };
                _drawers[pid] = d;
            }
            if (d.Exe.Length == 0) d.Exe = e.ProcessName ?? "";
            // The first present only sets LastPresentMs; from then on, presents at 100 and 116 ms
            // record a 16 ms gap at 116.
            if (d.LastPresentMs >= 0)
            {
                d.Gaps.Add(at - d.LastPresentMs);
                d.Times.Add(at);
                Trim(d, at);
            }
            d.LastPresentMs = at;
        }
    }

    /// <summary>
    /// Totals for one 10 ms slot; the Top fields hold the single longest DPC and the single longest
    /// disk request in it.
    /// </summary>
    internal sealed class Bucket
    {
        public double DriverMs;
        public double DriverTopLen;
        public ulong DriverTopRoutine;
        public double MemoryMs;
        public double StorageMs;
        public double StorageServiceMs;
        public double StorageTopLen;
        public int CsAll;
        public string StorageTopFile = "";

        public void Clear()
        {
            DriverMs = DriverTopLen = MemoryMs = StorageMs = StorageServiceMs = StorageTopLen = 0;
            DriverTopRoutine = 0;
            StorageTopFile = "";
            CsAll = 0;
        }
    }

    internal sealed class Drawer
    {
        public string Exe = "";
        public double LastPresentMs = -1;
        public readonly List<double> Times = new();
        public readonly List<double> Gaps = new();
        /// <summary>
        /// Indexed by the same slot numbers as _buckets and zeroed with them in ClearSlot.
        /// </summary>
        public readonly int[] CsPerBucket = new int[BucketCount];
    }
}

/// <summary>
/// One row per program in Snapshot, with frame count, fps, median gap and hitch count.
/// </summary>
public sealed record DrawingProgram(int Pid, string Exe, string Label, ProgramKind Kind, int Frames, double Fps, double MedianMs, int Hitches);
