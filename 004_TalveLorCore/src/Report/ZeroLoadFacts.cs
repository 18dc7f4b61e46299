/*
 * Gathers, without putting load on the machine, PCIe links, per-drive self-test, error-log,
 * controller and SMART data, an optional surface scan, a read benchmark and a write benchmark,
 * crash history, peripherals, a power budget and storage changes, and returns them as a copy of
 * the report. Most probes go through Read: a cancellation is rethrown, and any other failure
 * becomes a fallback value, so one broken probe leaves a "cannot" entry instead of ending the run.
 * Fill walks the drives in order and drains one shared read-time budget as it goes. The write path
 * chooses a target with PickWriteTarget, which uses MostConservative, finds its SMART record with
 * MatchLife, asks WriteBudget.Judge for permission and then runs WriteBench.
 */
using TalveLor.Core.Bench;
using TalveLor.Core.Storage;
using System.Linq;
using TalveLor.Core.Gpu;

namespace TalveLor.Core.Report;

/// <summary>
/// 부하 없이 조회할 수 있는 정보 — 저장장치·PCIe·메모리·주변장치·전원 — 을 처방 근거로 채운다.
/// </summary>
public static class ZeroLoadFacts
{
    /// <param name="step">지금 무엇을 조회하는지. 보고서를 만드는 쪽이 화면에 보여 준다.</param>
    /// <param name="before">
    /// 같은 드라이브를 예전에 읽어 놓은 기록. 있을 때만 바뀐 점을 판정한다.
    /// </param>
    public static ReportData Fill(
        ReportData d, bool measureStorage = true, bool allowWrite = false,
        CancellationToken ct = default, StorageBaseline? before = null,
        bool deepWrite = false, Action<string>? step = null,
        IReadOnlyList<SensorReading>? sensors = null)
    {
        // Any exception from the progress callback is swallowed except OutOfMemoryException, so a
        // failing display can't stop the collection.
        void Step(string what) { try { step?.Invoke(what); } catch (Exception ex) when (ex is not OutOfMemoryException) { } }
Step("PCIe 연결 폭 조회");
// If the probe fails, links is empty, and that same array later feeds PcieVerdict and PcieSlotMap.
var links = Read(() => PcieLinkProbe.Read(), Array.Empty<PcieLink>());
        var sys = d.System;
        var primaryGpu = sys.PrimaryGpu?.Name;

        var speeds = new List<StorageSpeed>();
        var selfTests = new List<DiskSelfTest>();
        var errorLogs = new List<DiskErrorLog>();
        var controllers = new List<(int, string, NvmeController)>();
        var ataHealths = new List<(string, AtaHealth)>();
        var surface = new List<SurfaceScanResult>();

        // 드라이브가 늘수록 각각의 몫이 줄어든다.
        int driveCount = Math.Max(1, sys.Storage.Count);
        // Math.Max keeps the divisor at 1 or more when no drives are listed. For example, if the
        // grade allowed 60 seconds and there were 3 drives, each surface scan would get 20
        // seconds.
        double scanBudget = TalveLor.Core.Storage.SurfaceScan.BudgetSecondsFor(d.Grade.Grade) / driveCount;
        double benchEach = TalveLor.Core.Storage.StorageBench.SecondsPerDrive(d.Grade.Grade, driveCount);
        // benchEach caps a single drive, while benchLeft is the pool that every later drive draws
        // down.
        double benchLeft = TalveLor.Core.Storage.StorageBench.BudgetSecondsFor(d.Grade.Grade);

        foreach (var disk in sys.Storage)
        {
            Step($"{disk.Model} — 드라이브 번호 조회");
            // A null index means the drive couldn't be matched to a Windows disk number. The
            // records below then store -1 in its place.
            int? idx = Read(() => TalveLor.Core.Storage.SmartLifeProbe.DriveIndexOf(disk), (int?)null);

            Step($"{disk.Model} — 자체진단 기록 조회");
            var st = Read(() => TalveLor.Core.Storage.SmartLifeProbe.ReadSelfTest(disk),
                         TalveLor.Core.Storage.SelfTestLog.Cannot("자체진단 기록을 조회하지 못했습니다"));
            selfTests.Add(new DiskSelfTest(idx ?? -1, disk.Model, st));

            Step($"{disk.Model} — 오류 기록 조회");
            var el = Read(() => TalveLor.Core.Storage.SmartLifeProbe.ReadErrorLog(disk),
                          TalveLor.Core.Storage.NvmeErrorLog.Cannot("오류 기록을 조회하지 못했습니다"));
            errorLogs.Add(new DiskErrorLog(idx ?? -1, disk.Model, el));

            var c = Read(() => TalveLor.Core.Storage.SmartLifeProbe.ReadController(disk),
                         NvmeController.Cannot("컨트롤러 정보를 조회하지 못했습니다"));
            controllers.Add((idx ?? -1, disk.Model, c));

            // NVMe는 읽지 못했을 때도 이미 설명이 나온다.
            // SATA·USB·RAID 뒤면 진단 자체가 불가능하니 그대로 둔다.
            var ata = Read(() => TalveLor.Core.Storage.SmartLifeProbe.ReadAtaHealth(disk),
                           TalveLor.Core.Storage.AtaHealth.Cannot("SMART 속성을 조회하지 못했습니다"));
            // The match on "NVMe" is case-sensitive and is made against the failure text.
            if (ata.Ok || !ata.Unreadable.Contains("NVMe"))
                ataHealths.Add((disk.Model, ata));

            // Self-test, error-log, controller and ATA entries are already recorded at this point;
            // an unmatched drive skips only the scan and the speed measurement.
            if (idx is null)
            {
                // 드라이브 번호를 확정하지 못하면 어느 장치인지 알 수 없으니
                // 측정하지 않고 보고서에 못 측정했다는 사실만 남긴다.
                speeds.Add(new StorageSpeed(-1, disk.Model, null, null, null,
                    "이 디스크는 윈도우 목록과 대조되지 않아 측정하지 못했습니다"));
                continue;
            }

            // A budget under half a second rounds to 0 and skips the scan.
            int scanSec = (int)Math.Round(scanBudget);
            if (scanSec > 0 && measureStorage && !ct.IsCancellationRequested)
            {
                Step($"{disk.Model} — 전 영역 읽기 {scanSec}초");
                // 이 드라이브의 매체를 넘긴다.
                surface.Add(Read(() => TalveLor.Core.Storage.SurfaceScan.Run(
                    idx.Value, disk.Model, (long)disk.SizeBytes, scanSec, ct, WriteBudget.MediaOf(disk)),
                    TalveLor.Core.Storage.SurfaceScan.Cannot(disk.Model, disk.SizeBytes / 1e9,
                        "전 영역 읽기 검사를 하지 못했습니다")));
            }

            // Each exit below adds exactly one StorageSpeed, so speeds always holds one entry per
            // drive in sys.Storage order.
            if (!measureStorage)
            {
                speeds.Add(new StorageSpeed(idx.Value, disk.Model, null, null, null,
                    "이 등급에서는 읽기 속도를 측정하지 않습니다"));
                continue;
            }
            if (ct.IsCancellationRequested)
            {
                speeds.Add(new StorageSpeed(idx.Value, disk.Model, null, null, null,
                    "검사가 중단되어 읽기 속도를 측정하지 못했습니다"));
                continue;
            }
            // 남은 측정 시간이 2초보다 짧으면 이 드라이브의 읽기 속도는 재지 않는다.
            if (benchLeft < 2.0)
            {
                speeds.Add(new StorageSpeed(idx.Value, disk.Model, null, null, null,
                    $"드라이브가 {driveCount}개라 이 등급의 측정 시간이 모자라 " +
                    "읽기 속도를 재지 못했습니다"));
                continue;
            }
            // With benchEach 10 and benchLeft 25, the first drive takes 10 (15 left), the second
            // 10 (5 left) and the third 5 (0 left). A fourth drive would then get the "time ran
            // short" entry.
            double thisBench = Math.Min(benchEach, benchLeft);
            benchLeft -= thisBench;
            Step($"{disk.Model} — 읽기 속도 {thisBench:0}초");
            var speed = Read(
                () => TalveLor.Core.Storage.StorageBench.Measure(idx.Value, disk.Model,
                                                                thisBench, ct),
                new StorageSpeed(idx.Value, disk.Model, null, null, null, "측정하지 못했습니다"));
            // 예외 없이 돌았어도 보고서를 받기 직전 다시 확인한다.
            if (ct.IsCancellationRequested)
                speed = new StorageSpeed(idx.Value, disk.Model, null, null, null,
                    "측정 중 중단되어 값을 쓰지 않았습니다");
            speeds.Add(speed);
        }

        WriteSpeed? write = null;
        // Otherwise write stays null, and the report gets WriteSpeed = null.
        if (allowWrite && !ct.IsCancellationRequested)
        {
            Step("쓰기 속도 측정");
            write = MeasureWrite(d, sys, ct, deepWrite);
        }

        Step("지난 종료 기록 조회");
        // On failure the history is an empty event list with no oldest timestamp.
        var history = Read(() => TalveLor.Core.Safety.CrashHistory.Read(),
                           (Array.Empty<CrashEvent>(), (DateTime?)null));

        Step("그래픽카드 기능 조회");
        // The with expression copies d and replaces only the listed properties. SataLinks probes
        // every controller entry, including those with index -1, and keeps results that aren't
        // Unknown. PowerItems receives the NVMe maximum power only from controllers read
        // successfully with a positive value. The HDD count is a case-insensitive substring match
        // on MediaType, with null treated as "". PcieVerdict, MemoryTheory, MemorySpdFacts and
        // PowerBudgetBuilder aren't wrapped in Read, so their exceptions propagate.
        var withFacts = d with
        {
            GpuCaps = Read(() => TalveLor.Core.Gpu.GpuCapabilityProbe.Read(),
                           Array.Empty<TalveLor.Core.Gpu.GpuCapabilities>()),

            PcieFindings = PcieVerdict.Judge(links, primaryGpu),
            PcieSpeed = PcieVerdict.JudgeSpeed(links, primaryGpu),
            MemoryFindings = MemoryTheory.Judge(sys.Memory),
            MemorySpds = MemorySpdFacts.Read(sensors),

            StorageSpeeds = speeds, SelfTests = selfTests, ErrorLogs = errorLogs,
            Controllers = controllers, AtaHealths = ataHealths,
            SurfaceScans = surface,
            Networks = Read(() => Peripherals.Networks(), Array.Empty<NetworkPort>()),
            Displays = Read(() => Peripherals.Displays(), Array.Empty<DisplayInfo>()),
            UsbControllers = Read(() => Peripherals.UsbControllers(), Array.Empty<UsbController>()),
            AudioDevices = Read(() => Peripherals.AudioDevices(), Array.Empty<AudioDevice>()),
            AudioOut = Read(() => AudioEndpointScan.Read(), AudioEndpointScan.Unreadable()),

            PcieSlots = Read(() => PcieSlotMap.Resolve(
                    links, SmbiosSlots.Read(), DeviceLocation.For),
                new Dictionary<string, SmbiosSlot>()),

            UsbLinks = Read(() => UsbLinkProbe.Read(), Array.Empty<UsbHubScan>()),
            Wireless = Read(() => Peripherals.Wireless(), Array.Empty<WirelessDevice>()),
            Crashes = history.Events, CrashOldestSeen = history.OldestSeen,

            FaultyDevices = d.FaultyDevices,

            MonitorEdids = Read(() => MonitorInfo.Read(), Array.Empty<MonitorEdid>()),
            Tpm = Read(() => TpmInfo.Read(), TpmState.Unreadable("조회에 실패했습니다")),
            SataLinks = Read(() => controllers
                    .Select(c => (c.Item1, c.Item2, TalveLor.Core.Storage.SataLinkProbe.Read(c.Item1)))
                    .Where(x => !x.Item3.Unknown)
                    .ToArray(),
                Array.Empty<(int, string, TalveLor.Core.Storage.SataLink)>()),

            // NVMe 컨트롤러가 밝힌 장치별 최대 전력을 전원 항목에 넘긴다.
            PowerItems = PowerBudgetBuilder.Build(sys,
                d.PeakPowerW is { } gw ? (double)gw : (double?)null,
                controllers.Where(c => c.Item3.Ok && c.Item3.MaxPowerW is > 0)
                           .Select(c => c.Item3.MaxPowerW!.Value)
                           .ToArray(),
                d.Conditions?.CaseFanCount, d.Conditions?.IsLiquidCooler),
            PowerNotCounted = PowerBudgetBuilder.NotCounted(
                d.Conditions?.CaseFanCount, d.Conditions?.IsLiquidCooler),
            // 회전 저장장치가 있으면 기기 합계에 기동 돌입을 더할 수밖에 없다.
            // 그 사실을 한 줄로 남긴다.
            PowerSpinUpNote = PowerBudget.SpinUpNote(
                sys.Storage.Count(x => (x.MediaType ?? "").Contains("HDD",
                    StringComparison.OrdinalIgnoreCase)), fast7200: true),   // rpm is not read: the 7200 rpm figure is the upper one

            // 기준선이 있을 때만 판정한다 — 없으면 추세가 아예 없다.
            StorageChanges = before is null ? Array.Empty<StorageChange>()
                           : TalveLor.Core.Storage.StorageDelta.Compare(
                               before.Disks, d.Disks, before.AtaHealths, ataHealths),

            WriteSpeed = write,
        };

        // The caller's d is not modified; only this new record carries the facts.
        return withFacts;
    }

    /// <summary>
    /// 연결된 저장장치 중 쓰기에 가장 민감한 것을 고른다.
    /// 회전 매체, 매체를 모르는 것, NVMe가 아닌 것, NVMe 순이다.
    /// </summary>
    internal static StorageInfo? MostConservative(IReadOnlyList<StorageInfo> disks)
    {
        // A SATA SSD ranks 2 and an NVMe SSD ranks 3. OrderBy is stable, so among drives of equal
        // rank the first one listed wins.
        static int Rank(StorageInfo d) => WriteBudget.MediaOf(d) switch
        {
            WriteBudget.Media.Rotating => 0,
            WriteBudget.Media.Unknown => 1,
            _ => (d.BusType ?? "").Contains("NVMe", StringComparison.OrdinalIgnoreCase) ? 3 : 2,
        };
        // A null or empty list yields null.
        return disks is { Count: > 0 } ? disks.OrderBy(Rank).First() : null;
    }

    /// <summary>
    /// <paramref name="root"/> 볼륨이 얹힌 저장장치 중에서 쓰기 대상을 고른다.
    /// 그 저장장치를 확정하지 못하면 연결된 저장장치 전체에서 보수적으로 고르고,
    /// 그 사실을 문장으로 돌려준다.
    /// </summary>
    public static (StorageInfo? Disk, string? Note) PickWriteTarget(
        IReadOnlyList<StorageInfo> disks, string root,
        Func<StorageInfo, int?>? indexOf = null,
        Func<string, IReadOnlyList<int>>? numbersFor = null)
    {
        // With no drives there is no target and no note.
        if (disks == null || disks.Count == 0) return (null, null);

        // Both delegates can be injected; when omitted, the real system lookups are used.
        numbersFor ??= TalveLor.Core.Storage.SystemDisk.NumbersFor;

        // 볼륨이 놓인 디스크 번호를 모르면 보수 선택.
        var numbers = Read(() => numbersFor(root), null);

        // A failed lookup (null via Read) and an empty result are treated the same way.
        if (numbers is null || numbers.Count == 0)
            return (MostConservative(disks),
                $"{root} 를 담고 있는 디스크를 확인하지 못해, 연결된 저장장치 중 " +
                "가장 쓰기에 민감한 것을 기준으로 판정했습니다");

        // The default wraps DriveIndexOf in Read, so a failed lookup counts as unmatched rather
        // than throwing.
        indexOf ??= d => Read(() => TalveLor.Core.Storage.SmartLifeProbe.DriveIndexOf(d), null);

        // A drive matches when its index is one of the disk numbers holding the volume.
        var matched = disks.Where(d =>
        {
            var i = indexOf(d);
            return i is not null && numbers.Contains(i.Value);
        }).ToList();

        // 일부만 대조되면 연결된 저장장치 전체에서 보수 선택.
        if (matched.Count != numbers.Count)
            return (MostConservative(disks),
                $"{root} 가 얹힌 저장장치 {numbers.Count}개 중 {matched.Count}개만 부품 목록과 대조되어, " +
                "연결된 저장장치 중 가장 쓰기에 민감한 것을 기준으로 판정했습니다");

        // Reached only when the match count equals the number count. For example, if the volume
        // spans disks 0 and 1 and only disk 0 matched, the 1-of-2 note is returned above instead.
        return (MostConservative(matched), null);
    }

    /// <summary>
    /// SMART 판독을 쓰기 대상 드라이브에 맞춘다.
    /// 일련번호가 맞는 것을 먼저 고르고, 없으면 모델이 하나로만 맞을 때 그것을 쓴다.
    /// </summary>
    public static SmartLife? MatchLife(IReadOnlyList<SmartLife> lives, StorageInfo disk)
    {
        // A null or empty list gives no match.
        if (lives == null || lives.Count == 0) return null;

        // The serial is trimmed and compared case-insensitively. An empty serial skips straight to
        // the model match.
        var serial = (disk.Serial ?? "").Trim();
        if (serial.Length > 0)
        {
            var bySerial = lives.FirstOrDefault(x =>
                string.Equals((x.Serial ?? "").Trim(), serial, StringComparison.OrdinalIgnoreCase));
            if (bySerial != null) return bySerial;
        }
        // 모델이 같은 판독이 여럿이면 어느 것인지 알 수 없다.
        var byModel = lives.Where(x => x.Model == disk.Model).ToList();
        // Model comparison is exact and case-sensitive; zero or several candidates both give null.
        return byModel.Count == 1 ? byModel[0] : null;
    }

    /// <summary>
    /// Returns a WriteSpeed in every case: no target, a refused budget, or a measured or fallback
    /// result, each carrying the target note.
    /// </summary>
    private static WriteSpeed MeasureWrite(ReportData d, SystemSnapshot sys,
                                           CancellationToken ct, bool deep = false)
    {
        // 목표 볼륨: 윈도우 시스템 폴더가 놓인 볼륨 — 모르면 C:
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        // The note explains a fallback to the most conservative drive, and it is kept on every
        // return path below.
        var (disk, diskNote) = PickWriteTarget(sys.Storage, root);

        var smartLifeForTarget = disk is null ? null : MatchLife(d.Disks, disk);

        // This is free space on the root volume, not on the chosen drive; it is null if the query
        // fails.
        long? freeBytes = Read(() => new DriveInfo(root).AvailableFreeSpace, (long?)null);

        // Value 0, no samples, false and the reason text mark a run that never started.
        if (disk is null)
            return new WriteSpeed(root, 0, null, null, Array.Empty<WriteSample>(),
                "저장장치를 찾지 못했습니다", false, diskNote);

        var life = smartLifeForTarget;
        // 여유 용량은 쓰는 장치가 아니라 임시를 담을 볼륨을 본다 — 이 둘은 다르다.
        var verdict = WriteBudget.Judge(d.Grade.Grade, d.Mode, life, disk, freeBytes);
        // A refused verdict ends the write path before any temporary files are swept or written.
        if (!verdict.Allowed)
            return new WriteSpeed(root, 0, null, null, Array.Empty<WriteSample>(),
                verdict.Reason, false, diskNote);

        // Deep mode survives only if it was requested, free space is known and the deep budget is
        // positive. In every other case deep is reset to false, so the plain time cap and flag are
        // used.
        if (deep && freeBytes is { } freeDeep)
        {
            // Negative free space is clamped to 0 before the cast to ulong.
            long deepBudget = TalveLor.Core.Storage.DeepWrite.BudgetMb(disk.SizeBytes, (ulong)Math.Max(0L, freeDeep));
            if (deepBudget > 0L)
            {
                verdict = verdict with
                {
                    BudgetMb = deepBudget,
                    Reason = $"{verdict.Reason} · 깊은 쓰기 검사라 {WriteBudget.Gb(deepBudget):0.#}GB 까지 씁니다",
                };
            }
            else deep = false;
        }
        else deep = false;

        // If the sensor hub can't be created, the temperature callback simply reports null.
        SensorHub? hub = Read(() => new SensorHub(), null);

        try
        {
            // 이전 회차가 남긴 임시 파일을 측정보다 앞서 치운다.
var sweep = TempFileJanitor.SweepAll(
                TempFileJanitor.LikelyRoots(root), null);
            // A failed measurement becomes a "could not measure" result with a null note, and
            // TargetNote is replaced right after.
            var measured = Read(() => WriteBench.Measure(verdict, root,
                () =>
                {
                    if (hub == null) return (float?)null;
                    try
                    {
                        // Only these two exception types are turned into null; any other exception
                        // leaves the callback.
                        return TalveLor.Core.Storage.StorageSensors.PickTemperature(hub.Read());
                    }
                    catch (Exception ex) when (ex is InvalidOperationException
                                                  or System.Management.ManagementException)
                    {
                        return null;
                    }
                },
                ct, deep ? TalveLor.Core.Storage.DeepWrite.TimeCap : TalveLor.Core.Storage.DeepWrite.PlainTimeCap, deep),
                new WriteSpeed(root, 0, null, null, Array.Empty<WriteSample>(),
                    "측정하지 못했습니다", false, null));
            var note = sweep.Note;
            // If diskNote is "A" and the sweep note is "B", the result is "A · B". A null sweep
            // note keeps diskNote, and a blank diskNote keeps only the sweep note.
            string? combined = note is null ? diskNote
                 : (string.IsNullOrWhiteSpace(diskNote) ? note : diskNote + " · " + note);
            return measured with { TargetNote = combined };
        }
        finally
        {
            // Disposed in finally, so the hub is released even when the measurement is cancelled
            // or throws.
            if (hub != null) ((IDisposable)hub).Dispose();
        }
    }

    /// <summary>
    /// A cancellation is rethrown so the whole fill stops; every other exception apart from the two
    /// excluded types yields the fallback.
    /// </summary>
    private static T Read<T>(Func<T> f, T fallback)
    {
        try
        {
            return f();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException && ex is not StackOverflowException)
        {
            return fallback;
        }
    }
}
