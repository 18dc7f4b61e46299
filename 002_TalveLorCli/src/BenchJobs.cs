/*
 * Runs the console's load measurements: CPU and graphics ray tracing, a render check that
 * recomputes every pixel, and a storage write-speed test. The ray benches refuse to start without
 * a sensor hub, because each session reads its safety temperatures through a delegate over
 * hub.Read. The write bench opens the hub only to add temperatures to its speed curve, and runs
 * without it. A usable ray score goes to Keep, which queues a snapshot for upload and compares it
 * with the local records of the same configuration. A missing adapter, engine or disk returns 0
 * because nothing could be measured, while a refused start or an unusable score returns 1.
 */
using TalveLor.Core;
using TalveLor.Core.Bench;
using TalveLor.Core.Bench.GpuRay;
using TalveLor.Core.Bench.Ray;
using TalveLor.Core.Engines;
using TalveLor.Core.Report;
using TalveLor.Core.Storage;
using TalveLor.Core.Update;

namespace TalveLor.Cli;

partial class Program
{
    /// <summary>
    /// --bench [--gpu N]: CPU 레이트레이싱(한 코어·전체 코어), --gpu 면 N번 어댑터의 그래픽 레이트레이싱.
    /// 콘솔은 「빠르게」 한 판만 잰다 — 「제대로」는 3~8분 걸린다.
    /// </summary>
    static int RunBench(string[] args)
    {
        // A null hub returns 1 before any load is put on the machine; an opened hub is disposed
        // when the method ends.
        using var hub = OpenHub();
        if (hub is null)
        {
            Warn("센서를 열지 못했습니다 — 온도를 못 보면서 부하를 걸 수는 없습니다.");
            return 1;
        }
        // The session reads the sensors through this delegate, as the bench screens do.
        Func<SafetyReadings> read = () => SafetyReadings.From(hub.Read());
        // The CPU name is "" when the scan has none; it labels the output and also feeds the
        // configuration key.
        var cpu = SystemScanner.Scan().Cpu?.Name ?? "";
        var mode = RayMode.Quick;
        // Gate warns only when the start gate gives a reason; the same callback is passed to both
        // sessions.
        void Gate(BenchStart g) { if (g.Why.Length > 0) Warn(g.Why); }

        if (Has(args, "--gpu"))
        {
            // The default of 0 passed to IntArg selects adapter 0 when --gpu has no number after
            // it.
            int n = IntArg(args, "--gpu", 0);
            var adapter = GpuAdapters.List().FirstOrDefault(a => a.Index == n);
            Console.WriteLine($"[그래픽 레이트레이싱] {n}번 어댑터 · {mode.Name}");
            if (adapter is null)
            {
                Warn($"{n}번 Direct3D 11 그래픽 어댑터가 없습니다 — 잴 그래픽이 없어 재지 않았습니다.");
                return 0;
            }
            var plan = GpuRayPlan.Default;
            using var runner = new GpuRayRunner();
            // When Initialize fails, a single unusable Unavailable score carrying the runner's
            // reason is built, so it prints through the same lines and returns 1 at the Usable
            // check.
            var run = runner.Initialize(adapter.Index)
                ? new GpuRayBenchSession(read, adapter.IsDiscrete, cpu).RunRounds(runner, plan, mode, onGate: Gate)
                : GpuRayRunResult.Single(new GpuRayScore(null, adapter.Name, RayHlsl.SceneVersion, 0,
                    GpuRayInvalid.Unavailable, runner.UnavailableReason ?? ""), mode);
            var g = run.Score;
            Console.WriteLine($"  {g.Adapter}: {GpuRayBench.Human(g.RaysPerSec)}");
            if (!g.Usable) { Warn(g.Why); return 1; }
            // Only a usable score reaches Keep; its key combines adapter, plan and scene version,
            // so it is compared only with matching records.
            Keep(GpuRaySubmit.Snapshot(g, plan, cpu, AppVersion.Current.ToString()),
                GpuRayStandings.ConfigKey(g.Adapter, plan, g.SceneVersion), "gpu.ray", g.RaysPerSec);
            return 0;
        }

        var rayPlan = RayPlan.Default;
        int threads = RayBench.ThreadsFor(Environment.ProcessorCount);
        Console.WriteLine($"[CPU 레이트레이싱] {(cpu.Length > 0 ? cpu : "CPU 이름을 읽지 못했습니다")} · {threads}갈래 · {mode.Name}");
        var session = new RayBenchSession(read, cpu);
        // The session reports any start refusal as a throttled run; its own reason says more.
        if (session.CanStart() is { Ok: false } no) { Warn(no.Why); return 1; }
        var result = session.RunRounds(rayPlan, threads, mode,
            onPhase: multi => Console.WriteLine(multi ? "  전체 코어로 재는 중…" : "  한 코어로 재는 중…"),
            onGate: Gate);
        var s = result.Score;
        Console.WriteLine($"  한 코어    {RayBench.Human(s.SingleRaysPerSec)}");
        // The scaling factor is added only when present and is shown with one decimal, so 7.84
        // prints as "7.8배".
        Console.WriteLine($"  전체 코어  {RayBench.Human(s.MultiRaysPerSec)}" + (s.Scaling is { } x ? $" ({x:0.0}배)" : ""));
        if (!s.Usable) { Warn(s.Why); return 1; }
        Console.WriteLine("  " + result.Verdict);
        Keep(RaySubmit.Snapshot(s, rayPlan, cpu, AppVersion.Current.ToString()),
            RayStandings.ConfigKey(cpu, rayPlan, s.SceneVersion), "ray.multi", s.MultiRaysPerSec);
        return 0;
    }

    /// <summary>잰 값을 보낼 줄(Paths.Bench)에 남기고, 이 PC 에 쌓인 같은 구성의 기록과 견준다.</summary>
    static void Keep(BenchSnapshot? snap, string configKey, string metric, double? mine)
    {
        // A failed enqueue only warns; the comparison below still runs.
        try
        {
            if (snap is not null)
            {
                UploadQueue.Enqueue(Paths.Bench, snap);
                Ok($"보낼 줄에 남겼습니다: {Path.Combine(Paths.Bench, UploadQueue.OutboxName)}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Warn($"기록을 남기지 못했습니다: {ex.Message}");
        }
        var store = BaselineStore.Load(Path.Combine(Paths.Bench, "baseline.jsonl"));
        // Of gives null when there are too few records of the same configuration, and the fallback
        // sentence is printed instead.
        Console.WriteLine("  " + (RayStandings.Of(store.Expect(configKey, metric), mine)?.Text
            ?? "같은 구성의 기록이 아직 모자라 견주지 않았습니다."));
    }

    /// <summary>센서 허브를 연다. 열지 못하면 null.</summary>
    static SensorHub? OpenHub()
    {
        var hub = new SensorHub();
        // On a failed Open the hub is disposed before returning null; exception types not listed
        // here propagate to the caller.
        try { hub.Open(); return hub; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or DllNotFoundException)
        {
            hub.Dispose();
            return null;
        }
    }

    /// <summary>--render-test: 그래픽이 그린 화면을 픽셀마다 다시 계산해 맞춰 본다 (--seconds 초, 기본 30).</summary>
    static int RunRenderTest(string[] args)
    {
        using var engine = new GpuRenderEngine();
        Console.WriteLine("[렌더링 검사]");
        if (!engine.Initialize())
        {
            // A GPU that cannot be initialized returns 0, so it is not counted as a failed check.
            Warn($"하지 못했습니다 — {engine.UnavailableReason}");
            return 0;
        }
        // The duration defaults to 30 seconds, and the result is asserted non-null.
        var r = engine.RunRenderVerify(TimeSpan.FromSeconds(IntArg(args, "--seconds", 30)), 1.0, null, default)!;
        var line = $"{engine.Adapter?.Name} · {r.Dispatches:N0}프레임 · {r.Elapsed.TotalSeconds:0}초";
        if (r.Passed) Ok($"통과 — {line}");
        else Warn($"{r.Note} (틀린 픽셀 {r.ErrorCount:N0}개) — {line}");
        return r.Passed ? 0 : 1;
    }

    /// <summary>
    /// --write-bench [폴더]: 시스템 디스크에 써도 되는지 판단한 뒤, 그 폴더(기본 데이터 폴더)의 임시 파일에
    /// 버퍼 없이 연속으로 써서 속도 곡선과 판정을 보인다.
    /// </summary>
    static int RunWriteBench(string[] args)
    {
        // A given folder is made absolute; without one the data root is used.
        var folder = StrArg(args, "--write-bench") is { Length: > 0 } given ? Path.GetFullPath(given) : Paths.DataRoot;
        try { Directory.CreateDirectory(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Warn($"이 폴더를 쓸 수 없습니다: {folder} — {e.Message}");
            return 1;
        }
        var sys = SystemScanner.Scan();
        // The system volume, as the check's own write step picks it.
        var (disk, note) = ZeroLoadFacts.PickWriteTarget(sys.Storage, Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
        Console.WriteLine($"[쓰기 속도] {folder}");
        if (note is not null) Console.WriteLine($"  {note}");
        if (disk is null)
        {
            Warn("저장장치를 찾지 못했습니다");
            return 0;
        }
        Console.WriteLine($"  시스템 디스크: {disk.Model}");
        // The verdict weighs the run mode, the SMART life matched to the chosen disk, the free
        // space on the folder's drive and the cache probe size; it is printed before the platform
        // check, so non-Windows runs see it too.
        var verdict = WriteBudget.JudgeBench(RunMode.State, ZeroLoadFacts.MatchLife(SmartLifeProbe.Read(sys.Storage), disk),
            disk, new DriveInfo(folder).AvailableFreeSpace, WriteBudget.CacheProbeWantMb);
        if (verdict.Allowed) Ok(verdict.Reason); else Warn(verdict.Reason);
        if (!OperatingSystem.IsWindows())
        {
            Warn("윈도우가 아니라 버퍼 없는 쓰기(kernel32 CreateFileW, FILE_FLAG_NO_BUFFERING)를 할 수 없어 재지 않았습니다.");
            return 0;
        }
        // A refusal has already been printed, so it returns 0 without writing.
        if (!verdict.Allowed) return 0;

        using var hub = OpenHub();
        // With no hub the temperature delegate returns null, so the curve is printed without
        // temperatures.
        var speed = WriteBench.Measure(verdict, folder,
            () => hub is null ? null : StorageSensors.PickTemperature(hub.Read()), timeCap: DeepWrite.PlainTimeCap);
        foreach (var p in speed.Curve)
            Console.WriteLine($"  {p.AtSecond,6:0.0}초 {p.Mbps,8:N0} MB/s {Fmt(p.TemperatureC, "°C")}");
        if (!speed.Ok) { Warn(speed.Describe()); return 1; }
        Ok(speed.Describe());
        Console.WriteLine($"  {speed.HeatVerdict.Reason}");
        if (WriteCurve.Describe(speed.Curve, speed.WrittenMb) is { } curve) Console.WriteLine($"  {curve}");
        return 0;
    }
}
