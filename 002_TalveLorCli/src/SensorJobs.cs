using TalveLor.Core;
using TalveLor.Core.Engines;
using TalveLor.Core.Power.Pmd;
using TalveLor.Core.Setup;

namespace TalveLor.Cli;

partial class Program
{
    /// <summary>--sensors: 센서 허브가 읽은 값 전부 — 장치별 표.</summary>
    static int ListSensors()
    {
        using var hub = new SensorHub();
        var readings = hub.Read();
        Console.WriteLine($"[센서] {readings.Count}개");
        if (readings.Count == 0)
            Console.WriteLine("  읽힌 센서가 없습니다.");
        foreach (var device in readings.GroupBy(r => (r.Hardware, r.HardwareKind)))
        {
            Console.WriteLine();
            Console.WriteLine($"  {device.Key.Hardware} ({device.Key.HardwareKind})");
            Rule();
            foreach (var r in device)
                Console.WriteLine($"  {r.Name,-28} {r.Kind,-12} {Fmt(r.Value, r.Unit)}");
        }
        if (hub.MapNote is { } note) Console.WriteLine($"\n  기판 센서 맵: {note}");
        if (hub.VrmAbsentReason is { } vrm) Console.WriteLine($"  VRM 센서 없음: {vrm}");
        return 0;
    }

    /// <summary>--intensity: CPU 에 부하를 걸고 부품이 규격(전력·클럭)까지 밀렸는지 본다.</summary>
    static int ShowIntensity(string[] args)
    {
        var length = TimeSpan.FromSeconds(Math.Max(1, IntArg(args, "--seconds", 15)));
        var cores = AllCores();
        var sys = SystemScanner.Scan();
        using var meter = PmdDevice.Open();
        using var hub = new SensorHub();
        var samples = new List<SensorReading>();
        PmdReading? peak = null;
        Console.WriteLine($"[부하 강도] CPU {cores.Count}스레드에 {length.TotalSeconds:0}초 부하 — {CpuHeavyLoad.PathName}");
        WhileRunning(() => CpuHeavyLoad.RunAllCores(cores, length, CancellationToken.None), () =>
        {
            samples.AddRange(hub.Read());
            // The meter's highest total stands for the load, as the sensors' peaks do.
            if (meter?.ReadOnce() is { } m && !(m.TotalWatts <= peak?.TotalWatts)) peak = m;
        });

        var report = LoadIntensityReport.From(samples, sys,
            EnvPositiveFloat("TALVELOR_CPU_RATED_W"), EnvPositiveFloat("TALVELOR_GPU_RATED_W"), peak);
        foreach (var p in report.Parts)
            Console.WriteLine($"  {p.Part}: {p.Describe()}");
        Console.WriteLine($"  {report.MeterNote}");
        Console.WriteLine();
        // Only the CPU was loaded, so the verdict is the CPU's alone; the graphics card's row above is only what was measured.
        var cpu = report with { Parts = report.Parts.Where(p => p.Part == "CPU").ToList() };
        if (cpu.IsAdequate == true) Ok(cpu.Verdict);
        else Warn(cpu.Verdict);
        return 0;
    }

    /// <summary>--load-compare: 검사가 쓰는 CPU 부하 커널을 차례로 돌려 커널별 최고 온도·전력·클럭을 견준다.</summary>
    static int CompareLoads(string[] args)
    {
        var length = TimeSpan.FromSeconds(Math.Max(1, IntArg(args, "--seconds", 30)));
        int rounds = Math.Max(1, IntArg(args, "--rounds", 1));
        bool raw = Has(args, "--raw");
        var cores = AllCores();
        var kernels = new List<(string Name, Action Run)>
        {
            ("CpuHeavyLoad", () => CpuHeavyLoad.RunAllCores(cores, length, CancellationToken.None)),
            ("CpuVerifyKernel", () => CpuVerifyKernel.RunAllCores(cores, length, CpuHeavyLoad.Elements, CancellationToken.None)),
        };
        if (PowerVirusKernel.Available)
            kernels.Add(("PowerVirusKernel", () => PowerVirusKernel.Run(cores.Count, length, CancellationToken.None)));

        using var hub = new SensorHub();
        // The first read only starts the load counters; the idle reading comes a second later.
        CpuPeakTemp(hub);
        Thread.Sleep(1000);
        var idle = CpuPeakTemp(hub);
        Console.WriteLine($"[부하 커널 비교] CPU {cores.Count}스레드 · 커널마다 {length.TotalSeconds:0}초 · {rounds}회");
        if (!PowerVirusKernel.Available)
            Warn("PowerVirusKernel 은 이 CPU 에서 돌릴 수 없습니다 (AVX2·FMA 없음).");

        var rows = new List<(int Round, string Kernel, double? Temp, float? Power, float? Clock)>();
        for (int round = 1; round <= rounds; round++)
            foreach (var (name, run) in kernels)
            {
                var ticks = new List<(double? Temp, float? Power, float? Clock)>();
                var started = DateTime.Now;
                WhileRunning(run, () =>
                {
                    // Read first, so the temperature read right after does not cut the load interval short.
                    var read = hub.Read();
                    (double? Temp, float? Power, float? Clock) tick = (CpuPeakTemp(hub), CpuPeak(read, SensorKind.Power), CpuPeak(read, SensorKind.Clock));
                    ticks.Add(tick);
                    if (raw)
                        Console.WriteLine($"  {round} {name,-16} +{(DateTime.Now - started).TotalSeconds,4:0.0}s "
                            + $"{Fmt((float?)tick.Temp, "°C")} {Fmt(tick.Power, "W")} {Fmt(tick.Clock, "MHz")}");
                });
                rows.Add((round, name, ticks.Max(t => t.Temp), ticks.Max(t => t.Power), ticks.Max(t => t.Clock)));
            }

        Console.WriteLine();
        // Written out rather than padded: a Hangul letter takes two columns but counts as one char.
        Console.WriteLine("  회 커널" + new string(' ', 16) + "온도   전력      클럭   (커널별 최고값)");
        Rule();
        Console.WriteLine($"     대기 (부하 전)   {Fmt((float?)idle, "°C")}");
        foreach (var r in rows)
            Console.WriteLine($"  {r.Round,2} {r.Kernel,-16} {Fmt((float?)r.Temp, "°C")} {Fmt(r.Power, "W")} {Fmt(r.Clock, "MHz")}");
        return 0;
    }

    /// <summary>--install-sensor: 센서 드라이버(PawnIO)를 설치하고 결과를 알린다.</summary>
    static int InstallSensor()
    {
        var report = PawnIoInstaller.EnsureInstalled();
        bool installed = report.Outcome is PawnIoInstaller.Outcome.AlreadyInstalled or PawnIoInstaller.Outcome.InstalledSilently;
        if (installed) Ok(report.Message);
        else Warn(report.Message);
        return installed ? 0 : 1;
    }

    static List<int> AllCores() => CpuTopology.Detect().Cores.Select(c => c.LogicalIndex).ToList();

    /// <summary>load 를 다른 스레드에서 돌리는 동안 0.5초마다 sample 을 부른다(시작할 때 한 번 포함).</summary>
    static void WhileRunning(Action load, Action sample)
    {
        var running = Task.Run(load);
        do sample(); while (!running.Wait(500));
    }

    static float? CpuPeak(IReadOnlyList<SensorReading> read, SensorKind kind)
        => read.Where(r => r.HardwareKind == HardwareKind.Cpu && r.Kind == kind).Max(r => r.Value);
}
