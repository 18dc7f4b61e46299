using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TalveLor.Core.Engines;
using TalveLor.Core.Report;
using TalveLor.Core.Storage;

namespace TalveLor.Core.Bench;

/// <summary>
/// Runs the timed-check passes for a full health check, saves and judges their results,
/// queues them for upload and feeds the part ranking. A blocked graphics phase is reported
/// as skipped rather than scored.
/// </summary>
public static class BenchStage
{
    /// <summary>
    /// Runs the timed-check pass and reports where it stood: what was measured, how judgement compared
    /// it, and why nothing was compared when that is what happened. <paramref name="log"/> is optional
    /// so a caller that only wants the outcome need not supply one.
    /// </summary>
    public static BenchOutcome Run(SystemSnapshot sys, string programVersion, string benchDir,
        Action<string, string, string>? log = null, CancellationToken ct = default,
        IReadOnlyList<StorageSpeed>? storage = null, TestConditions? conditions = null,
        GpuNameTrust? gpuName = null, string? gpuLoadBlocked = null,
        double? peakCpuPowerW = null, double? peakGpuPowerW = null,
        bool deepWriteRan = false)
    {
        var say = log ?? ((_, _, _) => { });
        GpuLoadEngine? gpu = null;
        if (gpuLoadBlocked is { Length: > 0 }) say("SKIP", "bench", "그래픽 성능은 재지 않습니다 — " + gpuLoadBlocked);
        else
        {
            try { gpu = new GpuLoadEngine(); gpu.Initialize(); }
            catch (Exception ex) when (ex is InvalidOperationException or SharpGen.Runtime.SharpGenException or DllNotFoundException)
            {
                // Initialize may throw after construction succeeded; the engine is disposed here
                // so the finally block does not hold a half-started device, and the suite runs
                // without graphics.
                gpu?.Dispose(); gpu = null;
                say("WARN", "bench", "그래픽카드 측정을 준비하지 못했습니다 — 나머지만 잽니다");
            }
        }
        try
        {
            var snap = BenchSuite.Run(sys, gpu, programVersion, say, ct, storage);
            // The personal-data gate is checked here rather than trusted: a leak is reported instead of saved.
            var stray = snap.AuditForPii();
            // Nothing is saved, queued or ranked when personal data is found; the outcome carries
            // only the reason.
            if (stray.Count > 0)
            {
                say("WARN", "bench", "실측 데이터에 개인정보가 섞여 저장하지 않았습니다: " + string.Join(", ", stray));
                return new BenchOutcome(null, null, "개인정보가 섞여 저장하지 않았습니다");
            }
            System.IO.Directory.CreateDirectory(benchDir);
            // The file name comes from local time to the second, so two runs within the same
            // second would write to the same file.
            snap.Save(System.IO.Path.Combine(benchDir, $"{DateTime.Now:yyyyMMdd-HHmmss}.json"));
            var store = System.IO.Path.Combine(benchDir, "baseline.jsonl");
            var baseline = BaselineStore.Load(store);
            var judged = baseline.ExpectAll(snap.ConfigKey, snap.Metrics.Select(m => m.Key));
            // An empty table is not "reference data exists" — it is the same as none at all.
            var expected = judged.Count > 0 ? judged : null;
            // Says what was compared against, and how much that is worth — guiding, never grading.
            if (expected is null)
                say("INFO", "bench", $"기준선 미달 — 같은 구성 {baseline.DistinctUnitsFor(snap.ConfigKey)}대 / " +
                    $"검사 {baseline.CountFor(snap.ConfigKey)}건 " +
                    "(판정에는 2대 · 3건 필요)");
            else
            {
                // Every expectation comes from the same config key, so the first one's unit and
                // sample counts stand for the whole table.
                var first = expected.Values.First();
                say("OK", "bench", $"기준선 적용 — 같은 구성 {first.DistinctUnits}대 / 검사 {first.SampleCount}건, " +
                    $"판정 항목 {expected.Count}개");
            }
            if (baseline.SkippedLines > 0)
                say("WARN", "bench", $"기준선 파일에서 읽지 못한 줄 {baseline.SkippedLines}개 — 나머지는 정상 사용");
            // The new snapshot is appended only after ExpectAll has run, so a run is never judged
            // against its own numbers.
            BaselineStore.Append(store, snap);
            var gate = BenchGate.Of(conditions,
                gpuName ?? GpuNameTrust.JudgeNow(sys, Paths.Serials));
            // The test conditions are copied into the snapshot after it has been saved to disk and
            // the baseline, so only the upload and ranking see them.
            snap.Environment.AmbientC = conditions?.AmbientC;
            snap.Environment.CoolerModel = conditions?.CoolerModel ?? "";
            snap.Environment.ThermalPaste = conditions?.ThermalPaste ?? "";
            // The gate is still passed to ForUpload and RankFromSuite even when a reason is set;
            // both read it to decide what to keep.
            var excluded = gate.Why;  // null when this run may shape the ranking
            if (excluded != null) say("WARN", "bench", "405 기준선 제외 — " + excluded);
            UploadQueue.Enqueue(benchDir, snap.ForUpload(gate));
            RankFromSuite(snap, sys, gate, say, peakCpuPowerW: peakCpuPowerW,
                peakGpuPowerW: peakGpuPowerW, speeds: storage,
                recentHeavyWrite: deepWriteRan);
            return new BenchOutcome(snap, expected);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is quiet: it logs nothing and just records why nothing was measured.
            return new BenchOutcome(null, null, "검사가 중단되어 성능을 재지 않았습니다");
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            say("WARN", "bench", "성능을 재지 못했습니다 — " + ex.GetType().Name);
            // A failed measurement is reported as skipped, not as a low score, so no snapshot or
            // expectation is returned.
            return new BenchOutcome(null, null, $"성능을 재지 못했습니다 ({ex.GetType().Name}) — 성능이 낮다는 뜻이 아닙니다");
        }
        finally { gpu?.Dispose(); }
    }

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// The one drive whose measured sequential speed this PC may rank on. The speed table
    /// carries no drive letter — it is keyed by physical disk number — so the number ties a
    /// speed to a drive, and the speed and the device must also name the same model; a blank
    /// model never matches. Without a measured speed, only a single internal drive is taken.
    /// Anything else is no measurement at all — the caller says so, and the part is never ranked.
    /// </summary>
    internal static StorageInfo? PickMeasuredDisk(SystemSnapshot sys,
        IReadOnlyList<StorageSpeed>? speeds, int systemDiskNumber)
    {
        var candidates = sys.Storage.Where(d => !d.IsExternal).ToList();
        if (candidates.Count == 0) return null;
        // A speed row only counts if it sits on the system disk and names a model; a blank model
        // could never pair with a device below.
        var measured = speeds?.FirstOrDefault(s =>
            s.DriveIndex == systemDiskNumber && !string.IsNullOrWhiteSpace(s.Model));
        if (measured != null)
        {
            // The pairing is by model name, not disk number: candidate devices carry no disk
            // number, so the first internal device whose whitespace- and case-insensitive model
            // matches is taken. A speed with no matching device yields null rather than a guess.
            var paired = candidates.Where(d => SameModel(d.Model, measured.Model)).ToList();
            return paired.Count > 0 ? paired[0] : null;
        }
        // With no usable measured speed, more than one internal drive leaves the speed
        // unattributable, so nothing is picked.
        return candidates.Count == 1 ? candidates[0] : null;
    }

    internal static bool SameModel(string? a, string? b)
    {
        var x = NormalizeModel(a);
        // Two blank or whitespace-only models normalise to "" and are refused here, so missing
        // names never count as a match.
        return x.Length > 0 && x == NormalizeModel(b);
    }

    /// <summary>
    /// Feeds the part-ranking corpus from the snapshot's own reliable, comparable measurements.
    /// A ranking failure must never break the finished bench, hence the try.
    /// </summary>
    internal static void RankFromSuite(
        BenchSnapshot snap, SystemSnapshot sys, BenchGate gate, Action<string, string, string> say,
        string? queueDir = null,
        double? peakCpuPowerW = null,
        double? peakGpuPowerW = null,
        IReadOnlyList<StorageSpeed>? speeds = null,
        bool recentHeavyWrite = false)
    {
        double? V(string key)
        {
            var m = snap.Metrics.FirstOrDefault(c => c.Key == key);
            // Unreliable or non-comparable metrics are left out, so the ranking only receives
            // figures that judgement would also accept.
            if (m == null || !m.IsReliable || !m.Comparable) return null;
            var v = m.Value;
            // NaN, infinities, zero and negatives are dropped, so a failed timing is never sent to
            // the ranking as a real value.
            return double.IsFinite(v) && v > 0 ? v : null;
        }

        Dictionary<string, double> Take(string[] keys)
        {
            var d = new Dictionary<string, double>();
            foreach (var k in keys) { var v = V(k); if (v is { } x) d[k] = x; }
            return d;
        }

        try
        {
            var tag = TalveLor.Core.Bench.Ranking.RunTag.Suite();
            int done = 0;

            if (!gate.CpuBlocked)
            {
                var f = Take(["cpu.single", "cpu.throughput", "cpu.scalar",
                    "cpu.mt.vector", "cpu.single.avx", "cpu.single.basic", "cpu.cache"]);
                if (f.Count > 0 && TalveLor.Core.Bench.Ranking.RankPipeline.Cpu(sys, tag, f,
                        powerPlan: Blank(snap.Environment.PowerPlan),
                        cooler: snap.Environment.CoolerModel,
                        ambientC: snap.Environment.AmbientC,
                        peakPackageW: peakCpuPowerW,
                        processes: snap.Environment.BackgroundProcesses > 0
                            ? snap.Environment.BackgroundProcesses : null,
                        queueDir: queueDir) is not null) done++;
            }
            // An empty GPU list or a missing primary GPU skips GPU ranking without counting it as
            // a failure.
            if (!gate.GpuBlocked && sys.Gpus.Count > 0)
            {
                var f = Take(["gpu.throughput", "gpu.render", "gpu.ray"]);
                if (f.Count > 0 && sys.PrimaryGpu is { } g && TalveLor.Core.Bench.Ranking.RankPipeline.Gpu(g, tag, f,
                        powerPlan: Blank(snap.Environment.PowerPlan),
                        peakPowerW: peakGpuPowerW,
                        queueDir: queueDir) is not null) done++;
            }
            var disk = Take(["disk.read", "disk.write"]);
            if (disk.Count > 0)
            {
                var sysRoot = System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? "";
                var diskNums = TalveLor.Core.Storage.SystemDisk.NumbersFor(sysRoot);
                // -1 stands for "system disk unknown"; PickMeasuredDisk then finds no speed row
                // for it and falls back to the single-drive rule.
                var sysDiskNum = diskNums is { Count: > 0 } ? diskNums[0] : -1;
                var localDisk = PickMeasuredDisk(sys, speeds, sysDiskNum);
                long? free = null;
                if (sysRoot.Length > 0)
                {
                    // Free space is optional for ranking; a drive that cannot be queried leaves it
                    // null instead of failing the disk ranking.
                    try { free = new System.IO.DriveInfo(sysRoot).AvailableFreeSpace; }
                    catch (Exception ex) when (ex is System.IO.IOException or ArgumentException
                                                   or UnauthorizedAccessException) { }
                }
                if (localDisk is null)
                    say("WARN", "bench", "저장장치 속도를 어느 드라이브의 값인지 확실히 가리지 못해 부품 순위에 보내지 않았습니다");
                if (localDisk is not null && TalveLor.Core.Bench.Ranking.RankPipeline.Storage(localDisk, tag, disk,
                        null, null, null, null, null,
                        free, true, false,
                        recentHeavyWrite,
                        snap.Environment.BackgroundProcesses > 0
                            ? snap.Environment.BackgroundProcesses : null,
                        sysRoot, queueDir) is not null) done++;
            }
            // A warning is only worth giving when something was measured; a run with no part
            // metrics stays silent.
            var measuredAny = snap.Metrics.Any(m =>
                m.Key.StartsWith("cpu.", StringComparison.Ordinal) ||
                m.Key.StartsWith("gpu.", StringComparison.Ordinal) ||
                m.Key.StartsWith("disk.", StringComparison.Ordinal));
            if (done > 0) say("INFO", "bench", $"부품 순위에 {done}건을 올렸습니다");
            else if (measuredAny) say("WARN", "bench", "부품 순위에 올릴 것이 없었습니다");
        }
        catch (Exception ex) { say("WARN", "bench", "부품 순위 기록을 만들지 못했습니다 — " + ex.GetType().Name); }
    }

    /// <summary>
    /// Drops every whitespace character and lowercases, so " Foo Bar 1TB" and "foobar1tb" compare
    /// equal.
    /// </summary>
    internal static string NormalizeModel(string? s) =>
        new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
}
