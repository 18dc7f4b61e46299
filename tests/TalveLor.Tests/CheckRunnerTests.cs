/*
 * Drives the hardware check two ways: through the console entry point with a signed-in or
 * signed-out account, and through `CheckRunner` directly with one-second options. It inspects exit
 * codes, printed text, the run folder's files and the stage journal. `Runner` builds a journal in
 * a temp folder and can mark stages as already passed, which makes a run behave as if resumed.
 * `WithSensors` swaps the process-wide `SensorHub.NewTree` factory for a fake tree holding one CPU
 * sensor, then restores it. Environment variables and the sensor factory are process state, so the
 * class runs in the serial "console" collection.
 */
using LibreHardwareMonitor.Hardware;
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Persistence;
using TalveLor.Core.Report;

namespace TalveLor.Tests;

/// <summary>The check through the console and the runner itself. The sensor tree is shared by the process, so these run alone.</summary>
[Collection("console")]
public class CheckRunnerTests
{
    [Fact]
    public async Task Signed_in_the_console_checks_cpu_and_memory_to_the_report_and_signed_out_it_refuses()
    {
        // Points data and the account service at the test locations before any sign-in, so the
        // session and runs land in the temp data home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", ConsoleRun.DataHome);
        Environment.SetEnvironmentVariable("TALVELOR_ACCOUNT_BASE", StandIn.Url + "/luxauth");
        try
        {
            // Signing out first makes the first run meet the access gate: exit code 2 and the
            // gate's own refusal text.
            await new Elvilin().LogoutAsync();
            var (refused, said) = ConsoleRun.Main("--quick", "--no-pause");
            Assert.Equal(2, refused);
            Assert.Contains(AccessGate.Decide(false).Why, said);

            Assert.True((await new Elvilin().LoginAsync("shop1", "pw")).Ok);
            var (code, output) = ConsoleRun.Main("--quick", "--check", "cpu,memory", "--ambient", "24", "--cooler", "Stock",
                "--paste", "Stock", "--no-pdf", "--no-pause");

            // Only CPU and memory were picked, so the journal must show GPU as Skipped while CPU,
            // memory and the report passed; the newest run folder by creation time is this run's.
            Assert.Equal(0, code);
            Assert.Contains("판정: 합격", output);
            var dir = new DirectoryInfo(Paths.Runs).GetDirectories().MaxBy(d => d.CreationTimeUtc)!.FullName;
            foreach (var file in new[] { "run.log", "temps.jsonl", "state.json", "report.html", "summary.html" })
                Assert.True(File.Exists(Path.Combine(dir, file)), file);
            var stages = CheckJournal.Load(dir)!.Stages.ToDictionary(s => s.Id, s => s.Status);
            Assert.Equal((StageStatus.Passed, StageStatus.Passed, StageStatus.Skipped, StageStatus.Passed),
                (stages["cpu"], stages["memory"], stages["gpu"], stages["report"]));
        }
        finally
        {
            // Signs out and clears the account base even on failure, so later tests do not inherit
            // a session.
            await new Elvilin().LogoutAsync();
            Environment.SetEnvironmentVariable("TALVELOR_ACCOUNT_BASE", null);
        }
    }

    [Fact]
    public async Task A_repeated_check_puts_its_rounds_on_the_report_and_the_summary()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", ConsoleRun.DataHome);
        Environment.SetEnvironmentVariable("TALVELOR_ACCOUNT_BASE", StandIn.Url + "/luxauth");
        try
        {
            Assert.True((await new Elvilin().LoginAsync("shop1", "pw")).Ok);
            var (_, output) = ConsoleRun.Main("--quick", "--check", "link", "--repeat", "2", "--ambient", "24", "--cooler", "Stock",
                "--paste", "Stock", "--no-pdf", "--no-pause");

            // Two repeats of the link check print the round marker, and both the report and the
            // summary carry the repeat and pass counts.
            Assert.Contains("[2/2회차]", output);
            var dir = CheckSession.FindLatest(Paths.Runs).Dir!;
            foreach (var page in new[] { "report.html", "summary.html" })
                Assert.Contains("2회 반복 · 2회 합격", File.ReadAllText(Path.Combine(dir, page)));
        }
        finally
        {
            await new Elvilin().LogoutAsync();
            Environment.SetEnvironmentVariable("TALVELOR_ACCOUNT_BASE", null);
        }
    }

    [Fact]
    public void A_run_of_seconds_goes_through_every_stage_and_an_injected_fault_fails_it()
    {
        using var hub = new SensorHub();
        // The memory fault is injected while every stage runs at its shortest.
        var (runner, journal) = Runner(Seconds with { Inject = FaultInjection.Memory }, hub);
        var began = new List<string>();
        runner.StageBegan += (id, _) => began.Add(id);

        var r = runner.Run();

        // Stage begin events must fire in this order. The injected fault fails memory, and so the
        // whole verdict, while CPU still passes.
        Assert.Equal(["preflight", "ramp", "cpu", "memory", "gpu", "storage", "link"], began);
        Assert.Equal(Verdict.Failed, r.Outcome.Verdict);
        Assert.True(r.IsInjectedTest);
        Assert.Equal(StageStatus.Passed, r.Stages.Single(s => s.Id == "cpu").Status);
        Assert.Equal(StageStatus.Failed, r.Stages.Single(s => s.Id == "memory").Status);
        Assert.Contains(r.Outcome.Findings, f => f.StartsWith("메모리 오류 — 모듈로"));
        Assert.NotEmpty(r.Outcome.Temps);
        Assert.True(File.Exists(Path.Combine(journal, "temps.jsonl")));
    }

    [Fact]
    public void A_missing_cpu_temperature_refuses_load()
    {
        // The tree holds only a load sensor, so no CPU temperature exists. The runner must refuse
        // the load, abort, and list the CPU load check as unmeasured.
        var (r, _) = WithSensors(Seconds, new FakeSensor("CPU Total", SensorType.Load, 5), _ => { });

        Assert.False(r.Outcome.LoadWasRun);
        Assert.Equal(Verdict.Aborted, r.Outcome.Verdict);
        Assert.Contains("필수 센서를 읽을 수 없습니다: CPU 온도", r.Outcome.Summary);
        Assert.Contains(r.Outcome.Unmeasured, u => u.StartsWith("CPU 부하·검산 — 검사를 멈춰"));
    }

    [Fact]
    public void A_guard_breach_reduces_the_load_then_stops_it()
    {
        // Starts at 40 °C and jumps to 110 °C when the ramp stage begins, so the guard trips
        // during the ramp.
        var cpu = new FakeSensor("CPU Package", SensorType.Temperature, 40);
        var log = new List<string>();
        var (r, dir) = WithSensors(Seconds, cpu, runner =>
        {
            runner.StageBegan += (id, _) => { if (id == "ramp") cpu.Value = 110; };
            // The lock keeps the list consistent if log events arrive from more than one thread.
            runner.Log += (level, _, msg) => { lock (log) log.Add(level + " " + msg); };
        });

        Assert.Equal(Verdict.Aborted, r.Outcome.Verdict);
        var reduced = log.FindIndex(l => l.StartsWith("GUARD") && l.Contains("50% 감소"));
        var stopped = log.FindIndex(l => l.StartsWith("ABORT") && l.Contains("전 부하 정지"));
        // The 50% reduction must be logged, at index 0 or later, before the full stop; the journal
        // then records the ramp as Aborted.
        Assert.InRange(reduced, 0, stopped - 1);
        Assert.Equal(StageStatus.Aborted, CheckJournal.Load(dir)!.Stages.Single(s => s.Id == "ramp").Status);
    }

    [Fact]
    public void Stages_left_out_are_unmeasured_and_stages_passed_before_a_reboot_are_not_run_again()
    {
        using var hub = new SensorHub();
        // Preflight, ramp and CPU are pre-marked passed as if before a reboot, so of the picked
        // CPU and link stages only link begins. Unpicked stages such as memory are Skipped and
        // explained by the same notes `SkippedNotes` gives.
        var (runner, _) = Runner(Seconds with { Stages = ["cpu", "link"] }, hub, "preflight", "ramp", "cpu");
        var began = new List<string>();
        runner.StageBegan += (id, _) => began.Add(id);

        var r = runner.Run();

        Assert.Equal(["link"], began);
        Assert.Equal(StageStatus.Passed, r.Stages.Single(s => s.Id == "cpu").Status);
        Assert.Equal(StageStatus.Skipped, r.Stages.Single(s => s.Id == "memory").Status);
        Assert.Equal(CheckStages.SkippedNotes(["cpu", "link"]), r.Outcome.Unmeasured.Where(u => u.Contains("빼셨습니다")));
    }

    [Fact]
    public void With_disks_picked_the_storage_stage_checks_only_those()
    {
        using var hub = new SensorHub();
        // The scanned system keeps everything but its disks, which are replaced by two known ones
        // so that picking one index is checkable.
        var sys = SystemScanner.Scan() with
        {
            Storage = [new("Disk A", "A1", 500_000_000_000, "NVMe", "SSD"), new("Disk B", "B1", 1_000_000_000_000, "SATA", "SSD")],
        };
        var state = new JournalState { Serial = "TEST", StartedAt = DateTime.Now, Stages = CheckRunner.Stages() };
        // Preflight and ramp are marked passed so only the storage stage runs.
        foreach (var s in state.Stages.Where(s => s.Id is "preflight" or "ramp")) s.Status = StageStatus.Passed;
        var journal = new CheckJournal(Directory.CreateTempSubdirectory("talvelor-run-").FullName, state);
        var runner = new CheckRunner(Seconds with { Stages = ["storage"], Disks = [1] }, sys, hub, journal);
        string? note = null;
        runner.StageEnded += (id, _, n) => { if (id == "storage") note = n; };

        runner.Run();

        // The stage note counts one device, proving the unpicked disk was left out.
        Assert.StartsWith("저장장치 1개 상태", note);
    }

    [Fact]
    public void The_verdict_comes_from_the_findings()
    {
        // Builds an outcome from completion, load, findings and observations alone, with empty
        // summary and lists.
        RunOutcome Outcome(bool completed, bool load, string[] findings, string[]? observations = null)
            => new(completed, load, "", findings, [], [], Observations: observations);

        // Findings fail a completed run, and any incomplete run is Aborted with or without
        // findings. Observations or a load that never ran make it Conditional, and only a clean
        // completed run passes.
        Assert.Equal(Verdict.Failed, Outcome(true, true, ["CPU 코어 #1 계산 오류"]).Verdict);
        Assert.Equal(Verdict.Aborted, Outcome(false, true, ["CPU 코어 #1 계산 오류"]).Verdict);
        Assert.Equal(Verdict.Aborted, Outcome(false, true, []).Verdict);
        Assert.Equal(Verdict.Conditional, Outcome(true, true, [], ["PCIe x8"]).Verdict);
        Assert.Equal(Verdict.Conditional, Outcome(true, false, []).Verdict);
        Assert.Equal(Verdict.Passed, Outcome(true, true, []).Verdict);
    }

    [Fact]
    public void A_clean_run_is_the_good_verdict_the_result_screen_stamps_under_the_name_passed()
    {
        // A complete run with load and no findings or observations.
        var clean = new RunOutcome(true, true, "", [], [], []).Verdict;

        Assert.Equal(Verdict.Good, clean);
        // The report's integrity value hashes the verdict's name.
        Assert.Equal("Passed", clean.ToString());
    }

    /// <summary>Every span at its shortest: one second of idle, whole-CPU load, 64 MB without walking ones.</summary>
    static readonly RunOptions Seconds = new(RunMode.Factory, CheckGrade.Basic, TimeSpan.FromSeconds(1), 64, TimeSpan.FromSeconds(1),
        CpuPerCoreSequential: false, MemoryWalkingOnes: false);

    /// <summary>
    /// Each call gets its own temp journal holding every stage; stages named in `passed` start as
    /// Passed, as a journal resumed after a reboot would.
    /// </summary>
    static (CheckRunner Runner, string Dir) Runner(RunOptions options, SensorHub hub, params string[] passed)
    {
        var dir = Directory.CreateTempSubdirectory("talvelor-run-").FullName;
        var state = new JournalState { Serial = "TEST", StartedAt = DateTime.Now, Stages = CheckRunner.Stages() };
        foreach (var s in state.Stages.Where(s => passed.Contains(s.Id))) s.Status = StageStatus.Passed;
        var runner = new CheckRunner(options, SystemScanner.Scan(), hub, new CheckJournal(dir, state));
        return (runner, dir);
    }

    /// <summary>Runs with a sensor tree that holds only the given CPU sensor.</summary>
    static (CheckRunner.Result Result, string Dir) WithSensors(RunOptions options, FakeSensor sensor, Action<CheckRunner> hook)
    {
        // The previous factory is kept so it is put back in `finally`. The hub is disposed inside
        // `try`, before the real tree returns for other tests.
        var before = SensorHub.NewTree;
        SensorHub.NewTree = () => new FakeTree(new FakeHardware("Test CPU", HardwareType.Cpu, [sensor]));
        try
        {
            using var hub = new SensorHub();
            var (runner, dir) = Runner(options, hub);
            hook(runner);
            return (runner.Run(), dir);
        }
        finally { SensorHub.NewTree = before; }
    }

    /// <summary>
    /// The value is settable so a test can change the reading while the runner is working.
    /// </summary>
    sealed class FakeSensor(string name, SensorType type, float? value) : ISensor
    {
        public string Name => name;
        public SensorType SensorType => type;
        public float? Value { get; set; } = value;
    }

    /// <summary>
    /// No sub-hardware and an empty `Update`, so readings change only when the test sets them.
    /// </summary>
    sealed record FakeHardware(string Name, HardwareType HardwareType, ISensor[] Sensors) : IHardware
    {
        public IHardware[] SubHardware => [];
        public void Update() { }
    }

    /// <summary>
    /// Opening and closing do nothing; the runner sees exactly the hardware given.
    /// </summary>
    sealed class FakeTree(params IHardware[] hardware) : SensorHub.ITree
    {
        public void Open() { }
        public void Close() { }
        public IEnumerable<IHardware> Hardware => hardware;
    }
}
