using System.Diagnostics;
using System.Reflection;
using TalveLor.Core.Bench.GpuRay;
using TalveLor.Core.Bench.Ranking;
using TalveLor.Core.Bench.Ray;
using TalveLor.Core.Engines;
using TalveLor.Core.Storage;
using static TalveLor.Core.Engines.CpuVerifyKernel;

namespace TalveLor.Core.Bench;

/// <summary>
/// 전체 검사의 성능 실측 — 프로젝트의 자체 커널(연산 루프·캐시 훑기·광선 추적·메모리·그래픽 연산)로 재고,
/// 저장장치는 앞 단계가 잰 값을 받아, 한 기록(<see cref="BenchSnapshot"/>)으로 묶는다. 짧은 커널은 지표마다
/// 여러 번 재어 흩어짐을 남긴다. 재지 못한 지표는 빠진다(거짓으로 채우지 않는다).
/// </summary>
public static class BenchSuite
{
    private const int Rounds = 3;
    private static readonly TimeSpan Each = TimeSpan.FromSeconds(1);
    // Three arrays of 4096 doubles (96 KiB) keep the arithmetic loop inside the core's own caches.
    private const int FmaElements = 4096;
    // 1.5 MiB per thread: past a core's own L2, into the cache the cores share.
    private const int ThroughputElements = FmaElements * 16;
    private const int CacheKb = 1024;
    // Far past any L3, so the memory figures are DRAM's.
    private const int MemoryMb = 256;

    public static BenchSnapshot Run(SystemSnapshot sys, GpuLoadEngine? gpu, string programVersion,
        Action<string, string, string> say, CancellationToken ct, IReadOnlyList<StorageSpeed>? storage)
    {
        var gpuName = gpu?.Adapter?.Name ?? sys.PrimaryGpu?.Name ?? "";
        var memory = sys.Memory.Count > 0 ? sys.Memory[0] : null;
        var snap = new BenchSnapshot
        {
            ConfigKey = $"{RayStandings.Norm(sys.Cpu.Name)}|{GpuRayStandings.Norm(gpuName)}|" +
                        $"mem{sys.Memory.Count}x{memory?.ConfiguredClockMhz ?? 0}|{RunTag.Suite()}",
            Cpu = sys.Cpu.Name,
            Gpu = gpuName,
            ProgramVersion = programVersion,
            MeasuredOn = DateTime.Now.ToString("yyyy-MM-dd"),
            UnitHash = InstallId.Value,
            Environment = new BenchEnvironment
            {
                PowerPlan = ReadPowerPlan() ?? "",
                MemoryModules = sys.Memory.Count,
                MemoryClockMhz = memory?.ConfiguredClockMhz ?? 0,
                BackgroundProcesses = Process.GetProcesses().Length,
                WasReleaseBuild = typeof(BenchSuite).Assembly.GetCustomAttribute<DebuggableAttribute>()
                    is not { IsJITOptimizerDisabled: true },
            },
        };

        void Add(string key, string label, string unit, Func<double?> measure, int rounds = Rounds,
            bool lowerIsBetter = false, bool comparable = true)
        {
            say("INFO", "bench", label + " 재는 중");
            var samples = new List<double>();
            for (int i = 0; i < rounds; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (measure() is { } v && double.IsFinite(v) && v > 0) samples.Add(v);
            }
            if (samples.Count > 0)
                snap.Metrics.Add(new BenchMetric
                {
                    Key = key, Label = label, Unit = unit, Samples = samples,
                    LowerIsBetter = lowerIsBetter, Comparable = comparable,
                });
            else say("WARN", "bench", label + " — 재지 못했습니다");
        }
        // A kernel that could not run returns 0 iterations, which Add drops.
        double PerSecond(long count) => count / Each.TotalSeconds;

        var cores = Enumerable.Range(0, Math.Min(64, System.Environment.ProcessorCount)).ToList();
        if (VectorPathAvailable)
        {
            Add("cpu.single.avx", "한 코어 · AVX2 연산", "회/초",
                () => PerSecond(BenchIterations(BenchPath.Vector256, Each, FmaElements, ct)));
            Add("cpu.mt.vector", "전체 코어 · AVX2 연산", "회/초",
                () => PerSecond(BenchIterationsAllCores(BenchPath.Vector256, cores, Each, FmaElements, ct)));
        }
        Add("cpu.scalar", "한 코어 · 스칼라 FMA", "회/초",
            () => PerSecond(BenchIterations(BenchPath.Scalar, Each, FmaElements, ct)));
        Add("cpu.single.basic", "한 코어 · 기본 연산", "회/초",
            () => PerSecond(BenchIterations(BenchPath.ScalarPlain, Each, FmaElements, ct)));
        // Every core at once on a working set past the private caches: what the chip sustains together.
        // The scalar path runs on every processor.
        Add("cpu.throughput", "전체 코어 · 연산 처리량", "회/초",
            () => PerSecond(BenchIterationsAllCores(BenchPath.Scalar, cores, Each, ThroughputElements, ct)));
        Add("cpu.cache", "캐시 읽기", "회/초", () => PerSecond(BenchCacheIterations(Each, CacheKb, ct)));
        // The ray picture is long, so it is drawn once.
        Add("cpu.single", "한 코어 · 레이트레이싱", "광선/초",
            () => RayRunner.Render(RayPlan.Default, RayPlan.Default.SingleSamples, 1, ct: ct).RaysPerSec, rounds: 1);

        Add("memory.read", "메모리 읽기", "GB/s", () => MemoryBench.ReadBandwidthGbpsMt(MemoryMb, Rounds, ct: ct));
        Add("memory.write", "메모리 쓰기", "GB/s", () => MemoryBench.WriteBandwidthGbpsMt(MemoryMb, Rounds, ct: ct));
        // Scattered over the whole buffer, address lookup included: a figure for this PC's own reruns.
        Add("memory.latency", "메모리 지연", "ns", () => MemoryBench.LatencyNs(MemoryMb, ct),
            lowerIsBetter: true, comparable: false);

        if (gpu is { Available: true })
            Add("gpu.throughput", "그래픽 연산", "회/초", () => gpu.RunCompute(Each, 1.0, null, ct) is { Passed: true } r
                ? r.Dispatches / r.Elapsed.TotalSeconds : null);

        // The storage stage already measured the drives; the system disk's figure is preferred.
        var sysDisks = SystemDisk.NumbersFor(Path.GetPathRoot(System.Environment.SystemDirectory) ?? "") ?? [];
        if (storage?.Where(s => s.SequentialReadMbps is > 0).OrderByDescending(s => sysDisks.Contains(s.DriveIndex))
                .FirstOrDefault() is { } disk)
            Add("disk.read", $"저장장치 순차 읽기 ({disk.Model})", "MB/s", () => disk.SequentialReadMbps, rounds: 1);
        return snap;
    }

    /// <summary>지금 켜진 전원 계획의 이름(WMI). Windows 가 아니거나 읽지 못하면 null.</summary>
    public static string? ReadPowerPlan()
    {
        if (!OperatingSystem.IsWindows()) return null;
        return SystemScanner.Rows(@"root\cimv2\power", "SELECT ElementName FROM Win32_PowerPlan WHERE IsActive = TRUE")
            .Select(r => r["ElementName"]?.ToString()).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
    }
}
